/*
 * Drives the strategy tools over the MCP client of the shared SysafenServer fixture. It covers the
 * tool listing, the help texts, the create, list, update, show and delete cycle of a strategy, and
 * validation of a blank name. Answers are read from JSON envelopes that put results under created,
 * details or data, depending on the tool.
 */
using System.Text.Json;
using static DalvaRia.Tests.SysafenServer;

namespace DalvaRia.Tests;

public class StrategyToolsTests : IClassFixture<SysafenServer>
{
    private readonly SysafenServer _server;

    public StrategyToolsTests(SysafenServer server) => _server = server;

    [Fact]
    public async Task ToolsList_AnswersWithTheServersTools()
    {
        var names = (await _server.Client.ListToolsAsync()).Select(t => t.Name).ToList();

        Assert.Contains("create_strategy", names);
        Assert.Contains("help_overview", names);
        Assert.Contains("list_event_types", names);
    }

    [Theory]
    [InlineData("help_overview", "Übersicht")]
    [InlineData("help_examples", "")]
    [InlineData("help_legs", "")]
    [InlineData("help_dsl", "")]
    [InlineData("help_triggers", "")]
    [InlineData("help_leg_criteria", "")]
    public async Task HelpTools_ReturnTheirTexts(string tool, string expected)
    {
        // CallTextAsync already fails the test on an error answer. The length check rejects
        // near-empty help texts, and an empty expected string matches any text.
        var text = await _server.CallTextAsync(tool);

        Assert.True(text.Length > 200, text);
        Assert.Contains(expected, text);
    }

    [Fact]
    public async Task Strategy_CreateListUpdateShowDelete()
    {
        // The lower-case symbol is stored upper-case, as the created answer shows.
        var created = await _server.CallAsync("create_strategy", new
        {
            name = "Daily Put Sell",
            symbol = "spy",
            backtest_start_date = "2023-01-02",
            backtest_end_date = "2023-06-30"
        });
        Assert.True(created.GetProperty("success").GetBoolean());
        var id = Id(created);
        Assert.Equal("SPY", created.GetProperty("created").GetProperty("symbol").GetString());

        // With only a name, the strategy gets symbol SPXW and the backtest range 2022-07-01 to
        // 2025-12-01.
        var defaults = await _server.CallAsync("create_strategy", new { name = "Defaults" });
        var defaultsId = Id(defaults);
        var created2 = defaults.GetProperty("created");
        Assert.Equal("SPXW", created2.GetProperty("symbol").GetString());
        Assert.Equal("2022-07-01", created2.GetProperty("backtest_start_date").GetString());
        Assert.Equal("2025-12-01", created2.GetProperty("backtest_end_date").GetString());

        // Other tests on the fixture add strategies too, so entries are looked up by id rather
        // than by position or count.
        var list = (await _server.CallAsync("list_strategies")).GetProperty("details").GetProperty("strategies");
        var listed = list.EnumerateArray().ToDictionary(s => s.GetProperty("id").GetInt64(), s => s.GetProperty("symbol").GetString());
        Assert.Equal("SPY", listed[id]);
        Assert.Equal("SPXW", listed[defaultsId]);

        var updated = await _server.CallAsync("update_strategy", new
        {
            strategy_id = id,
            name = "Weekly Put Sell",
            backtest_start_date = "2024-01-02",
            backtest_end_date = "2024-12-31",
            trade_fee = 2.25
        });
        Assert.True(updated.GetProperty("success").GetBoolean());
        // The name, both dates and the trade fee each count as one change, four in all.
        Assert.Equal(4, updated.GetProperty("data").GetProperty("changes").GetArrayLength());

        // The details text uses German labels, which the Contains checks match.
        var details = (await _server.CallAsync("show_strategy_details", new { strategy_id = id }))
            .GetProperty("details").GetProperty("details").GetString()!;
        Assert.Contains("Strategie: Weekly Put Sell", details);
        Assert.Contains("Backtest Start: 2024-01-02", details);
        Assert.Contains("Backtest Ende: 2024-12-31", details);
        Assert.Contains("Trade Fee: $2.25", details);

        var deleted = await _server.CallAsync("delete_strategy", new { strategy_id = defaultsId });
        Assert.True(deleted.GetProperty("data").GetProperty("deleted").GetBoolean());
        // Deleting the same strategy a second time answers NOT_FOUND.
        var again = await _server.CallAsync("delete_strategy", new { strategy_id = defaultsId });
        Assert.Equal("NOT_FOUND", Code(again));
    }

    [Fact]
    public async Task CreateStrategy_EmptyName_IsValidationError()
    {
        // A name of only whitespace counts as empty.
        var result = await _server.CallAsync("create_strategy", new { name = " " });

        Assert.False(result.GetProperty("success").GetBoolean());
        Assert.Equal("VALIDATION_ERROR", Code(result));
    }
}
