/*
 * Applies one named rewrite per public method to a strategy spec given as JSON text. Run parses
 * the text into a mutable JsonObject, lets the rewrite edit it in place while adding one message
 * per change, and serializes it again only when a message was written. The rewrites share readers
 * (P, S, Lc, B, D) that return null or empty for missing or mistyped fields, list helpers (Items,
 * Drop) over the spec arrays, and host helpers that move schedule triggers between indicators.
 * Each method works alone, so the order in which callers chain them decides how the rewrites
 * interact.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DalvaRia.Specs;

/// <summary>
/// Deterministische Best-Effort-Umschreibungen einer Strategy-Spec vor dem Preflight.
/// Jede Methode: true nur bei Änderung (canonicalJson = neue Spec, eine Warnung je Änderung),
/// sonst false mit unveränderter JSON. Wirft nie.
/// </summary>
public static class SYSAFEN_StrategySpecCanonicalizer
{
    /// <summary>
    /// Compared against the output of Schedule, which is trimmed and lowercased.
    /// </summary>
    private static readonly string[] EveryMinuteSchedules = { "every_minute_in_backtest_range", "every_minute_when_true", "every_minute" };

    // Bit i = 1 << i: So=1, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64.
    private static readonly string[][] DayNames =
    {
        new[] { "so", "su", "sun", "sunday", "sonntag" },
        new[] { "mo", "mon", "monday", "montag" },
        new[] { "di", "tu", "tue", "tues", "tuesday", "dienstag" },
        new[] { "mi", "we", "wed", "wednesday", "mittwoch" },
        new[] { "do", "th", "thu", "thur", "thurs", "thursday", "donnerstag" },
        new[] { "fr", "fri", "friday", "freitag" },
        new[] { "sa", "sat", "saturday", "samstag" }
    };

    /// <summary>
    /// Matches "N DTE", "A-B DTE" (also with an en dash, "bis" or "to") and "max N DTE", with at
    /// most three digits per number; "7-45 DTE" yields a=7 and b=45.
    /// </summary>
    private static readonly Regex DteRx = new(@"(?<max>\bmax(?:imal|imum)?\.?\s*)?(?:(?<a>\d{1,3})\s*(?:-|–|bis|to)\s*)?(?<b>\d{1,3})\s*-?\s*DTE\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// A stop-loss or take-profit word followed, within 12 non-digits, by a number and "%", where a
    /// comma decimal is allowed; "SL 150%" yields k="SL" and v="150".
    /// </summary>
    private static readonly Regex SlTpRx = new(@"\b(?<k>SL|Stop[\s-]?Loss|TP|Take[\s-]?Profit)\b\D{0,12}?(?<v>\d+(?:[.,]\d+)?)\s*%", RegexOptions.IgnoreCase);
    // Umlaute und Sonderzeichen bleiben lesbar in der umgeschriebenen Spec.
    private static readonly JsonSerializerOptions Output = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Matches an H:mm or HH:mm time not joined to other digits, so neither "123:45" nor "12:345"
    /// matches.
    /// </summary>
    private static readonly Regex TimeRx = new(@"(?<!\d)\d{1,2}:\d{2}(?!\d)");

    /// <summary>
    /// Moves start_date/end_date into the backtest fields; StrategyDateAliases decides which value
    /// wins.
    /// </summary>
    public static bool TryCanonicalizeStrategyStartEndDatesToBacktestDates(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) => StrategyDateAliases(root, w, "start_date", "end_date"));

    public static bool TryCanonicalizeStrategyFromToDatesToBacktestDates(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) => StrategyDateAliases(root, w, "from_date", "to_date"));

    public static bool TryCanonicalizeRemoveZeroQuantityLegsAndPruneEmptyLegGroups(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // A quantity of 0, as a number or numeric string, is removed; a missing quantity reads
            // as null, and the leg is kept.
            var removed = Drop(root, "legs", l => D(l, "quantity") == 0m);
            foreach (var l in removed)
                w.Add($"Leg '{Key(l)}' mit quantity=0 entfernt");
            // Group keys are trimmed and compared case-insensitively; only groups that lost a leg
            // here and now have none are pruned, so a group that was already empty stays.
            var groupKeys = removed.Select(l => S(l, "group_key")?.Trim() ?? "").ToHashSet(StringComparer.OrdinalIgnoreCase);
            var legs = Items(root, "legs");
            foreach (var g in Drop(root, "leg_groups", g => groupKeys.Contains(Key(g)) && !legs.Any(l => Eq(S(l, "group_key"), Key(g)))))
                w.Add($"LegGroup '{Key(g)}' hat keine Legs mehr und wurde entfernt");
        });

    public static bool TryCanonicalizeEveryMinuteSchedule_FillDateRangeFromStrategy(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // Only missing trigger dates are filled, and existing from_date/to_date values stay as
            // they are.
            foreach (var t in Items(root, "triggers").Where(IsEveryMinute))
                FillDatesFromStrategy(root, t, w);
        });

    public static bool TryCanonicalizeRedundantGateIndicators(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // The set of pulse_01 keys is taken once, before any gate is removed.
            var pulses = Items(root, "indicators").Where(IsPulse).Select(Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var gate in Items(root, "indicators").Where(i => IsKind(i, "dsl")))
            {
                var gateExpr = Expr(gate);
                // A gate is a Bool DSL whose expression is a binary eq/== operation.
                if (!Eq(S(Dsl(gate), "outputType"), "Bool") || Kind(gateExpr) != "binary" || Lc(gateExpr, "op") is not ("eq" or "=="))
                    continue;
                // Both operand orders are tried, so eq(1, source) is recognised as well as
                // eq(source, 1).
                var pulseKey = GateTarget(P(gateExpr, "left"), P(gateExpr, "right")) ?? GateTarget(P(gateExpr, "right"), P(gateExpr, "left"));
                var gateKey = Key(gate);
                // Skipped unless the referenced indicator is a pulse_01 and not the gate itself.
                if (pulseKey is null || !pulses.Contains(pulseKey) || Eq(pulseKey, gateKey))
                    continue;

                var hadCondition = false;
                foreach (var t in Items(root, "triggers"))
                {
                    // Dependent references are redirected on every trigger, including triggers
                    // hosted on other indicators.
                    if (Eq(S(t, "dependent_indicator_key"), gateKey))
                        t["dependent_indicator_key"] = pulseKey;
                    if (!Eq(S(t, "indicator_key"), gateKey))
                        continue;
                    // Condition triggers on the gate are dropped and replaced by one pulse
                    // condition further down; other triggers are dropped when the pulse already
                    // has a schedule, and moved to the pulse otherwise.
                    if (IsCondition(t) || HasSchedule(root, pulseKey))
                    {
                        hadCondition |= IsCondition(t);
                        // Items returns a copy, so removing from the JSON array inside this loop
                        // does not disturb the iteration.
                        Drop(root, "triggers", x => x == t);
                    }
                    else
                        t["indicator_key"] = pulseKey;
                }
                // Added only when the gate had a condition and the pulse still has none; gate
                // "Gate-A" yields the key "auto_gate_a_pulse_condition_equals_1".
                if (hadCondition && !Items(root, "triggers").Any(t => IsPulseCondition(t, pulseKey)))
                    (P(root, "triggers") as JsonArray)!.Add(new JsonObject
                    {
                        ["key"] = $"auto_{Sanitize(gateKey)}_pulse_condition_equals_1",
                        ["type"] = "condition",
                        ["indicator_key"] = pulseKey,
                        ["dependent_indicator_key"] = pulseKey,
                        ["condition"] = "Equals",
                        ["compare_to_value"] = true,
                        ["target_value"] = 1,
                        ["fire_type"] = 1
                    });
                // The gate is removed by reference, only after its triggers have been rewired.
                Drop(root, "indicators", i => i == gate);
                w.Add($"Redundanter Gate-Indikator '{gateKey}' (eq(source INDICATOR '{pulseKey}', 1)) entfernt; Trigger auf Pulse '{pulseKey}' umgehängt");
            }
        });

    public static bool TryCanonicalizeWeekdaysArrayToWeekdayBitmask(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // Condition-Trigger bleiben unberührt: dort sind Zeitplan-Felder ein harter Fehler des Preflights.
            foreach (var t in Items(root, "triggers").Where(t => !IsCondition(t)))
            {
                // Accepts a non-empty array of strings or a single comma-separated string; mixed
                // arrays and other shapes leave the trigger alone.
                var items = P(t, "weekdays") switch
                {
                    JsonArray a when a.Count > 0 && a.All(x => x is JsonValue v && v.GetValueKind() == JsonValueKind.String) => a.Select(x => x!.GetValue<string>()).ToArray(),
                    JsonValue v when v.GetValueKind() == JsonValueKind.String => v.GetValue<string>().Split(',', StringSplitOptions.RemoveEmptyEntries),
                    _ => null
                };
                // One unknown day name makes the whole list unmappable, so weekdays stays in
                // place.
                var mask = items is null ? null : WeekdayMask(items);
                if (mask is null)
                    continue;
                t.Remove("weekdays");
                var days = string.Join(",", items!.Select(x => x.Trim()));
                // An existing weekday_bitmask wins, and weekdays is removed either way; ["Mo-Fr"]
                // maps to 2+4+8+16+32 = 62, and a differing stored mask is named in the message.
                var existing = D(t, "weekday_bitmask");
                if (existing is null)
                {
                    t["weekday_bitmask"] = mask;
                    w.Add($"Trigger '{Key(t)}': weekdays [{days}] → weekday_bitmask={mask}");
                }
                else
                    w.Add($"Trigger '{Key(t)}': weekdays [{days}] entfernt, weekday_bitmask={existing} bleibt" + (existing != mask ? $" (weekdays ergäbe {mask})" : ""));
            }
        });

    public static bool TryCanonicalizeLegGroupDteFromUserMessage(string specJson, string? userMessage, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // "A-B DTE" gives (A, B), "max N DTE" gives (null, N), and a plain "N DTE" gives (N,
            // N); Distinct lets a repeated identical mention count as one.
            var found = DteRx.Matches(userMessage ?? "").Select(m =>
            {
                var b = int.Parse(m.Groups["b"].Value, CultureInfo.InvariantCulture);
                int? a = m.Groups["a"].Success ? int.Parse(m.Groups["a"].Value, CultureInfo.InvariantCulture) : m.Groups["max"].Success ? null : b;
                return (Min: a, Max: b);
            }).Distinct().ToList();
            // Nur eine eindeutige DTE-Angabe wird übernommen.
            if (found.Count != 1 || found[0].Min > found[0].Max)
                return;
            var (min, max) = found[0];
            foreach (var g in Items(root, "leg_groups"))
            {
                var changed = false;
                // With a minimum, min_dte_days is set when it differs; with "max N" only, an
                // existing minimum above N is removed rather than lowered. "30-45 DTE" sets 30 and
                // 45 on every leg group.
                if (min is not null && D(g, "min_dte_days") != min)
                    changed |= Set(g, "min_dte_days", min.Value);
                if (min is null && D(g, "min_dte_days") > max)
                    changed |= g.Remove("min_dte_days");
                if (D(g, "max_dte_days") != max)
                    changed |= Set(g, "max_dte_days", max);
                if (changed)
                    w.Add($"LegGroup '{Key(g)}': DTE aus User-Message (min={min?.ToString(CultureInfo.InvariantCulture) ?? "-"}, max={max})");
            }
        });

    public static bool TryCanonicalizeStopLossTakeProfitFromUserMessage(string specJson, string? userMessage, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // Keys starting with "s" (SL, Stop Loss) map to stop_loss_pct, and all others to
            // take_profit_pct.
            foreach (var byField in SlTpRx.Matches(userMessage ?? "").GroupBy(m => char.ToLowerInvariant(m.Groups["k"].Value[0]) == 's' ? "stop_loss_pct" : "take_profit_pct"))
            {
                var values = byField.Select(m => decimal.Parse(m.Groups["v"].Value.Replace(',', '.'), CultureInfo.InvariantCulture)).Distinct().ToList();
                // Conflicting values for one field leave that field untouched.
                if (values.Count != 1)
                    continue;
                var points = values[0];
                var factor = points / 100m;
                // Repariert Prozentpunkte (150) zum Faktor (1.5), wenn die User-Message "150%" sagt.
                foreach (var (arr, label) in new[] { ("leg_groups", "LegGroup"), ("legs", "Leg") })
                    foreach (var x in Items(root, arr).Where(x => D(x, byField.Key) == points && points != factor))
                    {
                        // Only values equal to the stated percentage change, so stop_loss_pct 150
                        // with "SL 150%" becomes 1.5; 0 never changes because 0 equals its own
                        // factor.
                        x[byField.Key] = factor;
                        w.Add($"{label} '{Key(x)}': {byField.Key} {points.ToString(CultureInfo.InvariantCulture)} → {factor.ToString(CultureInfo.InvariantCulture)} (User-Message {points.ToString(CultureInfo.InvariantCulture)}%)");
                    }
            }
        });

    public static bool TryCanonicalizeScheduleOnlyPulse01_RemoveRedundantCondition(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // Pro pulse_01 mit Zeitplan bleibt je dependent_indicator_key genau eine Equals-1-Condition.
            foreach (var p in Items(root, "indicators").Where(IsPulse).Select(Key).Where(k => HasSchedule(root, k)))
                foreach (var dupes in Items(root, "triggers").Where(t => IsPulseCondition(t, p)).GroupBy(t => (S(t, "dependent_indicator_key") ?? "").Trim().ToLowerInvariant()))
                    foreach (var t in dupes.Skip(1))
                    {
                        // The first condition per dependent key, in array order, is kept; the
                        // grouping trims and lowercases the key.
                        Drop(root, "triggers", x => x == t);
                        w.Add($"Redundanter Condition-Trigger '{Key(t)}' entfernt (pulse_01 '{p}' hat bereits '{Key(dupes.First())}')");
                    }
        });

    public static bool TryCanonicalizeConditionTriggers_DefaultFireTypeMust(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // A fire_type of JSON null reads as missing through P and is filled as well.
            foreach (var t in Items(root, "triggers").Where(t => IsCondition(t) && P(t, "fire_type") is null))
            {
                t["fire_type"] = 1;
                w.Add($"Trigger '{Key(t)}': fire_type=1 (MUST) für condition gesetzt");
            }
        });

    public static bool TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // Schedules with a positive min_gap_minutes or max_hits_per_day are left alone.
            foreach (var t in Items(root, "triggers").Where(t => IsEveryMinute(t) && !(D(t, "min_gap_minutes") > 0) && !(D(t, "max_hits_per_day") > 0)))
            {
                // The name is searched before the key, and the first valid time wins, so the name
                // "Entry 9:45" gives "09:45".
                var hhmm = FindTime(S(t, "name")) ?? FindTime(S(t, "key"));
                if (hhmm is null)
                    continue;
                // Read before ToWeekday removes the schedule fields, so the message can show the
                // old schedule.
                var schedule = Schedule(t);
                ToWeekday(root, t, hhmm);
                w.Add($"Trigger '{Key(t)}': schedule='{schedule}' mit Uhrzeit im Namen → type='weekday', times_of_day=['{hhmm}'], weekday_bitmask={D(t, "weekday_bitmask")}");
            }
        });

    public static bool TryCanonicalizeIndicators_DefaultNameFromKey(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            foreach (var ind in Items(root, "indicators").Where(i => string.IsNullOrWhiteSpace(S(i, "name")) && Key(i).Length > 0))
            {
                // Splits on _, -, . and space and capitalises each part, so "iron_condor-entry"
                // becomes "Iron Condor Entry".
                var name = string.Join(" ", Key(ind).Split(new[] { '_', '-', '.', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
                ind["name"] = name;
                w.Add($"Indicator '{Key(ind)}': name fehlte → '{name}'");
            }
        });

    public static bool TryCanonicalizeRemoveUntriggeredDataIndicators(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // A data indicator stays while any trigger names it as indicator or dependent, or any
            // DSL reads it as a source.
            foreach (var ind in Drop(root, "indicators", i => IsKind(i, "data") && Key(i).Length > 0 && !Referenced(root, Key(i))))
                w.Add($"Data-Indikator '{Key(ind)}' ohne Trigger entfernt");
        });

    public static bool TryCanonicalizeIntradayBucketStat_RemoveRedundantTimeHost(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) => RemoveIntradayHosts(root, w, "Time-Host", h =>
            (IsKind(h, "data") && DataSource(h) is "SPX_MINUTE" or "SPX_SECOND" && P(h, "ema_field") is null && P(h, "sma_field") is null)
            || (IsKind(h, "dsl") && Kind(Expr(h)) == "const")));

    public static bool TryCanonicalizeIntradayBucketStat_ConsolidateWeekdayIndicatorsToDebugOutputs(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // Weekday-filtered bucket statistics are grouped by their JSON text once the filter is
            // removed; only groups of two or more are merged.
            var groups = Items(root, "indicators")
                .Where(i => IsKind(i, "dsl") && Kind(Expr(i)) == "intraday_bucket_stat" && HasWeekdayFilter(Expr(i)))
                .GroupBy(i => WithoutWeekday(Expr(i)!).ToJsonString())
                .Where(g => g.Count() >= 2);
            foreach (var group in groups)
            {
                var keep = group.First();
                // forEdit stores a parsed string dsl_json back as an object, so the edits to spec
                // land in the document.
                var spec = Dsl(keep, forEdit: true)!;
                if (spec["debugOutputs"] is not JsonArray debug)
                    spec["debugOutputs"] = debug = new JsonArray();
                foreach (var member in group)
                {
                    // A single-bit mask names the day through DayNames (mask 4 → bit 2 →
                    // "dbg_di"); other masks fall back to the sanitized key.
                    var mask = (int?)D(Expr(member), "weekday_bitmask");
                    var day = mask is int m && m > 0 && (m & (m - 1)) == 0 ? DayNames[BitIndex(m)][0] : Sanitize(Key(member));
                    debug.Add(new JsonObject { ["name"] = $"dbg_{day}", ["outputType"] = "Decimal", ["expression"] = Expr(member)!.DeepClone() });
                }
                // The first indicator keeps an unfiltered main expression; every member, the kept
                // one included, has already been added as a debug output.
                spec["expression"] = WithoutWeekday(Expr(keep)!);
                // The other members are removed, and their triggers move to the kept indicator.
                foreach (var member in group.Skip(1))
                    ReplaceHost(root, Key(member), Key(keep));
                w.Add($"{group.Count()} Wochentags-Indikatoren ({string.Join(", ", group.Select(Key))}) → 1 Indikator '{Key(keep)}' mit debugOutputs");
            }
        });

    public static bool TryCanonicalizeIntradayBucketStat_RemoveRedundantClockHostDsl(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) => RemoveIntradayHosts(root, w, "Clock-Host-DSL", h =>
            IsKind(h, "dsl")
            && Nodes(Expr(h)).Any(n => Kind(n) is "ms_of_day" or "session_ms")
            && !Nodes(Expr(h)).Any(n => Kind(n) is "source" or "intraday_bucket_stat")));

    public static bool TryCanonicalizeIntradayBucketStat_DebugOutputs_MainShouldNotBeSingleWeekday(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            foreach (var ind in Items(root, "indicators").Where(i => IsKind(i, "dsl")))
            {
                var spec = Dsl(ind);
                var expr = Expr(ind);
                var mask = (int?)D(expr, "weekday_bitmask");
                // A mask has one bit when m & (m - 1) is zero, because that expression clears the
                // lowest set bit.
                var single = P(expr, "weekday") is not null || (mask is int m && m > 0 && (m & (m - 1)) == 0);
                // Acts only when a debug output already holds a weekday-filtered bucket statistic,
                // so the per-day views are kept.
                if (Kind(expr) != "intraday_bucket_stat" || !single
                    || !(P(spec, "debugOutputs") is JsonArray dbg && dbg.Any(d => Nodes(P(d, "expression")).Any(n => Kind(n) == "intraday_bucket_stat" && HasWeekdayFilter(n)))))
                    continue;
                Dsl(ind, forEdit: true)!["expression"] = WithoutWeekday(expr!);
                w.Add($"Hauptserie '{Key(ind)}' war auf einen Wochentag gefiltert (debugOutputs vorhanden) → Wochentagsfilter entfernt");
            }
        });

    public static bool TryCanonicalizeRedundantScheduleHosts(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            var dsl = Items(root, "indicators").Where(i => IsKind(i, "dsl") && Key(i).Length > 0).ToList();
            if (dsl.Count == 0)
                return;
            // A Bool constant counts as true when its value is JSON true or the number 1.
            bool IsConstTrue(JsonObject i) => Eq(S(Dsl(i), "outputType"), "Bool") && Kind(Expr(i)) == "const" && P(Expr(i), "value") is JsonValue v && (v.GetValueKind() == JsonValueKind.True || v.ToJsonString() == "1");
            foreach (var h in Items(root, "indicators"))
            {
                var hk = Key(h);
                // A placeholder is a minute/second data indicator or a constant-true DSL; the next
                // line also requires a schedule and no value or DSL use.
                var placeholder = (IsKind(h, "data") && DataSource(h) is "SPX_MINUTE" or "SPX_SECOND") || (IsKind(h, "dsl") && IsConstTrue(h));
                if (hk.Length == 0 || !placeholder || !HasSchedule(root, hk) || UsedAsValue(root, hk) || UsedByDsl(root, hk))
                    continue;
                // Ziel: bevorzugt der Pulse-/Condition-Indikator, sonst der erste andere DSL-Indikator.
                var target = dsl.Where(i => i != h && !IsConstTrue(i))
                    .OrderByDescending(i => IsPulse(i) || Items(root, "triggers").Any(t => IsCondition(t) && Eq(S(t, "indicator_key"), Key(i))))
                    .FirstOrDefault();
                // Without another usable DSL indicator, the host stays.
                if (target is null)
                    continue;
                ReplaceHost(root, hk, Key(target));
                w.Add($"Redundanter Schedule-Host '{hk}' entfernt; Zeitplan auf '{Key(target)}'");
            }
        });

    public static bool TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            var groups = Items(root, "leg_groups");
            // Requires exactly one leg group that has neither an early_exit_time nor a positive
            // early_exit_ms.
            if (groups.Count != 1 || !string.IsNullOrWhiteSpace(S(groups[0], "early_exit_time")) || D(groups[0], "early_exit_ms") > 0)
                return;
            foreach (var t in Items(root, "triggers").Where(t => Lc(t, "type") is "weekday" or "date_range"
                         && ((S(t, "key") ?? "").Contains("exit", StringComparison.OrdinalIgnoreCase) || (S(t, "name") ?? "").Contains("exit", StringComparison.OrdinalIgnoreCase))))
            {
                // Serialized to a JsonElement so the shared spec reader can read times_of_day.
                var times = SYSAFEN_StrategySpecJsonReader.ReadStringArray(JsonSerializer.SerializeToElement(t), "times_of_day");
                // Requires a single time, not a range: "15:45" passes, and "09:30-16:00" is
                // skipped.
                if (times is not { Length: 1 } || times[0].Contains('-') || !TimeOnly.TryParse(times[0].Trim(), CultureInfo.InvariantCulture, out var time))
                    continue;
                var hhmm = time.ToString("HH:mm", CultureInfo.InvariantCulture);
                groups[0]["early_exit_time"] = hhmm;
                Drop(root, "triggers", x => x == t);
                w.Add($"Exit-Trigger '{Key(t)}' → leg_groups[0].early_exit_time='{hhmm}'");
                var ik = S(t, "indicator_key")?.Trim();
                // The trigger's indicator is removed only if nothing else still references it.
                if (!string.IsNullOrEmpty(ik) && !Referenced(root, ik) && Drop(root, "indicators", i => Eq(Key(i), ik)).Count > 0)
                    w.Add($"Indikator '{ik}' des Exit-Triggers hat keinen Trigger mehr und wurde entfernt");
                // Only the first matching trigger is converted, since the group has one
                // early_exit_time.
                return;
            }
        });

    public static bool TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // "every_minute_when_true" ohne Throttling und ohne Policy-Freigabe → Minuten-Raster als weekday-Zeitfenster
            // (DateTimeRangeTrigger mit 60000 ms), das der Preflight zulässt.
            if (B(P(root, "enterprise_policy"), "allow_every_minute_schedule") == true)
                return;
            foreach (var t in Items(root, "triggers").Where(t => IsEveryMinute(t) && Schedule(t) == "every_minute_when_true"
                         && !(D(t, "min_gap_minutes") > 0) && !(D(t, "max_hits_per_day") > 0)))
            {
                // Missing session bounds default to 09:30 and 16:00, giving the window
                // "09:30-16:00".
                var window = $"{S(t, "session_start")?.Trim() ?? "09:30"}-{S(t, "session_end")?.Trim() ?? "16:00"}";
                // Read before ToWeekday removes grid_interval_minutes; only a grid above one
                // minute becomes interval_minutes.
                var grid = (int?)D(t, "grid_interval_minutes");
                ToWeekday(root, t, window);
                if (grid > 1)
                    t["interval_minutes"] = grid;
                w.Add($"Trigger '{Key(t)}': schedule='every_minute_when_true' → type='weekday', times_of_day=['{window}'] (Minuten-Raster)");
            }
        });

    public static bool TryCanonicalizeDefaultStopLossUseHigh(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            foreach (var (arr, label) in new[] { ("leg_groups", "LegGroup"), ("legs", "Leg") })
                foreach (var x in Items(root, arr).Where(x => D(x, "stop_loss_pct") is not null && P(x, "stop_loss_use_high") is null))
                {
                    // Only where a stop loss is set and the flag is absent.
                    x["stop_loss_use_high"] = false;
                    w.Add($"{label} '{Key(x)}': stop_loss_use_high=false (Default) gesetzt");
                }
        });

    public static bool TryCanonicalizeSingleEntryIndicator_RemoveRedundantMinuteHost(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // Runs only when the spec's enterprise_policy sets single_entry_indicator to true.
            if (B(P(root, "enterprise_policy"), "single_entry_indicator") != true)
                return;
            var pulses = Items(root, "indicators").Where(IsPulse).ToList();
            // Requires exactly one pulse_01 indicator with a non-empty key.
            if (pulses.Count != 1 || Key(pulses[0]).Length == 0)
                return;
            var p = Key(pulses[0]);
            foreach (var h in Items(root, "indicators").Where(i => IsKind(i, "data") && DataSource(i) == "SPX_MINUTE" && Key(i).Length > 0))
            {
                var hk = Key(h);
                // The minute host either carries a schedule or is the dependent of a condition on
                // the pulse.
                var hostsPulse = HasSchedule(root, hk) || Items(root, "triggers").Any(t => IsCondition(t) && Eq(S(t, "indicator_key"), p) && Eq(S(t, "dependent_indicator_key"), hk));
                if (!hostsPulse || UsedAsValue(root, hk) || UsedByDsl(root, hk))
                    continue;
                ReplaceHost(root, hk, p);
                w.Add($"single_entry_indicator: Minute-Host '{hk}' entfernt; Zeitplan und dependent_indicator_key auf Pulse '{p}'");
            }
        });

    public static bool TryCanonicalizeFixExitCrossDown(string specJson, out string canonicalJson, out List<string> warnings)
        => Run(specJson, out canonicalJson, out warnings, (root, w) =>
        {
            // Exit "kreuzt nach unten" als DSL-Indikator+Trigger → Bool-DSL in leg_groups[].dsl_exit_json.
            static bool HasExit(JsonObject x) => P(x, "dsl_exit_json") is not null;
            var groups = Items(root, "leg_groups");
            // Skipped when there are no groups or any exit DSL already exists, so an existing exit
            // is never replaced.
            if (groups.Count == 0 || groups.Any(HasExit) || Items(root, "legs").Any(HasExit))
                return;
            static bool MentionsExit(string? s) => (s ?? "").Contains("exit", StringComparison.OrdinalIgnoreCase);
            foreach (var ind in Items(root, "indicators").Where(i => IsKind(i, "dsl") && Key(i).Length > 0))
            {
                var k = Key(ind);
                var expr = Expr(ind);
                // The expression is either cross_down itself or a Bool DSL that contains one
                // anywhere.
                var crossDown = Kind(expr) == "cross_down" || (Eq(S(Dsl(ind), "outputType"), "Bool") && Nodes(expr).Any(n => Kind(n) == "cross_down"));
                var isExit = MentionsExit(k) || MentionsExit(S(ind, "name"))
                             || Items(root, "triggers").Any(t => Eq(S(t, "indicator_key"), k) && (Key(t).StartsWith("exit", StringComparison.OrdinalIgnoreCase) || Key(t).Contains("_exit", StringComparison.OrdinalIgnoreCase) || MentionsExit(S(t, "name"))));
                // Left alone if another DSL reads it, or if a trigger on another indicator depends
                // on it.
                if (!crossDown || !isExit || UsedByDsl(root, k) || Items(root, "triggers").Any(t => Eq(S(t, "dependent_indicator_key"), k) && !Eq(S(t, "indicator_key"), k)))
                    continue;
                // engineVersion defaults to "1"; each group gets its own clone because a node can
                // have only one parent.
                var exitSpec = new JsonObject { ["engineVersion"] = S(Dsl(ind), "engineVersion") ?? "1", ["outputType"] = "Bool", ["expression"] = expr!.DeepClone() };
                if (P(Dsl(ind), "session") is JsonObject session)
                    exitSpec["session"] = session.DeepClone();
                foreach (var g in groups)
                    g["dsl_exit_json"] = new JsonObject { ["dslSpec"] = exitSpec.DeepClone() };
                var removedTriggers = Drop(root, "triggers", t => Eq(S(t, "indicator_key"), k));
                Drop(root, "indicators", i => i == ind);
                w.Add($"Exit-Indikator '{k}' (cross_down) → leg_groups[].dsl_exit_json; Indikator und {removedTriggers.Count} Trigger entfernt");
                // Only the first matching indicator is moved.
                return;
            }
        });

    // ---------------------------------------------------------------- shared helpers

    private static bool Run(string specJson, out string canonicalJson, out List<string> warnings, Action<JsonObject, List<string>> rewrite, [CallerMemberName] string method = "")
    {
        // canonicalJson starts as the input, so every false return hands back the unchanged text.
        canonicalJson = specJson;
        warnings = new List<string>();
        try
        {
            // A null input parses as empty text, which throws and ends in the catch; JSON that is
            // not an object returns false.
            if (JsonNode.Parse(specJson ?? "") is not JsonObject root)
                return false;
            var w = new List<string>();
            rewrite(root, w);
            // Messages alone decide the result, so edits made without a message are discarded.
            if (w.Count == 0)
                return false;
            canonicalJson = root.ToJsonString(Output);
            // Each message is prefixed with the calling method's name without "TryCanonicalize",
            // for example "DefaultStopLossUseHigh: ...".
            warnings = w.Select(x => $"{method.Replace("TryCanonicalize", "")}: {x}").ToList();
            return true;
        }
        catch
        {
            // Any exception from parsing or from a rewrite is reported as no change.
            return false;
        }
    }

    private static void StrategyDateAliases(JsonObject root, List<string> w, string startAlias, string endAlias)
    {
        if (P(root, "strategy") is not JsonObject s)
            return;
        foreach (var (alias, target) in new[] { (startAlias, "backtest_start_date"), (endAlias, "backtest_end_date") })
        {
            if (!s.ContainsKey(alias))
                continue;
            var value = S(s, alias)?.Trim();
            var existing = S(s, target);
            // The alias is always removed and copied only into a blank target, so an existing
            // target wins; a message is still written for each alias present.
            s.Remove(alias);
            if (string.IsNullOrWhiteSpace(existing) && !string.IsNullOrEmpty(value))
                s[target] = value;
            w.Add(string.IsNullOrWhiteSpace(existing) || existing.Trim() == value
                ? $"strategy.{alias} → {target}='{S(s, target)}'"
                : $"strategy.{alias}='{value}' verworfen, {target}='{existing}' hat Vorrang");
        }
    }

    /// <summary>
    /// Copies a backtest date only into a blank trigger date; w is null when called from ToWeekday,
    /// which fills silently.
    /// </summary>
    private static void FillDatesFromStrategy(JsonObject root, JsonObject t, List<string>? w)
    {
        foreach (var (field, source) in new[] { ("from_date", "backtest_start_date"), ("to_date", "backtest_end_date") })
            if (string.IsNullOrWhiteSpace(S(t, field)) && S(P(root, "strategy"), source) is { Length: > 0 } v)
            {
                t[field] = v;
                w?.Add($"Trigger '{Key(t)}': {field}='{v}' aus strategy.{source} übernommen");
            }
    }

    // Macht aus einem schedule-Trigger einen weekday-Trigger mit genau einem times_of_day-Eintrag.
    private static void ToWeekday(JsonObject root, JsonObject t, string timeOfDay)
    {
        // Keeps an existing mask in either spelling; otherwise 0b111110 = 62, Monday to Friday in
        // the DayNames bit layout.
        var mask = (int?)(D(t, "weekday_bitmask") ?? D(t, "weekDayBitmask")) ?? 0b111110;
        // Leftover schedule fields are removed so the result is a plain weekday trigger.
        foreach (var f in new[] { "schedule", "schedule_type", "session_start", "session_end", "grid_interval_minutes", "min_gap_minutes", "max_hits_per_day", "interval_minutes", "weekDayBitmask" })
            t.Remove(f);
        t["type"] = "weekday";
        t["weekday_bitmask"] = mask;
        t["times_of_day"] = new JsonArray(timeOfDay);
        FillDatesFromStrategy(root, t, null);
    }

    // Entfernt einen Host-Indikator: ein Zeitplan-Trigger wandert auf target (wenn dort noch keiner ist),
    // übrige Trigger des Hosts entfallen, dependent_indicator_key zeigt danach auf target.
    private static void ReplaceHost(JsonObject root, string host, string target)
    {
        foreach (var t in Items(root, "triggers"))
        {
            if (Eq(S(t, "dependent_indicator_key"), host))
                t["dependent_indicator_key"] = target;
            if (!Eq(S(t, "indicator_key"), host))
                continue;
            // Only the first schedule trigger moves: after it moves, HasSchedule(target) is true,
            // and the host's later schedule triggers are dropped.
            if (IsScheduleLike(t) && !HasSchedule(root, target))
                t["indicator_key"] = target;
            else
                Drop(root, "triggers", x => x == t);
        }
        // Removed by key, so every indicator that shares the host's key is removed.
        Drop(root, "indicators", i => Eq(Key(i), host));
    }

    private static void RemoveIntradayHosts(JsonObject root, List<string> w, string label, Func<JsonObject, bool> isHost)
    {
        // The target is the first DSL indicator that contains an intraday_bucket_stat anywhere in
        // its expression.
        var ibs = Items(root, "indicators").FirstOrDefault(i => IsKind(i, "dsl") && Key(i).Length > 0 && Nodes(Expr(i)).Any(n => Kind(n) == "intraday_bucket_stat"));
        if (ibs is null)
            return;
        foreach (var h in Items(root, "indicators"))
        {
            var hk = Key(h);
            // Hosts without a schedule, hosts compared as values and hosts read by a DSL are kept.
            if (h == ibs || hk.Length == 0 || !isHost(h) || !HasSchedule(root, hk) || UsedAsValue(root, hk) || UsedByDsl(root, hk))
                continue;
            ReplaceHost(root, hk, Key(ibs));
            w.Add($"IntradayBucketStat: redundanter {label} '{hk}' entfernt; Zeitplan auf '{Key(ibs)}'");
        }
    }

    /// <summary>
    /// Each item is a day or a "From-To" range, and ranges wrap past Saturday, so "Fr-Mo" sets
    /// 32+64+1+2 = 99.
    /// </summary>
    private static int? WeekdayMask(IEnumerable<string> items)
    {
        var mask = 0;
        foreach (var item in items)
        {
            var parts = item.Split(new[] { '-', '–' }, StringSplitOptions.TrimEntries);
            // More than one dash makes the item unparsable, and the whole list fails.
            if (parts.Length > 2)
                return null;
            int from = Day(parts[0]), to = Day(parts[^1]);
            if (from < 0 || to < 0)
                return null;
            for (var d = from; ; d = (d + 1) % 7)
            {
                mask |= 1 << d;
                if (d == to)
                    break;
            }
        }
        // The mask is zero only when there were no items, and that case also gives null.
        return mask == 0 ? null : mask;
    }

    /// <summary>
    /// Case-insensitive and ignores a trailing dot, so "Tue." gives 2; an unknown name gives -1.
    /// </summary>
    private static int Day(string s) => Array.FindIndex(DayNames, n => n.Contains(s.Trim().TrimEnd('.').ToLowerInvariant()));

    /// <summary>
    /// Index of the single set bit, so 16 gives 4.
    /// </summary>
    private static int BitIndex(int singleBit) => System.Numerics.BitOperations.Log2((uint)singleBit);

    /// <summary>
    /// Returns the first match that parses as a time, as HH:mm; "25:00" matches the pattern but
    /// fails to parse and is skipped.
    /// </summary>
    private static string? FindTime(string? text)
    {
        foreach (Match m in TimeRx.Matches(text ?? ""))
            if (TimeOnly.TryParseExact(m.Value, "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                return t.ToString("HH:mm", CultureInfo.InvariantCulture);
        return null;
    }

    /// <summary>
    /// Keeps letters and digits in lowercase, turns everything else into "_", collapses runs and
    /// trims the ends; input with no letters or digits gives "x".
    /// </summary>
    private static string Sanitize(string value)
    {
        var s = new string(value.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '_').ToArray());
        while (s.Contains("__", StringComparison.Ordinal))
            s = s.Replace("__", "_", StringComparison.Ordinal);
        return s.Trim('_') is { Length: > 0 } r ? r : "x";
    }

    // --- spec structure

    private static List<JsonObject> Items(JsonNode? root, string array)
        => (P(root, array) as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();

    /// <summary>
    /// Matches are collected from a snapshot and removed by reference from the live array, so
    /// callers can drop items inside their own loops.
    /// </summary>
    private static List<JsonObject> Drop(JsonObject root, string array, Func<JsonObject, bool> predicate)
    {
        var hit = Items(root, array).Where(predicate).ToList();
        foreach (var x in hit)
            ((JsonArray)root[array]!).Remove(x);
        return hit;
    }

    /// <summary>
    /// The trimmed key, or "" when it is missing or not a string.
    /// </summary>
    private static string Key(JsonObject o) => S(o, "key")?.Trim() ?? "";
    private static bool IsKind(JsonObject ind, string kind) => Lc(ind, "kind") == kind;
    private static string? DataSource(JsonObject ind) => S(ind, "data_source")?.Trim().ToUpperInvariant();
    /// <summary>
    /// pulse_01 is recognised only through expect.series.
    /// </summary>
    private static bool IsPulse(JsonObject ind) => Eq(S(P(ind, "expect"), "series"), "pulse_01");
    private static bool IsCondition(JsonObject t) => Lc(t, "type") == "condition";
    private static bool IsScheduleLike(JsonObject t) => Lc(t, "type") is "schedule" or "weekday" or "date_range" or "simple";
    private static string Schedule(JsonObject t) => (S(t, "schedule") ?? S(t, "schedule_type") ?? "").Trim().ToLowerInvariant();
    /// <summary>
    /// The type must be "schedule" or "universal_schedule" and the schedule one of
    /// EveryMinuteSchedules.
    /// </summary>
    private static bool IsEveryMinute(JsonObject t) => Lc(t, "type") is "schedule" or "universal_schedule" && EveryMinuteSchedules.Contains(Schedule(t));

    /// <summary>
    /// True when any schedule-like trigger is hosted on the indicator.
    /// </summary>
    private static bool HasSchedule(JsonObject root, string indicatorKey)
        => Items(root, "triggers").Any(t => IsScheduleLike(t) && Eq(S(t, "indicator_key"), indicatorKey));

    /// <summary>
    /// target_value, or else value, must equal 1 as a number or a numeric string.
    /// </summary>
    private static bool IsPulseCondition(JsonObject t, string pulseKey)
        => IsCondition(t) && Eq(S(t, "indicator_key"), pulseKey) && Eq(S(t, "condition"), "Equals")
           && B(t, "compare_to_value") == true && (D(t, "target_value") ?? D(t, "value")) == 1m;

    // Wert des Indikators wird verglichen: condition auf ihm, oder dependent mit compare_to_value != true.
    private static bool UsedAsValue(JsonObject root, string key)
        => Items(root, "triggers").Any(t => IsCondition(t)
            && (Eq(S(t, "indicator_key"), key) || (Eq(S(t, "dependent_indicator_key"), key) && B(t, "compare_to_value") != true)));

    /// <summary>
    /// Covers both trigger roles and every DSL source reference.
    /// </summary>
    private static bool Referenced(JsonObject root, string key)
        => Items(root, "triggers").Any(t => Eq(S(t, "indicator_key"), key) || Eq(S(t, "dependent_indicator_key"), key)) || UsedByDsl(root, key);

    // source(INDICATOR, field=key) in irgendeinem DSL der Spec (Indikatoren, dsl_exit_json).
    private static bool UsedByDsl(JsonObject root, string key)
        => Items(root, "indicators").Select(i => DslNode(P(i, "dsl_json")))
            .Concat(Items(root, "leg_groups").Concat(Items(root, "legs")).Select(x => DslNode(P(x, "dsl_exit_json"))))
            .SelectMany(Nodes)
            .Any(n => Kind(n) == "source" && Eq(S(n, "data_source"), "INDICATOR") && Eq(S(n, "field"), key));

    // --- DSL

    private static JsonNode? DslNode(JsonNode? dsl)
        => dsl is JsonValue v && v.GetValueKind() == JsonValueKind.String ? JsonNode.Parse(v.GetValue<string>()) : dsl;

    /// <summary>
    /// dsl_json may be an object or JSON text; text is parsed again on each call into a detached
    /// copy unless forEdit stores it back, and a dslSpec wrapper is unwrapped.
    /// </summary>
    private static JsonObject? Dsl(JsonObject ind, bool forEdit = false)
    {
        var d = DslNode(P(ind, "dsl_json"));
        if (forEdit && d is JsonObject && d != P(ind, "dsl_json"))
            ind["dsl_json"] = d;
        return P(d, "dslSpec") as JsonObject ?? d as JsonObject;
    }

    /// <summary>
    /// Null when there is no DSL or the expression is not an object.
    /// </summary>
    private static JsonObject? Expr(JsonObject ind) => P(Dsl(ind), "expression") as JsonObject;
    private static string Kind(JsonNode? node) => Lc(node, "kind");

    /// <summary>
    /// Returns the trimmed field when source reads an INDICATOR field and constant is 1; called
    /// with both operand orders.
    /// </summary>
    private static string? GateTarget(JsonNode? source, JsonNode? constant)
        => Kind(source) == "source" && Eq(S(source, "data_source"), "INDICATOR") && !string.IsNullOrWhiteSpace(S(source, "field"))
           && Kind(constant) == "const" && D(constant, "value") == 1m
            ? S(source, "field")!.Trim()
            : null;

    /// <summary>
    /// Either a weekday field or a weekday_bitmask counts as a filter.
    /// </summary>
    private static bool HasWeekdayFilter(JsonNode? ibs) => P(ibs, "weekday") is not null || P(ibs, "weekday_bitmask") is not null;

    /// <summary>
    /// Works on a clone, so the source expression stays attached where it is.
    /// </summary>
    private static JsonObject WithoutWeekday(JsonObject ibs)
    {
        var copy = (JsonObject)ibs.DeepClone();
        copy.Remove("weekday");
        copy.Remove("weekday_bitmask");
        return copy;
    }

    /// <summary>
    /// Depth-first: yields each object, the root one included and objects inside arrays; scalar
    /// values are never yielded.
    /// </summary>
    private static IEnumerable<JsonObject> Nodes(JsonNode? node)
    {
        if (node is JsonObject o)
        {
            yield return o;
            foreach (var child in o.Select(p => p.Value).SelectMany(Nodes))
                yield return child;
        }
        else if (node is JsonArray a)
            foreach (var child in a.SelectMany(Nodes))
                yield return child;
    }

    // --- node readers

    private static JsonNode? P(JsonNode? o, string name) => o is JsonObject x && x.TryGetPropertyValue(name, out var v) ? v : null;

    /// <summary>
    /// Only JSON strings count; a number gives null.
    /// </summary>
    private static string? S(JsonNode? o, string name)
        => P(o, name) is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;

    /// <summary>
    /// Missing or non-string values give "".
    /// </summary>
    private static string Lc(JsonNode? o, string name) => S(o, name)?.Trim().ToLowerInvariant() ?? "";

    /// <summary>
    /// Only JSON booleans count; the string "true" gives null.
    /// </summary>
    private static bool? B(JsonNode? o, string name)
        => P(o, name) is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? v.GetValue<bool>() : null;

    /// <summary>
    /// Numbers and numeric strings are parsed invariantly, so 1.5 and "1.5" both give 1.5m;
    /// booleans, objects and unparsable text give null.
    /// </summary>
    private static decimal? D(JsonNode? o, string name)
    {
        if (P(o, name) is not JsonValue v)
            return null;
        var text = v.GetValueKind() switch
        {
            JsonValueKind.Number => v.ToJsonString(),
            JsonValueKind.String => v.GetValue<string>().Trim(),
            _ => null
        };
        return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// Always returns true so callers can OR it into a changed flag.
    /// </summary>
    private static bool Set(JsonObject o, string name, int value)
    {
        o[name] = value;
        return true;
    }

    /// <summary>
    /// Trims both sides and ignores case; two nulls compare equal.
    /// </summary>
    private static bool Eq(string? a, string? b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
}
