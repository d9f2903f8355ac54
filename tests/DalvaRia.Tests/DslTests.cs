/*
 * Tests the expression DSL end to end through MCP tools and, in DslParserTests, the parser on its
 * own. DslTests seeds two trading days of SPX minute and end-of-day rows, then lints, explains and
 * creates DSL indicators and checks the generated values minute by minute against numbers worked
 * out by hand. Values are read back straight from indicator_value in timestamp order.
 * DslParserTests parses JSON into expression trees and compares them with hand-built ones, and it
 * checks percent constants, error messages and output-type names.
 */
using System.Text.Json;
using MySql.Data.MySqlClient;
using PelviTec;
using static DalvaRia.Tests.SysafenServer;

namespace DalvaRia.Tests;

public class DslTests : IClassFixture<SysafenServer>, IAsyncLifetime
{
    private const string Session = "\"session\":{\"open\":\"09:30\",\"close\":\"09:35\"}";
    private const string Minute = "{\"kind\":\"source\",\"data_source\":\"SPX_MINUTE\"}";
    private const string Gap = "{\"kind\":\"binary\",\"op\":\"sub\","
        + "\"left\":{\"kind\":\"session_value\",\"mode\":\"session_open\",\"expr\":{\"kind\":\"source\",\"data_source\":\"SPX_EOD\",\"field\":\"open\"}},"
        + "\"right\":{\"kind\":\"session_value\",\"mode\":\"prev_session_close\",\"expr\":{\"kind\":\"source\",\"data_source\":\"SPX_EOD\",\"field\":\"close\"}}}";
    /// <summary>
    /// GapSpec is wrapped in a dslSpec object and is true when the absolute gap between today's
    /// session open and the previous session's close is more than 15.
    /// </summary>
    private const string GapSpec = "{\"dslSpec\":{\"engineVersion\":\"1\",\"outputType\":\"Bool\"," + Session
        + ",\"expression\":{\"kind\":\"binary\",\"op\":\"gt\",\"left\":{\"kind\":\"unary\",\"op\":\"abs\",\"arg\":" + Gap + "},\"right\":{\"kind\":\"const\",\"value\":15}}}}";
    /// <summary>
    /// PctSpec is a bare spec without the dslSpec wrapper; it gives the one-minute percent change
    /// of SPX_MINUTE.
    /// </summary>
    private const string PctSpec = "{\"outputType\":\"Decimal\"," + Session
        + ",\"expression\":{\"kind\":\"pct_change\",\"expr\":" + Minute + ",\"offset\":{\"minutes\":1}}}";

    // SPX_MINUTE value per grid minute 09:30-09:35 on 2024-01-02 and 2024-01-03 (NULL at 01-03 09:30 falls back to the open, 0 = missing).
    private static readonly decimal?[] V = { 4746m, 4748.5m, 4747.5m, 4745m, 4743m, 4744m, 4730m, 4734m, null, 4737m, 4734.5m, 4735m };

    private readonly SysafenServer _server;

    public DslTests(SysafenServer server) => _server = server;

    /// <summary>
    /// Seeds 2024-01-02 and 2024-01-03 with six session minutes each, plus one earlier row on
    /// 2024-01-02 at 34140000 ms that lies before the grid and is not in V. The EOD rows give the
    /// previous close that the gap needs. INSERT IGNORE lets the fixture reseed without failing on
    /// rows already present.
    /// </summary>
    public Task InitializeAsync() => _server.ExecuteDataSqlAsync("""
        INSERT IGNORE INTO index_data (index_date,ms_of_day,index_value,index_open,index_close) VALUES
        ('2024-01-02',34140000,4741,4740,4741),('2024-01-02',34200000,4746,4745,4746),('2024-01-02',34260000,4748.5,4746,4748.5),
        ('2024-01-02',34320000,4747.5,4748.5,4747.5),('2024-01-02',34380000,4745,4747.5,4745),('2024-01-02',34440000,4743,4745,4743),
        ('2024-01-02',34500000,4744,4743,4744),('2024-01-03',34200000,NULL,4730,4731),('2024-01-03',34260000,4734,4731,4734),
        ('2024-01-03',34320000,0,4734,4735.5),('2024-01-03',34380000,4737,4735.5,4737),('2024-01-03',34440000,4734.5,4737,4734.5),
        ('2024-01-03',34500000,4735,4734.5,4735);
        INSERT IGNORE INTO index_data_eod VALUES ('2023-12-29',4782.88,4769.83),('2024-01-02',4745.20,4742.83),('2024-01-03',4725.07,4704.81);
        """);

    public Task DisposeAsync() => Task.CompletedTask;

    [Fact]
    public async Task GetDslSchema_ListsTheNodes()
    {
        var schema = (await _server.CallAsync("get_dsl_schema")).GetProperty("schema");

        var nodes = schema.GetProperty("nodes").EnumerateObject().Select(p => p.Name).ToList();
        // 19 is the count of node kinds that get_dsl_schema reports; adding or removing a node
        // kind changes it.
        Assert.Equal(19, nodes.Count);
        Assert.Contains("intraday_bucket_stat", nodes);
        Assert.Contains("ImpliedVolatility", schema.GetProperty("nodes").GetProperty("option_quote").GetProperty("field_values").EnumerateArray().Select(e => e.GetString()));
    }

    /// <summary>
    /// Lint cases: the valid GapSpec, a shift with a zero offset, the unknown kind "lag", and a
    /// session open of "9:3o" with a letter in place of a digit. Each error is matched only by a
    /// fragment of the message.
    /// </summary>
    [Theory]
    [InlineData(GapSpec, true, null)]
    [InlineData("{\"expression\":{\"kind\":\"shift\",\"expr\":" + Minute + ",\"offset\":{\"minutes\":0}}}", false, "offset")]
    [InlineData("{\"expression\":{\"kind\":\"lag\",\"expr\":" + Minute + "}}", false, "Unbekannter DSL kind 'lag'")]
    [InlineData("{\"session\":{\"open\":\"9:3o\"},\"expression\":" + Minute + "}", false, "session.open")]
    public async Task LintDslJson_ReportsErrors(string spec, bool ok, string? error)
    {
        var result = await _server.CallAsync("lint_dsl_json", new { dsl_json = spec });

        Assert.Equal(ok, result.GetProperty("ok").GetBoolean());
        if (error != null)
            Assert.Contains(error, result.GetProperty("error").GetString());
    }

    [Fact]
    public async Task ExplainDslJson_ExplainsInWords()
    {
        var result = await _server.CallAsync("explain_dsl_json", new { dsl_json = GapSpec });

        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal("Bool", result.GetProperty("outputType").GetString());
        // SPX_EOD is used twice in GapSpec but is expected once, so the listed data sources are
        // distinct.
        Assert.Equal(new[] { "SPX_EOD" }, result.GetProperty("dataSources").EnumerateArray().Select(e => e.GetString()));
        Assert.Contains("15", result.GetProperty("explanation").GetString());
    }

    [Fact]
    public async Task CreateDslIndicator_GenerateValues_OnePerSessionMinute()
    {
        var strategy = await _server.CallAsync("create_strategy", new { name = "Gap", backtest_start_date = "2024-01-02", backtest_end_date = "2024-01-03" });
        var sid = Id(strategy);

        // Day 1 has no previous close; day 2: |4725.07 - 4742.83| = 17.76 > 15.
        var gap = await CreateAndGenerateAsync(sid, GapSpec);
        Assert.Equal(new decimal?[] { null, null, null, null, null, null, 1, 1, 1, 1, 1, 1 }, await ValuesAsync(gap));

        // pct_change crosses the day boundary and is null where either value is null.
        var pct = await CreateAndGenerateAsync(sid, PctSpec);
        // Percent change against the previous grid value, rounded to 12 places away from zero.
        // Index 6 (day 2 09:30, 4730) is compared with day 1's last value 4744, giving
        // (4730-4744)/4744. Index 8 is null and index 9 follows a null, so both are null.
        var expected = V.Select((v, i) => i == 0 || v == null || V[i - 1] == null ? null : (decimal?)Math.Round((v.Value - V[i - 1]!.Value) / V[i - 1]!.Value, 12, MidpointRounding.AwayFromZero));
        Assert.Equal(expected, await ValuesAsync(pct));

        // A second generate call without force_recompute is expected to write nothing and to
        // report the 12 rows already stored as skipped.
        var again = await _server.CallAsync("generate_indicator_values", new { indicator_id = pct });
        Assert.True(again.GetProperty("skipped").GetBoolean());
        Assert.Equal(12, again.GetProperty("existing_rows").GetInt32());

        // Overwriting every value with 99 shows that force_recompute really rewrites the rows: the
        // values are expected to be back to the computed ones afterwards.
        await _server.ExecuteUserSqlAsync($"UPDATE indicator_value SET value=99 WHERE indicator_id={pct}");
        var forced = await _server.CallAsync("generate_indicator_values", new { indicator_id = pct, force_recompute = true });
        Assert.False(forced.TryGetProperty("skipped", out _));
        Assert.Equal(expected, await ValuesAsync(pct));
    }

    [Fact]
    public async Task DebugOutputs_AreWrittenListedAndRead()
    {
        var debug = "[{\"name\":\"prev_day\",\"expression\":{\"kind\":\"shift\",\"expr\":" + Minute + ",\"offset\":{\"sessions\":1}}},"
            + "{\"name\":\"mean3\",\"expression\":{\"kind\":\"rolling_mean\",\"expr\":" + Minute + ",\"window\":{\"unit\":\"minute\",\"size\":3}}},"
            + "{\"name\":\"ema3\",\"expression\":{\"kind\":\"ema\",\"expr\":" + Minute + ",\"period\":3}}]";
        // PctSpec[..^1] drops the spec's closing brace, so debugOutputs lands inside dslSpec; the
        // two closing braces appended after it close dslSpec and then the outer object.
        var config = "{\"dslSpec\":" + PctSpec[..^1] + ",\"debugOutputs\":" + debug + "}}";
        var sid = Id(await _server.CallAsync("create_strategy", new { name = "Dbg", backtest_start_date = "2024-01-02", backtest_end_date = "2024-01-03" }));
        var id = Id(await _server.CallAsync("create_dsl_indicator", new { strategy_id = sid, name = "dbg", dsl_json = config }));

        var generated = await _server.CallAsync("generate_indicator_values", new { indicator_id = id });
        // 36 is three debug outputs times twelve grid minutes.
        Assert.Equal(36, generated.GetProperty("debug_rows_upserted").GetInt32());

        var outputs = (await _server.CallAsync("list_indicator_debug_outputs", new { indicator_id = id })).GetProperty("outputs").EnumerateArray().ToList();
        // The debug outputs are expected in name order, not in the order they were declared.
        Assert.Equal(new[] { "ema3", "mean3", "prev_day" }, outputs.Select(o => o.GetProperty("debug_name").GetString()));
        Assert.All(outputs, o => Assert.Equal(12, o.GetProperty("count").GetInt32()));

        // Day 2 09:30-09:31: shift by one session gives day 1's values; mean over 3 points; ema with k=0.5 seeded at the first value.
        foreach (var (name, expected) in new[] { ("prev_day", new[] { 4746m, 4748.5m }), ("mean3", new[] { 4739m, 4736m }), ("ema3", new[] { 4737.1484375m, 4735.57421875m }) })
        {
            // The names are passed with surrounding spaces and are still expected to match. Worked
            // ema3 with k = 2/(3+1) = 0.5: 4746, 4747.25, 4747.375, 4746.1875, 4744.59375,
            // 4744.296875, then 4730 gives 4737.1484375 and 4734 gives 4735.57421875. mean3 at
            // 09:30 is (4743+4744+4730)/3 = 4739, across the day boundary.
            var values = await _server.CallAsync("get_indicator_debug_values", new { indicator_id = id, debug_name = $" {name} ", from_ts = "2024-01-03T09:30:00", to_ts = "2024-01-03T09:31:00" });
            Assert.Equal(expected, values.GetProperty("data").EnumerateArray().Select(d => d.GetProperty("value").GetDecimal()));
        }

        // An indicator id that does not exist is expected to give ok false, not an exception.
        var unknown = await _server.CallAsync("generate_indicator_values", new { indicator_id = 987654 });
        Assert.False(unknown.GetProperty("ok").GetBoolean());
    }

    private async Task<long> CreateAndGenerateAsync(long strategyId, string spec)
    {
        var created = await _server.CallAsync("create_dsl_indicator", new { strategy_id = strategyId, name = "dsl", dsl_json = spec });
        var id = Id(created);
        var generated = await _server.CallAsync("generate_indicator_values", new { indicator_id = id });
        // 12 is six minutes (09:30 to 09:35 inclusive) on each of the two seeded days.
        Assert.Equal(12, generated.GetProperty("rows").GetInt32());
        Assert.Equal(12, generated.GetProperty("rows_upserted").GetInt32());
        return id;
    }

    private async Task<decimal?[]> ValuesAsync(long indicatorId)
    {
        await using var conn = new MySqlConnection(_server.UserConnectionString);
        await conn.OpenAsync();
        // Rows are ordered by ts so the array lines up with V, and null database values stay null.
        await using var reader = await new MySqlCommand($"SELECT value FROM indicator_value WHERE indicator_id={indicatorId} ORDER BY ts", conn).ExecuteReaderAsync();
        var list = new List<decimal?>();
        while (await reader.ReadAsync())
            list.Add(reader.IsDBNull(0) ? null : reader.GetDecimal(0));
        return list.ToArray();
    }
}

public class DslParserTests
{
    /// <summary>
    /// Parses straight from a JsonElement and skips the spec wrapper, so only the expression rules
    /// are tested here.
    /// </summary>
    private static SYSAFEN_DslExpression Parse(string json) => SYSAFEN_DslExpressionParser.ParseExpression(JsonDocument.Parse(json).RootElement);

    /// <summary>
    /// The source node whose field was left out; its second argument stands for that absent field.
    /// </summary>
    private static readonly SYSAFEN_DslExpression Src = new SYSAFEN_DslSourceExpression("SPX_MINUTE", null!);

    /// <summary>
    /// The rolling kind suffix becomes the rolling function ("std") and the window unit keeps its
    /// spelling. opening_range without a field keeps a null. The weekday list mixes a name and a
    /// number, and each entry sets one bit, giving 2 | 8. option_quote picks its selector type from
    /// "$type", and "mid" and "DAY" map to enum members whatever their case.
    /// </summary>
    public static TheoryData<string, SYSAFEN_DslExpression> Trees => new()
    {
        // kind ignores case; operator strings stay as written; an absent field stays null.
        { "{\"kind\":\" Binary \",\"op\":\" GT \",\"left\":{\"kind\":\"source\",\"data_source\":\"SPX_MINUTE\"},\"right\":{\"kind\":\"const\",\"value\":true}}",
            new SYSAFEN_DslBinaryExpression(" GT ", Src, new SYSAFEN_DslConstantBoolExpression(true)) },
        { "{\"kind\":\"rolling_std\",\"expr\":{\"kind\":\"source\",\"data_source\":\"SPX_MINUTE\"},\"window\":{\"unit\":\"Sessions\",\"size\":2}}",
            new SYSAFEN_DslRollingExpression("std", Src, new SYSAFEN_DslWindow("Sessions", 2)) },
        { "{\"kind\":\"opening_range\",\"expr\":{\"kind\":\"source\",\"data_source\":\"SPX_MINUTE\"},\"minutes\":15}",
            new SYSAFEN_DslOpeningRangeExpression(Src, 15, null!) },
        { "{\"kind\":\"intraday_bucket_stat\",\"data_source\":\"SPX_MINUTE\",\"metric\":\"close_minus_open\",\"from_date\":\"2024-01-02\",\"to_date\":\"2024-01-03\",\"weekday\":[\"Mon\",3]}",
            new SYSAFEN_DslIntradayBucketStatExpression("SPX_MINUTE", "close_minus_open", null, new DateOnly(2024, 1, 2), new DateOnly(2024, 1, 3), 2 | 8) },
        { "{\"kind\":\"option_quote\",\"selector\":{\"$type\":\"SYSAFEN_DslOptionSelectorByContractId\",\"ContractId\":1001},\"field\":\"mid\",\"granularity\":\"DAY\"}",
            new SYSAFEN_DslOptionQuoteExpression(new SYSAFEN_DslOptionSelectorByContractId(1001), SYSAFEN_DslOptionQuoteField.Mid, DataGranularity.Day) },
    };

    /// <summary>
    /// Assert.Equal uses Equals, so the parsed and the hand-built trees must compare by value for
    /// this to pass.
    /// </summary>
    [Theory]
    [MemberData(nameof(Trees))]
    public void ParseExpression_BuildsTheRecords(string json, SYSAFEN_DslExpression expected) => Assert.Equal(expected, Parse(json));

    [Theory]
    [InlineData("\"0.1%\"", null, 0.001)]
    [InlineData("0.5", "percent", 0.005)]
    [InlineData("\"5%\"", "%", 0.05)]
    [InlineData("\"2.5\"", "raw", 2.5)]
    public void Const_PercentIsDividedOnce(string value, string? unit, double expected)
    {
        // A percent sign in a string value or a unit of "percent" or "%" divides by 100 once: "5%"
        // with unit "%" gives 0.05, not 0.0005. "raw" keeps 2.5, and a numeric string without a
        // unit is read as a number.
        var json = "{\"kind\":\"const\",\"value\":" + value + (unit == null ? "" : ",\"unit\":\"" + unit + "\"") + "}";
        Assert.Equal(new SYSAFEN_DslConstantExpression((decimal)expected), Parse(json));
    }

    /// <summary>
    /// Each bad input is expected to throw ArgumentException, for example for a period given as the
    /// string "3" or a field outside the allowed option quote fields.
    /// </summary>
    [Theory]
    [InlineData("{\"kind\":\"lag\"}", "Unbekannter DSL kind 'lag'")]
    [InlineData("{\"op\":\"add\"}", "benötigt 'kind'")]
    [InlineData("{\"kind\":\"shift\",\"expr\":{\"kind\":\"ms_of_day\"}}", "'shift' benötigt 'offset'")]
    [InlineData("{\"kind\":\"ema\",\"expr\":{\"kind\":\"ms_of_day\"},\"period\":\"3\"}", "period muss eine ganze Zahl")]
    [InlineData("{\"kind\":\"const\",\"value\":\"abc\"}", "keine Zahl")]
    [InlineData("{\"kind\":\"option_quote\",\"selector\":{\"$type\":\"SYSAFEN_DslOptionSelectorByContractId\",\"ContractId\":1},\"field\":\"Gamma\",\"granularity\":\"MINUTE\"}", "Erlaubt: Last")]
    public void ParseExpression_Errors(string json, string message)
        => Assert.Contains(message, Assert.Throws<ArgumentException>(() => Parse(json)).Message);

    [Theory]
    [InlineData("Decimal", SYSAFEN_DslOutputType.Decimal)]
    [InlineData("bool", SYSAFEN_DslOutputType.Bool)]
    public void OutputTypeNames_Parse(string name, SYSAFEN_DslOutputType expected)
    {
        // The spec reads outputType while the debug entries read output_type and expr; both are
        // expected to accept the name in any case.
        var spec = SYSAFEN_DslSpec.ParseFromConfigJson("{\"outputType\":\"" + name + "\",\"expression\":{\"kind\":\"session_ms\"},"
            + "\"debugOutputs\":[{\"name\":\"d\",\"output_type\":\"" + name + "\",\"expr\":{\"kind\":\"session_ms\"}}]}");
        Assert.Equal(expected, spec.OutputType);
        Assert.Equal(expected, spec.DebugOutputs[0].OutputType);
    }
}
