/*
 * Computes a run's summary statistics on each request instead of reading a stored summary. The
 * run's trade data is loaded through the database service, the tool arguments are copied into a
 * settings object, and the statistics service computes the summary from the two. The statistics
 * service is created in the constructor rather than injected, so each tool instance holds its own.
 * The settings object is returned with the summary, so the caller can see which toggles and
 * filters produced it.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

[McpServerToolType]
public class SYSAFEN_RunStatsTools
{
    private readonly SYSAFEN_DatabaseService _databaseService;
    private readonly SYSAFEN_RunStatisticsService _runStatisticsService;

    public SYSAFEN_RunStatsTools(SYSAFEN_DatabaseService databaseService)
    {
        _databaseService = databaseService;
        // Created directly with no constructor arguments, unlike the injected database service.
        _runStatisticsService = new SYSAFEN_RunStatisticsService();
    }

    [McpServerTool(Name = "get_run_summary")]
    [Description(@"Berechnet die Run-Statistiken (Summary) 1:1 wie im Frontend (run-analysis.js).
Settings entsprechen den UI-Toggles: use_slippage, use_fees, cap_non_opening_losses_at_sl sowie Filter.

Hinweis: Dieses Tool berechnet die Summary selbst (nicht aus summary_json), damit es exakt den UI-Parametern folgt.")]
    public async Task<string> GetRunSummary(
        [Description("Run-ID (strategy_run.id)")] long run_id,
        [Description("UseSlippage Toggle (Default: true)")] bool use_slippage = true,
        [Description("UseFees Toggle (Default: true)")] bool use_fees = true,
        [Description("CapNonOpeningLossesAtSL Toggle (Default: true)")] bool cap_non_opening_losses_at_sl = true,
        [Description("Startkapital für Return%/Drawdown (Default: 10000)")] double start_capital = 10000,
        [Description("Wochentag-Filter aktivieren (Default: false). Werte: 0=So,1=Mo..6=Sa")] bool use_weekday_filter = false,
        [Description("Ausgewählte Wochentage, z.B. [1,2,3,4,5] (Default: leer = alle)")] int[]? selected_weekdays = null,
        [Description("Uhrzeit-Filter aktivieren (Default: false). Werte: \"HH:MM:SS\" wie in open_ts")] bool use_time_filter = false,
        [Description("Ausgewählte Zeiten, z.B. [\"10:15:00\",\"11:00:00\"] (Default: leer = alle)")] string[]? selected_times = null,
        [Description("Datums-Filter aktivieren (Default: false). Format: YYYY-MM-DD")] bool use_date_filter = false,
        [Description("Datum von (inkl.) im Format YYYY-MM-DD (optional)")] string? date_from = null,
        [Description("Datum bis (inkl.) im Format YYYY-MM-DD (optional)")] string? date_to = null)
    {
        if (run_id <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "run_id muss > 0 sein.",
                details: new { run_id = run_id }
            );
        }

        // A null payload covers both an unknown run and a run without usable data, and both are
        // reported as NOT_FOUND.
        var runPayload = await _databaseService.GetRunTradesForStatisticsAsync(run_id);
        if (runPayload == null)
        {
            return SYSAFEN_ToolResult.Error(
                "NOT_FOUND",
                $"Run {run_id} nicht gefunden oder keine Daten verfügbar.",
                details: new { run_id = run_id }
            );
        }

        // Null arrays become empty lists and null dates become empty strings, so the settings
        // never hold null. The parameter descriptions say an empty selection means all, e.g.
        // use_weekday_filter true with no weekdays. start_capital is passed on without a range
        // check.
        var settings = new SYSAFEN_RunSummarySettings
        {
            UseSlippage = use_slippage,
            UseFees = use_fees,
            CapNonOpeningLossesAtSL = cap_non_opening_losses_at_sl,

            UseWeekdayFilter = use_weekday_filter,
            SelectedWeekdays = selected_weekdays != null ? selected_weekdays.ToList() : new List<int>(),
            UseTimeFilter = use_time_filter,
            SelectedTimes = selected_times != null ? selected_times.ToList() : new List<string>(),
            UseDateFilter = use_date_filter,
            DateFrom = date_from ?? "",
            DateTo = date_to ?? "",
            StartCapital = start_capital
        };

        // The computation receives only the loaded payload and the settings built above, and its
        // result is returned together with those settings.
        var summary = _runStatisticsService.ComputeRunSummary(runPayload, settings);

        return SYSAFEN_ToolResult.Ok(
            "run_summary",
            run_id,
            null,
            null,
            null,
            null,
            data: new
            {
                run_id = run_id,
                settings = settings,
                summary = summary
            }
        );
    }
}
