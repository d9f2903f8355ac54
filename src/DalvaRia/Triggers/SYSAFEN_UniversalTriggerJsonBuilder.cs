/*
 * Turns one trigger spec from a strategy JSON document into the serialized trigger JSON the rest
 * of the system consumes. BuildUniversalTriggerJson first reads the shared modifiers (fire type,
 * closest, floating, allowed span). It then resolves the kind from triggerType or, for schedule
 * types, from the spec's schedule field, and takes one branch per kind. Each branch validates its
 * fields, serializes an inner payload and wraps it in an outer object that names the target
 * trigger type. Some branches wrap through the local BuildWrapperDict, which adds floating retry
 * limits read by the helpers at the end; the others build their outer object inline. Invalid or
 * missing input ends in an InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DalvaRia.Specs;

namespace DalvaRia.Triggers;

/// <summary>
/// Stateless: every value comes from the arguments, so calls are independent of each other and of
/// call order.
/// </summary>
public static class SYSAFEN_UniversalTriggerJsonBuilder
{
    /// <summary>
    /// triggerType picks the branch. indicatorKeyToId is consulted only by condition triggers,
    /// top-level or as an interval inner trigger. The backtest dates only fill missing dates for
    /// weekday_at_times and every_minute schedules. The method either returns a JSON string or
    /// throws; it never returns null.
    /// </summary>
    public static string BuildUniversalTriggerJson(
        string triggerType,
        JsonElement triggerSpecElement,
        Dictionary<string, long> indicatorKeyToId,
        string? backtestStartDate,
        string? backtestEndDate)
    {
        // Universal trigger semantics:
        // - main trigger can be: weekday (representative slot list) / date_range (continuous) / simple / condition
        // - optional modifiers: useClosest / useFloating (+ floating max duration/attempts), allowed_time_span_ms
        var fireType = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "fire_type") ?? (string.Equals(triggerType, "condition", StringComparison.OrdinalIgnoreCase) ? 1 : 3);
        // When fire_type is absent it defaults to 1 for triggerType "condition" (any case) and to
        // 3 for everything else. These modifiers are read before branching because both
        // BuildWrapperDict and the interval branch embed them.
        var useClosest = SYSAFEN_StrategySpecJsonReader.ReadBool(triggerSpecElement, "use_closest") ?? false;
        var useFloating = SYSAFEN_StrategySpecJsonReader.ReadBool(triggerSpecElement, "use_floating") ?? false;
        // A missing allowed_time_span_ms counts as 0, which is also the only value the
        // every_minute branch accepts.
        var allowedTimeSpanMs = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "allowed_time_span_ms") ?? 0;

        // A null triggerType becomes empty and ends at the unknown-type throw. Because this is a
        // trimmed, lowercased copy, a triggerType such as " Daily_At_Time" reaches the branch at
        // the next check directly, without going through "schedule".
        var normalizedType = (triggerType ?? string.Empty).Trim().ToLowerInvariant();
        string? scheduleStr = null;
        // For schedule-style types the actual kind comes from "schedule", falling back to
        // "schedule_type". An empty value leaves normalizedType empty, and the input ends at the unknown-type
        // throw.
        if (normalizedType == "schedule" || normalizedType == "universal_schedule")
        {
            // "schedule" wins over "schedule_type"; both are trimmed before lowercasing.
            scheduleStr = (SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "schedule")
                           ?? SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "schedule_type")
                           ?? "")
                .Trim();
            // A schedule value that matches neither schedule branch falls through to the raw
            // triggerType checks, none of which match "schedule", so it ends at the unknown-type
            // throw.
            normalizedType = (scheduleStr ?? "").ToLowerInvariant();
        }

        // The four spellings share one path. Unlike the plain "weekday" branch, missing
        // from_date/to_date fall back to the strategy backtest dates.
        if (normalizedType is "weekday_at_times" or "daily_at_times" or "weekday_at_time" or "daily_at_time")
        {
            var from = SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "from_date") ?? backtestStartDate ?? "";
            var to = SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "to_date") ?? backtestEndDate ?? "";
            // An absent weekday_bitmask uses 0b111110; the bits are passed on unchanged.
            var bitmask = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "weekday_bitmask") ?? 0b111110;
            var times = SYSAFEN_StrategySpecJsonReader.ReadStringArray(triggerSpecElement, "times_of_day") ?? Array.Empty<string>();
            // Whitespace-only dates count as missing. The times are not parsed here; they are
            // copied into the payload as given.
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to) || times.Length == 0)
                throw new InvalidOperationException("schedule 'weekday_at_times' benötigt times_of_day und (from_date/to_date oder strategy.backtest_start_date/backtest_end_date).");

            // Payload keys are camelCase, and the times go out under usTimesOfDayInBacktestZone.
            var mainJson = JsonSerializer.Serialize(new { from, to, weekDayBitmask = bitmask, usTimesOfDayInBacktestZone = times });
            return JsonSerializer.Serialize(BuildWrapperDict("SYSAFEN_WeekDayTrigger", mainJson));
        }

        // These schedules fire on a minute grid across the whole range, so the three point-in-time
        // modifiers below are rejected instead of being silently ignored.
        if (normalizedType is "every_minute_in_backtest_range" or "every_minute_when_true" or "every_minute")
        {
            if (useFloating)
                throw new InvalidOperationException(
                    "use_floating=true ist für schedule='every_minute*' nicht erlaubt. " +
                    "Floating ist nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times').");

            if (useClosest)
                throw new InvalidOperationException(
                    "use_closest=true ist für schedule='every_minute*' nicht erlaubt. " +
                    "Closest ist nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times').");

            if (allowedTimeSpanMs != 0)
                throw new InvalidOperationException(
                    "allowed_time_span_ms ist für schedule='every_minute*' nicht erlaubt. " +
                    "Dieses Feld ist nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times').");

            // Both dates are trimmed, so a whitespace-only value is treated as missing and
            // replaced by the backtest date.
            var fromDate = (SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "from_date") ?? "").Trim();
            var toDate = (SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "to_date") ?? "").Trim();

            // Reuse strategy-level backtest range when not explicitly specified.
            var resolvedFromDate = string.IsNullOrWhiteSpace(fromDate) ? (backtestStartDate ?? "") : fromDate;
            var resolvedToDate = string.IsNullOrWhiteSpace(toDate) ? (backtestEndDate ?? "") : toDate;

            if (string.IsNullOrWhiteSpace(resolvedFromDate) || string.IsNullOrWhiteSpace(resolvedToDate))
                throw new InvalidOperationException(
                    "schedule 'every_minute_in_backtest_range' benötigt from_date/to_date oder strategy.backtest_start_date/backtest_end_date (YYYY-MM-DD).");

            // Parsing happens only after both values are known to be non-blank; if either fails,
            // the same error is raised.
            if (!DateOnly.TryParse(resolvedFromDate, out var fromD) || !DateOnly.TryParse(resolvedToDate, out var toD))
                throw new InvalidOperationException(
                    "from_date/to_date oder strategy.backtest_start_date/backtest_end_date sind ungültig. Erwartet: YYYY-MM-DD.");

            // Session bounds default to 09:30 and 16:00 and are combined with the first and last
            // date, not applied per day.
            var sessionStartStr = (SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "session_start") ?? "09:30").Trim();
            var sessionEndStr = (SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "session_end") ?? "16:00").Trim();
            if (!TimeOnly.TryParse(sessionStartStr, out var sessStart))
                throw new InvalidOperationException("session_start muss HH:mm sein.");
            if (!TimeOnly.TryParse(sessionEndStr, out var sessEnd))
                throw new InvalidOperationException("session_end muss HH:mm sein.");

            // Example: from_date D1, to_date D2, session 09:30 to 16:00 gives start D1 09:30 and
            // end D2 16:00. If D1 equals D2 and session_end is 09:00, end falls before start and
            // the next check throws.
            var start = fromD.ToDateTime(sessStart);
            var end = toD.ToDateTime(sessEnd);
            if (end < start)
                throw new InvalidOperationException("Backtest-Ende liegt vor Backtest-Start (mit Session-Zeiten).");

            // min_gap_minutes wins and interval_minutes is its alias. Here interval_minutes means
            // a throttle gap, not the grid step, so any positive value ends at the throttle throw
            // below.
            var minGap = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "min_gap_minutes")
                         ?? SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "interval_minutes")
                         ?? 0;
            if (minGap < 0) throw new InvalidOperationException("min_gap_minutes muss >= 0 sein.");

            // 0 means no per-day cap; negative values are rejected.
            var maxHitsPerDay = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "max_hits_per_day") ?? 0;
            if (maxHitsPerDay < 0) throw new InvalidOperationException("max_hits_per_day muss >= 0 sein.");

            // The grid step defaults to 1 minute and must be positive because it becomes
            // intervalTimeInMs.
            var gridIntervalMinutes = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "grid_interval_minutes") ?? 1;
            if (gridIntervalMinutes <= 0) throw new InvalidOperationException("grid_interval_minutes muss >= 1 sein.");

            // The camelCase key is checked before the snake_case one; both fall back to the same
            // default as the other branches.
            var weekDayBitmask = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "weekDayBitmask")
                                 ?? SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "weekday_bitmask")
                                 ?? 0b111110;

            // Produce a SYSAFEN_DateTimeRangeTrigger configured to match any record so the range
            // itself does the work (from/to + weekday bitmask + grid interval).
            var fromStr = start.ToString("yyyy-MM-ddTHH:mm:ss");
            // Both bounds are written without a time zone, so the consumer interprets them in its
            // own zone.
            var toStr = end.ToString("yyyy-MM-ddTHH:mm:ss");
            // Example: grid_interval_minutes 5 gives intervalTimeInMs 300000. The int product
            // keeps this field numeric in the JSON.
            var condJson = JsonSerializer.Serialize(new
            {
                validFrom = fromStr,
                validTo = toStr,
                condition = "GreaterEqualThan",
                value = -1_000_000_000_000_000_000m,
                intervalTimeInMs = gridIntervalMinutes * 60_000,
                weekDayBitmask = weekDayBitmask
            });

            // When no throttle is set, return SYSAFEN_DateTimeRangeTrigger directly (GUI-friendly).
            if (minGap <= 0 && maxHitsPerDay <= 0)
            {
                // The modifier fields can be hard-coded to false and 0 because the checks above
                // already rejected any other input. This object uses the key "json", not
                // mainTriggerJson.
                return JsonSerializer.Serialize(new
                {
                    fireType,
                    useClosest = false,
                    useFloating = false,
                    allowedTimeSpanMs = 0,
                    type = "SYSAFEN_DateTimeRangeTrigger",
                    json = condJson
                });
            }

            // Reached only when min_gap_minutes (or interval_minutes) or max_hits_per_day is
            // positive.
            throw new InvalidOperationException(
                "schedule='every_minute_in_backtest_range' unterstützt aktuell kein Throttling via min_gap_minutes/max_hits_per_day, " +
                "weil dies einen IntervalTrigger Wrapper erzeugen würde (UI inkompatibel). " +
                "Nutze grid_interval_minutes für ein grobes Raster oder entferne Throttle-Felder.");
        }

        // The type checks from here on compare the raw triggerType rather than normalizedType. So "schedule"
        // inputs never reach these branches, even when their schedule value is "weekday".
        if (string.Equals(triggerType, "weekday", StringComparison.OrdinalIgnoreCase))
        {
            // Unlike weekday_at_times, no backtest fallback applies here; both dates must come
            // from the spec.
            var from = SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "from_date") ?? "";
            var to = SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "to_date") ?? "";
            var bitmask = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "weekday_bitmask") ?? 0b111110;
            var times = SYSAFEN_StrategySpecJsonReader.ReadStringArray(triggerSpecElement, "times_of_day") ?? Array.Empty<string>();
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to) || times.Length == 0)
                throw new InvalidOperationException("weekday trigger benötigt from_date, to_date und times_of_day.");

            // interval_minutes takes precedence over grid_interval_minutes.
            var intervalMinutes = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "interval_minutes")
                             ?? SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "grid_interval_minutes")
                             ?? 1;
            if (intervalMinutes <= 0)
                throw new InvalidOperationException("interval_minutes muss >= 1 sein.");

            // Example: interval_minutes 1 gives 60000 ms. This value is only used by the two range
            // shortcuts below; the slot-list fallback does not carry it.
            var minuteGridIntervalMs = intervalMinutes * 60_000;

            // Performance optimization:
            // If times_of_day contains a session range (e.g. "09:30-16:00"),
            // prefer a single DateTimeRangeTrigger instead of a representative slot list.
            var anyRange = times.FirstOrDefault(t => !string.IsNullOrWhiteSpace(t) && t.Contains('-'));
            if (!string.IsNullOrWhiteSpace(anyRange))
            {
                // Only the first entry containing a dash is examined, and every other entry is
                // ignored once it matches. Example: "09:30 - 16:00" splits and trims to "09:30"
                // and "16:00". An entry with more than one dash, or any part or date that fails to
                // parse, skips this shortcut without an error and moves on to the grid check.
                var parts = anyRange.Split('-', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (parts.Length == 2 &&
                    DateOnly.TryParse(from, out var f0) &&
                    DateOnly.TryParse(to, out var t0) &&
                    TimeOnly.TryParse(parts[0], out var ss0) &&
                    TimeOnly.TryParse(parts[1], out var se0))
                {
                    // The window runs from the first date at session start to the last date at
                    // session end as one continuous span; the weekday bitmask and the minute grid
                    // in the payload narrow it to the intended slots.
                    var rangeStart = f0.ToDateTime(ss0);
                    var rangeEnd = t0.ToDateTime(se0);
                    if (rangeEnd < rangeStart)
                        throw new InvalidOperationException("weekday trigger (range): to_date/session_end liegt vor from_date/session_start.");

                    var fromStr = rangeStart.ToString("yyyy-MM-ddTHH:mm:ss");
                    var toStr = rangeEnd.ToString("yyyy-MM-ddTHH:mm:ss");
                    var condJson = JsonSerializer.Serialize(new
                    {
                        validFrom = fromStr,
                        validTo = toStr,
                        condition = "GreaterEqualThan",
                        value = -1_000_000_000_000_000_000m,
                        intervalTimeInMs = minuteGridIntervalMs,
                        weekDayBitmask = bitmask
                    });

                    return JsonSerializer.Serialize(new
                    {
                        fireType,
                        useClosest = false,
                        useFloating = false,
                        allowedTimeSpanMs = 0,
                        type = "SYSAFEN_DateTimeRangeTrigger",
                        json = condJson
                    });
                }
            }

            // Heuristic detection for a "full grid" list.
            // Requirements:
            // - at least 30 entries, all parseable
            // - provides the entire inclusive minute set for some [start..end] range
            if (DateOnly.TryParse(from, out var df) && DateOnly.TryParse(to, out var dt) && times.Length >= 30)
            {
                // A single unparseable entry disables the grid detection, and the list goes to the
                // slot-list fallback unchanged.
                var parsed = times.All(t => TimeOnly.TryParse(t, out _));
                if (parsed)
                {
                    // Each time maps to a minute of the day (hour*60+minute), so seconds are
                    // dropped and duplicates merge.
                    var set = new HashSet<int>();
                    foreach (var tt in times)
                    {
                        if (!TimeOnly.TryParse(tt, out var tod))
                        {
                            set.Clear();
                            break;
                        }

                        set.Add(tod.Hour * 60 + tod.Minute);
                    }

                    // The count is checked again after deduplication, so 30 copies of one time do
                    // not qualify.
                    if (set.Count >= 30)
                    {
                        var firstMinute = set.Min();
                        var lastMinute = set.Max();
                        var span = lastMinute - firstMinute;
                        // Example: 60 entries from 09:30 to 10:29 give minutes 570 to 629, span 59
                        // and count 60, which equals span+1, so the list is full. One missing
                        // minute, or a single-minute set with span 0, keeps it a slot list.
                        var full = span > 0 && set.Count == (span + 1);

                        if (full)
                        {
                            // Rebuilding from minutes works because firstMinute and lastMinute lie in 0..1439.
                            var startTime = new TimeOnly(firstMinute / 60, firstMinute % 60);
                            var endTime = new TimeOnly(lastMinute / 60, lastMinute % 60);

                            // The end uses the last listed minute itself, so the window is
                            // inclusive of it, for example 10:29 rather than 10:30.
                            var rangeStart = df.ToDateTime(startTime);
                            var rangeEnd = dt.ToDateTime(endTime);
                            if (rangeEnd < rangeStart)
                                throw new InvalidOperationException("weekday trigger (minute-grid): to_date/session_end liegt vor from_date/session_start.");

                            var fromStr = rangeStart.ToString("yyyy-MM-ddTHH:mm:ss");
                            var toStr = rangeEnd.ToString("yyyy-MM-ddTHH:mm:ss");
                            var condJson = JsonSerializer.Serialize(new
                            {
                                validFrom = fromStr,
                                validTo = toStr,
                                condition = "GreaterEqualThan",
                                value = -1_000_000_000_000_000_000m,
                                intervalTimeInMs = minuteGridIntervalMs,
                                weekDayBitmask = bitmask
                            });

                            return JsonSerializer.Serialize(new
                            {
                                fireType,
                                useClosest = false,
                                useFloating = false,
                                allowedTimeSpanMs = 0,
                                type = "SYSAFEN_DateTimeRangeTrigger",
                                json = condJson
                            });
                        }
                    }
                }
            }

            // Fallback: representative slot list inside [from_date..to_date].
            {
                // Reached when there is no usable range entry and no full minute grid. times goes
                // out exactly as read, including any range strings that failed to parse.
                var mainJson = JsonSerializer.Serialize(new { from, to, weekDayBitmask = bitmask, usTimesOfDayInBacktestZone = times });
                return JsonSerializer.Serialize(BuildWrapperDict("SYSAFEN_WeekDayTrigger", mainJson));
            }
        }

        if (string.Equals(triggerType, "date_range", StringComparison.OrdinalIgnoreCase))
        {
            // Like plain weekday, dates come only from the spec, with no backtest fallback.
            var from = SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "from_date") ?? "";
            var to = SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "to_date") ?? "";
            var times = SYSAFEN_StrategySpecJsonReader.ReadStringArray(triggerSpecElement, "times_of_day") ?? Array.Empty<string>();
            if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to) || times.Length == 0)
                throw new InvalidOperationException("date_range trigger benötigt from_date, to_date und times_of_day.");

            // include_weekends wins; calendar_days is read only when include_weekends is absent,
            // and both default to false.
            var includeWeekends = SYSAFEN_StrategySpecJsonReader.ReadBool(triggerSpecElement, "include_weekends")
                                  ?? (SYSAFEN_StrategySpecJsonReader.ReadBool(triggerSpecElement, "calendar_days") ?? false);

            // When weekends are excluded and every time parses, the request is expressed as a
            // WeekDayTrigger with a bitmask. Otherwise it stays a DateRangeTrigger with the raw
            // strings.
            var canUseDateTimeRange = !includeWeekends && times.All(t => TimeOnly.TryParse(t, out _));
            if (canUseDateTimeRange)
            {
                var weekDayBitmask = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "weekday_bitmask") ?? 0b111110;
                // The anonymous member name weekDayBitmask becomes the same key the other
                // WeekDayTrigger payloads write explicitly.
                var mainJson = JsonSerializer.Serialize(new { from, to, weekDayBitmask, usTimesOfDayInBacktestZone = times });
                return JsonSerializer.Serialize(BuildWrapperDict("SYSAFEN_WeekDayTrigger", mainJson));
            }

            // This payload uses the snake_case key times_of_day, unlike the WeekDayTrigger
            // payloads.
            var dateRangeJson = JsonSerializer.Serialize(new { from, to, times_of_day = times });
            return JsonSerializer.Serialize(BuildWrapperDict("SYSAFEN_DateRangeTrigger", dateRangeJson));
        }

        if (string.Equals(triggerType, "simple", StringComparison.OrdinalIgnoreCase))
        {
            // Timestamps are passed through as strings without parsing; only an empty or missing
            // list is rejected.
            var timestamps = SYSAFEN_StrategySpecJsonReader.ReadStringArray(triggerSpecElement, "timestamps") ?? Array.Empty<string>();
            if (timestamps.Length == 0)
                throw new InvalidOperationException("simple trigger benötigt timestamps.");

            var mainJson = JsonSerializer.Serialize(new { timestamps });
            return JsonSerializer.Serialize(BuildWrapperDict("SYSAFEN_Trigger", mainJson));
        }

        if (string.Equals(triggerType, "condition", StringComparison.OrdinalIgnoreCase))
        {
            // The key must be non-blank and present in indicatorKeyToId; matching uses that
            // dictionary's own comparer.
            var depKey = SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "dependent_indicator_key");
            if (string.IsNullOrWhiteSpace(depKey) || !indicatorKeyToId.TryGetValue(depKey!, out var depId))
                throw new InvalidOperationException("condition trigger benötigt gültige dependent_indicator_key (Timestamp-Quelle).");

            // Defaults: condition GreaterThan and interval_ms 0.
            var condition = SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "condition") ?? "GreaterThan";
            var intervalMs = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "interval_ms") ?? 0;

            var compareToValue = SYSAFEN_StrategySpecJsonReader.ReadBool(triggerSpecElement, "compare_to_value");
            var compareToStr = SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "compare_to");
            // target_value with its unit is tried first, then value with value_unit; the unit
            // handling is done by the reader.
            var targetValue =
                SYSAFEN_StrategySpecJsonReader.ReadDecimalWithOptionalUnit(triggerSpecElement, "target_value", "target_value_unit")
                ?? SYSAFEN_StrategySpecJsonReader.ReadDecimalWithOptionalUnit(triggerSpecElement, "value", "value_unit");

            // Any one of three signals makes this a value comparison: compare_to_value true,
            // compare_to "value" (trimmed, any case), or a target value being present. The throw
            // below can therefore only fire when one of the first two is set without a value.
            var isValueTarget =
                (compareToValue ?? false)
                || (compareToStr != null && string.Equals(compareToStr.Trim(), "value", StringComparison.OrdinalIgnoreCase))
                || targetValue.HasValue;

            // Without a value target, the payload has no compareTo or value keys and carries only
            // the condition, interval and indicator id.
            var dict = new Dictionary<string, object?>
            {
                ["condition"] = condition,
                ["intervalMs"] = intervalMs,
                ["dependentIndicatorId"] = depId
            };

            if (isValueTarget)
            {
                dict["compareTo"] = "value";
                if (!targetValue.HasValue)
                    throw new InvalidOperationException("condition trigger: compare_to_value=true benötigt target_value (oder alias: value).");
                dict["value"] = targetValue.Value;
            }

            var mainJson = JsonSerializer.Serialize(dict);

            // The modifiers are fixed at false and 0 regardless of the spec, and floating settings
            // are not read. The indicator id appears both inside json and at the top level.
            return JsonSerializer.Serialize(new
            {
                fireType,
                useClosest = false,
                useFloating = false,
                allowedTimeSpanMs = 0,
                type = "SYSAFEN_DependentTrigger",
                json = mainJson,
                dependentIndicatorId = depId
            });
        }

        if (string.Equals(triggerType, "interval", StringComparison.OrdinalIgnoreCase))
        {
            // Universal interval modifier: { interval_ms | interval_minutes, max_hits_per_day?, inner_type, inner }
            var intervalMs = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "interval_ms") ?? 0;
            if (intervalMs <= 0)
            {
                var intervalMinutes = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "interval_minutes") ?? 0;
                if (intervalMinutes > 0) intervalMs = intervalMinutes * 60_000;
            }
            if (intervalMs <= 0)
                throw new InvalidOperationException("interval trigger benötigt interval_ms oder interval_minutes > 0.");

            // 0 means no daily cap and is written as 0.
            var maxHitsPerDay = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "max_hits_per_day") ?? 0;
            if (maxHitsPerDay < 0) throw new InvalidOperationException("max_hits_per_day muss >= 0 sein.");

            var innerType = SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "inner_type")
                            ?? SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "inner_trigger_type");

            if (string.IsNullOrWhiteSpace(innerType))
                throw new InvalidOperationException("interval trigger benötigt inner_type (weekday|date_range|simple|condition).");

            // "inner" is used only when it is a JSON object; otherwise "inner_trigger" must be an
            // object.
            if (!triggerSpecElement.TryGetProperty("inner", out var inner) || inner.ValueKind != JsonValueKind.Object)
            {
                // allow "inner_trigger" alias
                if (!triggerSpecElement.TryGetProperty("inner_trigger", out inner) || inner.ValueKind != JsonValueKind.Object)
                    throw new InvalidOperationException("interval trigger benötigt inner (object) oder inner_trigger (object).");
            }

            string mainTriggerType;
            string mainTriggerJson;

            // The inner kinds are compared by raw innerType, case-insensitively. They repeat the
            // top-level field rules but read from the inner object, with no backtest fallback and
            // no range or grid shortcut.
            if (string.Equals(innerType, "weekday", StringComparison.OrdinalIgnoreCase))
            {
                var from = SYSAFEN_StrategySpecJsonReader.ReadString(inner, "from_date") ?? "";
                var to = SYSAFEN_StrategySpecJsonReader.ReadString(inner, "to_date") ?? "";
                var bitmask = SYSAFEN_StrategySpecJsonReader.ReadInt(inner, "weekday_bitmask") ?? 0b111110;
                var times = SYSAFEN_StrategySpecJsonReader.ReadStringArray(inner, "times_of_day") ?? Array.Empty<string>();
                if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to) || times.Length == 0)
                    throw new InvalidOperationException("interval.inner weekday benötigt from_date, to_date, times_of_day.");

                mainTriggerType = "SYSAFEN_WeekDayTrigger";
                mainTriggerJson = JsonSerializer.Serialize(new { from, to, weekDayBitmask = bitmask, usTimesOfDayInBacktestZone = times });
            }
            else if (string.Equals(innerType, "date_range", StringComparison.OrdinalIgnoreCase))
            {
                var from = SYSAFEN_StrategySpecJsonReader.ReadString(inner, "from_date") ?? "";
                var to = SYSAFEN_StrategySpecJsonReader.ReadString(inner, "to_date") ?? "";
                var times = SYSAFEN_StrategySpecJsonReader.ReadStringArray(inner, "times_of_day") ?? Array.Empty<string>();
                if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to) || times.Length == 0)
                    throw new InvalidOperationException("interval.inner date_range benötigt from_date, to_date, times_of_day.");

                mainTriggerType = "SYSAFEN_DateRangeTrigger";
                mainTriggerJson = JsonSerializer.Serialize(new { from, to, times_of_day = times });
            }
            else if (string.Equals(innerType, "simple", StringComparison.OrdinalIgnoreCase))
            {
                var timestamps = SYSAFEN_StrategySpecJsonReader.ReadStringArray(inner, "timestamps") ?? Array.Empty<string>();
                if (timestamps.Length == 0)
                    throw new InvalidOperationException("interval.inner simple benötigt timestamps.");

                mainTriggerType = "SYSAFEN_Trigger";
                mainTriggerJson = JsonSerializer.Serialize(new { timestamps });
            }
            else if (string.Equals(innerType, "condition", StringComparison.OrdinalIgnoreCase))
            {
                // Inner condition triggers resolve their indicator through the same
                // indicatorKeyToId map as top-level ones.
                var depKey = SYSAFEN_StrategySpecJsonReader.ReadString(inner, "dependent_indicator_key");
                if (string.IsNullOrWhiteSpace(depKey) || !indicatorKeyToId.TryGetValue(depKey!, out var depId))
                    throw new InvalidOperationException("interval.inner condition benötigt gültige dependent_indicator_key.");

                var condition = SYSAFEN_StrategySpecJsonReader.ReadString(inner, "condition") ?? "GreaterThan";
                var innerIntervalMs = SYSAFEN_StrategySpecJsonReader.ReadInt(inner, "interval_ms") ?? 0;

                var compareToValue = SYSAFEN_StrategySpecJsonReader.ReadBool(inner, "compare_to_value");
                var compareToStr = SYSAFEN_StrategySpecJsonReader.ReadString(inner, "compare_to");
                var targetValue =
                    SYSAFEN_StrategySpecJsonReader.ReadDecimalWithOptionalUnit(inner, "target_value", "target_value_unit")
                    ?? SYSAFEN_StrategySpecJsonReader.ReadDecimalWithOptionalUnit(inner, "value", "value_unit");

                // Same three-way rule as the top-level condition: any of compare_to_value,
                // compare_to "value" or a present value makes it a value comparison.
                var isValueTarget =
                    (compareToValue ?? false)
                    || (compareToStr != null && string.Equals(compareToStr.Trim(), "value", StringComparison.OrdinalIgnoreCase))
                    || targetValue.HasValue;

                var dict = new Dictionary<string, object?>
                {
                    ["condition"] = condition,
                    ["intervalMs"] = innerIntervalMs,
                    ["dependentIndicatorId"] = depId
                };

                if (isValueTarget)
                {
                    dict["compareTo"] = "value";
                    if (!targetValue.HasValue)
                        throw new InvalidOperationException("interval.inner condition: compare_to_value=true benötigt target_value (oder alias: value).");
                    dict["value"] = targetValue.Value;
                }

                mainTriggerType = "SYSAFEN_DependentTrigger";
                // Serialized from the dictionary, so keys appear only when set, as in the
                // top-level condition payload.
                mainTriggerJson = JsonSerializer.Serialize(dict);

            }
            else
            {
                // Unknown inner types are rejected only after the inner object itself was found.
                throw new InvalidOperationException($"interval.inner_type '{innerType}' ist unbekannt.");
            }

            // Serialize directly as SYSAFEN_IntervalTrigger (root trigger) wrapping the inner trigger.
            var intervalJson = JsonSerializer.Serialize(new
            {
                interval_ms = intervalMs,
                max_hits_per_day = maxHitsPerDay,
                inner_type = mainTriggerType,
                inner_json = mainTriggerJson
            });

            // Unlike the other inline returns, this one passes the spec's useClosest, useFloating
            // and allowedTimeSpanMs through. Floating limits are neither read nor required on this
            // path.
            return JsonSerializer.Serialize(new
            {
                fireType,
                useClosest,
                useFloating,
                allowedTimeSpanMs,
                type = "SYSAFEN_IntervalTrigger",
                json = intervalJson
            });
        }

        // Reached for null or empty types, unrecognised types, and schedule types whose schedule
        // value matched neither schedule branch.
        throw new InvalidOperationException($"Unknown trigger.type '{triggerType}'.");

        // Local function capturing fireType, the three modifiers and triggerSpecElement from the
        // enclosing method. It is called only from branches that run after those values are set.
        Dictionary<string, object?> BuildWrapperDict(string mainTriggerType, string mainTriggerJson)
        {
            var dict = new Dictionary<string, object?>
            {
                ["fireType"] = fireType,
                ["useClosest"] = useClosest,
                ["useFloating"] = useFloating,
                ["allowedTimeSpanMs"] = allowedTimeSpanMs,
                ["mainTriggerType"] = mainTriggerType,
                ["mainTriggerJson"] = mainTriggerJson
            };

            // Floating is resolved from the top-level spec, and the main trigger is copied into
            // the base keys so the payload carries it under both names.
            if (useFloating)
            {
                var attemptIntervalMs = ReadAttemptIntervalMs(triggerSpecElement);
                var maxAttempts = ReadMaxAttempts(triggerSpecElement);
                var maxDurationMs = ReadMaxDurationMs(triggerSpecElement);
                // At least one limit is required; maxDurationMs comes from ms, minutes or the
                // alias, in that order. The attempt interval is always written, with a default of
                // 60000.
                if (!maxAttempts.HasValue && !maxDurationMs.HasValue)
                    throw new InvalidOperationException("use_floating=true benötigt floating_max_duration_minutes (oder floating_max_duration_ms) oder floating_max_attempts.");

                dict["baseTriggerType"] = mainTriggerType;
                dict["baseTriggerJson"] = mainTriggerJson;
                dict["attemptIntervalMs"] = attemptIntervalMs;
                if (maxAttempts.HasValue)
                    dict["maxAttempts"] = maxAttempts.Value;
                if (maxDurationMs.HasValue)
                    dict["maxDurationMs"] = maxDurationMs.Value;
            }

            return dict;
        }
    }

    // ---------------------------------------------------------------------
    // Floating (retry) configuration
    // ---------------------------------------------------------------------

    internal static int? ReadPositiveInt(JsonElement el, string key)
    {
        // Zero and negative values return null just like a missing key, so callers move on to
        // their next alias.
        var v = SYSAFEN_StrategySpecJsonReader.ReadInt(el, key);
        if (!v.HasValue) return null;
        if (v.Value <= 0) return null;
        return v.Value;
    }

    /// <summary>
    /// Example: floating_max_duration_ms 0 and floating_max_duration_minutes 5 gives 300000,
    /// because the zero is treated as absent.
    /// </summary>
    internal static int? ReadMaxDurationMs(JsonElement el)
    {
        // Prefer explicit ms, then minutes, then the generic camelCase alias.
        var ms = ReadPositiveInt(el, "floating_max_duration_ms");
        if (ms.HasValue) return ms.Value;

        var minutes = ReadPositiveInt(el, "floating_max_duration_minutes");
        if (minutes.HasValue) return minutes.Value * 60_000;

        var alias = ReadPositiveInt(el, "maxDurationMs");
        if (alias.HasValue) return alias.Value;

        return null;
    }

    internal static int? ReadMaxAttempts(JsonElement el)
    {
        // snake_case first, then the camelCase alias; null when neither is positive, which
        // BuildWrapperDict accepts only if a duration is set.
        var v = ReadPositiveInt(el, "floating_max_attempts");
        if (v.HasValue) return v.Value;

        var alias = ReadPositiveInt(el, "maxAttempts");
        if (alias.HasValue) return alias.Value;

        return null;
    }

    internal static int ReadAttemptIntervalMs(JsonElement el)
    {
        // Falls back to 60000 ms when neither key holds a positive value, so this result is never
        // null.
        var v = ReadPositiveInt(el, "floating_attempt_interval_ms");
        if (v.HasValue) return v.Value;

        var alias = ReadPositiveInt(el, "attemptIntervalMs");
        if (alias.HasValue) return alias.Value;

        return 60_000;
    }
}
