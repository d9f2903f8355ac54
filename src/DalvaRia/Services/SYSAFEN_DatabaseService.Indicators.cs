using System.Data.Common;
using MySql.Data.MySqlClient;

namespace DalvaRia.Services;

/// <summary>
/// Indicators (strategy_indicator) and their triggers (strategy_trigger).
/// </summary>
public partial class SYSAFEN_DatabaseService
{
    public Task<List<IndicatorInfo>> ListIndicatorsAsync(long strategyId)
        => QueryAsync("SELECT * FROM strategy_indicator WHERE strategy_id=@sid ORDER BY id", null, ReadIndicator, ("@sid", strategyId));

    public Task<List<TriggerInfo>> ListTriggersAsync(long indicatorId)
        => QueryAsync("SELECT * FROM strategy_trigger WHERE indicator_id=@iid ORDER BY id", null, ReadTrigger, ("@iid", indicatorId));

    private static IndicatorInfo ReadIndicator(DbDataReader r) => new()
    {
        Id = r.GetInt64("id"),
        StrategyId = r.GetInt64("strategy_id"),
        Name = r.GetString("name"),
        Type = r.GetString("type"),
        IndicatorType = r.GetString("indicator_type"),
        AccuracyMs = GetNullable<int>(r, "accuracy_ms"),
        ConfigJson = GetNullableString(r, "config_json")
    };

    private static TriggerInfo ReadTrigger(DbDataReader r) => new()
    {
        Id = r.GetInt64("id"),
        IndicatorId = r.GetInt64("indicator_id"),
        TriggerName = r.GetString("trigger_name"),
        TriggerType = GetNullableString(r, "trigger_type"),
        TriggerJson = GetNullableString(r, "trigger_json")
    };
}

public sealed class IndicatorInfo
{
    public long Id { get; set; }
    public long StrategyId { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string IndicatorType { get; set; } = "";
    public int? AccuracyMs { get; set; }
    public string? ConfigJson { get; set; }
}

public sealed class TriggerInfo
{
    public long Id { get; set; }
    public long IndicatorId { get; set; }
    public string TriggerName { get; set; } = "";
    public string? TriggerType { get; set; }
    public string? TriggerJson { get; set; }
}
