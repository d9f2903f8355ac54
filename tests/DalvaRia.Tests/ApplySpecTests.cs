/*
 * Integration tests for applying, dry-running and exporting strategy specs through the server
 * tools of the SysafenServer fixture, checking both the tool responses and the rows in the user
 * schema. Spec and PulseSpec build mutable JsonObject specs that each test edits before sending
 * them through ApplyAsync. Helpers read single columns and build snapshots to compare a strategy's
 * stored rows before and after an operation. Row counts in strategy_mcp_entity_key serve as
 * evidence that rejected or dry-run calls write nothing. One test renames that table and restores
 * it in a finally block, because every test in the class shares the same database.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using static DalvaRia.Tests.SysafenServer;

namespace DalvaRia.Tests;

/// <summary>
/// xUnit creates one SysafenServer for the whole class, so rows from earlier tests remain. Each
/// test uses its own strategy key, and key-row checks compare against a count taken at the start
/// rather than against zero.
/// </summary>
public class ApplySpecTests : IClassFixture<SysafenServer>
{
    /// <summary>
    /// The shared backtest range, spliced into every strategy object below.
    /// </summary>
    private const string Dates = "\"backtest_start_date\":\"2024-01-02\",\"backtest_end_date\":\"2024-01-03\"";

    /// <summary>
    /// A DSL indicator that outputs 1 while SPX_MINUTE is above 4745 and 0 otherwise, within a
    /// 09:30–09:35 session. It also has a debug output named spx that carries the raw price.
    /// </summary>
    private const string Pulse = """
        {"key":"pulse","kind":"dsl","name":"Pulse","accuracy_ms":60000,"expect":{"series":"pulse_01"},
         "dsl_json":{"dslSpec":{"engineVersion":"1","outputType":"Int","session":{"open":"09:30","close":"09:35"},
          "expression":{"kind":"if","condition":{"kind":"binary","op":"gt","left":{"kind":"source","data_source":"SPX_MINUTE"},"right":{"kind":"const","value":4745}},
           "then":{"kind":"const","value":1},"else":{"kind":"const","value":0}},
          "debugOutputs":[{"name":"spx","outputType":"Decimal","expression":{"kind":"source","data_source":"SPX_MINUTE"}}]}}}
        """;

    /// <summary>
    /// Two trigger objects for the pulse indicator. The first is a weekday schedule at 09:32, where
    /// bitmask 62 = 2+4+8+16+32 means Monday to Friday. The second, the gate at index 1, fires when
    /// the indicator equals 1, and other tests edit or remove it.
    /// </summary>
    private const string PulseTriggers = """
        {"key":"sched","type":"weekday","indicator_key":"pulse","name":"Mo-Fr 09:32","from_date":"2024-01-02","to_date":"2024-01-03","weekday_bitmask":62,"times_of_day":["09:32"],"fire_type":3},
        {"key":"gate","type":"condition","indicator_key":"pulse","name":"Pulse == 1","dependent_indicator_key":"pulse","condition":"Equals","compare_to_value":true,"target_value":1,"fire_type":1}
        """;

    private readonly SysafenServer _server;

    public ApplySpecTests(SysafenServer server) => _server = server;

    /// <summary>Strategy, one leg group, two legs (one depending on the other), a data indicator and a weekday trigger.</summary>
    private static JsonObject Spec(string key) => (JsonObject)JsonNode.Parse($$"""
        {"version":"1","apply_mode":"merge",
         "strategy":{"key":"{{key}}","name":"Put Spread {{key}}","symbol":"SPX",{{Dates}},"trade_fee":1.0},
         "leg_groups":[{"key":"lg","name":"Spread","quantity":1,"min_dte_days":0,"max_dte_days":0,"stop_loss_pct":1.5,"stop_loss_use_high":false,"early_exit_time":"15:45"}],
         "legs":[{"key":"long_put","group_key":"lg","execution_type":"Buy","option_type":"P","criterion_name":"Leg to Leg Strike Offset","criterion_value1":-10,"depend_leg_key":"short_put"},
                 {"key":"short_put","group_key":"lg","execution_type":"Sell","option_type":"P","criterion_name":"Delta","criterion_value1":-0.10}],
         "indicators":[{"key":"spx","kind":"data","name":"SPX Price","data_source":"SPX_MINUTE","accuracy_ms":60000}],
         "triggers":[{"key":"entry","type":"weekday","indicator_key":"spx","name":"Mo-Fr 10:15","from_date":"2024-01-02","to_date":"2024-01-03","weekday_bitmask":62,"times_of_day":["10:15"],"fire_type":3}]}
        """)!;

    /// <summary>
    /// Has no apply_mode and no legs, so the parser leaves ApplyMode null and the leg lists empty.
    /// </summary>
    private static JsonObject PulseSpec(string key) => (JsonObject)JsonNode.Parse($$"""
        {"version":"1","strategy":{"key":"{{key}}","name":"Pulse {{key}}","symbol":"SPX",{{Dates}}},
         "indicators":[{{Pulse}}],"triggers":[{{PulseTriggers}}]}
        """)!;

    /// <summary>
    /// The spec is round-tripped into a JsonElement so it is sent as a JSON object; other calls in
    /// this class send spec_json as a string instead.
    /// </summary>
    private Task<JsonElement> ApplyAsync(JsonNode spec, object? context = null)
        => _server.CallAsync("apply_strategy_spec", new { spec_json = JsonSerializer.Deserialize<JsonElement>(spec.ToJsonString()), context_json = context });

    /// <summary>
    /// Counting key-map rows is how tests show that a rejected or dry-run call wrote nothing.
    /// </summary>
    private async Task<long> KeyRowsAsync() => Convert.ToInt64(await _server.ScalarAsync("SELECT COUNT(*) FROM strategy_mcp_entity_key"));

    /// <summary>
    /// Reads created.strategy_id, which is also present when nothing new was created.
    /// </summary>
    private static long StrategyId(JsonElement applied) => applied.GetProperty("created").GetProperty("strategy_id").GetInt64();

    [Fact]
    public async Task GetStrategySpecSchema_ReturnsTheContract()
    {
        var schema = (await _server.CallAsync("get_strategy_spec_schema")).GetProperty("data");

        Assert.Equal("1", schema.GetProperty("spec_version_supported").GetString());
        var mask = schema.GetProperty("triggers").GetProperty("weekday_bitmask");
        // The mask is keyed by German day abbreviations, Sunday first, with one bit per day: So =
        // 1 through Sa = 64.
        Assert.Equal(new[] { 1, 2, 4, 8, 16, 32, 64 }, new[] { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" }.Select(d => mask.GetProperty(d).GetInt32()));
    }

    [Fact]
    public async Task Apply_CreatesEverything_AndAgainCreatesNothing()
    {
        // Spec builds six entities: the strategy, one leg group, two legs, one indicator and one
        // trigger, hence created is 6.
        var first = await ApplyAsync(Spec("full"));
        Assert.True(first.GetProperty("success").GetBoolean(), first.ToString());
        Assert.Equal(6, first.GetProperty("created").GetProperty("created").GetInt32());
        var id = StrategyId(first);

        // The details text is checked for the group name and for each leg's criterion as written
        // in the spec.
        var details = (await _server.CallAsync("show_strategy_details", new { strategy_id = id })).GetProperty("details").GetProperty("details").GetString()!;
        Assert.Contains("LegGroup 'Spread'", details);
        Assert.Contains("Sell Put, Delta=-0.1", details);
        Assert.Contains("Leg to Leg Strike Offset=-10", details);
        var indicators = (await _server.CallAsync("list_indicators_and_triggers", new { strategy_id = id })).GetProperty("details").GetProperty("Indicators");
        Assert.Equal("Mo-Fr 10:15", indicators[0].GetProperty("Triggers")[0].GetProperty("TriggerName").GetString());
        // Readiness must pass for a spec-built strategy without any further edits.
        var readiness = await _server.CallAsync("validate_strategy_readiness", new { strategy_id = id });
        Assert.True(readiness.GetProperty("ok").GetBoolean(), readiness.ToString());

        // long_put is listed before short_put yet must point to it. The join counts Leg to Leg
        // legs whose depend_leg_id resolves to the Delta leg.
        var dependent = await _server.ScalarAsync($"SELECT COUNT(*) FROM strategy_leg l JOIN strategy_leg d ON d.id=l.depend_leg_id JOIN strategy_leg_group g ON g.id=l.leg_group_id WHERE g.strategy_id={id} AND l.criterion_name LIKE 'Leg to Leg%' AND d.criterion_name='Delta'");
        Assert.Equal(1L, Convert.ToInt64(dependent));

        // Re-applying the same spec must match every key to its existing row: nothing is created,
        // the strategy id stays the same and no key rows are added.
        var keys = await KeyRowsAsync();
        var second = await ApplyAsync(Spec("full"));
        Assert.Equal(0, second.GetProperty("created").GetProperty("created").GetInt32());
        Assert.Equal(id, StrategyId(second));
        Assert.Equal(keys, await KeyRowsAsync());
    }

    [Fact]
    public async Task Apply_Pulse01WithScheduleAndCondition_ComputesValuesAndDebugOutputs()
    {
        // ms_of_day 34200000 is 9.5 × 3600000, which is 09:30, and each row adds 60000, giving one
        // value per minute up to 09:35. INSERT IGNORE skips rows that would duplicate an existing
        // key.
        await _server.ExecuteDataSqlAsync("INSERT IGNORE INTO index_data (index_date,ms_of_day,index_value) VALUES "
            + "('2024-01-02',34200000,4744),('2024-01-02',34260000,4746),('2024-01-02',34320000,4747),('2024-01-02',34380000,4745),('2024-01-02',34440000,4750),('2024-01-02',34500000,4740)");

        var applied = await ApplyAsync(PulseSpec("pulse"));
        Assert.True(applied.GetProperty("success").GetBoolean(), applied.ToString());
        // The indicator id comes from details.entities, because the value tools take an indicator
        // id.
        var id = applied.GetProperty("details").GetProperty("entities").GetProperty("indicators")[0].GetProperty("id").GetInt64();

        var semantics = await _server.CallAsync("validate_strategy_semantics", new { strategy_id = StrategyId(applied) });
        Assert.True(semantics.GetProperty("ok").GetBoolean(), semantics.ToString());
        // Exactly one condition trigger, the gate, is counted.
        Assert.Equal(1, semantics.GetProperty("stats").GetProperty("conditionTriggers").GetInt32());

        // Generating values yields one row per seeded minute, six in all.
        var generated = await _server.CallAsync("generate_indicator_values", new { indicator_id = id });
        Assert.True(generated.GetProperty("ok").GetBoolean(), generated.ToString());
        Assert.Equal(6, generated.GetProperty("rows").GetInt32());
        // Each price is compared with 4745: 4744→0, 4746→1, 4747→1, 4745→0 (the comparison is
        // strictly greater), 4750→1, 4740→0.
        Assert.Equal("0,1,1,0,1,0", string.Join(",", await ColumnAsync($"SELECT CAST(value AS SIGNED) FROM indicator_value WHERE indicator_id={id} ORDER BY ts")));
        var debug = await _server.CallAsync("get_indicator_debug_values", new { indicator_id = id, debug_name = "spx" });
        // The first debug value is the 09:30 price itself.
        Assert.Equal(4744m, debug.GetProperty("data")[0].GetProperty("value").GetDecimal());
    }

    [Fact]
    public async Task Apply_Rejected_WritesNothing()
    {
        var keys = await KeyRowsAsync();
        var scheduled = PulseSpec("rejected");
        // Index 1 is the condition trigger. Giving it from_date, a field the weekday trigger uses,
        // must fail with a type-specific field error.
        scheduled["triggers"]![1]!["from_date"] = "2024-01-02";
        var invalid = await ApplyAsync(scheduled);
        Assert.Equal("SPEC_TRIGGER_FIELDS_INVALID_FOR_TYPE", Code(invalid));

        var deleting = Spec("deleting");
        // Any deletion without allow_deletes in the context is refused by policy.
        deleting["delete_legs"] = new JsonArray("x");
        var denied = await ApplyAsync(deleting);
        Assert.Equal("POLICY_DENIED", Code(denied));

        // Neither rejected call may leave key rows or a strategy named after its spec.
        Assert.Equal(keys, await KeyRowsAsync());
        Assert.Equal(0L, Convert.ToInt64(await _server.ScalarAsync("SELECT COUNT(*) FROM strategy WHERE name IN ('Pulse rejected','Put Spread deleting')")));
    }

    [Fact]
    public async Task Apply_CanonicalizedSpec_StoresTheRewriteAndWarns()
    {
        // Each edit below uses a form the server rewrites. The warnings must mention every one of
        // them, and the stored rows must show the rewritten values.
        var spec = Spec("canon");
        var strategy = spec["strategy"]!.AsObject();
        strategy.Remove("backtest_start_date");
        strategy.Remove("backtest_end_date");
        // start_date and end_date replace the backtest_ names and end up as backtestStartDate in
        // config_json.
        strategy["start_date"] = "2023-03-01";
        strategy["end_date"] = "2023-04-28";
        var trigger = spec["triggers"]![0]!.AsObject();
        trigger.Remove("weekday_bitmask");
        // Mo, Di and Mi are Monday to Wednesday, so the mask is 2 + 4 + 8 = 14, checked as
        // weekDayBitmask 14 below.
        trigger["weekdays"] = new JsonArray("Mo", "Di", "Mi");
        // A leg with quantity 0 in a second group lg0, which is only added after the leg that
        // references it.
        spec["legs"]!.AsArray().Add(JsonNode.Parse("""{"key":"none","group_key":"lg0","quantity":0,"execution_type":"Sell","option_type":"C","criterion_name":"Delta","criterion_value1":0.1}"""));
        spec["leg_groups"]!.AsArray().Add(JsonNode.Parse("""{"key":"lg0","name":"Empty","quantity":1}"""));
        // 150 must come out as 1.5, shown by the stop_loss_pct column reading 1.500000 and by the
        // warning text.
        spec["leg_groups"]![0]!["stop_loss_pct"] = 150;
        spec["indicators"]!.AsArray().Add(JsonNode.Parse("""{"key":"minute","kind":"data","name":"Minute","data_source":"SPX_MINUTE"}"""));
        // A schedule trigger whose name carries a time; the second stored trigger by id must be a
        // SYSAFEN_WeekDayTrigger that contains 10:05.
        spec["triggers"]!.AsArray().Add(JsonNode.Parse("""{"key":"at","type":"schedule","schedule":"every_minute_in_backtest_range","indicator_key":"minute","name":"Entry 10:05"}"""));

        // The context carries a user message alongside the spec.
        var applied = await ApplyAsync(spec, new { user_message = "Put Spread mit SL 150%" });
        Assert.True(applied.GetProperty("success").GetBoolean(), applied.ToString());
        var warnings = string.Join("\n", applied.GetProperty("details").GetProperty("canonicalization_warnings").EnumerateArray().Select(w => w.GetString()));
        foreach (var part in new[] { "start_date", "weekday_bitmask", "none", "lg0", "10:05", "1.5" })
            Assert.Contains(part, warnings);

        var id = StrategyId(applied);
        Assert.Contains("\"backtestStartDate\":\"2023-03-01\"", (string)(await _server.ScalarAsync($"SELECT config_json FROM strategy WHERE id={id}"))!);
        Assert.Equal("1.500000", string.Join(",", await ColumnAsync($"SELECT stop_loss_pct FROM strategy_leg_group WHERE strategy_id={id}")));
        var triggers = await ColumnAsync($"SELECT t.trigger_json FROM strategy_trigger t JOIN strategy_indicator i ON i.id=t.indicator_id WHERE i.strategy_id={id} ORDER BY t.id");
        Assert.Contains("\\u0022weekDayBitmask\\u0022:14", triggers[0]);
        Assert.Contains("SYSAFEN_WeekDayTrigger", triggers[1]);
        Assert.Contains("10:05", triggers[1]);
    }

    [Fact]
    public async Task Apply_TrivialConstGraph_ConvertsTheRootNodeIdNode()
    {
        var spec = Spec("graph");
        // Replaces the data indicator with a graph of two const nodes; only the root b is stored,
        // as a const expression with value 2.
        spec["indicators"]![0] = JsonNode.Parse("""{"key":"spx","kind":"dsl","name":"Graph","accuracy_ms":60000,"dsl_json":{"outputType":"Decimal","nodes":[{"id":"a","type":"const","value":1},{"id":"b","type":"const","value":2}],"rootNodeId":"b"}}""");

        var applied = await ApplyAsync(spec);
        Assert.True(applied.GetProperty("success").GetBoolean(), applied.ToString());
        Assert.Contains("\"expression\":{\"kind\":\"const\",\"value\":2}", (string)(await _server.ScalarAsync($"SELECT config_json FROM strategy_indicator WHERE strategy_id={StrategyId(applied)}"))!);
    }

    [Fact]
    public async Task DryRun_ReportsPreflight_WritesNothing()
    {
        var keys = await KeyRowsAsync();
        // Here spec_json is passed as a JSON string rather than as an object.
        var valid = await _server.CallAsync("dry_run_apply_strategy_spec", new { spec_json = Spec("dry").ToJsonString() });
        Assert.True(valid.GetProperty("data").GetProperty("dry_run_ok").GetBoolean(), valid.ToString());

        var spec = Spec("dry");
        // The dry run reports stop_loss_pct 150 as VALIDATION_ERROR, with dry_run_ok false.
        spec["leg_groups"]![0]!["stop_loss_pct"] = 150;
        var invalid = (await _server.CallAsync("dry_run_apply_strategy_spec", new { spec_json = spec.ToJsonString() })).GetProperty("data");
        Assert.False(invalid.GetProperty("dry_run_ok").GetBoolean());
        Assert.Equal("VALIDATION_ERROR", invalid.GetProperty("error_code").GetString());
        // Neither dry run adds key rows.
        Assert.Equal(keys, await KeyRowsAsync());
    }

    [Fact]
    public async Task Export_OfAppliedStrategy_ReappliesUnchanged()
    {
        var id = StrategyId(await ApplyAsync(Spec("export")));
        // A second, unrelated strategy exists while the first one is exported.
        await ApplyAsync(PulseSpec("export"));
        // The snapshot includes row ids, so re-applying must update rows in place rather than
        // recreate them.
        var before = await SnapshotAsync(id);

        var spec = (await _server.CallAsync("export_strategy_spec", new { strategy_id = id })).GetProperty("details");
        // Every entity came from a spec key, so no fallback keys are generated.
        Assert.Empty(spec.GetProperty("generated_keys").EnumerateArray());
        var longPut = spec.GetProperty("spec").GetProperty("legs").EnumerateArray().Single(l => l.GetProperty("key").GetString() == "long_put");
        // The dependency is exported by key, not by row id.
        Assert.Equal("short_put", longPut.GetProperty("depend_leg_key").GetString());

        // The exported spec is applied back unchanged.
        var again = await ApplyAsync(JsonNode.Parse(spec.GetProperty("spec").GetRawText())!);
        Assert.True(again.GetProperty("success").GetBoolean(), again.ToString());
        Assert.Equal(0, again.GetProperty("created").GetProperty("created").GetInt32());
        Assert.Equal(before, await SnapshotAsync(id));
    }

    [Fact]
    public async Task Export_OfToolMadeStrategy_StoresFallbackKeys()
    {
        // Entities made with the plain tools have no spec keys until export assigns strategy_,
        // indicator_ and trigger_ keys built from their ids.
        var id = Id(await _server.CallAsync("create_strategy", new { name = "Tool made", backtest_start_date = "2024-01-02", backtest_end_date = "2024-01-03" }));
        var ind = Id(await _server.CallAsync("create_data_indicator", new { strategy_id = id, name = "SPX", data_source = "SPX_MINUTE" }));
        var trig = Id(await _server.CallAsync("create_weekday_trigger", new { indicator_id = ind, name = "10:15", from_date = "2024-01-02", to_date = "2024-01-03", weekday_bitmask = 62, times_of_day = "10:15" }));

        var export = (await _server.CallAsync("export_strategy_spec", new { strategy_id = id })).GetProperty("details");
        Assert.Equal(new[] { $"strategy_{id}", $"indicator_{ind}", $"trigger_{trig}" }, export.GetProperty("generated_keys").EnumerateArray().Select(k => k.GetString()));
        // The generated keys are stored in the key map, so re-applying the exported spec matches
        // the existing rows and creates nothing.
        Assert.Equal(3L, Convert.ToInt64(await _server.ScalarAsync($"SELECT COUNT(*) FROM strategy_mcp_entity_key WHERE entity_key IN ('strategy_{id}','indicator_{ind}','trigger_{trig}')")));

        var again = await ApplyAsync(JsonNode.Parse(export.GetProperty("spec").GetRawText())!);
        Assert.True(again.GetProperty("success").GetBoolean(), again.ToString());
        Assert.Equal(0, again.GetProperty("created").GetProperty("created").GetInt32());
    }

    [Fact]
    public async Task Export_OfEveryMinuteWhenTrueTrigger_ExportsInterval()
    {
        var id = Id(await _server.CallAsync("create_strategy", new { name = "Minute gate", backtest_start_date = "2024-01-02", backtest_end_date = "2024-01-03" }));
        var ind = Id(await _server.CallAsync("create_data_indicator", new { strategy_id = id, name = "SPX", data_source = "SPX_MINUTE" }));
        // min_gap_minutes 5 is exported as interval_ms 300000 = 5 × 60000. It wraps an inner
        // weekday trigger that covers the 09:30–09:35 session on Monday to Friday (62).
        await _server.CallAsync("create_every_minute_when_true_trigger", new { indicator_id = ind, name = "Gate", min_gap_minutes = 5, session_start = "09:30", session_end = "09:35" });

        var export = (await _server.CallAsync("export_strategy_spec", new { strategy_id = id })).GetProperty("details").GetProperty("spec");
        var trigger = JsonNode.Parse(export.GetProperty("triggers")[0].GetRawText())!;
        Assert.Equal(("interval", "weekday", 300000, 3), ((string?)trigger["type"], (string?)trigger["inner_type"], (int?)trigger["interval_ms"], (int?)trigger["fire_type"]));
        // DeepEquals compares the inner object by structure, so property order does not matter.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse("""{"from_date":"2024-01-02","to_date":"2024-01-03","times_of_day":["09:30-09:35"],"weekday_bitmask":62,"interval_minutes":1}"""), trigger["inner"]), trigger.ToJsonString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Apply_WithoutKeyMap_ReportsSchemaOrConnection(bool reachable)
    {
        // Renaming the key table makes the schema look unmigrated; the unreachable case instead
        // connects to port 1 with a 2-second timeout.
        if (reachable)
            await _server.ExecuteUserSqlAsync("RENAME TABLE strategy_mcp_entity_key TO mcp_key_parked");
        try
        {
            // The unreachable case builds a separate client for the bad connection string and
            // leaves the shared client as it is.
            var client = reachable ? _server.Client : await _server.ConnectAsync("Server=127.0.0.1;Port=1;User ID=x;Password=y;Connection Timeout=2");
            var result = await client.CallToolAsync("apply_strategy_spec", new Dictionary<string, object?> { ["spec_json"] = Spec("nomap").ToJsonString() });
            // The first content block of the raw MCP result is text holding the JSON response.
            var code = Code(JsonDocument.Parse(((ModelContextProtocol.Protocol.TextContentBlock)result.Content[0]).Text).RootElement);
            Assert.Equal(reachable ? "SCHEMA_NOT_MIGRATED" : "DB_CONNECTION_FAILED", code);
        }
        finally
        {
            // Renaming back in finally keeps the table for the other tests even when an assertion
            // fails.
            if (reachable)
                await _server.ExecuteUserSqlAsync("RENAME TABLE mcp_key_parked TO strategy_mcp_entity_key");
        }
    }

    [Fact]
    public async Task KeyMap_DesiredStatePrunesAndDeletesCleanUpKeys()
    {
        var id = StrategyId(await ApplyAsync(Spec("prune")));
        var spec = Spec("prune");
        // With desired_state the spec is taken as complete, so leaving out long_put implies
        // deleting it.
        spec["apply_mode"] = "desired_state";
        spec["legs"]!.AsArray().RemoveAt(0);

        // Without allow_deletes, the implied deletion is refused.
        var denied = await ApplyAsync(spec);
        Assert.Equal("POLICY_DENIED", Code(denied));

        await ApplyAsync(spec, new { allow_deletes = true });
        // After the prune, only short_put keeps a leg mapping.
        Assert.Equal("short_put", string.Join(",", await ColumnAsync($"SELECT entity_key FROM strategy_mcp_entity_key WHERE strategy_id={id} AND entity_type='leg'")));

        // A minimal spec that names only the strategy key and a group to delete.
        var delete = (JsonObject)JsonNode.Parse("""{"version":"1","strategy":{"key":"prune"},"delete_leg_groups":["lg"]}""")!;
        var deleted = await ApplyAsync(delete, new { allow_deletes = true });
        Assert.Contains("1 verwaiste Key-Mappings", string.Join(" ", deleted.GetProperty("warnings").EnumerateArray().Select(w => w.GetString())));
        // LIKE 'leg%' covers both leg and leg-group mappings, and none may remain for the
        // strategy.
        Assert.Equal(0L, Convert.ToInt64(await _server.ScalarAsync($"SELECT COUNT(*) FROM strategy_mcp_entity_key WHERE strategy_id={id} AND entity_type LIKE 'leg%'")));
    }

    [Fact]
    public async Task KeyMap_StaleMappingHealsAndEnforcedIdGetsGeneratedKey()
    {
        var old = StrategyId(await ApplyAsync(Spec("stale")));
        await _server.CallAsync("delete_strategy", new { strategy_id = old });
        // After the strategy is deleted through the tool, applying the same key again gives a new
        // id and an auto-healed warning.
        var healed = await ApplyAsync(Spec("stale"));
        Assert.NotEqual(old, StrategyId(healed));
        Assert.Contains("auto-healed", healed.GetProperty("warnings").ToString());

        var tool = Id(await _server.CallAsync("create_strategy", new { name = "Enforced" }));
        // enforced_strategy_id in the context overrides the spec key ignored. The tool-made
        // strategy is used and reported with the key strategy_{id}.
        var enforced = await ApplyAsync(Spec("ignored"), new { enforced_strategy_id = tool });
        Assert.Equal(tool, StrategyId(enforced));
        Assert.Equal($"strategy_{tool}", enforced.GetProperty("details").GetProperty("strategy_key").GetString());
    }

    [Fact]
    public async Task Apply_EveryMinuteSchedule_CountsAsTimeTrigger()
    {
        var spec = Spec("minute");
        // The spec's enterprise_policy sets allow_every_minute_schedule before the schedule
        // trigger is sent.
        spec["enterprise_policy"] = JsonNode.Parse("""{"version":1,"allow_every_minute_schedule":true}""");
        spec["triggers"] = JsonNode.Parse("""[{"key":"grid","type":"schedule","schedule":"every_minute_in_backtest_range","indicator_key":"spx","name":"Grid"}]""");

        var id = StrategyId(await ApplyAsync(spec));
        var readiness = await _server.CallAsync("validate_strategy_readiness", new { strategy_id = id });
        // Readiness passes with the schedule as the only trigger.
        Assert.True(readiness.GetProperty("ok").GetBoolean(), readiness.ToString());

        var before = await SnapshotAsync(id);
        var export = (await _server.CallAsync("export_strategy_spec", new { strategy_id = id })).GetProperty("details").GetProperty("spec");
        // The export writes the schedule as the range 09:30-16:00, and re-applying that export
        // must leave the snapshot unchanged.
        Assert.Equal("09:30-16:00", export.GetProperty("triggers")[0].GetProperty("times_of_day")[0].GetString());
        var again = await ApplyAsync(JsonNode.Parse(export.GetRawText())!);
        Assert.True(again.GetProperty("success").GetBoolean(), again.ToString());
        Assert.Equal(before, await SnapshotAsync(id));
    }

    [Fact]
    public async Task Apply_Pulse01WithoutCondition_IsRepaired()
    {
        var spec = PulseSpec("repair");
        // Removes the gate condition trigger; apply must still succeed and report an AutoRepair in
        // repair_warnings.
        spec["triggers"]!.AsArray().RemoveAt(1);

        var applied = await ApplyAsync(spec);
        Assert.True(applied.GetProperty("success").GetBoolean(), applied.ToString());
        Assert.Contains("AutoRepair", applied.GetProperty("details").GetProperty("repair_warnings").ToString());
    }

    private async Task<List<string>> ColumnAsync(string sql)
    {
        // Opens a fresh connection to the user schema for each query.
        await using var conn = new MySql.Data.MySqlClient.MySqlConnection(_server.UserConnectionString);
        await conn.OpenAsync();
        await using var reader = await new MySql.Data.MySqlClient.MySqlCommand(sql, conn).ExecuteReaderAsync();
        var list = new List<string>();
        while (await reader.ReadAsync())
            list.Add(reader.IsDBNull(0) ? "" : Convert.ToString(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture)!);
        return list;
    }

    /// <summary>The strategy's rows in a comparable form.</summary>
    private async Task<string> SnapshotAsync(long id) => string.Join("|",
        string.Join("|", await ColumnAsync($"SELECT CONCAT_WS(';',name,option_symbol,config_json) FROM strategy WHERE id={id}")),
        string.Join("|", await ColumnAsync($"SELECT CONCAT_WS(';',id,name,quantity,stop_loss_pct,early_exit_ms) FROM strategy_leg_group WHERE strategy_id={id}")),
        string.Join("|", await ColumnAsync($"SELECT CONCAT_WS(';',l.id,execution_type,criterion_value1,depend_leg_id) FROM strategy_leg l JOIN strategy_leg_group g ON g.id=l.leg_group_id WHERE g.strategy_id={id}")),
        string.Join("|", await ColumnAsync($"SELECT CONCAT_WS(';',id,name,config_json) FROM strategy_indicator WHERE strategy_id={id}")),
        string.Join("|", await ColumnAsync($"SELECT CONCAT_WS(';',t.id,trigger_name,trigger_json) FROM strategy_trigger t JOIN strategy_indicator i ON i.id=t.indicator_id WHERE i.strategy_id={id}")));
}
