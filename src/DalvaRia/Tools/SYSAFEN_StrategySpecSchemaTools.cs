/*
 * Describes the contract of version 1 of the strategy spec as fixed data: required and optional
 * field names, allowed enum values, rules and examples. It builds the data as nested anonymous
 * objects and serializes them to indented JSON inside a success envelope. Nothing depends on input
 * or instance state, so every call returns the same text. The serializer uses no naming policy, so
 * the snake_case member names appear in the JSON exactly as written.
 */
using System.ComponentModel;
using System.Text.Json;
using DalvaRia.Specs;
using ModelContextProtocol.Server;

namespace DalvaRia.Tools;

[McpServerToolType]
public sealed class SYSAFEN_StrategySpecSchemaTools
{
    [McpServerTool(Name = "get_strategy_spec_schema")]
    [Description("Gibt das serverseitige Schema/Contract für apply_strategy_spec (Spec v1) zurück: Kernfelder, erlaubte Enums, Trigger-Contracts, Weekday-Bitmask Mapping, DSL Wrapper Format.")]
    public Task<string> GetStrategySpecSchema()
    {
        // apply_mode lists the only values the schema allows for the optional top-level field of
        // the same name.
        var topLevel = new
        {
            required = new[] { "version", "strategy", "leg_groups", "legs", "indicators", "triggers" },
            optional = new[] { "apply_mode", "delete_indicators", "delete_triggers", "delete_leg_groups", "delete_legs", "enterprise_policy" },
            apply_mode = new[] { "merge", "desired_state" },
        };

        // date_fields names which of the optional fields hold the start and end of the backtest.
        var strategy = new
        {
            required = new[] { "key", "name", "symbol" },
            optional = new[] { "backtest_start_date", "backtest_end_date", "trade_fee", "use_margin", "margin_value", "record_timeseries", "require_exit" },
            date_fields = new { start = "backtest_start_date", end = "backtest_end_date" },
        };

        // The notes explain how clients should translate natural phrasing into fields. A range
        // such as 5-8 DTE sets the two bounds separately. Stop-loss and take-profit values are
        // ratios, so 1.5 means 150 percent, not 150.
        var legGroups = new
        {
            required = new[] { "key", "name" },
            optional = new[] { "quantity", "min_dte_days", "max_dte_days", "stop_loss_pct", "take_profit_pct", "stop_loss_use_high", "slippage", "early_exit_time", "early_exit_ms", "dsl_exit_json" },
            notes = new[] { "DTE: '5-8DTE' => min_dte_days=5, max_dte_days=8. 'exakt 5 DTE' => min=max=5.", "StopLoss/TakeProfit: Faktor (1.5=150%), NICHT Prozentpunkte (150)." },
        };

        // group_key links each leg to a leg group key. depend_leg_key is an optional reference
        // that names another leg.
        var legs = new
        {
            required = new[] { "key", "group_key", "execution_type", "option_type", "criterion_name", "criterion_value1" },
            execution_type = new[] { "Buy", "Sell" },
            option_type = new[] { "P", "C" },
            optional = new[] { "name", "criterion_value2", "highest_in_range", "depend_leg_key", "stop_loss_pct", "take_profit_pct", "stop_loss_use_high", "slippage", "dsl_exit_json" },
        };

        // The same object is reused as the dsl entry of indicators, so the wrapper format is
        // described once.
        var dsl_wrapper = new
        {
            required = new[] { "dsl_json" },
            format = "{ dslSpec: { engineVersion:'1', outputType:'Decimal|Bool|Int', expression:{kind:'...'}, persistValuesToDatabase:true, session:{open:'09:30',close:'16:00'} } }",
            outputType = new[] { "Decimal", "Bool", "Int" },
            not_supported = new[] { "outputType='Float'", "Graph-Format (nodes/edges/root)", "debugValueSeries (nutze debugOutputs)" }
        };

        // The data sub-object applies to kind data and dsl to kind dsl; name is listed as required
        // even though the rules note that the server can derive it from the key.
        var indicators = new
        {
            required = new[] { "key", "kind", "name" },
            kinds = new[] { "data", "dsl" },
            rules = new[] { "ENTERPRISE CONTRACT: Für neu anzulegende Indikatoren ist 'name' Pflicht. Der Server kann fehlende Namen deterministisch aus dem key ableiten, aber Clients sollten name immer senden." },
            data = new
            {
                required = new[] { "data_source" },
                optional = new[] { "ema_field", "sma_field", "accuracy_ms" }
            },
            dsl = dsl_wrapper,
        };

        // Each weekday is one bit, with Sunday as bit 1, and a selection is the sum of its bits:
        // Monday to Friday is 2+4+8+16+32 = 62, and all seven days are 127.
        var weekday_bitmask_mapping = new
        {
            Mo = 2,
            Di = 4,
            Mi = 8,
            Do = 16,
            Fr = 32,
            Sa = 64,
            So = 1,
            examples = new[] { "Mo-Mi = 14", "Mo-Fr = 62", "Alle = 127" }
        };

        // The rules state what the schema forbids: schedule fields on condition triggers, and more
        // than one schedule trigger per indicator_key.
        var triggers = new
        {
            required = new[] { "key", "type", "indicator_key" },
            types = new[] { "weekday", "date_range", "simple", "condition", "schedule", "interval" },
            weekday_bitmask = weekday_bitmask_mapping,
            rules = new[]{
                "Condition Trigger darf KEINE Schedule-Felder enthalten (from_date/to_date/times_of_day/weekday_bitmask/schedule/...).",
                "Pro indicator_key ist genau EIN Schedule-Trigger erlaubt (sonst SPEC_MULTIPLE_SCHEDULE_TRIGGERS).",
                "use_floating ist nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times')."
            },
            floating = new
            {
                fields = new[] { "use_floating", "floating_max_duration_minutes", "floating_max_duration_ms", "floating_max_attempts", "floating_attempt_interval_ms" },
                defaults = new { floating_attempt_interval_ms = 60000 }
            }
        };

        // Members without explicit names take the name of their variable, so these properties
        // serialize as strategy, legs, indicators and triggers.
        var payload = new
        {
            spec_version_supported = "1",
            top_level = topLevel,
            strategy,
            leg_groups = legGroups,
            legs,
            indicators,
            triggers
        };

        // The success/data envelope is built here directly rather than through
        // SYSAFEN_ToolResult. The schema is produced synchronously and wrapped in a completed
        // task.
        var json = JsonSerializer.Serialize(new { success = true, data = payload }, new JsonSerializerOptions { WriteIndented = true });
        return Task.FromResult(json);
    }
}
