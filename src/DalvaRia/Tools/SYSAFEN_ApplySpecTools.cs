/*
 * Exposes two MCP tools, one that applies a declarative strategy spec and one that exports a
 * stored strategy as a spec. On apply, the spec arrives as a JSON object or string and is turned
 * into text. The optional context is parsed into an apply context. The spec text is then rewritten
 * with server-side defaults: an enterprise policy copied from the context, an apply_mode inferred
 * from intent, date aliases, and a generated strategy key. Only after that does the parser
 * validate it as version 1 and the apply service act on it. Validation failures come back as error
 * result strings rather than exceptions. Export is a single delegation, and the class keeps no
 * state beyond its three injected services.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Services;
using DalvaRia.Specs;
using ModelContextProtocol.Server;

namespace DalvaRia.Tools;

[McpServerToolType]
public sealed class SYSAFEN_ApplySpecTools
{
    /// <summary>
    /// Injected services: the parser validates the rewritten spec text, the apply service persists
    /// a parsed spec against the context, and the export service builds a spec for an existing
    /// strategy.
    /// </summary>
    private readonly SYSAFEN_StrategySpecApplyService _applyService;
    private readonly SYSAFEN_StrategySpecExportService _exportService;
    private readonly SYSAFEN_StrategySpecParser _parser;

    public SYSAFEN_ApplySpecTools(
        SYSAFEN_StrategySpecApplyService applyService,
        SYSAFEN_StrategySpecExportService exportService,
        SYSAFEN_StrategySpecParser parser)
    {
        _applyService = applyService;
        _exportService = exportService;
        _parser = parser;
    }

    [McpServerTool(Name = "apply_strategy_spec")]
    [Description(
        "Upsert/Patch einer Strategie als deklaratives JSON (idempotent über keys).\r\n" +
        "\r\n" +
        "Input ist ein Spec-JSON mit stabilen Keys (keine IDs nötig). Der Server erstellt/aktualisiert:\r\n" +
        "- Strategie\r\n" +
        "- LegGroups\r\n" +
        "- Legs (inkl. depend_leg_key Auflösung)\r\n" +
        "- Indikatoren (Data/DSL)\r\n" +
        "- Trigger (weekday/date_range/simple/condition/schedule/interval)\r\n" +
        "\r\n" +
        "Return ist JSON-only mit ok + id_map + created/updated counts + warnings.")]
    public async Task<string> ApplyStrategySpec(
        [Description("Strategy Spec JSON (version 1) als JSON-Objekt oder als JSON-String.")]
        JsonElement spec_json
        ,
        [Description("Optional: server-trusted context (Multi-User policy gates, apply intent, etc.). In HTTP mode the server overwrites critical fields from headers.")]
        JsonElement? context_json = null
    )
    {
        // Only a JSON object or string yields text here. A number, boolean or null normalizes to
        // an empty string and is rejected below. An array passes through and is left for the
        // parser to refuse.
        var specJsonText = NormalizeSpecJson(spec_json);
        if (string.IsNullOrWhiteSpace(specJsonText))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "spec_json ist leer oder hat einen ungültigen Typ (erlaubt: object|string).");
        }

        // An absent context_json becomes a default JsonElement, whose ValueKind is Undefined, so it
        // normalizes to an empty string rather than throwing.
        var contextJsonText = NormalizeSpecJson(context_json ?? default);
        var ctx = SYSAFEN_ApplyContext.TryParse(contextJsonText);
        // Defaults are injected before parsing so the parser already sees any added apply_mode,
        // enterprise_policy or key. Text that is not a JSON object comes back unchanged, so the
        // parser reports that error itself.
        specJsonText = ApplyServerSideSpecDefaults(specJsonText, ctx, contextJsonText);

        if (!_parser.TryParseV1(specJsonText, out var spec, out var code, out var message, out var details))
        {
            return SYSAFEN_ToolResult.Error(code ?? "VALIDATION_ERROR", message ?? "Spec ist ungültig.", details);
        }

        // The null-forgiving operator relies on TryParseV1 having set spec whenever it returned
        // true.
        return await _applyService.ApplyAsync(spec!, ctx);
    }

    /// <summary>
    /// Same pipeline as ApplyStrategySpec for callers that already hold raw strings, but it has no
    /// McpServerTool attribute, so it is not published as a tool. A blank spec is not rejected up
    /// front: the defaults step returns it unchanged and the parser decides.
    /// </summary>
    public async Task<string> ApplyStrategySpecJsonString(string spec_json, string? context_json = null)
    {
        var ctx = SYSAFEN_ApplyContext.TryParse(context_json);
        var fixedSpec = ApplyServerSideSpecDefaults(spec_json, ctx, context_json);
        if (!_parser.TryParseV1(fixedSpec, out var spec, out var code, out var message, out var details))
        {
            return SYSAFEN_ToolResult.Error(code ?? "VALIDATION_ERROR", message ?? "Spec ist ungültig.", details);
        }

        return await _applyService.ApplyAsync(spec!, ctx);
    }

    /// <summary>
    /// Returns the input untouched when it is blank, not parseable, or not a JSON object. Otherwise
    /// it returns compact re-serialized JSON. Every injection checks for the key first, so values
    /// already present in the spec are never overwritten, with the exception of a strategy key that
    /// is not a non-blank string.
    /// </summary>
    private static string ApplyServerSideSpecDefaults(string specJsonText, SYSAFEN_ApplyContext? ctx, string? contextJsonText)
    {
        if (string.IsNullOrWhiteSpace(specJsonText))
        {
            return specJsonText;
        }

        JsonNode? root;
        try
        {
            root = JsonNode.Parse(specJsonText);
        }
        catch
        {
            return specJsonText;
        }

        if (root is not JsonObject obj)
        {
            return specJsonText;
        }

        // Derive intent from trusted context when not present in spec.
        var intent = (ctx?.StrategyApplyIntent ?? "").Trim().ToLowerInvariant();
        // Fallback when the parsed context has no intent: read strategy_apply_intent straight from
        // the raw context text. A non-string value makes GetValue throw, which the catch swallows,
        // leaving the intent empty.
        if (string.IsNullOrWhiteSpace(intent) && !string.IsNullOrWhiteSpace(contextJsonText))
        {
            try
            {
                var n = JsonNode.Parse(contextJsonText!);
                if (n is JsonObject o && o["strategy_apply_intent"] is JsonValue v)
                {
                    intent = (v.GetValue<string>() ?? "").Trim().ToLowerInvariant();
                }
            }
            catch
            {
                // Ignore
            }
        }

        // Server-side enterprise policy bridge:
        // trusted context -> spec.enterprise_policy (only when spec didn't already provide one).
        if (!obj.ContainsKey("enterprise_policy") && !string.IsNullOrWhiteSpace(contextJsonText))
        {
            try
            {
                var n = JsonNode.Parse(contextJsonText!);
                if (n is JsonObject o && o["enterprise_policy"] is JsonObject p)
                {
                    // DeepClone is required because a node attached to the parsed context tree
                    // already has a parent, and adding it to a second tree would throw.
                    obj["enterprise_policy"] = p.DeepClone();
                }
            }
            catch
            {
                // Ignore
            }
        }

        // Inject apply_mode if missing and we can infer it from intent.
        if (!obj.ContainsKey("apply_mode"))
        {
            // Example: a context intent of " Create " is trimmed and lowercased to "create",
            // giving apply_mode "desired_state". Any other intent, or none, leaves apply_mode
            // absent.
            if (intent == "create")
            {
                obj["apply_mode"] = "desired_state";
            }
            else if (intent == "update")
            {
                obj["apply_mode"] = "merge";
            }
        }

        // Map common date keys into what the applier expects.
        if (obj["strategy"] is JsonObject strat)
        {
            // Only scalar start_date/end_date values are copied into the backtest_* names, and
            // only when those names are missing. Objects or arrays under start_date are ignored.
            if (!strat.ContainsKey("backtest_start_date") && strat["start_date"] is JsonValue sv) strat["backtest_start_date"] = sv.DeepClone();
            if (!strat.ContainsKey("backtest_end_date") && strat["end_date"] is JsonValue ev) strat["backtest_end_date"] = ev.DeepClone();

            var hasKey = false;
            try
            {
                // A key counts only if it is a non-blank string. A numeric key fails
                // TryGetValue<string>, so hasKey stays false and that key may be replaced by a
                // generated one.
                if (strat["key"] is JsonValue k && k.TryGetValue<string>(out var kv) && !string.IsNullOrWhiteSpace(kv))
                {
                    hasKey = true;
                }
            }
            catch { }

            var hasRequestId = !string.IsNullOrWhiteSpace(ctx?.RequestId);
            // Generation needs both no usable key and a request id on the parsed context. Since a
            // request id implies ctx is non-null, those two conditions decide the outcome.
            var mustGenerate = !hasKey && hasRequestId && (intent == "create" || ctx != null || !string.IsNullOrWhiteSpace(contextJsonText));
            if (mustGenerate)
            {
                string? name = null;
                try
                {
                    if (strat["name"] is JsonValue nv)
                    {
                        _ = nv.TryGetValue<string>(out name);
                    }
                }
                catch
                {
                }

                // The request id is non-blank here, but one made only of symbols still makes
                // GenerateStrategyKey throw. That exception is not caught in this class.
                var generated = GenerateStrategyKey(name, ctx?.RequestId);
                if (!string.IsNullOrWhiteSpace(generated))
                {
                    strat["key"] = generated;
                }
            }
        }

        return obj.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = false
        });
    }

    /// <summary>
    /// Builds "&lt;name&gt;_&lt;rid&gt;" deterministically. Example: name "Gap 20 / Move-ATR"
    /// lowercases to "gap 20 / move-atr", then maps every character outside a–z and 0–9 to "_",
    /// giving "gap_20___move_atr". Repeated underscores are not collapsed, and letters like 'ä'
    /// also become '_'. Request id "1e15-2f38" keeps only letters and digits, giving "1e152f38".
    /// The result is "gap_20___move_atr_1e152f38".
    /// </summary>
    private static string GenerateStrategyKey(string? name, string? requestId)
    {
        // Deterministic, derived from request.id.
        // example: gap20_moveatr_opening_1e152f38b6

        var baseName = string.IsNullOrWhiteSpace(name) ? "strategy" : name.Trim().ToLowerInvariant();
        var safe = new string(baseName
            .Select(c =>
            {
                if (c is >= 'a' and <= 'z') return c;
                if (c is >= '0' and <= '9') return c;
                return '_';
            })
            .ToArray());

        // Only leading and trailing underscores are removed, so a name made only of symbols ends
        // up empty and falls back to "strategy".
        safe = safe.Trim('_');
        if (string.IsNullOrWhiteSpace(safe)) safe = "strategy";

        if (string.IsNullOrWhiteSpace(requestId))
        {
            // Defensive: if we cannot derive from request.id, do not invent randomness.
            // Throwing here forces a clean failure rather than non-idempotent drift.
            throw new InvalidOperationException("Cannot generate strategy.key without a stable request_id (idempotency).");
        }

        var rid = requestId.Trim();
        // Unlike the name filter, char.IsLetterOrDigit keeps non-ASCII letters and digits in the
        // request id part.
        rid = new string(rid.Where(char.IsLetterOrDigit).ToArray());
        if (string.IsNullOrWhiteSpace(rid))
        {
            throw new InvalidOperationException("Cannot generate strategy.key because request_id contains no alphanumeric characters.");
        }

        return $"{safe}_{rid}";
    }

    /// <summary>
    /// A string element yields its content, which is expected to be JSON text itself. An object or
    /// array yields its raw JSON. Every other kind, including the Undefined of a default element,
    /// yields an empty string.
    /// </summary>
    private static string NormalizeSpecJson(JsonElement specJsonElement)
    {
        if (specJsonElement.ValueKind == JsonValueKind.String)
        {
            return specJsonElement.GetString() ?? string.Empty;
        }

        if (specJsonElement.ValueKind == JsonValueKind.Object || specJsonElement.ValueKind == JsonValueKind.Array)
        {
            return specJsonElement.GetRawText();
        }

        return string.Empty;
    }

    [McpServerTool(Name = "export_strategy_spec")]
    [Description(
        "Exportiert eine bestehende Strategie als Spec-JSON (version 1) für Roundtrip mit apply_strategy_spec.\r\n" +
        "\r\n" +
        "Falls Entities noch keinen Key haben (alte Strategien), werden stabile Fallback-Keys generiert und im Key-Map gespeichert:\r\n" +
        "- strategy_<id>\r\n" +
        "- leg_group_<id>\r\n" +
        "- leg_<id>\r\n" +
        "- indicator_<id>\r\n" +
        "- trigger_<id>"
    )]
    public async Task<string> ExportStrategySpec(
        [Description("ID der Strategie")] long strategy_id)
    {
        // The export result string is returned exactly as the export service produces it.
        return await _exportService.ExportAsync(strategy_id);
    }
}
