using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalvaRia.Specs
{
    /// <summary>
    /// Tool-agnostic repair layer for Enterprise tool-calling envelopes.
    ///
    /// Purpose:
    /// - Some MCP clients (or humans) can accidentally send spec fields OUTSIDE
    ///   arguments.spec_json (directly under arguments).
    /// - Enterprise contract requires ALL spec fields to live INSIDE spec_json.
    /// - This merger fixes malformed requests by copying known spec keys from
    ///   the sibling arguments object INTO spec_json.
    ///
    /// It is intentionally conservative:
    /// - If spec_json is missing/empty/invalid, the original value is returned unchanged.
    /// - Only known enterprise delta keys are merged.
    /// - The caller can surface warnings to MT5 / MCP so the client can self-correct.
    /// </summary>
    public static class SYSAFEN_StrategySpecEnvelopeMerger
    {
        /// <summary>
        /// Returns spec_json with missing delta keys copied from args; args must not be null once
        /// spec_json parses to an object.
        /// </summary>
        public static string MergeMissingSpecFieldsFromSiblingArguments(
            string specJson,
            IReadOnlyDictionary<string, JsonElement> args,
            out List<string> warnings)
        {
            // Warnings is always a new list, never null, even on the early returns.
            warnings = new List<string>();

            // If spec_json is missing or empty, leave it as-is; downstream contract check will decide.
            if (string.IsNullOrWhiteSpace(specJson))
            {
                return specJson;
            }

            JsonNode root;
            try
            {
                root = JsonNode.Parse(specJson);
            }
            catch
            {
                // Do not try to be clever if spec_json is invalid JSON.
                return specJson;
            }

            // A JSON array, a scalar or a literal null parses without error but has no keys to
            // merge into, so it is returned unchanged.
            if (root is not JsonObject specObj)
            {
                return specJson;
            }

            // Which keys are valid delta keys and may legally live inside spec_json.
            // Note: we do NOT want to merge core identity keys like bot_name/magic here
            // because those must already exist in spec_json at the root.
            var deltaKeys = new[]
            {
                "apply_mode",
                "leg_groups",
                "legs",
                "indicators",
                "triggers",
                "delete_indicators",
                "delete_triggers",
                "delete_leg_groups",
                "delete_legs"
            };

            var mergedKeys = new List<string>();

            foreach (var key in deltaKeys)
            {
                // Keys already inside spec_json always win; a sibling value never overwrites them,
                // so a key present in both places is left as the spec has it.
                if (specObj.ContainsKey(key))
                {
                    continue;
                }

                if (!args.TryGetValue(key, out var el))
                {
                    continue;
                }

                // An explicit JSON null or a default JsonElement beside the spec is treated as
                // absent, so it never adds a null key to spec_json.
                if (el.ValueKind == JsonValueKind.Undefined || el.ValueKind == JsonValueKind.Null)
                {
                    continue;
                }

                try
                {
                    // Reparse to get a detached JsonNode we can safely insert.
                    var node = JsonNode.Parse(el.GetRawText());
                    // Assigning a node that already has a parent throws, so the value is reparsed
                    // from raw text to give a parentless node; any failure for this key is
                    // swallowed and the key is skipped.
                    specObj[key] = node;
                    mergedKeys.Add(key);
                }
                catch
                {
                    // If something weird happens, do not fail; the contract
                    // validator will still enforce the hard rules.
                }
            }

            // With nothing merged the original string is returned untouched, keeping its
            // formatting, and warnings stays empty.
            if (mergedKeys.Count == 0)
            {
                return specJson;
            }

            // Surface a clear, tool-agnostic warning so MCP/MT5/AI can flag it
            // in the UI and prompt the user to fix the tool call.
            warnings.Add(
                "Enterprise Envelope Repair: Detected spec fields outside spec_json and merged them into spec_json. " +
                "Fix your client/AI: send ONLY arguments.spec_json with all fields nested inside it. " +
                $"Merged keys=[{string.Join(",", mergedKeys)}].");

            // Output is compact JSON, so formatting of the incoming text is not kept once anything
            // is merged.
            return specObj.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
        }
    }
}
