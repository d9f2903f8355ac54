// STAND-IN for the backtest worker, which is another program and not part of this project. It runs
// no backtest: it takes the next queued job from SYSAFEN.job_queue, records a finished strategy_run
// for the job's strategy in the job's user schema with the trades from a JSON file (an array of
// objects whose keys are strategy_run_trade columns), and marks the job done.
//
//   dotnet run --project stubs/BacktestWorker -- trades.json ["Server=127.0.0.1;User ID=sysafen;Password=sysafen;"]
using System.Text.Json;
using MySql.Data.MySqlClient;

namespace BacktestWorker;

public static class SYSAFEN_BacktestWorkerStub
{
    public const string DefaultConnection = "Server=127.0.0.1;Port=3306;User ID=sysafen;Password=sysafen;";

    public static async Task<int> Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: BacktestWorker <trades.json> [server connection string]");
            return 2;
        }
        var runId = await RunNextJobAsync(args.Length > 1 ? args[1] : DefaultConnection, args[0]);
        Console.WriteLine(runId == null ? "no queued job" : $"run {runId} finished");
        return 0;
    }

    /// <summary>
    /// Runs the next queued job (higher priority first, then older; only userSchema's jobs when given);
    /// the new run's id, or null.
    /// </summary>
    public static async Task<long?> RunNextJobAsync(string serverConnectionString, string tradesFile, string? userSchema = null)
    {
        var trades = JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(await File.ReadAllTextAsync(tradesFile))!;

        await using var conn = new MySqlConnection(serverConnectionString);
        await conn.OpenAsync();
        await using var tx = await conn.BeginTransactionAsync();

        long jobId, strategyId;
        string schema;
        await using (var reader = await Command(conn, tx,
            "SELECT id, user_schema, strategy_id FROM SYSAFEN.job_queue WHERE status='queued' AND (@p0 IS NULL OR user_schema=@p0) " +
            "ORDER BY priority DESC, id LIMIT 1 FOR UPDATE", (object?)userSchema ?? DBNull.Value)
            .ExecuteReaderAsync())
        {
            if (!await reader.ReadAsync())
                return null;
            (jobId, schema, strategyId) = (reader.GetInt64(0), reader.GetString(1), reader.GetInt64(2));
        }

        var insertRun = Command(conn, tx, $"INSERT INTO `{schema}`.strategy_run (strategy_id, status, started_at, finished_at, progress_percent) " +
            "VALUES (@p0, 'finished', NOW(), NOW(), 100)", strategyId);
        await insertRun.ExecuteNonQueryAsync();
        var runId = insertRun.LastInsertedId;

        foreach (var trade in trades)
        {
            var columns = trade.Keys.Select(k => $"`{k}`").Prepend("run_id");
            var values = trade.Values.Select(ToValue).Prepend(runId).ToArray();
            await Command(conn, tx, $"INSERT INTO `{schema}`.strategy_run_trade ({string.Join(", ", columns)}) " +
                $"VALUES ({string.Join(", ", values.Select((_, i) => $"@p{i}"))})", values).ExecuteNonQueryAsync();
        }

        await Command(conn, tx, "UPDATE SYSAFEN.job_queue SET status='done', run_id=@p0 WHERE id=@p1", runId, jobId).ExecuteNonQueryAsync();
        await tx.CommitAsync();
        return runId;
    }

    private static object ToValue(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Number => e.TryGetInt64(out var l) ? l : e.GetDouble(),
        JsonValueKind.String => e.GetString()!,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => DBNull.Value
    };

    private static MySqlCommand Command(MySqlConnection conn, MySqlTransaction tx, string sql, params object[] values)
    {
        var cmd = new MySqlCommand(sql, conn, tx);
        for (var i = 0; i < values.Length; i++)
            cmd.Parameters.AddWithValue($"@p{i}", values[i]);
        return cmd;
    }
}
