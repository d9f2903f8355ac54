/*
 * Checks only the outer shape of a strategy spec v1 JSON text and maps it into a
 * SYSAFEN_StrategySpecV1. Problems come back as a code, a message and a details object rather than
 * as exceptions. TryParseV1 parses and clones the root, then checks in turn the root kind, the
 * version, apply_mode and strategy.key, and the first failing check returns through Fail. All
 * further reading goes through the aliased spec JSON reader. Each item record keeps its raw
 * element, so later stages can read fields not extracted here.
 */
using System.Text.Json;
using R = DalvaRia.Specs.SYSAFEN_StrategySpecJsonReader;

namespace DalvaRia.Specs;

/// <summary>
/// Parser für Strategy-Spec v1. Prüft nur die Form (Objekt, version "1", strategy.key, apply_mode);
/// alles Weitere prüft der Preflight-Validator. Wirft nie.
/// </summary>
public sealed class SYSAFEN_StrategySpecParser
{
    /// <summary>
    /// Returns true with spec set and all three error outputs null. Otherwise it returns false with
    /// spec null and code, message and details describing the first check that failed.
    /// </summary>
    public bool TryParseV1(string json, out SYSAFEN_StrategySpecV1? spec, out string? code, out string? message, out object? details)
    {
        spec = null;
        code = null;
        message = null;
        details = null;

        JsonElement root;
        try
        {
            // A null input becomes an empty text, which JsonDocument.Parse rejects, so it is
            // reported as SPEC_PARSE_ERROR like any malformed JSON.
            using var doc = JsonDocument.Parse(json ?? "");
            // The clone keeps the root usable after the document is disposed at the end of this
            // block; RootRaw and every item's Raw depend on it.
            root = doc.RootElement.Clone();
        }
        catch (Exception ex)
        {
            return Fail("SPEC_PARSE_ERROR", "spec_json ist kein gültiges JSON.", new { error = ex.Message }, out code, out message, out details);
        }

        if (root.ValueKind != JsonValueKind.Object)
            return Fail("SPEC_PARSE_ERROR", "spec_json muss ein JSON-Objekt sein.", new { root_kind = root.ValueKind.ToString() }, out code, out message, out details);

        var versionEl = R.ReadAny(root, "version");
        // A numeric version is compared by its raw text and a string one after trimming. So 1, "1"
        // and " 1 " pass, while 1.0 yields "1.0" and is rejected.
        var version = versionEl?.ValueKind == JsonValueKind.Number ? versionEl.Value.GetRawText() : R.ReadString(root, "version")?.Trim();
        if (version != "1")
            return Fail("SPEC_VERSION_UNSUPPORTED", "version muss \"1\" sein.", new { version = versionEl?.GetRawText(), supported = "1" }, out code, out message, out details);

        var applyMode = R.ReadString(root, "apply_mode");
        // A missing or JSON null apply_mode passes and leaves ApplyMode null. Any other value must
        // read as a string equal to merge or desired_state after trimming and ignoring case; for
        // example " Merge " passes.
        if (R.ReadAny(root, "apply_mode") is { ValueKind: not JsonValueKind.Null } && applyMode?.Trim().ToLowerInvariant() is not ("merge" or "desired_state"))
            return Fail("SPEC_APPLY_MODE_INVALID", "apply_mode muss 'merge' oder 'desired_state' sein.", new { apply_mode = R.ReadAny(root, "apply_mode")!.Value.GetRawText() }, out code, out message, out details);

        var strategyEl = R.ReadObject(root, "strategy");
        // The key is trimmed, so a key of only spaces counts as missing; a strategy that is absent
        // or not an object also ends in SPEC_STRATEGY_KEY_MISSING.
        var key = strategyEl is null ? null : R.ReadString(strategyEl.Value, "key")?.Trim();
        if (string.IsNullOrEmpty(key))
            return Fail("SPEC_STRATEGY_KEY_MISSING", "strategy muss ein Objekt mit nicht-leerem 'key' sein.", null, out code, out message, out details);
        // Reaching this line means a key was found, so strategyEl has a value.
        var strategy = strategyEl!.Value;

        spec = new SYSAFEN_StrategySpecV1
        {
            RootRaw = root,
            Version = version,
            ApplyMode = applyMode,
            Strategy = new SYSAFEN_StrategySpecV1.StrategyItem
            {
                Key = key,
                Name = R.ReadString(strategy, "name"),
                Symbol = R.ReadString(strategy, "symbol"),
                BacktestStartDate = R.ReadString(strategy, "backtest_start_date"),
                BacktestEndDate = R.ReadString(strategy, "backtest_end_date"),
                TradeFee = R.ReadDecimal(strategy, "trade_fee"),
                UseMargin = R.ReadBool(strategy, "use_margin"),
                MarginValue = R.ReadDecimal(strategy, "margin_value"),
                RecordTimeseries = R.ReadBool(strategy, "record_timeseries")
            },
            LegGroups = R.EnumerateArray(root, "leg_groups").Select(x => new SYSAFEN_StrategySpecV1.LegGroupItem(x, Key(x), R.ReadString(x, "name"))).ToList(),
            Legs = R.EnumerateArray(root, "legs").Select(x => new SYSAFEN_StrategySpecV1.LegItem(x, Key(x))).ToList(),
            Indicators = R.EnumerateArray(root, "indicators")
                .Select(x => new SYSAFEN_StrategySpecV1.IndicatorItem(x, Key(x), R.ReadString(x, "name"), R.ReadString(x, "kind")?.Trim())).ToList(),
            Triggers = R.EnumerateArray(root, "triggers")
                .Select(x => new SYSAFEN_StrategySpecV1.TriggerItem(x, Key(x), R.ReadString(x, "type")?.Trim() ?? "", R.ReadString(x, "name"), R.ReadString(x, "indicator_key")?.Trim())).ToList(),
            DeleteIndicators = Keys(root, "delete_indicators"),
            DeleteTriggers = Keys(root, "delete_triggers"),
            DeleteLegGroups = Keys(root, "delete_leg_groups"),
            DeleteLegs = Keys(root, "delete_legs")
        };
        return true;
    }

    /// <summary>
    /// Items without a readable key still get an entry with Key ""; they are not dropped here.
    /// </summary>
    private static string Key(JsonElement x) => R.ReadString(x, "key")?.Trim() ?? "";

    /// <summary>
    /// Trims every entry and drops empty ones, so [" a ", "", "b"] gives ["a", "b"]; a missing
    /// array gives an empty list.
    /// </summary>
    private static List<string> Keys(JsonElement root, string name)
        => (R.ReadStringArray(root, name) ?? Array.Empty<string>()).Select(k => k.Trim()).Where(k => k.Length > 0).ToList();

    /// <summary>
    /// Sets all three outputs and returns false, so each check can end with a single return
    /// Fail(...).
    /// </summary>
    private static bool Fail(string c, string m, object? d, out string? code, out string? message, out object? details)
    {
        code = c;
        message = m;
        details = d;
        return false;
    }
}
