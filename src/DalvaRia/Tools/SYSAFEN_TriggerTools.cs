/*
 * Exposes MCP tools that create, change, list and check the indicators and triggers of a trading
 * strategy, and exposes tools that lint, explain and describe the expression DSL used by DSL
 * indicators. Each tool answers with a JSON string. The create tools validate their arguments
 * before any database write, then answer with a SYSAFEN_ToolResult envelope. The DSL tools
 * normalize a spec, parse it into an expression tree and walk that tree, once for hard errors and
 * once for warnings. Every trigger tool wraps a sub-trigger config, stored as a string, inside a
 * SYSAFEN_UniversalTrigger JSON. The two validate tools read the stored triggers back and classify
 * them as schedule or condition triggers.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using System.Text.Json.Serialization;
using System.Text;
using DalvaRia.Services;
using DalvaRia.Triggers;

namespace DalvaRia.Tools;

/// <summary>
/// MCP-Tools für PelviTec: Indikatoren und Trigger.
/// </summary>
[McpServerToolType]
public class SYSAFEN_TriggerTools
{
    /// <summary>
    /// Only state of the class. The tools that persist or read strategy data go through this
    /// service. The lint, explain and schema tools never touch it, and the class keeps nothing else
    /// between calls.
    /// </summary>
    private readonly SYSAFEN_DatabaseService _db;

    /// <summary>
    /// The service is stored as given and is not checked for null here.
    /// </summary>
    public SYSAFEN_TriggerTools(SYSAFEN_DatabaseService db)
    {
        _db = db;
    }

    // =========================================================================
    // Indikator-Erstellung
    // =========================================================================

    [McpServerTool(Name = "create_data_indicator")]
    [Description("""
        Erstellt einen Data-Indikator für bedingte Strategien.

        ⚠️ KERNREGEL: JEDER Indikator MUSS mindestens einen Trigger haben!
        Ein Indikator ohne Trigger generiert keine Timestamps und funktioniert nicht.

        WICHTIG (ENTERPRISE-REGEL):
        - create_data_indicator ist eine WERTQUELLE (Marktdaten). Verwende es NICHT nur, um einen Zeittrigger zu haben.
        - Wenn du nur tägliche Uhrzeiten brauchst (z.B. täglich 13:28): setze create_weekday_trigger DIREKT auf einen existierenden Indikator (DSL/Data).
        - Wenn wirklich kein Indikator existiert/gewünscht ist: erstelle einen Indikator als Schedule-Host und setze den Zeit-Trigger darauf.
        - Bedingungen gehören DIREKT auf den Indikator, der die Bedingung repräsentiert (z.B. DSL-Indikator für OvernightGap>20).

        WORKFLOW für 'Entry nur wenn SPX > EMA20':
        1. create_data_indicator(strategy_id, 'SPX Price', 'SPX_MINUTE') → Haupt-Indikator (ID z.B. 10)
        2. create_data_indicator(strategy_id, 'EMA20', 'SPX_EMA', ema_field='ema_20') → Vergleichs-Indikator (ID z.B. 11)
        3. create_condition_trigger(indicator_id: 11, dependent_indicator_id: 10, condition: 'LessThan')
           → Trigger auf EMA (11), vergleicht mit SPX (10). 'EMA < SPX' = 'SPX > EMA'!
        4. create_weekday_trigger(indicator_id: 10, fire_type: 3) → Zeit-Trigger auf SPX

        DATENQUELLEN:
        - 'SPX_MINUTE': Wertquelle (nur wenn SPX-Werte wirklich gebraucht werden)
        - 'SPX_EMA' + ema_field: Wertquelle (ema_5, ema_20, ema_40)
        - 'SPX_SMA' + sma_field: Wertquelle (sma_5, sma_20, sma_40)

        ENTERPRISE: Zeittrigger niemals auf einen extra Indikator nur als Zeitträger setzen, wenn bereits ein DSL/Data Indikator existiert.
        Setze den Weekday-Trigger dann DIREKT auf den existierenden Indikator.
        """)]
    public async Task<string> CreateDataIndicator(
        [Description("ID der Strategie")] long strategy_id,
        [Description("Name des Indikators, z.B. 'SPX Price' oder 'EMA20'")] string name,
        [Description("Datenquelle: 'SPX_MINUTE', 'SPX_EMA', 'SPX_SMA', 'SPX_FLUCTUATION'")] string data_source,
        [Description("EMA-Feld bei SPX_EMA: 'ema_5', 'ema_20', 'ema_40' (optional)")] string? ema_field = null,
        [Description("SMA-Feld bei SPX_SMA: 'sma_5', 'sma_20', 'sma_40' (optional)")] string? sma_field = null,
        [Description("Genauigkeit in Millisekunden (default: 60000 = 1 Minute)")] int accuracy_ms = 60000)
    {
        // All checks run before the database write, so a failed validation leaves no indicator
        // behind. The order is name, then source, then the EMA or SMA field that the chosen source
        // needs.
        if (string.IsNullOrWhiteSpace(name))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Name darf nicht leer sein.");
        }

        // Sources are compared against the upper-cased argument, so 'spx_ema' is accepted and
        // stored as 'SPX_EMA'. SPX_SECOND and SPX_FLUCTUATION are accepted here too and need no
        // extra field.
        var validSources = new[] { "SPX_MINUTE", "SPX_SECOND", "SPX_EMA", "SPX_SMA", "SPX_FLUCTUATION" };
        if (!validSources.Contains(data_source.ToUpper()))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Ungültige Datenquelle '{data_source}'.", new
            {
                DataSource = data_source,
                ValidSources = validSources
            });
        }

        // The config always carries the upper-cased source. The ema_field or sma_field key is
        // added only for the matching source, so an SPX_MINUTE indicator stores just
        // {"data_source":"SPX_MINUTE"}.
        var configObj = new Dictionary<string, object> { ["data_source"] = data_source.ToUpper() };

        if (data_source.ToUpper() == "SPX_EMA")
        {
            // A blank ema_field stops the call before anything is written. Otherwise the field
            // string goes into the config unchanged. An sma_field passed together with SPX_EMA is
            // not stored, though the result data still echoes it.
            if (string.IsNullOrWhiteSpace(ema_field))
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Bei SPX_EMA muss ema_field angegeben werden ('ema_5', 'ema_20', 'ema_40').", new
                {
                    DataSource = data_source,
                    EmaField = ema_field
                });
            }
            configObj["ema_field"] = ema_field;
        }

        if (data_source.ToUpper() == "SPX_SMA")
        {
            if (string.IsNullOrWhiteSpace(sma_field))
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Bei SPX_SMA muss sma_field angegeben werden ('sma_5', 'sma_20', 'sma_40').", new
                {
                    DataSource = data_source,
                    SmaField = sma_field
                });
            }
            configObj["sma_field"] = sma_field;
        }

        // Serialized with default System.Text.Json options, so the dictionary keys keep their
        // snake_case spelling.
        var configJson = JsonSerializer.Serialize(configObj);

        // Stored with type SYSAFEN_DataIndicator and category DataIndicator. The returned id is
        // what the trigger tools later take as indicator_id or dependent_indicator_id.
        var id = await _db.CreateIndicatorAsync(
            strategy_id,
            name,
            "SYSAFEN_DataIndicator",
            "DataIndicator",
            accuracy_ms,
            configJson);

        // Only an SPX_MINUTE indicator is flagged as a timestamp host. That flag alone decides
        // whether create_weekday_trigger and create_data_indicator are offered in nextActions.
        var isTimestampHost = data_source.ToUpper() == "SPX_MINUTE";

        // The warning is added on every successful call, since a newly created indicator never has
        // triggers yet.
        return SYSAFEN_ToolResult.Ok(
            "indicator",
            id,
            name,
            new
            {
                IndicatorId = id,
                StrategyId = strategy_id,
                Name = name,
                Type = "SYSAFEN_DataIndicator",
                Category = "DataIndicator",
                DataSource = data_source.ToUpperInvariant(),
                EmaField = ema_field,
                SmaField = sma_field,
                AccuracyMs = accuracy_ms,
                IsTimestampHost = isTimestampHost
            },
            warnings: new[]
            {
                "Indicator is created but has no triggers until you add schedule/condition triggers."
            },
            nextActions: isTimestampHost
                ? new[] { "create_weekday_trigger", "create_condition_trigger", "create_data_indicator", "validate_strategy_readiness", "validate_strategy_semantics" }
                : new[] { "create_condition_trigger", "validate_strategy_readiness", "validate_strategy_semantics" });
    }

    [McpServerTool(Name = "create_dsl_indicator")]
    [Description("""
        Erstellt einen DSL-Indikator (frei definierbar über JSON-DSL).

        ⚠️ KERNREGEL: JEDER Indikator MUSS mindestens einen Trigger haben!
        Ein Indikator ohne Trigger generiert keine Timestamps und funktioniert nicht.

        WICHTIG:
        - Dieses Tool speichert nur die DSL-Spezifikation.
        - Die Berechnung der Werte erfolgt deterministisch im PelviTec beim Laden/Run.

        PARAMETER:
        - dsl_json: JSON Objekt der DSL Spec oder Wrapper { "dslSpec": { ... } }.
          Minimum: { "engineVersion": "1", "outputType": "Bool|Decimal|Int", "expression": { ... } }
        """)]
    public async Task<string> CreateDslIndicator(
        [Description("ID der Strategie")] long strategy_id,
        [Description("Name des Indikators")] string name,
        [Description("DSL JSON Spec oder Wrapper mit dslSpec")] string dsl_json,
        [Description("Genauigkeit in Millisekunden (default: 60000 = 1 Minute)")] int accuracy_ms = 60000)
    {
        // The stages run in this order: reject blank input, parse the raw JSON, normalize it into
        // a dslSpec wrapper, parse that into an expression tree, reject unknown sources or fields,
        // then write. Each stage has its own error code: VALIDATION_ERROR, JSON_PARSE_ERROR,
        // DSL_SCHEMA_ERROR, DSL_UNKNOWN_SOURCE_OR_FIELD. Nothing is stored unless every stage
        // passes.
        if (string.IsNullOrWhiteSpace(name))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Name darf nicht leer sein.");
        }

        if (string.IsNullOrWhiteSpace(dsl_json))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "dsl_json darf nicht leer sein.");
        }

        JsonElement inputRoot;
        try
        {
            // The document is disposed when this block ends, and reading an element of a disposed
            // JsonDocument throws. Clone gives inputRoot its own copy, which
            // NormalizeDslConfigJson can still read afterwards.
            using var doc = JsonDocument.Parse(dsl_json);
            inputRoot = doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            return SYSAFEN_ToolResult.Error("JSON_PARSE_ERROR", "dsl_json ist kein gültiges JSON.", new { ex.Message });
        }

        string configJson;
        PelviTec.SYSAFEN_DslSpec parsedSpec;
        try
        {
            // The normalized form is stored, not the caller's text. A bare spec and a dslSpec or
            // dsl_spec wrapper all end up as {"dslSpec":{...}} with defaults filled in. Parsing
            // that exact string here means the text written to the database is one that has just
            // parsed successfully.
            configJson = NormalizeDslConfigJson(inputRoot);
            parsedSpec = PelviTec.SYSAFEN_DslSpec.ParseFromConfigJson(configJson);
        }
        catch (Exception ex)
        {
            // Errors from normalization, such as a missing expression or a non-object spec, land
            // here alongside parser errors. Both keep the exception message in the details.
            return SYSAFEN_ToolResult.Error(
                "DSL_SCHEMA_ERROR",
                "DSL Spec ist syntaktisch gültiges JSON, aber nicht kompatibel mit dem SYSAFEN DSL Schema.",
                new { ex.Message });
        }

        // Hard validation runs on the parsed tree before the insert, so a spec that names an
        // unknown data_source or field is never written. Warnings are gathered only after the
        // insert and never block it.
        var unknownValidation = CollectDslHardValidation(parsedSpec.Expression);
        if (unknownValidation.UnknownSources.Count > 0 || unknownValidation.UnknownFields.Count > 0)
        {
            return SYSAFEN_ToolResult.Error(
                "DSL_UNKNOWN_SOURCE_OR_FIELD",
                "DSL enthält unbekannte data_source oder field. Bitte nutze nur erlaubte Werte aus get_dsl_schema.",
                new
                {
                    unknownSources = unknownValidation.UnknownSources,
                    unknownFields = unknownValidation.UnknownFields
                });
        }

        // configJson is the normalized wrapper. It is also echoed back as DslJson, so the caller
        // sees which defaults were applied.
        var id = await _db.CreateIndicatorAsync(
            strategy_id,
            name,
            "SYSAFEN_DslIndicator",
            "DslIndicator",
            accuracy_ms,
            configJson);

        // Same tree walk that lint_dsl_json uses, so creating and linting one spec give the same
        // warnings. Lint can add one extra intraday_bucket_stat hint.
        var warnings = CollectDslWarnings(parsedSpec.Expression);

        return SYSAFEN_ToolResult.Ok(
            "indicator",
            id,
            name,
            new
            {
                IndicatorId = id,
                StrategyId = strategy_id,
                Name = name,
                Type = "SYSAFEN_DslIndicator",
                Category = "DslIndicator",
                AccuracyMs = accuracy_ms,
                DslJson = configJson
            },
            warnings: warnings,
            nextActions: new[]
            {
                "create_weekday_trigger (schedule, fire_type=3 / CAN)",
                "create_condition_trigger (condition, fire_type=1 / MUST)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            });
    }

    [McpServerTool(Name = "lint_dsl_json")]
    [Description("""
        Prüft DSL JSON und gibt Warnungen/Empfehlungen zurück.
        WICHTIG: Übergib HIER eine DSL-SPEC (oder Wrapper mit dslSpec), NICHT den Output von get_dsl_schema/help_dsl.

        Gültige Formen:
        - { "dslSpec": { "engineVersion": "1", "outputType": "Bool|Decimal|Int", "expression": { "kind": "...", ... } } }
        - { "engineVersion": "1", "outputType": "Decimal", "expression": { "kind": "...", ... } }

        Beispiele für Warnungen:
        - Overnight Gap wird aus Minutenwerten abgeleitet -> Empfehlung SPX_EOD open/close zu nutzen
        - unnötiges if(true/false)
        - Vergleich Open > PrevClose ohne Schwellwert/Gap-Berechnung
        """)]
    public async Task<string> LintDslJson(
        [Description("DSL JSON Spec oder Wrapper mit dslSpec")] string dsl_json)
    {
        // Yield makes the method return to its caller before the synchronous checks below run. No
        // other awaited work follows.
        await Task.Yield();
        if (string.IsNullOrWhiteSpace(dsl_json))
        {
            // Lint and explain return a plain {ok, ...} JSON object, not the SYSAFEN_ToolResult
            // envelope used by the create tools.
            return JsonSerializer.Serialize(new { ok = false, error = "dsl_json darf nicht leer sein." }, new JsonSerializerOptions { WriteIndented = true });
        }

        // The pre-checks run on the raw text in a fixed order: schema payload, outputType,
        // debugValueSeries, offsets. The first match returns at once, so a payload with several
        // problems reports only the first one. Each pre-check parses the text itself and returns
        // false on malformed JSON. The full parse below then throws, and the catch reports the
        // parser's message.
        try
        {
            // Häufiger Fehler: DSL-Schema JSON (get_dsl_schema Output) wird dem Linter gegeben.
            // Das Schema ist keine DSL-SPEC und enthält z.B. kein Objekt 'expression'. => AI/Agent denkt fälschlich "Mapping fehlt".
            if (TryDetectDslSchemaPayload(dsl_json, out var schemaDetails))
            {
                return JsonSerializer.Serialize(
                    new
                    {
                        ok = false,
                        error = "DSL_LINT_EXPECTS_SPEC_NOT_SCHEMA",
                        message = "lint_dsl_json erwartet eine DSL-SPEC (mit property 'expression'), aber du hast offenbar das DSL-Schema (get_dsl_schema Output) übergeben.",
                        details = schemaDetails,
                        hint = "Baue eine DSL Spec wie { dslSpec: { engineVersion:'1', outputType:'Decimal', expression:{ kind:'...', ... } } } und übergib DIESE an lint_dsl_json."
                    },
                    new JsonSerializerOptions { WriteIndented = true });
            }

            // An outputType such as 'Float' stops here. A missing, non-string or blank outputType
            // passes through to the full parse.
            if (TryDetectInvalidOutputTypeJson(dsl_json, out var invalidOutputType))
            {
                return JsonSerializer.Serialize(
                    new
                    {
                        ok = false,
                        error = "DSL_OUTPUTTYPE_INVALID",
                        message = "DSL Spec: outputType ist ungültig. Erlaubt: Decimal, Bool, Int.",
                        details = new
                        {
                            invalid = invalidOutputType,
                            allowed = new[] { "Decimal", "Bool", "Int" }
                        },
                        hint = "Beispiel: outputType='Decimal' für numerische Serien."
                    },
                    new JsonSerializerOptions { WriteIndented = true });
            }

            // Only whether the property exists is checked, under either spelling, whatever its
            // value.
            if (TryDetectUnsupportedDebugValueSeriesJson(dsl_json))
            {
                return JsonSerializer.Serialize(
                    new
                    {
                        ok = false,
                        error = "DSL_DEBUGVALUESERIES_NOT_SUPPORTED",
                        message = "DSL Spec: 'debugValueSeries' wird nicht unterstützt. Verwende 'debugOutputs' (Name + Expression).",
                        hint = "Beispiel: { dslSpec:{ outputType:'Decimal', expression:{kind:'intraday_bucket_stat',...}, debugOutputs:[{name:'dbg_mo', outputType:'Decimal', expression:{kind:'intraday_bucket_stat',..., weekday_bitmask:2}}, ...] } }"
                    },
                    new JsonSerializerOptions { WriteIndented = true });
            }

            // Offsets are checked before the full parse so the reply can give the expression path
            // of each bad offset, for example expression.left.offset.minutes=0. This error object
            // has no code field; its error property holds the message text.
            if (TryDetectInvalidOffsetJson(dsl_json, out var offsetProblems))
            {
                return JsonSerializer.Serialize(
                    new
                    {
                        ok = false,
                        error = "Ungültiger offset in DSL (shift/pct_change). Offsets müssen > 0 sein.",
                        details = new
                        {
                            problems = offsetProblems,
                            hint = "Für 'vorherige Minute' nutze offset: { minutes: 1 }. Negative oder 0 Offsets sind ungültig."
                        }
                    },
                    new JsonSerializerOptions { WriteIndented = true });
            }

            // Unlike create_dsl_indicator, the raw text goes to ParseFromConfigJson directly,
            // without NormalizeDslConfigJson.
            var spec = PelviTec.SYSAFEN_DslSpec.ParseFromConfigJson(dsl_json);
            var warnings = CollectDslWarnings(spec.Expression);

            // Only an intraday_bucket_stat at the root gets this hint; one nested inside another
            // node does not.
            if (spec.Expression is PelviTec.SYSAFEN_DslIntradayBucketStatExpression && !spec.PersistValuesToDatabase)
            {
                warnings.Add("intraday_bucket_stat: persistValuesToDatabase=false ist meistens ungewollt. Empfehlung: persistValuesToDatabase=true, außer der User verlangt explizit 'nicht speichern' (runtime-only).");
            }

            var unknownValidation = CollectDslHardValidation(spec.Expression);
            // ok depends only on unknown sources and fields. Warnings, however many, leave ok
            // true, so a spec that lints ok can still carry advice.
            var ok = unknownValidation.UnknownSources.Count == 0 && unknownValidation.UnknownFields.Count == 0;

            return JsonSerializer.Serialize(new
            {
                ok,
                warnings,
                unknownSources = unknownValidation.UnknownSources,
                unknownFields = unknownValidation.UnknownFields
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            // Any exception from parsing or walking comes back here as ok=false with its message,
            // so parse failures reach the caller as JSON.
            return JsonSerializer.Serialize(new
            {
                ok = false,
                error = ex.Message
            }, new JsonSerializerOptions { WriteIndented = true });
        }
    }

    /// <summary>
    /// Erkennt invalide outputType-Werte in einer DSL-Spec (z.B. LLM erfindet 'debugValueSeries').
    /// </summary>
    private static bool TryDetectInvalidOutputTypeJson(string dslJson, out string invalidOutputType)
    {
        invalidOutputType = null;

        try
        {
            using var doc = JsonDocument.Parse(dslJson);
            JsonElement root = doc.RootElement;

            // dslSpec wins when both wrappers exist. The unwrapped value may be any JSON kind and
            // is passed over just below unless it is an object.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dslSpec", out var wrappedSpec))
            {
                root = wrappedSpec;
            }
            else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dsl_spec", out var wrappedSpecSnake))
            {
                root = wrappedSpecSnake;
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // A missing or non-string outputType is not this check's concern and yields false.
            if (!root.TryGetProperty("outputType", out var outputTypeEl) || outputTypeEl.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            var value = (outputTypeEl.GetString() ?? "").Trim();
            if (value.Length == 0)
            {
                return false;
            }

            // Comparison ignores case and surrounding spaces, so ' bool ' passes. 'Float' is
            // returned trimmed, as the invalid value.
            if (!string.Equals(value, "Decimal", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(value, "Bool", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(value, "Int", StringComparison.OrdinalIgnoreCase))
            {
                invalidOutputType = value;
                return true;
            }
        }
        catch
        {
            // Malformed JSON is not reported by this check; the caller's full parse deals with it.
            return false;
        }

        return false;
    }

    /// <summary>
    /// Erkennt, wenn das übergebene JSON das DSL-Schema (get_dsl_schema Output) ist und kein DSL-Spec.
    /// </summary>
    private static bool TryDetectDslSchemaPayload(string json, out object details)
    {
        details = null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only the top level is inspected. A schema nested inside a dslSpec wrapper is not
            // recognized here.
            if (root.ValueKind != JsonValueKind.Object) return false;

            // wrapper: { ok: true, schema: {...} }
            if (root.TryGetProperty("ok", out _) && root.TryGetProperty("schema", out var schema) && schema.ValueKind == JsonValueKind.Object)
            {
                // get_dsl_schema answers with {ok, schema:{engineVersion, output_types, nodes,
                // data_sources, professional_rules}}. That output pasted back unchanged is caught
                // here as schema_wrapper. Any one of nodes, data_sources or engineVersion inside
                // schema is enough.
                var hasSchemaShape = schema.TryGetProperty("nodes", out _) || schema.TryGetProperty("data_sources", out _) || schema.TryGetProperty("engineVersion", out _);
                if (hasSchemaShape)
                {
                    // details lists the top-level keys, for example ["ok","schema"], so the caller
                    // can see what was sent.
                    details = new { kind = "schema_wrapper", keys = root.EnumerateObject().Select(p => p.Name).ToArray() };
                    return true;
                }
            }

            // direct schema: { nodes: {...}, data_sources: [...] }
            if (root.TryGetProperty("nodes", out _) && root.TryGetProperty("data_sources", out _))
            {
                // Both nodes and data_sources are needed here. An object with nodes but without
                // data_sources falls through to the graph check, which needs edges as well.
                details = new { kind = "schema_direct", keys = root.EnumerateObject().Select(p => p.Name).ToArray() };
                return true;
            }

            // häufige Fehlformen: { graph: ... } oder { nodes: ..., edges: ... }
            if (root.TryGetProperty("graph", out _) || (root.TryGetProperty("nodes", out _) && root.TryGetProperty("edges", out _)))
            {
                // Any top-level graph key is enough for this match, whatever its value or the
                // other keys.
                details = new { kind = "graph_payload", keys = root.EnumerateObject().Select(p => p.Name).ToArray() };
                return true;
            }
        }
        catch
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Erkennt offsets mit minutes/sessions <= 0 (z.B. minutes=0) via JSON-AST Walker.
    /// </summary>
    private static bool TryDetectInvalidOffsetJson(string dslJson, out List<string> problems)
    {
        // problems is never null on return, so the caller can serialize it even when nothing was
        // found or parsing failed.
        problems = new List<string>();
        try
        {
            using var doc = JsonDocument.Parse(dslJson);
            var root = doc.RootElement;

            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dslSpec", out var wrapped))
            {
                root = wrapped;
            }
            else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dsl_spec", out var wrappedSnake))
            {
                root = wrappedSnake;
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // A spec without expression yields false here and is left to the full parse that
            // follows.
            if (!root.TryGetProperty("expression", out var expression))
            {
                return false;
            }

            // The walk starts at path 'expression' and appends the child property name at each
            // step. A bad offset under the right operand of a binary node is therefore reported as
            // expression.right.offset.minutes=...
            WalkExpr(expression, "expression", problems);
        }
        catch
        {
            return false;
        }

        // True only when at least one offset was found to be zero or negative.
        return problems.Count > 0;
    }

    private static void WalkExpr(JsonElement element, string path, List<string> problems)
    {
        // Non-object values end the walk for that branch: numbers, strings, arrays and null. DSL
        // nodes are objects with a kind.
        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        string kind = "";
        if (element.TryGetProperty("kind", out var kindEl) && kindEl.ValueKind == JsonValueKind.String)
        {
            // kind is trimmed and lower-cased, so ' Shift ' counts as shift. A node without a
            // string kind gets an empty kind and is neither checked nor descended.
            kind = (kindEl.GetString() ?? "").Trim().ToLowerInvariant();
        }

        if (kind == "shift" || kind == "pct_change")
        {
            if (element.TryGetProperty("offset", out var offsetEl) && offsetEl.ValueKind == JsonValueKind.Object)
            {
                // Only integer values are judged, because TryGetInt32 fails for 1.5 or for numbers
                // outside the int range. minutes and sessions are checked independently, so
                // {minutes:0, sessions:-1} gives two problems.
                if (offsetEl.TryGetProperty("minutes", out var minutesEl) && minutesEl.ValueKind == JsonValueKind.Number && minutesEl.TryGetInt32(out var minutes) && minutes <= 0)
                {
                    problems.Add($"{path}.offset.minutes={minutes} ist ungültig. Erwartet: int>0.");
                }

                if (offsetEl.TryGetProperty("sessions", out var sessionsEl) && sessionsEl.ValueKind == JsonValueKind.Number && sessionsEl.TryGetInt32(out var sessions) && sessions <= 0)
                {
                    problems.Add($"{path}.offset.sessions={sessions} ist ungültig. Erwartet: int>0.");
                }
            }
        }

        // The walk descends only into the child properties each listed kind uses. Unlisted kinds,
        // such as intraday_bucket_stat or a misspelled kind, are leaves for this walk, so offsets
        // below them are not inspected.
        switch (kind)
        {
            // Leaf kinds with no sub-expressions to walk.
            case "const":
            case "source":
            case "session_ms":
            case "ms_of_day":
            case "option_quote":
                break;

            case "unary":
                if (element.TryGetProperty("arg", out var argEl))
                {
                    WalkExpr(argEl, path + ".arg", problems);
                }
                break;

            case "binary":
                if (element.TryGetProperty("left", out var leftEl)) WalkExpr(leftEl, path + ".left", problems);
                if (element.TryGetProperty("right", out var rightEl)) WalkExpr(rightEl, path + ".right", problems);
                break;

            case "cross_up":
            case "cross_down":
                if (element.TryGetProperty("left", out var xLeft)) WalkExpr(xLeft, path + ".left", problems);
                if (element.TryGetProperty("right", out var xRight)) WalkExpr(xRight, path + ".right", problems);
                break;

            case "if":
                if (element.TryGetProperty("condition", out var condEl)) WalkExpr(condEl, path + ".condition", problems);
                if (element.TryGetProperty("then", out var thenEl)) WalkExpr(thenEl, path + ".then", problems);
                if (element.TryGetProperty("else", out var elseEl)) WalkExpr(elseEl, path + ".else", problems);
                break;

            // shift and pct_change reach this case after their offsets were checked above, so
            // their expr child is walked as well.
            case "shift":
            case "rolling":
            case "rolling_mean":
            case "rolling_std":
            case "pct_change":
            case "ema":
            case "opening_range":
            case "session_value":
                if (element.TryGetProperty("expr", out var exprEl)) WalkExpr(exprEl, path + ".expr", problems);
                break;
        }
    }

    /// <summary>
    /// Erkennt ungültige (von OpenAI erfundene) DSL-Felder wie 'debugValueSeries'.
    /// Die offizielle DSL nutzt 'debugOutputs' (Name + Expression).
    /// </summary>
    private static bool TryDetectUnsupportedDebugValueSeriesJson(string dslJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(dslJson);
            var root = doc.RootElement;

            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dslSpec", out var wrapped))
            {
                root = wrapped;
            }
            else if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("dsl_spec", out var wrappedSnake))
            {
                root = wrappedSnake;
            }

            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // Only the spec level is looked at. A debugValueSeries key inside expression or
            // debugOutputs is not matched.
            return root.TryGetProperty("debugValueSeries", out _) || root.TryGetProperty("debug_value_series", out _);
        }
        catch
        {
            return false;
        }
    }

    [McpServerTool(Name = "get_dsl_schema")]
    [Description("Gibt die DSL-Spezifikation als JSON zurück: erlaubte Knotenarten, Operatoren, Datenquellen, Limits und Beispiele.")]
    public async Task<string> GetDslSchema()
    {
        await Task.Yield();
        // Built fresh on every call from dictionaries and anonymous objects. No naming policy is
        // set, so every key and property name is serialized as written. option_quote field_values
        // come from the enum names at runtime and need no edits here when that enum changes. The
        // ms_of_day rule uses 10:00 = 10 × 3,600,000 = 36,000,000 ms and 11:00 = 39,600,000 ms.
        var schema = new Dictionary<string, object>
        {
            ["engineVersion"] = "1",
            ["output_types"] = new[] { "Decimal", "Bool", "Int" },
            ["nodes"] = new Dictionary<string, object>
            {
                ["const"] = new
                {
                    required = new[] { "value" },
                    optional = new[] { "unit" },
                    value_types = new[] { "number", "bool", "string" },
                    units = new[] { "percent", "%", "fraction", "raw" },
                    notes = new[]
                    {
                        "Wenn unit='percent' oder value als String mit '%' angegeben ist (z.B. '0.1%'), wird automatisch X/100 als Bruch gespeichert.",
                        "Wichtig: pct_change liefert bereits den Bruch (0.001 = 0.1%)."
                    }
                },
                ["source"] = new { required = new[] { "data_source" }, optional = new[] { "field" } },
                ["intraday_bucket_stat"] = new
                {
                    required = new[] { "data_source", "metric" },
                    optional = new[] { "lookback_years", "from_date", "to_date", "weekday", "weekday_bitmask" },
                    data_sources = new[] { "SPX_MINUTE" },
                    metrics = new[] { "close_minus_open", "minute_close_minus_open" },
                    notes = new[]
                    {
                        "Enterprise v1: deterministisch & extrem performant via Cache.",
                        "Empfehlung: persistValuesToDatabase=true (sonst wird die Serie bei Bedarf erneut berechnet).",
                        "Semantik: liefert pro Timestamp den historischen Durchschnitt für den Minute-Slot (Session-Minute) über die letzten N Jahre.",
                        "metric='close_minus_open' bedeutet: Close(minute) - Open(SessionOpen) für jeden Tag, dann Durchschnitt pro Minute-Slot.",
                        "metric='minute_close_minus_open' bedeutet: Close(dieser Minute) - Open(dieser Minute) für jeden Tag, dann Durchschnitt pro Minute-Slot.",
                        "Zeitraum: Entweder lookback_years (rolling, Anchor=BacktestEndDate) ODER fixer Zeitraum (from_date/to_date, YYYY-MM-DD).",
                        "Optional: weekday/weekday_bitmask um die Aggregation auf bestimmte Wochentage zu filtern (z.B. Debug-Serien pro Wochentag)."
                    }
                },
                ["unary"] = new { required = new[] { "op", "arg" }, op_values = new[] { "abs", "not", "neg" } },
                ["binary"] = new { required = new[] { "op", "left", "right" }, op_values = new[] { "add", "sub", "mul", "div", "and", "or", "gt", "gte", "lt", "lte", "eq", "neq" } },
                ["if"] = new { required = new[] { "condition", "then", "else" } },
                ["shift"] = new
                {
                    required = new[] { "expr", "offset" },
                    offset = new { minutes = "int>0", sessions = "int>0" },
                    notes = new[]
                    {
                        "WICHTIG: offset.minutes/offset.sessions müssen > 0 sein. Negative oder 0 Offsets sind ungültig (werden nicht still 'geklemmt').",
                        "Für 'vorherige Minute' nutze: { kind:'shift', expr:..., offset:{ minutes: 1 } }."
                    }
                },
                ["rolling"] = new { required = new[] { "op", "expr", "window" }, op_values = new[] { "sum", "max", "min", "mean", "std" }, window = new { unit = new[] { "minute", "session" }, size = "int>0" } },
                ["rolling_mean"] = new { required = new[] { "expr", "window" }, notes = new[] { "Alias für rolling(op='mean', ...). Reduziert LLM-Fehler und AST-Größe." } },
                ["rolling_std"] = new { required = new[] { "expr", "window" }, notes = new[] { "Alias für rolling(op='std', ...). Population-Std (Varianz über n)." } },
                ["pct_change"] = new
                {
                    required = new[] { "expr", "offset" },
                    offset = new { minutes = "int>0", sessions = "int>0" },
                    notes = new[]
                    {
                        "WICHTIG: offset.minutes/offset.sessions müssen > 0 sein. Negative oder 0 Offsets sind ungültig.",
                        "pct_change liefert einen Bruch (0.001 = 0.1%)."
                    }
                },
                ["ema"] = new
                {
                    required = new[] { "expr", "period" },
                    notes = new[]
                    {
                        "EMA ist stateful/rekursiv und läuft CONTINUOUS über den Datensatz (kein Tages-Reset).",
                        "Formel: EMA_t = α*x_t + (1-α)*EMA_{t-1}, α = 2/(period+1).",
                        "Seed: erster nicht-null Inputwert => EMA existiert ab der ersten Minute mit Daten."
                    }
                },
                ["opening_range"] = new
                {
                    required = new[] { "expr", "minutes" },
                    optional = new[] { "mode" },
                    modes = new[] { "points", "percent_of_open" },
                    notes = new[]
                    {
                        "Berechnet High-Low der ERSTEN N Minuten ab Session-Open (nicht trailing window).",
                        "mode='points' => Punkte; mode='percent_of_open' => (High-Low)/Open (Bruch, 0.001 = 0.1%)."
                    }
                },
                ["session_value"] = new { required = new[] { "mode", "expr" }, mode_values = new[] { "session_open", "session_close", "prev_session_close", "next_session_open" } },
                ["cross_up"] = new
                {
                    required = new[] { "left", "right" },
                    notes = new[]
                    {
                        "Bool: left kreuzt right nach oben (now: left>right AND prev: left<=right).",
                        "Ersetzt das fehleranfällige Shift+Compare Muster."
                    }
                },
                ["cross_down"] = new
                {
                    required = new[] { "left", "right" },
                    notes = new[]
                    {
                        "Bool: left kreuzt right nach unten (now: left<right AND prev: left>=right).",
                        "Ersetzt das fehleranfällige Shift+Compare Muster."
                    }
                },
                ["session_ms"] = new
                {
                    required = Array.Empty<string>(),
                    optional = Array.Empty<string>(),
                    notes = new[]
                    {
                        "Millisecond-Zeitfunktion: ms seit Session-Open (0 am Open, dann +60000 pro Minute im Minute-Grid).",
                        "Typisch für Zeitfilter: (session_ms >= 30min) AND (session_ms < 90min)."
                    }
                },
                ["ms_of_day"] = new
                {
                    required = Array.Empty<string>(),
                    optional = Array.Empty<string>(),
                    notes = new[]
                    {
                        "Millisecond-Zeitfunktion: ms seit 00:00 (Tagesbeginn) basierend auf dem aktuellen Timestamp.",
                        "Typisch für Zeitfilter: ms_of_day >= 36000000 (10:00) AND ms_of_day < 39600000 (11:00)."
                    }
                },
                ["option_quote"] = new
                {
                    required = new[] { "selector", "field", "granularity" },
                    granularity_values = new[] { "MINUTE", "DAY" },
                    field_values = Enum.GetNames(typeof(PelviTec.SYSAFEN_DslOptionQuoteField))
                }
            },
            ["data_sources"] = new object[]
            {
                new { value = "SPX_MINUTE", description = "SPX Minutenwerte (index_data).", field_values = new[] { "value", "open", "high", "low", "close", "volume", "count" } },
                new { value = "SPX_SECOND", description = "SPX Sekundenwerte (index_data_seconds).", field_values = new[] { "value", "open", "high", "low", "close", "volume", "count" } },
                new { value = "SPX_EMA", description = "EMA auf Minutenbasis.", field_values = new[] { "ema_5", "ema_20", "ema_40" } },
                new { value = "SPX_SMA", description = "SMA auf Minutenbasis.", field_values = new[] { "sma_5", "sma_20", "sma_40" } },
                new { value = "SPX_FLUCTUATION", description = "Fluctuation auf Minutenbasis.", field_values = new[] { "fluc_5", "fluc_20", "fluc_40" } },
                new { value = "SPX_EOD", description = "Exakte Tageswerte aus index_data_eod.", field_values = new[] { "open", "close" } }
            },
            ["professional_rules"] = new object[]
            {
                new { title = "Overnight Gap exakt", rule = "Für Overnight Gap (Open heute - Close vorher) nutze SPX_EOD field open/close. Nicht aus SPX_MINUTE approximieren." },
                new { title = "Bool", rule = "Vergleiche liefern Bool. Vermeide if(cond){true}else{false}." },
                new { title = "Prozent normalisieren", rule = "Wenn der User Prozent erwähnt: X% => X/100 als Bruch modellieren. Für DSL kannst du const.value als '0.1%' schreiben oder unit='percent' verwenden. pct_change liefert bereits Bruch." },
                new { title = "Availability-First (GLOBAL)", rule = "GLOBAL: Prüfe zuerst, ob die exakt verlangte Größe direkt als data_source+field existiert (Schema ist Source-of-Truth). Wenn nicht verfügbar: leite sie deterministisch via DSL ab (z.B. ema(expr,period), rolling(sum)/n). Wenn weder verfügbar noch ableitbar: frage gezielt nach oder nenne Alternativen." },
                new { title = "Opening Range", rule = "Für 'Opening Range der ersten N Minuten ab Open' nutze opening_range(expr=SPX_MINUTE, minutes=N, mode='percent_of_open' oder 'points'). Rolling-Fenster sind trailing und oft falsch." },
                new { title = "Intraday Bucket Stats", rule = "Für 'Durchschnitt (Close-Open) pro MinuteSlot über X Jahre' nutze intraday_bucket_stat(data_source='SPX_MINUTE', metric='close_minus_open', lookback_years=X)." },
                new { title = "Zeitfilter", rule = "Für Zeitfenster nutze ms_of_day oder session_ms. Beispiel: 10:00–11:00 => ms_of_day >= 36000000 AND ms_of_day < 39600000." },
                new { title = "Options", rule = "option_quote.granularity nur MINUTE oder DAY." }
            }
        };

        // The ok=true wrapper around a schema object is the shape TryDetectDslSchemaPayload
        // recognizes; that is how lint_dsl_json tells a pasted schema from a spec. The
        // data_sources fields listed here match allowedFieldsBySource in CollectDslHardValidation.
        // Editing one list without the other makes the schema offer values the hard check rejects,
        // or hide values it accepts.
        return JsonSerializer.Serialize(new { ok = true, schema }, new JsonSerializerOptions { WriteIndented = true });
    }

    [McpServerTool(Name = "explain_dsl_json")]
    [Description("Erklärt ein DSL JSON in verständlichen Worten (inkl. verwendete Datenquellen) und gibt Hinweise/Warnungen zurück.")]
    public async Task<string> ExplainDslJson(
        [Description("DSL JSON Spec oder Wrapper mit dslSpec")] string dsl_json)
    {
        await Task.Yield();
        if (string.IsNullOrWhiteSpace(dsl_json))
        {
            return JsonSerializer.Serialize(new { ok = false, error = "dsl_json darf nicht leer sein." }, new JsonSerializerOptions { WriteIndented = true });
        }

        try
        {
            // As in lint, the raw text goes to ParseFromConfigJson directly. Any parse exception
            // turns into ok=false with its message.
            var spec = PelviTec.SYSAFEN_DslSpec.ParseFromConfigJson(dsl_json);
            // The set ignores case, so SPX_MINUTE and spx_minute in one spec are listed once, in
            // the spelling added first.
            var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // ExplainExpression fills sources as a side effect while building the text. It must
            // therefore run before dataSources is read below.
            var explanation = ExplainExpression(spec.Expression, sources);
            var warnings = CollectDslWarnings(spec.Expression);

            return JsonSerializer.Serialize(new
            {
                ok = true,
                outputType = spec.OutputType.ToString(),
                nullHandling = spec.NullHandling.ToString(),
                session = new { open = spec.Session.SessionOpen.ToString("HH:mm"), close = spec.Session.SessionClose.ToString("HH:mm") },
                explanation,
                dataSources = sources.OrderBy(s => s).ToArray(),
                warnings
            }, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { ok = false, error = ex.Message }, new JsonSerializerOptions { WriteIndented = true });
        }
    }

    private static List<string> CollectDslWarnings(PelviTec.SYSAFEN_DslExpression expression)
    {
        // Walk adds warnings in pre-order, a node's own warnings before its children's, so the
        // list reads from the outermost pattern inwards. The same warning can appear more than
        // once when a pattern repeats in the tree.
        var warnings = new List<string>();
        Walk(expression, warnings);
        return warnings;
    }

    private static (List<string> UnknownSources, List<string> UnknownFields) CollectDslHardValidation(PelviTec.SYSAFEN_DslExpression expression)
    {
        // Both sets ignore case, so a source misspelled the same way in three places is reported
        // once.
        var unknownSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var unknownFields = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The allowed sources and fields mirror the data_sources list that get_dsl_schema
        // publishes.
        var allowedSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SPX_MINUTE",
            "SPX_SECOND",
            "SPX_EMA",
            "SPX_SMA",
            "SPX_FLUCTUATION",
            "SPX_EOD"
        };

        // Every allowed source has an entry here, so the field of a known source is always checked
        // against a set.
        var allowedFieldsBySource = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase)
        {
            ["SPX_EOD"] = new HashSet<string>(new[] { "open", "close" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_MINUTE"] = new HashSet<string>(new[] { "value", "open", "high", "low", "close", "volume", "count" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_SECOND"] = new HashSet<string>(new[] { "value", "open", "high", "low", "close", "volume", "count" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_EMA"] = new HashSet<string>(new[] { "ema_5", "ema_20", "ema_40" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_SMA"] = new HashSet<string>(new[] { "sma_5", "sma_20", "sma_40" }, StringComparer.OrdinalIgnoreCase),
            ["SPX_FLUCTUATION"] = new HashSet<string>(new[] { "fluc_5", "fluc_20", "fluc_40" }, StringComparer.OrdinalIgnoreCase)
        };

        void WalkHard(PelviTec.SYSAFEN_DslExpression expr)
        {
            switch (expr)
            {
                case PelviTec.SYSAFEN_DslSourceExpression source:
                {
                    // Source ids are trimmed before lookup, so ' SPX_EOD ' is accepted. A blank or
                    // null data_source is neither allowed nor reported.
                    var id = (source.DataSource ?? "").Trim();
                    if (!allowedSources.Contains(id))
                    {
                        if (!string.IsNullOrWhiteSpace(id))
                        {
                            unknownSources.Add(id);
                        }
                    }
                    else if (!string.IsNullOrWhiteSpace(source.Field) && allowedFieldsBySource.TryGetValue(id, out var allowedFields))
                    {
                        // Fields are checked only for a known source with a non-blank field; a
                        // missing field passes. An unknown field is reported as source.field, for
                        // example SPX_EOD with field high gives SPX_EOD.high.
                        var field = source.Field.Trim();
                        if (!allowedFields.Contains(field))
                        {
                            unknownFields.Add($"{id}.{field}");
                        }
                    }
                    break;
                }
                // Every wrapping node kind passes its sub-expressions on, so a source at any depth
                // is checked.
                case PelviTec.SYSAFEN_DslSessionValueExpression sess:
                    WalkHard(sess.Expression);
                    break;
                case PelviTec.SYSAFEN_DslUnaryExpression u:
                    WalkHard(u.Argument);
                    break;
                case PelviTec.SYSAFEN_DslBinaryExpression b:
                    WalkHard(b.Left);
                    WalkHard(b.Right);
                    break;
                case PelviTec.SYSAFEN_DslCrossUpExpression cu:
                    WalkHard(cu.Left);
                    WalkHard(cu.Right);
                    break;
                case PelviTec.SYSAFEN_DslCrossDownExpression cd:
                    WalkHard(cd.Left);
                    WalkHard(cd.Right);
                    break;
                case PelviTec.SYSAFEN_DslIfExpression i:
                    WalkHard(i.Condition);
                    WalkHard(i.ThenExpression);
                    WalkHard(i.ElseExpression);
                    break;
                case PelviTec.SYSAFEN_DslShiftExpression sh:
                    WalkHard(sh.Expression);
                    break;
                case PelviTec.SYSAFEN_DslRollingExpression r:
                    WalkHard(r.Expression);
                    break;
                case PelviTec.SYSAFEN_DslPctChangeExpression pc:
                    WalkHard(pc.Expression);
                    break;
                case PelviTec.SYSAFEN_DslEmaExpression e:
                    WalkHard(e.Expression);
                    break;
                case PelviTec.SYSAFEN_DslOpeningRangeExpression o:
                    WalkHard(o.Expression);
                    break;
                // For intraday_bucket_stat only data_source is looked at; its metric and date
                // options are outside this check.
                case PelviTec.SYSAFEN_DslIntradayBucketStatExpression bucketStat:
                {
                    var id = (bucketStat.DataSource ?? "").Trim();
                    if (!allowedSources.Contains(id) && !string.IsNullOrWhiteSpace(id))
                    {
                        unknownSources.Add(id);
                    }
                    break;
                }
                // Any other node kind ends the walk for that branch, for example constants,
                // session_ms, ms_of_day or option_quote.
                default:
                    break;
            }
        }

        WalkHard(expression);

        // Both lists are sorted, so the reply is stable across calls for the same spec.
        return (unknownSources.OrderBy(s => s).ToList(), unknownFields.OrderBy(s => s).ToList());
    }

    private static void Walk(PelviTec.SYSAFEN_DslExpression expression, List<string> warnings)
    {

        switch (expression)
        {
            case PelviTec.SYSAFEN_DslIntradayBucketStatExpression:
                // no warnings here (ok), but keep the explicit case for completeness
                break;
            case PelviTec.SYSAFEN_DslIfExpression i:
                // Fires only for the exact pair then=true, else=false. The inverted pair means
                // NOT(condition) and gets no warning.
                if (i.ThenExpression is PelviTec.SYSAFEN_DslConstantBoolExpression thenConst &&
                    i.ElseExpression is PelviTec.SYSAFEN_DslConstantBoolExpression elseConst &&
                    thenConst.Value && !elseConst.Value)
                {
                    warnings.Add("Unnötiges Muster: if(Bedingung){true}else{false}. Nutze direkt die Bedingung als Bool.");
                }
                // Children are walked after this node's check, so each nested if gets its own
                // warning.
                Walk(i.Condition, warnings);
                Walk(i.ThenExpression, warnings);
                Walk(i.ElseExpression, warnings);
                break;

            case PelviTec.SYSAFEN_DslBinaryExpression b:
                // Warn for the common (and wrong) 'open gap' approximation pattern.
                if (string.Equals(b.Operator, "sub", StringComparison.OrdinalIgnoreCase) &&
                    LooksLikeSessionOpenOnMinuteSource(b.Left) &&
                    LooksLikePrevSessionCloseOnMinuteSource(b.Right))
                {
                    // Matches only sub(session_open(SPX_MINUTE), prev_session_close(SPX_MINUTE))
                    // in that order. The reversed subtraction or another source does not match,
                    // and the source's field is not looked at.
                    warnings.Add("Overnight-Gap wird aus SPX_MINUTE approximiert. Für exakte Tages-Open/Close nutze SPX_EOD mit field 'open'/'close'.");
                }

                // Warn for the very common bug: Open > PrevClose is NOT 'Overnight Gap > X'.
                if (IsComparison(b.Operator) &&
                    LooksLikeSessionOpenOnMinuteSource(b.Left) &&
                    LooksLikePrevSessionCloseOnMinuteSource(b.Right))
                {
                    // The same open and previous-close pair, but under a comparison operator, for
                    // example gt(session_open(...), prev_session_close(...)). That compares the
                    // two levels rather than the size of the gap.
                    warnings.Add("Vergleich Open > PrevClose ist NICHT 'Gap > 20'. Für Gap: (Open - PrevClose) > 20 und idealerweise SPX_EOD nutzen.");
                }

                // Opening-range style: max/min over 120 minutes vs open is almost always wrong as TRAILING window.
                if (LooksLikeOpeningRangeTrailingWindowPattern(b))
                {
                    // The whole binary node is handed over. The detector itself requires a
                    // comparison at the top, with the range ratio on one side.
                    warnings.Add("Opening-Range Pattern erkannt, aber das ist ein TRAILING Rolling-Fenster (letzte N Minuten). Für 'erste N Minuten ab Session-Open' nutze opening_range(expr=SPX_MINUTE, minutes=N, mode='percent_of_open' oder 'points').");
                }

                // Common mistake: percent change returned as fraction (0.000480), but compared to a tiny constant (0.2) as if it were percent.
                // Example: (pct_change(...) > 0.2) => almost always false in real markets.
                if (IsComparison(b.Operator))
                {
                    // One side must be pct_change or abs(pct_change) and the other a numeric
                    // constant before the threshold is examined.
                    if (LooksLikePctChangeOrAbsPctChange(b.Left) || LooksLikePctChangeOrAbsPctChange(b.Right))
                    {
                        if (TryGetConstantDecimal(b.Left, out _) || TryGetConstantDecimal(b.Right, out _))
                        {
                            // A constant on the left wins; the right side is read only when the
                            // left is not a constant. Example: gt(pct_change(x), 0.2) takes 0.2,
                            // which lies strictly between 0 and 1, so the hint is added; 0.002
                            // gets it as well. A threshold of 2, of 0 or below 0 adds nothing.
                            var constant = TryGetConstantDecimal(b.Left, out var leftConstant) ? leftConstant : (TryGetConstantDecimal(b.Right, out var rightConstant) ? rightConstant : 0m);
                            if (constant > 0m && constant < 1m)
                            {
                                warnings.Add("Hinweis zu Prozent: pct_change liefert einen BRUCH (z.B. 0.001 = 0.1%). Wenn du im Text Prozent meinst, nutze '0.1%' (String) oder const.unit='percent' bzw. teile durch 100.");
                            }
                        }
                    }

                    // Warn for an overnight-gap threshold built from SPX_MINUTE:
                    // (session_open - prev_session_close) > constant.
                    if (string.Equals(b.Operator, "gt", StringComparison.OrdinalIgnoreCase))
                    {
                        // Trace for gt(sub(session_open(SPX_MINUTE),
                        // prev_session_close(SPX_MINUTE)), 20): this node adds the threshold
                        // warning. Recursing into the left child then meets the sub pattern above
                        // and adds the approximation warning, so the spec gets two related
                        // warnings.
                        if (b.Left is PelviTec.SYSAFEN_DslBinaryExpression leftBin &&
                            string.Equals(leftBin.Operator, "sub", StringComparison.OrdinalIgnoreCase) &&
                            LooksLikeSessionOpenOnMinuteSource(leftBin.Left) &&
                            LooksLikePrevSessionCloseOnMinuteSource(leftBin.Right) &&
                            b.Right is PelviTec.SYSAFEN_DslConstantExpression)
                        {
                            warnings.Add("Overnight-Gap mit Schwellwert erkannt, aber Basis ist SPX_MINUTE. Für professionelle, exakte Werte nutze SPX_EOD open/close.");
                        }
                    }
                }
                // Recursion follows all checks for this node, for every binary operator.
                Walk(b.Left, warnings);
                Walk(b.Right, warnings);
                break;

            case PelviTec.SYSAFEN_DslCrossUpExpression cu:
                Walk(cu.Left, warnings);
                Walk(cu.Right, warnings);
                break;

            case PelviTec.SYSAFEN_DslCrossDownExpression cd:
                Walk(cd.Left, warnings);
                Walk(cd.Right, warnings);
                break;

            case PelviTec.SYSAFEN_DslUnaryExpression u:
                Walk(u.Argument, warnings);
                break;

            case PelviTec.SYSAFEN_DslShiftExpression s:
                Walk(s.Expression, warnings);
                break;

            case PelviTec.SYSAFEN_DslRollingExpression r:
                Walk(r.Expression, warnings);
                break;

            case PelviTec.SYSAFEN_DslPctChangeExpression p:
                Walk(p.Expression, warnings);
                break;

            case PelviTec.SYSAFEN_DslEmaExpression e:
                Walk(e.Expression, warnings);
                break;

            case PelviTec.SYSAFEN_DslOpeningRangeExpression o:
                Walk(o.Expression, warnings);
                break;

            case PelviTec.SYSAFEN_DslSessionValueExpression sv:
                Walk(sv.Expression, warnings);
                break;

            default:
                break;
        }
    }

    private static bool IsComparison(string op)
    {
        // Accepts the DSL word operators and their symbolic forms, ignoring case and surrounding
        // spaces. 'and', 'or' and the arithmetic operators return false.
        var o = op.Trim().ToLowerInvariant();
        return o is "gt" or "lt" or "eq" or ">=" or "<=" or "==" or "!=" or "gte" or "lte" or "neq" or "<" or ">";
    }

    private static bool LooksLikeSessionOpenOnMinuteSource(PelviTec.SYSAFEN_DslExpression expr)
    {
        // Matches only a session_value with mode session_open that wraps an SPX_MINUTE source
        // directly. A shift or other node in between, or another source, returns false.
        if (expr is not PelviTec.SYSAFEN_DslSessionValueExpression sv) return false;
        if (!string.Equals(sv.Mode, "session_open", StringComparison.OrdinalIgnoreCase)) return false;
        if (sv.Expression is not PelviTec.SYSAFEN_DslSourceExpression src) return false;
        return string.Equals(src.DataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase);
    }

    private static bool LooksLikePrevSessionCloseOnMinuteSource(PelviTec.SYSAFEN_DslExpression expr)
    {
        // Mirror of the session-open check, for mode prev_session_close.
        if (expr is not PelviTec.SYSAFEN_DslSessionValueExpression sv) return false;
        if (!string.Equals(sv.Mode, "prev_session_close", StringComparison.OrdinalIgnoreCase)) return false;
        if (sv.Expression is not PelviTec.SYSAFEN_DslSourceExpression src) return false;
        return string.Equals(src.DataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase);
    }

    private static bool TryGetConstantDecimal(PelviTec.SYSAFEN_DslExpression expr, out decimal value)
    {
        // Only numeric constants count. A boolean constant is a different node type and returns
        // false.
        if (expr is PelviTec.SYSAFEN_DslConstantExpression c)
        {
            value = c.Value;
            return true;
        }

        // value is 0 when false is returned, so callers read it only after checking the result.
        value = 0m;
        return false;
    }

    private static bool LooksLikePctChangeOrAbsPctChange(PelviTec.SYSAFEN_DslExpression expr)
    {
        // Matches plain pct_change, or abs directly around it. neg(pct_change), or pct_change
        // inside any other node, is not matched.
        if (expr is PelviTec.SYSAFEN_DslPctChangeExpression) return true;
        if (expr is PelviTec.SYSAFEN_DslUnaryExpression u && string.Equals(u.Operator, "abs", StringComparison.OrdinalIgnoreCase))
        {
            if (u.Argument is PelviTec.SYSAFEN_DslPctChangeExpression) return true;
        }
        return false;
    }

    private static bool LooksLikeOpeningRangeTrailingWindowPattern(PelviTec.SYSAFEN_DslExpression expr)
    {
        // Detect pattern for comparing trailing max(120)-min(120) range versus session open.
        // Typical LLM output:
        // gt( (sub(max(120) - min(120)) / session_open) , 0.002 )
        if (expr is not PelviTec.SYSAFEN_DslBinaryExpression cmp) return false;
        if (!IsComparison(cmp.Operator)) return false;

        // The first binary operand is taken, left before right. If the left side is binary but not
        // a division, the right side is never tried.
        var divExpr = cmp.Left as PelviTec.SYSAFEN_DslBinaryExpression ?? cmp.Right as PelviTec.SYSAFEN_DslBinaryExpression;
        if (divExpr is null) return false;
        if (!string.Equals(divExpr.Operator, "div", StringComparison.OrdinalIgnoreCase)) return false;

        // Need a session_open on SPX_MINUTE somewhere in the division
        var hasSessionOpen = LooksLikeSessionOpenOnMinuteSource(divExpr.Right);
        if (!hasSessionOpen) return false;

        // Numerator should be sub(maxRoll, minRoll) with the same window size
        if (divExpr.Left is not PelviTec.SYSAFEN_DslBinaryExpression sub) return false;
        if (!string.Equals(sub.Operator, "sub", StringComparison.OrdinalIgnoreCase)) return false;

        // Example match: gt(div(sub(rolling(max, SPX_MINUTE, 120 minute), rolling(min, SPX_MINUTE,
        // 120 minute)), session_open(SPX_MINUTE)), 0.002) returns true. With windows of 120 and 60
        // minutes, or with max and min swapped, it returns false.
        if (!LooksLikeRollingExtremumOnMinuteSource(sub.Left, "max", out var maxWin)) return false;
        if (!LooksLikeRollingExtremumOnMinuteSource(sub.Right, "min", out var minWin)) return false;

        if (maxWin is null || minWin is null) return false;
        return maxWin.Value == minWin.Value;
    }

    private static bool LooksLikeRollingExtremumOnMinuteSource(PelviTec.SYSAFEN_DslExpression expr, string expectedOp, out int? windowSize)
    {
        windowSize = null;
        // Matches a rolling node whose op equals expectedOp, case aside, and whose expr is an
        // SPX_MINUTE source directly. The unit must be minute or minutes, so a session window
        // returns false.
        if (expr is not PelviTec.SYSAFEN_DslRollingExpression r) return false;
        if (!string.Equals(r.Operator, expectedOp, StringComparison.OrdinalIgnoreCase)) return false;
        if (r.Expression is not PelviTec.SYSAFEN_DslSourceExpression src) return false;
        if (!string.Equals(src.DataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase)) return false;
        if (!(string.Equals(r.Window.Unit, "minute", StringComparison.OrdinalIgnoreCase) || string.Equals(r.Window.Unit, "minutes", StringComparison.OrdinalIgnoreCase))) return false;
        windowSize = r.Window.Size;
        // A window size of zero or below returns false, even though windowSize has already been
        // set.
        return windowSize > 0;
    }

    private static string ExplainExpression(PelviTec.SYSAFEN_DslExpression expression, ISet<string> sources)
    {
        switch (expression)
        {
            case PelviTec.SYSAFEN_DslConstantExpression c:
                return c.Value.ToString();
            case PelviTec.SYSAFEN_DslConstantBoolExpression cb:
                return cb.Value ? "WAHR" : "FALSCH";
            case PelviTec.SYSAFEN_DslSourceExpression src:
                // Every source reached adds its data_source to the shared set, which
                // ExplainDslJson returns as dataSources.
                sources.Add(src.DataSource);
                return ExplainSource(src);
            case PelviTec.SYSAFEN_DslSessionValueExpression sess:
                return ExplainSessionValue(sess, sources);
            case PelviTec.SYSAFEN_DslSessionMsExpression:
                return "Zeit seit Session-Open (ms)";
            case PelviTec.SYSAFEN_DslMsOfDayExpression:
                return "Zeit seit Tagesbeginn (ms)";
            case PelviTec.SYSAFEN_DslUnaryExpression u:
                return ExplainUnary(u, sources);
            case PelviTec.SYSAFEN_DslBinaryExpression b:
                return ExplainBinary(b, sources);
            case PelviTec.SYSAFEN_DslCrossUpExpression cu:
                return $"Cross-Up: ({ExplainExpression(cu.Left, sources)}) kreuzt ({ExplainExpression(cu.Right, sources)}) nach oben";
            case PelviTec.SYSAFEN_DslCrossDownExpression cd:
                return $"Cross-Down: ({ExplainExpression(cd.Left, sources)}) kreuzt ({ExplainExpression(cd.Right, sources)}) nach unten";
            case PelviTec.SYSAFEN_DslIfExpression i:
                return $"WENN ({ExplainExpression(i.Condition, sources)}) DANN ({ExplainExpression(i.ThenExpression, sources)}) SONST ({ExplainExpression(i.ElseExpression, sources)})";
            case PelviTec.SYSAFEN_DslShiftExpression s:
            {
                // Minutes win when set; otherwise sessions are shown, and with neither set the
                // text reads '0 Sessions'. Example: shift of the SPX_MINUTE close by one minute
                // reads 'SPX Close (Minute) vor 1 Minuten'.
                var unit =
                    s.Offset.Minutes is not null
                        ? $"{s.Offset.Minutes} Minuten"
                        : $"{s.Offset.Sessions ?? 0} Sessions";
                return $"{ExplainExpression(s.Expression, sources)} vor {unit}";
            }
            case PelviTec.SYSAFEN_DslRollingExpression r:
                // Example: rolling op mean over a 20 minute window of SPX_MINUTE without field
                // reads 'MEAN über Fenster (20 minute) von SPX Kurs (Minute)'.
                return $"{r.Operator.ToUpperInvariant()} über Fenster ({r.Window.Size} {r.Window.Unit}) von {ExplainExpression(r.Expression, sources)}";
            case PelviTec.SYSAFEN_DslPctChangeExpression p:
                // Same unit choice as for shift: minutes first, then sessions, with 0 Sessions
                // when neither is set.
                var offsetUnit = p.Offset.Minutes is not null ? $"{p.Offset.Minutes} Minuten" : $"{p.Offset.Sessions ?? 0} Sessions";
                return $"prozentuale Veränderung von {ExplainExpression(p.Expression, sources)} gegenüber vor {offsetUnit}";

            case PelviTec.SYSAFEN_DslEmaExpression e:
                return $"EMA({e.Period}) von {ExplainExpression(e.Expression, sources)} (continuous, kein Tages-Reset)";

            case PelviTec.SYSAFEN_DslOpeningRangeExpression o:
            {
                // A null or blank mode reads like points. Only percent_of_open changes the
                // wording.
                var mode = (o.Mode ?? "points").Trim().ToLowerInvariant();
                var unit = mode == "percent_of_open" ? "als Prozent vom Open" : "in Punkten";
                return $"Opening-Range (High-Low) der ersten {o.Minutes} Minuten ab Session-Open {unit} von {ExplainExpression(o.Expression, sources)}";
            }

            case PelviTec.SYSAFEN_DslOptionQuoteExpression oq:
                // The selector is described by its runtime type name only. Its contents are not
                // explained, and it adds nothing to the source set.
                return $"Optionswert {oq.Field} ({oq.Granularity}) über Selector {oq.Selector.GetType().Name}";
            default:
                // Node types without a case here are named by their type instead of throwing, so
                // explain_dsl_json still returns a text.
                return $"(unbekannter Ausdruck: {expression.GetType().Name})";
        }
    }

    private static string ExplainSource(PelviTec.SYSAFEN_DslSourceExpression src)
    {
        // Each known source maps its field to a readable label, and an unrecognized field keeps
        // its raw name. SPX_FLUCTUATION and any other source reach the fallback at the end, for
        // example SPX_FLUCTUATION with fluc_20 reads 'SPX_FLUCTUATION (fluc_20)'.
        if (string.Equals(src.DataSource, "SPX_EOD", StringComparison.OrdinalIgnoreCase))
        {
            var f = (src.Field ?? "").Trim().ToLowerInvariant();
            if (f == "open") return "Tages-Eröffnungskurs (EOD)";
            if (f == "close") return "Tages-Schlusskurs (EOD)";
            return "SPX Tagesdaten (EOD)";
        }

        if (string.Equals(src.DataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase))
        {
            // A missing field defaults to value, and an empty field maps to the same label, so
            // both read 'SPX Kurs (Minute)'.
            var f = (src.Field ?? "value").Trim().ToLowerInvariant();
            return f switch
            {
                "value" or "" => "SPX Kurs (Minute)",
                "open" => "SPX Open (Minute)",
                "high" => "SPX High (Minute)",
                "low" => "SPX Low (Minute)",
                "close" => "SPX Close (Minute)",
                "volume" => "SPX Volume (Minute)",
                "count" => "SPX Count (Minute)",
                _ => $"SPX_MINUTE ({src.Field})"
            };
        }

        if (string.Equals(src.DataSource, "SPX_SECOND", StringComparison.OrdinalIgnoreCase))
        {
            var f = (src.Field ?? "value").Trim().ToLowerInvariant();
            return f switch
            {
                "value" or "" => "SPX Kurs (Sekunde)",
                "open" => "SPX Open (Sekunde)",
                "high" => "SPX High (Sekunde)",
                "low" => "SPX Low (Sekunde)",
                "close" => "SPX Close (Sekunde)",
                "volume" => "SPX Volume (Sekunde)",
                "count" => "SPX Count (Sekunde)",
                _ => $"SPX_SECOND ({src.Field})"
            };
        }

        if (string.Equals(src.DataSource, "SPX_EMA", StringComparison.OrdinalIgnoreCase))
        {
            // Without a field the label shows ema_20 (sma_20 for SPX_SMA below). A given field is
            // shown as written, untrimmed.
            return $"SPX EMA ({src.Field ?? "ema_20"})";
        }

        if (string.Equals(src.DataSource, "SPX_SMA", StringComparison.OrdinalIgnoreCase))
        {
            return $"SPX SMA ({src.Field ?? "sma_20"})";
        }

        // Fallback (future-proof)
        return src.DataSource + (src.Field == null ? "" : $" ({src.Field})");
    }

    private static string ExplainSessionValue(PelviTec.SYSAFEN_DslSessionValueExpression sess, ISet<string> sources)
    {
        // The inner text is built first, so inner sources are recorded even when the mode is
        // unknown. An unknown mode is shown as mode(inner).
        var inner = ExplainExpression(sess.Expression, sources);
        var mode = sess.Mode.Trim().ToLowerInvariant();
        return mode switch
        {
            "session_open" => $"Erster Wert des Tages ({inner})",
            "session_close" => $"Letzter Wert des Tages ({inner})",
            "prev_session_close" => $"Schlusskurs vom vorherigen Handelstag ({inner})",
            "next_session_open" => $"Eröffnungskurs vom nächsten Handelstag ({inner})",
            _ => $"{mode}({inner})"
        };
    }

    private static string ExplainUnary(PelviTec.SYSAFEN_DslUnaryExpression unary, ISet<string> sources)
    {
        // The operator is matched lower-cased. An unknown operator keeps its original spelling in
        // the output.
        var op = unary.Operator.Trim().ToLowerInvariant();
        var arg = ExplainExpression(unary.Argument, sources);
        return op switch
        {
            "abs" => $"Betrag von ({arg})",
            "not" => $"NICHT ({arg})",
            "neg" => $"Negativ von ({arg})",
            _ => $"{unary.Operator}({arg})"
        };
    }

    private static string ExplainBinary(PelviTec.SYSAFEN_DslBinaryExpression bin, ISet<string> sources)
    {
        // DSL words and symbolic aliases are read alike. Both operands are explained before the
        // operator is looked at, so their sources are recorded for every operator, known or not.
        var op = bin.Operator.Trim().ToLowerInvariant();
        var left = ExplainExpression(bin.Left, sources);
        var right = ExplainExpression(bin.Right, sources);

        return op switch
        {
            "add" or "+" => $"({left}) + ({right})",
            "sub" or "-" => $"({left}) - ({right})",
            "mul" or "*" => $"({left}) * ({right})",
            "div" or "/" => $"({left}) / ({right})",
            "gt" or ">" => $"({left}) ist größer als ({right})",
            "gte" or ">=" => $"({left}) ist größer oder gleich ({right})",
            "lt" or "<" => $"({left}) ist kleiner als ({right})",
            "lte" or "<=" => $"({left}) ist kleiner oder gleich ({right})",
            "eq" or "==" => $"({left}) ist gleich ({right})",
            "neq" or "!=" => $"({left}) ist ungleich ({right})",
            "and" => $"({left}) UND ({right})",
            "or" => $"({left}) ODER ({right})",
            _ => $"{bin.Operator}({left}, {right})"
        };
    }

    /// <summary>
    /// Accepts a bare spec or one wrapped in dslSpec or dsl_spec, and always returns
    /// {"dslSpec":{...}}. Only engineVersion, outputType, nullHandling, forceRecompute,
    /// persistValuesToDatabase, expression, debugOutputs and session are copied. Any other property
    /// at spec level is not carried into the result.
    /// </summary>
    private static string NormalizeDslConfigJson(JsonElement inputRoot)
    {
        JsonElement root = inputRoot;

        if (root.ValueKind == JsonValueKind.Object)
        {
            // dslSpec is preferred when both wrappers exist. With neither, the input itself is
            // taken as the spec.
            if (root.TryGetProperty("dslSpec", out var wrapped))
            {
                root = wrapped;
            }
            else if (root.TryGetProperty("dsl_spec", out var wrappedSnake))
            {
                root = wrappedSnake;
            }
        }

        // A wrapper whose value is not an object, or a top-level array or scalar, throws.
        // create_dsl_indicator reports that as DSL_SCHEMA_ERROR.
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("DSL Spec muss ein JSON Object sein.");
        }

        // Only the presence of expression is required here; its shape is checked later by
        // ParseFromConfigJson.
        if (!root.TryGetProperty("expression", out var expressionEl))
        {
            throw new ArgumentException("DSL Spec benötigt property 'expression'.");
        }

        var normalized = new Dictionary<string, object>();
        // camelCase is read first, then snake_case, then the default. Only string values count, so
        // engineVersion given as the number 1 is ignored and the default "1" is written.
        normalized["engineVersion"] = ReadString(root, "engineVersion") ?? ReadString(root, "engine_version") ?? "1";
        normalized["outputType"] = ReadString(root, "outputType") ?? ReadString(root, "output_type") ?? "Decimal";
        normalized["nullHandling"] = ReadString(root, "nullHandling") ?? ReadString(root, "null_handling") ?? "PropagateNulls";
        // Booleans must be JSON true or false; a string "true" is ignored and the default applies.
        // The defaults are false for forceRecompute and true for persistValuesToDatabase.
        normalized["forceRecompute"] = ReadBool(root, "forceRecompute") ?? ReadBool(root, "force_recompute") ?? false;
        normalized["persistValuesToDatabase"] = ReadBool(root, "persistValuesToDatabase") ?? ReadBool(root, "persist_values_to_database") ?? true;
        // expression is carried over as the original JsonElement and serialized verbatim. Node
        // spelling and any extra properties inside it are kept unchanged.
        normalized["expression"] = expressionEl;
        // When present under either spelling, debugOutputs is copied as it stands, of any JSON
        // kind.
        if (root.TryGetProperty("debugOutputs", out var debugOutputsEl) || root.TryGetProperty("debug_outputs", out debugOutputsEl))
        {
            normalized["debugOutputs"] = debugOutputsEl;
        }

        // A session that is not an object is dropped. An object session always produces a session
        // entry, which stays empty when no open or close text is found under any of the three
        // spellings.
        if (root.TryGetProperty("session", out var sessionEl) && sessionEl.ValueKind == JsonValueKind.Object)
        {
            var sessionOpenText = ReadString(sessionEl, "open") ?? ReadString(sessionEl, "sessionOpen") ?? ReadString(sessionEl, "session_open");
            var sessionCloseText = ReadString(sessionEl, "close") ?? ReadString(sessionEl, "sessionClose") ?? ReadString(sessionEl, "session_close");
            var sessionObj = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(sessionOpenText))
            {
                sessionObj["open"] = sessionOpenText;
            }
            if (!string.IsNullOrWhiteSpace(sessionCloseText))
            {
                sessionObj["close"] = sessionCloseText;
            }
            normalized["session"] = sessionObj;
        }

        // The output is always wrapped as dslSpec, whatever form came in.
        return JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["dslSpec"] = normalized
        });
    }

    private static string ReadString(JsonElement obj, string name)
    {
        // Returns null for a non-object container, a missing property or a non-string value, so
        // callers can chain alternative names with ??.
        if (obj.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!obj.TryGetProperty(name, out var el))
        {
            return null;
        }

        if (el.ValueKind != JsonValueKind.String)
        {
            return null;
        }

        return el.GetString();
    }

    private static bool? ReadBool(JsonElement obj, string name)
    {
        if (obj.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        if (!obj.TryGetProperty(name, out var el))
        {
            return null;
        }

        // Only the JSON literals true and false are read. Strings, numbers and null give null.
        if (el.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (el.ValueKind == JsonValueKind.False)
        {
            return false;
        }

        return null;
    }

    [McpServerTool(Name = "create_weekday_trigger")]
    [Description("""
        Erstellt einen UniversalTrigger mit WeekDay-Untertrigger.
        Für wiederkehrende Entries an bestimmten Wochentagen zu bestimmten Zeiten.

        WICHTIG:
        WeekdayTrigger erzeugt nur Zeitpunkte und matched immer; er prüft nie Indikatorwerte.
        Für nur wenn ... musst du zusätzlich create_condition_trigger erstellen.

        BEISPIEL: Jeden Wochentag (Mo-Fr) um 10:15 von Juli 2022 bis Juli 2023:
        - weekday_bitmask: 62 (Mo-Fr)
        - times_of_day: '10:15' oder '10:15,14:30' für mehrere Zeiten
        - from_date: '2022-07-01'
        - to_date: '2023-07-01'

        WEEKDAY BITMASK Berechnung:
        - Sonntag = 1, Montag = 2, Dienstag = 4, Mittwoch = 8
        - Donnerstag = 16, Freitag = 32, Samstag = 64
        - Mo-Fr = 2+4+8+16+32 = 62
        - Alle Tage = 127
        - Nur Montag = 2
        - Mo+Mi+Fr = 2+8+32 = 42
        """)]
    public async Task<string> CreateWeekdayTrigger(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Name des Triggers, z.B. 'Täglich 10:15'")] string name,
        [Description("Startdatum im Format 'YYYY-MM-DD'")] string from_date,
        [Description("Enddatum im Format 'YYYY-MM-DD'")] string to_date,
        [Description("Wochentag-Bitmask: Mo-Fr=62, Alle=127, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64, So=1")] int weekday_bitmask,
        [Description("Entry-Zeit(en) als String, z.B. '10:15' oder '9:35,14:30' für mehrere")] string times_of_day,
        [Description("FireType: IMMER 3 (CAN) verwenden! Nur ändern wenn User es explizit verlangt. 1=MUST, 2=NOT, 3=CAN")] int fire_type = 3,
        [Description("UseFloating: IMMER false! Nur true wenn User Floating explizit verlangt")] bool use_floating = false,
        [Description("Floating: Maximale Dauer in Minuten (nur wenn use_floating=true). Beispiel: 20 => 20 Minuten Retry. Alternativ: floating_max_attempts verwenden.")] int floating_max_duration_minutes = 0,
        [Description("Floating: Maximale Anzahl Versuche (nur wenn use_floating=true). Alternative zu floating_max_duration_minutes.")] int floating_max_attempts = 0,
        [Description("Floating: Retry-Intervall in ms (nur wenn use_floating=true). Default: 60000 (1 Minute).")] int floating_attempt_interval_ms = 60000,
        [Description("UseClosest: IMMER false! Nur true wenn User Closest explizit verlangt")] bool use_closest = false,
        [Description("AllowedTimeSpan in ms für Closest-Logik (Default: 0)")] int allowed_time_span_ms = 0)
    {
        // Validierung
        if (!DateTime.TryParse(from_date, out _))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "from_date muss im Format 'YYYY-MM-DD' sein.", new { FromDate = from_date });
        }

        if (!DateTime.TryParse(to_date, out _))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "to_date muss im Format 'YYYY-MM-DD' sein.", new { ToDate = to_date });
        }

        // Both strings passed TryParse above, so Parse cannot fail here. Equal dates pass; only an
        // end strictly before the start is rejected. The original date strings, not the parsed
        // values, go into the config.
        var fromDate = DateTime.Parse(from_date);
        var toDate = DateTime.Parse(to_date);
        if (toDate < fromDate)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "to_date muss nach from_date liegen.", new { FromDate = from_date, ToDate = to_date });
        }

        // 1 to 127 covers every non-empty set of the seven day bits, Sunday=1 up to Saturday=64. A
        // mask of 0 would select no day.
        if (weekday_bitmask < 1 || weekday_bitmask > 127)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "weekday_bitmask muss zwischen 1 und 127 liegen.", new { WeekdayBitmask = weekday_bitmask });
        }

        if (string.IsNullOrWhiteSpace(times_of_day))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "times_of_day darf nicht leer sein.");
        }

        // Times are split on commas and trimmed, so '9:35, 14:30' becomes ['9:35','14:30']. The
        // trimmed strings are stored as written, not reformatted, so '9:35' stays '9:35'. A
        // trailing comma leaves an empty entry, which fails TryParse.
        var timesList = times_of_day.Split(',').Select(t => t.Trim()).ToList();
        foreach (var t in timesList)
        {
            if (!TimeOnly.TryParse(t, out _))
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Ungültiges Zeitformat '{t}'. Verwende 'HH:mm' (z.B. '10:15').", new { Time = t });
            }
        }

        // Main Trigger JSON
        var mainTriggerJson = JsonSerializer.Serialize(new
        {
            fromDate = from_date,
            toDate = to_date,
            weekdayBitmask = weekday_bitmask,
            timesOfDay = timesList
        });

        // Universal Trigger JSON
        var uniConfig = new Dictionary<string, object>
        {
            ["fireType"] = fire_type,
            ["useClosest"] = use_closest,
            ["useFloating"] = use_floating,
            ["allowedTimeSpanMs"] = allowed_time_span_ms,
            ["mainTriggerType"] = "SYSAFEN_WeekDayTrigger",
            ["mainTriggerJson"] = mainTriggerJson
        };

        // The floating arguments are read only when use_floating is true. Otherwise they stay out
        // of the stored config but are still echoed in the result.
        if (use_floating)
        {
            // These checks run after the config dictionary was built but before the database call,
            // so an invalid combination returns an error without creating a trigger.
            if (floating_attempt_interval_ms <= 0)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "floating_attempt_interval_ms muss > 0 sein.", new { FloatingAttemptIntervalMs = floating_attempt_interval_ms });
            }

            int? maxAttempts = floating_max_attempts > 0 ? floating_max_attempts : null;
            // Minutes become milliseconds: 20 minutes gives 20 × 60 × 1000 = 1,200,000. A limit of
            // zero or less counts as not given, and at least one of the two limits must remain.
            int? maxDurationMs = floating_max_duration_minutes > 0 ? floating_max_duration_minutes * 60 * 1000 : null;
            if (maxAttempts == null && maxDurationMs == null)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "use_floating=true benötigt floating_max_duration_minutes oder floating_max_attempts.", new { FloatingMaxDurationMinutes = floating_max_duration_minutes, FloatingMaxAttempts = floating_max_attempts });
            }

            // Floating braucht einen InnerTrigger; wir nutzen den Main-Trigger als Basis.
            uniConfig["baseTriggerType"] = "SYSAFEN_WeekDayTrigger";
            // The base trigger is the same weekday JSON string as the main trigger.
            uniConfig["baseTriggerJson"] = mainTriggerJson;

            uniConfig["attemptIntervalMs"] = floating_attempt_interval_ms;
            // Each limit key is written only when set, so the stored config may carry maxAttempts,
            // maxDurationMs or both.
            if (maxAttempts != null)
            {
                uniConfig["maxAttempts"] = maxAttempts;
            }
            if (maxDurationMs != null)
            {
                uniConfig["maxDurationMs"] = maxDurationMs;
            }
        }

        // mainTriggerJson is kept as an embedded string, not a nested object. TryParseUniversal
        // and the validators below require it to be a string.
        var triggerJson = JsonSerializer.Serialize(uniConfig);

        var id = await _db.CreateTriggerAsync(
            indicator_id,
            name,
            "SYSAFEN_UniversalTrigger",
            triggerJson);

        // fire_type is stored as given. Values other than 1, 2 or 3 are shown as '?'.
        var fireTypeStr = fire_type switch { 1 => "MUST", 2 => "NOT", 3 => "CAN", _ => "?" };
        // Example: 62 decodes to Mo-Fr and 42 to 'Mo, Mi, Fr'.
        var bitmaskDecoded = DecodeWeekdayBitmask(weekday_bitmask);

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id,
            name,
            new
            {
                TriggerId = id,
                IndicatorId = indicator_id,
                TriggerType = "SYSAFEN_UniversalTrigger",
                SubTriggerType = "SYSAFEN_WeekDayTrigger",
                FireType = fire_type,
                FireTypeStr = fireTypeStr,
                FromDate = from_date,
                ToDate = to_date,
                WeekdayBitmask = weekday_bitmask,
                WeekdayBitmaskDecoded = bitmaskDecoded,
                TimesOfDay = timesList.ToArray(),
                UseFloating = use_floating,
                FloatingMaxDurationMinutes = floating_max_duration_minutes,
                FloatingMaxAttempts = floating_max_attempts,
                FloatingAttemptIntervalMs = floating_attempt_interval_ms,
                UseClosest = use_closest,
                AllowedTimeSpanMs = allowed_time_span_ms,
                TriggerJson = triggerJson
            },
            warnings: new[]
            {
                "Schedule trigger only generates timestamps and does not check indicator values."
            },
            nextActions: new[]
            {
                "create_condition_trigger (if conditions are required)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            });
    }

    [McpServerTool(Name = "create_date_range_trigger")]
    [Description("""
        Erstellt einen UniversalTrigger mit DateRange-Untertrigger.
        Für Entries an JEDEM Tag in einem Datumsbereich zu bestimmten Zeiten.

        BEISPIEL: Jeden Tag vom 01.07.2022 bis 01.01.2023 um 9:35:
        - from_date: '2022-07-01'
        - to_date: '2023-01-01'
        - times_of_day: '9:35'
        """)]
    public async Task<string> CreateDateRangeTrigger(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Name des Triggers")] string name,
        [Description("Startdatum 'YYYY-MM-DD'")] string from_date,
        [Description("Enddatum 'YYYY-MM-DD'")] string to_date,
        [Description("Entry-Zeit(en), z.B. '10:15' oder '9:35,14:30'")] string times_of_day,
        [Description("FireType: 1=MUST, 2=NOT, 3=CAN")] int fire_type = 3,
        [Description("UseFloating")] bool use_floating = false,
        [Description("Floating: Maximale Dauer in Minuten (nur wenn use_floating=true). Beispiel: 20 => 20 Minuten Retry. Alternativ: floating_max_attempts verwenden.")] int floating_max_duration_minutes = 0,
        [Description("Floating: Maximale Anzahl Versuche (nur wenn use_floating=true). Alternative zu floating_max_duration_minutes.")] int floating_max_attempts = 0,
        [Description("Floating: Retry-Intervall in ms (nur wenn use_floating=true). Default: 60000 (1 Minute).")] int floating_attempt_interval_ms = 60000,
        [Description("UseClosest")] bool use_closest = false,
        [Description("AllowedTimeSpan in ms")] int allowed_time_span_ms = 0)
    {
        // Validierung
        if (!DateTime.TryParse(from_date, out _) || !DateTime.TryParse(to_date, out _))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Datum muss im Format 'YYYY-MM-DD' sein.", new { FromDate = from_date, ToDate = to_date });
        }

        // Same splitting and trimming as in create_weekday_trigger; both date strings only have to
        // parse.
        var timesList = times_of_day.Split(',').Select(t => t.Trim()).ToList();
        // As in create_weekday_trigger, an empty entry (e.g. from a trailing comma) fails too.
        foreach (var t in timesList)
        {
            if (!TimeOnly.TryParse(t, out _))
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Ungültiges Zeitformat '{t}'. Verwende 'HH:mm' (z.B. '10:15').", new { Time = t });
            }
        }

        // Same shape as the weekday config but without weekdayBitmask: two date strings and the
        // list of times.
        var mainTriggerJson = JsonSerializer.Serialize(new
        {
            fromDate = from_date,
            toDate = to_date,
            timesOfDay = timesList
        });

        var uniConfig = new Dictionary<string, object>
        {
            ["fireType"] = fire_type,
            ["useClosest"] = use_closest,
            ["useFloating"] = use_floating,
            ["allowedTimeSpanMs"] = allowed_time_span_ms,
            ["mainTriggerType"] = "SYSAFEN_DateRangeTrigger",
            ["mainTriggerJson"] = mainTriggerJson
        };

        // Floating is handled as in create_weekday_trigger, with SYSAFEN_DateRangeTrigger as the
        // base type and the same limit rules.
        if (use_floating)
        {
            if (floating_attempt_interval_ms <= 0)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "floating_attempt_interval_ms muss > 0 sein.", new { FloatingAttemptIntervalMs = floating_attempt_interval_ms });
            }

            int? maxAttempts = floating_max_attempts > 0 ? floating_max_attempts : null;
            int? maxDurationMs = floating_max_duration_minutes > 0 ? floating_max_duration_minutes * 60 * 1000 : null;
            if (maxAttempts == null && maxDurationMs == null)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "use_floating=true benötigt floating_max_duration_minutes oder floating_max_attempts.", new { FloatingMaxDurationMinutes = floating_max_duration_minutes, FloatingMaxAttempts = floating_max_attempts });
            }

            uniConfig["baseTriggerType"] = "SYSAFEN_DateRangeTrigger";
            uniConfig["baseTriggerJson"] = mainTriggerJson;

            uniConfig["attemptIntervalMs"] = floating_attempt_interval_ms;
            if (maxAttempts != null)
            {
                uniConfig["maxAttempts"] = maxAttempts;
            }
            if (maxDurationMs != null)
            {
                uniConfig["maxDurationMs"] = maxDurationMs;
            }
        }

        var triggerJson = JsonSerializer.Serialize(uniConfig);

        var id = await _db.CreateTriggerAsync(
            indicator_id,
            name,
            "SYSAFEN_UniversalTrigger",
            triggerJson);

        // Same fire type labels as the weekday tool; any other value shows '?'.
        string fireTypeStr;
        switch (fire_type)
        {
            case 1:
                fireTypeStr = "MUST";
                break;
            case 2:
                fireTypeStr = "NOT";
                break;
            case 3:
                fireTypeStr = "CAN";
                break;
            default:
                fireTypeStr = "?";
                break;
        }

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id,
            name,
            new
            {
                TriggerId = id,
                IndicatorId = indicator_id,
                TriggerType = "SYSAFEN_UniversalTrigger",
                SubTriggerType = "SYSAFEN_DateRangeTrigger",
                FireType = fire_type,
                FireTypeStr = fireTypeStr,
                FromDate = from_date,
                ToDate = to_date,
                TimesOfDay = timesList.ToArray(),
                UseFloating = use_floating,
                FloatingMaxDurationMinutes = floating_max_duration_minutes,
                FloatingMaxAttempts = floating_max_attempts,
                FloatingAttemptIntervalMs = floating_attempt_interval_ms,
                UseClosest = use_closest,
                AllowedTimeSpanMs = allowed_time_span_ms,
                TriggerJson = triggerJson
            },
            warnings: new[]
            {
                "Schedule trigger only generates timestamps and does not check indicator values."
            },
            nextActions: new[]
            {
                "create_condition_trigger (if conditions are required)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            });
    }

    [McpServerTool(Name = "create_simple_trigger")]
    [Description("""
        Erstellt einen UniversalTrigger mit einfachem Trigger für spezifische Zeitpunkte.
        Für Entries zu ganz bestimmten Datum+Zeit Kombinationen.

        BEISPIEL: Entry am 15.07.2022 um 10:00:
        - timestamps: '2022-07-15 10:00'
        - Mehrere: '2022-07-15 10:00,2022-07-16 10:00,2022-07-17 14:30'
        """)]
    public async Task<string> CreateSimpleTrigger(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Name des Triggers")] string name,
        [Description("Konkrete Zeitpunkte als kommaseparierte Liste, Format 'YYYY-MM-DD HH:mm'")] string timestamps,
        [Description("FireType: 1=MUST, 2=NOT, 3=CAN")] int fire_type = 3,
        [Description("UseFloating")] bool use_floating = false,
        [Description("Floating: Maximale Dauer in Minuten (nur wenn use_floating=true). Beispiel: 20 => 20 Minuten Retry. Alternativ: floating_max_attempts verwenden.")] int floating_max_duration_minutes = 0,
        [Description("Floating: Maximale Anzahl Versuche (nur wenn use_floating=true). Alternative zu floating_max_duration_minutes.")] int floating_max_attempts = 0,
        [Description("Floating: Retry-Intervall in ms (nur wenn use_floating=true). Default: 60000 (1 Minute).")] int floating_attempt_interval_ms = 60000,
        [Description("UseClosest")] bool use_closest = false,
        [Description("AllowedTimeSpan in ms")] int allowed_time_span_ms = 0)
    {
        // Each comma-separated entry must parse as a DateTime. Entries are stored trimmed but
        // otherwise as written, so '2022-07-15 10:00' keeps that exact text.
        var timestampList = timestamps.Split(',').Select(t => t.Trim()).ToList();

        // Validierung
        foreach (var t in timestampList)
        {
            // A blank timestamps string yields one empty entry, which fails this check.
            if (!DateTime.TryParse(t, out _))
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Ungültiges Zeitstempel-Format '{t}'. Verwende 'YYYY-MM-DD HH:mm'.", new { Timestamp = t });
            }
        }

        // Only the list of timestamp strings goes into the sub-trigger config.
        var mainTriggerJson = JsonSerializer.Serialize(new
        {
            timestamps = timestampList
        });

        var uniConfig = new Dictionary<string, object>
        {
            ["fireType"] = fire_type,
            ["useClosest"] = use_closest,
            ["useFloating"] = use_floating,
            ["allowedTimeSpanMs"] = allowed_time_span_ms,
            ["mainTriggerType"] = "SYSAFEN_Trigger",
            ["mainTriggerJson"] = mainTriggerJson
        };

        if (use_floating)
        {
            if (floating_attempt_interval_ms <= 0)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "floating_attempt_interval_ms muss > 0 sein.", new { FloatingAttemptIntervalMs = floating_attempt_interval_ms });
            }

            int? maxAttempts = floating_max_attempts > 0 ? floating_max_attempts : null;
            int? maxDurationMs = floating_max_duration_minutes > 0 ? floating_max_duration_minutes * 60 * 1000 : null;
            if (maxAttempts == null && maxDurationMs == null)
            {
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "use_floating=true benötigt floating_max_duration_minutes oder floating_max_attempts.", new { FloatingMaxDurationMinutes = floating_max_duration_minutes, FloatingMaxAttempts = floating_max_attempts });
            }

            // Floating reuses the simple trigger config as its base, as the other schedule tools
            // do.
            uniConfig["baseTriggerType"] = "SYSAFEN_Trigger";
            uniConfig["baseTriggerJson"] = mainTriggerJson;

            uniConfig["attemptIntervalMs"] = floating_attempt_interval_ms;
            if (maxAttempts != null)
            {
                uniConfig["maxAttempts"] = maxAttempts;
            }
            if (maxDurationMs != null)
            {
                uniConfig["maxDurationMs"] = maxDurationMs;
            }
        }

        var triggerJson = JsonSerializer.Serialize(uniConfig);

        var id = await _db.CreateTriggerAsync(
            indicator_id,
            name,
            "SYSAFEN_UniversalTrigger",
            triggerJson);

        string fireTypeStr;
        switch (fire_type)
        {
            case 1:
                fireTypeStr = "MUST";
                break;
            case 2:
                fireTypeStr = "NOT";
                break;
            case 3:
                fireTypeStr = "CAN";
                break;
            default:
                fireTypeStr = "?";
                break;
        }

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id,
            name,
            new
            {
                TriggerId = id,
                IndicatorId = indicator_id,
                TriggerType = "SYSAFEN_UniversalTrigger",
                SubTriggerType = "SYSAFEN_Trigger",
                FireType = fire_type,
                FireTypeStr = fireTypeStr,
                Timestamps = timestampList.ToArray(),
                UseFloating = use_floating,
                FloatingMaxDurationMinutes = floating_max_duration_minutes,
                FloatingMaxAttempts = floating_max_attempts,
                FloatingAttemptIntervalMs = floating_attempt_interval_ms,
                UseClosest = use_closest,
                AllowedTimeSpanMs = allowed_time_span_ms,
                TriggerJson = triggerJson
            },
            warnings: new[]
            {
                "Schedule trigger only generates timestamps and does not check indicator values."
            },
            nextActions: new[]
            {
                "create_condition_trigger (if conditions are required)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            });
    }

    [McpServerTool(Name = "create_interval_trigger")]
    [Description("""
        Erstellt einen UniversalTrigger mit Interval-Untertrigger.

        Semantik:
        - Interval gilt seit letztem AKZEPTIERTEN TRUE-Hit (global).
        - MaxHits gilt pro Tag.

        Parameter:
        - interval_minutes: Mindestabstand zwischen TRUE-Hits.
        - max_hits_per_day: 0 = unendlich.
        - inner_trigger_type: Trigger-Typ, der als Basis verwendet wird (z.B. 'SYSAFEN_WeekDayTrigger', 'SYSAFEN_DependentTrigger', ...).
        - inner_trigger_json: JSON-Konfiguration für den inneren Trigger (als String oder JSON Objekt).
        """)]
    public async Task<string> CreateIntervalTrigger(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Name des Triggers")] string name,
        [Description("Mindestabstand zwischen TRUE-Hits in Minuten (z.B. 3)")] int interval_minutes,
        [Description("Maximale TRUE-Hits pro Tag (0 = unendlich)")] int max_hits_per_day = 0,
        [Description("Innerer Trigger-Typ (z.B. 'SYSAFEN_WeekDayTrigger', 'SYSAFEN_DependentTrigger', 'SYSAFEN_Trigger')")] string inner_trigger_type = "SYSAFEN_WeekDayTrigger",
        [Description("Innerer Trigger JSON (String oder JSON Objekt).")] string inner_trigger_json = "{}",
        [Description("FireType: 1=MUST, 2=NOT, 3=CAN")] int fire_type = 3)
    {
        // A gap of zero minutes or less is rejected; 0 is still allowed for max_hits_per_day
        // below, where it means no limit.
        if (interval_minutes <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "interval_minutes muss > 0 sein.", new { IntervalMinutes = interval_minutes });
        }

        if (max_hits_per_day < 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "max_hits_per_day muss >= 0 sein.", new { MaxHitsPerDay = max_hits_per_day });
        }

        if (string.IsNullOrWhiteSpace(inner_trigger_type))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "inner_trigger_type darf nicht leer sein.");
        }

        // A blank inner config becomes an empty JSON object text.
        if (string.IsNullOrWhiteSpace(inner_trigger_json))
        {
            inner_trigger_json = "{}";
        }

        // Minutes become milliseconds: 3 minutes gives 3 × 60 × 1000 = 180,000.
        var intervalMs = interval_minutes * 60 * 1000;
        // 0 means unlimited and is written as a JSON null for maxHitsPerDay. A positive value is
        // stored as is.
        int? maxHitsValue = max_hits_per_day > 0 ? max_hits_per_day : null;

        // inner_trigger_json is embedded as a string even if it holds a JSON object, so the stored
        // config contains an escaped string. Neither the inner type nor the inner config is parsed
        // here.
        var mainTriggerJson = JsonSerializer.Serialize(new
        {
            intervalMs,
            maxHitsPerDay = maxHitsValue,
            innerTriggerType = inner_trigger_type,
            innerTriggerJson = inner_trigger_json
        });

        // Interval triggers are stored without closest or floating options and with
        // allowedTimeSpanMs 0, whatever the inner trigger is.
        var triggerJson = JsonSerializer.Serialize(new
        {
            fireType = fire_type,
            useClosest = false,
            useFloating = false,
            allowedTimeSpanMs = 0,
            mainTriggerType = "SYSAFEN_IntervalTrigger",
            mainTriggerJson
        });

        var id = await _db.CreateTriggerAsync(
            indicator_id,
            name,
            "SYSAFEN_UniversalTrigger",
            triggerJson);

        string fireTypeStr;
        switch (fire_type)
        {
            case 1:
                fireTypeStr = "MUST";
                break;
            case 2:
                fireTypeStr = "NOT";
                break;
            case 3:
                fireTypeStr = "CAN";
                break;
            default:
                fireTypeStr = "?";
                break;
        }

        // MaxHitsPerDay in the result echoes the argument, so 0 appears here while the stored
        // config holds null.
        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id,
            name,
            new
            {
                TriggerId = id,
                IndicatorId = indicator_id,
                TriggerType = "SYSAFEN_UniversalTrigger",
                SubTriggerType = "SYSAFEN_IntervalTrigger",
                FireType = fire_type,
                FireTypeStr = fireTypeStr,
                IntervalMinutes = interval_minutes,
                IntervalMs = intervalMs,
                MaxHitsPerDay = max_hits_per_day,
                InnerTriggerType = inner_trigger_type,
                InnerTriggerJson = inner_trigger_json,
                TriggerJson = triggerJson
            },
            warnings: new[]
            {
                "IntervalTrigger throttles TRUE hits globally and enforces per-day max hits."
            },
            nextActions: new[]
            {
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            });
    }

    [McpServerTool(Name = "create_every_minute_when_true_trigger")]
    [Description("""
        Erstellt einen UniversalTrigger, der jede Minute im Backtest-Zeitraum prüft (FromTo über BacktestStart/End, intervalMs=60000) – gedacht für Formulierungen wie:
        - 'immer wenn Indikatoren true sagen'
        - 'sobald alle Bedingungen stimmen'
        - 'whenever indicators are true'

        Semantik:
        - Baseline Schedule: SYSAFEN_DateTimeRangeTrigger von BacktestStartDate 09:30 bis BacktestEndDate 16:00, intervalMs=60000.
        - Dieser Trigger ist ein reiner Timing-Host (Condition/Target werden serverseitig so gesetzt, dass er bei nicht-null Werten matcht).
        - Optionaler Interval-Wrapper: wenn min_gap_minutes>0 ODER max_hits_per_day>0, wird SYSAFEN_IntervalTrigger verwendet (Trade-basiert via GroupOpened).

        Defaults:
        - min_gap_minutes=0: kein Gap (wenn max_hits_per_day>0 wird intern ein minimaler Gap von 1ms verwendet, um den Wrapper zu aktivieren ohne praktisch zu drosseln).
        - max_hits_per_day=0: unendlich.

        WICHTIG:
        - Dieser Trigger ersetzt NICHT die Conditions. Conditions müssen als separate Condition-Trigger (fireType=MUST) auf den Bedingungs-Indikatoren existieren.
        """)]
    public async Task<string> CreateEveryMinuteWhenTrueTrigger(
        [Description("ID des Indikators (Host), auf den der UniversalTrigger gelegt wird")] long indicator_id,
        [Description("Name des Triggers")] string name,
        [Description("Min. Abstand zwischen tatsächlichen Trades (Minuten). 0 = kein Gap.")] int min_gap_minutes = 0,
        [Description("Maximale Trades pro Tag. 0 = unendlich. Pro Timestamp zählt genau 1.")] int max_hits_per_day = 0,
        [Description("Session Start (HH:mm). Default 09:30.")] string session_start = "09:30",
        [Description("Session End (HH:mm). Default 16:00.")] string session_end = "16:00",
        [Description("FireType: 1=MUST, 2=NOT, 3=CAN. Für Schedule i.d.R. CAN (3).")] int fire_type = 3)
    {
        // Argument checks come first. Then the indicator and its strategy are loaded, because the
        // schedule range comes from the strategy's backtest dates, not from the arguments.
        if (indicator_id <= 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "indicator_id muss > 0 sein.", new { IndicatorId = indicator_id });
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "name darf nicht leer sein.");
        }

        if (min_gap_minutes < 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "min_gap_minutes muss >= 0 sein.", new { MinGapMinutes = min_gap_minutes });
        }

        if (max_hits_per_day < 0)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "max_hits_per_day muss >= 0 sein.", new { MaxHitsPerDay = max_hits_per_day });
        }

        // The session times are parsed into TimeOnly values and combined with the backtest dates
        // below.
        if (!TimeOnly.TryParse(session_start, out var startTime))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "session_start muss HH:mm sein.", new { SessionStart = session_start });
        }
        if (!TimeOnly.TryParse(session_end, out var endTime))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "session_end muss HH:mm sein.", new { SessionEnd = session_end });
        }

        var ind = await _db.GetIndicatorDetailAsync(indicator_id);
        if (ind == null)
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", "Indikator nicht gefunden.", new { IndicatorId = indicator_id });
        }

        // The strategy is found through the indicator, so the host indicator decides which
        // backtest range applies.
        var strat = await _db.GetStrategyByIdAsync(ind.StrategyId);
        if (strat == null)
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", "Strategie nicht gefunden.", new { StrategyId = ind.StrategyId });
        }

        if (string.IsNullOrWhiteSpace(strat.ConfigJson))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Strategie hat keine config_json mit backtestStartDate/backtestEndDate.", new { StrategyId = strat.Id });
        }

        // A date stays null when its property is missing, not a string, blank or unparsable. That
        // leads to the VALIDATION_ERROR below, not to a parse error.
        DateOnly? backtestStart = null;
        DateOnly? backtestEnd = null;
        try
        {
            using var doc = JsonDocument.Parse(strat.ConfigJson);
            var root = doc.RootElement;

            if (root.TryGetProperty("backtestStartDate", out var startDateEl) && startDateEl.ValueKind == JsonValueKind.String)
            {
                var s = startDateEl.GetString();
                if (!string.IsNullOrWhiteSpace(s) && DateOnly.TryParse(s, out var d)) backtestStart = d;
            }
            if (root.TryGetProperty("backtestEndDate", out var endDateEl) && endDateEl.ValueKind == JsonValueKind.String)
            {
                var s = endDateEl.GetString();
                if (!string.IsNullOrWhiteSpace(s) && DateOnly.TryParse(s, out var d)) backtestEnd = d;
            }
        }
        catch (Exception ex)
        {
            // Only malformed config JSON lands here.
            return SYSAFEN_ToolResult.Error("JSON_PARSE_ERROR", "Strategie config_json ist ungültig.", new { ex.Message });
        }

        if (backtestStart == null || backtestEnd == null)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "Strategie config_json benötigt backtestStartDate und backtestEndDate (YYYY-MM-DD).",
                new { StrategyId = strat.Id, BacktestStartDate = backtestStart, BacktestEndDate = backtestEnd });
        }

        // The start date pairs with session_start and the end date with session_end. Example: a
        // backtest from 2022-07-01 to 2023-07-01 with the default times gives 2022-07-01 09:30 to
        // 2023-07-01 16:00.
        var fromDt = backtestStart.Value.ToDateTime(startTime);
        var toDt = backtestEnd.Value.ToDateTime(endTime);

        // Fails when the end date precedes the start date, or when both dates are equal and
        // session_end lies before session_start.
        if (toDt < fromDt)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "Backtest-Ende liegt vor Backtest-Start (mit Session-Zeiten).",
                new { From = fromDt, To = toDt });
        }

        // Baseline DateTimeRangeTrigger: Target sehr klein (-1e18), Comparison=GE.
        // Diese Wahl sorgt dafür, dass jede Minute matched wird (falls Range >= Interval).
        var baselineCfg = new
        {
            fromDate = fromDt.ToString("yyyy-MM-ddTHH:mm:ss"),
            toDate = toDt.ToString("yyyy-MM-ddTHH:mm:ss"),
            comparison = "GreaterEqualThan",
            target = -1000000000000000000m,
            intervalMs = 60000,
            weekdayBitmask = 62
        };

        // Interval-Wrapper (Trade-basiert). Ohne Gap -> Gap=1ms (Wrapper quasi ohne praktische Drosselung).
        int minGapMsEffective = min_gap_minutes > 0 ? min_gap_minutes * 60_000 : 1;
        // Worked values: min_gap_minutes 5 gives 300,000 ms and 0 gives 1 ms. max_hits_per_day 0
        // is written as null.
        int? maxHitsEffective = max_hits_per_day > 0 ? max_hits_per_day : null;

        // The Interval wrapper is always used, with SYSAFEN_DateTimeRangeTrigger inside.
        // validate_strategy_readiness counts it as a time trigger through that inner type. The
        // baseline's weekdayBitmask 62 is Monday to Friday, 2+4+8+16+32.
        var mainTriggerType = "SYSAFEN_IntervalTrigger";
        // The baseline config is serialized once more into innerTriggerJson. It is thus a string
        // inside the interval config, which is itself a string inside the universal config.
        var mainTriggerJson = JsonSerializer.Serialize(new
        {
            intervalMs = minGapMsEffective,
            maxHitsPerDay = maxHitsEffective,
            innerTriggerType = "SYSAFEN_DateTimeRangeTrigger",
            innerTriggerJson = JsonSerializer.Serialize(baselineCfg)
        });

        // The outer universal trigger takes fire_type as passed and turns closest and floating
        // off.
        var triggerJson = JsonSerializer.Serialize(new
        {
            fireType = fire_type,
            useClosest = false,
            useFloating = false,
            allowedTimeSpanMs = 0,
            mainTriggerType,
            mainTriggerJson
        });

        var id = await _db.CreateTriggerAsync(
            indicator_id,
            name,
            "SYSAFEN_UniversalTrigger",
            triggerJson);

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id,
            name,
            new
            {
                TriggerId = id,
                IndicatorId = indicator_id,
                TriggerType = "SYSAFEN_UniversalTrigger",
                SubTriggerType = mainTriggerType,
                FireType = fire_type,
                BacktestStartDate = backtestStart.Value.ToString("yyyy-MM-dd"),
                BacktestEndDate = backtestEnd.Value.ToString("yyyy-MM-dd"),
                SessionStart = session_start,
                SessionEnd = session_end,
                MinGapMinutes = min_gap_minutes,
                MaxHitsPerDay = max_hits_per_day,
                TriggerJson = triggerJson
            },
            warnings: new[]
            {
                "This tool creates a schedule host only. Add condition triggers (fireType=MUST) separately for your indicators."
            },
            nextActions: new[]
            {
                "create_condition_trigger",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            });
    }

    [McpServerTool(Name = "create_condition_trigger")]
    [Description("""
        Erstellt einen Bedingungs-Trigger der zwei Indikatoren vergleicht.

        ⚠️ KERNREGEL: Trigger auf den Vergleichs-Indikator setzen!
        Der Condition-Trigger generiert seine Timestamps aus dem dependent_indicator.


        ZWECK:
        - Das ist der VALUE-CHECK. Er entscheidet, ob ein Entry am jeweiligen Zeitpunkt erlaubt ist.

        WICHTIGSTE REGEL:
        - Zeitplan-Trigger (z.B. Weekday/DateRange) erzeugen nur ZEITPUNKTE und prüfen KEINE Werte.
          Wenn du  nur wenn ...  willst, brauchst du IMMER einen Condition Trigger.
        - Lege immer den Dependent Indicator fest, auch wenn es der eigene ist, und du dann gegen einen wert testen willst, aktiviere compare_to_value=true

        WIE ES FUNKTIONIERT:
        - dependent_indicator_id = Timestamp-Quelle (Schedule/Host). Von dort kommen die Zeitpunkte, an denen geprüft wird.
        - indicator_id = der Indikator, dessen Wert geprüft wird (die Bedingung liegt hier).

        VERGLEICH:
        - Standard: indicator_id wird mit dem WERT des dependent_indicator_id verglichen.
        - Option: compare_to_value=true -> indicator_id wird gegen target_value (Konstante) verglichen.
          Trotzdem bleibt dependent_indicator_id die Timestamp-Quelle.

        FIRE TYPE:
        - 1 (MUST): Bedingung muss erfüllt sein, sonst kein Entry. (bei Condition IMMER MUST, da die bedingung immer eingehalten werden muss)


        ERGEBNIS: Beide Indikatoren haben Trigger → System funktioniert!
        """)]
    public async Task<string> CreateConditionTrigger(
        [Description("ID des Haupt-Indikators (auf den der Trigger gesetzt wird)")] long indicator_id,
        [Description("ID des Vergleichs-Indikators (mit dem verglichen wird)")] long dependent_indicator_id,
        [Description("Vergleichsbedingung: 'GreaterThan', 'LessThan', 'GreaterEqualThan', 'LessEqualThan', 'Equals'")] string condition,
        [Description("Name des Triggers")] string name = "Condition Trigger",
        [Description("FireType: 1=MUST (Pflicht), 2=NOT (darf nicht), 3=CAN (optional)")] int fire_type = 1,
        [Description("Wenn true: vergleicht den Haupt-Indikator gegen einen festen Wert (target_value). Timestamps kommen weiterhin vom dependent_indicator.")] bool compare_to_value = false,
        [Description("Nur wenn compare_to_value=true: Der feste Vergleichswert (Decimal).")] decimal? target_value = null,
        [Description("Optional: Einheit für target_value. Wenn 'percent' oder '%': target_value wird als Prozent interpretiert (X% => X/100).")] string? target_value_unit = null,
        [Description("Prüf-Intervall in ms (0 = alle Timestamps des abhängigen Indikators)")] int interval_ms = 0)
    {
        var validConditions = new[] { "GreaterThan", "LessThan", "GreaterEqualThan", "LessEqualThan", "Equals" };
        // The condition is matched without regard to case but stored exactly as passed, so
        // 'greaterthan' passes and is written in lower case.
        if (!validConditions.Any(c => c.Equals(condition, StringComparison.OrdinalIgnoreCase)))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Ungültige Condition '{condition}'.", new { Condition = condition, ValidConditions = validConditions });
        }

        // With the same id on both sides, the indicator would be compared with its own value.
        // Equal ids are therefore allowed only when the comparison is against a fixed value.
        if (indicator_id == dependent_indicator_id && !compare_to_value)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "indicator_id und dependent_indicator_id dürfen nur dann gleich sein, wenn compare_to_value=true (Vergleich gegen festen Wert).", new { indicator_id = indicator_id, dependent_indicator_id = dependent_indicator_id, compare_to_value = compare_to_value });
        }

        if (compare_to_value && target_value == null)
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "compare_to_value=true erfordert target_value (Decimal).", new { compare_to_value = compare_to_value, target_value = target_value });
        }

        // The normalized value exists only with compare_to_value. Otherwise target_value and its
        // unit are ignored and never stored.
        decimal? normalizedTargetValue = null;
        if (compare_to_value && target_value != null)
        {
            // Example: target_value 0.1 with unit '%' becomes 0.001; with no unit it stays 0.1.
            normalizedTargetValue = NormalizePercentUnit(target_value.Value, target_value_unit);
        }

        // DependentTrigger-Konfiguration (wird als mainTriggerJson gespeichert).
        var config = new Dictionary<string, object>
        {
            ["condition"] = condition,
            ["intervalMs"] = interval_ms,
            ["dependentIndicatorId"] = dependent_indicator_id
        };

        // compareTo and value are written together, so validate_strategy_semantics finds a numeric
        // value whenever compareTo is 'value'.
        if (compare_to_value)
        {
            config["compareTo"] = "value";
            config["value"] = normalizedTargetValue!.Value;
        }

        var configJson = JsonSerializer.Serialize(config);

        // triggerJson:
        // - mainTriggerType bestimmt den Subtrigger-Typ
        // - dependentIndicatorId liegt zusätzlich auf oberster Ebene.
        //
        // WICHTIG: Der Condition-Trigger liegt auf dem Haupt-Indikator (indicator_id),
        // aber die Timestamps kommen vom Vergleichs-Indikator (dependent_indicator_id)!
        var triggerJson = JsonSerializer.Serialize(new
        {
            fireType = fire_type,
            useClosest = false,
            useFloating = false,
            allowedTimeSpanMs = 0,
            mainTriggerType = "SYSAFEN_DependentTrigger",
            mainTriggerJson = configJson,
            dependentIndicatorId = dependent_indicator_id
        });

        var id = await _db.CreateTriggerAsync(
            indicator_id,
            name,
            "SYSAFEN_UniversalTrigger",
            triggerJson);

        // fire_type defaults to 1 here, unlike the schedule tools, which default to 3.
        var fireTypeStr = fire_type switch
        {
            1 => "MUST (Bedingung muss erfüllt sein)",
            2 => "NOT (Bedingung darf nicht erfüllt sein)",
            3 => "CAN (optional)",
            _ => "?"
        };

        // The description shows the normalized value, for example 0.001 for 0.1 percent.
        var compareDescription = compare_to_value
            ? $"(Vergleich gegen festen Wert: {normalizedTargetValue})"
            : $"(Vergleich gegen Indikator {dependent_indicator_id})";

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            id,
            name,
            new
            {
                TriggerId = id,
                IndicatorId = indicator_id,
                TriggerType = "SYSAFEN_UniversalTrigger",
                SubTriggerType = "SYSAFEN_DependentTrigger",
                FireType = fire_type,
                FireTypeStr = fireTypeStr,
                DependentIndicatorId = dependent_indicator_id,
                Condition = condition,
                CompareToValue = compare_to_value,
                TargetValue = normalizedTargetValue,
                IntervalMs = interval_ms,
                CompareDescription = compareDescription,
                TriggerJson = triggerJson
            },
            warnings: new[]
            {
                "Condition trigger checks values; timestamps come from dependent_indicator_id. Ensure the dependent indicator has a schedule trigger."
            },
            nextActions: new[]
            {
                "create_weekday_trigger (on the timestamp host indicator, fire_type=3 / CAN)",
                "validate_strategy_readiness",
                "validate_strategy_semantics"
            });
    }

    private static decimal NormalizePercentUnit(decimal value, string? unit)
    {
        // A blank unit leaves the value unchanged.
        if (string.IsNullOrWhiteSpace(unit))
        {
            return value;
        }

        var normalized = unit.Trim().ToLowerInvariant();
        // Four spellings divide by 100, compared after trimming and lower-casing. Any other unit,
        // such as 'fraction', returns the value unchanged.
        if (normalized == "%" || normalized == "percent" || normalized == "percentage" || normalized == "prozent")
        {
            return value / 100m;
        }

        return value;
    }

    // =========================================================================
    // Indikator verwalten
    // =========================================================================

    [McpServerTool(Name = "update_indicator")]
    [Description("""
        Aktualisiert einen Indikator. Nur angegebene Felder werden geändert.

        BEISPIEL: Name ändern
        → update_indicator(indicator_id: 15, name: 'Neuer Indikator Name')

        BEISPIEL: Genauigkeit ändern
        → update_indicator(indicator_id: 15, accuracy_ms: 30000)
        """)]
    public async Task<string> UpdateIndicator(
        [Description("ID des Indikators")] long indicator_id,
        [Description("Neuer Name (optional)")] string? name = null,
        [Description("Neue Genauigkeit in ms (optional)")] int? accuracy_ms = null)
    {
        // Both optional arguments go straight to the database service, and the success flag comes
        // from there. This method adds no checks of its own.
        var success = await _db.UpdateIndicatorAsync(
            indicator_id,
            name: name,
            accuracyMs: accuracy_ms);

        if (!success)
        {
            return SYSAFEN_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (Indikator nicht gefunden oder keine Werte angegeben).", new { IndicatorId = indicator_id });
        }

        // The change list reflects which arguments were non-null, not what the database changed.
        // An empty name string still appears as a change.
        var changes = new List<string>();
        if (name != null)
        {
            changes.Add($"Name: '{name}'");
        }

        if (accuracy_ms != null)
        {
            changes.Add($"Genauigkeit: {accuracy_ms}ms");
        }

        return SYSAFEN_ToolResult.Ok(
            "indicator",
            indicator_id,
            data: new { IndicatorId = indicator_id, ChangesMade = changes.ToArray() });
    }

    [McpServerTool(Name = "delete_indicator")]
    [Description("""
        Löscht einen Indikator komplett. ACHTUNG: Alle Trigger dieses Indikators werden ebenfalls gelöscht!

        BEISPIEL: Indikator entfernen
        → delete_indicator(indicator_id: 15)

        HINWEIS: Eine Strategie braucht mindestens einen Indikator mit Trigger um zu funktionieren!
        """)]
    public async Task<string> DeleteIndicator(
        [Description("ID des zu löschenden Indikators")] long indicator_id)
    {
        // Any false result from the service is reported as NOT_FOUND.
        var success = await _db.DeleteIndicatorAsync(indicator_id);

        if (success)
        {
            return SYSAFEN_ToolResult.Ok(
                "indicator",
                indicator_id,
                data: new { Success = true, IndicatorId = indicator_id });
        }
        else
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Indikator mit ID {indicator_id} wurde nicht gefunden.", new { IndicatorId = indicator_id });
        }
    }

    // =========================================================================
    // Trigger verwalten
    // =========================================================================

    [McpServerTool(Name = "update_trigger")]
    [Description("""
        Aktualisiert einen Trigger. 

        WICHTIG: Für komplexe Änderungen (z.B. Wochentage, Zeiten) ist es oft einfacher,
        den alten Trigger zu löschen und einen neuen zu erstellen.

        BEISPIEL: Trigger umbenennen
        → update_trigger(trigger_id: 30, name: 'Neuer Trigger Name')
        """)]
    public async Task<string> UpdateTrigger(
        [Description("ID des Triggers")] long trigger_id,
        [Description("Neuer Name (optional)")] string? name = null,
        [Description("Neue Trigger-Konfiguration als JSON (optional, für Experten)")] string? trigger_json = null)
    {
        // trigger_json is handed over unchecked. The list tool and the validators parse it later:
        // the list tool shows null for non-object JSON, and the semantics check skips JSON it
        // cannot read.
        var success = await _db.UpdateTriggerAsync(
            trigger_id,
            name: name,
            triggerJson: trigger_json);

        if (!success)
        {
            return SYSAFEN_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (Trigger nicht gefunden oder keine Werte angegeben).", new { TriggerId = trigger_id });
        }

        var changes = new List<string>();
        if (name != null)
        {
            changes.Add($"Name: '{name}'");
        }

        if (trigger_json != null)
        {
            changes.Add("Config: aktualisiert");
        }

        return SYSAFEN_ToolResult.Ok(
            "trigger",
            trigger_id,
            data: new { TriggerId = trigger_id, ChangesMade = changes.ToArray() });
    }


    [McpServerTool(Name = "delete_trigger")]
    [Description("""
        Löscht einen einzelnen Trigger von einem Indikator.

        BEISPIEL: Trigger entfernen
        → delete_trigger(trigger_id: 30)

        HINWEIS: Jeder Indikator braucht mindestens einen Trigger um Timestamps zu generieren!
        Wenn du den letzten Trigger löschst, funktioniert der Indikator nicht mehr.
        """)]
    public async Task<string> DeleteTrigger(
        [Description("ID des zu löschenden Triggers")] long trigger_id)
    {
        // Deleting the last trigger of an indicator is allowed; validate_strategy_readiness then
        // reports INDICATORS_WITHOUT_TRIGGERS.
        var success = await _db.DeleteTriggerAsync(trigger_id);

        if (success)
        {
            return SYSAFEN_ToolResult.Ok(
                "trigger",
                trigger_id,
                data: new { Success = true, TriggerId = trigger_id });
        }
        else
        {
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Trigger mit ID {trigger_id} wurde nicht gefunden.", new { TriggerId = trigger_id });
        }
    }

    // =========================================================================
    // Indikatoren & Trigger abfragen
    // =========================================================================

    [McpServerTool(Name = "list_indicators_and_triggers")]
    [Description("""
        Zeigt alle Indikatoren und deren Trigger für eine Strategie.
        """)]
    public async Task<string> ListIndicatorsAndTriggers(
        [Description("ID der Strategie")] long strategy_id)
    {
        var indicators = await _db.ListIndicatorsAsync(strategy_id);

        if (indicators.Count == 0)
        {
            // A strategy with no indicators still returns Ok, with an empty Indicators array.
            return SYSAFEN_ToolResult.Ok("indicator_trigger_list", null, null, null, null, null, new { StrategyId = strategy_id, Indicators = Array.Empty<object>() });
        }

        var indicatorPayload = new List<object>();

        foreach (var ind in indicators)
        {
            // Triggers are loaded one indicator at a time, each call awaited before the next.
            var triggers = await _db.ListTriggersAsync(ind.Id);

            var triggerPayload = new List<object>();
            foreach (var t in triggers)
            {
                object? parsed = null;
                if (!string.IsNullOrWhiteSpace(t.TriggerJson))
                {
                    try
                    {
                        // ParsedTrigger carries the JSON as a structured object only when it is an
                        // object. Arrays, scalars and malformed text give null, while the raw
                        // TriggerJson string is always included.
                        var el = JsonSerializer.Deserialize<JsonElement>(t.TriggerJson);
                        parsed = el.ValueKind == JsonValueKind.Object ? el : null;
                    }
                    catch
                    {
                        parsed = null;
                    }
                }

                triggerPayload.Add(new
                {
                    TriggerId = t.Id,
                    TriggerName = t.TriggerName,
                    TriggerType = t.TriggerType,
                    TriggerJson = t.TriggerJson,
                    ParsedTrigger = parsed
                });
            }

            indicatorPayload.Add(new
            {
                IndicatorId = ind.Id,
                Name = ind.Name,
                Type = ind.Type,
                Category = ind.IndicatorType,
                AccuracyMs = ind.AccuracyMs,
                Triggers = triggerPayload.ToArray()
            });
        }

        return SYSAFEN_ToolResult.Ok(
            "indicator_trigger_list",
            null,
            null,
            null,
            null,
            null,
            new { StrategyId = strategy_id, Indicators = indicatorPayload.ToArray() });
    }

    [McpServerTool(Name = "validate_strategy_readiness")]
    [Description("""
        Prüft, ob eine Strategie lauffähig ist (objektiv, serverseitig).

        Wird verwendet, um zu verhindern, dass die AI zu früh stoppt oder Dinge erfindet.

        Checks:
        - Mindestens 1 Indikator vorhanden
        - Jeder Indikator hat mindestens 1 Trigger
        - Mindestens 1 Zeitplan-Trigger existiert (Weekday/DateRange/Simple; auch als UniversalTrigger mainTriggerType)

        Rückgabe ist JSON: { ok, missing:[], stats:{...}, details:{...} }
        """)]
    public async Task<string> ValidateStrategyReadiness(
        [Description("ID der Strategie")] long strategy_id)
    {
        var missing = new List<string>();

        var indicators = await _db.ListIndicatorsAsync(strategy_id);
        // With no indicators the check stops early and reports only NO_INDICATORS, without adding
        // NO_TIME_TRIGGER as well.
        if (indicators.Count == 0)
        {
            missing.Add("NO_INDICATORS");

            return JsonSerializer.Serialize(new
            {
                ok = false,
                missing,
                stats = new { strategyId = strategy_id, indicatorCount = 0, triggerCount = 0, timeTriggerCount = 0, conditionTriggerCount = 0 },
                details = new { indicatorsWithoutTriggers = Array.Empty<long>() }
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        var indicatorsWithoutTriggers = new List<long>();
        int triggerCount = 0;
        int timeTriggerCount = 0;
        int conditionTriggerCount = 0;

        foreach (var ind in indicators)
        {
            var triggers = await _db.ListTriggersAsync(ind.Id);
            if (triggers.Count == 0)
            {
                indicatorsWithoutTriggers.Add(ind.Id);
            }

            foreach (var t in triggers)
            {
                triggerCount++;
                var triggerType = t.TriggerType ?? string.Empty;

                // A trigger stored directly under a schedule type counts as a time trigger without
                // its JSON being read.
                if (IsTimeBasedTriggerType(triggerType))
                {
                    timeTriggerCount++;
                    continue;
                }

                if (string.Equals(triggerType, "SYSAFEN_UniversalTrigger", StringComparison.OrdinalIgnoreCase))
                {
                    // For universal triggers the main type decides: schedule types count as time,
                    // SYSAFEN_DependentTrigger as condition, and an Interval wrapper by its inner
                    // type. Other main types, or JSON that cannot be read, add to triggerCount
                    // only.
                    var mainType = TryGetMainTriggerTypeFromUniversal(t.TriggerJson);
                    if (!string.IsNullOrWhiteSpace(mainType) && IsTimeBasedTriggerType(mainType))
                    {
                        timeTriggerCount++;
                    }
                    else if (string.Equals(mainType, "SYSAFEN_DependentTrigger", StringComparison.OrdinalIgnoreCase))
                    {
                        conditionTriggerCount++;
                        _ = TryGetFireTypeFromUniversal(t.TriggerJson);
                    }
                    else if (string.Equals(mainType, "SYSAFEN_IntervalTrigger", StringComparison.OrdinalIgnoreCase))
                    {
                        // Interval wrappers are classified by their inner trigger type. An
                        // interval around SYSAFEN_DependentTrigger counts as a condition trigger, and
                        // an interval around a weekday or date-range trigger counts as a time
                        // trigger. An interval whose inner type is neither is counted only in
                        // triggerCount.
                        var inner = SYSAFEN_UniversalTriggerInspector.TryGetIntervalInnerTriggerType(t.TriggerJson);
                        if (!string.IsNullOrWhiteSpace(inner) && IsTimeBasedTriggerType(inner))
                        {
                            timeTriggerCount++;
                        }
                        else if (string.Equals(inner, "SYSAFEN_DependentTrigger", StringComparison.OrdinalIgnoreCase))
                        {
                            conditionTriggerCount++;
                        }
                    }
                }
            }
        }

        // Example: indicator A with a weekday universal trigger and indicator B with a condition
        // trigger give timeTriggerCount 1, conditionTriggerCount 1 and ok true. If B had no
        // trigger, INDICATORS_WITHOUT_TRIGGERS would be the only missing entry.
        if (indicatorsWithoutTriggers.Count > 0)
        {
            missing.Add("INDICATORS_WITHOUT_TRIGGERS");
        }

        // Enterprise: Build/Backtest wird als "Not Ready" behandelt, wenn kein Zeitplan-Trigger existiert.
        if (timeTriggerCount <= 0)
        {
            missing.Add("NO_TIME_TRIGGER");
        }

        // ok needs an empty missing list. A strategy with schedule triggers but no condition
        // trigger still counts as ready.
        return JsonSerializer.Serialize(new
        {
            ok = missing.Count == 0,
            missing,
            stats = new
            {
                strategyId = strategy_id,
                indicatorCount = indicators.Count,
                triggerCount,
                timeTriggerCount,
                conditionTriggerCount
            },
            details = new
            {
                indicatorsWithoutTriggers
            }
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    [McpServerTool(Name = "validate_strategy_semantics")]
    [Description("""
        Enterprise Semantik-Validator für Strategien.

        Prüft u.a.:
        - Zeitplan-Trigger (Weekday/DateRange/Simple) sollten fireType=CAN (3) sein.
        - Condition-Trigger (DependentTrigger) sollten fireType=MUST (1) sein.
        - Jeder Condition-Trigger muss eine gültige Timestamp-Quelle (dependentIndicatorId) haben, und diese muss einen Zeitplan-Trigger besitzen.
        - Jede LegGroup sollte mindestens 1 Leg besitzen.

        Rückgabe ist JSON: { ok, violations:[], stats:{...} }
        """)]
    public async Task<string> ValidateStrategySemantics(
        [Description("ID der Strategie")] long strategy_id)
    {
        var violations = new List<object>();

        // Leg groups and their legs are checked first, then the triggers. All violations go into
        // one list.
        var legGroups = await _db.ListLegGroupsAsync(strategy_id);
        int legsTotal = 0;
        foreach (var legGroup in legGroups)
        {
            var legs = await _db.ListLegsAsync(legGroup.Id);
            legsTotal += legs.Count;
            if (legs.Count == 0)
            {
                violations.Add(new
                {
                    code = "LEGGROUP_EMPTY",
                    message = "LegGroup hat keine Legs.",
                    legGroupId = legGroup.Id,
                    legGroupName = legGroup.Name
                });
            }

            // Gate: Leg-to-Leg criteria require a valid depend leg.
            // This is critical for Iron Condors/Spreads where the short/long leg must reference the other leg.
            foreach (var leg in legs)
            {
                try
                {
                    var critName = leg.CriterionName ?? string.Empty;
                    // A leg counts as leg-to-leg when its criterion name contains 'Leg to Leg' or
                    // 'Leg-to-Leg', in any case. Only those legs need a depend leg.
                    var isLegToLeg = critName.Contains("Leg to Leg", StringComparison.OrdinalIgnoreCase)
                        || critName.Contains("Leg-to-Leg", StringComparison.OrdinalIgnoreCase);

                    if (isLegToLeg)
                    {
                        if (leg.DependLegId == null)
                        {
                            violations.Add(new
                            {
                                code = "LEG_LEG_TO_LEG_MISSING_DEPEND_LEG",
                                message = "Leg verwendet ein Leg-to-Leg Kriterium, aber depend_leg_id ist NULL. Für Spreads/Iron Condor muss ein Referenz-Leg gesetzt sein.",
                                legGroupId = legGroup.Id,
                                legGroupName = legGroup.Name,
                                legId = leg.Id,
                                criterion = leg.CriterionName
                            });
                        }
                    }
                }
                catch
                {
                    // defensive: ignore
                }
            }
        }

        var indicators = await _db.ListIndicatorsAsync(strategy_id);
        // All triggers of the strategy's indicators are loaded up front, so
        // HasTimeTriggerOnIndicator can look up a dependent indicator without another query. A
        // dependent indicator outside this strategy is never found there.
        var triggersByIndicator = new Dictionary<long, List<TriggerInfo>>();

        foreach (var ind in indicators)
        {
            triggersByIndicator[ind.Id] = await _db.ListTriggersAsync(ind.Id);
        }

        int timeTriggers = 0;
        int condTriggers = 0;

        foreach (var kv in triggersByIndicator)
        {
            var indicatorId = kv.Key;
            foreach (var t in kv.Value)
            {
                // A trigger whose JSON lacks a numeric fireType, a string main type or a string
                // main config is skipped entirely. It counts in neither stat.
                if (!TryParseUniversal(t.TriggerJson, out var parsed))
                {
                    continue;
                }

                // As in validate_strategy_readiness, an Interval wrapper around a dependent trigger
                // is a condition trigger, checked on its inner config; any other is a schedule.
                var innerType = SYSAFEN_UniversalTriggerInspector.TryGetIntervalInnerTriggerType(t.TriggerJson);
                // An Interval wrapper is a schedule main type, so any interval counts as time
                // unless its inner type is SYSAFEN_DependentTrigger; then it counts as condition
                // instead. Both fireType checks below use the outer fireType.
                var isTime = IsScheduleMainTriggerType(parsed.mainTriggerType) && innerType != "SYSAFEN_DependentTrigger";
                var isCond = parsed.mainTriggerType == "SYSAFEN_DependentTrigger" || innerType == "SYSAFEN_DependentTrigger";
                // The inner config replaces the wrapper's config for the checks below.
                // dependentIndicatorId, compareTo and value are then read where the dependent
                // trigger keeps them.
                if (innerType == "SYSAFEN_DependentTrigger")
                    parsed.mainTriggerJson = System.Text.Json.Nodes.JsonNode.Parse(parsed.mainTriggerJson)?["innerTriggerJson"]?.GetValue<string>() ?? "";

                if (isTime) timeTriggers++;
                if (isCond) condTriggers++;

                // Example: a weekday trigger stored with fire_type 1 gives
                // SCHEDULE_TRIGGER_NOT_CAN. An interval around a dependent trigger with fireType 3
                // gives CONDITION_TRIGGER_NOT_MUST.
                if (isTime && parsed.fireType != 3)
                {
                    violations.Add(new
                    {
                        code = "SCHEDULE_TRIGGER_NOT_CAN",
                        message = "Zeitplan-Trigger sollte fireType=CAN (3) sein.",
                        indicatorId,
                        triggerId = t.Id,
                        fireType = parsed.fireType,
                        mainTriggerType = parsed.mainTriggerType
                    });
                }

                if (isCond && parsed.fireType != 1)
                {
                    violations.Add(new
                    {
                        code = "CONDITION_TRIGGER_NOT_MUST",
                        message = "Condition-Trigger sollte fireType=MUST (1) sein.",
                        indicatorId,
                        triggerId = t.Id,
                        fireType = parsed.fireType,
                        mainTriggerType = parsed.mainTriggerType
                    });
                }

                if (isCond)
                {
                    // The dependent id must be a positive number inside the sub-trigger config.
                    // The top-level copy that create_condition_trigger also writes is not the one
                    // read here.
                    if (!TryParseDependentIndicatorId(parsed.mainTriggerJson, out var dependentIndicatorId))
                    {
                        violations.Add(new
                        {
                            code = "CONDITION_TRIGGER_MISSING_DEPENDENT",
                            message = "Condition-Trigger hat keine gültige dependentIndicatorId (Timestamp-Quelle).",
                            indicatorId,
                            triggerId = t.Id
                        });
                    }
                    else
                    {
                        // The dependent indicator needs its own schedule trigger, because the
                        // condition takes its timestamps from there.
                        if (!HasTimeTriggerOnIndicator(dependentIndicatorId, triggersByIndicator))
                        {
                            violations.Add(new
                            {
                                code = "DEPENDENT_HAS_NO_SCHEDULE_TRIGGER",
                                message = "dependentIndicatorId hat keinen Zeitplan-Trigger. Condition-Trigger kann dann keine stabilen Timestamps beziehen.",
                                indicatorId,
                                triggerId = t.Id,
                                dependentIndicatorId
                            });
                        }

                        // Semantics: Condition-Trigger has exactly one of:
                        // - compareTo == value (requires 'value')
                        // - otherwise compare to dependent indicator's VALUE (requires dependentIndicatorId)
                        try
                        {
                            var conditionConfig = JsonSerializer.Deserialize<JsonElement>(parsed.mainTriggerJson);
                            if (conditionConfig.ValueKind == JsonValueKind.Object)
                            {
                                var hasCompareTo = conditionConfig.TryGetProperty("compareTo", out var compToEl) && compToEl.ValueKind == JsonValueKind.String;
                                var comparesToValue = hasCompareTo && string.Equals(compToEl.GetString(), "value", StringComparison.OrdinalIgnoreCase);
                                // value must be a JSON number; a quoted number counts as missing.
                                var hasValue = conditionConfig.TryGetProperty("value", out var valEl) && valEl.ValueKind == JsonValueKind.Number;

                                if (comparesToValue && !hasValue)
                                {
                                    violations.Add(new
                                    {
                                        code = "CONDITION_TRIGGER_COMPARE_TO_VALUE_MISSING_VALUE",
                                        message = "Condition-Trigger hat compareTo='value', aber keinen numerischen 'value'.",
                                        indicatorId,
                                        triggerId = t.Id,
                                        dependentIndicatorId
                                    });
                                }

                                // Together, the two checks require compareTo='value' and a numeric
                                // value to appear together or not at all.
                                if (!comparesToValue && hasValue)
                                {
                                    violations.Add(new
                                    {
                                        code = "CONDITION_TRIGGER_HAS_VALUE_BUT_NOT_COMPARE_TO_VALUE",
                                        message = "Condition-Trigger hat 'value' gesetzt, aber compareTo!='value'. Vermutlich sollte compare_to_value=true verwendet werden.",
                                        indicatorId,
                                        triggerId = t.Id,
                                        dependentIndicatorId
                                    });
                                }
                            }
                        }
                        catch
                        {
                            // ignore - semantics validator must not hard-fail on weird JSON
                        }
                    }
                }
            }
        }

        // The trigger stats count only triggers that parsed, so they can be lower than the totals
        // the list tool shows.
        var stats = new
        {
            strategyId = strategy_id,
            legGroups = legGroups.Count,
            legs = legsTotal,
            indicators = indicators.Count,
            timeTriggers,
            conditionTriggers = condTriggers
        };

        return JsonSerializer.Serialize(new
        {
            ok = violations.Count == 0,
            violations,
            stats
        }, new JsonSerializerOptions { WriteIndented = true });
    }

    private static bool TryParseUniversal(string? triggerJson, out (int fireType, string mainTriggerType, string mainTriggerJson) parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(triggerJson))
        {
            return false;
        }

        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(triggerJson);
            if (doc.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // fireType must be a JSON number. GetInt32 below throws for 1.5, and the catch turns
            // that into false.
            if (!doc.TryGetProperty("fireType", out var fireTypeEl) || fireTypeEl.ValueKind != JsonValueKind.Number)
            {
                return false;
            }

            // mainTriggerType is preferred over type, and mainTriggerJson over json. When the
            // preferred name exists with a non-string value, the other name is not tried and the
            // trigger is rejected.
            if (!(doc.TryGetProperty("mainTriggerType", out var mainTypeEl) || doc.TryGetProperty("type", out mainTypeEl)) || mainTypeEl.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            if (!(doc.TryGetProperty("mainTriggerJson", out var mainJsonEl) || doc.TryGetProperty("json", out mainJsonEl)) || mainJsonEl.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            // Every create tool in this class writes these three properties, so triggers made here
            // always parse.
            parsed = (fireTypeEl.GetInt32(), mainTypeEl.GetString() ?? "", mainJsonEl.GetString() ?? "{}");
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryParseDependentIndicatorId(string? mainTriggerJson, out long dependentIndicatorId)
    {
        dependentIndicatorId = 0;

        try
        {
            // A null or malformed string throws inside Deserialize and ends in the catch as false.
            var doc = JsonSerializer.Deserialize<JsonElement>(mainTriggerJson);
            if (doc.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            if (!doc.TryGetProperty("dependentIndicatorId", out var depIdEl) || depIdEl.ValueKind != JsonValueKind.Number)
            {
                return false;
            }

            dependentIndicatorId = depIdEl.GetInt64();
            // Zero or negative ids return false, though the id has already been written to the out
            // value.
            return dependentIndicatorId > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Dekodiert eine Weekday-Bitmask in lesbaren Text.
    /// Sonntag=1, Montag=2, Dienstag=4, Mittwoch=8, Donnerstag=16, Freitag=32, Samstag=64
    /// </summary>
    private static string DecodeWeekdayBitmask(int bitmask)
    {
        var days = new List<string>();
        // Days are listed in bit order from Sunday to Saturday. Bits above 64 are ignored.
        if ((bitmask & 1) != 0) days.Add("So");
        if ((bitmask & 2) != 0) days.Add("Mo");
        if ((bitmask & 4) != 0) days.Add("Di");
        if ((bitmask & 8) != 0) days.Add("Mi");
        if ((bitmask & 16) != 0) days.Add("Do");
        if ((bitmask & 32) != 0) days.Add("Fr");
        if ((bitmask & 64) != 0) days.Add("Sa");

        if (days.Count == 7) return "Täglich";
        // Examples: 127 gives Täglich, 62 gives Mo-Fr, 42 gives 'Mo, Mi, Fr' and 65 gives 'So,
        // Sa'. Five days that include a weekend day are listed one by one.
        if (days.Count == 5 && !days.Contains("So") && !days.Contains("Sa")) return "Mo-Fr";
        return string.Join(", ", days);
    }

    /// <summary>
    /// Unlike IsScheduleMainTriggerType, this leaves out the Interval wrapper.
    /// validate_strategy_readiness classifies intervals by their inner type instead.
    /// </summary>
    internal static bool IsTimeBasedTriggerType(string? triggerType)
    {
        // Accept plain types + UniversalTrigger mainTriggerType values
        return string.Equals(triggerType, "SYSAFEN_WeekDayTrigger", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(triggerType, "SYSAFEN_DateRangeTrigger", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(triggerType, "SYSAFEN_Trigger", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(triggerType, "SYSAFEN_DateTimeRangeTrigger", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for blank, unparsable or non-object JSON, and when mainTriggerType (flat: type)
    /// is missing or not a string.
    /// </summary>
    internal static string? TryGetMainTriggerTypeFromUniversal(string? triggerJson)
    {
        if (string.IsNullOrWhiteSpace(triggerJson))
        {
            return null;
        }

        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(triggerJson);
            if (doc.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // If mainTriggerType exists with a non-string value, type is not tried, and null comes
            // back.
            if (!doc.TryGetProperty("mainTriggerType", out var mainTypeEl) && !doc.TryGetProperty("type", out mainTypeEl))
            {
                return null;
            }

            return mainTypeEl.ValueKind == JsonValueKind.String ? mainTypeEl.GetString() : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Falls back to 1 (MUST) for blank, malformed or non-object JSON, a missing fireType or a
    /// non-number value. A fractional number throws in GetInt32 and also ends as 1.
    /// </summary>
    internal static int TryGetFireTypeFromUniversal(string? triggerJson)
    {
        if (string.IsNullOrWhiteSpace(triggerJson))
        {
            return 1; // default MUST
        }

        try
        {
            var doc = JsonSerializer.Deserialize<JsonElement>(triggerJson);
            if (doc.ValueKind != JsonValueKind.Object)
            {
                return 1;
            }

            if (!doc.TryGetProperty("fireType", out var fireTypeEl))
            {
                return 1;
            }

            return fireTypeEl.ValueKind == JsonValueKind.Number ? fireTypeEl.GetInt32() : 1;
        }
        catch
        {
            return 1;
        }
    }

    /// <summary>
    /// Includes SYSAFEN_IntervalTrigger. Callers that must tell interval-wrapped condition triggers
    /// apart check the inner type themselves, as ValidateStrategySemantics and
    /// HasTimeTriggerOnIndicator do.
    /// </summary>
    internal static bool IsScheduleMainTriggerType(string? mainTriggerType)
    {
        if (string.IsNullOrWhiteSpace(mainTriggerType))
        {
            return false;
        }

        // Schedule types plus the Interval wrapper
        return string.Equals(mainTriggerType, "SYSAFEN_WeekDayTrigger", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(mainTriggerType, "SYSAFEN_DateRangeTrigger", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(mainTriggerType, "SYSAFEN_Trigger", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(mainTriggerType, "SYSAFEN_DateTimeRangeTrigger", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(mainTriggerType, "SYSAFEN_IntervalTrigger", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true as soon as one trigger on the indicator parses as universal with a schedule
    /// main type (an Interval wrapper around a dependent trigger is none). An indicator that is not
    /// in the dictionary returns false.
    /// </summary>
    internal static bool HasTimeTriggerOnIndicator(long indicatorId, IDictionary<long, List<TriggerInfo>> triggersByIndicator)
    {
        if (!triggersByIndicator.TryGetValue(indicatorId, out var triggers))
        {
            return false;
        }

        foreach (var t in triggers)
        {
            if (TryParseUniversal(t.TriggerJson, out var parsed) && IsScheduleMainTriggerType(parsed.mainTriggerType)
                && SYSAFEN_UniversalTriggerInspector.TryGetIntervalInnerTriggerType(t.TriggerJson) != "SYSAFEN_DependentTrigger")
            {
                return true;
            }
        }

        return false;
    }
}
