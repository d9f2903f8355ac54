/*
 * Wraps MySQL access to the user schema in small typed methods. The strategy methods build SQL
 * text plus named parameters and pass them to RunAsync. RunAsync logs the statement, uses either
 * the caller's transaction connection or a freshly opened one, binds the values, and runs a
 * delegate that executes the command. Rows are mapped to StrategyInfo by ReadStrategy.
 * BeginUserTransactionScopeAsync returns a scope that owns its connection; passing its Transaction
 * into the other methods makes several statements share one commit.
 */
using System.Data.Common;
using MySql.Data.MySqlClient;
using PelviTec;

namespace DalvaRia.Services;

/// <summary>
/// Access to the user schema. One instance per request: the connection string comes with the
/// request (header X-SYSAFEN-Connection). Every member takes an optional transaction; with one, it
/// runs on the transaction's connection, without one on a connection of its own.
/// </summary>
public partial class SYSAFEN_DatabaseService
{
    public SYSAFEN_DatabaseService(string userSchemaConnectionString)
    {
        // A null connection string is stored as empty, so the property is never null; a bad value
        // only surfaces when a connection is opened.
        UserSchemaConnectionString = userSchemaConnectionString ?? "";
    }

    public string UserSchemaConnectionString { get; }

    /// <summary>
    /// Returns an already opened connection that the caller owns and must dispose; RunAsync opens
    /// one of these per statement when no transaction is given.
    /// </summary>
    public async Task<MySqlConnection> CreateOpenUserConnectionAsync()
    {
        var conn = new MySqlConnection(UserSchemaConnectionString);
        await conn.OpenAsync();
        return conn;
    }

    /// <summary>
    /// Opens a dedicated connection and starts the transaction on it; the scope receives both, so
    /// disposing the scope ends the transaction before closing the connection.
    /// </summary>
    public async Task<SYSAFEN_UserTransactionScope> BeginUserTransactionScopeAsync(IsolationLevel isolationLevel)
    {
        var conn = await CreateOpenUserConnectionAsync();
        return new SYSAFEN_UserTransactionScope(conn, await conn.BeginTransactionAsync(isolationLevel));
    }

    // ---------------------------------------------------------------- strategy

    private const string StrategyColumns = "id, name, option_symbol, config_json, created_at";

    /// <summary>
    /// Has no transaction parameter, so it always runs on its own connection; rows come back
    /// ordered by id, and an empty table gives an empty list.
    /// </summary>
    public Task<List<StrategyInfo>> ListStrategiesAsync()
        => QueryAsync($"SELECT {StrategyColumns} FROM strategy ORDER BY id", null, ReadStrategy);

    /// <summary>
    /// Only the first mapped row is used; an unknown id yields null rather than an error.
    /// </summary>
    public async Task<StrategyInfo?> GetStrategyByIdAsync(long id, MySqlTransaction? tx = null)
        => (await QueryAsync($"SELECT {StrategyColumns} FROM strategy WHERE id=@id", tx, ReadStrategy, ("@id", id))).FirstOrDefault();

    /// <summary>
    /// Returns the id from LastInsertedId after the insert; created_at is not written by this
    /// statement.
    /// </summary>
    public Task<long> CreateStrategyAsync(string name, string symbol, string configJson, MySqlTransaction? tx = null)
        => InsertAsync("INSERT INTO strategy (name, option_symbol, config_json) VALUES (@name, @symbol, @config)", tx,
            ("@name", name), ("@symbol", symbol), ("@config", configJson));

    public Task<bool> UpdateStrategyAsync(long id, string? name, string? symbol, string? configJson, MySqlTransaction? tx = null)
        => UpdateAsync("strategy", id, tx, new()
        {
            ["name"] = name,
            ["option_symbol"] = symbol,
            ["config_json"] = configJson
        });

    /// <summary>
    /// True when at least one row was deleted; an unknown id gives false.
    /// </summary>
    public async Task<bool> DeleteStrategyAsync(long id, MySqlTransaction? tx = null)
        => await ExecuteAsync("DELETE FROM strategy WHERE id=@id", tx, ("@id", id)) > 0;

    /// <summary>
    /// Columns are read by name, so every name used here must appear in StrategyColumns;
    /// config_json is the only column read as nullable.
    /// </summary>
    private static StrategyInfo ReadStrategy(DbDataReader r) => new()
    {
        Id = r.GetInt64("id"),
        Name = r.GetString("name"),
        OptionSymbol = r.GetString("option_symbol"),
        ConfigJson = GetNullableString(r, "config_json"),
        CreatedAt = r.GetDateTime("created_at")
    };

    // ---------------------------------------------------------------- helpers

    /// <summary>
    /// Sets the columns whose value is not null (DBNull.Value writes NULL) and reports whether a
    /// row changed; nothing to set, or an unknown id, is false.
    /// </summary>
    private async Task<bool> UpdateAsync(string table, long id, MySqlTransaction? tx, Dictionary<string, object?> columns)
    {
        // The kept entries stay in dictionary order, and that order fixes which @p index each
        // column gets.
        var set = columns.Where(c => c.Value != null).ToList();
        if (set.Count == 0)
            return false;

        // The table and column names are spliced into the SQL text, and only the values are bound;
        // with name and config_json set, the text is "UPDATE strategy SET name=@p0,
        // config_json=@p1 WHERE id=@id".
        var sql = $"UPDATE {table} SET {string.Join(", ", set.Select((c, i) => $"{c.Key}=@p{i}"))} WHERE id=@id";
        // The parameter names use the same index as the SET list, so @p0 pairs with the first kept
        // column; @id is appended last.
        var parameters = set.Select((c, i) => ($"@p{i}", c.Value)).Append(("@id", id)).ToArray();
        return await ExecuteAsync(sql, tx, parameters) > 0;
    }

    /// <summary>
    /// Returns the affected-row count reported by the server.
    /// </summary>
    private Task<int> ExecuteAsync(string sql, MySqlTransaction? tx, params (string Name, object? Value)[] parameters)
        => RunAsync(sql, tx, parameters, cmd => cmd.ExecuteNonQueryAsync());

    /// <summary>
    /// LastInsertedId is read from the same command right after it runs, which ties the id to this
    /// insert.
    /// </summary>
    private Task<long> InsertAsync(string sql, MySqlTransaction? tx, params (string Name, object? Value)[] parameters)
        => RunAsync(sql, tx, parameters, async cmd =>
        {
            await cmd.ExecuteNonQueryAsync();
            return cmd.LastInsertedId;
        });

    private Task<List<T>> QueryAsync<T>(string sql, MySqlTransaction? tx, Func<DbDataReader, T> map,
        params (string Name, object? Value)[] parameters)
        => RunAsync(sql, tx, parameters, async cmd =>
        {
            var rows = new List<T>();
            // The reader is disposed when the delegate ends, so the list is complete and the
            // reader is closed before RunAsync disposes its own connection.
            await using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                rows.Add(map(reader));
            return rows;
        });

    private async Task<T> RunAsync<T>(string sql, MySqlTransaction? tx, (string Name, object? Value)[] parameters,
        Func<MySqlCommand, Task<T>> run)
    {
        // Only the SQL text is logged; the parameter values are not.
        SYSAFEN_FileLogger.Log("[SQL_EXECUTE] " + sql, SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);

        // Without a transaction, a connection is opened for this one call; with one, the
        // transaction's connection is borrowed and left open for the caller.
        MySqlConnection? ownConnection = tx == null ? await CreateOpenUserConnectionAsync() : null;
        try
        {
            // Passing tx enlists the command in the transaction; tx is null on the own-connection
            // path.
            using var cmd = new MySqlCommand(sql, ownConnection ?? tx!.Connection, tx);
            foreach (var (name, value) in parameters)
                cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return await run(cmd);
        }
        finally
        {
            // Only a connection opened here is disposed, even when run throws; a transaction's
            // connection stays open.
            if (ownConnection != null)
                await ownConnection.DisposeAsync();
        }
    }

    /// <summary>
    /// The ordinal is checked for NULL first, because reading a NULL field as a string would fail.
    /// </summary>
    private static string? GetNullableString(DbDataReader r, string column)
        => r.IsDBNull(r.GetOrdinal(column)) ? null : r.GetString(column);

    /// <summary>
    /// Returns null for a NULL field, otherwise the field value read as T.
    /// </summary>
    private static T? GetNullable<T>(DbDataReader r, string column) where T : struct
        => r.IsDBNull(r.GetOrdinal(column)) ? null : r.GetFieldValue<T>(r.GetOrdinal(column));
}

/// <summary>
/// A user-schema transaction with its own connection; disposing it rolls back what was not
/// committed and closes the connection.
/// </summary>
public sealed class SYSAFEN_UserTransactionScope : IAsyncDisposable
{
    /// <summary>
    /// Kept only so DisposeAsync can close it.
    /// </summary>
    private readonly MySqlConnection _connection;

    public SYSAFEN_UserTransactionScope(MySqlConnection connection, MySqlTransaction transaction)
    {
        _connection = connection;
        Transaction = transaction;
    }

    public MySqlTransaction Transaction { get; }

    /// <summary>
    /// The transaction is disposed while its connection is still open, so uncommitted work can be
    /// rolled back over it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await Transaction.DisposeAsync();
        await _connection.DisposeAsync();
    }
}

/// <summary>
/// Row object for one strategy; Name and OptionSymbol default to empty, and ConfigJson stays null
/// when the column is NULL.
/// </summary>
public sealed class StrategyInfo
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string OptionSymbol { get; set; } = "";
    public string? ConfigJson { get; set; }
    public DateTime CreatedAt { get; set; }
}
