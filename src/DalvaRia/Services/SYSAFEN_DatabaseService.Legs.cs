/*
 * Stores a strategy's leg groups and the legs inside each group, with ReadLegGroup and ReadLeg
 * mapping rows into LegGroupInfo and LegInfo. A leg reaches its strategy only through
 * leg_group_id, which is why the key cleanup joins strategy_leg to strategy_leg_group. Both update
 * methods hand UpdateAsync a column-to-value map in which DBNull.Value, not null, is what writes
 * NULL; each clear flag wins over a value given with it, e.g. clearStopLoss true with stopLossPct
 * 5 writes NULL. Writes accept an optional transaction, while reads pass none.
 */
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace DalvaRia.Services;

/// <summary>
/// Leg groups (strategy_leg_group) and their legs (strategy_leg).
/// </summary>
public partial class SYSAFEN_DatabaseService
{
    /// <summary>
    /// Groups of one strategy, ordered by id.
    /// </summary>
    public Task<List<LegGroupInfo>> ListLegGroupsAsync(long strategyId)
        => QueryAsync("SELECT * FROM strategy_leg_group WHERE strategy_id=@sid ORDER BY id", null, ReadLegGroup, ("@sid", strategyId));

    /// <summary>
    /// Legs are fetched per group, so reading a whole strategy takes one call for each group
    /// ListLegGroupsAsync returns.
    /// </summary>
    public Task<List<LegInfo>> ListLegsAsync(long legGroupId)
        => QueryAsync("SELECT * FROM strategy_leg WHERE leg_group_id=@gid ORDER BY id", null, ReadLeg, ("@gid", legGroupId));

    /// <summary>
    /// Looks a leg up by its own id, without needing its group; null when no row matches.
    /// </summary>
    public async Task<LegInfo?> GetLegByIdAsync(long id)
        => (await QueryAsync("SELECT * FROM strategy_leg WHERE id=@id", null, ReadLeg, ("@id", id))).FirstOrDefault();

    /// <summary>
    /// quantity and stopLossUseHigh are required, while the DTE bounds, percentages, early exit,
    /// slippage and DSL exit JSON may be null; the result is the long InsertAsync returns for the
    /// new group.
    /// </summary>
    public Task<long> CreateLegGroupAsync(long strategyId, string name, int quantity, int? minDteDays, int? maxDteDays,
        decimal? stopLossPct, decimal? takeProfitPct, bool stopLossUseHigh, int? earlyExitMs, decimal? slippage,
        string? dslExitJson = null, MySqlTransaction? tx = null)
        => InsertAsync("INSERT INTO strategy_leg_group (strategy_id, name, quantity, min_dte_days, max_dte_days, stop_loss_pct, " +
            "take_profit_pct, stop_loss_use_high, early_exit_ms, slippage, dsl_exit_json) VALUES (@sid, @name, @qty, @mindte, " +
            "@maxdte, @sl, @tp, @slhigh, @early, @slip, @dsl)", tx,
            ("@sid", strategyId), ("@name", name), ("@qty", quantity), ("@mindte", minDteDays), ("@maxdte", maxDteDays),
            ("@sl", stopLossPct), ("@tp", takeProfitPct), ("@slhigh", stopLossUseHigh), ("@early", earlyExitMs),
            ("@slip", slippage), ("@dsl", dslExitJson));

    /// <summary>A null value leaves its column; a clear flag sets it to NULL (stop_loss_use_high to false).</summary>
    public Task<bool> UpdateLegGroupAsync(long id, string? name, int? quantity, int? minDteDays, int? maxDteDays,
        decimal? stopLossPct, decimal? takeProfitPct, bool? stopLossUseHigh, int? earlyExitMs, decimal? slippage,
        string? dslExitJson, bool clearMinDte, bool clearMaxDte, bool clearStopLoss, bool clearTakeProfit,
        bool clearStopLossUseHigh, bool clearEarlyExit, bool clearSlippage, bool clearDslExit, MySqlTransaction? tx = null)
        => UpdateAsync("strategy_leg_group", id, tx, new()
        {
            ["name"] = name,
            ["quantity"] = quantity,
            ["min_dte_days"] = clearMinDte ? DBNull.Value : minDteDays,
            ["max_dte_days"] = clearMaxDte ? DBNull.Value : maxDteDays,
            ["stop_loss_pct"] = clearStopLoss ? DBNull.Value : stopLossPct,
            ["take_profit_pct"] = clearTakeProfit ? DBNull.Value : takeProfitPct,
            ["stop_loss_use_high"] = clearStopLossUseHigh ? false : stopLossUseHigh,
            ["early_exit_ms"] = clearEarlyExit ? DBNull.Value : earlyExitMs,
            ["slippage"] = clearSlippage ? DBNull.Value : slippage,
            ["dsl_exit_json"] = clearDslExit ? DBNull.Value : dslExitJson
        });

    /// <summary>
    /// True only when a row was deleted. The statement names only the group; key mappings of the
    /// group and its legs are pruned later by CleanupMcpEntityKeysForStrategyAsync.
    /// </summary>
    public async Task<bool> DeleteLegGroupAsync(long id, MySqlTransaction? tx = null)
        => await ExecuteAsync("DELETE FROM strategy_leg_group WHERE id=@id", tx, ("@id", id)) > 0;

    /// <summary>
    /// dependLegId names another leg by id and may be null; criterionName is required here though
    /// ReadLeg treats criterion_name as nullable. A leg has no quantity, DTE bounds or early exit
    /// of its own; those sit on its group.
    /// </summary>
    public Task<long> CreateLegAsync(long legGroupId, string executionType, string optionType, string criterionName,
        decimal criterionValue1, decimal criterionValue2, bool highestInRange, long? dependLegId, decimal? stopLossPct,
        decimal? takeProfitPct, bool stopLossUseHigh, decimal? slippage, string? dslExitJson = null, MySqlTransaction? tx = null)
        => InsertAsync("INSERT INTO strategy_leg (leg_group_id, execution_type, option_type, criterion_name, criterion_value1, " +
            "criterion_value2, highest_in_range, depend_leg_id, stop_loss_pct, take_profit_pct, stop_loss_use_high, slippage, " +
            "dsl_exit_json) VALUES (@gid, @exec, @opt, @crit, @v1, @v2, @high, @dep, @sl, @tp, @slhigh, @slip, @dsl)", tx,
            ("@gid", legGroupId), ("@exec", executionType), ("@opt", optionType), ("@crit", criterionName),
            ("@v1", criterionValue1), ("@v2", criterionValue2), ("@high", highestInRange), ("@dep", dependLegId),
            ("@sl", stopLossPct), ("@tp", takeProfitPct), ("@slhigh", stopLossUseHigh), ("@slip", slippage), ("@dsl", dslExitJson));

    /// <summary>A null value leaves its column; a clear flag sets it to NULL (stop_loss_use_high to false).</summary>
    public Task<bool> UpdateLegAsync(long id, string? executionType, string? optionType, string? criterionName,
        decimal? criterionValue1, decimal? criterionValue2, bool? highestInRange, long? dependLegId, decimal? stopLossPct,
        decimal? takeProfitPct, bool? stopLossUseHigh, decimal? slippage, string? dslExitJson, bool clearDependLeg,
        bool clearStopLoss, bool clearTakeProfit, bool clearStopLossUseHigh, bool clearSlippage, bool clearDslExit,
        MySqlTransaction? tx = null)
        => UpdateAsync("strategy_leg", id, tx, new()
        {
            ["execution_type"] = executionType,
            ["option_type"] = optionType,
            ["criterion_name"] = criterionName,
            ["criterion_value1"] = criterionValue1,
            ["criterion_value2"] = criterionValue2,
            ["highest_in_range"] = highestInRange,
            ["depend_leg_id"] = clearDependLeg ? DBNull.Value : dependLegId,
            ["stop_loss_pct"] = clearStopLoss ? DBNull.Value : stopLossPct,
            ["take_profit_pct"] = clearTakeProfit ? DBNull.Value : takeProfitPct,
            ["stop_loss_use_high"] = clearStopLossUseHigh ? false : stopLossUseHigh,
            ["slippage"] = clearSlippage ? DBNull.Value : slippage,
            ["dsl_exit_json"] = clearDslExit ? DBNull.Value : dslExitJson
        });

    /// <summary>
    /// True when the leg row was removed, false for an unknown id.
    /// </summary>
    public async Task<bool> DeleteLegAsync(long id, MySqlTransaction? tx = null)
        => await ExecuteAsync("DELETE FROM strategy_leg WHERE id=@id", tx, ("@id", id)) > 0;

    /// <summary>
    /// stop_loss_use_high is read with GetBoolean, in line with create taking a plain bool and the
    /// update writing false rather than NULL on clear; the optional settings use the nullable
    /// helpers.
    /// </summary>
    private static LegGroupInfo ReadLegGroup(DbDataReader r) => new()
    {
        Id = r.GetInt64("id"),
        StrategyId = r.GetInt64("strategy_id"),
        Name = r.GetString("name"),
        Quantity = r.GetInt32("quantity"),
        MinDteDays = GetNullable<int>(r, "min_dte_days"),
        MaxDteDays = GetNullable<int>(r, "max_dte_days"),
        StopLossPct = GetNullable<decimal>(r, "stop_loss_pct"),
        TakeProfitPct = GetNullable<decimal>(r, "take_profit_pct"),
        StopLossUseHigh = r.GetBoolean("stop_loss_use_high"),
        EarlyExitMs = GetNullable<int>(r, "early_exit_ms"),
        Slippage = GetNullable<decimal>(r, "slippage"),
        DslExitJson = GetNullableString(r, "dsl_exit_json")
    };

    /// <summary>
    /// Both criterion values and highest_in_range are read as non-nullable, matching
    /// CreateLegAsync, which always supplies them; criterion_name and depend_leg_id may be NULL.
    /// </summary>
    private static LegInfo ReadLeg(DbDataReader r) => new()
    {
        Id = r.GetInt64("id"),
        LegGroupId = r.GetInt64("leg_group_id"),
        ExecutionType = r.GetString("execution_type"),
        OptionType = r.GetString("option_type"),
        CriterionName = GetNullableString(r, "criterion_name"),
        CriterionValue1 = r.GetDecimal("criterion_value1"),
        CriterionValue2 = r.GetDecimal("criterion_value2"),
        HighestInRange = r.GetBoolean("highest_in_range"),
        DependLegId = GetNullable<long>(r, "depend_leg_id"),
        StopLossPct = GetNullable<decimal>(r, "stop_loss_pct"),
        TakeProfitPct = GetNullable<decimal>(r, "take_profit_pct"),
        StopLossUseHigh = r.GetBoolean("stop_loss_use_high"),
        Slippage = GetNullable<decimal>(r, "slippage"),
        DslExitJson = GetNullableString(r, "dsl_exit_json")
    };
}

/// <summary>
/// One row of strategy_leg_group as ReadLegGroup fills it; a null property is a column stored as
/// NULL, whether never set or cleared by UpdateLegGroupAsync.
/// </summary>
public sealed class LegGroupInfo
{
    public long Id { get; set; }
    public long StrategyId { get; set; }
    public string Name { get; set; } = "";
    public int Quantity { get; set; }
    /// <summary>
    /// Only clearMinDte in UpdateLegGroupAsync sets this back to NULL; passing null alone leaves
    /// the stored bound.
    /// </summary>
    public int? MinDteDays { get; set; }
    public int? MaxDteDays { get; set; }
    public decimal? StopLossPct { get; set; }
    public decimal? TakeProfitPct { get; set; }
    /// <summary>
    /// Non-nullable: clearing it through UpdateLegGroupAsync writes false.
    /// </summary>
    public bool StopLossUseHigh { get; set; }
    public int? EarlyExitMs { get; set; }
    public decimal? Slippage { get; set; }
    public string? DslExitJson { get; set; }
}

/// <summary>
/// One row of strategy_leg; its strategy is found only through LegGroupId and that group's
/// StrategyId.
/// </summary>
public sealed class LegInfo
{
    public long Id { get; set; }
    public long LegGroupId { get; set; }
    public string ExecutionType { get; set; } = "";
    public string OptionType { get; set; } = "";
    public string? CriterionName { get; set; }
    public decimal CriterionValue1 { get; set; }
    public decimal CriterionValue2 { get; set; }
    public bool HighestInRange { get; set; }
    /// <summary>
    /// Id of the leg this one depends on, or null; only clearDependLeg in UpdateLegAsync sets it
    /// back to NULL.
    /// </summary>
    public long? DependLegId { get; set; }
    public decimal? StopLossPct { get; set; }
    public decimal? TakeProfitPct { get; set; }
    public bool StopLossUseHigh { get; set; }
    public decimal? Slippage { get; set; }
    public string? DslExitJson { get; set; }
}
