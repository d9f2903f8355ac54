/*
 * Holds what the spec v1 parser produces: the cloned root, the version, apply_mode and the
 * strategy's own fields. It also holds one record per leg group, leg, indicator and trigger, plus
 * the keys listed for deletion.
 */
using System.Text.Json;

namespace DalvaRia.Specs;

/// <summary>
/// Geparste Strategy-Spec Version 1. RootRaw ist die komplette Spec (geklont), die Listen sind nie null.
/// </summary>
public sealed class SYSAFEN_StrategySpecV1
{
    /// <summary>
    /// Defaults to an undefined JsonElement; the parser shown sets it to the cloned root.
    /// </summary>
    public JsonElement RootRaw { get; init; }
    public string Version { get; init; } = "1";
    public string? ApplyMode { get; init; }
    public StrategyItem Strategy { get; init; } = new();
    public IReadOnlyList<LegGroupItem> LegGroups { get; init; } = Array.Empty<LegGroupItem>();
    public IReadOnlyList<LegItem> Legs { get; init; } = Array.Empty<LegItem>();
    public IReadOnlyList<IndicatorItem> Indicators { get; init; } = Array.Empty<IndicatorItem>();
    public IReadOnlyList<TriggerItem> Triggers { get; init; } = Array.Empty<TriggerItem>();
    /// <summary>
    /// The parser fills these four lists with trimmed, non-empty keys.
    /// </summary>
    public List<string> DeleteIndicators { get; init; } = new();
    public List<string> DeleteTriggers { get; init; } = new();
    public List<string> DeleteLegGroups { get; init; } = new();
    public List<string> DeleteLegs { get; init; } = new();

    /// <summary>
    /// Each nullable value stays null when the field is absent or the reader returns nothing for
    /// it.
    /// </summary>
    public sealed class StrategyItem
    {
        public string Key { get; init; } = "";
        public string? Name { get; init; }
        public string? Symbol { get; init; }
        public string? BacktestStartDate { get; init; }
        public string? BacktestEndDate { get; init; }
        public decimal? TradeFee { get; init; }
        public bool? UseMargin { get; init; }
        public decimal? MarginValue { get; init; }
        public bool? RecordTimeseries { get; init; }
    }

    /// <summary>
    /// Raw is the item's whole element, for reading fields beyond those copied into the record.
    /// </summary>
    public sealed record LegGroupItem(JsonElement Raw, string Key, string? Name);
    public sealed record LegItem(JsonElement Raw, string Key);
    public sealed record IndicatorItem(JsonElement Raw, string Key, string? Name, string? Kind);
    public sealed record TriggerItem(JsonElement Raw, string Key, string Type, string? Name, string? IndicatorKey);
}
