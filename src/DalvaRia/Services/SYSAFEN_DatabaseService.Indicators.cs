/*
 * Reads and writes a strategy's indicators and each indicator's triggers through the class's
 * shared QueryAsync, InsertAsync, UpdateAsync and ExecuteAsync helpers, with ReadIndicator and
 * ReadTrigger turning each row into an IndicatorInfo or TriggerInfo. The list and get methods take
 * no transaction and pass null, while every create, update and delete accepts an optional
 * MySqlTransaction so several writes can share one. Triggers belong to an indicator through
 * indicator_id, so a full walk is ListIndicatorsAsync for the strategy, then ListTriggersAsync for
 * each indicator.
 */
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace DalvaRia.Services;

/// <summary>
/// Indicators (strategy_indicator) and their triggers (strategy_trigger).
/// </summary>
public partial class SYSAFEN_DatabaseService
{
    /// <summary>
    /// Rows come back ordered by id.
    /// </summary>
    public Task<List<IndicatorInfo>> ListIndicatorsAsync(long strategyId)
        => QueryAsync("SELECT * FROM strategy_indicator WHERE strategy_id=@sid ORDER BY id", null, ReadIndicator, ("@sid", strategyId));

    public Task<List<TriggerInfo>> ListTriggersAsync(long indicatorId)
        => QueryAsync("SELECT * FROM strategy_trigger WHERE indicator_id=@iid ORDER BY id", null, ReadTrigger, ("@iid", indicatorId));

    /// <summary>
    /// Uses the same row reader as the list, filtered on id; FirstOrDefault yields null when no row
    /// matches.
    /// </summary>
    public async Task<IndicatorInfo?> GetIndicatorDetailAsync(long indicatorId)
        => (await QueryAsync("SELECT * FROM strategy_indicator WHERE id=@id", null, ReadIndicator, ("@id", indicatorId))).FirstOrDefault();

    /// <summary>
    /// accuracyMs is required here although ReadIndicator reads accuracy_ms as nullable; the result
    /// is the long InsertAsync returns for the new row.
    /// </summary>
    public Task<long> CreateIndicatorAsync(long strategyId, string name, string type, string indicatorType, int accuracyMs,
        string configJson, MySqlTransaction? tx = null)
        => InsertAsync("INSERT INTO strategy_indicator (strategy_id, name, type, indicator_type, accuracy_ms, config_json) " +
            "VALUES (@sid, @name, @type, @itype, @acc, @config)", tx,
            ("@sid", strategyId), ("@name", name), ("@type", type), ("@itype", indicatorType), ("@acc", accuracyMs), ("@config", configJson));

    /// <summary>
    /// There are no clear flags, so unlike the leg updates no DBNull.Value is ever passed; type and
    /// indicator_type are not among the columns this can change.
    /// </summary>
    public Task<bool> UpdateIndicatorAsync(long indicatorId, string? name = null, int? accuracyMs = null, string? configJson = null,
        MySqlTransaction? tx = null)
        => UpdateAsync("strategy_indicator", indicatorId, tx, new()
        {
            ["name"] = name,
            ["accuracy_ms"] = accuracyMs,
            ["config_json"] = configJson
        });

    /// <summary>
    /// True when a row was removed, false for an unknown id; the statement targets only the
    /// indicator row, and its key mappings are left for CleanupMcpEntityKeysForStrategyAsync.
    /// </summary>
    public async Task<bool> DeleteIndicatorAsync(long indicatorId, MySqlTransaction? tx = null)
        => await ExecuteAsync("DELETE FROM strategy_indicator WHERE id=@id", tx, ("@id", indicatorId)) > 0;

    public Task<long> CreateTriggerAsync(long indicatorId, string name, string triggerType, string triggerJson, MySqlTransaction? tx = null)
        => InsertAsync("INSERT INTO strategy_trigger (indicator_id, trigger_name, trigger_type, trigger_json) VALUES (@iid, @name, @type, @json)", tx,
            ("@iid", indicatorId), ("@name", name), ("@type", triggerType), ("@json", triggerJson));

    /// <summary>
    /// Only trigger_name and trigger_json can change; trigger_type and indicator_id keep the values
    /// CreateTriggerAsync wrote.
    /// </summary>
    public Task<bool> UpdateTriggerAsync(long triggerId, string? name = null, string? triggerJson = null, MySqlTransaction? tx = null)
        => UpdateAsync("strategy_trigger", triggerId, tx, new()
        {
            ["trigger_name"] = name,
            ["trigger_json"] = triggerJson
        });

    public async Task<bool> DeleteTriggerAsync(long triggerId, MySqlTransaction? tx = null)
        => await ExecuteAsync("DELETE FROM strategy_trigger WHERE id=@id", tx, ("@id", triggerId)) > 0;

    /// <summary>
    /// config_json and accuracy_ms go through the nullable helpers, while name, type and
    /// indicator_type use the plain getters.
    /// </summary>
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

    /// <summary>
    /// trigger_type is read as nullable even though CreateTriggerAsync always supplies a string.
    /// </summary>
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
