/*
 * Exposes three Model Context Protocol tools for an indicator's stored time series. Generating
 * values runs in a fixed order: check the id, resolve the data database connection, load the
 * indicator row and its strategy's config over the user connection, read the backtest date range,
 * and parse the DSL spec. It then skips the work if rows already exist and no force flag is set;
 * otherwise it has the engine compute the series against the data database and upserts the main
 * series, then the debug series, in batches. The two read tools summarise the stored debug series
 * and return one series' points. Each tool returns an indented JSON string; input and lookup
 * problems come back as ok=false with an error text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using ModelContextProtocol.Server;
using PelviTec;

namespace DalvaRia.Tools
{
    /// <summary>
    /// Holds one user-schema connection factory and the two data-database settings, which are fixed
    /// at construction and shared by all three tools.
    /// </summary>
    [McpServerToolType]
    public sealed class SYSAFEN_IndicatorValueTools
    {
        /// <summary>
        /// Opens connections to the user schema, which holds strategy, strategy_indicator,
        /// indicator_value and indicator_value_debug; it also supplies the connection string that a
        /// data connection can be derived from.
        /// </summary>
        private readonly DalvaRia.Services.SYSAFEN_DatabaseService _db;
        /// <summary>
        /// An explicit data-database connection string; when it is set, it takes precedence over
        /// the schema name below.
        /// </summary>
        private readonly string _dataDbConnectionString;
        /// <summary>
        /// A schema name used to derive a data connection from the user connection string when no
        /// explicit string is given.
        /// </summary>
        private readonly string _dataDbSchemaName;

        public SYSAFEN_IndicatorValueTools(
            DalvaRia.Services.SYSAFEN_DatabaseService db,
            string dataDbConnectionString,
            string dataDbSchemaName)
        {
            _db = db;
            _dataDbConnectionString = dataDbConnectionString;
            // A null schema name becomes an empty string, which the whitespace check in
            // ResolveEffectiveDataDbConnectionString treats as not configured.
            _dataDbSchemaName = dataDbSchemaName ?? "";
        }

        /// <summary>
        /// Berechnet DSL-Indikatorwerte und persistiert sie in indicator_value (Upsert).
        /// </summary>
        [McpServerTool(Name = "generate_indicator_values")]
        [Description(@"Berechnet und persistiert indicator_value für einen Indikator.

Use-Case:
- DSL-Indikator wurde angelegt (create_dsl_indicator)
- UI-Button 'Generate' soll Werte sofort erzeugen, ohne einen Backtest-Run zu starten.

Hinweis:
- Unterstützt aktuell DSL-Indikatoren (type='SYSAFEN_DslIndicator').")]
        public async Task<string> GenerateIndicatorValues(
            [Description("Indikator-ID (strategy_indicator.id)")] long indicator_id,
            [Description("Wenn true: löscht nicht, aber berechnet neu und überschreibt via Upsert (auch wenn bereits Werte existieren).")] bool force_recompute = false)
        {
            if (indicator_id <= 0)
            {
                return JsonSerializer.Serialize(new { ok = false, error = "indicator_id muss > 0 sein." },
                    new JsonSerializerOptions { WriteIndented = true });
            }

            // The configuration is checked before any database work, so a missing data connection
            // fails fast without opening the user connection.
            var effectiveDataDbConnectionString = ResolveEffectiveDataDbConnectionString(out var configError);
            if (string.IsNullOrWhiteSpace(effectiveDataDbConnectionString))
            {
                return JsonSerializer.Serialize(new { ok = false, error = configError ?? "Daten-DB Connection nicht konfiguriert." },
                    new JsonSerializerOptions { WriteIndented = true });
            }

            // This single connection is disposed when the method returns and is reused for every
            // read, the count and all upserts below.
            await using var conn = await _db.CreateOpenUserConnectionAsync();

            // Indikator laden
            long strategyId;
            string indicatorType;
            string? indicatorConfig;
            int? accuracyMs;

            await using (var cmd = new MySqlCommand(
                "SELECT strategy_id, type, config_json, accuracy_ms FROM strategy_indicator WHERE id=@id",
                conn))
            {
                cmd.Parameters.AddWithValue("@id", indicator_id);
                await using var reader = await cmd.ExecuteReaderAsync();
                PelviTec.SYSAFEN_FileLogger.Log("[SQL_EXECUTE] GenerateIndicatorValues:LoadIndicator", PelviTec.SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);
                if (!await reader.ReadAsync())
                {
                    return JsonSerializer.Serialize(new { ok = false, error = $"Indikator {indicator_id} nicht gefunden." },
                        new JsonSerializerOptions { WriteIndented = true });
                }
                strategyId     = reader.GetInt64("strategy_id");
                // A NULL type becomes an empty string, so the type check below fails and reports
                // it as ''.
                indicatorType  = reader.IsDBNull(reader.GetOrdinal("type")) ? "" : reader.GetString("type");
                indicatorConfig= reader.IsDBNull(reader.GetOrdinal("config_json")) ? null : reader.GetString("config_json");
                accuracyMs     = reader.IsDBNull(reader.GetOrdinal("accuracy_ms")) ? null : reader.GetInt32("accuracy_ms");
            }

            // The comparison ignores case, so "sysafen_dslindicator" is accepted as well.
            if (!string.Equals(indicatorType, "SYSAFEN_DslIndicator", StringComparison.OrdinalIgnoreCase))
            {
                return JsonSerializer.Serialize(new
                {
                    ok = false,
                    error = $"generate_indicator_values unterstützt aktuell nur type='SYSAFEN_DslIndicator'. Gefunden: '{indicatorType}'."
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            if (string.IsNullOrWhiteSpace(indicatorConfig))
            {
                return JsonSerializer.Serialize(new { ok = false, error = "Indikator config_json ist leer (DSL Spec fehlt)." },
                    new JsonSerializerOptions { WriteIndented = true });
            }

            // Strategy-Config laden (backtestStartDate/backtestEndDate)
            string? strategyConfig = null;
            // The strategy is found through the strategy_id just read, so the backtest range
            // always belongs to the indicator's own strategy.
            await using (var cmd = new MySqlCommand("SELECT config_json FROM strategy WHERE id=@sid", conn))
            {
                cmd.Parameters.AddWithValue("@sid", strategyId);
                var obj = await cmd.ExecuteScalarAsync();
                PelviTec.SYSAFEN_FileLogger.Log("[SQL_EXECUTE] GenerateIndicatorValues:LoadStrategy", PelviTec.SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);
                // If the strategy row is missing or config_json is NULL, the scalar is not a
                // string and becomes null; TryParseBacktestRange then reports an empty config.
                strategyConfig = obj as string;
            }

            if (!TryParseBacktestRange(strategyConfig, out var start, out var end, out var rangeError))
            {
                return JsonSerializer.Serialize(new { ok = false, error = rangeError ?? "Backtest-Zeitraum konnte nicht gelesen werden." },
                    new JsonSerializerOptions { WriteIndented = true });
            }

            // DSL Spec parsen
            PelviTec.SYSAFEN_DslSpec spec;
            // Only parse failures are turned into an ok=false reply here; the spec object then
            // supplies ForceRecompute and DebugOutputs for the steps below.
            try
            {
                spec = PelviTec.SYSAFEN_DslSpec.ParseFromConfigJson(indicatorConfig);
            }
            catch (Exception ex)
            {
                return JsonSerializer.Serialize(new { ok = false, error = $"DSL Spec parse error: {ex.Message}" },
                    new JsonSerializerOptions { WriteIndented = true });
            }

            // Falls schon Werte existieren, optional nur auf Force hin neu schreiben
            var existingCount = await CountIndicatorValues(conn, indicator_id);
            // Either flag forces a recompute. With no existing rows, the values are computed
            // whatever the flags say; nothing is deleted first, so rows at timestamps the new run
            // no longer produces stay in the table.
            if (existingCount > 0 && !force_recompute && !spec.ForceRecompute)
            {
                return JsonSerializer.Serialize(new
                {
                    ok = true,
                    skipped = true,
                    info = "indicator_value existiert bereits. Setze force_recompute=true oder spec.forceRecompute=true um neu zu berechnen.",
                    indicator_id = indicator_id,
                    existing_rows = existingCount
                }, new JsonSerializerOptions { WriteIndented = true });
            }

            // The engine gets the data-database connection string, not the open user connection,
            // so the input data is read from the resolved data schema.
            var ctx = new PelviTec.SYSAFEN_DslBacktestContext(start, end);
            var computeWithDebug = PelviTec.SYSAFEN_DslEngine.ComputeValuesWithDebug(effectiveDataDbConnectionString, ctx, spec);
            var computed = computeWithDebug.Main;

            // The main series is written before the debug series. Each batch is a separate
            // statement with no enclosing transaction, so a failure partway through leaves the
            // earlier batches stored.
            var upserted = await UpsertIndicatorValues(conn, indicator_id, computed);
            
            // Debug-Outputs speichern
            int debugUpserted = 0;
            // Debug rows are written only when the spec declares debug outputs and the engine
            // returned at least one series; otherwise debug_rows_upserted stays 0.
            if (spec.DebugOutputs != null && spec.DebugOutputs.Count > 0 && computeWithDebug.DebugOutputs.Count > 0)
            {
                debugUpserted = await UpsertIndicatorDebugValues(conn, indicator_id, computeWithDebug.DebugOutputs);
            }

            // rows counts the computed points, while rows_upserted is the server's affected-row
            // total for the same data, so the two numbers can differ.
            return JsonSerializer.Serialize(new
            {
                ok = true,
                indicator_id = indicator_id,
                strategy_id = strategyId,
                accuracy_ms = accuracyMs,
                start = start.ToString("yyyy-MM-dd"),
                end = end.ToString("yyyy-MM-dd"),
                rows = computed.Count,
                rows_upserted = upserted,
                debug_rows_upserted = debugUpserted
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Listet verfügbare Debug-Output Names für einen Indikator.
        /// </summary>
        [McpServerTool(Name = "list_indicator_debug_outputs")]
        [Description(@"Listet die verfügbaren Debug-Output Namen (indicator_value_debug.debug_name) für einen Indikator.")]
        public async Task<string> ListIndicatorDebugOutputs(
            [Description("Indikator-ID (strategy_indicator.id)")] long indicator_id)
        {
            if (indicator_id <= 0)
            {
                return JsonSerializer.Serialize(new { ok = false, error = "indicator_id muss > 0 sein." },
                    new JsonSerializerOptions { WriteIndented = true });
            }

            // No data connection is needed here, because debug values are read back only from the
            // user schema.
            await using var conn = await _db.CreateOpenUserConnectionAsync();

            // SQL: GROUP BY debug_name, COUNT(*), MIN(ts), MAX(ts)
            var outputs = new List<object>();
            // One row per debug series, with its point count and first and last timestamp, ordered
            // by name; an indicator with no debug rows gives an empty outputs list with ok=true.
            await using (var cmd = new MySqlCommand(
                "SELECT debug_name, COUNT(*) AS cnt, MIN(ts) AS min_ts, MAX(ts) AS max_ts FROM indicator_value_debug WHERE indicator_id=@iid GROUP BY debug_name ORDER BY debug_name",
                conn))
            {
                cmd.Parameters.AddWithValue("@iid", indicator_id);
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var debugName = reader.GetString("debug_name");
                    // MIN and MAX are read as nullable, and the count falls back to 0, so NULL
                    // aggregate columns do not throw.
                    long count = reader.IsDBNull(reader.GetOrdinal("cnt")) ? 0 : reader.GetInt64("cnt");
                    DateTime? minTs = reader.IsDBNull(reader.GetOrdinal("min_ts")) ? null : reader.GetDateTime("min_ts");
                    DateTime? maxTs = reader.IsDBNull(reader.GetOrdinal("max_ts")) ? null : reader.GetDateTime("max_ts");

                    outputs.Add(new
                    {
                        debug_name = debugName,
                        count = count,
                        min_ts = minTs,
                        max_ts = maxTs
                    });
                }
            }

            return JsonSerializer.Serialize(new
            {
                ok = true,
                indicator_id = indicator_id,
                outputs = outputs
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Liest Debug-Werte für einen Indikator+debug_name.
        /// </summary>
        [McpServerTool(Name = "get_indicator_debug_values")]
        [Description(@"Liest Werte aus indicator_value_debug für einen Indikator+debug_name. Optional: Zeitfenster/Limit.")]
        public async Task<string> GetIndicatorDebugValues(
            [Description("Indikator-ID (strategy_indicator.id)")] long indicator_id,
            [Description("Name der Debug-Serie (debug_name)")] string debug_name,
            [Description("Optional: Start-Timestamp ISO (yyyy-MM-ddTHH:mm:ss)")] string? from_ts = null,
            [Description("Optional: End-Timestamp ISO (yyyy-MM-ddTHH:mm:ss)")] string? to_ts = null,
            [Description("Max Anzahl Rows (Default 5000)")] int limit = 5000)
        {
            if (indicator_id <= 0)
            {
                return JsonSerializer.Serialize(new { ok = false, error = "indicator_id muss > 0 sein." },
                    new JsonSerializerOptions { WriteIndented = true });
            }

            if (string.IsNullOrWhiteSpace(debug_name))
            {
                return JsonSerializer.Serialize(new { ok = false, error = "debug_name ist Pflicht." },
                    new JsonSerializerOptions { WriteIndented = true });
            }

            // An out-of-range limit is reset to the default rather than clamped: 0 or 60000 both
            // become 5000, while 50000 is kept.
            if (limit <= 0 || limit > 50000) limit = 5000;

            DateTime? from = null;
            DateTime? to = null;
            // DateTime.TryParse follows the current culture. A bound that does not parse is
            // dropped without an error, so that side of the window is left open.
            if (!string.IsNullOrWhiteSpace(from_ts) && DateTime.TryParse(from_ts, out var fromDt))
                from = fromDt;
            if (!string.IsNullOrWhiteSpace(to_ts) && DateTime.TryParse(to_ts, out var toDt))
                to = toDt;

            await using var conn = await _db.CreateOpenUserConnectionAsync();

            var rows = new List<object>();
            // The SQL text is built only from fixed fragments; every caller value reaches the
            // query through the parameters below.
            var sql = "SELECT ts, value FROM indicator_value_debug WHERE indicator_id=@iid AND debug_name=@name " +
                     (from.HasValue ? "AND ts>=@from " : "") +
                     (to.HasValue ? "AND ts<=@to " : "") +
                     "ORDER BY ts ASC LIMIT @lim";

            await using (var cmd = new MySqlCommand(sql, conn))
            {
                cmd.Parameters.AddWithValue("@iid", indicator_id);
                // The name is trimmed both here and in the reply, so " rsi " queries and reports
                // the series "rsi".
                cmd.Parameters.AddWithValue("@name", debug_name.Trim());
                if (from.HasValue) cmd.Parameters.AddWithValue("@from", from.Value);
                if (to.HasValue) cmd.Parameters.AddWithValue("@to", to.Value);
                // Rows come in ascending time order, so the limit keeps the earliest points: with
                // 8000 matches and limit 5000, the oldest 5000 are returned.
                cmd.Parameters.AddWithValue("@lim", limit);

                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var ts = reader.GetDateTime("ts");
                    decimal? value = reader.IsDBNull(reader.GetOrdinal("value")) ? null : reader.GetDecimal("value");

                    rows.Add(new
                    {
                        time = ts,
                        value = value
                    });
                }
            }

            return JsonSerializer.Serialize(new
            {
                ok = true,
                indicator_id = indicator_id,
                debug_name = debug_name.Trim(),
                rows_count = rows.Count,
                data = rows
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        /// <summary>
        /// Returns the connection string for the data database in this order of preference: the
        /// explicit string, then one derived from the schema name, else null with an error message
        /// for the caller to return.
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
                    // The user connection string is copied and only its Database is replaced. For
                    // example, a user string naming schema A combined with schema name B gives the
                    // same server and credentials with Database set to B.
                    var b = new MySqlConnectionStringBuilder(_db.UserSchemaConnectionString);
                    b.Database = _dataDbSchemaName;
                    return b.ConnectionString;
                }
                catch (Exception ex)
                {
                    error = "Konnte Data-DB Connection nicht aus dem User-ConnectionString ableiten. Bitte prüfe SYSAFEN_DATA_DB_SCHEMA bzw. setze SYSAFEN_DATA_DB_CONNECTION explizit. Details: " + ex.Message;
                    return null;
                }
            }

            // This branch runs only when both settings are empty or whitespace.
            error =
                "Daten-DB ist nicht konfiguriert. Setze im MCP Server ENTWEDER:" + "\n" +
                "- SYSAFEN_DATA_DB_SCHEMA (empfohlen, z.B. spx_options_backtest) ODER" + "\n" +
                "- SYSAFEN_DATA_DB_CONNECTION (voller Connection String)." + "\n" +
                "Hinweis: User-Schema (indicator_value) kommt automatisch über den Header (X-SYSAFEN-Connection).";
            return null;
        }

        private static async Task<long> CountIndicatorValues(MySqlConnection conn, long indicatorId)
        {
            await using var cmd = new MySqlCommand(
                "SELECT COUNT(*) FROM indicator_value WHERE indicator_id=@iid",
                conn);
            cmd.Parameters.AddWithValue("@iid", indicatorId);
            var obj = await cmd.ExecuteScalarAsync();
            // A null scalar is counted as 0 existing rows.
            return obj == null ? 0 : Convert.ToInt64(obj);
        }

        /// <summary>
        /// Writes the series as multi-row INSERT ... ON DUPLICATE KEY UPDATE statements. It returns
        /// the sum of the affected-row counts reported by the server, not the number of points.
        /// </summary>
        private static async Task<int> UpsertIndicatorValues(MySqlConnection conn, long indicatorId, IReadOnlyDictionary<DateTime, decimal?> values)
        {
            // Sorting by timestamp makes each batch cover a contiguous time range, inserted in
            // ascending order.
            var ordered = values.OrderBy(k => k.Key).ToList();
            int totalUpserted = 0;

            // With 500 rows per statement, a batch binds 1001 parameters: one shared indicator id
            // plus a timestamp and a value for each row.
            const int BATCH = 500;
            int offset = 0;

            while (offset < ordered.Count)
            {
                // For example, 1234 values give batches of 500, 500 and 234. The offset then
                // reaches 1500, which ends the loop.
                int take = Math.Min(BATCH, ordered.Count - offset);
                var chunk = ordered.GetRange(offset, take);

                var rows = new List<string>(capacity: chunk.Count);

                await using var cmd = new MySqlCommand();
                cmd.Connection = conn;

                // A fresh command per batch lets the parameter names @ts0.. and @v0.. restart at
                // zero without clashing.
                cmd.Parameters.AddWithValue("@indicator_id", indicatorId);

                for (int i = 0; i < chunk.Count; i++)
                {
                    var pTs = $"@ts{i}";
                    var pVal = $"@v{i}";

                    rows.Add($"(@indicator_id, {pTs}, {pVal})");

                    // DATETIME Parameter
                    cmd.Parameters.Add(pTs, MySqlDbType.DateTime).Value = chunk[i].Key;
                    // A null computed value is stored as SQL NULL, and a row is still written for
                    // that timestamp.
                    if (!chunk[i].Value.HasValue)
                        cmd.Parameters.Add(pVal, MySqlDbType.Decimal).Value = DBNull.Value;
                    else
                        cmd.Parameters.Add(pVal, MySqlDbType.Decimal).Value = chunk[i].Value!.Value;
                }

                // When a key conflict occurs, VALUES(value) takes the newly supplied value, so a
                // recompute overwrites the stored number and leaves the existing row in place.
                cmd.CommandText =
                    "INSERT INTO indicator_value (indicator_id, ts, value) VALUES " + string.Join(",", rows) +
                    " ON DUPLICATE KEY UPDATE value=VALUES(value)";

                var affected = await cmd.ExecuteNonQueryAsync();
                PelviTec.SYSAFEN_FileLogger.Log("[SQL_EXECUTE] UpsertIndicatorValues", PelviTec.SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);
                // MySQL: affected rows inkl. Updates/Inserts; uns egal – wir nehmen es als upserted
                totalUpserted += affected;

                offset += BATCH;
            }

            return totalUpserted;
        }

        /// <summary>
        /// Writes each named debug series the same way as the main series, into
        /// indicator_value_debug, and returns the summed affected-row counts across all names.
        /// </summary>
        private static async Task<int> UpsertIndicatorDebugValues(MySqlConnection conn, long indicatorId, IReadOnlyDictionary<string, IReadOnlyDictionary<DateTime, decimal?>> debugOutputs)
        {
            int totalUpserted = 0;

            // Series are written one name at a time, so a batch never mixes debug names.
            foreach (var outputPair in debugOutputs)
            {
                var debugName = outputPair.Key;
                var debugValues = outputPair.Value;

                var ordered = debugValues.OrderBy(k => k.Key).ToList();

                // Batches here are smaller; 300 rows bind 602 parameters, and 700 points split
                // into 300, 300 and 100.
                const int BATCH = 300;
                int offset = 0;

                while (offset < ordered.Count)
                {
                    int take = Math.Min(BATCH, ordered.Count - offset);
                    var chunk = ordered.GetRange(offset, take);

                    var rows = new List<string>(capacity: chunk.Count);

                    await using var cmd = new MySqlCommand();
                    cmd.Connection = conn;

                    cmd.Parameters.AddWithValue("@indicator_id", indicatorId);
                    // The debug name is one parameter per command and is shared by every row tuple
                    // in the batch.
                    cmd.Parameters.AddWithValue("@debug_name", debugName);

                    for (int i = 0; i < chunk.Count; i++)
                    {
                        var pTs = $"@ts{i}";
                        var pVal = $"@v{i}";

                        rows.Add($"(@indicator_id, @debug_name, {pTs}, {pVal})");

                        cmd.Parameters.Add(pTs, MySqlDbType.DateTime).Value = chunk[i].Key;
                        if (!chunk[i].Value.HasValue)
                            cmd.Parameters.Add(pVal, MySqlDbType.Decimal).Value = DBNull.Value;
                        else
                            cmd.Parameters.Add(pVal, MySqlDbType.Decimal).Value = chunk[i].Value!.Value;
                    }

                    cmd.CommandText =
                        "INSERT INTO indicator_value_debug (indicator_id, debug_name, ts, value) VALUES " + string.Join(",", rows) +
                        " ON DUPLICATE KEY UPDATE value=VALUES(value)";

                    var affected = await cmd.ExecuteNonQueryAsync();
                    totalUpserted += affected;

                    offset += BATCH;
                }
            }

            return totalUpserted;
        }

        /// <summary>
        /// Reads backtestStartDate and backtestEndDate from the strategy config. It returns false
        /// with an error text when the config is empty, is not valid JSON, or lacks either date.
        /// </summary>
        private static bool TryParseBacktestRange(string? strategyConfigJson, out DateOnly startDate, out DateOnly endDate, out string? error)
        {
            // DateOnly.MinValue marks a date as not found, so a stored value equal to MinValue is
            // also treated as missing.
            startDate = DateOnly.MinValue;
            endDate = DateOnly.MinValue;
            error = null;

            if (string.IsNullOrWhiteSpace(strategyConfigJson))
            {
                error = "Strategy config_json ist leer. backtestStartDate/backtestEndDate fehlen.";
                return false;
            }

            try
            {
                using var doc = JsonDocument.Parse(strategyConfigJson);
                var root = doc.RootElement;

                // Only string properties are read, and DateOnly.TryParse follows the current
                // culture. A numeric or unparsable value leaves the default in place and fails the
                // check below.
                if (root.TryGetProperty("backtestStartDate", out var s1) && s1.ValueKind == JsonValueKind.String)
                {
                    var v = s1.GetString();
                    if (!string.IsNullOrWhiteSpace(v) && DateOnly.TryParse(v, out var d1))
                        startDate = d1;
                }

                if (root.TryGetProperty("backtestEndDate", out var s2) && s2.ValueKind == JsonValueKind.String)
                {
                    var v = s2.GetString();
                    if (!string.IsNullOrWhiteSpace(v) && DateOnly.TryParse(v, out var d2))
                        endDate = d2;
                }
            }
            catch (Exception ex)
            {
                error = "Strategy config_json parse error: " + ex.Message;
                return false;
            }

            if (startDate == DateOnly.MinValue || endDate == DateOnly.MinValue)
            {
                error = "Strategy config_json enthält keine gültigen backtestStartDate/backtestEndDate.";
                return false;
            }

            // A reversed range is swapped instead of rejected, so the caller always gets start on
            // or before end.
            if (endDate < startDate)
            {
                var tmp = endDate;
                endDate = startDate;
                startDate = tmp;
            }

            return true;
        }
    }
}
