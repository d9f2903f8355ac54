/*
 * Turns a run's trade list into one set of summary statistics, with ComputeRunSummary as the only
 * public entry point. Trades are filtered by weekday, open time and date range. Each one's P&L is
 * then recomputed on a copy from mids, exit prices, slippage and fees. The recomputed list feeds
 * total P&L, premium sold and the group and leg counts. Per-day totals, ordered by date, feed the
 * annualized return, the drawdowns and the Sharpe ratio. Nothing is kept between calls: every
 * helper is static, and dates travel as "yyyy-MM-dd" strings taken from OpenTs or TradeDate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace DalvaRia.Services
{
    /// <summary>
    /// Service for computing comprehensive run summary statistics
    /// </summary>
    public class SYSAFEN_RunStatisticsService
    {
        /// <summary>
        /// Compute complete run summary from trade data and settings
        /// </summary>
        public SYSAFEN_RunSummaryResult ComputeRunSummary(
            SYSAFEN_RunTradesPayload payload,
            SYSAFEN_RunSummarySettings settings)
        {
            // Null payload or settings throw. A null trade list is treated as empty instead, which
            // yields zero totals and counts, a null MaxDrawdownDate and a null DaysToRecover.
            if (payload == null)
                throw new ArgumentNullException(nameof(payload));
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            var rawTrades = payload.Trades ?? new List<SYSAFEN_RunTradeInfo>();
            // The integer multiplier scales per-unit prices into money, both in the P&L
            // recalculation and in premium sold.
            var multiplier = payload.Multiplier;

            // Step 1: Apply filters
            var filteredTrades = ApplyFilters(rawTrades, settings);

            // Step 2: Recalculate P&L with current settings
            var recalculatedTrades = RecalculatePnL(filteredTrades, settings, multiplier);

            // Step 3: Recalculate premium sold
            var premiumSold = RecalculatePremiumSold(recalculatedTrades, multiplier);

            // Step 4: Calculate all metrics (pass start capital through settings)
            var dailyData = AggregateTradesByDay(recalculatedTrades);
            // Each rounded value is a whole number, so the sum and TotalPnL are ints; trades
            // without a date still count here even though they are left out of the daily data.
            var totalPnL = recalculatedTrades.Sum(t => JsMathRound(t.Pnl ?? 0));
            // P&L as a fraction of premium sold, for example 1500 over 30000 gives 0.05; zero or
            // negative premium gives 0.
            var pcr = premiumSold > 0 ? totalPnL / premiumSold : 0;
            // if no start capital provided, use 10000
            var startCapital = settings.StartCapital > 0 ? settings.StartCapital : 10000.0;
            // The fallback above keeps startCapital positive, so 1500 on 10000 gives 15 before
            // annualization.
            var returnPercent = startCapital > 0 ? (totalPnL / startCapital * 100) : 0;
            // Divides by the number of years between the first and last trading day.
            returnPercent = AnnualizeReturnPercent(returnPercent, dailyData);
            // Returns two drawdown views: one of the running P&L from zero and one of equity
            // measured from the start capital.
            var (maxDrawdown, maxDrawdownPctStart, maxDrawdownPctPeak, maxDrawdownAbsPeak, maxDrawdownDate, daysToRecover) =
                ComputeDrawdowns(startCapital, dailyData);
            // Based on daily P&L amounts, not percentages of capital.
            var sharpeRatio = ComputeSharpeRatio(dailyData);

            // A trade can be counted both in a group and as a leg, because the two methods test
            // different id fields.
            var (groupsTradedCount, lossGroupsCount, winGroupsCount, groupWinRate) =
                ComputeGroupCounts(recalculatedTrades);
            var (legsTradedCount, lossLegsCount, winLegsCount, legWinRate) =
                ComputeLegCounts(recalculatedTrades);

            // The result fields serialize under the camelCase JSON names declared on
            // SYSAFEN_RunSummaryResult.
            return new SYSAFEN_RunSummaryResult
            {
                TotalPnL = totalPnL,
                PremiumSold = premiumSold,
                Pcr = pcr,
                ReturnPercent = returnPercent,
                MaxDrawdown = maxDrawdown,
                MaxDrawdownPctStart = maxDrawdownPctStart,
                MaxDrawdownPctPeak = maxDrawdownPctPeak,
                MaxDrawdownAbsPeak = maxDrawdownAbsPeak,
                MaxDrawdownDate = maxDrawdownDate,
                DaysToRecover = daysToRecover,
                SharpeRatio = sharpeRatio,
                GroupsTradedCount = groupsTradedCount,
                LegsTradedCount = legsTradedCount,
                LossGroupsCount = lossGroupsCount,
                LossLegsCount = lossLegsCount,
                WinGroupsCount = winGroupsCount,
                WinLegsCount = winLegsCount,
                GroupWinRate = groupWinRate,
                LegWinRate = legWinRate
            };
        }

        // ====== PRIVATE FILTER METHODS ======

        private static int JsMathRound(double value)
        {
            // JS Math.round: halves round toward +Infinity
            // e.g. -3.25 -> -3, -3.5 -> -3, -3.75 -> -4
            return (int)Math.Floor(value + 0.5);
        }

        /// <summary>
        /// Runs the weekday, time and date filters in that order, each narrowing the previous
        /// output. A filter applies only when its flag is set and it has a non-empty selection or
        /// bound. Once a filter applies, it drops every trade missing the date or time it tests.
        /// </summary>
        private static List<SYSAFEN_RunTradeInfo> ApplyFilters(
            List<SYSAFEN_RunTradeInfo> rawTrades,
            SYSAFEN_RunSummarySettings settings)
        {
            // Copies the list so the caller's list is not changed; the trade objects themselves
            // are shared.
            var filtered = new List<SYSAFEN_RunTradeInfo>(rawTrades);

            // Weekday filter
            if (settings.UseWeekdayFilter && settings.SelectedWeekdays.Count > 0)
            {
                // Weekday numbers follow DayOfWeek, from 0 for Sunday to 6 for Saturday, as the
                // settings expect.
                var selectedWeekdays = new HashSet<int>(settings.SelectedWeekdays);
                filtered = filtered
                    .Where(trade =>
                    {
                        // A TradeDate that is not exactly "yyyy-MM-dd" fails the parse below, and
                        // the trade is dropped.
                        var dateStr = GetOpenDateFromTrade(trade);
                        if (string.IsNullOrWhiteSpace(dateStr)) return false;

                        // Parse date as UTC
                        if (!TryParseIsoDateUtc(dateStr, out var utcDate)) return false;

                        // Parsing as UTC at midnight keeps the calendar day of the string, so the
                        // weekday does not depend on the machine's time zone.
                        var weekdayNum = (int)utcDate.DayOfWeek;
                        return selectedWeekdays.Contains(weekdayNum);
                    })
                    .ToList();
            }

            // Time-of-day filter
            if (settings.UseTimeFilter && settings.SelectedTimes.Count > 0)
            {
                // Matching is exact to the second, so a selection of "09:30" never matches
                // "09:30:00". Trades with only a TradeDate fail this filter.
                var selectedTimes = new HashSet<string>(settings.SelectedTimes);
                filtered = filtered
                    .Where(trade =>
                    {
                        if (!trade.OpenTs.HasValue) return false;

                        // OpenTs is formatted as it is held, with no time-zone conversion.
                        var timeStr = trade.OpenTs.Value.ToString("HH:mm:ss",
                            CultureInfo.InvariantCulture);
                        return selectedTimes.Contains(timeStr);
                    })
                    .ToList();
            }

            // Date range filter
            if (settings.UseDateFilter)
            {
                // The range filter runs only if at least one bound is non-blank; a blank bound
                // leaves that side open.
                if (!string.IsNullOrWhiteSpace(settings.DateFrom) || !string.IsNullOrWhiteSpace(settings.DateTo))
                {
                    var dateFrom = settings.DateFrom ?? "";
                    var dateTo = settings.DateTo ?? "";

                    filtered = filtered
                        .Where(trade =>
                        {
                            var tradeDate = GetOpenDateFromTrade(trade);
                            if (string.IsNullOrWhiteSpace(tradeDate)) return false;

                            // Ordinal comparison matches date order only because both sides are
                            // zero-padded "yyyy-MM-dd"; both bounds are inclusive, since a trade
                            // on DateTo compares equal and passes.
                            if (!string.IsNullOrWhiteSpace(dateFrom) &&
                                string.CompareOrdinal(tradeDate, dateFrom) < 0)
                                return false;

                            if (!string.IsNullOrWhiteSpace(dateTo) &&
                                string.CompareOrdinal(tradeDate, dateTo) > 0)
                                return false;

                            return true;
                        })
                        .ToList();
                }
            }

            return filtered;
        }

        /// <summary>
        /// For each trade, picks a close price and recomputes P&amp;L from open mid, quantity,
        /// multiplier, slippage and fees, then stores it on a clone. The stored Pnl is kept
        /// whenever open mid or quantity is missing.
        /// </summary>
        private static List<SYSAFEN_RunTradeInfo> RecalculatePnL(
            List<SYSAFEN_RunTradeInfo> trades,
            SYSAFEN_RunSummarySettings settings,
            int multiplier)
        {
            var result = new List<SYSAFEN_RunTradeInfo>(trades.Count);

            foreach (var trade in trades)
            {
                // A missing ExitType takes the leg path; only "group", in any letter case, takes
                // the group path.
                var isGroup = string.Equals(trade.ExitType ?? "leg", "group",
                    StringComparison.OrdinalIgnoreCase);

                var rawPnl = trade.Pnl ?? 0;
                var slippage = trade.Slippage ?? 0;
                var fees = trade.Fees ?? 0;

                // Disabled slippage or fees become zero, so they drop out of both formulas below.
                var appliedSlippage = settings.UseSlippage ? slippage : 0.0;
                var appliedFees = settings.UseFees ? fees : 0.0;

                double closePrice;
                if (isGroup)
                {
                    // With the cap on, a group closes at its exit price; with it off, the signed
                    // or plain close mid is used, and the exit price is the fallback.
                    if (settings.CapNonOpeningLossesAtSL)
                    {
                        closePrice = trade.ExitPrice ?? 0;
                    }
                    else
                    {
                        // CloseSignedMid wins whenever it has a value. A NaN or infinite
                        // CloseSignedMid therefore falls straight to ExitPrice, without trying
                        // CloseMid.
                        var primary = trade.CloseSignedMid ?? trade.CloseMid;
                        if (primary.HasValue && !double.IsNaN(primary.Value) && !double.IsInfinity(primary.Value))
                        {
                            closePrice = primary.Value;
                        }
                        else
                        {
                            closePrice = trade.ExitPrice ?? 0;
                        }
                    }
                }
                else
                {
                    // A missing CloseMid becomes NaN, which routes the leg to its exit price
                    // below.
                    var closeMid = trade.CloseMid ?? double.NaN;
                    if (settings.CapNonOpeningLossesAtSL || double.IsNaN(closeMid) || double.IsInfinity(closeMid))
                    {
                        // Legs take the absolute exit price, while the group path keeps its sign.
                        closePrice = Math.Abs(trade.ExitPrice ?? 0);
                    }
                    else
                    {
                        closePrice = closeMid;
                    }

                    // Near-worthless long options are treated as closing at zero
                    var execType = (trade.ExecutionType ?? "").ToLowerInvariant();
                    // With the cap off, a bought leg whose close mid is strictly between 0 and
                    // 0.05 closes at 0. For open 1.20, qty 1, multiplier 100 and no costs, a close
                    // mid of 0.03 gives -120 instead of -117. A NaN mid fails the comparison and
                    // is left alone.
                    if (!settings.CapNonOpeningLossesAtSL && execType == "buy" && closeMid > 0 && closeMid < 0.05)
                    {
                        closePrice = 0;
                    }
                }

                // Recalculate PnL based on close position type
                double pnl;
                // Group example: open 2.00, close 0.50, slippage 0.05, qty 2, multiplier 100, fees
                // 3 gives 1.45 * 200 - 3 = 287.
                if (isGroup)
                {
                    // GROUP-type: PnL = (OpenMid - ClosePrice) * qty * mul
                    var openMid = trade.OpenMid ?? double.NaN;
                    // Missing quantity becomes NaN, so the stored P&L is kept.
                    var qty = trade.Quantity.HasValue ? trade.Quantity.Value : double.NaN;
                    if (double.IsNaN(openMid) || double.IsNaN(qty))
                    {
                        pnl = rawPnl;
                    }
                    else
                    {
                        pnl = JsMathRound((openMid - closePrice - appliedSlippage) * qty * multiplier - appliedFees);
                    }
                }
                else
                {
                    // LEG-type: for a long option (Buy), PnL = (ClosePrice - OpenMid) * qty * mul.
                    var openMid = trade.OpenMid ?? double.NaN;
                    var qty = trade.Quantity.HasValue ? trade.Quantity.Value : double.NaN;
                    if (double.IsNaN(openMid) || double.IsNaN(qty))
                    {
                        pnl = rawPnl;
                    }
                    else
                    {
                        var exec = (trade.ExecutionType ?? "").ToLowerInvariant();
                        // Sell legs earn open minus close, and buy legs flip the sign to earn
                        // close minus open. Slippage is subtracted after the flip, so it counts
                        // against either side.
                        var direction = (exec == "buy") ? -1.0 : 1.0;
                        var perUnit = ((openMid - closePrice) * direction) - appliedSlippage;
                        // Buy example: open 1.00, close 1.60, slippage 0.02, qty 3, multiplier
                        // 100, fees 2 gives (0.60 - 0.02) * 300 - 2 = 172.
                        pnl = JsMathRound(perUnit * qty * multiplier - appliedFees);
                    }
                }

                if (double.IsNaN(pnl) || double.IsInfinity(pnl))
                {
                    pnl = rawPnl;
                }

                // Writing to a clone leaves the payload trades with their original Pnl. The
                // rounding turns a fallback raw value into a whole number too.
                var clone = CloneTrade(trade);
                clone.Pnl = JsMathRound(pnl);
                result.Add(clone);
            }

            return result;
        }

        /// <summary>
        /// Sums open mid times quantity times multiplier over trades that have both values, whether
        /// or not their P&amp;L fell back. A group adds its absolute open mid, e.g. -1.50 * 2 * 100
        /// adds 300. Legs, including a missing exit type, keep the sign, so a negative leg open mid
        /// subtracts.
        /// </summary>
        private static double RecalculatePremiumSold(
            List<SYSAFEN_RunTradeInfo> trades,
            int multiplier)
        {
            var total = 0.0;

            foreach (var trade in trades)
            {
                if (trade.OpenMid.HasValue && trade.Quantity.HasValue)
                {
                    var openMid = trade.OpenMid.Value;
                    var qty = trade.Quantity.Value;

                    // Group spreads count the absolute value.
                    if (string.Equals(trade.ExitType ?? "", "group",
                        StringComparison.OrdinalIgnoreCase))
                    {
                        total += Math.Abs(openMid) * qty * multiplier;
                    }
                    else
                    {
                        total += openMid * qty * multiplier;
                    }
                }
            }

            return total;
        }

        // ====== PRIVATE STATISTICS METHODS ======

        private static List<SYSAFEN_RunDailyAggregation> AggregateTradesByDay(
            List<SYSAFEN_RunTradeInfo> trades)
        {
            // Keyed by the "yyyy-MM-dd" open date. Trades without a date are skipped, so they
            // leave no mark on annualization, drawdown or Sharpe.
            var dailyMap = new Dictionary<string, SYSAFEN_RunDailyAggregation>(StringComparer.Ordinal);

            foreach (var trade in trades)
            {
                var dateStr = GetOpenDateFromTrade(trade);
                if (string.IsNullOrWhiteSpace(dateStr)) continue;

                if (!dailyMap.TryGetValue(dateStr, out var entry))
                {
                    entry = new SYSAFEN_RunDailyAggregation
                    {
                        Date = dateStr,
                        Pnl = 0,
                        TradeCount = 0,
                        Fees = 0
                    };
                    dailyMap[dateStr] = entry;
                }

                entry.Pnl += JsMathRound(trade.Pnl ?? 0);
                entry.TradeCount += 1;
                entry.Fees += trade.Fees ?? 0;
            }

            // Ordinal order of zero-padded date strings is chronological, which the running totals
            // in ComputeDrawdowns rely on.
            return dailyMap.Values
                .OrderBy(d => d.Date, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Divides the total return by the years between the earliest and latest parseable daily
        /// dates. For example, 15% over 730.5 days is 2 years, which gives 7.5%. Dates that do not
        /// parse are ignored for the span.
        /// </summary>
        private static double AnnualizeReturnPercent(double returnPercent,
            List<SYSAFEN_RunDailyAggregation> dailyData)
        {
            if (dailyData.Count <= 0) return returnPercent;

            var parsedDates = new List<DateTime>();
            foreach (var d in dailyData)
            {
                if (TryParseIsoDateUtc(d.Date, out var parsed))
                {
                    parsedDates.Add(parsed);
                }
            }

            if (parsedDates.Count <= 0) return returnPercent;

            var minDate = parsedDates.Min();
            var maxDate = parsedDates.Max();

            // The one-day floor keeps a single-day run from dividing by zero, but it makes years
            // 1/365.25, so one day's 1% becomes 365.25%.
            var spanDays = Math.Max(1, (maxDate - minDate).TotalDays);
            var years = spanDays / 365.25;

            if (years > 0)
            {
                return returnPercent / years;
            }

            return returnPercent;
        }

        /// <summary>
        /// Computes two drawdowns. The first follows running P&amp;L from zero, and its maximum is
        /// the most negative drop below the running peak. The second follows equity from the start
        /// capital and records the largest absolute drop, its percent of that peak, and the peak's
        /// date. Recovery is counted in trading-day entries, not calendar days.
        /// </summary>
        private static (int maxDrawdown, double maxDrawdownPctStart, double maxDrawdownPctPeak,
            double maxDrawdownAbsPeak, string maxDrawdownDate, int? daysToRecover)
            ComputeDrawdowns(
            double initialCapital,
            List<SYSAFEN_RunDailyAggregation> dailyData)
        {
            var maxDrawdown = 0;
            // The peak starts at 0 rather than at the first day's total, so daily results of -200
            // then -100 give a maxDrawdown of -300.
            var peakTotal = 0;
            var runningTotal = 0;

            // Drawdown of the running P&L total from its peak
            foreach (var day in dailyData)
            {
                runningTotal += day.Pnl;
                if (runningTotal > peakTotal) peakTotal = runningTotal;

                var drawdown = runningTotal - peakTotal;
                if (drawdown < maxDrawdown) maxDrawdown = drawdown;
            }

            // Uses the size of the drop, e.g. -300 on 10000 gives 3.
            var maxDrawdownPctStart = initialCapital > 0
                ? (Math.Abs(maxDrawdown) / initialCapital) * 100.0
                : 0;

            // Drawdown relative to peak equity
            var ddPctPeak = 0.0;
            var ddAbs = 0.0;
            string ddDate = null;
            int? daysToRecover = null;

            if (dailyData.Count > 0)
            {
                // Trace with capital 10000 and daily +500, -800, +200: equity reaches 10500 (the
                // peak, index 0), then 9700 (a drop of 800, 7.62% of 10500, dated at index 0),
                // then 9900 (a drop of 600, not recorded).
                var equity = initialCapital;
                var peakEquity = initialCapital;
                var equityHistory = new List<double>();
                var dateHistory = new List<string>();
                // -1 means equity has not yet risen above the start capital; a drop then is dated
                // on its own day rather than on a peak.
                var peakIndex = -1;

                for (var i = 0; i < dailyData.Count; i++)
                {
                    var day = dailyData[i];
                    equity += day.Pnl;
                    equityHistory.Add(equity);
                    dateHistory.Add(day.Date);

                    if (equity > peakEquity)
                    {
                        peakEquity = equity;
                        peakIndex = i;
                    }

                    if (peakEquity > 0)
                    {
                        var dAbs = peakEquity - equity;
                        var dPct = (dAbs / peakEquity) * 100.0;
                        if (dAbs > ddAbs)
                        {
                            ddAbs = dAbs;
                            ddPctPeak = dPct;
                            // The recorded date is that of the peak before the largest drop, not
                            // that of the trough.
                            ddDate = peakIndex >= 0 ? dateHistory[peakIndex] : day.Date;
                        }
                    }
                }

                // Recovery time (days to recover from peak to next higher equity)
                var recoveryDays = 0;
                // Every new equity high, starting with the first day, scans forward for the first
                // day at or above it and takes the index distance. A high never regained counts
                // the days to the last entry instead. The largest distance wins; 10500, 9700,
                // 9900, 10600 gives 3, and 9800, 9500 gives 1.
                var peakValue = double.NegativeInfinity;

                for (var i = 0; i < equityHistory.Count; i++)
                {
                    if (equityHistory[i] > peakValue)
                    {
                        peakValue = equityHistory[i];
                        var recoveryIdx = -1;

                        for (var j = i + 1; j < equityHistory.Count; j++)
                        {
                            if (equityHistory[j] >= peakValue)
                            {
                                recoveryIdx = j;
                                break;
                            }
                        }

                        if (recoveryIdx != -1)
                        {
                            var days = recoveryIdx - i;
                            if (days > recoveryDays) recoveryDays = days;
                        }
                        else
                        {
                            var daysSincePeak = equityHistory.Count - 1 - i;
                            if (daysSincePeak > recoveryDays) recoveryDays = daysSincePeak;
                        }
                    }
                }

                // Set only when there is daily data, so an empty run reports null.
                daysToRecover = recoveryDays;
            }

            return (maxDrawdown, maxDrawdownPctStart, ddPctPeak, ddAbs, ddDate, daysToRecover);
        }

        /// <summary>
        /// Mean daily P&amp;L over the population standard deviation (divided by n), times the
        /// square root of 252. Fewer than two days, or no spread, gives 0. For days of 100, -50 and
        /// 250, the mean is 100, the variance 15000 and the deviation 122.47, which gives 0.8165 *
        /// 15.87, about 12.96.
        /// </summary>
        private static double ComputeSharpeRatio(List<SYSAFEN_RunDailyAggregation> dailyData)
        {
            if (dailyData.Count <= 1) return 0.0;

            var dailyReturns = dailyData.Select(d => (double)d.Pnl).ToList();
            var avgReturn = dailyReturns.Sum() / dailyReturns.Count;

            var variance = 0.0;
            foreach (var ret in dailyReturns)
            {
                variance += Math.Pow(ret - avgReturn, 2);
            }
            variance /= dailyReturns.Count;

            var stdDev = Math.Sqrt(variance);
            if (stdDev > 0)
            {
                return (avgReturn / stdDev) * Math.Sqrt(252);
            }

            return 0;
        }

        private static (int groupsTradedCount, int lossGroupsCount, int winGroupsCount, double groupWinRate)
            ComputeGroupCounts(List<SYSAFEN_RunTradeInfo> trades)
        {
            // Groups are keyed by GroupRunId, falling back to LegGroupId, as an invariant string;
            // trades with neither are not counted.
            var groupMap = new Dictionary<string, int>(StringComparer.Ordinal);
            var allGroupKeys = new HashSet<string>(StringComparer.Ordinal);

            foreach (var trade in trades)
            {
                var groupId = trade.GroupRunId ?? trade.LegGroupId;
                if (groupId.HasValue)
                {
                    var groupKey = groupId.Value.ToString(CultureInfo.InvariantCulture);
                    allGroupKeys.Add(groupKey);

                    var prev = groupMap.TryGetValue(groupKey, out var v) ? v : 0;
                    groupMap[groupKey] = prev + JsMathRound(trade.Pnl ?? 0);
                }
            }

            var lossGroups = 0;
            var winGroups = 0;

            foreach (var kvp in groupMap)
            {
                // A group whose trades sum to exactly 0 counts as traded but neither won nor lost,
                // so 3 wins, 1 loss and 1 flat give a 60% win rate.
                if (kvp.Value > 0) winGroups++;
                if (kvp.Value < 0) lossGroups++;
            }

            var totalGroups = allGroupKeys.Count;
            var groupWinRate = totalGroups > 0 ? ((double)winGroups / totalGroups) * 100.0 : 0;

            return (totalGroups, lossGroups, winGroups, groupWinRate);
        }

        private static (int legsTradedCount, int lossLegsCount, int winLegsCount, double legWinRate)
            ComputeLegCounts(List<SYSAFEN_RunTradeInfo> trades)
        {
            var legMap = new Dictionary<string, int>(StringComparer.Ordinal);
            var lossLegs = 0;
            var winLegs = 0;

            foreach (var trade in trades)
            {
                // A trade counts as a leg if it has a LegRunId or LegId, or if its exit type
                // contains "leg" in any case; a group-exit trade without leg ids is skipped.
                var isLeg = trade.LegRunId.HasValue || trade.LegId.HasValue ||
                    (trade.ExitType ?? "").ToLowerInvariant().Contains("leg", StringComparison.Ordinal);

                if (isLeg)
                {
                    // Several trades can share one key; like a group, a leg wins or loses by the
                    // sum of its trades.
                    var legKey = (trade.LegRunId ?? trade.LegId ?? trade.Id).ToString();
                    var prev = legMap.TryGetValue(legKey, out var v) ? v : 0;
                    legMap[legKey] = prev + JsMathRound(trade.Pnl ?? 0);
                }
            }

            foreach (var kvp in legMap)
            {
                if (kvp.Value > 0) winLegs++;
                if (kvp.Value < 0) lossLegs++;
            }

            var legsTraded = legMap.Count;
            // A flat leg counts toward legs traded but is neither a win nor a loss, the same rule
            // as for groups.
            var legWinRate = legsTraded > 0 ? ((double)winLegs / legsTraded) * 100.0 : 0;

            return (legsTraded, lossLegs, winLegs, legWinRate);
        }

        // ====== HELPER METHODS ======

        private static string GetOpenDateFromTrade(SYSAFEN_RunTradeInfo trade)
        {
            // OpenTs takes priority. TradeDate is returned unvalidated, so a non-ISO value still
            // groups days and compares as a plain string in the range filter.
            if (trade.OpenTs.HasValue)
            {
                return trade.OpenTs.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }

            if (!string.IsNullOrWhiteSpace(trade.TradeDate))
            {
                return trade.TradeDate;
            }

            return null;
        }

        /// <summary>
        /// Accepts only an exact "yyyy-MM-dd"; on success the result is midnight with Kind Utc.
        /// </summary>
        private static bool TryParseIsoDateUtc(string isoDate, out DateTime resultUtc)
        {
            return DateTime.TryParseExact(
                isoDate,
                "yyyy-MM-dd",
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out resultUtc);
        }

        /// <summary>
        /// A property added to the trade type must also be copied here, or recalculated trades will
        /// lose it.
        /// </summary>
        private static SYSAFEN_RunTradeInfo CloneTrade(SYSAFEN_RunTradeInfo trade)
        {
            // Shallow clone - copy all properties
            return new SYSAFEN_RunTradeInfo
            {
                Id = trade.Id,
                LegRunId = trade.LegRunId,
                GroupRunId = trade.GroupRunId,
                LegGroupId = trade.LegGroupId,
                LegId = trade.LegId,
                OpenTs = trade.OpenTs,
                CloseTs = trade.CloseTs,
                OpenMid = trade.OpenMid,
                CloseMid = trade.CloseMid,
                CloseSignedMid = trade.CloseSignedMid,
                ExitPrice = trade.ExitPrice,
                Fees = trade.Fees,
                Slippage = trade.Slippage,
                Quantity = trade.Quantity,
                ExecutionType = trade.ExecutionType,
                OptionType = trade.OptionType,
                StrikeValue = trade.StrikeValue,
                OpenSignedMid = trade.OpenSignedMid,
                Pnl = trade.Pnl,
                TradeDate = trade.TradeDate,
                ExitReason = trade.ExitReason,
                ExitType = trade.ExitType
            };
        }
    }

    /// <summary>
    /// Configuration for run summary computation
    /// </summary>
    public class SYSAFEN_RunSummarySettings
    {
        /// <summary>
        /// Include weekday filter
        /// </summary>
        public bool UseWeekdayFilter { get; set; }

        /// <summary>
        /// Include time-of-day filter
        /// </summary>
        public bool UseTimeFilter { get; set; }

        /// <summary>
        /// Include date range filter
        /// </summary>
        public bool UseDateFilter { get; set; }

        /// <summary>
        /// Include personalized slippage in PnL calculations (default: true)
        /// </summary>
        public bool UseSlippage { get; set; } = true;

        /// <summary>
        /// Include personalized fees in PnL calculations (default: true)
        /// </summary>
        public bool UseFees { get; set; } = true;

        /// <summary>
        /// Cap non-opening losses at SL limits (default: true)
        /// </summary>
        public bool CapNonOpeningLossesAtSL { get; set; } = true;

        /// <summary>
        /// Selected weekday numbers (0=Sun, 6=Sat)
        /// </summary>
        public List<int> SelectedWeekdays { get; set; } = new List<int>();

        /// <summary>
        /// Selected times (HH:mm:ss format)
        /// </summary>
        public List<string> SelectedTimes { get; set; } = new List<string>();

        /// <summary>
        /// Start date filter (YYYY-MM-DD)
        /// </summary>
        public string DateFrom { get; set; } = "";

        /// <summary>
        /// End date filter (YYYY-MM-DD)
        /// </summary>
        public string DateTo { get; set; } = "";

        /// <summary>
        /// Starting capital for return/drawdown calculation
        /// </summary>
        public double StartCapital { get; set; } = 10000;
    }

    /// <summary>
    /// Computed run summary statistics
    /// </summary>
    public class SYSAFEN_RunSummaryResult
    {
        [JsonPropertyName("totalPnL")]
        public int TotalPnL { get; set; }

        [JsonPropertyName("premiumSold")]
        public double PremiumSold { get; set; }

        [JsonPropertyName("pcr")]
        public double Pcr { get; set; }

        [JsonPropertyName("returnPercent")]
        public double ReturnPercent { get; set; }

        /// <summary>
        /// Zero or negative, since it is running P&amp;L minus its peak; MaxDrawdownAbsPeak, by
        /// contrast, is zero or positive.
        /// </summary>
        [JsonPropertyName("maxDrawdown")]
        public int MaxDrawdown { get; set; }

        [JsonPropertyName("maxDrawdownPctStart")]
        public double MaxDrawdownPctStart { get; set; }

        [JsonPropertyName("maxDrawdownPctPeak")]
        public double MaxDrawdownPctPeak { get; set; }

        [JsonPropertyName("maxDrawdownAbsPeak")]
        public double MaxDrawdownAbsPeak { get; set; }

        /// <summary>
        /// The date of the peak before the largest equity drop; null when equity never fell below a
        /// positive peak.
        /// </summary>
        [JsonPropertyName("maxDrawdownDate")]
        public string MaxDrawdownDate { get; set; }

        [JsonPropertyName("daysToRecover")]
        public int? DaysToRecover { get; set; }

        [JsonPropertyName("sharpeRatio")]
        public double SharpeRatio { get; set; }

        [JsonPropertyName("groupsTradedCount")]
        public int GroupsTradedCount { get; set; }

        [JsonPropertyName("legsTradedCount")]
        public int LegsTradedCount { get; set; }

        [JsonPropertyName("lossGroupsCount")]
        public int LossGroupsCount { get; set; }

        [JsonPropertyName("lossLegsCount")]
        public int LossLegsCount { get; set; }

        [JsonPropertyName("winGroupsCount")]
        public int WinGroupsCount { get; set; }

        [JsonPropertyName("winLegsCount")]
        public int WinLegsCount { get; set; }

        [JsonPropertyName("groupWinRate")]
        public double GroupWinRate { get; set; }

        [JsonPropertyName("legWinRate")]
        public double LegWinRate { get; set; }
    }

    /// <summary>
    /// Daily aggregation result
    /// </summary>
    public class SYSAFEN_RunDailyAggregation
    {
        public string Date { get; set; } = "";
        /// <summary>
        /// Pnl sums each trade's rounded P&amp;L for the date, while Fees sums raw fee values even
        /// when UseFees is off.
        /// </summary>
        public int Pnl { get; set; }
        public int TradeCount { get; set; }
        public double Fees { get; set; }
    }
}
