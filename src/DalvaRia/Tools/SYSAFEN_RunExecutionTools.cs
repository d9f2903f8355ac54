/*
 * Puts strategy backtest runs on the job queue through the database service, either by strategy ID
 * or by first resolving a name to exactly one strategy. Both tools copy the service's result
 * fields into an anonymous object and write it as indented JSON with System.Text.Json. A name
 * lookup that returns zero or several matches ends with ok false, and only a single match goes on
 * to the enqueue call, so the two tools share one enqueue path.
 */
using System.ComponentModel;
using System.Text.Json;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

/// <summary>
/// These tools serialize their own JSON with ok, jobId and position fields instead of going through
/// SYSAFEN_ToolResult, so their response shape differs from the other tools.
/// </summary>
[McpServerToolType]
public class SYSAFEN_RunExecutionTools
{
    private readonly SYSAFEN_DatabaseService _databaseService;

    public SYSAFEN_RunExecutionTools(SYSAFEN_DatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    [McpServerTool(Name = "enqueue_strategy_run")]
    [Description(@"Enqueued einen Backtest-Run (Job in SYSAFEN.job_queue). Der Worker startet anschließend den Backtest.

Rückgabe: JSON mit ok, jobId, position (+ optional note/error).

Hinweis zu user_id:
- Wenn user_id angegeben ist, gilt Duplicate-Schutz pro (user_id, strategy_id).
- Wenn user_id nicht angegeben ist, gilt Duplicate-Schutz nur für Jobs mit user_id = NULL.")]
    public async Task<string> EnqueueStrategyRun(
        [Description("Strategie-ID (strategy.id)")] long strategy_id,
        [Description("Optional: User-ID (für Duplicate-Schutz in der zentralen Queue)")] long? user_id = null,
        [Description("Optional: Priorität (Default 0). Höher = früher dran.")] int priority = 0)
    {
        // There is no local check of strategy_id or priority. Whatever the service returns,
        // including ok false with an error, is passed through unchanged.
        var result = await _databaseService.EnqueueStrategyRunAsync(strategy_id, user_id, priority);

        // All six fields are always written. Missing values appear as JSON null, because these
        // serializer options do not ignore nulls.
        var dto = new
        {
            ok = result.Ok,
            jobId = result.JobId,
            position = result.Position,
            note = result.Note,
            error = result.Error,
            runningRunId = result.RunningRunId
        };

        return JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
    }

    [McpServerTool(Name = "enqueue_strategy_run_by_name")]
    [Description(@"Enqueued einen Backtest-Run anhand des Strategie-Namens (User muss keine ID kennen).

Matching:
- Zuerst exakter Match (case-insensitive)
- Dann LIKE (contains, case-insensitive)

Wenn 0 oder mehrere Treffer: gibt candidates zurück (AI soll dann nachfragen).")]
    public async Task<string> EnqueueStrategyRunByName(
        [Description("Strategie-Name (oder Teilstring)")] string strategy_name,
        [Description("Optional: User-ID (für Duplicate-Schutz in der zentralen Queue)")] long? user_id = null,
        [Description("Optional: Priorität (Default 0). Höher = früher dran.")] int priority = 0)
    {
        if (string.IsNullOrWhiteSpace(strategy_name))
        {
            return JsonSerializer.Serialize(new { ok = false, error = "strategy_name darf nicht leer sein." }, new JsonSerializerOptions { WriteIndented = true });
        }

        // The name is trimmed before lookup and at most ten matches are asked for, so an ambiguous
        // name lists at most those returned; the count in the message is the number returned, not
        // necessarily the total.
        var candidates = await _databaseService.FindStrategiesByNameAsync(strategy_name.Trim(), maxMatches: 10);
        if (candidates.Count == 0)
        {
            return JsonSerializer.Serialize(new
            {
                ok = false,
                error = $"Keine Strategie gefunden für '{strategy_name.Trim()}'.",
                candidates = Array.Empty<object>()
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        // Any count other than one is treated as ambiguous. Listing id, name and option symbol
        // lets the caller retry with a more exact name or use enqueue_strategy_run with an ID.
        if (candidates.Count != 1)
        {
            var candDto = candidates.Select(s => new
            {
                id = s.Id,
                name = s.Name,
                optionSymbol = s.OptionSymbol
            }).ToArray();

            return JsonSerializer.Serialize(new
            {
                ok = false,
                error = $"Strategie-Name ist nicht eindeutig ({candidates.Count} Treffer). Bitte präzisieren.",
                candidates = candDto
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        // With exactly one match, its ID is enqueued and the strategy is echoed under strategy, so
        // the caller can confirm which one the name resolved to.
        var resolved = candidates[0];
        var result = await _databaseService.EnqueueStrategyRunAsync(resolved.Id, user_id, priority);

        var dto = new
        {
            ok = result.Ok,
            jobId = result.JobId,
            position = result.Position,
            note = result.Note,
            error = result.Error,
            runningRunId = result.RunningRunId,
            strategy = new
            {
                id = resolved.Id,
                name = resolved.Name,
                optionSymbol = resolved.OptionSymbol
            }
        };

        return JsonSerializer.Serialize(dto, new JsonSerializerOptions { WriteIndented = true });
    }
}
