/*
 * Tests the MCP tools that build a strategy's option legs: leg groups, single legs, the quick_*
 * shortcuts and the strategy details text. Each test creates its own strategy and groups through
 * the tools, then checks the results through list_leg_groups, list_legs, show_strategy_details or
 * direct SQL on strategy_leg_group and strategy_leg. The checks cover how criterion values get
 * their sign from option type and criterion, how clear_* flags null columns, and which error codes
 * rejected calls return.
 */
using System.Text.Json;
using static DalvaRia.Tests.SysafenServer;

namespace DalvaRia.Tests;

public class LegToolsTests : IClassFixture<SysafenServer>
{
    private readonly SysafenServer _server;

    public LegToolsTests(SysafenServer server) => _server = server;

    private async Task<long> NewStrategyAsync() => Id(await _server.CallAsync("create_strategy", new { name = "Legs" }));

    private async Task<long> NewGroupAsync(long strategyId, string name = "G")
        => Id(await _server.CallAsync("create_leg_group", new { strategy_id = strategyId, name }));

    private async Task<JsonElement[]> ListLegsAsync(long groupId)
        => (await _server.CallAsync("list_legs", new { group_id = groupId })).GetProperty("data").GetProperty("legs").EnumerateArray().ToArray();

    [Fact]
    public async Task LegGroups_CreateListUpdateClearDelete()
    {
        var sid = await NewStrategyAsync();
        var plain = await NewGroupAsync(sid, "Plain");
        var full = Id(await _server.CallAsync("create_leg_group", new
        {
            strategy_id = sid, name = "Iron Condor", quantity = 2, min_dte_days = 0, max_dte_days = 7,
            stop_loss_pct = 1.5, take_profit_pct = 0.5, early_exit_ms = 57600000, slippage = 0.05
        }));
        await _server.CallAsync("quick_sell_put", new { group_id = full, delta = 0.1 });

        // list_leg_groups answers with PascalCase property names (Id, MaxDteDays), while list_legs
        // uses snake_case.
        var groups = (await _server.CallAsync("list_leg_groups", new { strategy_id = sid }))
            .GetProperty("data").GetProperty("groups").EnumerateArray().ToDictionary(g => g.GetProperty("Id").GetInt64());
        // Groups are expected in creation order, and the full group carries the leg added by
        // quick_sell_put.
        Assert.Equal(new[] { plain, full }, groups.Keys);
        Assert.Equal(7, groups[full].GetProperty("MaxDteDays").GetInt32());
        Assert.Equal(1.5m, groups[full].GetProperty("StopLossPct").GetDecimal());
        Assert.Single(groups[full].GetProperty("Legs").EnumerateArray());
        Assert.Empty(groups[plain].GetProperty("Legs").EnumerateArray());
        // early_exit_ms is checked in the table itself because the group listing is not read for
        // it here.
        Assert.Equal(57600000, Convert.ToInt32(await _server.ScalarAsync($"SELECT early_exit_ms FROM strategy_leg_group WHERE id={full}")));

        // clear_stop_loss nulls only the stop loss; the take profit set at creation is expected to
        // stay at 0.5.
        var updated = await _server.CallAsync("update_leg_group", new { group_id = full, quantity = 3, clear_stop_loss = true });
        Assert.True(updated.GetProperty("success").GetBoolean());
        var group = (await _server.CallAsync("list_leg_groups", new { strategy_id = sid }))
            .GetProperty("data").GetProperty("groups")[1];
        Assert.Equal(3, group.GetProperty("Quantity").GetInt32());
        Assert.Equal(JsonValueKind.Null, group.GetProperty("StopLossPct").ValueKind);
        Assert.Equal(0.5m, group.GetProperty("TakeProfitPct").GetDecimal());

        var deleted = await _server.CallAsync("delete_leg_group", new { group_id = full });
        Assert.True(deleted.GetProperty("success").GetBoolean());
        // Deleting a group is expected to remove its legs too, not leave rows pointing at it.
        Assert.Equal(0L, await _server.ScalarAsync($"SELECT COUNT(*) FROM strategy_leg WHERE leg_group_id={full}"));
        var left = (await _server.CallAsync("list_leg_groups", new { strategy_id = sid })).GetProperty("data").GetProperty("groups");
        Assert.Equal(plain, left.EnumerateArray().Single().GetProperty("Id").GetInt64());
    }

    [Fact]
    public async Task Legs_CreateListUpdateDelete()
    {
        var gid = await NewGroupAsync(await NewStrategyAsync());
        var shortPut = await _server.CallAsync("create_leg", new
        {
            group_id = gid, execution_type = "Sell", option_type = "P", criterion_name = "Delta", criterion_value1 = 0.10
        });
        var shortId = Id(shortPut);
        var longId = Id(await _server.CallAsync("create_leg", new
        {
            group_id = gid, execution_type = "Buy", option_type = "P", criterion_name = "Leg to Leg Strike Offset",
            criterion_value1 = 100, depend_leg_id = shortId
        }));

        var legs = await ListLegsAsync(gid);
        // A put's criterion value is stored negative: delta 0.10 becomes -0.10 and the strike
        // offset of 100 becomes -100.
        Assert.Equal(-0.10m, legs[0].GetProperty("criterion_value1").GetDecimal());
        Assert.Equal("Sell", legs[0].GetProperty("execution_type").GetString());
        Assert.Equal(-100m, legs[1].GetProperty("criterion_value1").GetDecimal());
        Assert.Equal(shortId, legs[1].GetProperty("depend_leg_id").GetInt64());

        var updated = await _server.CallAsync("update_leg", new { leg_id = shortId, criterion_value1 = 0.15, stop_loss_pct = 2.0 });
        Assert.True(updated.GetProperty("success").GetBoolean());
        legs = await ListLegsAsync(gid);
        // The update goes through the same sign rule, so 0.15 is stored as -0.15.
        Assert.Equal(-0.15m, legs[0].GetProperty("criterion_value1").GetDecimal());
        Assert.Equal(2.0m, legs[0].GetProperty("stop_loss_pct").GetDecimal());

        // The leg another leg depends on can be deleted.
        var deleted = await _server.CallAsync("delete_leg", new { leg_id = shortId });
        Assert.True(deleted.GetProperty("success").GetBoolean());
        Assert.Equal(longId, (await ListLegsAsync(gid)).Single().GetProperty("id").GetInt64());
    }

    [Fact]
    public async Task QuickTools_CreateTheirLegs()
    {
        var gid = await NewGroupAsync(await NewStrategyAsync());
        var sellPut = Id(await _server.CallAsync("quick_sell_put", new { group_id = gid, delta = 0.16, stop_loss_pct = 1.5 }));
        var sellCall = Id(await _server.CallAsync("quick_sell_call", new { group_id = gid, delta = 0.10 }));
        await _server.CallAsync("quick_buy_put", new { group_id = gid, delta = 0.05 });
        await _server.CallAsync("quick_buy_call", new { group_id = gid, delta = 0.04 });
        await _server.CallAsync("quick_protective_put", new { group_id = gid, short_put_leg_id = sellPut, offset_points = 100 });
        await _server.CallAsync("quick_protective_call", new { group_id = gid, short_call_leg_id = sellCall, offset_points = 50 });

        var legs = (await ListLegsAsync(gid)).Select(l => (
            l.GetProperty("execution_type").GetString(), l.GetProperty("option_type").GetString(),
            l.GetProperty("criterion_value1").GetDecimal(),
            l.GetProperty("depend_leg_id").ValueKind == JsonValueKind.Null ? 0 : l.GetProperty("depend_leg_id").GetInt64()));
        // Puts are stored negative and calls positive for both delta and offset. The protective
        // legs depend on the short leg whose id they were given: the put offset becomes -100 and
        // the call offset stays 50. A missing dependency reads as 0.
        Assert.Equal(new (string?, string?, decimal, long)[]
        {
            ("Sell", "P", -0.16m, 0), ("Sell", "C", 0.10m, 0), ("Buy", "P", -0.05m, 0), ("Buy", "C", 0.04m, 0),
            ("Buy", "P", -100m, sellPut), ("Buy", "C", 50m, sellCall)
        }, legs);
    }

    [Fact]
    public async Task ShowStrategyDetails_ListsGroupsAndLegs()
    {
        var sid = await NewStrategyAsync();
        var gid = await NewGroupAsync(sid, "Put Spread");
        var legId = Id(await _server.CallAsync("quick_sell_put", new { group_id = gid, delta = 0.10 }));

        var details = (await _server.CallAsync("show_strategy_details", new { strategy_id = sid }))
            .GetProperty("details").GetProperty("details").GetString()!;

        Assert.Contains("--- LegGroups (1) ---", details);
        Assert.Contains($"LegGroup 'Put Spread' (ID: {gid})", details);
        // The delta is expected in the text as -0.1, the stored negative put value.
        Assert.Contains($"- Leg {legId}: Sell Put, Delta=-0.1", details);
    }

    /// <summary>
    /// Validation cases: quantity 0, a leg-to-leg offset without depend_leg_id, a delta of 0.9, and
    /// an offset of 0 points. For ids that do not exist, updates are expected to answer NO_CHANGES
    /// while deletes answer NOT_FOUND.
    /// </summary>
    [Theory]
    [InlineData("create_leg_group", """{"strategy_id":1,"name":"G","quantity":0}""", "VALIDATION_ERROR")]
    [InlineData("create_leg", """{"group_id":1,"execution_type":"Buy","option_type":"P","criterion_name":"Leg to Leg Strike Offset","criterion_value1":100}""", "VALIDATION_ERROR")]
    [InlineData("quick_sell_put", """{"group_id":1,"delta":0.9}""", "VALIDATION_ERROR")]
    [InlineData("quick_protective_call", """{"group_id":1,"short_call_leg_id":1,"offset_points":0}""", "VALIDATION_ERROR")]
    [InlineData("update_leg_group", """{"group_id":999999,"quantity":2}""", "NO_CHANGES")]
    [InlineData("update_leg", """{"leg_id":999999,"slippage":1}""", "NO_CHANGES")]
    [InlineData("delete_leg_group", """{"group_id":999999}""", "NOT_FOUND")]
    [InlineData("delete_leg", """{"leg_id":999999}""", "NOT_FOUND")]
    public async Task RejectedCalls_AnswerTheirErrorCode(string tool, string args, string code)
    {
        var result = await _server.CallAsync(tool, JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(args));

        Assert.Equal(code, Code(result));
    }

    [Fact]
    public async Task Update_WithNothingToChange_IsNoChanges()
    {
        var gid = await NewGroupAsync(await NewStrategyAsync());
        var legId = Id(await _server.CallAsync("quick_sell_call", new { group_id = gid, delta = 0.1 }));

        // Calls with only an id and nothing to set are expected to return NO_CHANGES instead of
        // succeeding.
        var group = await _server.CallAsync("update_leg_group", new { group_id = gid });
        var leg = await _server.CallAsync("update_leg", new { leg_id = legId });

        Assert.Equal("NO_CHANGES", Code(group));
        Assert.Equal("NO_CHANGES", Code(leg));
    }

    /// <summary>
    /// Columns: option type, criterion, the two input values, the two stored values, and whether
    /// valueAdjusted is reported. Plain Delta on a put keeps -0.10. "MaxOffset maxPrice" on a put
    /// flips only value1 (50 to -50). "Closest" on a call flips both (-100, -5 to 100, 5). "premium
    /// range" keeps both. depend_leg_id is passed so the dependency criteria validate.
    /// </summary>
    [Theory]
    [InlineData("P", "Delta", -0.10, 0, -0.10, 0, false)]
    [InlineData("P", "Leg to Leg Strike MaxOffset maxPrice", 50, 0.15, -50, 0.15, true)]
    [InlineData("C", "Leg to Leg Strike Offset Closest", -100, -5, 100, 5, true)]
    [InlineData("P", "premium range", 1, 2, 1, 2, false)]
    public async Task CreateLeg_NormalisesSignsPerCriterion(string option, string criterion, double v1, double v2,
        double stored1, double stored2, bool adjusted)
    {
        var gid = await NewGroupAsync(await NewStrategyAsync());
        var created = (await _server.CallAsync("create_leg", new
        {
            group_id = gid, execution_type = "Sell", option_type = option, criterion_name = criterion,
            criterion_value1 = v1, criterion_value2 = v2, depend_leg_id = 1
        })).GetProperty("created");

        Assert.Equal(adjusted, created.GetProperty("valueAdjusted").GetBoolean());
        var leg = (await ListLegsAsync(gid)).Single();
        Assert.Equal((decimal)stored1, leg.GetProperty("criterion_value1").GetDecimal());
        // A null criterion_value2 is read as 0 so it can be compared with the stored2 column.
        Assert.Equal((decimal)stored2, leg.GetProperty("criterion_value2").ValueKind == JsonValueKind.Null
            ? 0m : leg.GetProperty("criterion_value2").GetDecimal());
    }

    [Fact]
    public async Task ClearFlags_SetColumnsNullAndUseHighFalse()
    {
        var gid = Id(await _server.CallAsync("create_leg_group", new
        {
            strategy_id = await NewStrategyAsync(), name = "G", min_dte_days = 1, max_dte_days = 2, stop_loss_pct = 1,
            take_profit_pct = 1, stop_loss_use_high = true, early_exit_ms = 1000, slippage = 1
        }));
        var legId = Id(await _server.CallAsync("create_leg", new
        {
            group_id = gid, execution_type = "Buy", option_type = "C", criterion_name = "Leg to Leg Strike Offset",
            criterion_value1 = 10, depend_leg_id = 1, stop_loss_pct = 1, take_profit_pct = 1, stop_loss_use_high = true, slippage = 1
        }));
        // dsl_exit_json is set through the update tools here so that the clear flag below has a
        // value to remove.
        await _server.CallAsync("update_leg_group", new { group_id = gid, dsl_exit_json = "{}" });
        await _server.CallAsync("update_leg", new { leg_id = legId, dsl_exit_json = "{}" });

        await _server.CallAsync("update_leg_group", new
        {
            group_id = gid, clear_min_dte = true, clear_max_dte = true, clear_stop_loss = true, clear_take_profit = true,
            clear_stop_loss_use_high = true, clear_early_exit = true, clear_slippage = true, clear_dsl_exit_json = true
        });
        await _server.CallAsync("update_leg", new
        {
            leg_id = legId, clear_depend_leg = true, clear_stop_loss = true, clear_take_profit = true,
            clear_stop_loss_use_high = true, clear_slippage = true, clear_dsl_exit_json = true
        });

        // CONCAT_WS skips NULLs, so "0/0" means every cleared column on the group and on the leg
        // is NULL and only stop_loss_use_high is left on each side, set to 0 (false) rather than
        // NULL.
        Assert.Equal("0/0", await _server.ScalarAsync(
            $"SELECT CONCAT((SELECT CONCAT_WS(',', min_dte_days, max_dte_days, stop_loss_pct, take_profit_pct, early_exit_ms, slippage, dsl_exit_json, stop_loss_use_high) FROM strategy_leg_group WHERE id={gid}), '/', " +
            $"(SELECT CONCAT_WS(',', depend_leg_id, stop_loss_pct, take_profit_pct, slippage, dsl_exit_json, stop_loss_use_high) FROM strategy_leg WHERE id={legId}))"));
    }
}
