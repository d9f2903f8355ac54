/*
 * Runs each canonicalizer of SYSAFEN_StrategySpecCanonicalizer through reflection, naming it by
 * its suffix after "TryCanonicalize". Spec wraps a short body written with ' into a version-1
 * root, adding a default strategy where the body has none. Call invokes the static method and
 * reads its out values back from the argument array, and At extracts single values or array counts
 * from the result so they can be compared. Rewrites requires a changed spec that still parses and
 * a warning carrying the method prefix. The other two theories require false and the identical
 * input string, and LeavesSpecWithoutItsPatternAlone also requires that no warnings are produced.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DalvaRia.Specs;

namespace DalvaRia.Tests;

/// <summary>
/// Unit tests of the 23 canonicalizers: each rewrites its pattern (result, warning, still parses)
/// and leaves a spec without the pattern unchanged. Specs are written with ' for ".
/// </summary>
public class CanonicalizerTests
{
    /// <summary>
    /// Complete indicator 'p' with expect series pulse_01 and a constant expression; several rows
    /// use it as the indicator that triggers point at.
    /// </summary>
    private const string Pulse = "{'key':'p','kind':'dsl','expect':{'series':'pulse_01'},'dsl_json':{'dslSpec':{'outputType':'Int','expression':{'kind':'const','value':1}}}}";
    /// <summary>
    /// Deliberately left without its closing brace, so callers can add fields such as
    /// weekday_bitmask before closing the expression.
    /// </summary>
    private const string Ibs = "{'kind':'intraday_bucket_stat','data_source':'SPX_MINUTE','metric':'close_minus_open'";
    /// <summary>
    /// The four closing braces close the Ibs expression, dslSpec, dsl_json and the indicator 'ibs',
    /// in that order.
    /// </summary>
    private const string IbsInd = "{'key':'ibs','kind':'dsl','dsl_json':{'dslSpec':{'outputType':'Decimal','expression':" + Ibs + "}}}}";
    private const string Minute = "{'key':'m','kind':'data','data_source':'SPX_MINUTE'}";
    /// <summary>
    /// Ends at indicator_key: so the caller appends the key and the closing brace, e.g. SchedOn +
    /// "'m'}" gives a weekday trigger 's' at 10:00 on 'm'.
    /// </summary>
    private const string SchedOn = "{'key':'s','type':'weekday','times_of_day':['10:00'],'indicator_key':";
    /// <summary>
    /// Ends at 'key': so each use supplies its own trigger key, e.g. CondP + "'c1'}"; the rest is a
    /// condition trigger on 'p' comparing with Equals.
    /// </summary>
    private const string CondP = "{'type':'condition','indicator_key':'p','dependent_indicator_key':'p','condition':'Equals','compare_to_value':true,'target_value':1,'key':";
    /// <summary>
    /// Boolean DSL indicator 'g' whose expression compares the constant 1 with the value of
    /// indicator 'p'.
    /// </summary>
    private const string Gate = "{'key':'g','kind':'dsl','dsl_json':{'dslSpec':{'outputType':'Bool','expression':{'kind':'binary','op':'eq','left':{'kind':'const','value':1},'right':{'kind':'source','data_source':'INDICATOR','field':'p'}}}}}";
    /// <summary>
    /// Begins with 'triggers': so it is appended after an indicators array and a comma; both
    /// triggers, a schedule and a condition, refer to 'g'.
    /// </summary>
    private const string GateTriggers = "'triggers':[" + SchedOn + "'g'},{'key':'c','type':'condition','indicator_key':'g','dependent_indicator_key':'g'}]";
    /// <summary>
    /// Exit indicator whose expression is a cross_down of the SPX_MINUTE source against the
    /// constant 4000.
    /// </summary>
    private const string ExitInd = "{'key':'exit_signal','kind':'dsl','dsl_json':{'dslSpec':{'outputType':'Bool','expression':{'kind':'cross_down','left':{'kind':'source','data_source':'SPX_MINUTE'},'right':{'kind':'const','value':4000}}}}}";

    /// <summary>
    /// Each row gives the method suffix, an optional user message, the body for Spec, the
    /// expectations separated by '|' as path=value, and a text that must appear in the warnings. A
    /// value is compact JSON written with ' for ". An empty value requires the node to be absent,
    /// and a path ending in '#' compares an array count, e.g. legs#=1.
    /// </summary>
    [Theory]
    [InlineData("StrategyStartEndDatesToBacktestDates", null, "'strategy':{'key':'s','start_date':'2024-01-02','end_date':'2024-06-28'}",
        "strategy.backtest_start_date='2024-01-02'|strategy.backtest_end_date='2024-06-28'|strategy.start_date=", "start_date → backtest_start_date='2024-01-02'")]
    [InlineData("StrategyFromToDatesToBacktestDates", null, "'strategy':{'key':'s','from_date':'2024-01-02','backtest_end_date':'2024-06-28','to_date':'2024-07-01'}",
        "strategy.backtest_start_date='2024-01-02'|strategy.backtest_end_date='2024-06-28'|strategy.to_date=", "to_date='2024-07-01' verworfen")]
    [InlineData("RemoveZeroQuantityLegsAndPruneEmptyLegGroups", null,
        "'leg_groups':[{'key':'g1'},{'key':'g2'},{'key':'g3'}],'legs':[{'key':'a','group_key':'g1','quantity':0},{'key':'b','group_key':'g2','quantity':0},{'key':'c','group_key':'g2'}]",
        "legs#=1|legs[0].key='c'|leg_groups#=2|leg_groups[0].key='g2'|leg_groups[1].key='g3'", "LegGroup 'g1' hat keine Legs mehr")]
    [InlineData("EveryMinuteSchedule_FillDateRangeFromStrategy", null, "'triggers':[{'key':'t','type':'schedule','schedule':'every_minute_in_backtest_range','indicator_key':'i'}]",
        "triggers[0].from_date='2023-01-02'|triggers[0].to_date='2023-12-29'", "Trigger 't': from_date='2023-01-02'")]
    [InlineData("RedundantGateIndicators", null, "'indicators':[" + Pulse + "," + Gate + "]," + GateTriggers,
        "indicators#=1|triggers#=2|triggers[0].indicator_key='p'|triggers[1].key='auto_g_pulse_condition_equals_1'|triggers[1].dependent_indicator_key='p'", "Gate-Indikator 'g'")]
    [InlineData("WeekdaysArrayToWeekdayBitmask", null, "'triggers':[{'key':'t','type':'weekday','weekdays':['Mo','Di','Mi']},{'key':'c','type':'condition','weekdays':['Mo']}]",
        "triggers[0].weekday_bitmask=14|triggers[0].weekdays=|triggers[1].weekdays=['Mo']", "weekdays [Mo,Di,Mi] → weekday_bitmask=14")]
    [InlineData("WeekdaysArrayToWeekdayBitmask", null, "'triggers':[{'key':'t','type':'weekday','weekdays':'Freitag-Montag'}]", "triggers[0].weekday_bitmask=99", "=99")]
    [InlineData("LegGroupDteFromUserMessage", "Short Put 5-8DTE bitte", "'leg_groups':[{'key':'g','min_dte_days':0}]",
        "leg_groups[0].min_dte_days=5|leg_groups[0].max_dte_days=8", "LegGroup 'g': DTE aus User-Message (min=5, max=8)")]
    [InlineData("LegGroupDteFromUserMessage", "max 7 DTE", "'leg_groups':[{'key':'g','min_dte_days':9,'max_dte_days':10}]",
        "leg_groups[0].min_dte_days=|leg_groups[0].max_dte_days=7", "min=-, max=7")]
    [InlineData("StopLossTakeProfitFromUserMessage", "SL 150%, TP 50%", "'leg_groups':[{'key':'g','stop_loss_pct':150,'take_profit_pct':0.5}],'legs':[{'key':'l','stop_loss_pct':150}]",
        "leg_groups[0].stop_loss_pct=1.5|legs[0].stop_loss_pct=1.5|leg_groups[0].take_profit_pct=0.5", "LegGroup 'g': stop_loss_pct 150 → 1.5")]
    [InlineData("ScheduleOnlyPulse01_RemoveRedundantCondition", null, "'indicators':[" + Pulse + "],'triggers':[" + SchedOn + "'p'}," + CondP + "'c1'}," + CondP + "'c2'}]",
        "triggers#=2|triggers[1].key='c1'", "Condition-Trigger 'c2' entfernt")]
    [InlineData("ConditionTriggers_DefaultFireTypeMust", null, "'triggers':[{'key':'c','type':'condition'}]", "triggers[0].fire_type=1", "Trigger 'c': fire_type=1")]
    [InlineData("EveryMinuteScheduleNamedLikeTimeToWeekdayPoint", null, "'triggers':[{'key':'t','name':'Entry 10:05','type':'schedule','schedule':'every_minute','session_start':'09:30'}]",
        "triggers[0].type='weekday'|triggers[0].times_of_day=['10:05']|triggers[0].weekday_bitmask=62|triggers[0].from_date='2023-01-02'|triggers[0].schedule=|triggers[0].session_start=",
        "times_of_day=['10:05']")]
    [InlineData("Indicators_DefaultNameFromKey", null, "'indicators':[{'key':'entry_pulse','kind':'data'}]", "indicators[0].name='Entry Pulse'", "name fehlte → 'Entry Pulse'")]
    [InlineData("RemoveUntriggeredDataIndicators", null,
        "'indicators':[{'key':'d1','kind':'data'},{'key':'d2','kind':'data'},{'key':'x','kind':'dsl','dsl_json':'{\\'expression\\':{\\'kind\\':\\'source\\',\\'data_source\\':\\'INDICATOR\\',\\'field\\':\\'d2\\'}}'}],'triggers':[" + SchedOn + "'x'}]",
        "indicators#=2|indicators[0].key='d2'", "Data-Indikator 'd1' ohne Trigger")]
    [InlineData("IntradayBucketStat_RemoveRedundantTimeHost", null,
        "'indicators':[" + IbsInd + "," + Minute + "],'triggers':[" + SchedOn + "'m'},{'key':'c','type':'condition','indicator_key':'ibs','dependent_indicator_key':'m','compare_to_value':true}]",
        "indicators#=1|triggers[0].indicator_key='ibs'|triggers[1].dependent_indicator_key='ibs'", "redundanter Time-Host 'm'")]
    [InlineData("IntradayBucketStat_ConsolidateWeekdayIndicatorsToDebugOutputs", null,
        "'indicators':[{'key':'a','kind':'dsl','dsl_json':{'dslSpec':{'expression':" + Ibs + ",'weekday_bitmask':2}}}},{'key':'b','kind':'dsl','dsl_json':{'dslSpec':{'expression':" + Ibs + ",'weekday_bitmask':4}}}}],'triggers':[" + SchedOn + "'a'}," + SchedOn + "'b'}]",
        "indicators#=1|indicators[0].dsl_json.dslSpec.expression.weekday_bitmask=|indicators[0].dsl_json.dslSpec.debugOutputs#=2|indicators[0].dsl_json.dslSpec.debugOutputs[1].name='dbg_di'|triggers#=1",
        "2 Wochentags-Indikatoren (a, b)")]
    [InlineData("IntradayBucketStat_RemoveRedundantClockHostDsl", null,
        "'indicators':[" + IbsInd + ",{'key':'clk','kind':'dsl','dsl_json':{'expression':{'kind':'binary','op':'gte','left':{'kind':'ms_of_day'},'right':{'kind':'const','value':36000000}}}}],'triggers':[" + SchedOn + "'clk'}]",
        "indicators#=1|triggers[0].indicator_key='ibs'", "Clock-Host-DSL 'clk'")]
    [InlineData("IntradayBucketStat_DebugOutputs_MainShouldNotBeSingleWeekday", null,
        "'indicators':[{'key':'x','kind':'dsl','dsl_json':{'dslSpec':{'expression':" + Ibs + ",'weekday_bitmask':2},'debugOutputs':[{'name':'dbg_mo','expression':" + Ibs + ",'weekday_bitmask':2}}]}}}]",
        "indicators[0].dsl_json.dslSpec.expression.weekday_bitmask=|indicators[0].dsl_json.dslSpec.debugOutputs[0].expression.weekday_bitmask=2", "Hauptserie 'x'")]
    [InlineData("RedundantScheduleHosts", null,
        "'indicators':[" + Minute + "," + IbsInd + "," + Pulse + "],'triggers':[" + SchedOn + "'m'},{'key':'c','type':'condition','indicator_key':'p','dependent_indicator_key':'m','compare_to_value':true}]",
        "indicators#=2|triggers[0].indicator_key='p'|triggers[1].dependent_indicator_key='p'", "Schedule-Host 'm' entfernt; Zeitplan auf 'p'")]
    [InlineData("ExitTimeTriggersToLegGroupEarlyExit", null, "'leg_groups':[{'key':'g'}],'indicators':[" + Minute + "],'triggers':[{'key':'exit_1555','type':'weekday','indicator_key':'m','times_of_day':['15:55']}]",
        "leg_groups[0].early_exit_time='15:55'|triggers#=0|indicators#=0", "Exit-Trigger 'exit_1555' → leg_groups[0].early_exit_time='15:55'")]
    [InlineData("AlwaysWhenIndicatorTrue_UseMinuteGrid", null, "'triggers':[{'key':'t','type':'schedule','schedule':'every_minute_when_true'}]",
        "triggers[0].type='weekday'|triggers[0].times_of_day=['09:30-16:00']|triggers[0].to_date='2023-12-29'|triggers[0].schedule=", "times_of_day=['09:30-16:00']")]
    [InlineData("DefaultStopLossUseHigh", null, "'leg_groups':[{'key':'g','stop_loss_pct':1.5}],'legs':[{'key':'l','stop_loss_pct':2,'stop_loss_use_high':true}]",
        "leg_groups[0].stop_loss_use_high=false|legs[0].stop_loss_use_high=true", "LegGroup 'g': stop_loss_use_high=false")]
    [InlineData("SingleEntryIndicator_RemoveRedundantMinuteHost", null,
        "'enterprise_policy':{'single_entry_indicator':true},'indicators':[" + Minute + "," + Pulse + "],'triggers':[" + SchedOn + "'m'},{'key':'c','type':'condition','indicator_key':'p','dependent_indicator_key':'m','compare_to_value':true}]",
        "indicators#=1|triggers[0].indicator_key='p'|triggers[1].dependent_indicator_key='p'", "Minute-Host 'm' entfernt")]
    [InlineData("FixExitCrossDown", null, "'leg_groups':[{'key':'g'}],'indicators':[" + ExitInd + "],'triggers':[{'key':'t','type':'condition','indicator_key':'exit_signal'}]",
        "leg_groups[0].dsl_exit_json.dslSpec.expression.kind='cross_down'|leg_groups[0].dsl_exit_json.dslSpec.outputType='Bool'|indicators#=0|triggers#=0", "Exit-Indikator 'exit_signal' (cross_down)")]
    public void Rewrites(string method, string? userMessage, string body, string expectations, string warning)
    {
        // Spec adds the 2023-01-02 to 2023-12-29 backtest range unless the body brings its own
        // strategy; that is where expectations such as from_date='2023-01-02' and
        // to_date='2023-12-29' come from.
        var (ok, json, warnings) = Call(method, Spec(body), userMessage);

        // A true result must come together with rewritten JSON.
        Assert.True(ok);
        // The rewritten JSON must pass the V1 parser; its four out results are discarded and the
        // JSON is shown as the failure message.
        Assert.True(new SYSAFEN_StrategySpecParser().TryParseV1(json, out _, out _, out _, out _), json);
        // Assert.All passes on an empty list, so it is the Contains check that follows which
        // requires at least one warning.
        Assert.All(warnings, w => Assert.StartsWith(method + ": ", w));
        // The warnings are joined by newlines, so the fragment only has to be part of one of them,
        // e.g. '=99' inside a longer bitmask warning.
        Assert.Contains(warning, string.Join("\n", warnings));
        // Parsed once and reused for every expectation of the row.
        var root = JsonNode.Parse(json);
        foreach (var e in expectations.Split('|'))
        {
            // Splits at the first '=', so the value itself may contain '='. The ' in the value
            // become " to match At's compact JSON, e.g. ['10:05'] becomes ["10:05"].
            var (path, expected) = (e[..e.IndexOf('=')], e[(e.IndexOf('=') + 1)..].Replace('\'', '"'));
            // An empty value turns into null, matching At's null for a missing node; string ==
            // compares by value, and the message shows the expectation and the whole JSON.
            Assert.True((expected.Length == 0 ? null : expected) == At(root, path), $"{e} in {json}");
        }
    }

    /// <summary>
    /// Several bodies share part of a pattern but miss it, e.g. fire_type already 3, a 0DTE message
    /// for a group already at 0..0, or an empty body whose default strategy already uses backtest
    /// dates.
    /// </summary>
    [Theory]
    [InlineData("StrategyStartEndDatesToBacktestDates", null, "")]
    [InlineData("StrategyFromToDatesToBacktestDates", null, "")]
    [InlineData("RemoveZeroQuantityLegsAndPruneEmptyLegGroups", null, "'leg_groups':[{'key':'g'}],'legs':[{'key':'a','group_key':'g','quantity':1}]")]
    [InlineData("EveryMinuteSchedule_FillDateRangeFromStrategy", null, "'triggers':[{'key':'t','type':'weekday','schedule':'every_minute'}]")]
    [InlineData("RedundantGateIndicators", null, "'indicators':[{'key':'p','kind':'data'}," + Gate + "]," + GateTriggers)]
    [InlineData("WeekdaysArrayToWeekdayBitmask", null, "'triggers':[{'key':'t','type':'weekday','weekdays':[1,2]}]")]
    [InlineData("LegGroupDteFromUserMessage", "0DTE oder 7DTE", "'leg_groups':[{'key':'g'}]")]
    [InlineData("LegGroupDteFromUserMessage", "0DTE", "'leg_groups':[{'key':'g','min_dte_days':0,'max_dte_days':0}]")]
    [InlineData("StopLossTakeProfitFromUserMessage", null, "'leg_groups':[{'key':'g','stop_loss_pct':150}]")]
    [InlineData("ScheduleOnlyPulse01_RemoveRedundantCondition", null, "'indicators':[" + Pulse + "],'triggers':[" + SchedOn + "'p'}," + CondP + "'c1'}]")]
    [InlineData("ConditionTriggers_DefaultFireTypeMust", null, "'triggers':[{'key':'c','type':'condition','fire_type':3}]")]
    [InlineData("EveryMinuteScheduleNamedLikeTimeToWeekdayPoint", null, "'triggers':[{'key':'t','name':'Entry 10:05','type':'schedule','schedule':'every_minute','min_gap_minutes':5}]")]
    [InlineData("Indicators_DefaultNameFromKey", null, "'indicators':[{'key':'x','kind':'data','name':'X'}]")]
    [InlineData("RemoveUntriggeredDataIndicators", null, "'indicators':[" + Minute + "],'triggers':[" + SchedOn + "'m'}]")]
    [InlineData("IntradayBucketStat_RemoveRedundantTimeHost", null,
        "'indicators':[" + IbsInd + "," + Minute + "],'triggers':[" + SchedOn + "'m'},{'key':'c','type':'condition','indicator_key':'ibs','dependent_indicator_key':'m','compare_to_value':false}]")]
    [InlineData("IntradayBucketStat_ConsolidateWeekdayIndicatorsToDebugOutputs", null,
        "'indicators':[{'key':'a','kind':'dsl','dsl_json':{'expression':" + Ibs + ",'weekday_bitmask':2}}},{'key':'b','kind':'dsl','dsl_json':{'expression':" + Ibs + ",'lookback_years':2,'weekday_bitmask':4}}}]")]
    [InlineData("IntradayBucketStat_RemoveRedundantClockHostDsl", null,
        "'indicators':[" + IbsInd + ",{'key':'clk','kind':'dsl','dsl_json':{'expression':{'kind':'ms_of_day'}}}],'triggers':[" + SchedOn + "'clk'},{'key':'c','type':'condition','indicator_key':'clk'}]")]
    [InlineData("IntradayBucketStat_DebugOutputs_MainShouldNotBeSingleWeekday", null, "'indicators':[{'key':'x','kind':'dsl','dsl_json':{'expression':" + Ibs + ",'weekday_bitmask':2}}}]")]
    [InlineData("RedundantScheduleHosts", null, "'indicators':[" + Minute + "],'triggers':[" + SchedOn + "'m'}]")]
    [InlineData("ExitTimeTriggersToLegGroupEarlyExit", null, "'leg_groups':[{'key':'g','early_exit_ms':57300000}],'triggers':[{'key':'exit_1555','type':'weekday','times_of_day':['15:55']}]")]
    [InlineData("AlwaysWhenIndicatorTrue_UseMinuteGrid", null, "'enterprise_policy':{'allow_every_minute_schedule':true},'triggers':[{'key':'t','type':'schedule','schedule':'every_minute_when_true'}]")]
    [InlineData("DefaultStopLossUseHigh", null, "'leg_groups':[{'key':'g','take_profit_pct':0.5}]")]
    [InlineData("SingleEntryIndicator_RemoveRedundantMinuteHost", null, "'indicators':[" + Minute + "," + Pulse + "],'triggers':[" + SchedOn + "'m'}]")]
    [InlineData("FixExitCrossDown", null, "'leg_groups':[{'key':'g','dsl_exit_json':{'expression':{'kind':'const','value':true}}}],'indicators':[" + ExitInd + "]")]
    public void LeavesSpecWithoutItsPatternAlone(string method, string? userMessage, string body)
    {
        // Kept in a variable so that reference identity with the returned JSON can be checked.
        var input = Spec(body);
        var (ok, json, warnings) = Call(method, input, userMessage);

        Assert.False(ok);
        // Assert.Same checks references, so the method must return the very input string, not an
        // equal copy.
        Assert.Same(input, json);
        Assert.Empty(warnings);
    }

    /// <summary>
    /// GetMethods without binding flags returns only public methods; each one named
    /// TryCanonicalize… becomes a test case, with the prefix cut off to match what Call expects.
    /// </summary>
    public static TheoryData<string> Methods() => new(typeof(SYSAFEN_StrategySpecCanonicalizer).GetMethods()
        .Where(m => m.Name.StartsWith("TryCanonicalize")).Select(m => m.Name["TryCanonicalize".Length..]));

    [Theory]
    [MemberData(nameof(Methods))]
    public void NonObjectOrBrokenJson_ReturnsFalseWithoutThrowing(string method)
    {
        // A JSON array instead of an object, truncated JSON, and a valid object whose dsl_json is
        // a string that does not parse as JSON.
        foreach (var input in new[] { "[1]", "{\"version\":", "{\"version\":\"1\",\"strategy\":{\"key\":\"s\"},\"indicators\":[{\"key\":\"x\",\"kind\":\"dsl\",\"name\":\"X\",\"dsl_json\":\"{bad\"}]}" })
        {
            // The message contains a stop-loss percentage and a DTE range, so the methods that
            // read the message have text they could act on, and their false result has to come
            // from the input.
            var (ok, json, _) = Call(method, input, "SL 150% 5-8DTE");
            Assert.False(ok);
            // Warnings are not checked here; an exception thrown inside the method reaches the
            // test as TargetInvocationException and fails it.
            Assert.Same(input, json);
        }
    }

    /// <summary>
    /// Every ' becomes ", so bodies cannot hold a literal apostrophe; the C# text "\\'" becomes \",
    /// an escaped quote inside a JSON string, as in the string-valued dsl_json of the
    /// RemoveUntriggeredDataIndicators row. An empty body yields only version and strategy.
    /// </summary>
    private static string Spec(string body)
        => ("{'version':'1'" + (body.Contains("'strategy':") ? "" : ",'strategy':{'key':'s','backtest_start_date':'2023-01-02','backtest_end_date':'2023-12-29'}")
            + (body.Length > 0 ? "," + body : "") + "}").Replace('\'', '"');

    private static (bool Ok, string Json, List<string> Warnings) Call(string method, string json, string? userMessage)
    {
        // GetMethod by name alone throws AmbiguousMatchException for an overloaded name, so each
        // TryCanonicalize name must be unique; a missing name surfaces as a null dereference.
        var m = typeof(SYSAFEN_StrategySpecCanonicalizer).GetMethod("TryCanonicalize" + method)!;
        // Four parameters means (json, userMessage, out json, out warnings), otherwise (json, out
        // json, out warnings); the null entries are the slots for the out arguments.
        var args = m.GetParameters().Length == 4 ? new object?[] { json, userMessage, null, null } : new object?[] { json, null, null };
        // The null target requires a static method; after the call, reflection has written the out
        // values into args.
        var ok = (bool)m.Invoke(null, args)!;
        // The two out parameters are the last two slots in both shapes, so ^2 and ^1 work for
        // either arity.
        return (ok, (string)args[^2]!, (List<string>)args[^1]!);
    }

    // Path like "a[0].b" → compact JSON of the node (null when absent); "a#" → array count.
    private static string? At(JsonNode? node, string path)
    {
        // The '#' is removed before walking and only checked when the result is formatted.
        foreach (var part in path.TrimEnd('#').Split('.'))
        {
            // A segment is a name with an optional [index]; a segment that does not match is
            // looked up under the empty name.
            var m = Regex.Match(part, @"^(\w+)(?:\[(\d+)\])?$");
            // TryGetPropertyValue succeeds with a null value for an explicit JSON null, so a null
            // property and a missing one both read as null. Once the node is null, every later
            // step keeps it null.
            node = node is JsonObject o && o.TryGetPropertyValue(m.Groups[1].Value, out var v) ? v : null;
            // An index at or beyond Count yields null instead of throwing.
            if (m.Groups[2].Success)
                node = node is JsonArray a && int.Parse(m.Groups[2].Value) < a.Count ? a[int.Parse(m.Groups[2].Value)] : null;
        }
        // ToJsonString gives compact JSON, so strings keep their quotes ('c' is compared as "c")
        // while numbers do not; '#' on a node that is not an array returns null.
        return path.EndsWith('#') ? (node as JsonArray)?.Count.ToString() : node?.ToJsonString();
    }
}
