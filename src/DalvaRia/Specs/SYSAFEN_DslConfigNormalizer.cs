namespace DalvaRia.Specs;

using System;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Generic;
using PelviTec;

/// <summary>
/// Normalizer + Guardrails für DSL-Configs.
///
/// Ziel:
/// - Kein Toleranz/Best-Effort: falsches Format => harter Fehler mit klarer Anleitung.
/// - LLM soll "einfach" ein SYSAFEN_DslSpec-Objekt liefern (camelCase), ohne den Parser durch snake_case/Wrapper zu verwirren.
///
/// Output:
/// - Gibt einen JSON-String zurück, der von SYSAFEN_DslSpec.ParseFromConfigJson(...) erwartet wird.
///   (camelCase, keine snake_case Keys, kein dslSpec-Wrapper).
/// </summary>
public static class SYSAFEN_DslConfigNormalizer
{
    private static readonly HashSet<string> AllowedOutputTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "Decimal",
        "Bool",
        "Int"
    };

    /// <summary>
    /// Normalisiert dsl_json so, dass SYSAFEN_DslSpec.ParseFromConfigJson(...) stabil funktioniert.
    /// - Unterstützt:
    ///   a) direktes SYSAFEN_DslSpec Objekt (expression.kind...)
    ///   b) Wrapper { dslSpec: { ... } }
    /// - Validiert strikt gegen snake_case Keys (output_type/null_handling/engine_version/force_recompute/persist_values_to_database).
    /// </summary>
    public static string NormalizeDslConfigJson(JsonElement dslAny)
    {
        // Falls als String serialisiert wurde, zu JSON parsen
        if (dslAny.ValueKind == JsonValueKind.String)
        {
            // An empty or blank string is not parsed; it stays a String value and fails the object
            // check below.
            var s = dslAny.GetString();
            if (!string.IsNullOrWhiteSpace(s))
            {
                using var doc = JsonDocument.Parse(s);
                // Clone is needed because the document is disposed at the end of this block and
                // its elements would become invalid.
                dslAny = doc.RootElement.Clone();
            }
        }

        if (dslAny.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("dsl_json muss ein JSON Object sein.");

        // Harte Ablehnung von snake_case Spec-Keys am Root (Parser würde null/default ziehen => falsches DSL!)
        if (dslAny.TryGetProperty("dsl_spec", out _))
            throw new ArgumentException("dsl_json darf NICHT 'dsl_spec' verwenden. Verwende 'dslSpec' oder gib das Spec-Objekt direkt an.");

        // From here on all checks run against the unwrapped spec, so wrapped and direct input are
        // held to the same rules.
        JsonElement specElement = dslAny;

        // Auto-Unwrap: { dslSpec: { ... } }
        if (dslAny.TryGetProperty("dslSpec", out var nested))
        {
            // Checked before the nested lookups because TryGetProperty throws on a non-object
            // element.
            if (nested.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("dsl_json.dslSpec muss ein JSON Object sein.");

            // Wenn nested selbst wieder dslSpec/dsl_spec enthält, ist das außerhalb des erlaubten Formats.
            if (nested.TryGetProperty("dslSpec", out _) || nested.TryGetProperty("dsl_spec", out _))
                throw new ArgumentException("dsl_json ist mehrfach gewrappt. Erlaubt ist höchstens { dslSpec: { ... } }.");

            specElement = nested;
        }

        // Harte Ablehnung: Graph/AST-JSON ist KEIN DSL.
        // Wenn das Objekt Graph-Keys enthält, ist es sehr wahrscheinlich ein LLM-Workflow-Dump.
        // DSL muss ein AST mit `expression` (kind: ...) sein.
// ============================
// Autoconvert "Trivial Const Graph" input into valid DSL AST
//
// Why:
// Some LLMs keep re-sending legacy workflow-graph payloads:
//   nodes[] + rootNodeKey + outputType
//
// If the object looks like a workflow-graph dump without edges/root but is actually a trivial constant
// (root references a node with type="const"), we convert it into:
//   { engineVersion:"1", outputType:"Decimal"|"Bool"|"Int", expression:{kind:"const", value:...} }
//
// This prevents Apply from failing while preserving the strict rule:
//   DSL must always contain `expression`.
// ============================
if (specElement.TryGetProperty("nodes", out var nodesEl) && nodesEl.ValueKind == JsonValueKind.Array)
{
    bool hasEdgesKey = specElement.TryGetProperty("edges", out _);
    bool hasGraphRootKey = specElement.TryGetProperty("root", out _);
    // The converter reads each of these keys to find the root node.
    bool hasRootNodeRef = specElement.TryGetProperty("rootNodeKey", out _) || specElement.TryGetProperty("rootNodeId", out _)
                    || specElement.TryGetProperty("outputNodeId", out _) || specElement.TryGetProperty("outputNodeKey", out _) || specElement.TryGetProperty("outputNode", out _);

    // Conversion is tried only for graphs with nodes and a root reference but no edges or root;
    // anything else keeps its nodes key and is rejected just below.
    if (!hasEdgesKey && !hasGraphRootKey && hasRootNodeRef && TryConvertTrivialConstGraphToAst(specElement, out var convertedSpec))
    {
        specElement = convertedSpec;
    }

    // Re-checked on the possibly converted spec: a successful conversion removed these keys, so
    // only unconverted graphs throw.
    if (specElement.TryGetProperty("nodes", out _)
        || specElement.TryGetProperty("edges", out _)
        || specElement.TryGetProperty("root", out _))
        {
            throw new ArgumentException(
                "DSL_GRAPH_NOT_SUPPORTED: dsl_json verwendet ein Graph-Format (nodes/edges/root). " +
                "SYSAFEN DSL erwartet ein AST-Format: { dslSpec: { outputType:'Decimal', expression:{ kind:'...', ... } } }. " +
                "Beispiel: { dslSpec:{ outputType:'Decimal', expression:{ kind:'const', value:1 } } }");
        }
}

        // Falls der Agent (oder Replay) ein legacy-Feld `debugValueSeries` an das DSL hängt,
        // bekommt man den generischen DSL-Fehler
        //   'expression' wird benötigt ...
        // Das ist für DL/POC schwer nachvollziehbar.
        // Wir blocken hier hart mit klarer Anleitung, welcher DSL-Key stattdessen verwendet werden muss.
        if (specElement.TryGetProperty("debugValueSeries", out _) ||
            specElement.TryGetProperty("debug_value_series", out _))
        {
            throw new ArgumentException(
                "DSL Spec: 'debugValueSeries' wird nicht unterstützt. " +
                "Nutze stattdessen 'debugOutputs': ein Array von Objekten { name, outputType, expression }. " +
                "Beispiel: debugOutputs:[{name:'dbg_mo', outputType:'Decimal', expression:{kind:'intraday_bucket_stat', ..., weekday_bitmask:2}}, ...].");
        }

        // Checked after the graph and debugValueSeries guards so those inputs get their specific
        // message instead of this generic one.
        if (!specElement.TryGetProperty("expression", out _))
            throw new ArgumentException("DSL Spec benötigt property 'expression'.");

        // Validate outputType allowed values (Parser defaults unknown -> Decimal)
        if (specElement.TryGetProperty("outputType", out var otEl) && otEl.ValueKind == JsonValueKind.String)
        {
            // Blank or whitespace outputType passes; only a non-empty value outside
            // Decimal/Bool/Int is rejected. A non-string outputType is not checked here.
            var ot = ((otEl.GetString() ?? "").Trim());
            if (ot.Length > 0 && !AllowedOutputTypes.Contains(ot))
                throw new ArgumentException($"DSL Spec: outputType muss 'Decimal', 'Bool' oder 'Int' sein. Gefunden: '{ot}'.");
        }

        // Strictly reject snake_case top-level keys that map to known camelCase keys
        if (specElement.TryGetProperty("output_type", out _) ||
            specElement.TryGetProperty("null_handling", out _) ||
            specElement.TryGetProperty("engine_version", out _) ||
            specElement.TryGetProperty("force_recompute", out _) ||
            specElement.TryGetProperty("persist_values_to_database", out _))
        {
            throw new ArgumentException(
                "DSL Spec darf keine snake_case Keys verwenden (output_type/null_handling/engine_version/force_recompute/persist_values_to_database). " +
                "Verwende outputType/nullHandling/engineVersion/forceRecompute/persistValuesToDatabase.");
        }

        // Wir geben exakt das Objekt zurück, das ParseFromConfigJson(...) erwartet (SYSAFEN_DslSpecDto)
        return JsonSerializer.Serialize(new { dslSpec = specElement }, new JsonSerializerOptions
        {
            // camelCase/keine Namenstransform
        });
    }

    // ============================
    // Convert trivial Graph-JSON (nodes + rootNodeKey) into DSL AST.
    // This lets LLMs keep sending a legacy "Trivial Const Graph" while our MCP only accepts AST.
    // Only works when referenced node is type=const/constant and has `value`.
    // ============================
    private static bool TryConvertTrivialConstGraphToAst(JsonElement specElement, out JsonElement convertedSpecElement)
    {
        convertedSpecElement = default;

        try
        {
            // Returns false instead of throwing for every unusable shape, so the caller falls
            // through to the graph rejection.
            if (!specElement.TryGetProperty("nodes", out var nodesEl) || nodesEl.ValueKind != JsonValueKind.Array)
                return false;

            string? rootKey = null;
            if (specElement.TryGetProperty("rootNodeKey", out var rkEl) && rkEl.ValueKind == JsonValueKind.String)
                rootKey = rkEl.GetString();

            // Fallback order: rootNodeKey, then rootNodeId, outputNodeId, outputNodeKey and
            // outputNode; the first non-blank string wins.
            if (string.IsNullOrWhiteSpace(rootKey) && specElement.TryGetProperty("rootNodeId", out var ridEl) && ridEl.ValueKind == JsonValueKind.String)
                rootKey = ridEl.GetString();

            if (string.IsNullOrWhiteSpace(rootKey) && specElement.TryGetProperty("outputNodeId", out var oidEl) && oidEl.ValueKind == JsonValueKind.String)
                rootKey = oidEl.GetString();

            if (string.IsNullOrWhiteSpace(rootKey) && specElement.TryGetProperty("outputNodeKey", out var orkEl) && orkEl.ValueKind == JsonValueKind.String)
                rootKey = orkEl.GetString();

            if (string.IsNullOrWhiteSpace(rootKey) && specElement.TryGetProperty("outputNode", out var onEl) && onEl.ValueKind == JsonValueKind.String)
                rootKey = onEl.GetString();

            // find root node entry (prefer nodes[] entry with key == rootKey)
            JsonElement? rootEntry = null;
            foreach (var nodeEl in nodesEl.EnumerateArray())
            {
                if (nodeEl.ValueKind != JsonValueKind.Object)
                    continue;

                // A node is matched by "key" first, then "id"; matching ignores case, e.g. "Root"
                // matches rootKey "root".
                var nodeKey = nodeEl.TryGetProperty("key", out var kEl) && kEl.ValueKind == JsonValueKind.String ? kEl.GetString()
                       : nodeEl.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String ? idEl.GetString()
                       : null;

                // With no usable root key the first object node is used, even if the array holds
                // several nodes.
                if (string.IsNullOrWhiteSpace(rootKey))
                {
                    // no root key => first object node is taken
                    rootEntry = nodeEl;
                    break;
                }

                if (!string.IsNullOrWhiteSpace(nodeKey) && string.Equals(nodeKey, rootKey, StringComparison.OrdinalIgnoreCase))
                {
                    rootEntry = nodeEl;
                    break;
                }
            }

            if (rootEntry == null)
                return false;

            var root = rootEntry.Value;
            if (!root.TryGetProperty("type", out var typeEl) || typeEl.ValueKind != JsonValueKind.String)
                return false;

            var nodeType = (typeEl.GetString() ?? "").Trim();
            // Only "const" or "constant" (any case, surrounding spaces ignored) qualify; every
            // other node type keeps the graph form.
            if (!nodeType.Equals("const", StringComparison.OrdinalIgnoreCase) &&
                !nodeType.Equals("constant", StringComparison.OrdinalIgnoreCase))
                return false;

            // value is REQUIRED
            if (!root.TryGetProperty("value", out var valEl))
                return false;

            // Build AST spec: keep scalar settings, but replace `expression` with {kind:"const", value:<root.value>}
            var node = System.Text.Json.Nodes.JsonNode.Parse(specElement.GetRawText()) as System.Text.Json.Nodes.JsonObject;
            // Other top-level settings such as outputType or engineVersion stay in the copy and
            // carry over into the converted spec.
            if (node == null)
                return false;

            // Remove legacy keys
            node.Remove("nodes");
            node.Remove("edges");
            node.Remove("root");
            node.Remove("rootNodeKey");
            node.Remove("rootNodeId");
            node.Remove("outputNodeId");
            node.Remove("outputNodeKey");
            // All graph keys must go, or the nodes/edges/root check in the caller would still
            // reject the converted spec.
            node.Remove("outputNode");

            // Set expression from its type (keep value type as-is: number/bool/string all supported by const parser)
            node["expression"] = new System.Text.Json.Nodes.JsonObject
            {
                ["kind"] = "const",
                ["value"] = System.Text.Json.Nodes.JsonNode.Parse(valEl.GetRawText())
            };

            // Re-parse to JsonElement
            using var doc = System.Text.Json.JsonDocument.Parse(node.ToJsonString());
            // Clone keeps the element valid after the using-disposed document goes away.
            convertedSpecElement = doc.RootElement.Clone();
            return true;
        }
        catch
        {
            // Any parse or conversion error means "not convertible"; the caller then reports the
            // graph format error.
            return false;
        }
    }
    /// <summary>
    /// Normalisiert dsl_exit_json / dsl_entry_json (Semantik-Wrapper) und erzwingt Bool-Output.
    /// - Immer Bool (0/1)
    /// - forceRecompute = true (nie 0-only cache interpretieren)
    /// - persistValuesToDatabase=false
    ///
    /// Akzeptiert:
    ///  - direktes SYSAFEN_DslSpec (expression...) 
    ///  - { dslSpec: { expression: ... } }
    ///  - { dsl_spec: { expression: ... } } (legacy akzeptiert, wird normalisiert)
    ///  - optional: { session: { open:'09:30', close:'16:00' } } (wird in dslSpec.session übernommen)
    /// </summary>
    public static string NormalizeDslExitConfigJson(JsonElement dslAny, string contextLabel)
    {
        // Falls als String serialisiert wurde, zu JSON parsen
        if (dslAny.ValueKind == JsonValueKind.String)
        {
            // Blank strings are left as strings and fail the object check below with the
            // exit-specific message.
            var s = dslAny.GetString();
            if (!string.IsNullOrWhiteSpace(s))
            {
                using var doc = JsonDocument.Parse(s);
                dslAny = doc.RootElement.Clone();
            }
        }

        if (dslAny.ValueKind != JsonValueKind.Object)
            throw new ArgumentException($"dsl_exit_json ({contextLabel}) muss ein JSON Object sein (oder String mit JSON Object).");

        // Unlike NormalizeDslConfigJson, the legacy dsl_spec wrapper is accepted here and dslSpec
        // wins if both are present.
        JsonElement specElement = dslAny;

        // Auto-Unwrap: { dslSpec: {...} } (bevorzugt) oder { dsl_spec: {...} } (legacy)
        if (dslAny.TryGetProperty("dslSpec", out var nested))
            specElement = nested;
        else if (dslAny.TryGetProperty("dsl_spec", out var nestedSnake))
            specElement = nestedSnake;

        if (specElement.ValueKind != JsonValueKind.Object)
            throw new ArgumentException($"dsl_exit_json ({contextLabel}): dslSpec muss ein JSON Object sein.");

        // Only the expression is kept verbatim; every other key of the spec is rebuilt below, so
        // unknown keys are dropped.
        if (!specElement.TryGetProperty("expression", out var expr))
            throw new ArgumentException($"dsl_exit_json ({contextLabel}) benötigt property 'expression'.");

        // Enforce Bool output
        var outRaw = SYSAFEN_StrategySpecJsonReader.ReadString(specElement, "outputType")
                     ?? SYSAFEN_StrategySpecJsonReader.ReadString(specElement, "output_type");

        // A missing or blank outputType is allowed and then forced to Bool; any other explicit
        // value is an error.
        if (!string.IsNullOrWhiteSpace(outRaw) &&
            !string.Equals(outRaw.Trim(), "Bool", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"dsl_exit_json ({contextLabel}): outputType muss 'Bool' sein (0/1). Gefunden: '{outRaw}'.");
        }

        // Build normalized spec object (camelCase) to pass into run_strategy_from_tree
        var normalized = new Dictionary<string, object?>();

        // Each setting takes camelCase first, snake_case second, then a default, e.g. no engine
        // version gives "1".
        normalized["engineVersion"] = SYSAFEN_StrategySpecJsonReader.ReadString(specElement, "engineVersion")
                                     ?? SYSAFEN_StrategySpecJsonReader.ReadString(specElement, "engine_version")
                                     ?? "1";

        // NOTE: semantic DLs are enforced to Bool (0/1)
        normalized["outputType"] = "Bool";

        normalized["nullHandling"] = SYSAFEN_StrategySpecJsonReader.ReadString(specElement, "nullHandling")
                                    ?? SYSAFEN_StrategySpecJsonReader.ReadString(specElement, "null_handling")
                                    ?? "PropagateNulls";

        // IMPORTANT:
        // - force_recompute does NOT mean "disable caching" in legacy Z-world.
        // - It means: compute missing dates (mode 0) or ignore cache interpretation (mode 1),
        //   while still honoring the existing cache level (0 only / 0-60..0-90).
        // So if forceRecompute were false here, the engine may happily return 0-only cache rows
        // (no compute needed) and you will see values only on 1. Dec.
        // Therefore it is always forced to true.
        normalized["forceRecompute"] = true;
        // Exit and entry specs never write values to the database, whatever the caller asked for.
        normalized["persistValuesToDatabase"] = false;
        normalized["expression"] = expr;

        // Optional session
        if (specElement.TryGetProperty("session", out var sessionEl) && sessionEl.ValueKind == JsonValueKind.Object)
        {
            // accept both {open, close} and {sessionOpen, sessionClose} (and snake_case)
            var open = SYSAFEN_StrategySpecJsonReader.ReadString(sessionEl, "open")
                        ?? SYSAFEN_StrategySpecJsonReader.ReadString(sessionEl, "sessionOpen")
                        ?? SYSAFEN_StrategySpecJsonReader.ReadString(sessionEl, "session_open");
            var close = SYSAFEN_StrategySpecJsonReader.ReadString(sessionEl, "close")
                        ?? SYSAFEN_StrategySpecJsonReader.ReadString(sessionEl, "sessionClose")
                        ?? SYSAFEN_StrategySpecJsonReader.ReadString(sessionEl, "session_close");

            // If only one bound is given the other gets its default, e.g. open "10:00" alone
            // becomes 10:00–16:00.
            if (!string.IsNullOrWhiteSpace(open) || !string.IsNullOrWhiteSpace(close))
            {
                normalized["session"] = new { open = string.IsNullOrWhiteSpace(open) ? "09:30" : open,
                                             close = string.IsNullOrWhiteSpace(close) ? "16:00" : close };
            }
            else
            {
                // keep whatever the caller gave (best effort)
                normalized["session"] = sessionEl;
            }
        }

        var payload = JsonSerializer.Serialize(new { dslSpec = normalized });

        // Hard fail now (clear error) instead of silently defaulting later.
        var parsed = PelviTec.SYSAFEN_DslSpec.ParseFromConfigJson(payload);
        if (parsed.OutputType != PelviTec.SYSAFEN_DslOutputType.Bool)
        {
            throw new ArgumentException(
                $"dsl_exit_json ({contextLabel}): outputType muss 'Bool' sein (0/1). Aktuell: {parsed.OutputType}");
        }

        return payload;
    }
}
