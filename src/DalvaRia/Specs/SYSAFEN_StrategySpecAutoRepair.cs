/*
 * Repairs a strategy spec from preflight validator output by appending the triggers that the fix
 * suggestions require, and returns the repaired spec JSON plus warnings. TryApplyFixSuggestions
 * first reads the enterprise_policy flags from the spec. It then turns the preflight error details
 * into JSON, collects the candidate triggers through ExtractRequiredTriggers, and optionally
 * narrows them to the single pulse_01 indicator. Each candidate gets a unique key from
 * EnsureTriggerKey, and is skipped if BuildTriggerSignature matches a trigger already present or
 * one added earlier in the same pass. The method returns true only when at least one trigger was
 * appended.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Specs.Validation;

namespace DalvaRia.Specs;

public static class SYSAFEN_StrategySpecAutoRepair
{
    /// <summary>
    /// Attempts to repair DSL by adding missing triggers using fix_suggestions.required_triggers
    /// (or the validator's fixes[].actions[]).
    /// Returns true if repairs were applied, false if not possible.
    /// </summary>
    public static bool TryApplyFixSuggestions(
        SYSAFEN_StrategySpecV1 spec,
        SYSAFEN_StrategySpecPreflightValidator.SYSAFEN_PreflightResult preflight,
        out string repairedSpecJson,
        out List<string> repairWarnings)
    {
        // repairedSpecJson starts as the unchanged spec text, so every false return hands the
        // input back as it was.
        repairedSpecJson = spec.RootRaw.GetRawText();
        repairWarnings = new List<string>();

        string? pulseIndicatorKey = null;
        bool disableAutorepair = false;
        bool singleEntryIndicator = false;
        // Reading the policy is wrapped so that a malformed enterprise_policy or indicators list
        // leaves both flags false and no pulse key, rather than aborting the repair.
        try
        {
            var specRoot = spec.RootRaw;

            var policy = SYSAFEN_StrategySpecJsonReader.ReadObject(specRoot, "enterprise_policy");
            if (policy.HasValue)
            {
                disableAutorepair = SYSAFEN_StrategySpecJsonReader.ReadBool(policy.Value, "disable_autorepair") ?? false;
                singleEntryIndicator = SYSAFEN_StrategySpecJsonReader.ReadBool(policy.Value, "single_entry_indicator") ?? false;
            }

            if (singleEntryIndicator)
            {
                // Only the first indicator whose expect.series is pulse_01 (trimmed,
                // case-insensitive) is kept. When single_entry_indicator is set, it is the only
                // indicator that repairs may target.
                foreach (var ind in SYSAFEN_StrategySpecJsonReader.EnumerateArray(specRoot, "indicators"))
                {
                    var key = SYSAFEN_StrategySpecJsonReader.ReadString(ind, "key");
                    if (string.IsNullOrWhiteSpace(key)) continue;
                    var expect = SYSAFEN_StrategySpecJsonReader.ReadObject(ind, "expect");
                    if (!expect.HasValue) continue;
                    var series = SYSAFEN_StrategySpecJsonReader.ReadString(expect.Value, "series");
                    if (string.Equals(series?.Trim(), "pulse_01", StringComparison.OrdinalIgnoreCase))
                    {
                        pulseIndicatorKey = key.Trim();
                        break;
                    }
                }
            }
        }
        catch
        {
            // best effort
        }

        // disable_autorepair is checked before the preflight details are read, so it takes
        // precedence even when fixes exist.
        if (disableAutorepair)
        {
            repairWarnings.Add("AutoRepair: Skipped due to enterprise_policy.disable_autorepair=true.");
            return false;
        }

        var errorDetails = TryGetErrorDetailsAsJson(preflight);
        if (errorDetails == null || errorDetails.Value.ValueKind != JsonValueKind.Object)
            return false;

        // Because of short-circuiting, fixes is read only when fix_suggestions is absent. A
        // fix_suggestions that is present but not an array ends the repair without looking at
        // fixes.
        if ((!errorDetails.Value.TryGetProperty("fix_suggestions", out var fixSuggestionsEl)
                && !errorDetails.Value.TryGetProperty("fixes", out fixSuggestionsEl))
            || fixSuggestionsEl.ValueKind != JsonValueKind.Array)
            return false;

        var requiredTriggers = ExtractRequiredTriggers(fixSuggestionsEl);
        if (requiredTriggers.Count == 0)
            return false;

        if (singleEntryIndicator)
        {
            if (string.IsNullOrWhiteSpace(pulseIndicatorKey))
            {
                repairWarnings.Add("AutoRepair: single_entry_indicator=true but no pulse_01 indicator found; skipping repairs.");
                return false;
            }

            // Triggers whose indicator_key differs from the pulse key, or that have none, are
            // dropped. For example, with pulse key "entry", a trigger for "exit" is discarded.
            var filtered = new List<JsonNode>();
            foreach (var node in requiredTriggers)
            {
                if (node is not JsonObject o) continue;
                var key = o["indicator_key"]?.GetValue<string>();
                if (string.Equals(key?.Trim(), pulseIndicatorKey, StringComparison.OrdinalIgnoreCase))
                    filtered.Add(node);
            }

            requiredTriggers = filtered;
            if (requiredTriggers.Count == 0)
            {
                repairWarnings.Add("AutoRepair: single_entry_indicator=true; no allowed required_triggers after filtering.");
                return false;
            }
        }

        // The spec is parsed again into a mutable tree. Triggers are added to it, and it is
        // serialized only if something changed.
        var parsedRoot = JsonNode.Parse(repairedSpecJson);
        if (parsedRoot is not JsonObject root)
            return false;

        var triggersArray = root["triggers"] as JsonArray;
        if (triggersArray == null)
        {
            triggersArray = new JsonArray();
            root["triggers"] = triggersArray;
            repairWarnings.Add("AutoRepair: Added missing top-level 'triggers' array.");
        }

        // Both sets are case-insensitive, so key "Entry" collides with "entry", and signatures are
        // compared on lowercased text.
        var existingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var existingSignatures = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var tn in triggersArray)
        {
            if (tn is not JsonObject t) continue;
            var key = t["key"]?.GetValue<string>();
            if (!string.IsNullOrWhiteSpace(key))
                existingKeys.Add(key);

            var sig = BuildTriggerSignature(t);
            if (sig.Length > 0)
                existingSignatures.Add(sig);
        }

        bool changed = false;
        foreach (var node in requiredTriggers)
        {
            if (node is not JsonObject trigger)
                continue;

            // Assigning the key before the signature check does not affect the signature, which
            // ignores the key.
            EnsureTriggerKey(trigger, existingKeys);

            // Semantic dedupe: same indicator + same trigger configuration (schedule/condition/etc.)
            // must NOT be added twice even if the fix_suggestion strings use different key aliases.
            var sig = BuildTriggerSignature(trigger);
            if (sig.Length > 0 && existingSignatures.Contains(sig))
                continue;

            // ExtractRequiredTriggers parsed each trigger into its own parentless node, which is
            // what lets it be attached here.
            triggersArray.Add(trigger);
            // The key and signature are recorded immediately, so later duplicates within the same
            // suggestion list also collide, not only triggers already in the spec.
            existingKeys.Add(trigger["key"]!.GetValue<string>());
            if (sig.Length > 0)
                existingSignatures.Add(sig);
            changed = true;
        }

        if (!changed)
            return false;

        repairedSpecJson = root.ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = false
        });

        repairWarnings.Add($"AutoRepair: Added {requiredTriggers.Count} trigger(s) from fix_suggestions (deduped by signature).");
        return true;
    }

    private static JsonElement? TryGetErrorDetailsAsJson(SYSAFEN_StrategySpecPreflightValidator.SYSAFEN_PreflightResult preflight)
    {
        if (preflight.ErrorDetails == null)
            return null;

        try
        {
            // Convert object to JSON then parse into JsonElement
            var json = JsonSerializer.Serialize(preflight.ErrorDetails);
            return JsonSerializer.Deserialize<JsonElement>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Collects required_triggers (or actions) from all suggestions in order; non-object entries at
    /// either level are skipped.
    /// </summary>
    private static List<JsonNode> ExtractRequiredTriggers(JsonElement fixSuggestionsEl)
    {
        var result = new List<JsonNode>();

        foreach (var suggestion in fixSuggestionsEl.EnumerateArray())
        {
            if (suggestion.ValueKind != JsonValueKind.Object)
                continue;

            // As with fix_suggestions and fixes, actions is read only when required_triggers is
            // absent.
            if (!(suggestion.TryGetProperty("required_triggers", out var reqTriggersEl)
                    || suggestion.TryGetProperty("actions", out reqTriggersEl))
                || reqTriggersEl.ValueKind != JsonValueKind.Array)
                continue;

            foreach (var trigger in reqTriggersEl.EnumerateArray())
            {
                // Actions without a trigger type (delete_indicator, rewrite_triggers, ...) are not triggers.
                if (trigger.ValueKind != JsonValueKind.Object || !trigger.TryGetProperty("type", out _))
                    continue;

                // Parsing the raw text produces a standalone JsonNode that is detached from the
                // JsonElement's source document.
                var node = JsonNode.Parse(trigger.GetRawText());
                if (node != null)
                    result.Add(node);
            }
        }

        return result;
    }

    private static void EnsureTriggerKey(JsonObject trigger, HashSet<string> existingKeys)
    {
        // An existing key is kept only when it is non-blank and not yet taken. Otherwise a
        // generated key replaces it.
        var key = trigger["key"]?.GetValue<string>();
        if (!string.IsNullOrWhiteSpace(key) && !existingKeys.Contains(key))
            return;

        var indicatorKey = trigger["indicator_key"]?.GetValue<string>() ?? "ind";
        var triggerType = trigger["type"]?.GetValue<string>() ?? "trigger";
        var baseKey = $"auto_{SanitizeKey(indicatorKey)}_{SanitizeKey(triggerType)}";

        // Example: indicator_key "rsi 14" and type "schedule" give the base "auto_rsi14_schedule".
        // If that is taken, suffixes start at 2, giving "auto_rsi14_schedule_2", then "_3".
        var candidate = baseKey;
        int suffix = 1;
        while (existingKeys.Contains(candidate))
        {
            suffix++;
            candidate = $"{baseKey}_{suffix}";
        }

        trigger["key"] = candidate;
    }

    private static string BuildTriggerSignature(JsonObject trigger)
    {
        var type = (trigger["type"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
        var indKey = (trigger["indicator_key"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
        // An empty signature means the trigger is never treated as a duplicate of anything.
        if (type.Length == 0 || indKey.Length == 0)
            return "";

        if (type == "schedule")
        {
            // For example, type "Schedule", indicator_key " Pulse" and schedule "Daily" yield
            // "schedule|pulse|daily".
            var sched = (trigger["schedule"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
            return $"schedule|{indKey}|{sched}";
        }

        if (type == "condition")
        {
            var condition = (trigger["condition"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();
            var depKey = (trigger["dependent_indicator_key"]?.GetValue<string>() ?? "").Trim().ToLowerInvariant();

            // Values are compared by their JSON text, so 5 and "5" give different signatures, and
            // a missing value becomes an empty segment.
            var compareRaw = trigger["compare_to_value"]?.ToJsonString() ?? "";
            var targetRaw = trigger["target_value"]?.ToJsonString() ?? "";
            var compare = compareRaw.Trim().ToLowerInvariant();
            var target = targetRaw.Trim().ToLowerInvariant();

            // Conditions commonly use dependent_indicator_key instead of referencing indicator_key.
            return $"condition|{indKey}|dep={depKey}|{condition}|{compare}|{target}";
        }

        // Fallback: unknown/custom trigger types are deduped by indicator_key + type.
        return $"{type}|{indKey}";
    }

    private static string SanitizeKey(string value)
    {
        // char.IsLetterOrDigit accepts any Unicode letter or digit. If nothing is left, "x" is
        // used so the generated key never has an empty segment.
        var chars = value.Where(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-').ToArray();
        var s = new string(chars);
        return string.IsNullOrWhiteSpace(s) ? "x" : s;
    }
}
