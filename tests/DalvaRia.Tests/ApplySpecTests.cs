using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalvaRia.Tests;

public class ApplySpecTests : IClassFixture<SysafenServer>
{
    private const string Dates = "\"backtest_start_date\":\"2024-01-02\",\"backtest_end_date\":\"2024-01-03\"";

    private const string Pulse = """
        {"key":"pulse","kind":"dsl","name":"Pulse","accuracy_ms":60000,"expect":{"series":"pulse_01"},
         "dsl_json":{"dslSpec":{"engineVersion":"1","outputType":"Int","session":{"open":"09:30","close":"09:35"},
          "expression":{"kind":"if","condition":{"kind":"binary","op":"gt","left":{"kind":"source","data_source":"SPX_MINUTE"},"right":{"kind":"const","value":4745}},
           "then":{"kind":"const","value":1},"else":{"kind":"const","value":0}},
          "debugOutputs":[{"name":"spx","outputType":"Decimal","expression":{"kind":"source","data_source":"SPX_MINUTE"}}]}}}
        """;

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

    private static JsonObject PulseSpec(string key) => (JsonObject)JsonNode.Parse($$"""
        {"version":"1","strategy":{"key":"{{key}}","name":"Pulse {{key}}","symbol":"SPX",{{Dates}}},
         "indicators":[{{Pulse}}],"triggers":[{{PulseTriggers}}]}
        """)!;

    private Task<JsonElement> ApplyAsync(JsonNode spec, object? context = null)
        => _server.CallAsync("apply_strategy_spec", new { spec_json = JsonSerializer.Deserialize<JsonElement>(spec.ToJsonString()), context_json = context });

    private async Task<long> KeyRowsAsync() => Convert.ToInt64(await _server.ScalarAsync("SELECT COUNT(*) FROM strategy_mcp_entity_key"));

    private static long StrategyId(JsonElement applied) => applied.GetProperty("created").GetProperty("strategy_id").GetInt64();

    [Fact]
    public async Task GetStrategySpecSchema_ReturnsTheContract()
    {
        var schema = (await _server.CallAsync("get_strategy_spec_schema")).GetProperty("data");

        Assert.Equal("1", schema.GetProperty("spec_version_supported").GetString());
        var mask = schema.GetProperty("triggers").GetProperty("weekday_bitmask");
        Assert.Equal(new[] { 1, 2, 4, 8, 16, 32, 64 }, new[] { "So", "Mo", "Di", "Mi", "Do", "Fr", "Sa" }.Select(d => mask.GetProperty(d).GetInt32()));
    }

    [Fact]
    public async Task Apply_CreatesEverything_AndAgainCreatesNothing()
    {
        var first = await ApplyAsync(Spec("full"));
        Assert.True(first.GetProperty("success").GetBoolean(), first.ToString());
        Assert.Equal(6, first.GetProperty("created").GetProperty("created").GetInt32());
        var id = StrategyId(first);

        var details = (await _server.CallAsync("show_strategy_details", new { strategy_id = id })).GetProperty("details").GetProperty("details").GetString()!;
        Assert.Contains("LegGroup 'Spread'", details);
        Assert.Contains("Sell Put, Delta=-0.1", details);
        Assert.Contains("Leg to Leg Strike Offset=-10", details);
        var indicators = (await _server.CallAsync("list_indicators_and_triggers", new { strategy_id = id })).GetProperty("details").GetProperty("Indicators");
        Assert.Equal("Mo-Fr 10:15", indicators[0].GetProperty("Triggers")[0].GetProperty("TriggerName").GetString());
        var readiness = await _server.CallAsync("validate_strategy_readiness", new { strategy_id = id });
        Assert.True(readiness.GetProperty("ok").GetBoolean(), readiness.ToString());

        var dependent = await _server.ScalarAsync($"SELECT COUNT(*) FROM strategy_leg l JOIN strategy_leg d ON d.id=l.depend_leg_id WHERE l.criterion_name LIKE 'Leg to Leg%' AND d.criterion_name='Delta'");
        Assert.Equal(1L, Convert.ToInt64(dependent));

        var keys = await KeyRowsAsync();
        var second = await ApplyAsync(Spec("full"));
        Assert.Equal(0, second.GetProperty("created").GetProperty("created").GetInt32());
        Assert.Equal(id, StrategyId(second));
        Assert.Equal(keys, await KeyRowsAsync());
    }
}
