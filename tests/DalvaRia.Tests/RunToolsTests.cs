/*
 * Exercises the run tools end to end through the MCP server fixture, and the run statistics
 * service in-process. RunToolsTests shares one SysafenServer per class, so strategies and queued
 * jobs from one test stay visible to the next. The trades built by Trades serve two purposes. They
 * are serialized to a file that the backtest worker stub turns into a finished run. They also feed
 * RunStatisticsRulesTests, which calls ComputeRunSummary directly with Multiplier 100 and varies
 * one setting at a time against each trade's hand-worked P&L.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using BacktestWorker;
using DalvaRia.Services;
using static DalvaRia.Tests.SysafenServer;

namespace DalvaRia.Tests;

public class RunToolsTests : IClassFixture<SysafenServer>
{
    private readonly SysafenServer _server;

    public RunToolsTests(SysafenServer server) => _server = server;

    /// <summary>
    /// Four trades on 2024-03-04 (Mon, two legs of group 201), 03-05 and 03-06 (a group trade).
    /// By hand, default toggles (cap at SL: exit prices, slippage and fees): 147, -156 (-156.5), 138, -53.
    /// </summary>
    internal static List<SYSAFEN_RunTradeInfo> Trades() => new()
    {
        Leg(101, 201, "2024-03-04", "sell", 1.20, 0.35, 0.40, 2, 3),
        Leg(102, 202, "2024-03-05", "sell", 1.00, 2.60, 2.50, 1, 1.5),
        new() { GroupRunId = 203, OpenTs = Day("2024-03-06"), ExitType = "group", OpenMid = 2.00, CloseSignedMid = 0.45, ExitPrice = 0.50, Quantity = 1, Slippage = 0.10, Fees = 2 },
        Leg(104, 201, "2024-03-04", "buy", 0.50, 0.31, 0.30, 2, 3)
    };

    /// <summary>
    /// Builds a leg trade with slippage fixed at 0.05. Worked for leg 101 (sell 2 at 1.20, exit
    /// 0.40, fees 3): (1.20 − 0.40) × 2 × 100 = 160, minus slippage 0.05 × 2 × 100 = 10, minus fees
    /// 3, gives 147. The bought leg 104 reverses the sign: (0.30 − 0.50) × 200 − 10 − 3 = −53.
    /// </summary>
    private static SYSAFEN_RunTradeInfo Leg(long legRunId, long groupRunId, string day, string exec, double openMid,
        double closeMid, double exitPrice, int qty, double fees) => new()
    {
        LegRunId = legRunId, GroupRunId = groupRunId, OpenTs = Day(day), ExecutionType = exec, ExitType = "leg",
        OpenMid = openMid, CloseMid = closeMid, ExitPrice = exitPrice, Quantity = qty, Slippage = 0.05, Fees = fees
    };

    /// <summary>
    /// Every trade opens at 10:15:00 on its day, which the time filter cases match exactly. The
    /// invariant culture keeps the parse independent of the machine's locale.
    /// </summary>
    private static DateTime Day(string day) => DateTime.Parse(day + " 10:15:00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the new strategy's id, taken from the answer's entity.id.
    /// </summary>
    private async Task<long> CreateStrategyAsync(string name)
        => Id(await _server.CallAsync("create_strategy", new { name }));

    [Fact]
    public async Task Enqueue_Duplicate_ByName()
    {
        // Both names contain "Iron Condor", which the ambiguous by-name lookup at the end of the
        // test relies on.
        var a = await CreateStrategyAsync("Iron Condor Weekly");
        var b = await CreateStrategyAsync("Iron Condor Daily");

        // A first enqueue for strategy a and user 7 is accepted with a queue position above zero.
        var first = await _server.CallAsync("enqueue_strategy_run", new { strategy_id = a, user_id = 7 });
        Assert.True(first.GetProperty("ok").GetBoolean());
        Assert.True(first.GetProperty("position").GetInt32() > 0);

        // The padded, upper-cased name resolves to "Iron Condor Daily" alone. As the asserts show,
        // the lookup trims the name, ignores case and matches a part of the strategy name.
        var byName = await _server.CallAsync("enqueue_strategy_run_by_name", new { strategy_name = " DAILY ", user_id = 7, priority = 5 });
        Assert.True(byName.GetProperty("ok").GetBoolean());
        Assert.Equal(b, byName.GetProperty("strategy").GetProperty("id").GetInt64());

        // Enqueueing the same strategy for the same user again is refused, and the answer carries
        // the id of the job already queued.
        var duplicate = await _server.CallAsync("enqueue_strategy_run", new { strategy_id = a, user_id = 7 });
        Assert.False(duplicate.GetProperty("ok").GetBoolean());
        Assert.Equal(first.GetProperty("jobId").GetInt64(), duplicate.GetProperty("jobId").GetInt64());
        // The job queued later with priority 5 sits ahead of the first job, whose position the
        // duplicate answer reports.
        Assert.True(byName.GetProperty("position").GetInt32() < duplicate.GetProperty("position").GetInt32());

        // Without user_id only jobs without one count.
        Assert.True((await _server.CallAsync("enqueue_strategy_run", new { strategy_id = a })).GetProperty("ok").GetBoolean());
        // The second call without user_id finds the job the previous line queued and is refused.
        Assert.False((await _server.CallAsync("enqueue_strategy_run", new { strategy_id = a })).GetProperty("ok").GetBoolean());

        // "iron condor" matches both strategies, so nothing is queued and both come back as
        // candidates. A blank name is refused as well.
        var ambiguous = await _server.CallAsync("enqueue_strategy_run_by_name", new { strategy_name = "iron condor" });
        Assert.False(ambiguous.GetProperty("ok").GetBoolean());
        Assert.Equal(2, ambiguous.GetProperty("candidates").GetArrayLength());
        Assert.False((await _server.CallAsync("enqueue_strategy_run_by_name", new { strategy_name = " " })).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task StandInRun_ListGetAndSummary()
    {
        var strategy = await CreateStrategyAsync("Put Spread");
        // The returned jobId is used below to read the queue row's status after the stub has run.
        var job = await _server.CallAsync("enqueue_strategy_run", new { strategy_id = strategy, priority = 100 });
        var file = Path.GetTempFileName();
        // Snake-case names and omitted default values give the file the shape the stub reads as
        // the run's trades.
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(Trades(), new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
        }));
        // Runs the next queued job of this fixture's user schema on the trades file. The asserts
        // require a run id back and the job row marked done.
        var runId = await SYSAFEN_BacktestWorkerStub.RunNextJobAsync(SysafenServer.ServerConnection, file, _server.UserSchema);
        Assert.NotNull(runId);
        Assert.Equal("done", await _server.ScalarAsync($"SELECT status FROM SYSAFEN.job_queue WHERE id={job.GetProperty("jobId").GetInt64()}"));

        // The status filter separates finished runs from running ones; the run just recorded is
        // the only finished run of this strategy.
        var runs = (await _server.CallAsync("list_runs", new { strategy_id = strategy, status = "finished" })).GetProperty("data").GetProperty("runs");
        Assert.Equal(runId, Assert.Single(runs.EnumerateArray()).GetProperty("run_id").GetInt64());
        Assert.Empty((await _server.CallAsync("list_runs", new { strategy_id = strategy, status = "running" })).GetProperty("data").GetProperty("runs").EnumerateArray());
        var run = (await _server.CallAsync("get_run", new { run_id = runId })).GetProperty("data");
        Assert.Equal("Put Spread", run.GetProperty("strategy_name").GetString());
        Assert.Equal("finished", run.GetProperty("status").GetString());

        // Daily P&L 94, -156, 138; peak 94; population sd of the days 129.474.
        var summary = (await _server.CallAsync("get_run_summary", new { run_id = runId })).GetProperty("data").GetProperty("summary");
        // totalPnL adds the per-day values 94 (147 − 53 on Monday), −156 and 138 to get 76. Leg
        // 102 gives −156.5, which rounds toward +infinity.
        Assert.Equal(76, summary.GetProperty("totalPnL").GetInt32());
        // premiumSold adds open mid × quantity × 100 over all four trades, the bought leg
        // included: 240 + 100 + 200 + 100 = 640.
        Assert.Equal(640, summary.GetProperty("premiumSold").GetDouble(), 6);
        // After the peak of 94, day two drops the running total to −62, a drawdown of −156 that
        // the last day does not deepen.
        Assert.Equal(-156, summary.GetProperty("maxDrawdown").GetInt32());
        // Mean daily P&L 76 / 3 = 25.333, divided by the population sd 129.474 and multiplied by
        // √252 ≈ 15.875, gives 3.10606.
        Assert.Equal(3.1060578, summary.GetProperty("sharpeRatio").GetDouble(), 6);
        // Groups 201 (+94) and 203 (+138) win and 202 loses, 2 of 3. Among the legs only 101 wins
        // of 101, 102 and 104, 1 of 3; the group trade 203 is not a leg.
        Assert.Equal(66.666667, summary.GetProperty("groupWinRate").GetDouble(), 5);
        Assert.Equal(33.333333, summary.GetProperty("legWinRate").GetDouble(), 5);

        // Without fees, up to 03-05: 150 - 50 = 100, then -155; groups 201 (+100) and 202 (-155).
        summary = (await _server.CallAsync("get_run_summary", new { run_id = runId, use_fees = false, use_date_filter = true, date_to = "2024-03-05" }))
            .GetProperty("data").GetProperty("summary");
        Assert.Equal(-55, summary.GetProperty("totalPnL").GetInt32());
        // Leaving out the 03-06 group trade removes its 200 from premiumSold: 240 + 100 + 100 =
        // 440.
        Assert.Equal(440, summary.GetProperty("premiumSold").GetDouble(), 6);
        Assert.Equal(-200.8875, summary.GetProperty("returnPercent").GetDouble(), 6);
        // The single loss after the peak of 100 sets the max drawdown to −155.
        Assert.Equal(-155, summary.GetProperty("maxDrawdown").GetInt32());
        // Days 100 and −155 give a mean of −27.5 and a population sd of 127.5; −27.5 / 127.5 ×
        // √252 ≈ −3.42391.
        Assert.Equal(-3.423913, summary.GetProperty("sharpeRatio").GetDouble(), 6);
        Assert.Equal(50, summary.GetProperty("groupWinRate").GetDouble(), 6);

        // An unknown run id answers NOT_FOUND, while 0 is rejected as VALIDATION_ERROR.
        Assert.Equal("NOT_FOUND", Code(await _server.CallAsync("get_run_summary", new { run_id = runId + 1000 })));
        Assert.Equal("VALIDATION_ERROR", Code(await _server.CallAsync("get_run_summary", new { run_id = 0 })));
    }

    [Fact]
    public async Task Portfolios_CrudAndRuns()
    {
        // Inserts the run row directly into the user schema with strategy_id 1 and status
        // finished. LAST_INSERT_ID in the same batch returns its id.
        var runId = Convert.ToInt64(await _server.ScalarAsync("INSERT INTO strategy_run (strategy_id, status) VALUES (1, 'finished'); SELECT LAST_INSERT_ID()"));
        // The padded name is stored trimmed, as the listing of "Alpha" shows.
        var alpha = Id(await _server.CallAsync("create_portfolio", new { name = " Alpha ", description = "first" }));
        await _server.CallAsync("create_portfolio", new { name = "Beta" });

        // The names are sorted before the comparison, so the order list_portfolios returns does
        // not matter.
        var names = (await _server.CallAsync("list_portfolios")).GetProperty("data").GetProperty("portfolios").EnumerateArray().Select(p => p.GetProperty("name").GetString());
        Assert.Equal(new[] { "Alpha", "Beta" }, names.Order());
        Assert.Equal("first", (await _server.CallAsync("get_portfolio", new { portfolio_id = alpha })).GetProperty("data").GetProperty("description").GetString());

        // clear_description sets the description to JSON null while the name changes in the same
        // call.
        Assert.True((await _server.CallAsync("update_portfolio", new { portfolio_id = alpha, name = "Gamma", clear_description = true })).GetProperty("success").GetBoolean());
        var gamma = (await _server.CallAsync("get_portfolio", new { portfolio_id = alpha })).GetProperty("data");
        Assert.Equal("Gamma", gamma.GetProperty("name").GetString());
        Assert.Equal(JsonValueKind.Null, gamma.GetProperty("description").ValueKind);

        // Adding the same run twice yields already_exists on the second call and still a single
        // listed run. Mutating portfolio tools report their flags under created.
        Assert.True((await _server.CallAsync("add_run_to_portfolio", new { portfolio_id = alpha, run_id = runId })).GetProperty("created").GetProperty("added").GetBoolean());
        Assert.True((await _server.CallAsync("add_run_to_portfolio", new { portfolio_id = alpha, run_id = runId })).GetProperty("created").GetProperty("already_exists").GetBoolean());
        var runs = (await _server.CallAsync("list_portfolio_runs", new { portfolio_id = alpha })).GetProperty("data").GetProperty("runs");
        Assert.Equal(runId, Assert.Single(runs.EnumerateArray()).GetProperty("run_id").GetInt64());
        Assert.True((await _server.CallAsync("remove_run_from_portfolio", new { portfolio_id = alpha, run_id = runId })).GetProperty("created").GetProperty("removed").GetBoolean());

        await _server.CallAsync("add_run_to_portfolio", new { portfolio_id = alpha, run_id = runId });
        // clear_portfolio_runs reports how many links it removed, one here.
        Assert.Equal(1, (await _server.CallAsync("clear_portfolio_runs", new { portfolio_id = alpha })).GetProperty("created").GetProperty("removed_count").GetInt32());
        await _server.CallAsync("add_run_to_portfolio", new { portfolio_id = alpha, run_id = runId });
        // Deleting succeeds while a run is still linked, and the portfolio then reads NOT_FOUND.
        Assert.True((await _server.CallAsync("delete_portfolio", new { portfolio_id = alpha })).GetProperty("created").GetProperty("deleted").GetBoolean());

        Assert.Equal("NOT_FOUND", Code(await _server.CallAsync("get_portfolio", new { portfolio_id = alpha })));
        Assert.Equal("VALIDATION_ERROR", Code(await _server.CallAsync("create_portfolio", new { name = "" })));
    }
}

/// <summary>
/// Checks single rules of the run statistics on the shared trades without going through the server.
/// </summary>
public class RunStatisticsRulesTests
{
    /// <summary>
    /// Computes the summary in-process with Multiplier 100, the factor the hand-worked values
    /// assume.
    /// </summary>
    private static SYSAFEN_RunSummaryResult Summary(List<SYSAFEN_RunTradeInfo> trades, SYSAFEN_RunSummarySettings settings)
        => new SYSAFEN_RunStatisticsService().ComputeRunSummary(new SYSAFEN_RunTradesPayload { Trades = trades, Multiplier = 100 }, settings);

    /// <summary>
    /// Leg 101 alone: without slippage 160 − 3 = 157, without fees 160 − 10 = 150.
    /// </summary>
    [Theory]
    [InlineData(false, true, 157)]
    [InlineData(true, false, 150)]
    public void SlippageAndFeeToggles(bool useSlippage, bool useFees, int expected)
        => Assert.Equal(expected, Summary(RunToolsTests.Trades().Take(1).ToList(),
            new SYSAFEN_RunSummarySettings { UseSlippage = useSlippage, UseFees = useFees }).TotalPnL);

    /// <summary>
    /// With the cap on, the exit price counts; otherwise the close mid does. Leg 101 at mid 0.35
    /// gives 170 − 10 − 3 = 157, and group 203 at signed mid 0.45 gives 155 − 10 − 2 = 143.
    /// </summary>
    [Theory]
    [InlineData(0, true, null, 147)]     // leg: |exit price|
    [InlineData(0, false, null, 157)]    // leg: close mid
    [InlineData(2, true, null, 138)]     // group: exit price
    [InlineData(2, false, null, 143)]    // group: signed close mid
    [InlineData(3, false, null, -51)]
    [InlineData(3, false, 0.03, -113)]   // a bought leg near worthless closes at 0
    [InlineData(3, true, 0.03, -53)]
    public void CapAtStopLoss(int trade, bool cap, double? closeMid, int expected)
    {
        var t = RunToolsTests.Trades()[trade];
        // A null closeMid keeps the trade's own value. A mid of 0.03 on the bought leg 104 is
        // valued at 0, giving (0 − 0.50) × 200 − 10 − 3 = −113, unless the cap takes the exit
        // price 0.30 and yields −53.
        t.CloseMid = closeMid ?? t.CloseMid;
        Assert.Equal(expected, Summary(new() { t }, new SYSAFEN_RunSummarySettings { CapNonOpeningLossesAtSL = cap }).TotalPnL);
    }

    /// <summary>
    /// Selecting Monday keeps 94 of the total 76. A date from 03-05 leaves −156 + 138 = −18, and
    /// 03-05 alone leaves −156.
    /// </summary>
    [Theory]
    [InlineData("1", null, null, null, 94)]               // Monday
    [InlineData("", null, null, null, 76)]                // enabled without selection: all
    [InlineData(null, "10:15:00", null, null, 76)]
    [InlineData(null, "10:15", null, null, 0)]            // exact HH:mm:ss only
    [InlineData(null, null, "2024-03-05", null, -18)]
    [InlineData(null, null, "2024-03-05", "2024-03-05", -156)]
    public void Filters(string? weekdays, string? times, string? from, string? to, int expected)
    {
        // Each filter is on only when its argument is given. An empty weekday string enables the
        // filter with an empty list, which still keeps every trade.
        var settings = new SYSAFEN_RunSummarySettings
        {
            UseWeekdayFilter = weekdays != null,
            SelectedWeekdays = (weekdays ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList(),
            UseTimeFilter = times != null,
            SelectedTimes = times == null ? new() : new() { times },
            UseDateFilter = from != null || to != null,
            DateFrom = from ?? "",
            DateTo = to ?? ""
        };
        Assert.Equal(expected, Summary(RunToolsTests.Trades(), settings).TotalPnL);
    }

    [Fact]
    public void LegCounts_ALegTradedOnTwoDaysIsOneLeg()
    {
        // The second copy of leg 101 is moved one day later, so the same leg id appears on two
        // days.
        var trades = RunToolsTests.Trades().Take(1).Concat(RunToolsTests.Trades().Take(1)).ToList();
        trades[1].OpenTs = trades[1].OpenTs!.Value.AddDays(1);
        var summary = Summary(trades, new SYSAFEN_RunSummarySettings());
        // Both copies count as one leg with one win, a leg win rate of 100.
        Assert.Equal((1, 1, 100.0), (summary.LegsTradedCount, summary.WinLegsCount, summary.LegWinRate));
    }

    /// <summary>
    /// Each trade sells at 1 and exits at 0, earning 100 before fees. With fees 0.5, 99.5 rounds to
    /// 100 per trade, 200 in all; −1.5 rounds to −1 and −1.6 to −2.
    /// </summary>
    [Theory]
    [InlineData(0.5, 2, 200)]    // 99.5 each rounds up before summing
    [InlineData(101.5, 1, -1)]   // halves toward +infinity
    [InlineData(101.6, 1, -2)]
    public void Rounding(double fees, int count, int expected)
    {
        var trades = Enumerable.Range(0, count).Select(_ => new SYSAFEN_RunTradeInfo
        {
            OpenTs = new DateTime(2024, 3, 4), ExecutionType = "sell", OpenMid = 1, ExitPrice = 0, Quantity = 1, Fees = fees
        }).ToList();
        Assert.Equal(expected, Summary(trades, new SYSAFEN_RunSummarySettings()).TotalPnL);
    }
}
