/*
 * Reaches outside the user schema to the shared SYSAFEN.job_queue, where each job is tagged with
 * the user schema's name, and otherwise works on that schema's runs, trades and portfolios.
 * Enqueuing first looks for an open job of the same strategy and user, answers with that job if
 * one exists and inserts only otherwise; both paths report the job's place from
 * GetJobPositionAsync. Runs are read with their strategy's name through a left join, and trades
 * are loaded for statistics together with a fixed contract multiplier. Portfolios hold runs
 * through portfolio_run, where adding the same pair twice is reported rather than raised.
 */
using System.Data.Common;
using MySql.Data.MySqlClient;

namespace DalvaRia.Services;

/// <summary>
/// The central run queue (SYSAFEN.job_queue), runs (strategy_run) and their trades
/// (strategy_run_trade), portfolios (portfolio) and their runs (portfolio_run).
/// </summary>
public partial class SYSAFEN_DatabaseService
{
    /// <summary>Contract multiplier of the options the runs trade.</summary>
    private const int RunTradeMultiplier = 100;

    // ---------------------------------------------------------------- run queue

    /// <summary>
    /// Queues a job for the strategy of this connection's user schema. An open job (queued or
    /// running) for the same strategy and user_id (NULL matches NULL) is a duplicate: Ok is false
    /// and the open job is answered instead.
    /// </summary>
    public async Task<EnqueueStrategyRunResult> EnqueueStrategyRunAsync(long strategyId, long? userId, int priority, MySqlTransaction? tx = null)
    {
        // The queue identifies the user by schema name, taken from the Database part of this
        // service's connection string; the same name feeds the duplicate check and the insert.
        var schema = new MySqlConnectionStringBuilder(UserSchemaConnectionString).Database;
        // Only queued and running jobs count, so a job in any other status never blocks a new one;
        // if several are open, the lowest id is taken.
        var openJob = (await QueryAsync(
            "SELECT id, status, run_id FROM SYSAFEN.job_queue WHERE user_schema=@schema AND strategy_id=@sid AND user_id <=> @uid " +
            "AND status IN ('queued','running') ORDER BY id LIMIT 1", tx,
            r => new { Id = r.GetInt64("id"), Status = r.GetString("status"), RunId = GetNullable<long>(r, "run_id") },
            ("@schema", schema), ("@sid", strategyId), ("@uid", userId))).FirstOrDefault();
        // Nothing is inserted on this path. Position stays null when the open job is already
        // running, since GetJobPositionAsync counts queued jobs only, and RunningRunId is whatever
        // run_id that job holds, possibly null.
        if (openJob != null)
        {
            return new EnqueueStrategyRunResult
            {
                Ok = false,
                JobId = openJob.Id,
                Position = await GetJobPositionAsync(openJob.Id, tx),
                RunningRunId = openJob.RunId,
                Note = $"Strategie {strategyId} ist bereits in der Queue (Job {openJob.Id}, Status {openJob.Status})."
            };
        }

        // priority is stored as given; status and run_id are not set by this insert.
        var jobId = await InsertAsync(
            "INSERT INTO SYSAFEN.job_queue (user_schema, strategy_id, user_id, priority) VALUES (@schema, @sid, @uid, @prio)", tx,
            ("@schema", schema), ("@sid", strategyId), ("@uid", userId), ("@prio", priority));
        // Position counts queued jobs of every user schema, since the position query does not
        // filter by schema.
        return new EnqueueStrategyRunResult { Ok = true, JobId = jobId, Position = await GetJobPositionAsync(jobId, tx) };
    }

    /// <summary>1 = next; higher priority first, then older first; null when the job is not queued.</summary>
    private async Task<int?> GetJobPositionAsync(long jobId, MySqlTransaction? tx)
    {
        // The self-join counts queued jobs at or ahead of this one: higher priority, or equal
        // priority with an id not above it, itself included. Example: queued jobs 5 (priority 1),
        // 6 (priority 2) and 7 (priority 1); for job 7 that counts 6, 5 and 7, giving 3. If the
        // job is not queued, the join finds no j row and the count is 0.
        var position = (await QueryAsync(
            "SELECT COUNT(*) AS n FROM SYSAFEN.job_queue q JOIN SYSAFEN.job_queue j ON j.id=@id AND j.status='queued' " +
            "WHERE q.status='queued' AND (q.priority > j.priority OR (q.priority = j.priority AND q.id <= j.id))", tx,
            r => r.GetInt64("n"), ("@id", jobId))).Single();
        // A count of 0 becomes null; COUNT always yields exactly one row, which is why Single is
        // safe to call above.
        return position > 0 ? (int)position : null;
    }

    /// <summary>Exact (case-insensitive) matches; when there are none, the names containing the text.</summary>
    public async Task<List<StrategyInfo>> FindStrategiesByNameAsync(string name, int maxMatches, MySqlTransaction? tx = null)
    {
        // Both sides are lowered, so 'Iron Condor' matches 'iron condor'; results are capped at
        // maxMatches in id order.
        var exact = await QueryAsync($"SELECT {StrategyColumns} FROM strategy WHERE LOWER(name)=LOWER(@name) ORDER BY id LIMIT @max",
            tx, ReadStrategy, ("@name", name), ("@max", maxMatches));
        // The substring search runs only when there is no exact match, so a name with one exact
        // hit returns just that strategy even if others contain the text.
        return exact.Count > 0
            ? exact
            : await QueryAsync($"SELECT {StrategyColumns} FROM strategy WHERE LOWER(name) LIKE CONCAT('%', LOWER(@name), '%') ORDER BY id LIMIT @max",
                tx, ReadStrategy, ("@name", name), ("@max", maxMatches));
    }

    // ---------------------------------------------------------------- runs

    private const string StrategyRunSelect =
        "SELECT r.*, s.name AS strategy_name FROM strategy_run r LEFT JOIN strategy s ON s.id=r.strategy_id";

    /// <summary>
    /// A null strategyId or status makes its condition true through IS NULL, so both null lists
    /// every run; newest start comes first, id breaks ties, and limit caps the count.
    /// </summary>
    public Task<List<StrategyRunInfo>> ListStrategyRunsAsync(long? strategyId, string? status, int limit, MySqlTransaction? tx = null)
        => QueryAsync($"{StrategyRunSelect} WHERE (@sid IS NULL OR r.strategy_id=@sid) AND (@status IS NULL OR r.status=@status) " +
            "ORDER BY r.started_at DESC, r.id DESC LIMIT @limit", tx, ReadStrategyRun,
            ("@sid", strategyId), ("@status", status), ("@limit", limit));

    /// <summary>
    /// Null when no run has that id.
    /// </summary>
    public async Task<StrategyRunInfo?> GetStrategyRunByIdAsync(long runId, MySqlTransaction? tx = null)
        => (await QueryAsync($"{StrategyRunSelect} WHERE r.id=@id", tx, ReadStrategyRun, ("@id", runId))).FirstOrDefault();

    /// <summary>The run's trades in open order; null for an unknown run.</summary>
    public async Task<SYSAFEN_RunTradesPayload?> GetRunTradesForStatisticsAsync(long runId, MySqlTransaction? tx = null)
    {
        // Checked first so an unknown run gives null while a known run without trades gives an
        // empty Trades list.
        if (await GetStrategyRunByIdAsync(runId, tx) == null)
            return null;

        // Ordered by open_ts, then id; in ascending order MySQL puts NULL open_ts first. Nearly
        // every column here is read through the nullable helpers.
        var trades = await QueryAsync("SELECT * FROM strategy_run_trade WHERE run_id=@id ORDER BY open_ts, id", tx, r => new SYSAFEN_RunTradeInfo
        {
            Id = r.GetInt64("id"),
            LegRunId = GetNullable<long>(r, "leg_run_id"),
            GroupRunId = GetNullable<long>(r, "group_run_id"),
            LegGroupId = GetNullable<long>(r, "leg_group_id"),
            LegId = GetNullable<long>(r, "leg_id"),
            OpenTs = GetNullable<DateTime>(r, "open_ts"),
            CloseTs = GetNullable<DateTime>(r, "close_ts"),
            OpenMid = GetNullable<double>(r, "open_mid"),
            CloseMid = GetNullable<double>(r, "close_mid"),
            CloseSignedMid = GetNullable<double>(r, "close_signed_mid"),
            OpenSignedMid = GetNullable<double>(r, "open_signed_mid"),
            ExitPrice = GetNullable<double>(r, "exit_price"),
            Fees = GetNullable<double>(r, "fees"),
            Slippage = GetNullable<double>(r, "slippage"),
            Pnl = GetNullable<double>(r, "pnl"),
            Quantity = GetNullable<int>(r, "quantity"),
            ExecutionType = GetNullableString(r, "execution_type"),
            OptionType = GetNullableString(r, "option_type"),
            StrikeValue = GetNullable<double>(r, "strike_value"),
            TradeDate = GetNullableString(r, "trade_date"),
            ExitReason = GetNullableString(r, "exit_reason"),
            ExitType = GetNullableString(r, "exit_type")
        }, ("@id", runId));
        return new SYSAFEN_RunTradesPayload { Trades = trades, Multiplier = RunTradeMultiplier };
    }

    /// <summary>
    /// StrategyName comes from the left join and is null when no strategy row matches; status and
    /// started_at are read as non-null.
    /// </summary>
    private static StrategyRunInfo ReadStrategyRun(DbDataReader r) => new()
    {
        Id = r.GetInt64("id"),
        StrategyId = r.GetInt64("strategy_id"),
        StrategyName = GetNullableString(r, "strategy_name"),
        Status = r.GetString("status"),
        StartedAt = r.GetDateTime("started_at"),
        FinishedAt = GetNullable<DateTime>(r, "finished_at"),
        ProgressPercent = GetNullable<decimal>(r, "progress_percent"),
        ExitMode = GetNullableString(r, "exit_mode"),
        ParamsJson = GetNullableString(r, "params_json"),
        SummaryJson = GetNullableString(r, "summary_json")
    };

    // ---------------------------------------------------------------- portfolios

    public Task<List<PortfolioInfo>> ListPortfoliosAsync(int limit, MySqlTransaction? tx = null)
        => QueryAsync("SELECT * FROM portfolio ORDER BY created_at DESC, id DESC LIMIT @limit", tx, ReadPortfolio, ("@limit", limit));

    public async Task<PortfolioInfo?> GetPortfolioByIdAsync(long id, MySqlTransaction? tx = null)
        => (await QueryAsync("SELECT * FROM portfolio WHERE id=@id", tx, ReadPortfolio, ("@id", id))).FirstOrDefault();

    /// <summary>
    /// The name is stored as given; unlike UpdatePortfolioAsync, it is not trimmed here.
    /// </summary>
    public Task<long> CreatePortfolioAsync(string name, string? description, MySqlTransaction? tx = null)
        => InsertAsync("INSERT INTO portfolio (name, description) VALUES (@name, @description)", tx,
            ("@name", name), ("@description", description));

    /// <summary>clearDescription sets the description NULL, over a description given with it.</summary>
    public Task<bool> UpdatePortfolioAsync(long id, string? name, string? description, bool clearDescription, MySqlTransaction? tx = null)
        => UpdateAsync("portfolio", id, tx, new()
        {
            ["name"] = name?.Trim(),
            ["description"] = clearDescription ? DBNull.Value : description
        });

    /// <summary>
    /// This statement deletes only the portfolio row; its portfolio_run rows are handled by
    /// RemoveAllRunsFromPortfolioAsync.
    /// </summary>
    public async Task<bool> DeletePortfolioAsync(long id, MySqlTransaction? tx = null)
        => await ExecuteAsync("DELETE FROM portfolio WHERE id=@id", tx, ("@id", id)) > 0;

    /// <summary>
    /// The inner join to strategy_run drops entries whose run row is missing, while the left join
    /// to strategy keeps runs whose strategy is gone, with a null name; the most recently added
    /// come first.
    /// </summary>
    public Task<List<PortfolioRunInfo>> ListPortfolioRunsAsync(long portfolioId, int limit, MySqlTransaction? tx = null)
        => QueryAsync("SELECT pr.run_id, pr.added_at, r.strategy_id, r.status, r.started_at, r.finished_at, s.name AS strategy_name " +
            "FROM portfolio_run pr JOIN strategy_run r ON r.id=pr.run_id LEFT JOIN strategy s ON s.id=r.strategy_id " +
            "WHERE pr.portfolio_id=@pid ORDER BY pr.added_at DESC, pr.run_id DESC LIMIT @limit", tx, r => new PortfolioRunInfo
            {
                RunId = r.GetInt64("run_id"),
                StrategyId = r.GetInt64("strategy_id"),
                StrategyName = GetNullableString(r, "strategy_name"),
                Status = r.GetString("status"),
                StartedAt = r.GetDateTime("started_at"),
                FinishedAt = GetNullable<DateTime>(r, "finished_at"),
                AddedAt = r.GetDateTime("added_at")
            }, ("@pid", portfolioId), ("@limit", limit));

    /// <summary>
    /// INSERT IGNORE reports 0 affected rows whenever it skips the row, as when the pair is already
    /// present, and that 0 is read as AlreadyExists; a new pair gives 1 and false.
    /// </summary>
    public async Task<AddRunToPortfolioResult> AddRunToPortfolioAsync(long portfolioId, long runId, MySqlTransaction? tx = null)
        => new()
        {
            AlreadyExists = await ExecuteAsync("INSERT IGNORE INTO portfolio_run (portfolio_id, run_id) VALUES (@pid, @rid)", tx,
                ("@pid", portfolioId), ("@rid", runId)) == 0
        };

    /// <summary>
    /// True when the pair was present and removed.
    /// </summary>
    public async Task<bool> RemoveRunFromPortfolioAsync(long portfolioId, long runId, MySqlTransaction? tx = null)
        => await ExecuteAsync("DELETE FROM portfolio_run WHERE portfolio_id=@pid AND run_id=@rid", tx,
            ("@pid", portfolioId), ("@rid", runId)) > 0;

    /// <summary>
    /// Returns how many runs were detached; 0 when the portfolio had none.
    /// </summary>
    public Task<int> RemoveAllRunsFromPortfolioAsync(long portfolioId, MySqlTransaction? tx = null)
        => ExecuteAsync("DELETE FROM portfolio_run WHERE portfolio_id=@pid", tx, ("@pid", portfolioId));

    private static PortfolioInfo ReadPortfolio(DbDataReader r) => new()
    {
        Id = r.GetInt64("id"),
        Name = r.GetString("name"),
        Description = GetNullableString(r, "description"),
        CreatedAt = r.GetDateTime("created_at"),
        UpdatedAt = r.GetDateTime("updated_at")
    };
}

/// <summary>
/// Ok false marks the duplicate case, where JobId and Position describe the open job and Note says
/// so; the enqueue method never sets Error.
/// </summary>
public sealed class EnqueueStrategyRunResult
{
    public bool Ok { get; set; }
    public long? JobId { get; set; }
    public int? Position { get; set; }
    public string? Note { get; set; }
    public string? Error { get; set; }
    public long? RunningRunId { get; set; }
}

public sealed class StrategyRunInfo
{
    public long Id { get; set; }
    public long StrategyId { get; set; }
    public string? StrategyName { get; set; }
    public string Status { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public decimal? ProgressPercent { get; set; }
    public string? ExitMode { get; set; }
    public string? ParamsJson { get; set; }
    public string? SummaryJson { get; set; }
}

public sealed class PortfolioInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>
/// A portfolio membership joined with its run's data; AddedAt is portfolio_run.added_at, the time
/// the run was attached.
/// </summary>
public sealed class PortfolioRunInfo
{
    public long RunId { get; set; }
    public long StrategyId { get; set; }
    public string? StrategyName { get; set; }
    public string Status { get; set; } = "";
    public DateTime StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public DateTime AddedAt { get; set; }
}

public sealed class AddRunToPortfolioResult
{
    public bool AlreadyExists { get; set; }
}

/// <summary>A run's trades as the statistics service reads them.</summary>
public sealed class SYSAFEN_RunTradesPayload
{
    public List<SYSAFEN_RunTradeInfo> Trades { get; set; } = new();
    /// <summary>
    /// Set to RunTradeMultiplier by GetRunTradesForStatisticsAsync; 0 on an instance built without
    /// setting it.
    /// </summary>
    public int Multiplier { get; set; }
}

/// <summary>One trade of a run (a row of strategy_run_trade).</summary>
public sealed class SYSAFEN_RunTradeInfo
{
    public long Id { get; set; }
    public long? LegRunId { get; set; }
    public long? GroupRunId { get; set; }
    public long? LegGroupId { get; set; }
    public long? LegId { get; set; }
    /// <summary>
    /// Rows with a null open_ts come first in Trades.
    /// </summary>
    public DateTime? OpenTs { get; set; }
    public DateTime? CloseTs { get; set; }
    public double? OpenMid { get; set; }
    public double? CloseMid { get; set; }
    public double? CloseSignedMid { get; set; }
    public double? ExitPrice { get; set; }
    public double? Fees { get; set; }
    public double? Slippage { get; set; }
    public int? Quantity { get; set; }
    public string? ExecutionType { get; set; }
    public string? OptionType { get; set; }
    public double? StrikeValue { get; set; }
    public double? OpenSignedMid { get; set; }
    public double? Pnl { get; set; }
    public string? TradeDate { get; set; }
    public string? ExitReason { get; set; }
    public string? ExitType { get; set; }
}
