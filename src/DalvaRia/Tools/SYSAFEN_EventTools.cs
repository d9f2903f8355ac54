/*
 * Exposes two MCP tools that read the event_typ table from a separate data database and return the
 * rows as indented JSON strings. Both tools first get a connection string from
 * ResolveEffectiveDataDbConnectionString. That method prefers an explicitly configured string;
 * otherwise it builds one by putting the configured schema name into the user schema connection
 * string of the injected database service. If neither is configured, the tools return ok=false
 * with the resolver's message instead of querying. ListEventTypes returns every row, while
 * ResolveEventTypeId filters rows by name and names a single best match.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using DalvaRia.Services;
using MySql.Data.MySqlClient;
using ModelContextProtocol.Server;

namespace DalvaRia.Tools;

[McpServerToolType]
public sealed class SYSAFEN_EventTools
{
    private readonly SYSAFEN_DatabaseService _db;
    /// <summary>
    /// Full connection string for the data database; when it is not blank, the resolver uses it and
    /// ignores the schema name.
    /// </summary>
    private readonly string              _dataDbConnectionString;
    private readonly string              _dataDbSchemaName;

    public SYSAFEN_EventTools(SYSAFEN_DatabaseService db, string dataDbConnectionString, string dataDbSchemaName)
    {
        _db                     = db;
        _dataDbConnectionString = dataDbConnectionString;
        // A null schema name is stored as an empty string, so the resolver's blank check treats it
        // as not configured.
        _dataDbSchemaName       = dataDbSchemaName ?? "";
    }

    [McpServerTool(Name = "list_event_types")]
    [Description("Listet alle Event-Typen (event_typ) aus der Data-DB. Use-Case: 'FED' -> event_typ_id auflösen.")]
    public async Task<string> ListEventTypes()
    {
        var cs = ResolveEffectiveDataDbConnectionString(out var err);
        if (string.IsNullOrWhiteSpace(cs))
            return System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = err ?? "Daten-DB Connection nicht konfiguriert." }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        var items = new List<object>();
        var sql = @"SELECT id, name, importance, expectation FROM event_typ ORDER BY id ASC;";

        await using var connection = new MySqlConnection(cs);
        await connection.OpenAsync();
        await using var command = new MySqlCommand(sql, connection);
        await using var reader = await command.ExecuteReaderAsync();
        PelviTec.SYSAFEN_FileLogger.Log("[SQL_EXECUTE] ListEventTypes", PelviTec.SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);

        while (await reader.ReadAsync())
        {
            // NULL columns become 0 or an empty string, so every item carries all four fields with
            // non-null values.
            int    id   = reader.IsDBNull(reader.GetOrdinal("id")) ? 0 : reader.GetInt32("id");
            string name = reader.IsDBNull(reader.GetOrdinal("name")) ? "" : reader.GetString("name");
            int importance  = reader.IsDBNull(reader.GetOrdinal("importance")) ? 0 : reader.GetInt32("importance");
            int expectation = reader.IsDBNull(reader.GetOrdinal("expectation")) ? 0 : reader.GetInt32("expectation");
            items.Add(new { id, name, importance, expectation });
        }

        return System.Text.Json.JsonSerializer.Serialize(new { ok = true, count = items.Count, items }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    [McpServerTool(Name = "resolve_event_type_id")]
    [Description("Löst eine event_typ_id über Name/Keyword auf (z.B. query='FED'). Liefert candidates + bestMatch.")]
    public async Task<string> ResolveEventTypeId(
        [Description("Suchtext, z.B. 'FED' oder 'Handels-freie Tage'")] string query,
        [Description("Wenn true: nur exakte (case-insensitive) Matches akzeptieren")] bool exact = false)
    {
        // The query is trimmed before both the blank check and the SQL parameter, so ' FED '
        // searches for 'FED'.
        var q = (query ?? "").Trim();
        if (string.IsNullOrWhiteSpace(q))
            return System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = "query darf nicht leer sein." }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        var cs = ResolveEffectiveDataDbConnectionString(out var err);
        if (string.IsNullOrWhiteSpace(cs))
            return System.Text.Json.JsonSerializer.Serialize(new { ok = false, error = err ?? "Daten-DB Connection nicht konfiguriert." }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        // Both variants compare lowercased names. The non-exact one wraps the query in %
        // wildcards, so query 'fed' matches any name containing it, such as 'FED' or 'Fed
        // Meeting'. The query reaches MySQL only through the @q parameter.
        var sql = exact
            ? @"SELECT id, name, importance, expectation FROM event_typ WHERE LOWER(name)=LOWER(@q) ORDER BY id ASC;"
            : @"SELECT id, name, importance, expectation FROM event_typ WHERE LOWER(name) LIKE CONCAT('%', LOWER(@q), '%') ORDER BY id ASC;";

        await using var connection = new MySqlConnection(cs);
        await connection.OpenAsync();

        var candidates = new List<object>();
        await using (var command = new MySqlCommand(sql, connection))
        {
            command.Parameters.AddWithValue("@q", q);
            await using var reader = await command.ExecuteReaderAsync();
            PelviTec.SYSAFEN_FileLogger.Log("[SQL_EXECUTE] ResolveEventTypeId", PelviTec.SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);

            while (await reader.ReadAsync())
            {
                int    id   = reader.IsDBNull(reader.GetOrdinal("id")) ? 0 : reader.GetInt32("id");
                string name = reader.IsDBNull(reader.GetOrdinal("name")) ? "" : reader.GetString("name");
                int importance  = reader.IsDBNull(reader.GetOrdinal("importance")) ? 0 : reader.GetInt32("importance");
                int expectation = reader.IsDBNull(reader.GetOrdinal("expectation")) ? 0 : reader.GetInt32("expectation");
                candidates.Add(new
                {
                    id,
                    name,
                    importance,
                    expectation
                });
            }
        }

        object? bestMatch = null;
        // bestMatch is set only when exactly one row matched. With zero or several matches it
        // stays null and is serialized as null, so the caller has to choose from candidates.
        if (candidates.Count == 1) bestMatch = candidates[0];

        return System.Text.Json.JsonSerializer.Serialize(new
        {
            ok = true,
            query = q,
            exact,
            count = candidates.Count,
            bestMatch,
            candidates
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Returns the connection string to use, or null with error set. An explicit string is checked
    /// first, then the schema name, and a configuration hint is given when both are blank.
    /// </summary>
    private string? ResolveEffectiveDataDbConnectionString(out string? error)
    {
        error = null;
        if (!string.IsNullOrWhiteSpace(_dataDbConnectionString))
            return _dataDbConnectionString;

        if (!string.IsNullOrWhiteSpace(_dataDbSchemaName))
        {
            try
            {
                // Keeps the server and credentials from the user schema connection string and
                // replaces only the database name. If that string cannot be parsed, the builder
                // throws and the catch below handles it.
                var b = new MySqlConnectionStringBuilder(_db.UserSchemaConnectionString)
                {
                    Database = _dataDbSchemaName
                };
                return b.ConnectionString;
            }
            catch (Exception ex)
            {
                // The exception message is appended so the caller sees why the builder rejected
                // the user connection string.
                error = "Konnte Data-DB Connection nicht aus dem User-ConnectionString ableiten. Bitte prüfe SYSAFEN_DATA_DB_SCHEMA bzw. setze SYSAFEN_DATA_DB_CONNECTION explizit. Details: " + ex.Message;
                return null;
            }
        }

        // Reached only when both the explicit connection string and the schema name are blank.
        error =
            "Daten-DB ist nicht konfiguriert. Setze im MCP Server ENTWEDER:\n" +
            "- SYSAFEN_DATA_DB_SCHEMA (empfohlen, z.B. spx_options_backtest) ODER\n" +
            "- SYSAFEN_DATA_DB_CONNECTION (voller Connection String).\n" +
            "Hinweis: User-Schema (indicator_value) kommt automatisch über den Header (X-SYSAFEN-Connection).";
        return null;
    }
}
