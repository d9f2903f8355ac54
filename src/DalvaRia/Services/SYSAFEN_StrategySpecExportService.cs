/*
 * Builds a version-1 merge spec from one stored strategy. It reads the strategy row, its leg
 * groups and legs, and its indicators with their triggers, and turns each row into a JsonObject
 * with snake_case spec fields. Every entity gets its key through KeyAsync, which writes fallback
 * keys into the key table, so an export also changes stored data. Legs and indicators are keyed in
 * a first pass so that later passes can turn stored ids into keys. References that point outside
 * the strategy are left out and reported as warnings in the SYSAFEN_ToolResult, along with the
 * list of newly created keys.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using DalvaRia.Tools;

namespace DalvaRia.Services;

/// <summary>
/// export_strategy_spec: rebuilds a v1 spec (apply_mode merge) from the stored rows, with the keys
/// from the key map. Entities without a key get the fallback key &lt;type&gt;_&lt;id&gt;, which is
/// stored, so the export applied again updates the same entities instead of creating new ones.
/// </summary>
public sealed class SYSAFEN_StrategySpecExportService
{
    private readonly SYSAFEN_DatabaseService _db;

    public SYSAFEN_StrategySpecExportService(SYSAFEN_DatabaseService db)
    {
        _db = db;
    }

    public async Task<string> ExportAsync(long strategyId)
    {
        // The key table is checked before anything is read; a missing migration or an unreachable
        // server returns an error result instead of throwing.
        try
        {
            await _db.RequireMcpEntityKeyTableAsync();
        }
        catch (SYSAFEN_SchemaNotMigratedException ex)
        {
            return SYSAFEN_ToolResult.Error("SCHEMA_NOT_MIGRATED", ex.Message, new { schema = ex.SchemaName });
        }
        catch (SYSAFEN_DbConnectionFailedException ex)
        {
            return SYSAFEN_ToolResult.Error("DB_CONNECTION_FAILED", ex.Message);
        }

        // No transaction is passed, so this read runs on a connection of its own.
        var strategy = await _db.GetStrategyByIdAsync(strategyId);
        if (strategy == null)
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Strategie {strategyId} nicht gefunden.", new { strategy_id = strategyId });

        var generatedKeys = new List<string>();
        var warnings = new List<string>();

        // Used by every pass. A non-blank stored key wins; otherwise "<type>_<id>" is stored and
        // recorded in generatedKeys, so leg 42 of strategy 7 without a key becomes "leg_42" under
        // scope 7. The strategy itself uses scope 0.
        async Task<string> KeyAsync(string type, long scope, long id)
        {
            var key = await _db.GetMcpEntityKeyByIdAsync(type, scope, id);
            if (!string.IsNullOrWhiteSpace(key))
                return key;
            key = $"{type}_{id}";
            await _db.UpsertMcpEntityKeyAsync(type, scope, key, id);
            generatedKeys.Add(key);
            return key;
        }

        // A blank config_json, or one that is not a JSON object, gives null; the config?[...]
        // lookups then add nothing.
        var config = ParseObject(strategy.ConfigJson);
        var strategyNode = new JsonObject { ["key"] = await KeyAsync("strategy", 0, strategyId), ["name"] = strategy.Name, ["symbol"] = strategy.OptionSymbol };
        // The backtest dates are camelCase in the config and snake_case in the spec, while the
        // four options below keep the same name in both.
        Put(strategyNode, "backtest_start_date", config?["backtestStartDate"]);
        Put(strategyNode, "backtest_end_date", config?["backtestEndDate"]);
        foreach (var name in new[] { "trade_fee", "use_margin", "margin_value", "record_timeseries" })
            Put(strategyNode, name, config?[name]);

        // Legs are read first for all groups, so depend_leg_id can be mapped to a key in any group.
        var legGroups = new JsonArray();
        // Collects every leg with its group's key, so the leg nodes can be built once legKeys
        // covers all groups.
        var legs = new List<(LegInfo Leg, string GroupKey)>();
        var legKeys = new Dictionary<long, string>();
        foreach (var legGroup in await _db.ListLegGroupsAsync(strategyId))
        {
            var groupKey = await KeyAsync("leg_group", strategyId, legGroup.Id);
            var node = new JsonObject { ["key"] = groupKey, ["name"] = legGroup.Name, ["quantity"] = legGroup.Quantity };
            // Put skips nulls, so NULL columns do not appear in the node at all.
            Put(node, "min_dte_days", legGroup.MinDteDays);
            Put(node, "max_dte_days", legGroup.MaxDteDays);
            Put(node, "stop_loss_pct", legGroup.StopLossPct);
            Put(node, "take_profit_pct", legGroup.TakeProfitPct);
            Put(node, "stop_loss_use_high", legGroup.StopLossUseHigh);
            Put(node, "early_exit_ms", legGroup.EarlyExitMs);
            Put(node, "slippage", legGroup.Slippage);
            // Stored DSL text is embedded as a JSON object; text that does not parse as an object
            // is left out.
            Put(node, "dsl_exit_json", ParseObject(legGroup.DslExitJson));
            legGroups.Add(node);

            foreach (var leg in await _db.ListLegsAsync(legGroup.Id))
            {
                // Keys every leg up front; legKeys is the lookup for depend_leg_id in the second
                // loop.
                legKeys[leg.Id] = await KeyAsync("leg", strategyId, leg.Id);
                legs.Add((leg, groupKey));
            }
        }

        var legNodes = new JsonArray();
        foreach (var (leg, groupKey) in legs)
        {
            var node = new JsonObject
            {
                ["key"] = legKeys[leg.Id],
                ["group_key"] = groupKey,
                ["execution_type"] = leg.ExecutionType,
                ["option_type"] = leg.OptionType,
                ["criterion_name"] = leg.CriterionName,
                ["criterion_value1"] = leg.CriterionValue1,
                ["criterion_value2"] = leg.CriterionValue2,
                ["highest_in_range"] = leg.HighestInRange
            };
            // A dependency on a leg outside this strategy's groups is dropped; the leg is still
            // exported without depend_leg_key, and a warning names the foreign id.
            if (leg.DependLegId is long dep)
            {
                if (legKeys.TryGetValue(dep, out var depKey))
                    node["depend_leg_key"] = depKey;
                else
                    warnings.Add($"Leg '{legKeys[leg.Id]}': depend_leg_id {dep} gehört nicht zu dieser Strategie und wurde nicht exportiert.");
            }
            Put(node, "stop_loss_pct", leg.StopLossPct);
            Put(node, "take_profit_pct", leg.TakeProfitPct);
            Put(node, "stop_loss_use_high", leg.StopLossUseHigh);
            Put(node, "slippage", leg.Slippage);
            Put(node, "dsl_exit_json", ParseObject(leg.DslExitJson));
            legNodes.Add(node);
        }

        // All indicators are keyed before any trigger is mapped, so a condition trigger can point
        // to an indicator that comes later in the list.
        var indicators = await _db.ListIndicatorsAsync(strategyId);
        var indicatorKeys = new Dictionary<long, string>();
        foreach (var ind in indicators)
            indicatorKeys[ind.Id] = await KeyAsync("indicator", strategyId, ind.Id);

        var indicatorNodes = new JsonArray();
        var triggerNodes = new JsonArray();
        foreach (var ind in indicators)
        {
            // Only the type "SYSAFEN_DslIndicator", compared case-insensitively, becomes kind
            // "dsl"; every other type is exported as "data".
            var isDsl = string.Equals(ind.Type, "SYSAFEN_DslIndicator", StringComparison.OrdinalIgnoreCase);
            var node = new JsonObject { ["key"] = indicatorKeys[ind.Id], ["kind"] = isDsl ? "dsl" : "data", ["name"] = ind.Name };
            Put(node, "accuracy_ms", ind.AccuracyMs);
            // For a DSL indicator the whole config becomes dsl_json; for a data indicator only the
            // three listed fields are copied.
            var indConfig = ParseObject(ind.ConfigJson);
            if (isDsl)
                Put(node, "dsl_json", indConfig);
            else
                foreach (var name in new[] { "data_source", "ema_field", "sma_field" })
                    Put(node, name, indConfig?[name]);
            indicatorNodes.Add(node);

            foreach (var storedTrigger in await _db.ListTriggersAsync(ind.Id))
            {
                var triggerKey = await KeyAsync("trigger", strategyId, storedTrigger.Id);
                // A null result means the trigger cannot be mapped and is skipped with a warning;
                // a node returned together with a problem is exported, and the problem becomes a
                // plain warning.
                var trigger = ExportTrigger(ParseObject(storedTrigger.TriggerJson), indicatorKeys, out var problem);
                if (trigger == null)
                {
                    warnings.Add($"Trigger '{triggerKey}' ({storedTrigger.TriggerName}): {problem}; nicht exportiert.");
                    continue;
                }
                if (problem != null)
                    warnings.Add($"Trigger '{triggerKey}': {problem}");

                // key, indicator_key and name are set first, and the mapped fields follow them.
                var triggerNode = new JsonObject { ["key"] = triggerKey, ["indicator_key"] = indicatorKeys[ind.Id], ["name"] = storedTrigger.TriggerName };
                // Each property is detached from trigger before it is added, because a JsonNode
                // can have only one parent; ToList snapshots the pairs so the removal does not
                // disturb the loop.
                foreach (var (k, v) in trigger.ToList())
                {
                    trigger.Remove(k);
                    triggerNode[k] = v;
                }
                triggerNodes.Add(triggerNode);
            }
        }

        // version is the string "1", not a number.
        var spec = new JsonObject
        {
            ["version"] = "1",
            ["apply_mode"] = "merge",
            ["strategy"] = strategyNode,
            ["leg_groups"] = legGroups,
            ["legs"] = legNodes,
            ["indicators"] = indicatorNodes,
            ["triggers"] = triggerNodes
        };

        // The spec and generated_keys go into details, and apply_strategy_spec is offered as the
        // next action.
        return SYSAFEN_ToolResult.Ok("strategy_spec_export", strategyId, strategy.Name,
            warnings: warnings,
            nextActions: new[] { "apply_strategy_spec" },
            details: new { spec, generated_keys = generatedKeys });
    }

    /// <summary>
    /// Maps a stored trigger config (wrapper with mainTriggerType/mainTriggerJson, or flat with
    /// type/json) to the spec fields, "type" included; null when its type is unknown.
    /// </summary>
    private static JsonObject? ExportTrigger(JsonObject? stored, Dictionary<long, string> indicatorKeys, out string? problem)
    {
        problem = null;
        // The wrapper names are tried first and the flat type/json names as a fallback; the json
        // part is itself JSON text and is parsed a second time.
        var mainType = (string?)(stored?["mainTriggerType"] ?? stored?["type"]);
        var main = ParseObject((string?)(stored?["mainTriggerJson"] ?? stored?["json"]));
        // ExportMain can set problem through ref even when it returns a node.
        var node = ExportMain(mainType, main, indicatorKeys, ref problem);
        if (node == null)
        {
            // A more specific problem from ExportMain is kept; otherwise the message names the
            // type, which is empty when none was stored.
            problem ??= $"unbekannter Trigger-Typ '{mainType}'";
            return null;
        }

        // stored cannot be null here: a null stored gives a null main, and ExportMain then returns
        // null before this point.
        Put(node, "fire_type", stored!["fireType"]);
        // Flags are written only when true, and the time span only when positive, so default
        // values stay out of the spec.
        if ((bool?)stored["useClosest"] == true)
            node["use_closest"] = true;
        if ((int?)stored["allowedTimeSpanMs"] is > 0)
            Put(node, "allowed_time_span_ms", stored["allowedTimeSpanMs"]);
        // The three floating limits are exported only when useFloating is true; the stored names
        // have no floating_ prefix, and the spec names add it.
        if ((bool?)stored["useFloating"] == true)
        {
            node["use_floating"] = true;
            Put(node, "floating_attempt_interval_ms", stored["attemptIntervalMs"]);
            Put(node, "floating_max_attempts", stored["maxAttempts"]);
            Put(node, "floating_max_duration_ms", stored["maxDurationMs"]);
        }
        return node;
    }

    /// <summary>
    /// Maps one trigger type to a node with "type" set, and returns null for an unknown type or a
    /// missing config. Alternate field spellings are tried with ??, so either stored variant is
    /// accepted.
    /// </summary>
    private static JsonObject? ExportMain(string? mainType, JsonObject? main, Dictionary<long, string> indicatorKeys, ref string? problem)
    {
        if (main == null)
            return null;

        switch (mainType)
        {
            case "SYSAFEN_WeekDayTrigger":
            {
                var node = new JsonObject { ["type"] = "weekday" };
                Put(node, "from_date", main["from"] ?? main["fromDate"]);
                Put(node, "to_date", main["to"] ?? main["toDate"]);
                Put(node, "weekday_bitmask", main["weekDayBitmask"] ?? main["weekdayBitmask"]);
                Put(node, "times_of_day", main["usTimesOfDayInBacktestZone"] ?? main["timesOfDay"]);
                return node;
            }
            case "SYSAFEN_DateRangeTrigger":
            {
                // include_weekends is set to true whatever the stored config holds.
                var node = new JsonObject { ["type"] = "date_range", ["include_weekends"] = true };
                Put(node, "from_date", main["from"] ?? main["fromDate"]);
                Put(node, "to_date", main["to"] ?? main["toDate"]);
                Put(node, "times_of_day", main["times_of_day"] ?? main["timesOfDay"]);
                return node;
            }
            case "SYSAFEN_Trigger":
            {
                var node = new JsonObject { ["type"] = "simple" };
                Put(node, "timestamps", main["timestamps"]);
                return node;
            }
            case "SYSAFEN_DateTimeRangeTrigger":
            {
                // The minute grid over a session range: a weekday trigger with a "HH:mm-HH:mm" time
                // range builds the same trigger again.
                if (!DateTime.TryParse((string?)(main["validFrom"] ?? main["fromDate"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)
                    || !DateTime.TryParse((string?)(main["validTo"] ?? main["toDate"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var to))
                    return null;
                var node = new JsonObject
                {
                    ["type"] = "weekday",
                    ["from_date"] = from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["to_date"] = to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    ["times_of_day"] = new JsonArray($"{from:HH:mm}-{to:HH:mm}")
                };
                Put(node, "weekday_bitmask", main["weekDayBitmask"] ?? main["weekdayBitmask"]);
                // Intervals under one minute are not exported; others are truncated to whole
                // minutes, so 90000 ms becomes 1.
                if ((int?)(main["intervalTimeInMs"] ?? main["intervalMs"]) is int ms && ms >= 60_000)
                    node["interval_minutes"] = ms / 60_000;
                return node;
            }
            case "SYSAFEN_DependentTrigger":
            {
                var node = new JsonObject { ["type"] = "condition" };
                // If the id is missing or not among this strategy's indicators,
                // dependent_indicator_key is left out and problem is set, so the trigger is still
                // exported, with a warning.
                if ((long?)main["dependentIndicatorId"] is long dep && indicatorKeys.TryGetValue(dep, out var depKey))
                    node["dependent_indicator_key"] = depKey;
                else
                    problem = "dependentIndicatorId gehört zu keinem Indikator dieser Strategie";
                Put(node, "condition", main["condition"]);
                if ((int?)main["intervalMs"] is > 0)
                    Put(node, "interval_ms", main["intervalMs"]);
                // Only compareTo "value" exports a fixed target_value; any other compareTo leaves
                // both fields out.
                if ((string?)main["compareTo"] == "value")
                {
                    node["compare_to_value"] = true;
                    Put(node, "target_value", main["value"]);
                }
                return node;
            }
            case "SYSAFEN_IntervalTrigger":
            {
                // The inner trigger is mapped recursively with the same rules and the same problem
                // variable; a null inner result drops the whole interval trigger.
                var innerType = (string?)(main["innerTriggerType"] ?? main["inner_type"]);
                var inner = ExportMain(innerType, ParseObject((string?)(main["innerTriggerJson"] ?? main["inner_json"])), indicatorKeys, ref problem);
                if (inner == null)
                    return null;
                // The inner type is lifted into inner_type and then removed from inner; DeepClone
                // is needed because that value still belongs to inner.
                var node = new JsonObject { ["type"] = "interval", ["inner_type"] = inner["type"]!.DeepClone() };
                inner.Remove("type");
                Put(node, "interval_ms", main["intervalMs"] ?? main["interval_ms"]);
                Put(node, "max_hits_per_day", main["maxHitsPerDay"] ?? main["max_hits_per_day"]);
                node["inner"] = inner;
                // Set only when no problem exists yet, so an inner trigger's problem takes
                // precedence.
                problem ??= "interval-Trigger werden von der Preflight-Prüfung abgelehnt (UI-inkompatibel); beim erneuten Apply ersetzen.";
                return node;
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// Blank text, invalid JSON and JSON that is not an object all yield null.
    /// </summary>
    private static JsonObject? ParseObject(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            return JsonNode.Parse(json) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A JsonNode is deep-cloned so the source keeps its parent, other values are serialized, and
    /// null is skipped, so a missing field never appears as an explicit null.
    /// </summary>
    private static void Put(JsonObject node, string name, object? value)
    {
        if (value is JsonNode n)
            node[name] = n.DeepClone();
        else if (value != null)
            node[name] = JsonSerializer.SerializeToNode(value);
    }
}
