/*
 * Keeps a map from stable spec keys to database ids, per entity type and scoped by strategy id, in
 * one table. RequireMcpEntityKeyTableAsync checks up front that the table exists. The lookups go
 * both ways, key to id and id to key, and every write accepts an optional transaction.
 * CleanupMcpEntityKeysForStrategyAsync keeps a row only if its entity_type is leg_group, leg,
 * indicator or trigger and that id still belongs to the strategy, so a row with any other type
 * under that strategy id is removed as well.
 */
using MySql.Data.MySqlClient;

namespace DalvaRia.Services;

/// <summary>
/// The MCP entity key map (strategy_mcp_entity_key): stable spec keys per entity type, scoped by
/// strategy id (0 for the strategies themselves).
/// </summary>
public partial class SYSAFEN_DatabaseService
{
    /// <summary>
    /// Interpolated straight into every statement below, so it has to stay a constant table name;
    /// only values travel as parameters.
    /// </summary>
    private const string KeyTable = "strategy_mcp_entity_key";

    public async Task RequireMcpEntityKeyTableAsync()
    {
        MySqlConnection conn;
        try
        {
            // Opening is wrapped separately so a connection failure surfaces as
            // SYSAFEN_DbConnectionFailedException, distinct from the missing-table case below.
            conn = await CreateOpenUserConnectionAsync();
        }
        catch (Exception ex)
        {
            throw new SYSAFEN_DbConnectionFailedException("Verbindung zur User-Datenbank fehlgeschlagen: " + ex.Message, ex);
        }

        await using (conn)
        {
            // DATABASE() is the default schema of the open connection, so the check applies to
            // whichever user schema that connection points at.
            using var cmd = new MySqlCommand(
                "SELECT COUNT(*) FROM information_schema.tables WHERE table_schema=DATABASE() AND table_name=@t", conn);
            cmd.Parameters.AddWithValue("@t", KeyTable);
            // COUNT(*) here is 0 or 1; zero raises SYSAFEN_SchemaNotMigratedException carrying the
            // schema name.
            if (Convert.ToInt64(await cmd.ExecuteScalarAsync()) == 0)
                throw new SYSAFEN_SchemaNotMigratedException(conn.Database,
                    $"Tabelle {KeyTable} fehlt im Schema '{conn.Database}' (Schema nicht migriert).");
        }
    }

    /// <summary>
    /// Several keys may map to the same entity; ORDER BY entity_key LIMIT 1 picks the
    /// alphabetically first, e.g. 'a' over 'b' for the same id, and the result is null when there
    /// is none.
    /// </summary>
    public async Task<string?> GetMcpEntityKeyByIdAsync(string entityType, long strategyId, long entityId, MySqlTransaction? tx = null)
        => (await QueryAsync($"SELECT entity_key FROM {KeyTable} WHERE entity_type=@type AND strategy_id=@sid AND entity_id=@id ORDER BY entity_key LIMIT 1",
            tx, r => r.GetString(0), ("@type", entityType), ("@sid", strategyId), ("@id", entityId))).FirstOrDefault();

    /// <summary>
    /// The cast to long? lets FirstOrDefault return null for an unknown key instead of 0, which
    /// could be mistaken for an id.
    /// </summary>
    public async Task<long?> GetMcpEntityIdByKeyAsync(string entityType, long strategyId, string key, MySqlTransaction? tx = null)
        => (await QueryAsync($"SELECT entity_id FROM {KeyTable} WHERE entity_type=@type AND strategy_id=@sid AND entity_key=@key",
            tx, r => (long?)r.GetInt64(0), ("@type", entityType), ("@sid", strategyId), ("@key", key))).FirstOrDefault();

    /// <summary>
    /// On a duplicate-key conflict the existing row stays and only its entity_id is replaced, so
    /// reusing a key for a recreated entity points it at the new id.
    /// </summary>
    public Task UpsertMcpEntityKeyAsync(string entityType, long strategyId, string key, long entityId, MySqlTransaction? tx = null)
        => ExecuteAsync($"INSERT INTO {KeyTable} (entity_type, strategy_id, entity_key, entity_id) VALUES (@type, @sid, @key, @id) " +
            "ON DUPLICATE KEY UPDATE entity_id=VALUES(entity_id)", tx,
            ("@type", entityType), ("@sid", strategyId), ("@key", key), ("@id", entityId));

    /// <summary>
    /// Keys are sorted ascending; strategy id 0 lists the keys of the strategies themselves.
    /// </summary>
    public Task<List<string>> ListMcpEntityKeysForStrategyAsync(string entityType, long strategyId, MySqlTransaction? tx = null)
        => QueryAsync($"SELECT entity_key FROM {KeyTable} WHERE entity_type=@type AND strategy_id=@sid ORDER BY entity_key",
            tx, r => r.GetString(0), ("@type", entityType), ("@sid", strategyId));

    /// <summary>
    /// Removes at most the one mapping matching type, strategy and key; no entity row is touched.
    /// </summary>
    public Task DeleteMcpEntityKeyAsync(string entityType, long strategyId, string key, MySqlTransaction? tx = null)
        => ExecuteAsync($"DELETE FROM {KeyTable} WHERE entity_type=@type AND strategy_id=@sid AND entity_key=@key", tx,
            ("@type", entityType), ("@sid", strategyId), ("@key", key));

    /// <summary>
    /// Removes the strategy's mappings whose entity no longer exists under it (e.g. legs of a
    /// deleted leg group) and returns how many were removed.
    /// </summary>
    public Task<int> CleanupMcpEntityKeysForStrategyAsync(long strategyId, MySqlTransaction? tx = null)
        => ExecuteAsync($"DELETE FROM {KeyTable} WHERE strategy_id=@sid AND NOT (" +
            $"(entity_type='leg_group' AND EXISTS (SELECT 1 FROM strategy_leg_group g WHERE g.id={KeyTable}.entity_id AND g.strategy_id=@sid)) OR " +
            $"(entity_type='leg' AND EXISTS (SELECT 1 FROM strategy_leg l JOIN strategy_leg_group g ON g.id=l.leg_group_id WHERE l.id={KeyTable}.entity_id AND g.strategy_id=@sid)) OR " +
            $"(entity_type='indicator' AND EXISTS (SELECT 1 FROM strategy_indicator i WHERE i.id={KeyTable}.entity_id AND i.strategy_id=@sid)) OR " +
            $"(entity_type='trigger' AND EXISTS (SELECT 1 FROM strategy_trigger t JOIN strategy_indicator i ON i.id=t.indicator_id WHERE t.id={KeyTable}.entity_id AND i.strategy_id=@sid)))",
            tx, ("@sid", strategyId));
}
