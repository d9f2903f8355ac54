/*
 * Computes DSL expression time series for backtests on a one-minute grid, built from the trading
 * days found in index_data. Before evaluation it loads every referenced data source, option quote
 * and intraday bucket statistic from MySQL. ComputeValuesWithDebug drives the flow: it builds the
 * grid, walks the main and debug expressions with three collectors, and loads each input and
 * aligns it to grid positions. It then evaluates through a memoizing evaluation context and
 * normalizes each value by output type. Every series is a decimal? array of grid length, and
 * opening range, session value and bucket stats index it by day × SessionLengthInMinutes.
 * Bucket-stat masks live in a small process-wide cache guarded by a lock; all other state lasts
 * for one call.
 */
using MySql.Data.MySqlClient;

namespace PelviTec
{
    /// <summary>
    /// Apart from the bucket-stat cache it holds no state. Each loader opens its own MySQL
    /// connection from the given connection string and disposes it before returning.
    /// </summary>
    public static class SYSAFEN_DslEngine
    {
        /// <summary>
        /// Upper bound on cached masks. Once the cache holds this many entries, the next insertion
        /// first clears the whole cache instead of evicting a single entry.
        /// </summary>
        private const int IntradayBucketStatCacheMaxEntries = 32;

        /// <summary>
        /// Guards every read and write of _intradayBucketStatCache. Being static, it is shared by
        /// all engine calls in the process, including concurrent ones.
        /// </summary>
        private static readonly object _intradayBucketStatCacheLock = new();
        /// <summary>
        /// Maps a bucket-stat parameter set to its per-minute-slot mask, where index 0 is the
        /// session-open minute. Entries outlive a call, so a later backtest with an equal key
        /// reuses a mask computed for an earlier one.
        /// </summary>
        private static readonly Dictionary<SYSAFEN_IntradayBucketStatCacheKey, decimal?[]> _intradayBucketStatCache = new();

        /// <summary>
        /// Returns only the main series of ComputeValuesWithDebug. Debug outputs are still
        /// evaluated and then discarded, so callers that never need them still pay for them.
        /// </summary>
        public static IReadOnlyDictionary<DateTime, decimal?> ComputeValues(
            string dataConnectionString,
            SYSAFEN_DslBacktestContext context,
            SYSAFEN_DslSpec spec)
        {
            return ComputeValuesWithDebug(dataConnectionString, context, spec).Main;
        }

        /// <summary>
        /// Runs the whole pipeline for one spec and returns the main series plus one series per
        /// debug output, each keyed by grid timestamp. The order matters: the grid must exist
        /// before any input is aligned. All inputs must be loaded before the evaluation context is
        /// built, because evaluation only looks series up and throws KeyNotFoundException for
        /// anything not preloaded.
        /// </summary>
        public static SYSAFEN_DslComputeWithDebugResult ComputeValuesWithDebug(
            string dataConnectionString,
            SYSAFEN_DslBacktestContext context,
            SYSAFEN_DslSpec spec)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            if (spec == null)
            {
                throw new ArgumentNullException(nameof(spec));
            }

            // The trading-day calendar comes only from dates present in index_data between the
            // backtest bounds, inclusive. A day missing there gets no grid slots, even if other
            // sources have rows for it.
            IReadOnlyList<DateOnly> tradingDays = LoadTradingDaysFromIndexData(
                dataConnectionString,
                context.BacktestStartDate,
                context.BacktestEndDate);

            // With no trading days nothing else is queried. Both the main and the debug
            // dictionaries come back empty, even when debug outputs were requested.
            if (tradingDays.Count == 0)
            {
                return new SYSAFEN_DslComputeWithDebugResult(
                    new Dictionary<DateTime, decimal?>(),
                    new Dictionary<string, IReadOnlyDictionary<DateTime, decimal?>>());
            }

            // The grid fixes the length and order of every series used below. For a 09:30–16:00
            // session each trading day contributes 391 one-minute timestamps, so three trading
            // days give arrays of 1,173 entries.
            SYSAFEN_DslTimeGrid grid = SYSAFEN_DslTimeGrid.Create(tradingDays, spec.Session);

            // Main + Debug-Ausdrücke gemeinsam analysieren (Sources/Options)
            List<SYSAFEN_DslExpression> allExpressions = new() { spec.Expression };
            // A null or empty DebugOutputs list leaves only the main expression to walk.
            if (spec.DebugOutputs != null && spec.DebugOutputs.Count > 0)
            {
                allExpressions.AddRange(spec.DebugOutputs.Select(d => d.Expression));
            }

            // Sources come back deduplicated by data source and field, compared
            // case-insensitively.
            IReadOnlyList<SYSAFEN_DslSourceExpression> sources = SYSAFEN_DslSourceCollector.Collect(allExpressions);

            // Keyed by CreateSourceKey with a case-insensitive comparer, matching the key
            // GetSourceSeries builds during evaluation. The two must stay identical, or lookups
            // during evaluation fail.
            Dictionary<string, decimal?[]> sourceSeries = new(StringComparer.OrdinalIgnoreCase);
            foreach (SYSAFEN_DslSourceExpression source in sources)
            {
                string sourceKey = CreateSourceKey(source);
                if (sourceSeries.ContainsKey(sourceKey))
                {
                    continue;
                }

                // Every source is read over the full backtest date range regardless of the
                // session. Rows outside the session or on non-trading days are dropped later by
                // Align.
                Dictionary<DateTime, decimal?> rawSeries = LoadDataSourceSeries(
                    dataConnectionString,
                    source.DataSource,
                    source.Field,
                    context.BacktestStartDate,
                    context.BacktestEndDate,
                    spec.Session);

                // Align turns the timestamp dictionary into an array indexed by grid position.
                // Positions without a row stay null.
                decimal?[] aligned = grid.Align(rawSeries);
                sourceSeries[sourceKey] = aligned;
            }

            // Option-Quotes aus Expressions sammeln und vorberechnen
            IReadOnlyList<SYSAFEN_DslOptionQuoteExpression> optionQuotes = SYSAFEN_DslOptionCollector.Collect(allExpressions);

            // Keyed by the expression itself. EvaluateOptionQuote later looks the same expression
            // up here, so a lookup succeeds only when the node met during evaluation equals the
            // collected one.
            Dictionary<SYSAFEN_DslOptionQuoteExpression, decimal?[]> optionSeries = new();
            foreach (SYSAFEN_DslOptionQuoteExpression optionExpression in optionQuotes)
            {
                // Each distinct option expression runs its own queries, even when two expressions
                // share contracts. The raw result already holds an entry for every grid timestamp
                // unless no contract was resolved, so Align mostly converts it to array form.
                Dictionary<DateTime, decimal?> rawOption = LoadOptionQuoteSeries(dataConnectionString, context, grid, optionExpression);
                decimal?[] aligned = grid.Align(rawOption);
                optionSeries[optionExpression] = aligned;
            }

            // intraday_bucket_stat (aus der DB berechnet, Ergebnis pro Intraday-Slot wird in der Engine gecached)
            IReadOnlyList<SYSAFEN_DslIntradayBucketStatExpression> intradayBucketStats = SYSAFEN_DslIntradayBucketStatCollector.Collect(allExpressions);

            Dictionary<SYSAFEN_DslIntradayBucketStatExpression, decimal?[]> intradaySeries = new();
            foreach (SYSAFEN_DslIntradayBucketStatExpression intraday in intradayBucketStats)
            {
                // Unlike sources and options, these series are built partly from the process-wide
                // mask cache. The returned array is new for each call, while the mask behind it
                // may be shared.
                decimal?[] aligned = GetOrComputeIntradayBucketStatSeries(dataConnectionString, context, grid, intraday);
                intradaySeries[intraday] = aligned;
            }

            // One context serves the main expression and every debug expression. Its memo lets
            // debug outputs reuse subexpression results already computed for the main series.
            SYSAFEN_DslEvaluationContext evaluationContext = new(grid, sourceSeries, optionSeries, intradaySeries, spec.NullHandling);
            // Evaluation runs entirely in memory; no further database access happens from here on.
            decimal?[] outputSeries = evaluationContext.Evaluate(spec.Expression);

            // Sized to the grid. Every grid timestamp gets an entry, null where the expression had
            // no value.
            Dictionary<DateTime, decimal?> mainSeries = new(grid.Timestamps.Count);
            for (int i = 0; i < grid.Timestamps.Count; i++)
            {
                DateTime timestamp = grid.Timestamps[i];
                // Normalization by output type happens only here, after evaluation. Intermediate
                // results therefore keep full decimal values even when the output type is Bool or
                // Int.
                decimal? value = NormalizeOutput(spec.OutputType, outputSeries[i]);
                mainSeries[timestamp] = value;
            }

            // Debug names compare case-insensitively. If two outputs share a name, or differ only
            // in case, only the later one remains in the result.
            Dictionary<string, IReadOnlyDictionary<DateTime, decimal?>> debugSeries = new(StringComparer.OrdinalIgnoreCase);

            if (spec.DebugOutputs != null && spec.DebugOutputs.Count > 0)
            {
                foreach (SYSAFEN_DslDebugOutputSpec debugOutput in spec.DebugOutputs)
                {
                    // Uses the same context as the main series, so nodes already evaluated there
                    // are served from the memo.
                    decimal?[] values = evaluationContext.Evaluate(debugOutput.Expression);
                    Dictionary<DateTime, decimal?> dict = new(grid.Timestamps.Count);
                    for (int i = 0; i < grid.Timestamps.Count; i++)
                    {
                        DateTime timestamp = grid.Timestamps[i];
                        dict[timestamp] = NormalizeOutput(debugOutput.OutputType, values[i]);
                    }

                    debugSeries[debugOutput.Name] = dict;
                }
            }

            return new SYSAFEN_DslComputeWithDebugResult(mainSeries, debugSeries);
        }

        /// <summary>
        /// Builds a value for every grid timestamp from options_quote in three steps. First it
        /// picks a contract id per trading day. Then it reads all rows for those contracts over the
        /// backtest range, in chunks, into a lookup keyed by quote date, ms of day and contract.
        /// Finally it matches each grid timestamp against that lookup. Timestamps whose day has no
        /// contract, or whose key has no row, get null. If no contract was resolved for any day, it
        /// returns an empty dictionary.
        /// </summary>
        private static Dictionary<DateTime, decimal?> LoadOptionQuoteSeries(
            string dataConnectionString,
            SYSAFEN_DslBacktestContext context,
            SYSAFEN_DslTimeGrid grid,
            SYSAFEN_DslOptionQuoteExpression optionExpression)
        {
            // Only minute and day data are accepted; any other granularity fails before a query
            // runs.
            if (optionExpression.Granularity != DataGranularity.Minute && optionExpression.Granularity != DataGranularity.Day)
            {
                throw new NotSupportedException($"DSL option_quote unterstützt aktuell nur Minute/Day. Angefragt: {optionExpression.Granularity}");
            }

            // A fixed contract id applies to every trading day. A rule may resolve a different
            // contract per day, or none for days it cannot resolve.
            IReadOnlyDictionary<DateOnly, long> contractIdByTradingDay = optionExpression.Selector switch
            {
                SYSAFEN_DslOptionSelectorByContractId byId => grid.TradingDays.ToDictionary(d => d, _ => byId.ContractId),
                SYSAFEN_DslOptionSelectorByRule byRule => ResolveContractIdsForDays(dataConnectionString, context, grid, byRule.Rule),
                _ => throw new NotSupportedException("Unbekannter OptionSelector: " + optionExpression.Selector.GetType().Name)
            };

            // Distinct ids keep the IN lists short when a rule picks the same contract for many
            // days.
            HashSet<long> distinctContractIds = new(contractIdByTradingDay.Values);
            if (distinctContractIds.Count == 0)
            {
                return new Dictionary<DateTime, decimal?>();
            }

            // The granularity column is matched against one-letter tokens: D for day data, M for
            // minute data.
            string granularityToken = optionExpression.Granularity == DataGranularity.Day ? "D" : "M";
            List<long> contractIds = distinctContractIds.ToList();

            // value-Key: QuoteDate + MsOfDay + ContractId
            Dictionary<(DateOnly QuoteDate, int MsOfDay, long ContractId), decimal?> quoteValues = new();

            using MySqlConnection connection = new(dataConnectionString);
            connection.Open();

            // Each chunk of at most 500 ids runs its own query on the same open connection, which
            // bounds the parameter count per statement.
            foreach (List<long> chunk in CreateIdChunks(contractIds, 500))
            {
                // Placeholders are numbered per chunk from @id0, matching the parameters added
                // below with the same index.
                string inClause = string.Join(",", chunk.Select((_, idx) => $"@id{idx}"));
                // The column order here fixes the ordinals ExtractOptionField reads, from
                // bid_price at 3 through implied_vol at 14.
                string sql = $@"
SELECT contract_id, quote_date, ms_of_day,
       bid_price, ask_price,
       open, high, low, close,
       volume, delta, theta, vega, rho, implied_vol
FROM options_quote
WHERE granularity = @granularity
  AND quote_date BETWEEN @d1 AND @d2
  AND contract_id IN ({inClause});";

                using MySqlCommand command = new(sql, connection);
                command.Parameters.AddWithValue("@granularity", granularityToken);
                // Quote dates are bounded by the backtest range, not by the trading days. Rows for
                // dates that have no grid slots are still read and then never matched.
                command.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(
                    context.BacktestStartDate.Year,
                    context.BacktestStartDate.Month,
                    context.BacktestStartDate.Day);
                command.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(
                    context.BacktestEndDate.Year,
                    context.BacktestEndDate.Month,
                    context.BacktestEndDate.Day);

                for (int i = 0; i < chunk.Count; i++)
                {
                    command.Parameters.AddWithValue($"@id{i}", chunk[i]);
                }

                using MySqlDataReader reader = command.ExecuteReader();
                SYSAFEN_FileLogger.Log("[SQL_EXECUTE] LoadOptionQuoteSeries", SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);
                while (reader.Read())
                {
                    long contractId = reader.GetInt64(0);
                    DateTime quoteDateTime = reader.GetDateTime(1);
                    DateOnly quoteDate = new(quoteDateTime.Year, quoteDateTime.Month, quoteDateTime.Day);
                    // A NULL ms_of_day reads as 0, the same value used for day granularity.
                    int msOfDay = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);

                    // Zeitraster folgt dem Session-Grid des Engines (schreibt/expects 0 für Day).
                    if (optionExpression.Granularity == DataGranularity.Day)
                    {
                        msOfDay = 0;
                    }

                    // Only the field requested by the expression is kept; the other columns of the
                    // row are discarded.
                    decimal? value = ExtractOptionField(reader, optionExpression.Field);

                    // A repeated (date, ms, contract) key overwrites the earlier row, so the last
                    // row read wins.
                    quoteValues[(quoteDate, msOfDay, contractId)] = value;
                }
            }

            // Every grid timestamp receives an entry here, so Align fills the full array.
            Dictionary<DateTime, decimal?> resultByTimestamp = new(grid.Timestamps.Count);
            for (int i = 0; i < grid.Timestamps.Count; i++)
            {
                DateTime timestamp = grid.Timestamps[i];
                // The date part selects the contract for this minute, so a rule resolved per day
                // switches contracts at the day boundary.
                DateOnly tradingDay = DateOnly.FromDateTime(timestamp);
                if (!contractIdByTradingDay.TryGetValue(tradingDay, out long contractId))
                {
                    resultByTimestamp[timestamp] = null;
                    continue;
                }

                // Minute data is matched by milliseconds since midnight: 09:31:00 gives
                // 9·3,600,000 + 31·60,000 = 34,260,000. Day data always uses 0, so every minute of
                // a day gets that day's single quote.
                int msOfDay = optionExpression.Granularity == DataGranularity.Day
                    ? 0
                    : (timestamp.Hour * 60 * 60 * 1000) + (timestamp.Minute * 60 * 1000) + (timestamp.Second * 1000) + timestamp.Millisecond;

                resultByTimestamp[timestamp] = quoteValues.TryGetValue((tradingDay, msOfDay, contractId), out decimal? v) ? v : null;
            }

            return resultByTimestamp;
        }

        /// <summary>
        /// Reads the requested field from the current reader row by ordinal and returns null for
        /// SQL NULL. Mid is the plain average of bid and ask, so 1.10 and 1.30 give 1.20, and it is
        /// null if either side is missing. Volume is read as a 32-bit integer and converted to
        /// decimal. An unrecognized field yields null instead of throwing.
        /// </summary>
        private static decimal? ExtractOptionField(MySqlDataReader reader, SYSAFEN_DslOptionQuoteField field)
        {
            decimal? bid = reader.IsDBNull(3) ? null : reader.GetDecimal(3);
            decimal? ask = reader.IsDBNull(4) ? null : reader.GetDecimal(4);

            return field switch
            {
                SYSAFEN_DslOptionQuoteField.Bid => bid,
                SYSAFEN_DslOptionQuoteField.Ask => ask,
                SYSAFEN_DslOptionQuoteField.Mid => bid is null || ask is null ? null : (bid.Value + ask.Value) / 2m,
                SYSAFEN_DslOptionQuoteField.Open => reader.IsDBNull(5) ? null : reader.GetDecimal(5),
                SYSAFEN_DslOptionQuoteField.High => reader.IsDBNull(6) ? null : reader.GetDecimal(6),
                SYSAFEN_DslOptionQuoteField.Low => reader.IsDBNull(7) ? null : reader.GetDecimal(7),
                SYSAFEN_DslOptionQuoteField.Close => reader.IsDBNull(8) ? null : reader.GetDecimal(8),
                SYSAFEN_DslOptionQuoteField.Volume => reader.IsDBNull(9) ? null : reader.GetInt32(9),
                SYSAFEN_DslOptionQuoteField.Delta => reader.IsDBNull(10) ? null : reader.GetDecimal(10),
                SYSAFEN_DslOptionQuoteField.Theta => reader.IsDBNull(11) ? null : reader.GetDecimal(11),
                SYSAFEN_DslOptionQuoteField.Vega => reader.IsDBNull(12) ? null : reader.GetDecimal(12),
                SYSAFEN_DslOptionQuoteField.Rho => reader.IsDBNull(13) ? null : reader.GetDecimal(13),
                SYSAFEN_DslOptionQuoteField.ImpliedVolatility => reader.IsDBNull(14) ? null : reader.GetDecimal(14),
                _ => null
            };
        }

        /// <summary>
        /// Lazily splits ids into consecutive lists of at most maxChunkSize, preserving order.
        /// Nothing is yielded for an empty input, and a non-positive size falls back to 500.
        /// </summary>
        private static IEnumerable<List<long>> CreateIdChunks(IReadOnlyList<long> ids, int maxChunkSize)
        {
            if (ids.Count == 0)
            {
                yield break;
            }

            if (maxChunkSize <= 0)
            {
                maxChunkSize = 500;
            }

            // The last chunk holds the remainder: 1,201 ids with size 500 give chunks of 500, 500
            // and 201.
            for (int i = 0; i < ids.Count; i += maxChunkSize)
            {
                int take = Math.Min(maxChunkSize, ids.Count - i);
                List<long> chunk = new(take);
                for (int j = 0; j < take; j++)
                {
                    chunk.Add(ids[i + j]);
                }
                yield return chunk;
            }
        }

        /// <summary>
        /// Chooses one contract per trading day. It reads the underlying at each day's session-open
        /// minute and loads all matching contracts for the widest expiry range any day could need,
        /// in a single query. For each day it takes the earliest expiry inside that day's window
        /// and, within it, the strike nearest the target. Days with no underlying value at the
        /// open, no expiry in range or no contracts are left out, which makes their option values
        /// null.
        /// </summary>
        private static Dictionary<DateOnly, long> ResolveContractIdsForDays(
            string dataConnectionString,
            SYSAFEN_DslBacktestContext context,
            SYSAFEN_DslTimeGrid grid,
            SYSAFEN_DslOptionRule rule)
        {
            Dictionary<DateOnly, long> result = new();

            // The rule must name an underlying source; this check runs before any query.
            if (string.IsNullOrWhiteSpace(rule.UnderlyingDataSource))
            {
                throw new ArgumentException("Option-Rule benötigt UnderlyingDataSource (z.B. 'SPX_MINUTE').");
            }

            // Session-Zeit: wir nutzen SessionOpen für den Underlying-Wert pro Handelstag
            Dictionary<DateTime, decimal?> underlyingMinuteSeries = LoadDataSourceSeries(
                dataConnectionString,
                rule.UnderlyingDataSource,
                null,
                context.BacktestStartDate,
                context.BacktestEndDate,
                grid.Session);

            // Wir laden einmal alle relevanten Kontrakte für den globalen Expiry-Bereich (bei FIXED = er selbst, bei DTE-Range = Band)
            (DateOnly minExpiry, DateOnly maxExpiry) = GetGlobalExpiryRange(context, rule.ExpirySelection);

            // The option type is passed as a single letter: C for calls, P for puts.
            char optionTypeToken = rule.OptionType == SYSAFEN_DslOptionType.Call ? 'C' : 'P';

            // One query covers every day. With a DTE range of 0 to 7 days and a backtest from day
            // S to day E, expiries from S through E+7 are loaded, which contains each day's own
            // window.
            IReadOnlyList<(long ContractId, decimal StrikePrice, DateOnly ExpiryDate)> contracts =
                LoadContractsForExpiryRange(dataConnectionString, rule.Symbol, optionTypeToken, minExpiry, maxExpiry);

            // Groups contracts by expiry date, so each day only scans the strikes of the one
            // expiry it picks.
            Dictionary<DateOnly, List<(long ContractId, decimal Strike)>> contractsByExpiry = new();
            foreach ((long ContractId, decimal StrikePrice, DateOnly ExpiryDate) c in contracts)
            {
                if (!contractsByExpiry.TryGetValue(c.ExpiryDate, out List<(long ContractId, decimal Strike)>? list))
                {
                    list = new List<(long ContractId, decimal Strike)>();
                    contractsByExpiry[c.ExpiryDate] = list;
                }
                list.Add((c.ContractId, c.StrikePrice));
            }

            // Alle verfügbaren Expiry-Dates sortiert vorhalten (ermöglicht schnelle min/max-Suche pro Day).
            List<DateOnly> expiryDatesSorted = contractsByExpiry.Keys.OrderBy(d => d).ToList();

            // Sortieren pro Expiry nach Strike: ermöglicht binäre Suche für den nähsten Strike-Kandidaten.
            foreach (KeyValuePair<DateOnly, List<(long ContractId, decimal Strike)>> kvp in contractsByExpiry)
            {
                // TryPickNearestStrike's binary search requires this sort. List.Sort is not
                // stable, so among contracts with equal strikes, which one wins is unspecified.
                kvp.Value.Sort((a, b) => a.Strike.CompareTo(b.Strike));
            }

            foreach (DateOnly day in grid.TradingDays)
            {
                // Underlying value am Session-Open nehmen
                DateTime currentDayOpen = day.ToDateTime(grid.Session.SessionOpen);
                // The underlying series was loaded with a null field, i.e. each mapping's default
                // column such as index_value for SPX_MINUTE, over the whole backtest. Only the
                // exact session-open timestamp of each day is read here; a row stamped at another
                // millisecond of that minute does not count.
                if (!underlyingMinuteSeries.TryGetValue(currentDayOpen, out decimal? underlyingValue) || underlyingValue is null)
                {
                    continue;
                }

                (DateOnly minExpDate, DateOnly maxExpDate) = GetExpiryRange(day, rule.ExpirySelection);

                // Only the at-the-money case and unknown selections depend on the underlying.
                // Fixed and nearest use the price from the rule, so for them the underlying only
                // decides whether a day is skipped.
                decimal targetStrike = rule.StrikeSelection switch
                {
                    SYSAFEN_DslOptionStrikeFixed f => f.StrikePrice,
                    SYSAFEN_DslOptionStrikeAtTheMoney => underlyingValue.Value,
                    SYSAFEN_DslOptionStrikeNearest n => n.ReferencePrice,
                    _ => underlyingValue.Value
                };

                // Binary search für den ersten Exp >= minExpDate, verworfen wenn > maxExpDate.
                DateOnly? firstExpiry = TryGetFirstExpiryInRange(expiryDatesSorted, minExpDate, maxExpDate);
                // No expiry inside the day's window leaves that day without a contract.
                if (firstExpiry is null)
                {
                    continue;
                }

                if (!contractsByExpiry.TryGetValue(firstExpiry.Value, out List<(long ContractId, decimal Strike)>? contractsForExpiry) ||
                    contractsForExpiry.Count == 0)
                {
                    continue;
                }

                // Binary search in der nach Strike sortierten Kontraktliste dieses Expiry nach dem nächsten Strike.
                (long ContractId, decimal Strike)? pick = TryPickNearestStrike(contractsForExpiry, targetStrike);
                if (pick is null)
                {
                    continue;
                }

                result[day] = pick.Value.ContractId;
            }

            return result;
        }

        /// <summary>
        /// Returns the earliest expiry in [minExp, maxExp], or null. Example: expiries on days 3,
        /// 10 and 17 with a window of 4 to 9 give lower-bound index 1 (day 10), which lies beyond
        /// 9, so the result is null. With a window of 4 to 12 the result is day 10.
        /// </summary>
        private static DateOnly? TryGetFirstExpiryInRange(
            IReadOnlyList<DateOnly> sortedExpiries,
            DateOnly minExp,
            DateOnly maxExp)
        {
            if (sortedExpiries.Count == 0)
            {
                return null;
            }

            int startIndex = LowerBound(sortedExpiries, minExp);
            if (startIndex < 0 || startIndex >= sortedExpiries.Count)
            {
                return null;
            }

            DateOnly candidate = sortedExpiries[startIndex];
            if (candidate > maxExp)
            {
                return null;
            }

            return candidate;
        }

        /// <summary>
        /// Liefert den Kontrakt mit nächstliegendem Strike (via binary search).
        /// Input muss nach Strike sortiert sein (Item2 = Strike).
        /// </summary>
        private static (long ContractId, decimal Strike)? TryPickNearestStrike(
            IReadOnlyList<(long ContractId, decimal Strike)> sortedByStrike,
            decimal targetStrike)
        {
            if (sortedByStrike.Count == 0)
            {
                return null;
            }

            // upper is the first index whose strike is at least the target. With strikes 4990,
            // 5000, 5010 and target 5004, upper is 2; the neighbours 5000 and 5010 differ by 4 and
            // 6, so 5000 is picked.
            int upper = LowerBoundByStrike(sortedByStrike, targetStrike);
            // A target at or below the lowest strike: the lowest strike is nearest.
            if (upper <= 0)
            {
                return sortedByStrike[0];
            }

            // A target above every strike: the highest strike is nearest.
            if (upper >= sortedByStrike.Count)
            {
                return sortedByStrike[^1];
            }

            (long ContractId, decimal Strike) lower = sortedByStrike[upper - 1];
            (long ContractId, decimal Strike) higher = sortedByStrike[upper];

            decimal lowerDiff = Math.Abs(lower.Strike - targetStrike);
            decimal higherDiff = Math.Abs(higher.Strike - targetStrike);

            // A tie goes to the lower strike, because only a strictly smaller difference picks the
            // higher one; target 5005 between 5000 and 5010 returns 5000.
            return higherDiff < lowerDiff ? higher : lower;
        }

        /// <summary>
        /// Lower bound: returns the first index whose date is not earlier than value, or Count when
        /// all dates are earlier. sorted must be in ascending order.
        /// </summary>
        private static int LowerBound(IReadOnlyList<DateOnly> sorted, DateOnly value)
        {
            int lo = 0;
            int hi = sorted.Count;
            while (lo < hi)
            {
                // The midpoint is written as lo + (hi − lo) / 2 so the sum cannot overflow for
                // large indices.
                int mid = lo + ((hi - lo) / 2);
                if (sorted[mid] < value)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            return lo;
        }

        /// <summary>
        /// Same lower-bound search as LowerBound, over strikes. Returns Count when every strike is
        /// below the target.
        /// </summary>
        private static int LowerBoundByStrike(IReadOnlyList<(long ContractId, decimal Strike)> sortedByStrike, decimal targetStrike)
        {
            int lo = 0;
            int hi = sortedByStrike.Count;
            while (lo < hi)
            {
                int mid = lo + ((hi - lo) / 2);
                if (sortedByStrike[mid].Strike < targetStrike)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }

            return lo;
        }

        /// <summary>
        /// Widest expiry span any trading day of the backtest can ask for, used to load contracts
        /// once. A fixed expiry is a single day. A DTE range extends both backtest ends by its
        /// bounds. Any other selection uses the backtest bounds themselves, which contain every
        /// per-day range GetExpiryRange produces for it.
        /// </summary>
        private static (DateOnly minExpiry, DateOnly maxExpiry) GetGlobalExpiryRange(
            SYSAFEN_DslBacktestContext context,
            SYSAFEN_DslOptionExpirySelection expirySelection)
        {
            return expirySelection switch
            {
                SYSAFEN_DslOptionExpiryFixed f => (f.ExpiryDate, f.ExpiryDate),
                SYSAFEN_DslOptionExpiryDteRange r => (context.BacktestStartDate.AddDays(r.MinDteDays), context.BacktestEndDate.AddDays(r.MaxDteDays)),
                _ => (context.BacktestStartDate, context.BacktestEndDate)
            };
        }

        /// <summary>
        /// Expiry window for one quote day: the fixed expiry date, the day plus MinDteDays through
        /// the day plus MaxDteDays, or the day itself for any other selection. With MinDte 1 and
        /// MaxDte 5, day D accepts expiries D+1 to D+5.
        /// </summary>
        private static (DateOnly minExpiry, DateOnly maxExpiry) GetExpiryRange(
            DateOnly quoteDate,
            SYSAFEN_DslOptionExpirySelection expirySelection)
        {
            return expirySelection switch
            {
                SYSAFEN_DslOptionExpiryFixed f => (f.ExpiryDate, f.ExpiryDate),
                SYSAFEN_DslOptionExpiryDteRange r => (quoteDate.AddDays(r.MinDteDays), quoteDate.AddDays(r.MaxDteDays)),
                _ => (quoteDate, quoteDate)
            };
        }

        /// <summary>
        /// Loads id, strike and expiry of every contract of the symbol and option type whose expiry
        /// falls in the inclusive range, in database order. Reversed bounds are swapped first, so a
        /// range given backwards still matches.
        /// </summary>
        private static IReadOnlyList<(long ContractId, decimal StrikePrice, DateOnly ExpiryDate)> LoadContractsForExpiryRange(
            string dataConnectionString,
            string symbol,
            char optionType,
            DateOnly minExpiry,
            DateOnly maxExpiry)
        {
            if (maxExpiry < minExpiry)
            {
                (minExpiry, maxExpiry) = (maxExpiry, minExpiry);
            }

            var result = new List<(long ContractId, decimal StrikePrice, DateOnly ExpiryDate)>();

            using MySqlConnection connection = new(dataConnectionString);
            connection.Open();

            const string sql = @"
SELECT id, strike_price, expiry_date
FROM options_contract
WHERE symbol = @symbol
  AND option_type = @option_type
  AND expiry_date BETWEEN @min_expiry AND @max_expiry;";

            using MySqlCommand command = new(sql, connection);
            command.Parameters.AddWithValue("@symbol", symbol);
            command.Parameters.AddWithValue("@option_type", optionType.ToString());
            // Both bounds are sent as midnight DateTime values of the expiry days.
            command.Parameters.AddWithValue("@min_expiry", minExpiry.ToDateTime(TimeOnly.MinValue));
            command.Parameters.AddWithValue("@max_expiry", maxExpiry.ToDateTime(TimeOnly.MinValue));

            using MySqlDataReader reader = command.ExecuteReader();
            SYSAFEN_FileLogger.Log("[SQL_EXECUTE] LoadContractsForExpiryRange", SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);
            while (reader.Read())
            {
                long id = reader.GetInt64(0);
                decimal strike = reader.GetDecimal(1);
                DateTime expiry = reader.GetDateTime(2);

                DateOnly expiryDate = new(expiry.Year, expiry.Month, expiry.Day);
                result.Add((id, strike, expiryDate));
            }

            return result;
        }

        /// <summary>
        /// Returns the distinct dates of index_data within the inclusive bounds, in ascending
        /// order. This list defines the trading days of the grid and the order in which its day
        /// blocks are laid out.
        /// </summary>
        private static IReadOnlyList<DateOnly> LoadTradingDaysFromIndexData(
            string dataConnectionString,
            DateOnly fromDate,
            DateOnly toDate)
        {
            List<DateOnly> result = new();

            using MySqlConnection connection = new(dataConnectionString);
            connection.Open();

            const string sql = @"
SELECT DISTINCT index_date
FROM index_data
WHERE index_date BETWEEN @d1 AND @d2
ORDER BY index_date;";

            using MySqlCommand command = new(sql, connection);
            command.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day);
            command.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(toDate.Year, toDate.Month, toDate.Day);

            using MySqlDataReader reader = command.ExecuteReader();
            SYSAFEN_FileLogger.Log("[SQL_EXECUTE] LoadTradingDaysFromIndexData", SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);
            while (reader.Read())
            {
                DateTime value = reader.GetDateTime(0);
                result.Add(new DateOnly(value.Year, value.Month, value.Day));
            }

            return result;
        }

        /// <summary>
        /// Reads one mapped column for the backtest date range into a dictionary keyed by calendar
        /// date plus milliseconds of day. For DbMsOfDay mappings the milliseconds come from a table
        /// column. For EOD mappings a constant session-open or session-close offset is selected, so
        /// each daily row lands on that minute. Zeros in intraday index price columns become null.
        /// For the SPX minute value column, a null at the open or close minute is filled from the
        /// bar's open or close.
        /// </summary>
        private static Dictionary<DateTime, decimal?> LoadDataSourceSeries(
            string dataConnectionString,
            string dataSource,
            string? field,
            DateOnly startDate,
            DateOnly endDate,
            SYSAFEN_DslSessionSpec session)
        {
            // Empty or whitespace names are rejected before any mapping or query.
            if (string.IsNullOrWhiteSpace(dataSource))
            {
                throw new ArgumentException("data_source darf nicht leer sein.");
            }

            // Unknown data sources or fields throw NotSupportedException from MapDataSource before
            // a connection is opened.
            SYSAFEN_DslDataSourceMapping mapping = MapDataSource(dataSource, field);

            Dictionary<DateTime, decimal?> result = new();

            using MySqlConnection connection = new(dataConnectionString);
            connection.Open();

            // True only for the SPX_MINUTE value mapping (index_data.index_value with ms_of_day).
            // This case selects the extra open and close columns used by the fallback below.
            bool isSpxMinute = string.Equals(mapping.Table, "index_data", StringComparison.OrdinalIgnoreCase)
                               && string.Equals(mapping.ValueColumn, "index_value", StringComparison.OrdinalIgnoreCase)
                               && string.Equals(mapping.MillisecondsColumn, "ms_of_day", StringComparison.OrdinalIgnoreCase)
                               && mapping.TimestampMode == SYSAFEN_DslTimestampMode.DbMsOfDay;

            // Index tables where 0 in a price column stands for a missing value. Volume and count
            // columns are not listed, so a 0 there stays 0.
            bool isIntradayIndexTableWithZeroMissingValue =
                (string.Equals(mapping.Table, "index_data", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(mapping.Table, "index_data_seconds", StringComparison.OrdinalIgnoreCase)) &&
                (string.Equals(mapping.ValueColumn, "index_value", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(mapping.ValueColumn, "index_open", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(mapping.ValueColumn, "index_high", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(mapping.ValueColumn, "index_low", StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(mapping.ValueColumn, "index_close", StringComparison.OrdinalIgnoreCase));

            // Session bounds in milliseconds since midnight: 09:30 gives 34,200,000 and 16:00
            // gives 57,600,000.
            int msOpen = (int)session.SessionOpen.ToTimeSpan().TotalMilliseconds;
            int msClose = (int)session.SessionClose.ToTimeSpan().TotalMilliseconds;

            // For DbMsOfDay the column name goes into the SELECT. The EOD modes insert a numeric
            // literal instead, so every row of index_data_eod gets the same ms value.
            string msExpression = mapping.TimestampMode switch
            {
                SYSAFEN_DslTimestampMode.DbMsOfDay => mapping.MillisecondsColumn
                                                  ?? throw new InvalidOperationException("Mapping für '" + dataSource + "' benötigt MillisecondsColumn."),
                SYSAFEN_DslTimestampMode.SessionOpen => msOpen.ToString(),
                SYSAFEN_DslTimestampMode.SessionClose => msClose.ToString(),
                _ => "0"
            };

            // Sorting by date alone suffices when ms is a constant; intraday mappings also sort by
            // the ms column.
            string orderByColumns = mapping.TimestampMode != SYSAFEN_DslTimestampMode.DbMsOfDay
                ? mapping.DateColumn ?? ""
                : mapping.DateColumn + ", " + mapping.MillisecondsColumn;

            // The SQL text is composed from strings produced by MapDataSource plus the ms
            // expression; only the two dates are sent as parameters.
            string sql = isSpxMinute
                ? $"SELECT {mapping.DateColumn} AS d, {msExpression} AS ms, index_value AS v, index_open AS o, index_close AS c " +
                  $"FROM `{mapping.Table}` WHERE {mapping.DateColumn} BETWEEN @d1 AND @d2 ORDER BY {orderByColumns}"
                : $"SELECT {mapping.DateColumn} AS d, {msExpression} AS ms, {mapping.ValueColumn} AS v " +
                  $"FROM `{mapping.Table}` WHERE {mapping.DateColumn} BETWEEN @d1 AND @d2 ORDER BY {orderByColumns}";

            using MySqlCommand command = new(sql, connection);
            command.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(startDate.Year, startDate.Month, startDate.Day);
            command.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(endDate.Year, endDate.Month, endDate.Day);

            using MySqlDataReader reader = command.ExecuteReader();
            SYSAFEN_FileLogger.Log("[SQL_EXECUTE] LoadDataSourceSeries", SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);
            while (reader.Read())
            {
                DateTime eventDay = reader.GetDateTime("d");
                // The ms alias is read as Int32, whether it is a column or the constant literal.
                int msOfDay = reader.GetInt32("ms");

                // The timestamp is the row's date at midnight plus ms, so 34,260,000 ms gives
                // 09:31 on that date. It must equal a grid timestamp exactly for Align to place
                // the value.
                DateTime timestamp = new DateTime(eventDay.Year, eventDay.Month, eventDay.Day)
                                     .AddMilliseconds(msOfDay);

                // Convert.ToDecimal accepts integer columns such as index_volume as well as
                // decimal ones.
                decimal? value = reader.IsDBNull(reader.GetOrdinal("v"))
                    ? null
                    : Convert.ToDecimal(reader["v"]);

                // Ein Index-Wert von exakt 0 ist für reale Spotdaten im Intraday-Index nicht zulässig.
                // In der Quelle wird 0 als "Missing value" transportiert -> DSL null.
                if (isIntradayIndexTableWithZeroMissingValue && value.HasValue && value.Value == 0m)
                {
                    value = null;
                }

                // EOD-Fallback: session_open/session_close haben oft keine exakten Minute-Zeitstempel in index_data.
                // Für SPX_MINUTE (OHLC-Bars) verwenden wir genau diesen Zeitstempel; deshalb Fallback auf Bar-Open/Close.
                if (isSpxMinute && !value.HasValue)
                {
                    // The fallback applies only at the exact open or close millisecond; at any
                    // other minute a missing value stays null.
                    if (msOfDay == msOpen && !reader.IsDBNull(reader.GetOrdinal("o")))
                    {
                        value = Convert.ToDecimal(reader["o"]);
                    }
                    else if (msOfDay == msClose && !reader.IsDBNull(reader.GetOrdinal("c")))
                    {
                        value = Convert.ToDecimal(reader["c"]);
                    }
                }

                // A repeated timestamp overwrites the earlier row, so the later one in ORDER BY
                // order wins.
                result[timestamp] = value;
            }

            return result;
        }

        /// <summary>
        /// Translates a data source name, compared case-insensitively, and an optional field into
        /// table, date column, ms column, value column and timestamp mode. The SPX minute and
        /// second sources reject unknown fields. The EMA, SMA and fluctuation sources fall back to
        /// their 20 column for any unrecognized field. The daily fluctuation source ignores the
        /// field, and SPX_EOD requires open or close. Any other name throws.
        /// </summary>
        private static SYSAFEN_DslDataSourceMapping MapDataSource(string dataSource, string? field)
        {
            if (string.Equals(dataSource, "SPX_MINUTE", StringComparison.OrdinalIgnoreCase))
            {
                // Field 'Close' or ' close ' normalizes to CLOSE and selects index_close. A null
                // field normalizes to an empty string and selects index_value.
                string normalized = NormalizeField(field);
                string column = normalized switch
                {
                    "VALUE" or "PRICE" or "" => "index_value",
                    "OPEN" => "index_open",
                    "HIGH" => "index_high",
                    "LOW" => "index_low",
                    "CLOSE" => "index_close",
                    "VOLUME" => "index_volume",
                    "COUNT" => "index_count",
                    _ => throw new NotSupportedException("SPX_MINUTE: field='" + field + "' ist unbekannt. Erlaubt: value|open|high|low|close|volume|count.")
                };

                return new SYSAFEN_DslDataSourceMapping(
                    Table: "index_data",
                    DateColumn: "index_date",
                    MillisecondsColumn: "ms_of_day",
                    ValueColumn: column,
                    TimestampMode: SYSAFEN_DslTimestampMode.DbMsOfDay
                );
            }

            if (string.Equals(dataSource, "SPX_SECOND", StringComparison.OrdinalIgnoreCase))
            {
                string normalized = NormalizeField(field);
                string column = normalized switch
                {
                    "VALUE" or "PRICE" or "" => "index_value",
                    "OPEN" => "index_open",
                    "HIGH" => "index_high",
                    "LOW" => "index_low",
                    "CLOSE" => "index_close",
                    "VOLUME" => "index_volume",
                    "COUNT" => "index_count",
                    _ => throw new NotSupportedException("SPX_SECOND: field='" + field + "' ist unbekannt. Erlaubt: value|open|high|low|close|volume|count.")
                };

                return new SYSAFEN_DslDataSourceMapping(
                    Table: "index_data_seconds",
                    DateColumn: "index_date",
                    MillisecondsColumn: "ms_of_day",
                    ValueColumn: column,
                    TimestampMode: SYSAFEN_DslTimestampMode.DbMsOfDay
                );
            }

            if (string.Equals(dataSource, "SPX_EMA", StringComparison.OrdinalIgnoreCase))
            {
                string normalized = NormalizeField(field);
                // Field 'ema_5' normalizes to EMA5 and selects ema_value_5, while 'EMA10' matches
                // no case and falls back to ema_value_20.
                string column = normalized switch
                {
                    "EMA5" => "ema_value_5",
                    "EMA20" => "ema_value_20",
                    "EMA40" => "ema_value_40",
                    _ => "ema_value_20"
                };

                return new SYSAFEN_DslDataSourceMapping(
                    Table: "minute_ema",
                    DateColumn: "ema_date",
                    MillisecondsColumn: "ms_ema_time",
                    ValueColumn: column,
                    TimestampMode: SYSAFEN_DslTimestampMode.DbMsOfDay
                );
            }

            if (string.Equals(dataSource, "SPX_SMA", StringComparison.OrdinalIgnoreCase))
            {
                string normalized = NormalizeField(field);
                string column = normalized switch
                {
                    "SMA5" => "sma_value_5",
                    "SMA20" => "sma_value_20",
                    "SMA40" => "sma_value_40",
                    _ => "sma_value_20"
                };

                return new SYSAFEN_DslDataSourceMapping(
                    Table: "minute_sma",
                    DateColumn: "sma_date",
                    MillisecondsColumn: "ms_sma_time",
                    ValueColumn: column,
                    TimestampMode: SYSAFEN_DslTimestampMode.DbMsOfDay
                );
            }

            if (string.Equals(dataSource, "SPX_FLUCTUATION", StringComparison.OrdinalIgnoreCase))
            {
                string normalized = NormalizeField(field);
                string column = normalized switch
                {
                    "FLUC5" => "fluctuation_value_5",
                    "FLUC20" => "fluctuation_value_20",
                    "FLUC40" => "fluctuation_value_40",
                    _ => "fluctuation_value_20"
                };

                return new SYSAFEN_DslDataSourceMapping(
                    Table: "minute_fluctuation",
                    DateColumn: "fluctuation_date",
                    MillisecondsColumn: "ms_fluctuation_time",
                    ValueColumn: column,
                    TimestampMode: SYSAFEN_DslTimestampMode.DbMsOfDay
                );
            }

            if (string.Equals(dataSource, "SPX_FLUCTUATION_DAILY", StringComparison.OrdinalIgnoreCase))
            {
                // The field is not consulted; this source always reads fluctuation_value_day at
                // the intraday ms column.
                return new SYSAFEN_DslDataSourceMapping(
                    Table: "minute_fluctuation",
                    DateColumn: "fluctuation_date",
                    MillisecondsColumn: "ms_fluctuation_time",
                    ValueColumn: "fluctuation_value_day",
                    TimestampMode: SYSAFEN_DslTimestampMode.DbMsOfDay
                );
            }

            if (string.Equals(dataSource, "SPX_EOD", StringComparison.OrdinalIgnoreCase))
            {
                string normalized = NormalizeField(field);
                // Through the timestamp mode, EOD open values land on the session-open minute and
                // close values on the session-close minute.
                if (normalized == "OPEN")
                {
                    return new SYSAFEN_DslDataSourceMapping(
                        Table: "index_data_eod",
                        DateColumn: "index_date",
                        MillisecondsColumn: null,
                        ValueColumn: "index_open",
                        TimestampMode: SYSAFEN_DslTimestampMode.SessionOpen
                    );
                }

                if (normalized == "CLOSE")
                {
                    return new SYSAFEN_DslDataSourceMapping(
                        Table: "index_data_eod",
                        DateColumn: "index_date",
                        MillisecondsColumn: null,
                        ValueColumn: "index_close",
                        TimestampMode: SYSAFEN_DslTimestampMode.SessionClose
                    );
                }

                throw new NotSupportedException("SPX_EOD benötigt field='open' oder field='close'.");
            }

            throw new NotSupportedException(
                "Unbekannte/noch nicht unterstützte data_source '" + dataSource + "'.");
        }

        /// <summary>
        /// Canonical form for field matching: trimmed, upper-cased with the invariant culture and
        /// stripped of underscores, so 'ema_20' and 'Ema20' both give EMA20. Null, empty or
        /// whitespace input gives an empty string.
        /// </summary>
        private static string NormalizeField(string? field)
        {
            if (string.IsNullOrWhiteSpace(field))
            {
                return "";
            }

            string trimmed = field.Trim();
            string normalized = trimmed.ToUpperInvariant();
            normalized = normalized.Replace("_", "");

            // Für indikatoren ist die Großschreibung irrelevant, aber ihr Suffix-Tag im value.
            if (normalized.StartsWith("EMA", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            if (normalized.StartsWith("SMA", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            if (normalized.StartsWith("FLUC", StringComparison.OrdinalIgnoreCase))
            {
                return normalized;
            }

            return normalized;
        }

        /// <summary>
        /// Key shared by the source collector, the loaded-series dictionary and GetSourceSeries:
        /// data source and field joined with '|', with a null field treated as empty. The
        /// dictionaries using it compare case-insensitively. Spellings that map to one column but
        /// differ in text, such as no field and 'value', still form separate keys and load
        /// separately.
        /// </summary>
        private static string CreateSourceKey(SYSAFEN_DslSourceExpression source)
        {
            string field = source.Field ?? "";
            return source.DataSource + "|" + field;
        }

        /// <summary>
        /// Applies the output type to one value. Null stays null, Bool maps any nonzero to 1 and
        /// zero to 0, and Int truncates toward zero (2.9 gives 2, −2.9 gives −2). Any other type
        /// returns the value unchanged.
        /// </summary>
        private static decimal? NormalizeOutput(SYSAFEN_DslOutputType outputType, decimal? value)
        {
            if (!value.HasValue)
            {
                return null;
            }

            return outputType switch
            {
                SYSAFEN_DslOutputType.Bool => value.Value != 0m ? 1m : 0m,
                SYSAFEN_DslOutputType.Int => decimal.Truncate(value.Value),
                _ => value
            };
        }

        /// <summary>
        /// Expands a per-minute-slot statistic into a full grid series by repeating the same slot
        /// values on every trading day. The expression must give either both FromDate and ToDate or
        /// a positive LookbackYears; when both dates are present they win and the lookback is
        /// ignored. The cache key stores only the fields the chosen mode uses, so rolling keys
        /// differ by backtest end date while fixed-range keys do not.
        /// </summary>
        private static decimal?[] GetOrComputeIntradayBucketStatSeries(
            string dataConnectionString,
            SYSAFEN_DslBacktestContext context,
            SYSAFEN_DslTimeGrid grid,
            SYSAFEN_DslIntradayBucketStatExpression expression)
        {
            bool usesFixedRange = expression.FromDate.HasValue && expression.ToDate.HasValue;
            if (!usesFixedRange && (!expression.LookbackYears.HasValue || expression.LookbackYears.Value <= 0))
            {
                throw new ArgumentException("intraday_bucket_stat benötigt lookback_years oder from_date/to_date.");
            }

            SYSAFEN_IntradayBucketStatCacheKey cacheKey = new(
                DataSource: expression.DataSource,
                Metric: expression.Metric,
                LookbackYears: usesFixedRange ? null : expression.LookbackYears,
                AnchorEndDate: usesFixedRange ? null : context.BacktestEndDate,
                FixedFromDate: usesFixedRange ? expression.FromDate : null,
                FixedToDate: usesFixedRange ? expression.ToDate : null,
                WeekdayBitmask: expression.WeekdayBitmask,
                SessionOpen: grid.Session.SessionOpen,
                SessionClose: grid.Session.SessionClose
            );

            // The mask is requested with the grid's session length, so its slot count matches the
            // grid's day blocks.
            decimal?[] maskByMinuteSlot = GetOrComputeIntradayBucketStatMask(dataConnectionString, cacheKey, grid.SessionLengthInMinutes);

            // Anwenden auf alle Timestamps: Slot = Position innerhalb der Session (Index modulo Session-Länge).
            decimal?[] result = new decimal?[grid.Timestamps.Count];
            int slots = grid.SessionLengthInMinutes;
            for (int i = 0; i < result.Length; i++)
            {
                // With 391 minutes per day, index 787 is 2·391 + 5: slot 5, five minutes after the
                // open on the third day. This relies on each day contributing exactly
                // SessionLengthInMinutes timestamps.
                int slot = slots <= 0 ? 0 : (i % slots);
                // Slots beyond the mask length read as null.
                result[i] = slot >= 0 && slot < maskByMinuteSlot.Length ? maskByMinuteSlot[slot] : null;
            }

            return result;
        }

        /// <summary>
        /// Returns the cached mask for the key, or computes it from index_data and stores it. The
        /// lock is held only for the lookup and the store, not during the queries. Two callers
        /// asking for the same missing key at once may both compute it, and the later store
        /// replaces the earlier one. The same array is handed out on every later hit, so callers
        /// must copy it and never modify it.
        /// </summary>
        private static decimal?[] GetOrComputeIntradayBucketStatMask(
            string dataConnectionString,
            SYSAFEN_IntradayBucketStatCacheKey key,
            int sessionLengthInMinutes)
        {
            lock (_intradayBucketStatCacheLock)
            {
                if (_intradayBucketStatCache.TryGetValue(key, out decimal?[]? cached))
                {
                    return cached;
                }
            }

            bool usesFixedRange = key.FixedFromDate.HasValue && key.FixedToDate.HasValue;

            DateOnly fromDate;
            DateOnly toDate;
            if (usesFixedRange)
            {
                fromDate = key.FixedFromDate!.Value;
                toDate = key.FixedToDate!.Value;
            }
            else
            {
                // Keys built by GetOrComputeIntradayBucketStatSeries always pass this check; any
                // other incomplete combination fails here.
                if (!key.AnchorEndDate.HasValue || !key.LookbackYears.HasValue)
                {
                    throw new InvalidOperationException("intraday_bucket_stat cache key ist ungültig (rolling).");
                }

                toDate = key.AnchorEndDate.Value;
                // Lookback counts calendar years back from the anchor, for example 3 years before
                // the backtest end date. AddYears maps 29 February to 28 February when the target
                // year is not a leap year.
                fromDate = toDate.AddYears(-key.LookbackYears.Value);
            }

            decimal?[] computed;
            // Metric names compare case-insensitively. An unknown metric throws before anything is
            // stored, so it is never cached.
            if (string.Equals(key.Metric, "close_minus_open", StringComparison.OrdinalIgnoreCase))
            {
                computed = ComputeIntradayBucketStatMask_CloseMinusOpen(
                    dataConnectionString,
                    fromDate,
                    toDate,
                    key.WeekdayBitmask,
                    key.SessionOpen,
                    key.SessionClose,
                    sessionLengthInMinutes
                );
            }
            else if (string.Equals(key.Metric, "minute_close_minus_open", StringComparison.OrdinalIgnoreCase))
            {
                computed = ComputeIntradayBucketStatMask_MinuteCloseMinusOpen(
                    dataConnectionString,
                    fromDate,
                    toDate,
                    key.WeekdayBitmask,
                    key.SessionOpen,
                    key.SessionClose,
                    sessionLengthInMinutes
                );
            }
            else
            {
                throw new ArgumentException("intraday_bucket_stat: unknown metric '" + key.Metric + "'.");
            }

            lock (_intradayBucketStatCacheLock)
            {
                // Kleiner Safety-Cap gegen Speicherwachstum bei extrem vielen verschiedenen Parametern.
                if (_intradayBucketStatCache.Count >= IntradayBucketStatCacheMaxEntries)
                {
                    _intradayBucketStatCache.Clear();
                }
                _intradayBucketStatCache[key] = computed;
            }

            return computed;
        }

        /// <summary>
        /// Per minute slot of the session, averages the slot's close minus that day's session-open
        /// value over all days in the range that pass the weekday filter. A first query reads each
        /// day's value at exactly the session-open millisecond. A second reads every row between
        /// open and close and accumulates differences only for days that have an open value.
        /// Example: open 5000 with slot 10 at 5003, and open 4990 with slot 10 at 4988, give (3 −
        /// 2) / 2 = 0.5 for slot 10.
        /// </summary>
        private static decimal?[] ComputeIntradayBucketStatMask_CloseMinusOpen(
            string dataConnectionString,
            DateOnly fromDate,
            DateOnly toDate,
            int? weekdayBitmask,
            TimeOnly sessionOpen,
            TimeOnly sessionClose,
            int sessionLengthInMinutes)
        {
            // A non-positive length is raised to 1, so the arrays below are never empty.
            if (sessionLengthInMinutes <= 0)
            {
                sessionLengthInMinutes = 1;
            }

            int msOpen = (int)sessionOpen.ToTimeSpan().TotalMilliseconds;
            int msClose = (int)sessionClose.ToTimeSpan().TotalMilliseconds;
            // A session that ends before it starts is rejected; equal open and close give a single
            // slot.
            if (msClose < msOpen)
            {
                throw new ArgumentException("SessionClose liegt vor SessionOpen.");
            }

            // Session-Open-Wert pro Tag (index_open, sonst index_value); Tage ohne Wert entfallen
            Dictionary<DateOnly, decimal> sessionOpenByDay = new(capacity: 1200);

            using (MySqlConnection connection = new(dataConnectionString))
            {
                connection.Open();

                const string sqlOpen = @"
SELECT index_date, index_open, index_value
FROM index_data
WHERE index_date BETWEEN @d1 AND @d2
  AND ms_of_day = @openMs
ORDER BY index_date;";

                using (MySqlCommand command = new(sqlOpen, connection))
                {
                    command.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day);
                    command.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(toDate.Year, toDate.Month, toDate.Day);
                    // Only a row stamped exactly at the open millisecond counts. A day whose first
                    // row comes later has no open value and contributes nothing.
                    command.Parameters.AddWithValue("@openMs", msOpen);

                    using MySqlDataReader reader = command.ExecuteReader();
                    SYSAFEN_FileLogger.Log("[SQL_EXECUTE] ComputeIntradayBucketStatMask_CloseMinusOpen:open", SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);
                    while (reader.Read())
                    {
                        DateTime day = reader.GetDateTime(0);
                        DateOnly tradingDay = new(day.Year, day.Month, day.Day);

                        // A day passes the weekday filter when its bit is set in the mask; a null
                        // mask keeps all days. Bit positions follow WeekdayToBitmask.
                        if (weekdayBitmask.HasValue)
                        {
                            int dayMask = WeekdayToBitmask(tradingDay);
                            if ((dayMask & weekdayBitmask.Value) == 0)
                            {
                                continue;
                            }
                        }

                        decimal? open = reader.IsDBNull(1) ? null : Convert.ToDecimal(reader.GetValue(1));
                        decimal? value = reader.IsDBNull(2) ? null : Convert.ToDecimal(reader.GetValue(2));

                        // Analog zu anderen Mappings: 0 als "invalid" behandeln
                        if (open.HasValue && open.Value == 0m) open = null;
                        if (value.HasValue && value.Value == 0m) value = null;

                        // index_open is preferred; index_value is used only when index_open is
                        // missing or zero.
                        decimal? sessionOpenValue = open ?? value;
                        if (sessionOpenValue.HasValue) sessionOpenByDay[tradingDay] = sessionOpenValue.Value;
                    }
                }
            }

            // Bucketwerte: Summe(Close im Slot - Session-Open des Tages) pro Session-Minute-Slot
            decimal[] sumByMinuteSlot = new decimal[sessionLengthInMinutes];
            int[] countByMinuteSlot = new int[sessionLengthInMinutes];

            using (MySqlConnection connection = new(dataConnectionString))
            {
                connection.Open();

                const string sqlClose = @"
SELECT index_date, ms_of_day, index_close, index_value
FROM index_data
WHERE index_date BETWEEN @d1 AND @d2
  AND ms_of_day BETWEEN @openMs AND @closeMs
ORDER BY index_date, ms_of_day;";

                using (MySqlCommand command = new(sqlClose, connection))
                {
                    command.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day);
                    command.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(toDate.Year, toDate.Month, toDate.Day);
                    command.Parameters.AddWithValue("@openMs", msOpen);
                    command.Parameters.AddWithValue("@closeMs", msClose);

                    using MySqlDataReader reader = command.ExecuteReader();
                    SYSAFEN_FileLogger.Log("[SQL_EXECUTE] ComputeIntradayBucketStatMask_CloseMinusOpen:close", SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);
                    while (reader.Read())
                    {
                        DateTime day = reader.GetDateTime(0);
                        DateOnly tradingDay = new(day.Year, day.Month, day.Day);

                        if (weekdayBitmask.HasValue)
                        {
                            int dayMask = WeekdayToBitmask(tradingDay);
                            if ((dayMask & weekdayBitmask.Value) == 0)
                            {
                                continue;
                            }
                        }

                        // Days filtered out, or without an open value in the first pass, are
                        // skipped here too.
                        if (!sessionOpenByDay.TryGetValue(tradingDay, out decimal sessionOpenValue))
                        {
                            continue;
                        }

                        int msOfDay = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                        // Integer division floors an offset inside a minute to that minute:
                        // 09:31:45 with a 09:30 open is 105,000 ms, slot 1. The close millisecond
                        // itself lands in the last slot, 390 for 09:30–16:00.
                        int slot = (msOfDay - msOpen) / 60000;
                        if (slot < 0 || slot >= sessionLengthInMinutes)
                        {
                            continue;
                        }

                        decimal? close = reader.IsDBNull(2) ? null : Convert.ToDecimal(reader.GetValue(2));
                        decimal? value = reader.IsDBNull(3) ? null : Convert.ToDecimal(reader.GetValue(3));

                        if (close.HasValue && close.Value == 0m) close = null;
                        if (value.HasValue && value.Value == 0m) value = null;

                        // index_close is preferred, and index_value is used only when it is
                        // missing or zero. A row with neither is not counted.
                        decimal? effectiveClose = close ?? value;
                        if (!effectiveClose.HasValue)
                        {
                            continue;
                        }

                        decimal diff = effectiveClose.Value - sessionOpenValue;
                        sumByMinuteSlot[slot] += diff;
                        countByMinuteSlot[slot]++;
                    }
                }
            }

            decimal?[] mask = new decimal?[sessionLengthInMinutes];
            for (int i = 0; i < mask.Length; i++)
            {
                // Slots that never received a value stay null rather than 0.
                mask[i] = countByMinuteSlot[i] > 0 ? sumByMinuteSlot[i] / countByMinuteSlot[i] : null;
            }

            return mask;
        }

        /// <summary>
        /// Per minute slot, averages each row's own close minus its own open over the days in range
        /// that pass the weekday filter. Unlike close_minus_open it needs no session-open reference
        /// and runs a single query. Rows missing index_open are skipped, while a missing close
        /// falls back to index_value. Example: slot 0 bars of 5000→5002 and 4990→4989 give (2 − 1)
        /// / 2 = 0.5.
        /// </summary>
        private static decimal?[] ComputeIntradayBucketStatMask_MinuteCloseMinusOpen(
            string dataConnectionString,
            DateOnly fromDate,
            DateOnly toDate,
            int? weekdayBitmask,
            TimeOnly sessionOpen,
            TimeOnly sessionClose,
            int sessionLengthInMinutes)
        {
            if (sessionLengthInMinutes <= 0)
            {
                sessionLengthInMinutes = 1;
            }

            int msOpen = (int)sessionOpen.ToTimeSpan().TotalMilliseconds;
            int msClose = (int)sessionClose.ToTimeSpan().TotalMilliseconds;
            if (msClose < msOpen)
            {
                throw new ArgumentException("SessionClose liegt vor SessionOpen.");
            }

            // Metrik ist pro (Tag, Minute) definiert: index_close - index_open im selben Slot.
            decimal[] sumByMinuteSlot = new decimal[sessionLengthInMinutes];
            int[] countByMinuteSlot = new int[sessionLengthInMinutes];

            using (MySqlConnection connection = new(dataConnectionString))
            {
                connection.Open();

                const string sql = @"
SELECT index_date, ms_of_day, index_open, index_close, index_value
FROM index_data
WHERE index_date BETWEEN @d1 AND @d2
  AND ms_of_day BETWEEN @openMs AND @closeMs
ORDER BY index_date, ms_of_day;";

                using MySqlCommand command = new(sql, connection);
                command.Parameters.Add("@d1", MySqlDbType.Date).Value = new DateTime(fromDate.Year, fromDate.Month, fromDate.Day);
                command.Parameters.Add("@d2", MySqlDbType.Date).Value = new DateTime(toDate.Year, toDate.Month, toDate.Day);
                command.Parameters.AddWithValue("@openMs", msOpen);
                command.Parameters.AddWithValue("@closeMs", msClose);

                using MySqlDataReader reader = command.ExecuteReader();
                SYSAFEN_FileLogger.Log("[SQL_EXECUTE] ComputeIntradayBucketStatMask_MinuteCloseMinusOpen", SYSAFEN_FileLogger.LOGTYPE.SQL_EXECUTE);
                while (reader.Read())
                {
                    DateTime day = reader.GetDateTime(0);
                    DateOnly tradingDay = new(day.Year, day.Month, day.Day);

                    if (weekdayBitmask.HasValue)
                    {
                        int dayMask = WeekdayToBitmask(tradingDay);
                        if ((dayMask & weekdayBitmask.Value) == 0)
                        {
                            continue;
                        }
                    }

                    int msOfDay = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                    int slot = (msOfDay - msOpen) / 60000;
                    if (slot < 0 || slot >= sessionLengthInMinutes)
                    {
                        continue;
                    }

                    decimal? open = reader.IsDBNull(2) ? null : Convert.ToDecimal(reader.GetValue(2));
                    decimal? close = reader.IsDBNull(3) ? null : Convert.ToDecimal(reader.GetValue(3));
                    decimal? value = reader.IsDBNull(4) ? null : Convert.ToDecimal(reader.GetValue(4));

                    // Zeros in any price column count as missing, as in the other index_data
                    // readers.
                    if (open.HasValue && open.Value == 0m) open = null;
                    if (close.HasValue && close.Value == 0m) close = null;
                    if (value.HasValue && value.Value == 0m) value = null;

                    decimal? effectiveClose = close ?? value;

                    if (!open.HasValue || !effectiveClose.HasValue)
                    {
                        continue;
                    }

                    decimal diff = effectiveClose.Value - open.Value;
                    sumByMinuteSlot[slot] += diff;
                    countByMinuteSlot[slot]++;
                }
            }

            decimal?[] mask = new decimal?[sessionLengthInMinutes];
            for (int i = 0; i < mask.Length; i++)
            {
                // Empty slots stay null, so a grid series built from this mask reads null at those
                // minutes.
                mask[i] = countByMinuteSlot[i] > 0 ? sumByMinuteSlot[i] / countByMinuteSlot[i] : null;
            }

            return mask;
        }

        /// <summary>
        /// One bit per weekday, from Sunday at bit 0 to Saturday at bit 6. A filter of 62 (bits
        /// 1–5) keeps Monday to Friday, and 34 (2 + 32) keeps only Monday and Friday.
        /// </summary>
        private static int WeekdayToBitmask(DateOnly day)
        {
            return day.DayOfWeek switch
            {
                DayOfWeek.Sunday => 1 << 0, // Sun
                DayOfWeek.Monday => 1 << 1, // Mon
                DayOfWeek.Tuesday => 1 << 2, // Tue
                DayOfWeek.Wednesday => 1 << 3, // Wed
                DayOfWeek.Thursday => 1 << 4, // Thu
                DayOfWeek.Friday => 1 << 5, // Fri
                DayOfWeek.Saturday => 1 << 6, // Sat
                _ => 0
            };
        }

        /// <summary>
        /// Value equality of the record makes equal parameter sets share a cache entry. Rolling
        /// keys carry LookbackYears and AnchorEndDate with null fixed dates; fixed-range keys carry
        /// the reverse. DataSource and the session bounds are part of the key, so the same metric
        /// over a different session gets its own mask.
        /// </summary>
        private sealed record SYSAFEN_IntradayBucketStatCacheKey(
            string DataSource,
            string Metric,
            int? LookbackYears,
            DateOnly? AnchorEndDate,
            DateOnly? FixedFromDate,
            DateOnly? FixedToDate,
            int? WeekdayBitmask,
            TimeOnly SessionOpen,
            TimeOnly SessionClose
        );

        /// <summary>
        /// Main maps each grid timestamp to the normalized main value; DebugOutputs maps each debug
        /// name to its own timestamp series on the same grid.
        /// </summary>
        public sealed record SYSAFEN_DslComputeWithDebugResult(
            IReadOnlyDictionary<DateTime, decimal?> Main,
            IReadOnlyDictionary<string, IReadOnlyDictionary<DateTime, decimal?>> DebugOutputs
        );

        /// <summary>
        /// MillisecondsColumn is null for EOD mappings, which take their time of day from the
        /// session bounds instead. DbMsOfDay mappings require it.
        /// </summary>
        private sealed record SYSAFEN_DslDataSourceMapping(
            string Table,
            string? DateColumn,
            string? MillisecondsColumn,
            string ValueColumn,
            SYSAFEN_DslTimestampMode TimestampMode
        );

        /// <summary>
        /// How a row's time of day is found. DbMsOfDay reads the mapping's ms column, while
        /// SessionOpen and SessionClose pin every row to the session-open or session-close minute
        /// of its date.
        /// </summary>
        private enum SYSAFEN_DslTimestampMode
        {
            DbMsOfDay,
            SessionOpen,
            SessionClose
        }

        /// <summary>
        /// Ordered one-minute timestamps from session open to session close, inclusive, for each
        /// trading day, plus a reverse index from timestamp to position. When the session bounds
        /// fall on whole minutes, position i belongs to day i / SessionLengthInMinutes; the
        /// day-based operators rely on this.
        /// </summary>
        private sealed class SYSAFEN_DslTimeGrid
        {
            /// <summary>
            /// Lets AlignFast place each source value in constant time.
            /// </summary>
            private readonly Dictionary<DateTime, int> _indexByTimestamp;

            public IReadOnlyList<DateOnly> TradingDays { get; }

            public IReadOnlyList<DateTime> Timestamps { get; }

            public int SessionLengthInMinutes { get; }

            public SYSAFEN_DslSessionSpec Session { get; }

            private SYSAFEN_DslTimeGrid(
                IReadOnlyList<DateOnly> tradingDays,
                IReadOnlyList<DateTime> timestamps,
                int sessionLengthInMinutes,
                SYSAFEN_DslSessionSpec session)
            {
                TradingDays = tradingDays;
                Timestamps = timestamps;
                SessionLengthInMinutes = sessionLengthInMinutes;
                Session = session;

                _indexByTimestamp = new Dictionary<DateTime, int>(timestamps.Count);
                for (int i = 0; i < timestamps.Count; i++)
                {
                    _indexByTimestamp[timestamps[i]] = i;
                }
            }

            /// <summary>
            /// Builds the grid for the trading days in the order given. Timestamps are created with
            /// DateOnly.ToDateTime, so they compare equal to the date-plus-milliseconds keys the
            /// loaders build.
            /// </summary>
            public static SYSAFEN_DslTimeGrid Create(IReadOnlyList<DateOnly> tradingDays, SYSAFEN_DslSessionSpec session)
            {
                List<DateTime> allTimestamps = new(tradingDays.Count * 400);

                // DateTime.Today only anchors both bounds to one date so their difference can be
                // taken. Example: 09:30 to 16:00 is 390 minutes, plus 1 for the inclusive close,
                // giving 391.
                DateTime sessionOpen = DateTime.Today.Add(session.SessionOpen.ToTimeSpan());
                DateTime sessionClose = DateTime.Today.Add(session.SessionClose.ToTimeSpan());
                int sessionMinutes = (int)Math.Round((sessionClose - sessionOpen).TotalMinutes) + 1;
                // A session whose close precedes its open is counted as 1 minute, while the loop
                // below adds no timestamps for its days.
                if (sessionMinutes <= 0)
                {
                    sessionMinutes = 1;
                }

                foreach (DateOnly day in tradingDays)
                {
                    DateTime start = day.ToDateTime(session.SessionOpen);
                    DateTime end = day.ToDateTime(session.SessionClose);
                    // Both ends are included, so a day gets one timestamp per whole minute from
                    // open through close.
                    for (DateTime current = start; current <= end; current = current.AddMinutes(1))
                    {
                        allTimestamps.Add(current);
                    }
                }

                return new SYSAFEN_DslTimeGrid(tradingDays, allTimestamps, sessionMinutes, session);
            }

            /// <summary>
            /// Returns a new array of grid length with each source value at its timestamp's
            /// position. Timestamps not on the grid, such as seconds, out-of-session minutes or
            /// non-trading days, are ignored. Grid positions without a source value stay null.
            /// </summary>
            public decimal?[] Align(IReadOnlyDictionary<DateTime, decimal?> valuesByTimestamp)
            {
                // Für große Zeitintervalle (z.B. mehrere SPX_MINUTE Rules über viele Jahre)
                // wird über die Quellwerte iteriert.
                return AlignFast(valuesByTimestamp);
            }

            /// <summary>
            /// Iteriert über das Dictionary der Quellwerte und setzt die Werte über ein Timestamp->Index Dictionary.
            /// </summary>
            public decimal?[] AlignFast(IReadOnlyDictionary<DateTime, decimal?> valuesByTimestamp)
            {
                decimal?[] aligned = new decimal?[Timestamps.Count];

                foreach (KeyValuePair<DateTime, decimal?> kvp in valuesByTimestamp)
                {
                    // The cost grows with the number of source rows, not with the grid size.
                    if (_indexByTimestamp.TryGetValue(kvp.Key, out int idx))
                    {
                        aligned[idx] = kvp.Value;
                    }
                }

                return aligned;
            }
        }

        /// <summary>
        /// Gathers the data-source leaves of expression trees so they can be loaded before
        /// evaluation. All three collectors and Evaluate switch over the same expression types and
        /// throw on unknown ones, so a new expression type has to be added to all four.
        /// </summary>
        private static class SYSAFEN_DslSourceCollector
        {
            public static IReadOnlyList<SYSAFEN_DslSourceExpression> Collect(SYSAFEN_DslExpression expression)
            {
                return Collect(new[] { expression });
            }

            public static IReadOnlyList<SYSAFEN_DslSourceExpression> Collect(IEnumerable<SYSAFEN_DslExpression> expressions)
            {
                // Duplicates collapse by CreateSourceKey, case-insensitively; the last occurrence
                // is the one kept.
                Dictionary<string, SYSAFEN_DslSourceExpression> unique = new(StringComparer.OrdinalIgnoreCase);
                foreach (SYSAFEN_DslExpression expr in expressions)
                {
                    Walk(expr, unique);
                }

                return unique.Values.ToList();
            }

            private static void Walk(SYSAFEN_DslExpression expression, Dictionary<string, SYSAFEN_DslSourceExpression> unique)
            {
                switch (expression)
                {
                    case SYSAFEN_DslSourceExpression source:
                        unique[CreateSourceKey(source)] = source;
                        break;
                    case SYSAFEN_DslUnaryExpression unary:
                        Walk(unary.Argument, unique);
                        break;
                    case SYSAFEN_DslBinaryExpression binary:
                        Walk(binary.Left, unique);
                        Walk(binary.Right, unique);
                        break;
                    case SYSAFEN_DslCrossUpExpression crossUp:
                        Walk(crossUp.Left, unique);
                        Walk(crossUp.Right, unique);
                        break;
                    case SYSAFEN_DslCrossDownExpression crossDown:
                        Walk(crossDown.Left, unique);
                        Walk(crossDown.Right, unique);
                        break;
                    case SYSAFEN_DslIfExpression ifExpression:
                        Walk(ifExpression.Condition, unique);
                        Walk(ifExpression.ThenExpression, unique);
                        Walk(ifExpression.ElseExpression, unique);
                        break;
                    case SYSAFEN_DslShiftExpression shift:
                        Walk(shift.Expression, unique);
                        break;
                    case SYSAFEN_DslRollingExpression rolling:
                        Walk(rolling.Expression, unique);
                        break;
                    case SYSAFEN_DslPctChangeExpression pctChange:
                        Walk(pctChange.Expression, unique);
                        break;
                    case SYSAFEN_DslEmaExpression ema:
                        Walk(ema.Expression, unique);
                        break;
                    case SYSAFEN_DslOpeningRangeExpression openingRange:
                        Walk(openingRange.Expression, unique);
                        break;
                    case SYSAFEN_DslSessionValueExpression sessionValue:
                        Walk(sessionValue.Expression, unique);
                        break;
                    case SYSAFEN_DslOptionQuoteExpression:
                        // Optionen werden separat über Option-Cache in ComputeValuesWithDebug geladen.
                        break;
                    case SYSAFEN_DslIntradayBucketStatExpression:
                        // Intraday-Bucket-Stat ist kein Source-Item (wird separat berechnet/gecacht)
                        break;
                    case SYSAFEN_DslConstantExpression:
                    case SYSAFEN_DslConstantBoolExpression:
                    case SYSAFEN_DslSessionMsExpression:
                    case SYSAFEN_DslMsOfDayExpression:
                        break;
                    default:
                        throw new ArgumentException("Unbekannter Expression-Typ: " + expression.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Finds every intraday bucket statistic node in the expression trees. Duplicates collapse
        /// through the HashSet using the expression type's own equality, and the evaluation context
        /// uses that same equality when it looks the node up again.
        /// </summary>
        private static class SYSAFEN_DslIntradayBucketStatCollector
        {
            public static IReadOnlyList<SYSAFEN_DslIntradayBucketStatExpression> Collect(IEnumerable<SYSAFEN_DslExpression> expressions)
            {
                HashSet<SYSAFEN_DslIntradayBucketStatExpression> set = new();
                foreach (SYSAFEN_DslExpression expr in expressions)
                {
                    Walk(expr, set);
                }

                return set.ToList();
            }

            private static void Walk(SYSAFEN_DslExpression expression, HashSet<SYSAFEN_DslIntradayBucketStatExpression> set)
            {
                switch (expression)
                {
                    case SYSAFEN_DslIntradayBucketStatExpression intraday:
                        set.Add(intraday);
                        break;
                    case SYSAFEN_DslUnaryExpression unary:
                        Walk(unary.Argument, set);
                        break;
                    case SYSAFEN_DslBinaryExpression binary:
                        Walk(binary.Left, set);
                        Walk(binary.Right, set);
                        break;
                    case SYSAFEN_DslCrossUpExpression crossUp:
                        Walk(crossUp.Left, set);
                        Walk(crossUp.Right, set);
                        break;
                    case SYSAFEN_DslCrossDownExpression crossDown:
                        Walk(crossDown.Left, set);
                        Walk(crossDown.Right, set);
                        break;
                    case SYSAFEN_DslIfExpression ifExpression:
                        Walk(ifExpression.Condition, set);
                        Walk(ifExpression.ThenExpression, set);
                        Walk(ifExpression.ElseExpression, set);
                        break;
                    case SYSAFEN_DslShiftExpression shift:
                        Walk(shift.Expression, set);
                        break;
                    case SYSAFEN_DslRollingExpression rolling:
                        Walk(rolling.Expression, set);
                        break;
                    case SYSAFEN_DslPctChangeExpression pctChange:
                        Walk(pctChange.Expression, set);
                        break;
                    case SYSAFEN_DslEmaExpression ema:
                        Walk(ema.Expression, set);
                        break;
                    case SYSAFEN_DslOpeningRangeExpression openingRange:
                        Walk(openingRange.Expression, set);
                        break;
                    case SYSAFEN_DslSessionValueExpression sessionValue:
                        Walk(sessionValue.Expression, set);
                        break;
                    case SYSAFEN_DslOptionQuoteExpression:
                    case SYSAFEN_DslSourceExpression:
                    case SYSAFEN_DslConstantExpression:
                    case SYSAFEN_DslConstantBoolExpression:
                    case SYSAFEN_DslSessionMsExpression:
                    case SYSAFEN_DslMsOfDayExpression:
                        break;
                    default:
                        throw new ArgumentException("Unbekannter Expression-Typ: " + expression.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Same traversal as the other collectors, collecting option quote nodes. Each distinct
        /// node becomes one LoadOptionQuoteSeries call.
        /// </summary>
        private static class SYSAFEN_DslOptionCollector
        {
            public static IReadOnlyList<SYSAFEN_DslOptionQuoteExpression> Collect(SYSAFEN_DslExpression expression)
            {
                return Collect(new[] { expression });
            }

            public static IReadOnlyList<SYSAFEN_DslOptionQuoteExpression> Collect(IEnumerable<SYSAFEN_DslExpression> expressions)
            {
                HashSet<SYSAFEN_DslOptionQuoteExpression> set = new();
                foreach (SYSAFEN_DslExpression expr in expressions)
                {
                    Walk(expr, set);
                }

                return set.ToList();
            }

            private static void Walk(SYSAFEN_DslExpression expression, HashSet<SYSAFEN_DslOptionQuoteExpression> set)
            {
                switch (expression)
                {
                    case SYSAFEN_DslOptionQuoteExpression option:
                        set.Add(option);
                        break;
                    case SYSAFEN_DslUnaryExpression unary:
                        Walk(unary.Argument, set);
                        break;
                    case SYSAFEN_DslBinaryExpression binary:
                        Walk(binary.Left, set);
                        Walk(binary.Right, set);
                        break;
                    case SYSAFEN_DslCrossUpExpression crossUp:
                        Walk(crossUp.Left, set);
                        Walk(crossUp.Right, set);
                        break;
                    case SYSAFEN_DslCrossDownExpression crossDown:
                        Walk(crossDown.Left, set);
                        Walk(crossDown.Right, set);
                        break;
                    case SYSAFEN_DslIfExpression ifExpression:
                        Walk(ifExpression.Condition, set);
                        Walk(ifExpression.ThenExpression, set);
                        Walk(ifExpression.ElseExpression, set);
                        break;
                    case SYSAFEN_DslShiftExpression shift:
                        Walk(shift.Expression, set);
                        break;
                    case SYSAFEN_DslRollingExpression rolling:
                        Walk(rolling.Expression, set);
                        break;
                    case SYSAFEN_DslPctChangeExpression pctChange:
                        Walk(pctChange.Expression, set);
                        break;
                    case SYSAFEN_DslEmaExpression ema:
                        Walk(ema.Expression, set);
                        break;
                    case SYSAFEN_DslOpeningRangeExpression openingRange:
                        Walk(openingRange.Expression, set);
                        break;
                    case SYSAFEN_DslSessionValueExpression sessionValue:
                        Walk(sessionValue.Expression, set);
                        break;
                    case SYSAFEN_DslSourceExpression:
                    case SYSAFEN_DslConstantExpression:
                    case SYSAFEN_DslConstantBoolExpression:
                    case SYSAFEN_DslSessionMsExpression:
                    case SYSAFEN_DslMsOfDayExpression:
                    case SYSAFEN_DslIntradayBucketStatExpression:
                        break;
                    default:
                        throw new ArgumentException("Unbekannter Expression-Typ: " + expression.GetType().Name);
                }
            }
        }

        /// <summary>
        /// Evaluates expression trees over the preloaded series during one ComputeValuesWithDebug
        /// call. Every evaluator allocates a fresh result array and never writes into its inputs.
        /// This matters because memoized results and the preloaded source, option and bucket-stat
        /// arrays are shared between nodes and handed back by reference.
        /// </summary>
        private sealed class SYSAFEN_DslEvaluationContext
        {
            private readonly SYSAFEN_DslTimeGrid _grid;
            private readonly IReadOnlyDictionary<string, decimal?[]> _sources;
            private readonly IReadOnlyDictionary<SYSAFEN_DslOptionQuoteExpression, decimal?[]> _options;
            private readonly IReadOnlyDictionary<SYSAFEN_DslIntradayBucketStatExpression, decimal?[]> _intradayBucketStats;
            private readonly SYSAFEN_DslNullHandling _nullHandling;
            /// <summary>
            /// Results per expression for the lifetime of this context, so a subtree that appears
            /// several times is evaluated once.
            /// </summary>
            private readonly Dictionary<SYSAFEN_DslExpression, decimal?[]> _memoized = new();

            public SYSAFEN_DslEvaluationContext(
                SYSAFEN_DslTimeGrid grid,
                IReadOnlyDictionary<string, decimal?[]> sources,
                IReadOnlyDictionary<SYSAFEN_DslOptionQuoteExpression, decimal?[]> options,
                IReadOnlyDictionary<SYSAFEN_DslIntradayBucketStatExpression, decimal?[]> intradayBucketStats,
                SYSAFEN_DslNullHandling nullHandling)
            {
                _grid = grid;
                _sources = sources;
                _options = options;
                _intradayBucketStats = intradayBucketStats;
                _nullHandling = nullHandling;
            }

            /// <summary>
            /// Recursive dispatcher: the evaluators call back into Evaluate for their children, so
            /// every node's result is memoized on the way up. Memo lookups use the expression's own
            /// equality as the dictionary key.
            /// </summary>
            public decimal?[] Evaluate(SYSAFEN_DslExpression expression)
            {
                if (_memoized.TryGetValue(expression, out decimal?[]? cached))
                {
                    return cached;
                }

                decimal?[] result = expression switch
                {
                    SYSAFEN_DslConstantExpression constant => CreateConstantSeries(constant.Value),
                    SYSAFEN_DslConstantBoolExpression constantBool => CreateConstantSeries(constantBool.Value ? 1m : 0m),
                    SYSAFEN_DslSourceExpression source => GetSourceSeries(source),
                    SYSAFEN_DslUnaryExpression unary => EvaluateUnary(unary),
                    SYSAFEN_DslBinaryExpression binary => EvaluateBinary(binary),
                    SYSAFEN_DslIfExpression ifExpression => EvaluateIf(ifExpression),
                    SYSAFEN_DslShiftExpression shift => EvaluateShift(shift),
                    SYSAFEN_DslRollingExpression rolling => EvaluateRolling(rolling),
                    SYSAFEN_DslPctChangeExpression pctChange => EvaluatePctChange(pctChange),
                    SYSAFEN_DslCrossUpExpression crossUp => EvaluateCrossUp(crossUp),
                    SYSAFEN_DslCrossDownExpression crossDown => EvaluateCrossDown(crossDown),
                    SYSAFEN_DslEmaExpression ema => EvaluateEma(ema),
                    SYSAFEN_DslOpeningRangeExpression openingRange => EvaluateOpeningRange(openingRange),
                    SYSAFEN_DslSessionValueExpression sessionValue => EvaluateSessionValue(sessionValue),
                    SYSAFEN_DslOptionQuoteExpression optionQuote => EvaluateOptionQuote(optionQuote),
                    SYSAFEN_DslIntradayBucketStatExpression intraday => EvaluateIntradayBucketStat(intraday),
                    SYSAFEN_DslSessionMsExpression => EvaluateSessionMs(),
                    SYSAFEN_DslMsOfDayExpression => EvaluateMsOfDay(),
                    _ => throw new ArgumentException("Unbekannter Expression-Typ: " + expression.GetType().Name)
                };

                _memoized[expression] = result;
                return result;
            }

            /// <summary>
            /// Only returns preloaded series. An option node the collector did not see throws
            /// KeyNotFoundException instead of being loaded here.
            /// </summary>
            private decimal?[] EvaluateOptionQuote(SYSAFEN_DslOptionQuoteExpression optionQuote)
            {
                if (_options.TryGetValue(optionQuote, out decimal?[]? cached))
                {
                    return cached;
                }

                throw new KeyNotFoundException("OptionQuoteSeries fehlt für den angegebenen DSL Ausdruck.");
            }

            /// <summary>
            /// Same rule as EvaluateOptionQuote, for bucket statistics: a node that was not
            /// preloaded throws.
            /// </summary>
            private decimal?[] EvaluateIntradayBucketStat(SYSAFEN_DslIntradayBucketStatExpression intraday)
            {
                if (_intradayBucketStats.TryGetValue(intraday, out decimal?[]? cached))
                {
                    return cached;
                }

                throw new KeyNotFoundException("IntradayBucketStatSeries fehlt für den angegebenen DSL Ausdruck.");
            }

            /// <summary>
            /// Fills every grid position with the constant; boolean constants arrive here as 1 or
            /// 0.
            /// </summary>
            private decimal?[] CreateConstantSeries(decimal value)
            {
                decimal?[] result = new decimal?[_grid.Timestamps.Count];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = value;
                }

                return result;
            }

            /// <summary>
            /// Milliseconds since the same day's session open: 09:31 with a 09:30 open gives
            /// 60,000, and the open minute itself gives 0.
            /// </summary>
            private decimal?[] EvaluateSessionMs()
            {
                decimal?[] result = new decimal?[_grid.Timestamps.Count];
                TimeOnly sessionOpen = _grid.Session.SessionOpen;

                for (int i = 0; i < result.Length; i++)
                {
                    DateTime ts = _grid.Timestamps[i];
                    DateTime anchor = ts.Date.Add(sessionOpen.ToTimeSpan());
                    double ms = (ts - anchor).TotalMilliseconds;
                    result[i] = (decimal)ms;
                }

                return result;
            }

            /// <summary>
            /// Example: 09:30 gives 34,200,000 and 16:00 gives 57,600,000.
            /// </summary>
            private decimal?[] EvaluateMsOfDay()
            {
                decimal?[] result = new decimal?[_grid.Timestamps.Count];

                for (int i = 0; i < result.Length; i++)
                {
                    DateTime ts = _grid.Timestamps[i];
                    // index_data.ms_of_day ist Kalender-Zeitbasis (0..24h), daher bewusst
                    // aus TimeOfDay ableiten und NICHT aus (ts - SessionOpenAnchor).
                    result[i] = (decimal)ts.TimeOfDay.TotalMilliseconds;
                }

                return result;
            }

            /// <summary>
            /// Looks up by the same key ComputeValuesWithDebug used when loading; a source that was
            /// not loaded throws KeyNotFoundException.
            /// </summary>
            private decimal?[] GetSourceSeries(SYSAFEN_DslSourceExpression source)
            {
                string key = CreateSourceKey(source);
                if (!_sources.TryGetValue(key, out decimal?[]? values))
                {
                    throw new KeyNotFoundException("DSL Source nicht geladen: " + key);
                }

                return values;
            }

            /// <summary>
            /// Applies abs, neg or not to each value. Null stays null for every operator, and null
            /// handling is not applied. 'not' maps 0 to 1 and any nonzero to 0. The operator text
            /// is trimmed and lower-cased; an unknown operator throws on the first element, so an
            /// empty series never throws.
            /// </summary>
            private decimal?[] EvaluateUnary(SYSAFEN_DslUnaryExpression unary)
            {
                decimal?[] input = Evaluate(unary.Argument);
                decimal?[] result = new decimal?[input.Length];

                string op = unary.Operator.Trim().ToLowerInvariant();
                for (int i = 0; i < input.Length; i++)
                {
                    decimal? value = input[i];
                    result[i] = op switch
                    {
                        "abs" => value.HasValue ? Math.Abs(value.Value) : null,
                        "neg" => value.HasValue ? -value.Value : null,
                        "not" => ToBool(value) is bool b ? (decimal?)(b ? 0m : 1m) : null,
                        _ => throw new ArgumentException("Unbekannter unary op '" + unary.Operator + "'.")
                    };
                }

                return result;
            }

            /// <summary>
            /// Combines left and right element by element after applying null handling to both
            /// sides. Arithmetic and comparisons return null if either side is still null, and
            /// division by zero gives null. Comparisons, and, and or return 1 or 0. Example: under
            /// TreatNullAsZero, null + 5 becomes 0 + 5 = 5; without it the result is null. The
            /// result length follows the left series; both come from the same grid.
            /// </summary>
            private decimal?[] EvaluateBinary(SYSAFEN_DslBinaryExpression binary)
            {
                decimal?[] left = Evaluate(binary.Left);
                decimal?[] right = Evaluate(binary.Right);
                decimal?[] result = new decimal?[left.Length];

                string op = binary.Operator.Trim().ToLowerInvariant();
                for (int i = 0; i < left.Length; i++)
                {
                    decimal? a = ApplyNullHandling(left[i]);
                    decimal? b = ApplyNullHandling(right[i]);

                    if (op is "add" or "+")
                    {
                        result[i] = CombineNumeric(a, b, (x, y) => x + y);
                        continue;
                    }

                    if (op is "sub" or "-")
                    {
                        result[i] = CombineNumeric(a, b, (x, y) => x - y);
                        continue;
                    }

                    if (op is "mul" or "*")
                    {
                        result[i] = CombineNumeric(a, b, (x, y) => x * y);
                        continue;
                    }

                    if (op is "div" or "/")
                    {
                        result[i] = CombineNumericDivision(a, b);
                        continue;
                    }

                    // and/or treat any nonzero as true: 2 and −0.5 gives 1, while 2 and 0 gives 0.
                    if (op == "and")
                    {
                        result[i] = CombineBool(a, b, (x, y) => x && y);
                        continue;
                    }

                    if (op == "or")
                    {
                        result[i] = CombineBool(a, b, (x, y) => x || y);
                        continue;
                    }

                    if (op is "gt" or ">")
                    {
                        result[i] = Compare(a, b, (x, y) => x > y);
                        continue;
                    }

                    if (op is "gte" or ">=")
                    {
                        result[i] = Compare(a, b, (x, y) => x >= y);
                        continue;
                    }

                    if (op is "lt" or "<")
                    {
                        result[i] = Compare(a, b, (x, y) => x < y);
                        continue;
                    }

                    if (op is "lte" or "<=")
                    {
                        result[i] = Compare(a, b, (x, y) => x <= y);
                        continue;
                    }

                    if (op is "eq" or "==")
                    {
                        result[i] = Compare(a, b, (x, y) => x == y);
                        continue;
                    }

                    if (op is "neq" or "!=")
                    {
                        result[i] = Compare(a, b, (x, y) => x != y);
                        continue;
                    }

                    throw new ArgumentException("Unbekannter binary op '" + binary.Operator + "'.");
                }

                return result;
            }

            /// <summary>
            /// Picks the then or else value per position, after evaluating all three branches over
            /// the whole series. A nonzero condition selects then and zero selects else. A null
            /// condition selects else under TreatNullAsZero and gives null otherwise.
            /// </summary>
            private decimal?[] EvaluateIf(SYSAFEN_DslIfExpression ifExpression)
            {
                decimal?[] condition = Evaluate(ifExpression.Condition);
                decimal?[] thenValues = Evaluate(ifExpression.ThenExpression);
                decimal?[] elseValues = Evaluate(ifExpression.ElseExpression);

                decimal?[] result = new decimal?[condition.Length];
                for (int i = 0; i < condition.Length; i++)
                {
                    bool? condValue = ToBool(condition[i]);
                    if (!condValue.HasValue)
                    {
                        result[i] = _nullHandling == SYSAFEN_DslNullHandling.TreatNullAsZero ? elseValues[i] : null;
                        continue;
                    }

                    result[i] = condValue.Value ? thenValues[i] : elseValues[i];
                }

                return result;
            }

            /// <summary>
            /// Looks back: result[i] = values[i - n]. The first n points of the whole series are
            /// null. A session shift uses n = sessions × session length, so it lands on the same
            /// minute of an earlier trading day, skipping weekends.
            /// </summary>
            private decimal?[] EvaluateShift(SYSAFEN_DslShiftExpression shift)
            {
                decimal?[] values = Evaluate(shift.Expression);
                // Minute offsets count grid points. A shift of 5 at a day's second minute
                // therefore reads from the last minutes of the previous trading day.
                int shiftPoints = GetShiftPoints(shift.Offset);

                decimal?[] result = new decimal?[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    int fromIndex = i - shiftPoints;
                    result[i] = fromIndex < 0 ? null : values[fromIndex];
                }

                return result;
            }

            /// <summary>
            /// Uses a trailing window that ends at the current point and is sized in grid points:
            /// minutes count one point each, and sessions multiply by the session length. Windows
            /// are not reset at day boundaries. Shorter windows at the start of the series still
            /// produce values, though std needs two non-null points. Operator aliases are trimmed
            /// and lower-cased; an unknown one throws even for an empty series.
            /// </summary>
            private decimal?[] EvaluateRolling(SYSAFEN_DslRollingExpression rolling)
            {
                decimal?[] values = Evaluate(rolling.Expression);
                int windowPoints = GetWindowPoints(rolling.Window);

                string op = rolling.Operator.Trim().ToLowerInvariant();
                return op switch
                {
                    "sum" => RollingSum(values, windowPoints),
                    "max" => RollingMax(values, windowPoints),
                    "min" => RollingMin(values, windowPoints),
                    "mean" or "avg" or "average" => RollingMean(values, windowPoints),
                    "std" or "stdev" or "stddev" => RollingStd(values, windowPoints),
                    _ => throw new ArgumentException("Unbekannter rolling op '" + rolling.Operator + "'.")
                };
            }

            /// <summary>
            /// Fractional change against the value one shift earlier: 100 to 105 gives 0.05, not 5.
            /// The result is null when either value is missing, when the offset reaches before the
            /// series start, or when the earlier value is 0. Null handling is not applied.
            /// </summary>
            private decimal?[] EvaluatePctChange(SYSAFEN_DslPctChangeExpression pctChange)
            {
                decimal?[] values = Evaluate(pctChange.Expression);
                int shiftPoints = GetShiftPoints(pctChange.Offset);

                decimal?[] result = new decimal?[values.Length];
                for (int i = 0; i < values.Length; i++)
                {
                    decimal? current = values[i];
                    int prevIndex = i - shiftPoints;
                    decimal? previous = prevIndex < 0 ? null : values[prevIndex];

                    if (current is null || previous is null)
                    {
                        result[i] = null;
                        continue;
                    }

                    if (previous.Value == 0m)
                    {
                        result[i] = null;
                        continue;
                    }

                    result[i] = (current.Value - previous.Value) / previous.Value;
                }

                return result;
            }

            /// <summary>
            /// 1 where left is above right now but was at or below it one point earlier, 0
            /// otherwise, and null if any of the four values is missing. Example: left 9 then 11
            /// against right 10 and 10 gives 1 at the second point. For a day's first minute, the
            /// previous point is the prior trading day's last minute.
            /// </summary>
            private decimal?[] EvaluateCrossUp(SYSAFEN_DslCrossUpExpression crossUp)
            {
                decimal?[] left = Evaluate(crossUp.Left);
                decimal?[] right = Evaluate(crossUp.Right);

                decimal?[] result = new decimal?[left.Length];
                if (left.Length == 0)
                {
                    return result;
                }

                // i == 0 hat keinen definierten previous-Punkt.
                result[0] = null;

                for (int i = 1; i < left.Length; i++)
                {
                    decimal? l = left[i];
                    decimal? r = right[i];
                    decimal? lp = left[i - 1];
                    decimal? rp = right[i - 1];

                    if (l is null || r is null || lp is null || rp is null)
                    {
                        result[i] = null;
                        continue;
                    }

                    bool currentAbove = l.Value > r.Value;
                    bool previousNotAbove = lp.Value <= rp.Value;

                    result[i] = (currentAbove && previousNotAbove) ? 1m : 0m;
                }

                return result;
            }

            /// <summary>
            /// Mirror of EvaluateCrossUp: 1 where left drops below right after being at or above it
            /// one point earlier. Left 11 then 9 against right 10 gives 1 at the second point.
            /// </summary>
            private decimal?[] EvaluateCrossDown(SYSAFEN_DslCrossDownExpression crossDown)
            {
                decimal?[] left = Evaluate(crossDown.Left);
                decimal?[] right = Evaluate(crossDown.Right);

                decimal?[] result = new decimal?[left.Length];
                if (left.Length == 0)
                {
                    return result;
                }

                // i == 0 hat keinen definierten previous-Punkt.
                result[0] = null;

                for (int i = 1; i < left.Length; i++)
                {
                    decimal? l = left[i];
                    decimal? r = right[i];
                    decimal? lp = left[i - 1];
                    decimal? rp = right[i - 1];

                    if (l is null || r is null || lp is null || rp is null)
                    {
                        result[i] = null;
                        continue;
                    }

                    bool currentBelow = l.Value < r.Value;
                    bool previousNotBelow = lp.Value >= rp.Value;

                    result[i] = (currentBelow && previousNotBelow) ? 1m : 0m;
                }

                return result;
            }

            /// <summary>
            /// Exponential average over the grid with k = 2 / (period + 1), so period 9 gives k =
            /// 0.2. The first usable value seeds the average: inputs 10 then 20 give 10, then
            /// 0.2·20 + 0.8·10 = 12. Without TreatNullAsZero, a null input gives a null output but
            /// keeps the running average, and the next value continues from it. With
            /// TreatNullAsZero, nulls enter as 0 and pull the average down.
            /// </summary>
            private decimal?[] EvaluateEma(SYSAFEN_DslEmaExpression ema)
            {
                decimal?[] values = Evaluate(ema.Expression);
                decimal?[] result = new decimal?[values.Length];

                int period = ema.Period;
                decimal k = 2m / (period + 1m);
                decimal oneMinusK = 1m - k;

                decimal? currentEma = null;

                for (int i = 0; i < values.Length; i++)
                {
                    decimal? v = values[i];

                    if (_nullHandling == SYSAFEN_DslNullHandling.TreatNullAsZero && !v.HasValue)
                    {
                        v = 0m;
                    }

                    if (!v.HasValue)
                    {
                        result[i] = null;
                        continue;
                    }

                    if (!currentEma.HasValue)
                    {
                        currentEma = v.Value;
                        result[i] = currentEma;
                    }
                    else
                    {
                        // EMA_t = k * Price_t + (1 - k) * EMA_{t-1}
                        currentEma = k * v.Value + oneMinusK * currentEma.Value;
                        result[i] = currentEma;
                    }
                }

                return result;
            }

            /// <summary>
            /// For each trading day, takes the high minus low of the input over the first Minutes
            /// points of the day's block, ignoring nulls. That one value is written to every point
            /// of the day, including the opening minutes themselves. Minutes is clamped to at least
            /// 1 and at most the session length. Mode points returns the range; percent_of_open
            /// divides it by the day's first non-null input, so a range of 12 on an open of 4800
            /// gives 0.0025. A day with no values in the window gives null.
            /// </summary>
            private decimal?[] EvaluateOpeningRange(SYSAFEN_DslOpeningRangeExpression openingRange)
            {
                decimal?[] input = Evaluate(openingRange.Expression);
                decimal?[] result = new decimal?[input.Length];

                int sessionLen = _grid.SessionLengthInMinutes;
                int tradingDayCount = _grid.TradingDays.Count;

                int minutes = Math.Max(1, openingRange.Minutes);
                int effectiveMinutes = Math.Min(minutes, sessionLen);

                // A null mode means points. Other text is trimmed and lower-cased, and an unknown
                // mode throws on the first day.
                string mode = (openingRange.Mode ?? "points").Trim().ToLowerInvariant();

                // OpenSeries pro Tag: erstes gesetztes Session-Open (0/NULL bleiben ausgeschlossen via Missing-Value Handling der Quelle)
                decimal?[] openByDay = new decimal?[tradingDayCount];
                for (int d = 0; d < tradingDayCount; d++)
                {
                    // Day d occupies indices d·sessionLen through d·sessionLen + sessionLen − 1.
                    // The end is clamped to the array in case the grid is shorter.
                    int sessionStart = d * sessionLen;
                    int sessionEndInclusive = Math.Min(sessionStart + sessionLen - 1, input.Length - 1);
                    openByDay[d] = FirstNonNullInRange(input, sessionStart, sessionEndInclusive);
                }

                for (int d = 0; d < tradingDayCount; d++)
                {
                    int sessionStart = d * sessionLen;
                    int sessionEnd = Math.Min(sessionStart + sessionLen, input.Length); // exclusive

                    int rangeEndExclusive = Math.Min(sessionStart + effectiveMinutes, sessionEnd);

                    decimal? high = null;
                    decimal? low = null;
                    int sampleCount = 0;

                    for (int i = sessionStart; i < rangeEndExclusive; i++)
                    {
                        decimal? v = input[i];
                        if (!v.HasValue)
                        {
                            continue;
                        }

                        sampleCount++;
                        high = !high.HasValue ? v : Math.Max(high.Value, v.Value);
                        low = !low.HasValue ? v : Math.Min(low.Value, v.Value);
                    }

                    decimal? range = (high.HasValue && low.HasValue) ? (high.Value - low.Value) : null;

                    decimal? metric;
                    switch (mode)
                    {
                        case "points":
                            metric = range;
                            break;

                        case "percent_of_open":
                        {
                            decimal? open = openByDay[d];
                            metric = (range.HasValue && open.HasValue && open.Value != 0m) ? (range.Value / open.Value) : null;
                            break;
                        }

                        default:
                            throw new ArgumentException("opening_range.mode unbekannt: '" + openingRange.Mode + "'.");
                    }

                    for (int i = sessionStart; i < sessionEnd; i++)
                    {
                        result[i] = metric;
                    }
                }

                return result;
            }

            /// <summary>
            /// Writes one value per trading day to every point of that day. The value is the day's
            /// first or last non-null input, the previous day's last, or the next day's first.
            /// prev_session_close is null on the first day and next_session_open on the last;
            /// next_session_open reads a later day's data. Example: a day whose first non-null
            /// value appears at its third minute uses that value as session_open.
            /// </summary>
            private decimal?[] EvaluateSessionValue(SYSAFEN_DslSessionValueExpression sessionValue)
            {
                decimal?[] input = Evaluate(sessionValue.Expression);
                decimal?[] result = new decimal?[input.Length];

                string mode = sessionValue.Mode.Trim().ToLowerInvariant();
                int sessionLen = _grid.SessionLengthInMinutes;
                int tradingDayCount = _grid.TradingDays.Count;

                // Pre-berechnung pro Tag (weniger Scans im Haupt-Loop)
                decimal?[] sessionOpenByDay = new decimal?[tradingDayCount];
                decimal?[] sessionCloseByDay = new decimal?[tradingDayCount];

                for (int d = 0; d < tradingDayCount; d++)
                {
                    int sessionStart = d * sessionLen;
                    int sessionEndInclusive = Math.Min(sessionStart + sessionLen - 1, input.Length - 1);

                    sessionOpenByDay[d] = FirstNonNullInRange(input, sessionStart, sessionEndInclusive);
                    sessionCloseByDay[d] = LastNonNullInRange(input, sessionStart, sessionEndInclusive);
                }

                for (int d = 0; d < tradingDayCount; d++)
                {
                    decimal? valueForDay = mode switch
                    {
                        "session_open" => sessionOpenByDay[d],
                        "session_close" => sessionCloseByDay[d],
                        "prev_session_close" => d > 0 ? sessionCloseByDay[d - 1] : null,
                        "next_session_open" => d < tradingDayCount - 1 ? sessionOpenByDay[d + 1] : null,
                        _ => throw new ArgumentException("Unbekannter session_value mode '" + sessionValue.Mode + "'.")
                    };

                    int sessionStart = d * sessionLen;
                    int sessionEnd = Math.Min(sessionStart + sessionLen, input.Length);
                    for (int i = sessionStart; i < sessionEnd; i++)
                    {
                        result[i] = valueForDay;
                    }
                }

                return result;
            }

            /// <summary>
            /// Scans forward through an inclusive range clamped to the array. An empty array, an
            /// empty range or a range holding only nulls returns null.
            /// </summary>
            private static decimal? FirstNonNullInRange(decimal?[] series, int startIndex, int endIndexInclusive)
            {
                if (series.Length == 0)
                {
                    return null;
                }

                if (startIndex < 0)
                {
                    startIndex = 0;
                }

                if (endIndexInclusive >= series.Length)
                {
                    endIndexInclusive = series.Length - 1;
                }

                if (endIndexInclusive < startIndex)
                {
                    return null;
                }

                for (int i = startIndex; i <= endIndexInclusive; i++)
                {
                    if (series[i].HasValue)
                    {
                        return series[i];
                    }
                }

                return null;
            }

            /// <summary>
            /// Backward counterpart of FirstNonNullInRange; returns the last non-null value of the
            /// clamped range.
            /// </summary>
            private static decimal? LastNonNullInRange(decimal?[] series, int startIndex, int endIndexInclusive)
            {
                if (series.Length == 0)
                {
                    return null;
                }

                if (startIndex < 0)
                {
                    startIndex = 0;
                }

                if (endIndexInclusive >= series.Length)
                {
                    endIndexInclusive = series.Length - 1;
                }

                if (endIndexInclusive < startIndex)
                {
                    return null;
                }

                for (int i = endIndexInclusive; i >= startIndex; i--)
                {
                    if (series[i].HasValue)
                    {
                        return series[i];
                    }
                }

                return null;
            }

            /// <summary>
            /// Minutes take precedence over sessions when both are set, and each must be positive.
            /// With neither set it returns 0, which leaves the series unchanged in EvaluateShift
            /// and makes pct change 0 for every nonzero value. Example: sessions = 2 with
            /// 391-minute sessions gives 782 points.
            /// </summary>
            private int GetShiftPoints(SYSAFEN_DslShiftOffset offset)
            {
                if (offset.Minutes.HasValue)
                {
                    if (offset.Minutes.Value <= 0)
                    {
                        throw new ArgumentException("shift.offset.minutes muss > 0 sein. Negative/0 Offsets sind ungültig.");
                    }
                    return offset.Minutes.Value;
                }

                if (offset.Sessions.HasValue)
                {
                    if (offset.Sessions.Value <= 0)
                    {
                        throw new ArgumentException("shift.offset.sessions muss > 0 sein. Negative/0 Offsets sind ungültig.");
                    }
                    return offset.Sessions.Value * _grid.SessionLengthInMinutes;
                }

                return 0;
            }

            /// <summary>
            /// Unit minute(s) gives Size points and session(s) gives Size × session length. A size
            /// of 0 makes every rolling result null.
            /// </summary>
            private int GetWindowPoints(SYSAFEN_DslWindow window)
            {
                string unit = window.Unit.Trim().ToLowerInvariant();
                if (unit is "minute" or "minutes")
                {
                    return window.Size;
                }

                if (unit is "session" or "sessions")
                {
                    return window.Size * _grid.SessionLengthInMinutes;
                }

                throw new ArgumentException("Unbekannte window.unit '" + window.Unit + "'.");
            }

            /// <summary>
            /// Under TreatNullAsZero a missing value becomes 0; otherwise null passes through. Only
            /// the binary operators call this, while EvaluateIf and EvaluateEma apply the same
            /// policy inline.
            /// </summary>
            private decimal? ApplyNullHandling(decimal? value)
            {
                if (value.HasValue)
                {
                    return value;
                }

                return _nullHandling == SYSAFEN_DslNullHandling.TreatNullAsZero ? 0m : null;
            }

            /// <summary>
            /// Null if either operand is missing. Decimal overflow inside the operation throws
            /// OverflowException.
            /// </summary>
            private static decimal? CombineNumeric(decimal? a, decimal? b, Func<decimal, decimal, decimal> operation)
            {
                if (!a.HasValue || !b.HasValue)
                {
                    return null;
                }

                return operation(a.Value, b.Value);
            }

            private static decimal? CombineNumericDivision(decimal? a, decimal? b)
            {
                if (!a.HasValue || !b.HasValue)
                {
                    return null;
                }

                return b.Value == 0m ? null : a.Value / b.Value;
            }

            private static decimal? Compare(decimal? a, decimal? b, Func<decimal, decimal, bool> operation)
            {
                if (!a.HasValue || !b.HasValue)
                {
                    return null;
                }

                return operation(a.Value, b.Value) ? 1m : 0m;
            }

            private static decimal? CombineBool(decimal? a, decimal? b, Func<bool, bool, bool> operation)
            {
                bool? left = ToBool(a);
                bool? right = ToBool(b);
                if (!left.HasValue || !right.HasValue)
                {
                    return null;
                }

                return operation(left.Value, right.Value) ? 1m : 0m;
            }

            /// <summary>
            /// Any nonzero counts as true, zero as false, and null stays unknown. This is the truth
            /// rule for not, and, or and if.
            /// </summary>
            private static bool? ToBool(decimal? value)
            {
                if (!value.HasValue)
                {
                    return null;
                }

                return value.Value != 0m;
            }

            /// <summary>
            /// Keeps an incremental sum of the non-null values among the last windowPoints points:
            /// each new point is added, and points that fall out of the window are subtracted. The
            /// result is null only when the window holds no value. Example with window 3 over 1,
            /// null, 2, 4: 1, 1, 3, 6.
            /// </summary>
            private decimal?[] RollingSum(decimal?[] input, int windowPoints)
            {
                decimal?[] result = new decimal?[input.Length];
                decimal sum = 0m;
                int nonNullCount = 0;

                Queue<(decimal? Value, int Index)> window = new();

                for (int i = 0; i < input.Length; i++)
                {
                    decimal? current = input[i];
                    window.Enqueue((current, i));

                    if (current.HasValue)
                    {
                        sum += current.Value;
                        nonNullCount++;
                    }

                    while (window.Count > windowPoints)
                    {
                        (decimal? oldValue, _) = window.Dequeue();
                        if (oldValue.HasValue)
                        {
                            sum -= oldValue.Value;
                            nonNullCount--;
                        }
                    }

                    result[i] = nonNullCount > 0 ? sum : null;
                }

                return result;
            }

            /// <summary>
            /// Keeps a monotonic deque of indices of non-null values in decreasing value order, so
            /// its front is the window maximum. Indices before the window start are dropped from
            /// the front, and smaller or equal values from the back. Example with window 2 over 3,
            /// 1, 2: 3, 3, 2. The result is null when the window holds no value.
            /// </summary>
            private decimal?[] RollingMax(decimal?[] input, int windowPoints)
            {
                decimal?[] result = new decimal?[input.Length];
                LinkedList<int> deque = new();

                for (int i = 0; i < input.Length; i++)
                {
                    int windowStart = i - windowPoints + 1;
                    while (deque.Count > 0 && deque.First!.Value < windowStart)
                    {
                        deque.RemoveFirst();
                    }

                    decimal? current = input[i];
                    if (current.HasValue)
                    {
                        while (deque.Count > 0)
                        {
                            int lastIndex = deque.Last!.Value;
                            decimal? lastValue = input[lastIndex];
                            if (!lastValue.HasValue || lastValue.Value > current.Value)
                            {
                                break;
                            }

                            deque.RemoveLast();
                        }

                        deque.AddLast(i);
                    }

                    if (deque.Count == 0 || windowPoints <= 0)
                    {
                        result[i] = null;
                    }
                    else
                    {
                        result[i] = input[deque.First!.Value];
                    }
                }

                return result;
            }

            /// <summary>
            /// Mirror of RollingMax that keeps values in increasing order, so the front is the
            /// window minimum. Example with window 2 over 3, 1, 2: 3, 1, 1.
            /// </summary>
            private decimal?[] RollingMin(decimal?[] input, int windowPoints)
            {
                decimal?[] result = new decimal?[input.Length];
                LinkedList<int> deque = new();

                for (int i = 0; i < input.Length; i++)
                {
                    int windowStart = i - windowPoints + 1;
                    while (deque.Count > 0 && deque.First!.Value < windowStart)
                    {
                        deque.RemoveFirst();
                    }

                    decimal? current = input[i];
                    if (current.HasValue)
                    {
                        while (deque.Count > 0)
                        {
                            int lastIndex = deque.Last!.Value;
                            decimal? lastValue = input[lastIndex];
                            if (!lastValue.HasValue || lastValue.Value < current.Value)
                            {
                                break;
                            }

                            deque.RemoveLast();
                        }

                        deque.AddLast(i);
                    }

                    if (deque.Count == 0 || windowPoints <= 0)
                    {
                        result[i] = null;
                    }
                    else
                    {
                        result[i] = input[deque.First!.Value];
                    }
                }

                return result;
            }

            /// <summary>
            /// Mean of the non-null values in the window, dividing by their count rather than by
            /// the window size. Example with window 3 over 1, null, 2, 4: 1, 1, 1.5, 3.
            /// </summary>
            private decimal?[] RollingMean(decimal?[] input, int windowPoints)
            {
                decimal?[] result = new decimal?[input.Length];
                decimal sum = 0m;
                int nonNullCount = 0;

                Queue<(decimal? Value, int Index)> window = new();

                for (int i = 0; i < input.Length; i++)
                {
                    decimal? current = input[i];
                    window.Enqueue((current, i));

                    if (current.HasValue)
                    {
                        sum += current.Value;
                        nonNullCount++;
                    }

                    while (window.Count > windowPoints)
                    {
                        (decimal? oldValue, _) = window.Dequeue();
                        if (oldValue.HasValue)
                        {
                            sum -= oldValue.Value;
                            nonNullCount--;
                        }
                    }

                    result[i] = nonNullCount > 0 ? sum / nonNullCount : null;
                }

                return result;
            }

            /// <summary>
            /// Population standard deviation (dividing by n, not n − 1) of the non-null values in
            /// the window, computed from running sums of values and squares; fewer than two values
            /// give null. Example over 2 and 4: mean 3, variance (20 − 18) / 2 = 1, result 1. The
            /// square root is taken in double and converted back, so the result carries only double
            /// precision.
            /// </summary>
            private decimal?[] RollingStd(decimal?[] input, int windowPoints)
            {
                decimal?[] result = new decimal?[input.Length];
                decimal sum = 0m;
                decimal sumSquares = 0m;
                int nonNullCount = 0;

                Queue<(decimal? Value, int Index)> window = new();

                for (int i = 0; i < input.Length; i++)
                {
                    decimal? current = input[i];
                    window.Enqueue((current, i));

                    if (current.HasValue)
                    {
                        sum += current.Value;
                        sumSquares += current.Value * current.Value;
                        nonNullCount++;
                    }

                    while (window.Count > windowPoints)
                    {
                        (decimal? oldValue, _) = window.Dequeue();
                        if (oldValue.HasValue)
                        {
                            sum -= oldValue.Value;
                            sumSquares -= oldValue.Value * oldValue.Value;
                            nonNullCount--;
                        }
                    }

                    if (nonNullCount < 2)
                    {
                        result[i] = null;
                        continue;
                    }

                    decimal n = nonNullCount;
                    decimal mean = sum / n;
                    decimal variance = (sumSquares - (mean * mean * n)) / n;
                    if (variance < 0m)
                    {
                        // numerische Toleranz: kleine negative Werte auf 0 setzen, große als ungültig behandeln
                        if (variance > -0.0000000001m)
                        {
                            variance = 0m;
                        }
                        else
                        {
                            result[i] = null;
                            continue;
                        }
                    }

                    double std = Math.Sqrt((double)variance);
                    result[i] = (decimal)std;
                }

                return result;
            }
        }
    }
}
