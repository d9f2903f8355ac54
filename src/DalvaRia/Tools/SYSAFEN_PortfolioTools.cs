/*
 * Exposes portfolio CRUD, portfolio-run links and run lookups as MCP tools. Each tool checks its
 * arguments, hands the read or write to the injected database service, and maps the outcome to an
 * Ok or Error result. Tools that act on an existing portfolio or run mostly follow one order:
 * check the ID, load the entity, answer NOT_FOUND if it is missing, then act. Update, delete and
 * remove skip the load and rely on the service's boolean result instead. The database service
 * field is the only shared state, so no per-call data survives between tools. Timestamps are sent
 * as yyyy-MM-dd HH:mm strings, and a run with no finish time gets a null finished_at.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

/// <summary>
/// MCP tool set for portfolio CRUD, portfolio-run links and read-only run lookups. Every tool
/// returns the string built by SYSAFEN_ToolResult, and invalid IDs are rejected before any
/// database call.
/// </summary>
[McpServerToolType]
public class SYSAFEN_PortfolioTools
{
    /// <summary>
    /// Set once by the constructor and never reassigned, so every tool on one instance goes through
    /// the same service object.
    /// </summary>
    private readonly SYSAFEN_DatabaseService _databaseService;

    /// <summary>
    /// The MCP server builds tool instances through dependency injection, which supplies the
    /// database service here.
    /// </summary>
    public SYSAFEN_PortfolioTools(SYSAFEN_DatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    [McpServerTool(Name = "list_portfolios")]
    [Description("Listet Portfolios auf (neueste zuerst). Nutze dies, um Portfolio-IDs zu finden.")]
    public async Task<string> ListPortfolios([Description("Maximale Anzahl (1-500), Default 100")] int limit = 100)
    {
        // The tool does no range check on limit; it forwards the value as given and echoes it
        // back, so the caller sees which limit the list was built with.
        var portfolios = await _databaseService.ListPortfoliosAsync(limit);
        // An empty result is still a success and carries an empty portfolios array, so callers can
        // tell "no portfolios" apart from a failure.
        if (portfolios.Count == 0)
        {
            return SYSAFEN_ToolResult.Ok(
                "portfolio_list",
                data: new
                {
                    limit = limit,
                    portfolios = Array.Empty<object>()
                }
            );
        }

        // Timestamps are cut to minutes, e.g. 14:05:59 is shown as 14:05; ToArray materialises the
        // projection before it is handed to the result builder.
        var data = portfolios.Select(p => new
        {
            id = p.Id,
            name = p.Name,
            description = p.Description,
            createdAt = p.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
            updatedAt = p.UpdatedAt.ToString("yyyy-MM-dd HH:mm")
        }).ToArray();

        return SYSAFEN_ToolResult.Ok(
                "portfolio_list",
                data: new
                {
                    limit = limit,
                    portfolios = data
                }
            );
    }

    [McpServerTool(Name = "get_portfolio")]
    [Description("Zeigt Details zu einem Portfolio (Name, Beschreibung, Timestamps).")]
    public async Task<string> GetPortfolio([Description("Portfolio-ID")] long portfolio_id)
    {
        // Zero and negative IDs both fail here, and the rejected value is echoed in details so the
        // caller can see what was sent.
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "portfolio_id muss > 0 sein.",
                details: new { portfolio_id = portfolio_id }
            );
        }

        // A missing row comes back as null and becomes a NOT_FOUND result rather than an
        // exception.
        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);
        if (portfolio == null)
        {
            return SYSAFEN_ToolResult.Error(
                "NOT_FOUND",
                $"Portfolio {portfolio_id} nicht gefunden.",
                details: new { portfolio_id = portfolio_id }
            );
        }

        // The positional arguments are kind, id, label, two slots left null (created, warnings),
        // and the sixth slot (nextActions), which suggests follow-up tools, here list_portfolio_runs.
        return SYSAFEN_ToolResult.Ok(
            "portfolio",
            portfolio.Id,
            portfolio.Name,
            null,
            null,
            new[] { "list_portfolio_runs" },
            data: new
            {
                id = portfolio.Id,
                name = portfolio.Name,
                description = portfolio.Description,
                createdAt = portfolio.CreatedAt.ToString("yyyy-MM-dd HH:mm"),
                updatedAt = portfolio.UpdatedAt.ToString("yyyy-MM-dd HH:mm")
            }
        );
    }

    [McpServerTool(Name = "create_portfolio")]
    [Description("Erstellt ein neues Portfolio. Danach kannst du Runs mit 'add_run_to_portfolio' hinzufügen.")]
    public async Task<string> CreatePortfolio(
        [Description("Name des Portfolios (Pflicht)")] string name,
        [Description("Beschreibung (optional)")] string? description = null)
    {
        // Null, empty and whitespace-only names all fail, e.g. "   " is rejected just like "".
        if (string.IsNullOrWhiteSpace(name))
        {
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "name darf nicht leer sein.");
        }

        // The name is trimmed before storage but the description is stored exactly as given,
        // including surrounding whitespace or an empty string.
        var id = await _databaseService.CreatePortfolioAsync(name.Trim(), description);

        // Trim is applied again so the echoed name matches the stored one; the suggested next
        // actions lead to finding runs and linking them.
        return SYSAFEN_ToolResult.Ok(
            "portfolio",
            id,
            name.Trim(),
            new { id = id, name = name.Trim(), description = description },
            null,
            new[] { "list_runs", "add_run_to_portfolio" }
        );
    }

    [McpServerTool(Name = "update_portfolio")]
    [Description("""
Aktualisiert ein Portfolio. Nur angegebene Felder werden geändert.

BEISPIEL: Beschreibung entfernen
→ update_portfolio(portfolio_id: 1, clear_description: true)
""")]
    public async Task<string> UpdatePortfolio(
        [Description("Portfolio-ID")] long portfolio_id,
        [Description("Neuer Name (optional)")] string? name = null,
        [Description("Neue Beschreibung (optional)")] string? description = null,
        [Description("Beschreibung auf NULL setzen (entfernen)")] bool clear_description = false)
    {
        // Same ID check as get_portfolio, done before the name check, so a bad ID is reported even
        // when the name is also invalid.
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "portfolio_id muss > 0 sein.",
                details: new { portfolio_id = portfolio_id }
            );
        }

        // Only a supplied name is checked: null means "leave the name unchanged", while an empty
        // or whitespace string is an error rather than a no-op.
        if (name != null && string.IsNullOrWhiteSpace(name))
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "name darf nicht leer sein, wenn angegeben.",
                details: new { name = name }
            );
        }

        // All optional inputs are passed through, and their effect is decided by the service. A
        // false result is always reported as NO_CHANGES, so this tool never answers NOT_FOUND,
        // even for an unknown portfolio.
        var success = await _databaseService.UpdatePortfolioAsync(portfolio_id, name, description, clear_description);
        if (!success)
        {
            return SYSAFEN_ToolResult.Error(
                "NO_CHANGES",
                "Keine Änderungen vorgenommen (Portfolio nicht gefunden oder keine Werte angegeben).",
                details: new { portfolio_id = portfolio_id }
            );
        }

        // The change list is built from the inputs, not read back from the database. For example,
        // name " New " together with clear_description true gives ["Name: 'New'", "Beschreibung:
        // entfernt"]. If description and clear_description are both given, both entries appear.
        var changes = new List<string>();
        if (name != null) changes.Add($"Name: '{name.Trim()}'");
        if (description != null) changes.Add("Beschreibung: aktualisiert");
        if (clear_description) changes.Add("Beschreibung: entfernt");

        // The label slot stays null because the name is only known when one was passed; the change
        // summary goes in the fourth positional slot.
        return SYSAFEN_ToolResult.Ok(
            "portfolio",
            portfolio_id,
            null,
            new { id = portfolio_id, changes = changes.ToArray() }
        );
    }

    [McpServerTool(Name = "delete_portfolio")]
    [Description("Löscht ein Portfolio. Achtung: Die Zuordnungen zu Runs werden ebenfalls gelöscht (CASCADE).")]
    public async Task<string> DeletePortfolio([Description("Portfolio-ID")] long portfolio_id)
    {
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "portfolio_id muss > 0 sein.",
                details: new { portfolio_id = portfolio_id }
            );
        }

        // The service reports success as a boolean and false is mapped to NOT_FOUND. This method
        // makes no separate call to unlink runs before deleting.
        var success = await _databaseService.DeletePortfolioAsync(portfolio_id);
        if (success)
        {
            return SYSAFEN_ToolResult.Ok(
                "portfolio",
                portfolio_id,
                null,
                new { deleted = true, portfolio_id = portfolio_id }
            );
        }

        return SYSAFEN_ToolResult.Error(
            "NOT_FOUND",
            $"Portfolio {portfolio_id} wurde nicht gefunden.",
            details: new { portfolio_id = portfolio_id }
        );
    }

    [McpServerTool(Name = "list_portfolio_runs")]
    [Description("Listet alle Runs eines Portfolios auf (neueste zuerst).")]
    public async Task<string> ListPortfolioRuns(
        [Description("Portfolio-ID")] long portfolio_id,
        [Description("Maximale Anzahl (1-1000), Default 200")] int limit = 200)
    {
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "portfolio_id muss > 0 sein.",
                details: new { portfolio_id = portfolio_id }
            );
        }

        // The portfolio is loaded first for two reasons: to tell a missing portfolio apart from
        // one with no runs, and to put its name in both kinds of response.
        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);
        if (portfolio == null)
        {
            return SYSAFEN_ToolResult.Error(
                "NOT_FOUND",
                $"Portfolio {portfolio_id} nicht gefunden.",
                details: new { portfolio_id = portfolio_id }
            );
        }

        // limit is forwarded without a range check, as in list_portfolios, and echoed in the
        // response.
        var runs = await _databaseService.ListPortfolioRunsAsync(portfolio_id, limit);
        // Only the empty case suggests next actions (add a run, or find runs to add); the
        // non-empty branch passes null in that slot.
        if (runs.Count == 0)
        {
            return SYSAFEN_ToolResult.Ok(
                "portfolio_runs",
                portfolio_id,
                null,
                null,
                null,
                new[] { "add_run_to_portfolio", "list_runs" },
                data: new
                {
                    portfolio_id = portfolio_id,
                    portfolio_name = portfolio.Name,
                    limit = limit,
                    runs = Array.Empty<object>()
                }
            );
        }

        // Rows expose the run under RunId and add AddedAt next to the run's own times;
        // FinishedAt?.ToString leaves finished_at null for runs without a finish time.
        var data = runs.Select(run => new
        {
            run_id = run.RunId,
            strategy_id = run.StrategyId,
            strategy_name = run.StrategyName,
            status = run.Status,
            started_at = run.StartedAt.ToString("yyyy-MM-dd HH:mm"),
            finished_at = run.FinishedAt?.ToString("yyyy-MM-dd HH:mm"),
            added_at = run.AddedAt.ToString("yyyy-MM-dd HH:mm")
        }).ToArray();

        return SYSAFEN_ToolResult.Ok(
            "portfolio_runs",
            portfolio_id,
            null,
            null,
            null,
            null,
            data: new
            {
                portfolio_id = portfolio_id,
                portfolio_name = portfolio.Name,
                limit = limit,
                runs = data
            }
        );
    }

    [McpServerTool(Name = "add_run_to_portfolio")]
    [Description("Fügt einen bestehenden Run zu einem Portfolio hinzu. Ist der Run bereits enthalten, wird das als OK behandelt.")]
    public async Task<string> AddRunToPortfolio(
        [Description("Portfolio-ID")] long portfolio_id,
        [Description("Run-ID (strategy_run.id)")] long run_id)
    {
        // The portfolio ID is checked before the run ID, so when both are invalid only the
        // portfolio error is reported.
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "portfolio_id muss > 0 sein.",
                details: new { portfolio_id = portfolio_id }
            );
        }

        if (run_id <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "run_id muss > 0 sein.",
                details: new { run_id = run_id }
            );
        }

        // Both entities are loaded before linking, so a missing portfolio and a missing run each
        // get their own NOT_FOUND message; the portfolio is checked first.
        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);
        if (portfolio == null)
        {
            return SYSAFEN_ToolResult.Error(
                "NOT_FOUND",
                $"Portfolio {portfolio_id} nicht gefunden.",
                details: new { portfolio_id = portfolio_id }
            );
        }

        var run = await _databaseService.GetStrategyRunByIdAsync(run_id);
        if (run == null)
        {
            return SYSAFEN_ToolResult.Error(
                "NOT_FOUND",
                $"Run {run_id} nicht gefunden.",
                details: new { run_id = run_id }
            );
        }

        var result = await _databaseService.AddRunToPortfolioAsync(portfolio_id, run_id);
        // An existing link counts as success, which makes repeated calls harmless. A repeat
        // returns already_exists true with no next actions, while a new link returns added true
        // and suggests list_portfolio_runs.
        if (result.AlreadyExists)
        {
            return SYSAFEN_ToolResult.Ok(
                "portfolio_run_link",
                null,
                null,
                new
                {
                    portfolio_id = portfolio_id,
                    run_id = run_id,
                    already_exists = true
                }
            );
        }

        return SYSAFEN_ToolResult.Ok(
            "portfolio_run_link",
            null,
            null,
            new
            {
                portfolio_id = portfolio_id,
                run_id = run_id,
                added = true
            },
            null,
            new[] { "list_portfolio_runs" }
        );
    }

    [McpServerTool(Name = "remove_run_from_portfolio")]
    [Description("Entfernt einen Run aus einem Portfolio (nur die Zuordnung, nicht den Run selbst).")]
    public async Task<string> RemoveRunFromPortfolio(
        [Description("Portfolio-ID")] long portfolio_id,
        [Description("Run-ID (strategy_run.id)")] long run_id)
    {
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "portfolio_id muss > 0 sein.",
                details: new { portfolio_id = portfolio_id }
            );
        }

        if (run_id <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "run_id muss > 0 sein.",
                details: new { run_id = run_id }
            );
        }

        // Nothing is loaded first, so a missing portfolio, a missing run and a missing link all
        // give the same Ok response with removed false and not_found true; this tool never returns
        // NOT_FOUND.
        var removed = await _databaseService.RemoveRunFromPortfolioAsync(portfolio_id, run_id);
        return removed
            ? SYSAFEN_ToolResult.Ok(
                "portfolio_run_link",
                null,
                null,
                new
                {
                    portfolio_id = portfolio_id,
                    run_id = run_id,
                    removed = true
                }
            )
            : SYSAFEN_ToolResult.Ok(
                "portfolio_run_link",
                null,
                null,
                new
                {
                    portfolio_id = portfolio_id,
                    run_id = run_id,
                    removed = false,
                    not_found = true
                }
            );
    }

    [McpServerTool(Name = "clear_portfolio_runs")]
    [Description("Entfernt alle Runs aus einem Portfolio (nur die Zuordnungen).")]
    public async Task<string> ClearPortfolioRuns([Description("Portfolio-ID")] long portfolio_id)
    {
        if (portfolio_id <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "portfolio_id muss > 0 sein.",
                details: new { portfolio_id = portfolio_id }
            );
        }

        // Unlike remove_run_from_portfolio, a missing portfolio is an error here, so a
        // removed_count of 0 always means an existing portfolio that had no links.
        var portfolio = await _databaseService.GetPortfolioByIdAsync(portfolio_id);
        if (portfolio == null)
        {
            return SYSAFEN_ToolResult.Error(
                "NOT_FOUND",
                $"Portfolio {portfolio_id} nicht gefunden.",
                details: new { portfolio_id = portfolio_id }
            );
        }

        // The count returned by the service is passed on unchanged as removed_count.
        var removed = await _databaseService.RemoveAllRunsFromPortfolioAsync(portfolio_id);
        return SYSAFEN_ToolResult.Ok(
            "portfolio_runs",
            portfolio_id,
            null,
            new { portfolio_id = portfolio_id, removed_count = removed }
        );
    }

    [McpServerTool(Name = "list_runs")]
    [Description(@"Listet zuletzt gestartete Strategy-Runs auf (read-only). 
Nutze dies, um run_id Werte zu finden, die du in Portfolios hinzufügen willst.")]
    public async Task<string> ListRuns(
        [Description("Optional: nur diese Strategy-ID")] long? strategy_id = null,
        [Description("Optional: Status-Filter (preparing/running/finished/failed/canceled)")] string? status = null,
        [Description("Maximale Anzahl (1-500), Default 50")] int limit = 50)
    {
        // Both filters are optional and forwarded untouched, and status is not checked against the
        // listed values. The filters and limit are echoed back so an empty result shows what was
        // asked for.
        var runs = await _databaseService.ListStrategyRunsAsync(strategy_id, status, limit);
        if (runs.Count == 0)
        {
            return SYSAFEN_ToolResult.Ok(
                "run_list",
                data: new
                {
                    strategy_id = strategy_id,
                    status = status,
                    limit = limit,
                    runs = Array.Empty<object>()
                }
            );
        }

        // List rows leave out params_json and summary_json, and they pass StrategyName through as
        // returned, so it may be null or blank.
        var data = runs.Select(run => new
        {
            run_id = run.Id,
            strategy_id = run.StrategyId,
            strategy_name = run.StrategyName,
            status = run.Status,
            started_at = run.StartedAt.ToString("yyyy-MM-dd HH:mm"),
            finished_at = run.FinishedAt?.ToString("yyyy-MM-dd HH:mm"),
            progress_percent = run.ProgressPercent,
            exit_mode = run.ExitMode
        }).ToArray();

        return SYSAFEN_ToolResult.Ok(
            "run_list",
            data: new
            {
                strategy_id = strategy_id,
                status = status,
                limit = limit,
                runs = data
            }
        );
    }

    [McpServerTool(Name = "get_run")]
    [Description("Zeigt Details zu einem Strategy-Run (read-only), inkl. Status, Zeiten, Exit-Mode, Params/Summary JSON falls vorhanden.")]
    public async Task<string> GetRun([Description("Run-ID (strategy_run.id)")] long run_id)
    {
        if (run_id <= 0)
        {
            return SYSAFEN_ToolResult.Error(
                "VALIDATION_ERROR",
                "run_id muss > 0 sein.",
                details: new { run_id = run_id }
            );
        }

        var run = await _databaseService.GetStrategyRunByIdAsync(run_id);
        if (run == null)
        {
            return SYSAFEN_ToolResult.Error(
                "NOT_FOUND",
                $"Run {run_id} nicht gefunden.",
                details: new { run_id = run_id }
            );
        }

        // A null or blank strategy name is shown as "(unbekannt)"; list_runs has no such fallback.
        var name = string.IsNullOrWhiteSpace(run.StrategyName) ? "(unbekannt)" : run.StrategyName;
        return SYSAFEN_ToolResult.Ok(
            "run",
            run.Id,
            null,
            null,
            null,
            null,
            data: new
            {
                run_id = run.Id,
                strategy_id = run.StrategyId,
                strategy_name = name,
                status = run.Status,
                started_at = run.StartedAt.ToString("yyyy-MM-dd HH:mm"),
                finished_at = run.FinishedAt?.ToString("yyyy-MM-dd HH:mm"),
                progress_percent = run.ProgressPercent,
                exit_mode = run.ExitMode,
                params_json = run.ParamsJson,
                summary_json = run.SummaryJson
            }
        );
    }
}
