/*
 * Exercises the indicator and trigger tools and the two strategy checks, readiness and semantics,
 * over the shared SysafenServer fixture. Helpers build objects with fixed defaults. WeekdayAsync
 * makes a schedule trigger with fire type 3 at 10:15 and 14:30 on bitmask 62. ConditionAsync makes
 * a LessThan condition with fire type 1. CompleteAsync makes a strategy with one leg, a host
 * indicator with a weekday trigger, and a second indicator without triggers. Trigger answers nest
 * their definition: a TriggerJson string whose mainTriggerJson is itself a JSON string, which
 * MainJson unpacks.
 */
using System.Text.Json;
using static DalvaRia.Tests.SysafenServer;

namespace DalvaRia.Tests;

public class TriggerToolsTests : IClassFixture<SysafenServer>
{
    private readonly SysafenServer _server;

    public TriggerToolsTests(SysafenServer server) => _server = server;

    private static JsonElement Parse(string? json) => JsonDocument.Parse(json!).RootElement;

    /// <summary>The decoded mainTriggerJson of a trigger tool's answer.</summary>
    private static JsonElement MainJson(JsonElement created)
        => Parse(Parse(created.GetProperty("created").GetProperty("TriggerJson").GetString()).GetProperty("mainTriggerJson").GetString());

    /// <summary>
    /// The backtest range set here is the range the every-minute trigger later spans.
    /// </summary>
    private async Task<long> StrategyAsync()
        => Id(await _server.CallAsync("create_strategy", new { name = "S", backtest_start_date = "2022-07-01", backtest_end_date = "2023-07-01" }));

    private async Task<long> IndicatorAsync(long strategyId, string name = "SPX")
        => Id(await _server.CallAsync("create_data_indicator", new { strategy_id = strategyId, name, data_source = "SPX_MINUTE" }));

    /// <summary>
    /// Defaults: bitmask 62 sets bits 1 to 5, which the answer decodes as Mo-Fr, and fire type 3.
    /// By the semantics codes, fire type 3 is the one schedule triggers need.
    /// </summary>
    private async Task<JsonElement> WeekdayAsync(long indicatorId, int fireType = 3, int bitmask = 62, string times = "10:15,14:30")
        => await _server.CallAsync("create_weekday_trigger", new
        {
            indicator_id = indicatorId, name = "Mo-Fr", from_date = "2022-07-01", to_date = "2023-07-01",
            weekday_bitmask = bitmask, times_of_day = times, fire_type = fireType
        });

    /// <summary>
    /// Uses fire type 1 by default; passing 3 yields CONDITION_TRIGGER_NOT_MUST in the semantics
    /// check.
    /// </summary>
    private Task<JsonElement> ConditionAsync(long indicatorId, long dependentId, int fireType = 1)
        => _server.CallAsync("create_condition_trigger", new { indicator_id = indicatorId, dependent_indicator_id = dependentId, condition = "LessThan", fire_type = fireType });

    /// <summary>A strategy with a leg group and a leg, a host indicator with a weekday trigger and a second indicator.</summary>
    private async Task<(long Strategy, long Host, long Other)> CompleteAsync()
    {
        var sid = await StrategyAsync();
        var gid = Id(await _server.CallAsync("create_leg_group", new { strategy_id = sid, name = "G" }));
        await _server.CallAsync("create_leg", new { group_id = gid, execution_type = "Sell", option_type = "P", criterion_name = "Delta", criterion_value1 = 0.2 });
        var host = await IndicatorAsync(sid);
        await WeekdayAsync(host);
        // The second indicator gets no trigger, so readiness reports INDICATORS_WITHOUT_TRIGGERS
        // until one is added to it.
        return (sid, host, await IndicatorAsync(sid, "Other"));
    }

    private async Task<JsonElement> ReadinessAsync(long sid) => await _server.CallAsync("validate_strategy_readiness", new { strategy_id = sid });

    /// <summary>
    /// Returns the codes of all violations, so a single-element comparison also proves that no
    /// other rule fired.
    /// </summary>
    private async Task<List<string?>> ViolationsAsync(long sid)
        => (await _server.CallAsync("validate_strategy_semantics", new { strategy_id = sid })).GetProperty("violations")
            .EnumerateArray().Select(v => v.GetProperty("code").GetString()).ToList();

    private static List<string?> Missing(JsonElement r) => r.GetProperty("missing").EnumerateArray().Select(m => m.GetString()).ToList();

    [Fact]
    public async Task DataIndicator_CreateListUpdateDelete()
    {
        var sid = await StrategyAsync();
        // The data source is stored upper-cased in config_json, while ema_field keeps its case.
        var id = Id(await _server.CallAsync("create_data_indicator", new { strategy_id = sid, name = "EMA20", data_source = "spx_ema", ema_field = "ema_20" }));
        Assert.Equal("{\"data_source\":\"SPX_EMA\",\"ema_field\":\"ema_20\"}", await _server.ScalarAsync($"SELECT config_json FROM strategy_indicator WHERE id={id}"));
        await WeekdayAsync(id);

        var ind = (await _server.CallAsync("list_indicators_and_triggers", new { strategy_id = sid })).GetProperty("details").GetProperty("Indicators")[0];
        Assert.Equal("EMA20", ind.GetProperty("Name").GetString());
        Assert.Equal("DataIndicator", ind.GetProperty("Category").GetString());
        // A data indicator lists with an accuracy of 60000 ms, and its trigger is parsed back to
        // the weekday main type.
        Assert.Equal(60000, ind.GetProperty("AccuracyMs").GetInt32());
        Assert.Equal("SYSAFEN_WeekDayTrigger", ind.GetProperty("Triggers")[0].GetProperty("ParsedTrigger").GetProperty("mainTriggerType").GetString());

        Assert.True((await _server.CallAsync("update_indicator", new { indicator_id = id, name = "EMA 20" })).GetProperty("success").GetBoolean());
        Assert.Equal("EMA 20", await _server.ScalarAsync($"SELECT name FROM strategy_indicator WHERE id={id}"));
        // An update without fields answers NO_CHANGES.
        Assert.Equal("NO_CHANGES", Code(await _server.CallAsync("update_indicator", new { indicator_id = id })));

        Assert.True((await _server.CallAsync("delete_indicator", new { indicator_id = id })).GetProperty("success").GetBoolean());
        // Deleting the indicator also removes its triggers, which the count on strategy_trigger
        // checks.
        Assert.Equal(0L, await _server.ScalarAsync($"SELECT COUNT(*) FROM strategy_trigger WHERE indicator_id={id}"));
        Assert.Equal("NOT_FOUND", Code(await _server.CallAsync("delete_indicator", new { indicator_id = id })));
    }

    [Fact]
    public async Task WeekdayTrigger_MoFrTwoTimes()
    {
        var created = await WeekdayAsync(await IndicatorAsync(await StrategyAsync()));

        Assert.Equal("Mo-Fr", created.GetProperty("created").GetProperty("WeekdayBitmaskDecoded").GetString());
        var main = MainJson(created);
        Assert.Equal(62, main.GetProperty("weekdayBitmask").GetInt32());
        // The times keep the comma order they were given in.
        Assert.Equal(new[] { "10:15", "14:30" }, main.GetProperty("timesOfDay").EnumerateArray().Select(t => t.GetString()));
        // The row's trigger_type is the universal wrapper, while the weekday type sits inside the
        // JSON.
        Assert.Equal("SYSAFEN_UniversalTrigger", await _server.ScalarAsync($"SELECT trigger_type FROM strategy_trigger WHERE id={Id(created)}"));
    }

    /// <summary>
    /// Bitmask 0 selects no day, and 25:00 is not a valid time; both are refused.
    /// </summary>
    [Theory]
    [InlineData(0, "10:15")]
    [InlineData(62, "10:15,25:00")]
    public async Task WeekdayTrigger_BadBitmaskOrTime_IsValidationError(int bitmask, string times)
        => Assert.Equal("VALIDATION_ERROR", Code(await WeekdayAsync(await IndicatorAsync(await StrategyAsync()), bitmask: bitmask, times: times)));

    [Fact]
    public async Task DateRangeTrigger_StoresRangeAndTimes()
    {
        var main = MainJson(await _server.CallAsync("create_date_range_trigger", new
        {
            indicator_id = await IndicatorAsync(await StrategyAsync()), name = "Daily", from_date = "2022-07-01", to_date = "2023-01-01", times_of_day = "9:35"
        }));

        // The to date and a single H:mm time are stored as given.
        Assert.Equal("2023-01-01", main.GetProperty("toDate").GetString());
        Assert.Equal("9:35", main.GetProperty("timesOfDay")[0].GetString());
    }

    [Fact]
    public async Task SimpleTrigger_StoresTwoTimestamps()
    {
        var main = MainJson(await _server.CallAsync("create_simple_trigger", new
        {
            indicator_id = await IndicatorAsync(await StrategyAsync()), name = "Once", timestamps = "2022-07-15 10:00, 2022-07-18 10:00"
        }));

        // The comma-separated timestamps are split and trimmed into an array.
        Assert.Equal(new[] { "2022-07-15 10:00", "2022-07-18 10:00" }, main.GetProperty("timestamps").EnumerateArray().Select(t => t.GetString()));
    }

    [Fact]
    public async Task IntervalTrigger_WrapsAWeekdayTrigger()
    {
        var ind = await IndicatorAsync(await StrategyAsync());
        // The inner trigger is the raw main JSON of a weekday trigger. The interval trigger stores
        // it as a string and records its type.
        var inner = MainJson(await WeekdayAsync(ind)).GetRawText();
        var main = MainJson(await _server.CallAsync("create_interval_trigger", new
        {
            indicator_id = ind, name = "Every 3 min", interval_minutes = 3, max_hits_per_day = 2, inner_trigger_json = inner
        }));

        // 3 minutes × 60000 ms = 180000.
        Assert.Equal(180000, main.GetProperty("intervalMs").GetInt32());
        Assert.Equal(2, main.GetProperty("maxHitsPerDay").GetInt32());
        Assert.Equal("SYSAFEN_WeekDayTrigger", main.GetProperty("innerTriggerType").GetString());
        Assert.Equal(inner, main.GetProperty("innerTriggerJson").GetString());
    }

    [Fact]
    public async Task EveryMinuteWhenTrueTrigger_SpansTheBacktestRange()
    {
        // The trigger wraps an inner range over the strategy's whole backtest range, from 09:30 on
        // the first day to 16:00 on the last, with intervalMs 1.
        var main = MainJson(await _server.CallAsync("create_every_minute_when_true_trigger", new { indicator_id = await IndicatorAsync(await StrategyAsync()), name = "Always" }));

        Assert.Equal(1, main.GetProperty("intervalMs").GetInt32());
        var inner = Parse(main.GetProperty("innerTriggerJson").GetString());
        Assert.Equal("2022-07-01T09:30:00", inner.GetProperty("fromDate").GetString());
        Assert.Equal("2023-07-01T16:00:00", inner.GetProperty("toDate").GetString());
        // An unknown indicator id answers NOT_FOUND.
        Assert.Equal("NOT_FOUND", Code(await _server.CallAsync("create_every_minute_when_true_trigger", new { indicator_id = 999999, name = "X" })));
    }

    [Fact]
    public async Task ConditionTrigger_PercentValueIsStoredAsFraction()
    {
        var ind = await IndicatorAsync(await StrategyAsync());
        // Here the indicator depends on itself. A target of 0.5 percent is stored as 0.005, with
        // compareTo set to value.
        var created = await _server.CallAsync("create_condition_trigger", new
        {
            indicator_id = ind, dependent_indicator_id = ind, condition = "GreaterThan", compare_to_value = true, target_value = 0.5, target_value_unit = "percent"
        });

        var stored = Parse(Parse((string?)await _server.ScalarAsync($"SELECT trigger_json FROM strategy_trigger WHERE id={Id(created)}")).GetProperty("mainTriggerJson").GetString());
        Assert.Equal(0.005m, stored.GetProperty("value").GetDecimal());
        Assert.Equal("value", stored.GetProperty("compareTo").GetString());
        Assert.Equal(ind, stored.GetProperty("dependentIndicatorId").GetInt64());
    }

    [Fact]
    public async Task Trigger_UpdateAndDelete()
    {
        var id = Id(await WeekdayAsync(await IndicatorAsync(await StrategyAsync())));

        // trigger_json replaces the stored JSON verbatim, and the name changes in the same call.
        Assert.True((await _server.CallAsync("update_trigger", new { trigger_id = id, name = "Renamed", trigger_json = "{\"fireType\":3}" })).GetProperty("success").GetBoolean());
        Assert.Equal("Renamed", await _server.ScalarAsync($"SELECT trigger_name FROM strategy_trigger WHERE id={id}"));
        Assert.Equal("{\"fireType\":3}", await _server.ScalarAsync($"SELECT trigger_json FROM strategy_trigger WHERE id={id}"));
        // Passing nothing but the id answers NO_CHANGES.
        Assert.Equal("NO_CHANGES", Code(await _server.CallAsync("update_trigger", new { trigger_id = id })));

        Assert.True((await _server.CallAsync("delete_trigger", new { trigger_id = id })).GetProperty("success").GetBoolean());
        Assert.Equal("NOT_FOUND", Code(await _server.CallAsync("delete_trigger", new { trigger_id = id })));
    }

    [Fact]
    public async Task Readiness_MissingPartsThenOk()
    {
        // A fresh strategy lists only NO_INDICATORS as missing, although it has no legs either.
        var empty = await ReadinessAsync(await StrategyAsync());
        Assert.False(empty.GetProperty("ok").GetBoolean());
        Assert.Equal(new[] { "NO_INDICATORS" }, Missing(empty));

        var (sid, host, other) = await CompleteAsync();
        Assert.Equal(new[] { "INDICATORS_WITHOUT_TRIGGERS" }, Missing(await ReadinessAsync(sid)));

        // The wrapped condition depends on the host indicator with intervalMs 0. Creating the
        // interval trigger with fire type 1 gives the second indicator its trigger.
        var condition = JsonSerializer.Serialize(new { condition = "LessThan", intervalMs = 0, dependentIndicatorId = host });
        await _server.CallAsync("create_interval_trigger", new
        {
            indicator_id = other, name = "Throttled", interval_minutes = 5, inner_trigger_type = "SYSAFEN_DependentTrigger", inner_trigger_json = condition, fire_type = 1
        });
        var ready = await ReadinessAsync(sid);
        Assert.True(ready.GetProperty("ok").GetBoolean(), ready.GetRawText());
        // The interval counts as a condition trigger through its inner dependent type, beside the
        // host's weekday time trigger.
        Assert.Equal(1, ready.GetProperty("stats").GetProperty("conditionTriggerCount").GetInt32());
        Assert.Equal(1, ready.GetProperty("stats").GetProperty("timeTriggerCount").GetInt32());
    }

    [Fact]
    public async Task Semantics_ConditionNotMustThenCorrect()
    {
        var (sid, host, other) = await CompleteAsync();
        var wrong = Id(await ConditionAsync(other, host, fireType: 3));
        Assert.Equal(new[] { "CONDITION_TRIGGER_NOT_MUST" }, await ViolationsAsync(sid));

        await _server.CallAsync("delete_trigger", new { trigger_id = wrong });
        await ConditionAsync(other, host);
        Assert.Empty(await ViolationsAsync(sid));
    }

    // Readiness classifies an interval trigger by its inner type; "broken" is an unreadable mainTriggerJson.
    [Theory]
    [InlineData("SYSAFEN_DateTimeRangeTrigger", 1)]
    [InlineData("SYSAFEN_IntervalTrigger", 0)]
    [InlineData("broken", 0)]
    public async Task Readiness_ClassifiesIntervalByInnerType(string inner, int time)
    {
        var sid = await StrategyAsync();
        var ind = await IndicatorAsync(sid);
        var id = Id(await _server.CallAsync("create_interval_trigger", new { indicator_id = ind, name = "I", interval_minutes = 1, inner_trigger_type = inner }));
        // The broken case swaps in a trigger_json whose mainTriggerJson cannot be parsed.
        if (inner == "broken")
            await _server.CallAsync("update_trigger", new { trigger_id = id, trigger_json = "{\"fireType\":3,\"mainTriggerType\":\"SYSAFEN_IntervalTrigger\",\"mainTriggerJson\":\"{broken\"}" });

        var stats = (await ReadinessAsync(sid)).GetProperty("stats");
        // The trigger always counts. Only an inner date-time range makes it a time trigger, and
        // neither a nested interval nor unreadable JSON makes it a condition trigger.
        Assert.Equal(1, stats.GetProperty("triggerCount").GetInt32());
        Assert.Equal(time, stats.GetProperty("timeTriggerCount").GetInt32());
        Assert.Equal(0, stats.GetProperty("conditionTriggerCount").GetInt32());
    }

    [Theory]
    [InlineData("SCHEDULE_TRIGGER_NOT_CAN")]
    [InlineData("DEPENDENT_HAS_NO_SCHEDULE_TRIGGER")]
    [InlineData("CONDITION_TRIGGER_HAS_VALUE_BUT_NOT_COMPARE_TO_VALUE")]
    [InlineData("LEGGROUP_EMPTY")]
    [InlineData("LEG_LEG_TO_LEG_MISSING_DEPEND_LEG")]
    public async Task Semantics_ReportsRuleViolation(string code)
    {
        var (sid, host, other) = await CompleteAsync();
        switch (code)
        {
            case "SCHEDULE_TRIGGER_NOT_CAN":
                // Adds a weekday trigger with fire type 1 to the second indicator.
                await WeekdayAsync(other, fireType: 1);
                break;
            case "DEPENDENT_HAS_NO_SCHEDULE_TRIGGER":
                // The host gets a condition on the second indicator, which has no schedule trigger
                // of its own.
                await ConditionAsync(host, other);
                break;
            case "CONDITION_TRIGGER_HAS_VALUE_BUT_NOT_COMPARE_TO_VALUE":
                // A condition with value 1.5 but no compareTo, written over a newly created
                // condition trigger through update_trigger.
                var main = JsonSerializer.Serialize(new { condition = "LessThan", dependentIndicatorId = host, value = 1.5 });
                await _server.CallAsync("update_trigger", new
                {
                    trigger_id = Id(await ConditionAsync(other, host)),
                    trigger_json = JsonSerializer.Serialize(new { fireType = 1, mainTriggerType = "SYSAFEN_DependentTrigger", mainTriggerJson = main })
                });
                break;
            case "LEGGROUP_EMPTY":
                // Adds a second leg group without legs.
                await _server.CallAsync("create_leg_group", new { strategy_id = sid, name = "Empty" });
                break;
            default: // create_leg refuses a leg-to-leg criterion without depend_leg_id
                // Inserts one leg-to-leg leg without a depend leg into each leg group of the
                // strategy, here the single group from CompleteAsync.
                await _server.ExecuteUserSqlAsync("INSERT INTO strategy_leg (leg_group_id, execution_type, option_type, criterion_name) " +
                    $"SELECT id, 'Buy', 'P', 'Leg to Leg Offset' FROM strategy_leg_group WHERE strategy_id={sid}");
                break;
        }

        // Each setup adds exactly one rule break to an otherwise valid strategy, so the violation
        // list holds just that code.
        Assert.Equal(new[] { code }, await ViolationsAsync(sid));
    }
}
