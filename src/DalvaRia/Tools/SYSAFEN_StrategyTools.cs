/*
 * Exposes backtest strategies as MCP tools that list, create, delete, update and display them.
 * Every tool works through the shared `SYSAFEN_DatabaseService` and returns the string that
 * `SYSAFEN_ToolResult.Ok` or `Error` builds. A strategy's settings live in one JSON text with the
 * keys `backtestStartDate`, `backtestEndDate`, `trade_fee`, `use_margin`, `margin_value` and
 * `record_timeseries`. `create_strategy` writes these keys, `update_strategy` merges changed
 * values into the stored JSON, and `show_strategy_details` reads them back for display. Dates are
 * checked only through `TryParseDate`, and each validation error returns before anything is
 * written to the database.
 */
using DalvaRia.Services;
using ModelContextProtocol.Server;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace DalvaRia.Tools;

/// <summary>
/// The SDK exposes each method marked `McpServerTool` under its given `Name`, and the German
/// `Description` texts describe the tools and their parameters to the caller.
/// </summary>
[McpServerToolType]
public class SYSAFEN_StrategyTools
{
    /// <summary>
    /// The database service is the class's only state, and every tool method reads or writes
    /// through it.
    /// </summary>
    private readonly SYSAFEN_DatabaseService _db;

    public SYSAFEN_StrategyTools(SYSAFEN_DatabaseService db)
    {
        _db = db;
    }

    [McpServerTool(Name = "list_strategies")]
    [Description("Listet alle vorhandenen Backtest-Strategien auf. Zeigt ID, Name, Symbol, Settings-Status und Erstellungsdatum.")]
    public async Task<string> ListStrategies()
    {
        // The strategy list is fetched in full and then projected; nothing is filtered here.
        var strategies = await _db.ListStrategiesAsync();

        // An empty database still returns the same shape, a `strategies` array that is empty, so
        // callers need no special case.
        if (strategies.Count == 0)
            return SYSAFEN_ToolResult.Ok("strategy_list", null, null, null, null, null, new { strategies = Array.Empty<object>() });

        // `has_settings` only reports whether `ConfigJson` is non-empty; the JSON is not parsed.
        // `created_at` keeps just the date part.
        var items = strategies.Select(s => new
        {
            id = s.Id,
            name = s.Name,
            symbol = s.OptionSymbol,
            has_settings = !string.IsNullOrEmpty(s.ConfigJson),
            created_at = s.CreatedAt.ToString("yyyy-MM-dd")
        }).ToArray();

        return SYSAFEN_ToolResult.Ok("strategy_list", null, null, null, null, null, new { strategies = items });
    }

    [McpServerTool(Name = "create_strategy")]
    [Description(@"Erstellt eine neue Backtest-Strategie. Nach dem Erstellen müssen LegGroups, Legs und Trigger hinzugefügt werden.

ENTERPRISE:
- backtest_start_date/backtest_end_date sind optional. Wenn nicht angegeben, werden Defaults verwendet.
- symbol ist optional. Wenn nicht angegeben, wird 'SPXW' verwendet.")]
    public async Task<string> CreateStrategy(
        [Description("Name der Strategie, z.B. 'Daily Put Sell 10 Delta'")] string name,
        [Description("Options-Symbol, z.B. 'SPY', 'QQQ', 'SPXW' (optional, Default: SPXW)")] string? symbol = null,
        [Description("Backtest Startdatum im Format 'YYYY-MM-DD', z.B. '2022-07-01' (optional, Default: 2022-07-01)")] string? backtest_start_date = null,
        [Description("Backtest Enddatum im Format 'YYYY-MM-DD', z.B. '2023-01-01' (optional, Default: 2025-12-01)")] string? backtest_end_date = null,
        [Description("Handelsgebühr pro Trade in USD (Default: 1.5)")] decimal trade_fee = 1.5m,
        [Description("Ob Margin berechnet werden soll (Default: false)")] bool use_margin = false,
        [Description("Margin-Wert falls use_margin=true (optional)")] decimal? margin_value = null,
        [Description("Ob Zeitserien für Charts aufgezeichnet werden (Default: true)")] bool record_timeseries = true)
    {
        // Defaults are applied before validation, so a missing or blank symbol or date becomes
        // `SPXW`, `2022-07-01` or `2025-12-01`; given values are trimmed.
        symbol = string.IsNullOrWhiteSpace(symbol) ? "SPXW" : symbol.Trim();
        backtest_start_date = string.IsNullOrWhiteSpace(backtest_start_date) ? "2022-07-01" : backtest_start_date.Trim();
        backtest_end_date = string.IsNullOrWhiteSpace(backtest_end_date) ? "2025-12-01" : backtest_end_date.Trim();

        if (string.IsNullOrWhiteSpace(name))
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Name darf nicht leer sein.", null);
        if (string.IsNullOrWhiteSpace(symbol))
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Symbol darf nicht leer sein.", null);

        // Only 'YYYY-MM-DD' passes, so the trimmed input stored in config is a normalized date.
        if (!TryParseDate(backtest_start_date, out var startDate))
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "backtest_start_date muss im Format 'YYYY-MM-DD' sein.", new { backtest_start_date });

        // Parsing needs exactly four-digit year, month and day, so '2023-1-5' fails while
        // '2023-01-05' passes.
        if (!TryParseDate(backtest_end_date, out var endDate))
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "backtest_end_date muss im Format 'YYYY-MM-DD' sein.", new { backtest_end_date });

        // Equal dates are rejected too: start and end both '2023-01-01' give `endDate <=
        // startDate` and a validation error.
        if (endDate <= startDate)
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "backtest_end_date muss nach backtest_start_date liegen.", new { backtest_start_date, backtest_end_date });

        // The dates go into the config as the trimmed text the caller sent, not as reformatted
        // `DateTime` values. `margin_value` is stored even when `use_margin` is false.
        var configJson = JsonSerializer.Serialize(new
        {
            backtestStartDate = backtest_start_date,
            backtestEndDate = backtest_end_date,
            trade_fee = trade_fee,
            use_margin = use_margin,
            margin_value = margin_value,
            record_timeseries = record_timeseries
        });

        // The symbol is stored in upper case, so 'spy' is saved as 'SPY'. The database returns the
        // new strategy's id.
        var id = await _db.CreateStrategyAsync(name, symbol.ToUpperInvariant(), configJson);

        // The response echoes the values after defaults and normalization, so a caller that left
        // fields out sees what was actually used.
        return SYSAFEN_ToolResult.Ok("strategy", id, name, new
        {
            id = id,
            name,
            symbol = symbol.ToUpperInvariant(),
            backtest_start_date,
            backtest_end_date,
            trade_fee,
            use_margin,
            margin_value,
            record_timeseries
        },
        warnings: new[]
        {
            "Strategy is created but not run-ready until leg groups, legs, indicators and triggers exist."
        },
        nextActions: new[]
        {
            "create_leg_group",
            "create_leg or quick_*",
            "create_data_indicator and/or create_dsl_indicator",
            "create_weekday_trigger and create_condition_trigger",
            "validate_strategy_readiness",
            "validate_strategy_semantics"
        });
    }

    [McpServerTool(Name = "delete_strategy")]
    [Description("Löscht eine Strategie komplett. ACHTUNG: Alle zugehörigen LegGroups, Legs, Indikatoren und Trigger werden ebenfalls gelöscht!")]
    public async Task<string> DeleteStrategy(
        [Description("ID der zu löschenden Strategie")] long strategy_id)
    {
        // Whether a row existed is known only from the boolean the service returns; false becomes
        // a `NOT_FOUND` error rather than an exception.
        var deleted = await _db.DeleteStrategyAsync(strategy_id);
        if (deleted)
            return SYSAFEN_ToolResult.Ok("strategy", strategy_id, data: new { deleted = true, id = strategy_id });
        return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Strategie mit ID {strategy_id} wurde nicht gefunden.", new { strategy_id });
    }

    [McpServerTool(Name = "update_strategy")]
    [Description(@"Aktualisiert eine bestehende Strategie. Nur die angegebenen Felder werden geändert.

BEISPIEL: Backtest-Zeitraum ändern
→ update_strategy(strategy_id: 5, backtest_start_date: '2023-01-01', backtest_end_date: '2024-01-01')

BEISPIEL: Name und Trade Fee ändern
→ update_strategy(strategy_id: 5, name: 'Neue Strategie Name', trade_fee: 2.0)")]
    public async Task<string> UpdateStrategy(
        [Description("ID der zu aktualisierenden Strategie")] long strategy_id,
        [Description("Neuer Name der Strategie (optional)")] string? name = null,
        [Description("Neues Options-Symbol (optional)")] string? symbol = null,
        [Description("Neues Backtest Startdatum 'YYYY-MM-DD' (optional)")] string? backtest_start_date = null,
        [Description("Neues Backtest Enddatum 'YYYY-MM-DD' (optional)")] string? backtest_end_date = null,
        [Description("Neue Trade Fee in USD (optional)")] decimal? trade_fee = null,
        [Description("Margin-Berechnung aktivieren/deaktivieren (optional)")] bool? use_margin = null,
        [Description("Zeitserien-Aufzeichnung aktivieren/deaktivieren (optional)")] bool? record_timeseries = null)
    {
        // Get current strategy
        var allStrategies = await _db.ListStrategiesAsync();
        // The strategy is found by loading all strategies and matching the id in memory.
        var currentStrategy = allStrategies.FirstOrDefault(s => s.Id == strategy_id);
        if (currentStrategy == null)
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Strategie mit ID {strategy_id} nicht gefunden.", new { strategy_id });

        // Build new config JSON - preserve existing settings and only update what's provided
        string? newConfigJson = null;
        // Reading the stored config and re-serializing it happens only when a config field is
        // supplied; a call that changes just name or symbol passes null for the config, which
        // leaves config_json unchanged because the update skips columns whose value is null.
        if (backtest_start_date != null || backtest_end_date != null || trade_fee.HasValue || use_margin.HasValue || record_timeseries.HasValue)
        {
            // Parse existing config
            var configDict = new Dictionary<string, object>();
            if (!string.IsNullOrEmpty(currentStrategy.ConfigJson))
            {
                try
                {
                    // Stored values are kept as `JsonElement`s and written back unchanged. Keys
                    // that `update_strategy` cannot set, such as `margin_value`, therefore survive
                    // the merge.
                    var existing = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(currentStrategy.ConfigJson);
                    if (existing != null)
                    {
                        foreach (var kv in existing)
                            configDict[kv.Key] = kv.Value;
                    }
                }
                catch { }
            }

            // Update with new values
            if (backtest_start_date != null)
            {
                // Each supplied date is checked before it replaces the stored one. A bad date
                // returns here, so nothing of this call is saved.
                if (!TryParseDate(backtest_start_date, out var _))
                    return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "backtest_start_date muss im Format 'YYYY-MM-DD' sein.", new { backtest_start_date });
                configDict["backtestStartDate"] = backtest_start_date;
            }
            if (backtest_end_date != null)
            {
                if (!TryParseDate(backtest_end_date, out var _))
                    return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "backtest_end_date muss im Format 'YYYY-MM-DD' sein.", new { backtest_end_date });
                configDict["backtestEndDate"] = backtest_end_date;
            }
            // As in create_strategy the end must lie after the start; a date not given is the stored one.
            if ((backtest_start_date != null || backtest_end_date != null)
                && TryParseDate(configDict.GetValueOrDefault("backtestStartDate")?.ToString(), out var newStart)
                && TryParseDate(configDict.GetValueOrDefault("backtestEndDate")?.ToString(), out var newEnd) && newEnd <= newStart)
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "backtest_end_date muss nach backtest_start_date liegen.", new { backtest_start_date, backtest_end_date });
            // New fee and flag values go in as a decimal and booleans, and they overwrite the
            // stored elements under the same keys.
            if (trade_fee.HasValue)
                configDict["trade_fee"] = trade_fee.Value;
            if (use_margin.HasValue)
                configDict["use_margin"] = use_margin.Value;
            if (record_timeseries.HasValue)
                configDict["record_timeseries"] = record_timeseries.Value;

            // The merged dictionary is written back as one JSON object. Key order and value forms
            // follow the dictionary, not the original text.
            newConfigJson = JsonSerializer.Serialize(configDict);
        }

        // Update
        var updated = await _db.UpdateStrategyAsync(strategy_id, name, symbol?.ToUpperInvariant(), newConfigJson);
        // A false result from the service becomes `NO_CHANGES`. The response message gives both
        // possible causes: all values already identical, or no values supplied.
        if (!updated)
            return SYSAFEN_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (alle Werte waren bereits identisch oder keine Werte angegeben).", new { strategy_id });

        // Build response message
        var changed = new List<string>();
        // The change list reflects which parameters were supplied, not a comparison with the
        // stored values, so repeating an existing name still lists it.
        if (name != null) changed.Add($"Name: '{name}'");
        if (symbol != null) changed.Add($"Symbol: '{symbol.ToUpperInvariant()}'");
        if (backtest_start_date != null) changed.Add($"Start: {backtest_start_date}");
        if (backtest_end_date != null) changed.Add($"Ende: {backtest_end_date}");
        // The `$` before the interpolation hole is a literal dollar sign in the text, for example
        // 'Fee: $2.0'.
        if (trade_fee.HasValue) changed.Add($"Fee: ${trade_fee}");
        if (use_margin.HasValue) changed.Add($"Margin: {use_margin}");
        if (record_timeseries.HasValue) changed.Add($"Timeseries: {record_timeseries}");

        return SYSAFEN_ToolResult.Ok("strategy", strategy_id,
            data: new { id = strategy_id, changes = changed.ToArray() });
    }

    [McpServerTool(Name = "show_strategy_details")]
    [Description("Zeigt alle Details einer Strategie: LegGroups, Legs, Indikatoren und Trigger.")]
    public async Task<string> ShowStrategyDetails(
        [Description("ID der Strategie")] long strategy_id)
    {
        // The lookup is the same in-memory search by id that `update_strategy` uses.
        var allStrategies = await _db.ListStrategiesAsync();
        var strategy = allStrategies.FirstOrDefault(s => s.Id == strategy_id);
        if (strategy == null)
            return SYSAFEN_ToolResult.Error("NOT_FOUND", $"Strategie mit ID {strategy_id} nicht gefunden.", new { strategy_id });

        // The whole report is built as one plain-text string and returned inside `data.details`,
        // not as structured fields.
        var result = $"=== Strategie: {strategy.Name} (ID: {strategy.Id}) ===\n";
        result += $"Symbol: {strategy.OptionSymbol}\n";
        result += $"Erstellt: {strategy.CreatedAt:yyyy-MM-dd HH:mm}\n";

        // --- Show Strategy Settings (from config_json) ---
        if (!string.IsNullOrEmpty(strategy.ConfigJson))
        {
            result += "\n--- Strategy Settings ---\n";
            try
            {
                // Each settings key is printed only if it is present. If a value has the wrong
                // JSON type, for example a fee stored as a string, the getter throws. Lines added
                // before that stay, and the raw config text is appended.
                var config = JsonSerializer.Deserialize<JsonElement>(strategy.ConfigJson);
                if (config.TryGetProperty("backtestStartDate", out var startDate))
                    result += $"Backtest Start: {startDate.GetString()}\n";
                if (config.TryGetProperty("backtestEndDate", out var endDate))
                    result += $"Backtest Ende: {endDate.GetString()}\n";
                if (config.TryGetProperty("trade_fee", out var fee))
                    result += $"Trade Fee: ${fee.GetDecimal()}\n";
                if (config.TryGetProperty("use_margin", out var margin))
                    result += $"Use Margin: {margin.GetBoolean()}\n";
                if (config.TryGetProperty("record_timeseries", out var recordTimeseries))
                    result += $"Record Timeseries: {recordTimeseries.GetBoolean()}\n";
            }
            catch
            {
                result += $"Config: {strategy.ConfigJson}\n";
            }
        }
        else
        {
            // An empty config is reported as a warning in the text instead of failing the tool.
            result += "\n⚠️ WARNUNG: Keine Strategy Settings (config_json ist leer)!\n";
        }

        result += "\n";

        // --- LegGroups with Legs ---
        var legGroups = await _db.ListLegGroupsAsync(strategy_id);
        // Leg groups are listed first, each followed by its legs, which are fetched with one extra
        // query per group.
        result += $"--- LegGroups ({legGroups.Count}) ---\n";

        foreach (var lg in legGroups)
        {
            result += $"\nLegGroup '{lg.Name}' (ID: {lg.Id}):\n";
            result += $"  Quantity: {lg.Quantity}\n";
            // A missing DTE bound prints as 0, so only a maximum of 7 shows as '0 - 7 Tage'.
            if (lg.MinDteDays.HasValue || lg.MaxDteDays.HasValue)
                result += $"  DTE: {lg.MinDteDays ?? 0} - {lg.MaxDteDays ?? 0} Tage\n";
            // `P2` multiplies by 100, so a stored 0.25 prints as 25.00 with the culture's percent
            // sign; leg values below use `P0`, with no decimals.
            if (lg.StopLossPct.HasValue) result += $"  StopLoss: {lg.StopLossPct:P2}\n";
            if (lg.TakeProfitPct.HasValue) result += $"  TakeProfit: {lg.TakeProfitPct:P2}\n";

            var legs = await _db.ListLegsAsync(lg.Id);
            foreach (var leg in legs)
            {
                // Only an `OptionType` of exactly 'P' is shown as Put; any other value, including
                // lower-case 'p', is shown as Call.
                var type = leg.OptionType == "P" ? "Put" : "Call";
                result += $"  - Leg {leg.Id}: {leg.ExecutionType} {type}, ";
                result += $"{leg.CriterionName}={leg.CriterionValue1}";
                // A non-zero second criterion value turns the output into a range, such as
                // 'Delta=10-20'; zero prints the first value alone.
                if (leg.CriterionValue2 != 0) result += $"-{leg.CriterionValue2}";
                if (leg.StopLossPct.HasValue) result += $", SL={leg.StopLossPct:P0}";
                if (leg.TakeProfitPct.HasValue) result += $", TP={leg.TakeProfitPct:P0}";
                result += "\n";
            }
        }

        // --- Indicators with Triggers ---
        var indicators = await _db.ListIndicatorsAsync(strategy_id);
        result += $"\n--- Indikatoren ({indicators.Count}) ---\n";

        foreach (var ind in indicators)
        {
            result += $"\nIndikator '{ind.Name}' (ID: {ind.Id}):\n";
            result += $"  Typ: {ind.Type}\n";
            if (ind.AccuracyMs.HasValue) result += $"  Genauigkeit: {ind.AccuracyMs}ms\n";

            // Triggers are fetched per indicator, and each trigger's JSON is printed raw and
            // unformatted when present.
            var triggers = await _db.ListTriggersAsync(ind.Id);
            foreach (var t in triggers)
            {
                result += $"  - Trigger '{t.TriggerName}': {t.TriggerType}\n";
                if (!string.IsNullOrEmpty(t.TriggerJson))
                    result += $"    Config: {t.TriggerJson}\n";
            }
        }

        // The report goes into `data.details`, so callers read the text from there rather than
        // from separate fields.
        return SYSAFEN_ToolResult.Ok("strategy_details", strategy_id, null, null, null, null, new { details = result });
    }

    /// <summary>A backtest date in the format 'YYYY-MM-DD', whatever the server's culture.</summary>
    private static bool TryParseDate(string? value, out DateTime date)
        => DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
}
