using System.Data.Common;
using MySql.Data.MySqlClient;

namespace DalvaRia.Services;

/// <summary>
/// Leg groups (strategy_leg_group) and their legs (strategy_leg).
/// </summary>
public partial class SYSAFEN_DatabaseService
{
    public Task<List<LegGroupInfo>> ListLegGroupsAsync(long strategyId)
        => QueryAsync("SELECT * FROM strategy_leg_group WHERE strategy_id=@sid ORDER BY id", null, ReadLegGroup, ("@sid", strategyId));

    public Task<List<LegInfo>> ListLegsAsync(long legGroupId)
        => QueryAsync("SELECT * FROM strategy_leg WHERE leg_group_id=@gid ORDER BY id", null, ReadLeg, ("@gid", legGroupId));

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

public sealed class LegGroupInfo
{
    public long Id { get; set; }
    public long StrategyId { get; set; }
    public string Name { get; set; } = "";
    public int Quantity { get; set; }
    public int? MinDteDays { get; set; }
    public int? MaxDteDays { get; set; }
    public decimal? StopLossPct { get; set; }
    public decimal? TakeProfitPct { get; set; }
    public bool StopLossUseHigh { get; set; }
    public int? EarlyExitMs { get; set; }
    public decimal? Slippage { get; set; }
    public string? DslExitJson { get; set; }
}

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
    public long? DependLegId { get; set; }
    public decimal? StopLossPct { get; set; }
    public decimal? TakeProfitPct { get; set; }
    public bool StopLossUseHigh { get; set; }
    public decimal? Slippage { get; set; }
    public string? DslExitJson { get; set; }
}
