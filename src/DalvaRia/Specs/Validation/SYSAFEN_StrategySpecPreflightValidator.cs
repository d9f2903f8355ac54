/*
 * Checks a strategy spec's raw JSON as a preflight and returns a result holding accumulated
 * per-field validation errors, a single hard error code with details, or both, plus advisory
 * warnings. Validate walks the indicators, leg_groups, legs and triggers arrays in several passes.
 * Early passes fill case-insensitive key sets and per-indicator maps that later passes read, so
 * the order of the passes matters. Some checks stop at once with a specific ErrorCode, while
 * others only append to ValidationErrors, which are wrapped into a VALIDATION_ERROR code at the
 * end. The private static helpers inspect parsed DSL expression trees and build JSON-shaped fix
 * suggestions as anonymous objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using PelviTec;
using Microsoft.Extensions.Options;
using DalvaRia.Mcp.Contracts;

namespace DalvaRia.Specs.Validation
{
    /// <summary>
    /// Holds no state apart from one readonly configuration flag, so one instance can validate any
    /// number of specs; each call to Validate builds its own result and working collections.
    /// </summary>
    public sealed class SYSAFEN_StrategySpecPreflightValidator
    {
        /// <summary>
        /// Fallback that lets unthrottled every_minute schedules pass when the spec's
        /// enterprise_policy does not set allow_every_minute_schedule. Validate ORs it with that
        /// policy flag, so either one enabling it is enough.
        /// </summary>
        private readonly bool _allowEveryMinuteScheduleWithoutThrottlingDefault;
        /// <summary>
        /// Parameterless construction keeps the strict default: unthrottled every_minute schedules
        /// are rejected unless the spec's own policy allows them.
        /// </summary>
        public SYSAFEN_StrategySpecPreflightValidator()
        {
            _allowEveryMinuteScheduleWithoutThrottlingDefault = false;
        }

        /// <summary>
        /// A null options wrapper or a null Value yields false through the null-conditional chain;
        /// only an explicit true enables the fallback.
        /// </summary>
        public SYSAFEN_StrategySpecPreflightValidator(IOptions<SYSAFEN_PreflightEnterpriseOptions>? options)
        {
            _allowEveryMinuteScheduleWithoutThrottlingDefault = options?.Value?.AllowEveryMinuteScheduleWithoutThrottling == true;
        }

        /// <summary>
        /// Counts reported by TryDetectCombinedGateDsl: AndCount is the number of 'and' nodes
        /// walked, AtomCount the leaves under them, and BaseGateCount the distinct conditions after
        /// a lower and an upper bound on the same left-hand signature are merged into one.
        /// </summary>
        private readonly record struct SYSAFEN_GateAnalysis(int AndCount, int AtomCount, int BaseGateCount);

        /// <summary>
        /// Outcome of one Validate call. Hard errors set ErrorCode, ErrorMessage and ErrorDetails
        /// and stop validation, while softer errors pile up in ValidationErrors. Both can be
        /// present at once when a hard error stops the run after some field errors were already
        /// recorded.
        /// </summary>
        public sealed class SYSAFEN_PreflightResult
        {
            /// <summary>
            /// Warnings and WarningObjects do not affect IsOk, so a result with only warnings is
            /// still OK. A whitespace-only ErrorCode counts as no error.
            /// </summary>
            public bool IsOk => string.IsNullOrWhiteSpace(ErrorCode) && ValidationErrors.Count == 0;
            public string? ErrorCode { get; set; }
            public string? ErrorMessage { get; set; }
            /// <summary>
            /// Anonymous object meant for JSON serialization; its shape differs for each ErrorCode
            /// that Validate sets.
            /// </summary>
            public object? ErrorDetails { get; set; }
            /// <summary>
            /// Entries are anonymous objects, usually with field, key and error, and some also
            /// carry details, fix or extra properties.
            /// </summary>
            public List<object> ValidationErrors { get; } = new List<object>();
            public List<string> Warnings { get; } = new List<string>();
            /// <summary>
            /// Structured twin of Warnings: each warning message Validate adds to Warnings is also
            /// added here together with a code, so the two lists stay in step.
            /// </summary>
            public List<object> WarningObjects { get; } = new List<object>();
        }

        /// <summary>
        /// Runs its passes in a fixed order: indicator, leg-group, leg and trigger structure;
        /// exit-time triggers; DSL parsing; policy checks; trigger semantics; pulse wiring; trigger
        /// coverage; schedule hosts; redundant gates; exit modelling. Each return with an ErrorCode
        /// skips all later passes, so a spec with several problems may reveal them one at a time
        /// across repeated runs.
        /// </summary>
        public SYSAFEN_PreflightResult Validate(SYSAFEN_StrategySpecV1 spec)
        {
            // Decides whether a trigger would turn into a universal trigger wrapping an interval
            // main trigger. Type 'interval' always qualifies. For 'schedule' or
            // 'universal_schedule' the schedule name replaces the type before comparing; any other
            // type is compared as it is. An every_minute variant qualifies only when throttled,
            // with interval_minutes accepted as an alias for min_gap_minutes:
            // schedule='every_minute' with min_gap_minutes=5 gives 5 > 0 and returns true, while
            // neither gap nor max_hits_per_day set gives 0 and 0 and returns false.
            static bool IsUniversalIntervalMainTriggerRequested(string? triggerType, JsonElement triggerSpecElement)
            {
                var kind = (triggerType ?? string.Empty).Trim().ToLowerInvariant();
                if (string.Equals(kind, "interval", StringComparison.OrdinalIgnoreCase))
                    return true;

                string? schedule = null;
                // Only schedule-like types read the schedule field, falling back to schedule_type;
                // if neither is present, kind becomes empty and the method ends up returning
                // false.
                if (kind == "schedule" || kind == "universal_schedule")
                {
                    schedule = SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "schedule") ?? SYSAFEN_StrategySpecJsonReader.ReadString(triggerSpecElement, "schedule_type");
                    kind = (schedule ?? string.Empty).Trim().ToLowerInvariant();
                }

                if (kind == "every_minute_in_backtest_range" || kind == "every_minute_when_true" || kind == "every_minute")
                {
                    // Throttled every-minute schedules end up as an interval main trigger
                    var minGap = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "min_gap_minutes") ?? SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "interval_minutes") ?? 0;
                    var maxHits = SYSAFEN_StrategySpecJsonReader.ReadInt(triggerSpecElement, "max_hits_per_day") ?? 0;
                    return minGap > 0 || maxHits > 0;
                }

                return false;
            }
            // The collections below are filled by the early passes and read by later ones. Each
            // key-based one compares case-insensitively, so 'Pulse' and 'pulse' are the same key
            // throughout this method.
            var result = new SYSAFEN_PreflightResult();
            var root = spec.RootRaw;

            // Kind and data_source per indicator key, used in the report on indicators without
            // triggers and in the schedule-host checks; a duplicate key overwrites the earlier
            // entry.
            var indicatorDataSource = new Dictionary<string, (string? Kind, string? DataSource)>(StringComparer.OrdinalIgnoreCase);
            // Filled only for DSL indicators whose dsl_json normalized and parsed. Data indicators
            // and failing DSL have no entry, which sends their condition triggers through the
            // non-Bool branch of the second trigger pass.
            var dslOutputTypeByIndicatorKey = new Dictionary<string, SYSAFEN_DslOutputType>(StringComparer.OrdinalIgnoreCase);
            // Indicators named by a trigger's indicator_key that exists in indicators[]; being
            // someone's dependent_indicator_key does not count.
            var indicatorsReferencedByTriggers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dslIndicatorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Keys whose expect.series is pulse_01. The first indicator pass fills it for every
            // DSL indicator, so the redundant-gate lookup in the DSL pass sees a pulse indicator
            // even when it is listed after the gate that wraps it.
            var pulse01IndicatorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // DSL indicators whose expression tree contains shift, rolling, pct_change, ema,
            // opening_range or session_value anywhere.
            var statefulDslIndicatorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // DSL indicators whose parsed expression is exactly the Bool constant true; used to
            // spot placeholder schedule hosts.
            var constTrueDslIndicators = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var triggerJsonByIndicatorKey = new Dictionary<string, List<JsonElement>>(StringComparer.OrdinalIgnoreCase);
            var emaHelperDslIndicatorKeys = new List<string>();
            // Maps a Bool gate key to the pulse_01 key it merely compares with 1.
            var redundantGateToPulseKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Fix suggestions gathered along the way; they are attached to the details of the
            // indicator-without-trigger error, the redundant-gate error and the final
            // VALIDATION_ERROR.
            var fixSuggestions = new List<object>();
            // Gate counts for DSL indicators flagged as combining several gates; they only turn
            // into a hard error when the policy sets require_split_gates.
            var combinedGateDslIndicators = new List<object>();

            var strategyRoot = SYSAFEN_StrategySpecJsonReader.ReadObject(root, "strategy");
            // require_exit takes precedence over require_dsl_exit; a missing strategy object, or
            // both flags absent, leaves it false.
            var requireDslExit =
                strategyRoot.HasValue
                && ((SYSAFEN_StrategySpecJsonReader.ReadBool(strategyRoot.Value, "require_exit") ?? SYSAFEN_StrategySpecJsonReader.ReadBool(strategyRoot.Value, "require_dsl_exit")) ?? false);

            // Delete lists are held as case-insensitive sets so that a key appearing both in an
            // array and in its matching delete list can be reported.
            var deleteIndicators = new HashSet<string>(spec.DeleteIndicators, StringComparer.OrdinalIgnoreCase);
            var deleteTriggers = new HashSet<string>(spec.DeleteTriggers, StringComparer.OrdinalIgnoreCase);
            var deleteLegGroups = new HashSet<string>(spec.DeleteLegGroups, StringComparer.OrdinalIgnoreCase);
            var deleteLegs = new HashSet<string>(spec.DeleteLegs, StringComparer.OrdinalIgnoreCase);

            var indicatorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // First pass over indicators[]: key presence and uniqueness, conflict with
            // delete_indicators, kind and data_source bookkeeping, and pulse_01 expectations. An
            // entry without a key is reported and skipped entirely, so it never enters the key
            // sets and any trigger pointing at it later counts as unknown.
            foreach (var ind in SYSAFEN_StrategySpecJsonReader.EnumerateArray(root, "indicators"))
            {
                var key = SYSAFEN_StrategySpecJsonReader.ReadString(ind, "key");
                if (string.IsNullOrWhiteSpace(key))
                {
                    result.ValidationErrors.Add(new { field = "indicator", key = null as string, error = "Missing indicators[].key." });
                    continue;
                }

                // A duplicate is reported but processing goes on, so the later entry's kind and
                // data_source replace the earlier one's.
                if (!indicatorKeys.Add(key))
                {
                    result.ValidationErrors.Add(new { field = "indicator", key, error = "Duplicate indicator key." });
                }

                if (deleteIndicators.Contains(key))
                {
                    result.ValidationErrors.Add(new { field = "indicator", key, error = "Indicator key ist gleichzeitig in indicators[] und delete_indicators[] enthalten. Entferne ihn aus indicators[] wenn du ihn löschen willst." });
                }

                var kind = SYSAFEN_StrategySpecJsonReader.ReadString(ind, "kind");
                var dataSource = SYSAFEN_StrategySpecJsonReader.ReadString(ind, "data_source");
                indicatorDataSource[key] = (kind, dataSource);

                // kind is compared case-insensitively but not trimmed, so ' dsl' with a leading
                // space is not treated as DSL.
                if (string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                {
                    dslIndicatorKeys.Add(key);

                    // Detect enterprise expectations
                    var expect = SYSAFEN_StrategySpecJsonReader.ReadObject(ind, "expect");
                    if (expect.HasValue)
                    {
                        var series = SYSAFEN_StrategySpecJsonReader.ReadString(expect.Value, "series");
                        // series is trimmed before the comparison, so ' pulse_01 ' also counts.
                        if (!string.IsNullOrWhiteSpace(series) && string.Equals(series.Trim(), "pulse_01", StringComparison.OrdinalIgnoreCase))
                        {
                            pulse01IndicatorKeys.Add(key);
                        }
                    }
                }
            }

            // Leg-group pass: the same key rules as for indicators, then range checks on DTE days,
            // the stop-loss and take-profit factors, the early exit time and the exit DSL.
            var legGroupKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var lg in SYSAFEN_StrategySpecJsonReader.EnumerateArray(root, "leg_groups"))
            {
                var key = SYSAFEN_StrategySpecJsonReader.ReadString(lg, "key");
                if (string.IsNullOrWhiteSpace(key))
                {
                    result.ValidationErrors.Add(new { field = "leg_group", key = null as string, error = "Missing leg_groups[].key." });
                    continue;
                }

                if (!legGroupKeys.Add(key))
                {
                    result.ValidationErrors.Add(new { field = "leg_group", key, error = "Duplicate leg_group key." });
                }

                if (deleteLegGroups.Contains(key))
                {
                    result.ValidationErrors.Add(new { field = "leg_group", key, error = "LegGroup key ist gleichzeitig in leg_groups[] und delete_leg_groups[] enthalten. Entferne ihn aus leg_groups[] wenn du ihn löschen willst." });
                }

                var minDte = SYSAFEN_StrategySpecJsonReader.ReadInt(lg, "min_dte_days");
                var maxDte = SYSAFEN_StrategySpecJsonReader.ReadInt(lg, "max_dte_days");
                // Negative bounds are reported one by one, and the min>max check below is
                // independent of them, so min_dte_days=-1 with max_dte_days=-3 yields three
                // errors.
                if (minDte.HasValue && minDte.Value < 0)
                {
                    result.ValidationErrors.Add(new { field = "leg_group", key, error = "min_dte_days muss >= 0 sein.", details = new { min_dte_days = minDte.Value } });
                }
                if (maxDte.HasValue && maxDte.Value < 0)
                {
                    result.ValidationErrors.Add(new { field = "leg_group", key, error = "max_dte_days muss >= 0 sein.", details = new { max_dte_days = maxDte.Value } });
                }
                // Einfacher DTE: wenn max_dte_days gesetzt wird, kann min leer sein.
                if (minDte.HasValue && maxDte.HasValue && minDte.Value > maxDte.Value)
                {
                    // Compared only when both bounds are present: min=5,max=8 passes, min=max=5
                    // passes, min=8,max=5 is rejected.
                    result.ValidationErrors.Add(new { field = "leg_group", key, error = "Ungültige DTE-Range: min_dte_days darf nicht größer als max_dte_days sein.", details = new { min_dte_days = minDte.Value, max_dte_days = maxDte.Value, hint = "Beispiel: '5-8DTE' => min_dte_days=5, max_dte_days=8. 'exakt 5 DTE' => min=max=5." } });
                }

                // Both values are factors with a valid range of 0 to 10 inclusive: 1.5 passes,
                // -0.1 fails the lower check, 150 fails the upper check. The two checks exclude
                // each other, so one value trips at most one of them.
                var stopLossPct = SYSAFEN_StrategySpecJsonReader.ReadDecimal(lg, "stop_loss_pct");
                var takeProfitPct = SYSAFEN_StrategySpecJsonReader.ReadDecimal(lg, "take_profit_pct");
                if (stopLossPct.HasValue && stopLossPct.Value < 0m)
                {
                    result.ValidationErrors.Add(new { field = "leg_group", key, error = "stop_loss_pct muss >= 0 sein (Faktor, z.B. 1.5=150%).", details = new { stop_loss_pct = stopLossPct.Value } });
                }
                if (takeProfitPct.HasValue && takeProfitPct.Value < 0m)
                {
                    result.ValidationErrors.Add(new { field = "leg_group", key, error = "take_profit_pct muss >= 0 sein (Faktor, z.B. 0.5=50%).", details = new { take_profit_pct = takeProfitPct.Value } });
                }
                if (stopLossPct.HasValue && stopLossPct.Value > 10m)
                {
                    result.ValidationErrors.Add(new { field = "leg_group", key, error = "stop_loss_pct ist unplausibel groß. Erwartet ist ein Faktor (z.B. 1.5=150%), nicht Prozentpunkte (150).", details = new { stop_loss_pct = stopLossPct.Value, hint = "Wenn du 150% meinst: setze stop_loss_pct=1.5. Wenn du 100% meinst: stop_loss_pct=1.0." } });
                }
                if (takeProfitPct.HasValue && takeProfitPct.Value > 10m)
                {
                    result.ValidationErrors.Add(new { field = "leg_group", key, error = "take_profit_pct ist unplausibel groß. Erwartet ist ein Faktor (z.B. 0.5=50%), nicht Prozentpunkte (50).", details = new { take_profit_pct = takeProfitPct.Value, hint = "Wenn du 50% meinst: setze take_profit_pct=0.5." } });
                }

                // TryReadMsOfDay reads early_exit_ms or early_exit_time; only its error text is
                // used here and the parsed value is discarded.
                if (!SYSAFEN_StrategySpecJsonReader.TryReadMsOfDay(lg, "early_exit_ms", "early_exit_time", out _, out var earlyErr))
                {
                    result.ValidationErrors.Add(new { field = "leg_group", key, error = earlyErr });
                }

                // Exit config: dsl_exit_json is only validated when clear_dsl_exit is not set.
                var clearExit = (SYSAFEN_StrategySpecJsonReader.ReadBool(lg, "clear_dsl_exit") ?? false);
                // clear_dsl_exit defaults to false. A JSON null dsl_exit_json counts like an
                // absent one in both branches, so clear_dsl_exit=true together with
                // dsl_exit_json=null raises no conflict.
                var dslExitAny = SYSAFEN_StrategySpecJsonReader.ReadAny(lg, "dsl_exit_json");
                if (clearExit && dslExitAny.HasValue && dslExitAny.Value.ValueKind != JsonValueKind.Null)
                {
                    result.ValidationErrors.Add(new { field = "leg_group", key, error = "Konflikt: clear_dsl_exit=true und dsl_exit_json gleichzeitig gesetzt. Entferne dsl_exit_json oder setze clear_dsl_exit=false." });
                }
                else if (!clearExit && dslExitAny.HasValue && dslExitAny.Value.ValueKind != JsonValueKind.Null)
                {
                    // The normalizer serves here only through its exceptions: its return value is
                    // dropped, and any exception message becomes an error under field dsl_exit
                    // keyed 'leg_group:<key>'.
                    try
                    {
                        SYSAFEN_DslConfigNormalizer.NormalizeDslExitConfigJson(dslExitAny.Value, $"LegGroup '{key}'");
                    }
                    catch (Exception ex)
                    {
                        result.ValidationErrors.Add(new { field = "dsl_exit", key = $"leg_group:{key}", error = ex.Message });
                    }
                }
            }

            // Leg pass that mirrors the leg-group pass without the DTE checks; its errors carry
            // field 'leg', and exit DSL failures are keyed 'leg:<key>'.
            var legKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var leg in SYSAFEN_StrategySpecJsonReader.EnumerateArray(root, "legs"))
            {
                var key = SYSAFEN_StrategySpecJsonReader.ReadString(leg, "key");
                if (string.IsNullOrWhiteSpace(key))
                {
                    result.ValidationErrors.Add(new { field = "leg", key = null as string, error = "Missing legs[].key." });
                    continue;
                }

                if (!legKeys.Add(key))
                {
                    result.ValidationErrors.Add(new { field = "leg", key, error = "Duplicate leg key." });
                }

                if (deleteLegs.Contains(key))
                {
                    result.ValidationErrors.Add(new { field = "leg", key, error = "Leg key ist gleichzeitig in legs[] und delete_legs[] enthalten. Entferne ihn aus legs[] wenn du ihn löschen willst." });
                }

                // Enterprise validations for leg-level early exit / LegSL / LegTP / DSL_Exit
                if (!SYSAFEN_StrategySpecJsonReader.TryReadMsOfDay(leg, "early_exit_ms", "early_exit_time", out _, out var earlyErrLeg))
                {
                    result.ValidationErrors.Add(new { field = "leg", key, error = earlyErrLeg });
                }

                // Same 0 to 10 factor range as on leg groups: take_profit_pct=0.5 passes, 50 is
                // rejected as too large.
                var legStopLossPct = SYSAFEN_StrategySpecJsonReader.ReadDecimal(leg, "stop_loss_pct");
                var legTakeProfitPct = SYSAFEN_StrategySpecJsonReader.ReadDecimal(leg, "take_profit_pct");
                if (legStopLossPct.HasValue && legStopLossPct.Value < 0m)
                {
                    result.ValidationErrors.Add(new { field = "leg", key, error = "stop_loss_pct muss >= 0 sein (Faktor, z.B. 1.5=150%).", details = new { stop_loss_pct = legStopLossPct.Value } });
                }
                if (legTakeProfitPct.HasValue && legTakeProfitPct.Value < 0m)
                {
                    result.ValidationErrors.Add(new { field = "leg", key, error = "take_profit_pct muss >= 0 sein (Faktor, z.B. 0.5=50%).", details = new { take_profit_pct = legTakeProfitPct.Value } });
                }
                if (legStopLossPct.HasValue && legStopLossPct.Value > 10m)
                {
                    result.ValidationErrors.Add(new { field = "leg", key, error = "stop_loss_pct ist unplausibel groß. Erwartet ist ein Faktor (z.B. 1.5=150%), nicht Prozentpunkte (150).", details = new { stop_loss_pct = legStopLossPct.Value, hint = "Wenn du 150% meinst: setze stop_loss_pct=1.5." } });
                }
                if (legTakeProfitPct.HasValue && legTakeProfitPct.Value > 10m)
                {
                    result.ValidationErrors.Add(new { field = "leg", key, error = "take_profit_pct ist unplausibel groß. Erwartet ist ein Faktor (z.B. 0.5=50%), nicht Prozentpunkte.", details = new { take_profit_pct = legTakeProfitPct.Value, hint = "Wenn du 50% meinst: setze take_profit_pct=0.5." } });
                }

                // Exit config: dsl_exit_json is only validated when clear_dsl_exit is not set.
                var clearLegExit = (SYSAFEN_StrategySpecJsonReader.ReadBool(leg, "clear_dsl_exit") ?? false);
                var dslExitAnyLeg = SYSAFEN_StrategySpecJsonReader.ReadAny(leg, "dsl_exit_json");
                if (clearLegExit && dslExitAnyLeg.HasValue && dslExitAnyLeg.Value.ValueKind != JsonValueKind.Null)
                {
                    result.ValidationErrors.Add(new { field = "leg", key, error = "Konflikt: clear_dsl_exit=true und dsl_exit_json gleichzeitig gesetzt. Entferne dsl_exit_json oder setze clear_dsl_exit=false." });
                }
                else if (!clearLegExit && dslExitAnyLeg.HasValue && dslExitAnyLeg.Value.ValueKind != JsonValueKind.Null)
                {
                    try
                    {
                        SYSAFEN_DslConfigNormalizer.NormalizeDslExitConfigJson(dslExitAnyLeg.Value, $"Leg '{key}'");
                    }
                    catch (Exception ex)
                    {
                        result.ValidationErrors.Add(new { field = "dsl_exit", key = $"leg:{key}", error = ex.Message });
                    }
                }
            }

            // Trigger keys, type-specific fields, floating/closest options and UI compatibility
            var triggerKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // First trigger pass: structural checks that need only the trigger itself. The
            // schedule-field check on condition triggers returns at once on the first offending
            // trigger, so later triggers are not examined, and field errors already collected stay
            // in ValidationErrors.
            foreach (var trg in SYSAFEN_StrategySpecJsonReader.EnumerateArray(root, "triggers"))
            {
                var key = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "key");
                if (string.IsNullOrWhiteSpace(key))
                {
                    result.ValidationErrors.Add(new { field = "trigger", key = null as string, error = "Missing triggers[].key." });
                    continue;
                }

                if (!triggerKeys.Add(key))
                {
                    result.ValidationErrors.Add(new { field = "trigger", key, error = "Duplicate trigger key." });
                }

                if (deleteTriggers.Contains(key))
                {
                    result.ValidationErrors.Add(new { field = "trigger", key, error = "Trigger key ist gleichzeitig in triggers[] und delete_triggers[] enthalten. Entferne ihn aus triggers[] wenn du ihn löschen willst." });
                }

                // rawType keeps the author's spelling for messages, while normalizedType drives
                // each comparison in this pass.
                var rawType = (SYSAFEN_StrategySpecJsonReader.ReadString(trg, "type") ?? string.Empty).Trim();
                var normalizedType = rawType.ToLowerInvariant();

                if (normalizedType == "condition")
                {
                    // Any of these fields on a condition trigger, whatever its value, makes it a
                    // hard error; presence is tested with ReadAny only.
                    var scheduleFieldNames = new[]
                    {
                        "from_date", "to_date", "times_of_day", "weekdays", "weekday_bitmask", "schedule", "schedule_type",
                        "session_start", "session_end", "grid_interval_minutes", "min_gap_minutes", "max_hits_per_day",
                        "use_floating", "use_closest", "allowed_time_span_ms"
                    };
                    var presentScheduleFields = new List<string>();
                    foreach (var fieldName in scheduleFieldNames)
                    {
                        if (SYSAFEN_StrategySpecJsonReader.ReadAny(trg, fieldName).HasValue)
                            presentScheduleFields.Add(fieldName);
                    }

                    if (presentScheduleFields.Count > 0)
                    {
                        result.ErrorCode = "SPEC_TRIGGER_FIELDS_INVALID_FOR_TYPE";
                        result.ErrorMessage = "condition trigger enthält Zeitplan/Schedule-Felder. Das ist nicht erlaubt. Modellier Zeitplan mit weekday/date_range/schedule Trigger und Bedingungen separat.";
                        result.ErrorDetails = new
                        {
                            key,
                            type = "condition",
                            invalid_fields = presentScheduleFields.ToArray(),
                            hint = "Für 'Mo-Mi 10:05': nutze type='weekday' (weekday_bitmask + times_of_day) auf dem Host-Indikator. weekday_bitmask Mapping: So=1, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64 (Mo-Mi=14, Mo-Fr=62). Für Signal: separater condition Trigger (Equals 1) ohne Schedule-Felder."
                        };
                        return result;
                    }
                }

                // weekday triggers must give their days as a bitmask. With So=1 and each later day
                // doubling up to Sa=64, Mo-Mi is 2+4+8=14 and Mo-Fr is 2+4+8+16+32=62.
                if (normalizedType == "weekday")
                {
                    if (SYSAFEN_StrategySpecJsonReader.ReadAny(trg, "weekdays").HasValue)
                    {
                        result.ValidationErrors.Add(new
                        {
                            field = "trigger",
                            key,
                            error = "triggers[].weekdays ist im Spec verboten. Nutze triggers[].weekday_bitmask (So=1, Mo=2, Di=4, Mi=8, Do=16, Fr=32, Sa=64). Beispiel: Mo-Mi = 14.",
                            details = new { key, type = "weekday", hint = "Entferne weekdays und setze weekday_bitmask. (Mo-Mi=14, Mo-Fr=62, Alle=127)" }
                        });
                    }
                }

                // The floating options are checked only when use_floating is true; a missing or
                // false value skips the whole block.
                var useFloating = SYSAFEN_StrategySpecJsonReader.ReadBool(trg, "use_floating") ?? false;
                if (useFloating)
                {
                    // universal_schedule passes this type check, though the second trigger pass
                    // rejects that type as unknown.
                    if (normalizedType is not ("weekday" or "date_range" or "simple" or "schedule" or "universal_schedule"))
                    {
                        result.ValidationErrors.Add(new
                        {
                            field = "trigger",
                            key,
                            error = $"use_floating ist für triggers[].type='{rawType}' nicht erlaubt. Floating ist nur für weekday|date_range|simple|schedule sinnvoll.",
                            details = new { key, type = rawType }
                        });
                    }

                    // Floating retries fit only point-in-time schedules, so the three every_minute
                    // variants are rejected even though the trigger type itself is allowed.
                    if (normalizedType is "schedule" or "universal_schedule")
                    {
                        var floatingSchedule = (SYSAFEN_StrategySpecJsonReader.ReadString(trg, "schedule") ?? SYSAFEN_StrategySpecJsonReader.ReadString(trg, "schedule_type") ?? "").Trim().ToLowerInvariant();
                        if (floatingSchedule is "every_minute_in_backtest_range" or "every_minute_when_true" or "every_minute")
                        {
                            result.ValidationErrors.Add(new
                            {
                                field = "trigger",
                                key,
                                error = $"use_floating ist für schedule='{floatingSchedule}' nicht erlaubt. Floating ist nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times').",
                                details = new { key, type = rawType, schedule = floatingSchedule }
                            });
                        }
                    }

                    // Each limit has a camelCase alias that is read only when the snake_case field
                    // is absent. At least one of the three limits must be positive:
                    // floating_max_attempts=0 with floating_max_duration_minutes=20 passes, while
                    // all three missing or at most 0 fails.
                    var maxAttempts = SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "floating_max_attempts") ?? SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "maxAttempts");
                    var maxDurationMs = SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "floating_max_duration_ms") ?? SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "maxDurationMs");
                    var maxDurationMinutes = SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "floating_max_duration_minutes");
                    if ((!maxAttempts.HasValue || maxAttempts.Value <= 0)
                        && (!maxDurationMs.HasValue || maxDurationMs.Value <= 0)
                        && (!maxDurationMinutes.HasValue || maxDurationMinutes.Value <= 0))
                    {
                        result.ValidationErrors.Add(new
                        {
                            field = "trigger",
                            key,
                            error = "use_floating=true benötigt floating_max_duration_minutes (oder floating_max_duration_ms) oder floating_max_attempts.",
                            details = new { key, type = rawType, hint = "Beispiel: floating_max_duration_minutes=20 (20 Minuten Retry) und optional floating_attempt_interval_ms=60000." }
                        });
                    }

                    // Only an explicit value of 0 or less is rejected; leaving the interval out is
                    // accepted.
                    var attemptIntervalMs = SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "floating_attempt_interval_ms") ?? SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "attemptIntervalMs");
                    if (attemptIntervalMs.HasValue && attemptIntervalMs.Value <= 0)
                    {
                        result.ValidationErrors.Add(new
                        {
                            field = "trigger",
                            key,
                            error = "floating_attempt_interval_ms muss > 0 sein.",
                            details = new { key, type = rawType, floating_attempt_interval_ms = attemptIntervalMs.Value }
                        });
                    }
                }

                // A nonzero allowed_time_span_ms starts this check even when use_closest is false,
                // and it applies to schedule-type triggers only.
                var useClosest = SYSAFEN_StrategySpecJsonReader.ReadBool(trg, "use_closest") ?? false;
                var allowedTimeSpanMs = SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "allowed_time_span_ms") ?? 0;
                if ((useClosest || allowedTimeSpanMs != 0) && (normalizedType is "schedule" or "universal_schedule"))
                {
                    var closestSchedule = (SYSAFEN_StrategySpecJsonReader.ReadString(trg, "schedule") ?? SYSAFEN_StrategySpecJsonReader.ReadString(trg, "schedule_type") ?? "").Trim().ToLowerInvariant();
                    if (closestSchedule is "every_minute_in_backtest_range" or "every_minute_when_true" or "every_minute")
                    {
                        result.ValidationErrors.Add(new
                        {
                            field = "trigger",
                            key,
                            error = $"use_closest/allowed_time_span_ms sind für schedule='{closestSchedule}' nicht erlaubt. Diese Felder sind nur für punktuelle Zeitpläne sinnvoll (weekday/date_range/simple oder schedule='weekday_at_times').",
                            details = new { key, type = rawType, schedule = closestSchedule, use_closest = useClosest, allowed_time_span_ms = allowedTimeSpanMs }
                        });
                    }
                }

                // The try/catch turns an exception raised while probing UI compatibility into an
                // error for this trigger instead of ending the whole validation.
                try
                {
                    // Each 'interval' trigger and each throttled every_minute schedule lands here,
                    // so the details echo the schedule and throttling values that made the probe
                    // return true.
                    if (IsUniversalIntervalMainTriggerRequested(rawType, trg))
                    {
                        result.ValidationErrors.Add(new
                        {
                            field = "trigger",
                            key,
                            error = "UI unterstützt UniversalTrigger(main=SYSAFEN_IntervalTrigger) nicht; nutze DateTimeRangeTrigger oder WeekDayTrigger (ohne Interval-Wrapper).",
                            details = new
                            {
                                type = rawType,
                                main_trigger = "SYSAFEN_IntervalTrigger",
                                schedule = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "schedule") ?? SYSAFEN_StrategySpecJsonReader.ReadString(trg, "schedule_type"),
                                min_gap_minutes = SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "min_gap_minutes") ?? SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "interval_minutes"),
                                max_hits_per_day = SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "max_hits_per_day")
                            }
                        });
                    }
                }
                catch (Exception ex)
                {
                    result.ValidationErrors.Add(new { field = "trigger", key, error = "Trigger UI-Compatibility Prüfung fehlgeschlagen: " + ex.Message });
                }
            }

            // With exactly one leg group and no early exit, an exit time must not be modelled as its own trigger.
            var legGroupElements = SYSAFEN_StrategySpecJsonReader.EnumerateArray(root, "leg_groups").ToArray();
            // Counts leg_groups entries whether or not they have a key, so a spec with one keyless
            // leg group still has exactly one.
            var hasSingleLegGroup = legGroupElements.Length == 1;
            var singleLegGroupHasEarlyExit = false;
            if (hasSingleLegGroup)
            {
                var singleLegGroup = legGroupElements[0];
                var earlyExitTime = SYSAFEN_StrategySpecJsonReader.ReadString(singleLegGroup, "early_exit_time");
                var earlyExitMs = SYSAFEN_StrategySpecJsonReader.ReadInt(singleLegGroup, "early_exit_ms");
                // An early exit counts as set with a non-blank early_exit_time or an early_exit_ms
                // above 0; early_exit_ms=0 on its own counts as absent.
                singleLegGroupHasEarlyExit = !string.IsNullOrWhiteSpace(earlyExitTime) || (earlyExitMs.HasValue && earlyExitMs.Value > 0);
            }

            // Only then does a trigger that looks like an exit time become a hard error; with an
            // early exit already set, or with zero or several leg groups, this check is skipped.
            if (hasSingleLegGroup && !singleLegGroupHasEarlyExit)
            {
                var exitTimeTriggers = new List<object>();
                foreach (var trg in SYSAFEN_StrategySpecJsonReader.EnumerateArray(root, "triggers"))
                {
                    var type = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "type");
                    if (string.IsNullOrWhiteSpace(type))
                        continue;

                    var normalizedType = type.Trim().ToLowerInvariant();
                    if (normalizedType is not ("weekday" or "date_range"))
                        continue;

                    var key = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "key") ?? "";
                    var name = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "name") ?? "";
                    // The exit test is a case-insensitive substring search on key or name, so
                    // 'EXIT_1555' and a name like 'Close exit' both match.
                    var looksLikeExit = key.Contains("exit", StringComparison.OrdinalIgnoreCase) || name.Contains("exit", StringComparison.OrdinalIgnoreCase);
                    if (!looksLikeExit)
                        continue;

                    var timesOfDay = SYSAFEN_StrategySpecJsonReader.ReadStringArray(trg, "times_of_day");
                    // Exactly one times_of_day entry is required; an absent array or a list with
                    // two times skips the trigger.
                    if (timesOfDay == null || timesOfDay.Length != 1)
                        continue;

                    var time = (timesOfDay[0] ?? "").Trim();
                    // A '-' marks a time window such as '15:50-15:55', which is skipped; a single
                    // time such as '15:55' that parses is reported in HH:mm form. Every matching
                    // trigger is collected before the one hard error is set.
                    if (!time.Contains('-', StringComparison.Ordinal) && TimeOnly.TryParse(time, out var exitTime))
                    {
                        exitTimeTriggers.Add(new { key, name, time = exitTime.ToString("HH:mm"), type = normalizedType });
                    }
                }

                if (exitTimeTriggers.Count > 0)
                {
                    result.ErrorCode = "SPEC_EXIT_TIME_TRIGGER_NOT_ALLOWED";
                    result.ErrorMessage = "Exit-Zeitpunkt darf nicht als eigener weekday/date_range Trigger modelliert werden. Nutze leg_groups[].early_exit_time oder early_exit_ms.";
                    result.ErrorDetails = new
                    {
                        exit_time_triggers = exitTimeTriggers.ToArray(),
                        hint = "Beispiel: leg_groups[0].early_exit_time='15:55' (oder early_exit_ms=57300000). Entferne den Exit-Trigger aus triggers[]."
                    };
                    return result;
                }
            }

            // Parse DSL indicators and check expectations, gates and pure source expressions.
            foreach (var ind in SYSAFEN_StrategySpecJsonReader.EnumerateArray(root, "indicators"))
            {
                // DSL pass: normalize and parse each DSL indicator's dsl_json, record its output
                // type and shape flags, check pulse_01 expectations, then look for redundant
                // gates, combined gates and pure source expressions. Indicators without a key
                // appear here as '<missing>', although the first pass skipped them.
                var kind = SYSAFEN_StrategySpecJsonReader.ReadString(ind, "kind");
                if (!string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                    continue;

                var key = SYSAFEN_StrategySpecJsonReader.ReadString(ind, "key") ?? "<missing>";
                var name = SYSAFEN_StrategySpecJsonReader.ReadString(ind, "name") ?? key;
                // accuracy_ms defaults to 60000 when absent and is only echoed into the
                // data-indicator suggestion.
                var accuracyMs = SYSAFEN_StrategySpecJsonReader.ReadInt(ind, "accuracy_ms") ?? 60000;
                var dslJson = SYSAFEN_StrategySpecJsonReader.ReadAny(ind, "dsl_json");
                if (!dslJson.HasValue)
                {
                    result.ValidationErrors.Add(new { field = "dsl", key, error = "Missing dsl_json." });
                    continue;
                }

                // Any exception from normalizing, parsing or the checks below becomes a dsl error
                // for this key and the loop moves on; an indicator that fails here gets no output
                // type entry.
                try
                {
                    // Normalization runs first and its result is what gets parsed; a failure in
                    // either step lands in the catch below.
                    var normalizedDslJson = SYSAFEN_DslConfigNormalizer.NormalizeDslConfigJson(dslJson.Value);
                    var dslSpec = SYSAFEN_DslSpec.ParseFromConfigJson(normalizedDslJson);
                    // Recorded only after a successful parse; the Bool-trigger rules in the second
                    // trigger pass look the type up here.
                    dslOutputTypeByIndicatorKey[key] = dslSpec.OutputType;

                    // Each helper key counts toward the warning for two or more EMA helpers and
                    // toward the disallow_ema_helpers policy check below.
                    if (IsEmaHelper(dslSpec.Expression))
                        emaHelperDslIndicatorKeys.Add(key);

                    if (ContainsStatefulOperators(dslSpec.Expression))
                        statefulDslIndicatorKeys.Add(key);

                    // Only a Bool indicator whose whole expression is the constant true qualifies;
                    // a true nested inside a larger expression does not.
                    if (dslSpec.OutputType == SYSAFEN_DslOutputType.Bool
                        && dslSpec.Expression is SYSAFEN_DslConstantBoolExpression constBool
                        && constBool.Value)
                    {
                        constTrueDslIndicators.Add(key);
                    }

                    var expect = SYSAFEN_StrategySpecJsonReader.ReadObject(ind, "expect");
                    if (expect.HasValue)
                    {
                        var series = SYSAFEN_StrategySpecJsonReader.ReadString(expect.Value, "series");
                        if (!string.IsNullOrWhiteSpace(series) && string.Equals(series.Trim(), "pulse_01", StringComparison.OrdinalIgnoreCase))
                        {
                            // Adding again is harmless, since the set already holds this key from
                            // the first indicator pass.
                            pulse01IndicatorKeys.Add(key);

                            if (dslSpec.OutputType != SYSAFEN_DslOutputType.Int)
                            {
                                result.ValidationErrors.Add(new { field = "dsl", key, error = "DSL-Expectation 'pulse_01' verlangt outputType='Int' (0/1 Serie)." });
                            }

                            // pulse_01 requires exactly if(condition, const 1, const 0): if(x>5,
                            // 1, 0) passes, while if(x>5, 0, 1) or a bare comparison fail. The
                            // output type is checked separately, so one indicator can collect two
                            // of these errors.
                            if (dslSpec.Expression is not SYSAFEN_DslIfExpression pulseIf)
                            {
                                result.ValidationErrors.Add(new { field = "dsl", key, error = "DSL-Expectation 'pulse_01' verlangt expression.kind='if' (then=1, else=0)." });
                            }
                            else
                            {
                                // The constants are compared as decimals, so const(1.0) and
                                // const(0.0) pass as well.
                                var thenIsOne = pulseIf.ThenExpression is SYSAFEN_DslConstantExpression thenConst && thenConst.Value == 1m;
                                var elseIsZero = pulseIf.ElseExpression is SYSAFEN_DslConstantExpression elseConst && elseConst.Value == 0m;
                                if (!thenIsOne || !elseIsZero)
                                {
                                    result.ValidationErrors.Add(new { field = "dsl", key, error = "DSL-Expectation 'pulse_01' verlangt then=const(1) und else=const(0)." });
                                }
                            }
                        }
                    }

                    // A Bool gate of the form eq(source INDICATOR with field p, 1) is recorded
                    // only when p is a pulse_01 key; the pairs become a hard error after the
                    // schedule-host checks.
                    if (dslSpec.OutputType == SYSAFEN_DslOutputType.Bool
                        && TryGetRedundantGateMapping(dslSpec.Expression, out var referencedIndicatorKey)
                        && !string.IsNullOrWhiteSpace(referencedIndicatorKey)
                        && pulse01IndicatorKeys.Contains(referencedIndicatorKey))
                    {
                        redundantGateToPulseKey[key] = referencedIndicatorKey;
                    }

                    // The second condition repeats the method's own return rule. A combined gate
                    // becomes a warning here and only later turns into an error if the policy sets
                    // require_split_gates.
                    if (TryDetectCombinedGateDsl(dslSpec.Expression, out var gateAnalysis) && gateAnalysis.BaseGateCount >= 2)
                    {
                        var message = $"DSL-Indikator '{key}' kombiniert mehrere Gates (BaseGates={gateAnalysis.BaseGateCount}, ANDs={gateAnalysis.AndCount}, Atoms={gateAnalysis.AtomCount}). Empfehlung: pro Bedingung einen eigenen DSL-Indikator statt ein gequetschtes gate_all.";
                        result.Warnings.Add(message);
                        result.WarningObjects.Add(new
                        {
                            code = "DSL_GATES_SHOULD_BE_SPLIT",
                            message,
                            indicator_key = key,
                            gates = new { base_gates = gateAnalysis.BaseGateCount, ands = gateAnalysis.AndCount, atoms = gateAnalysis.AtomCount }
                        });
                        combinedGateDslIndicators.Add(new
                        {
                            indicator_key = key,
                            base_gates = gateAnalysis.BaseGateCount,
                            ands = gateAnalysis.AndCount,
                            atoms = gateAnalysis.AtomCount
                        });
                    }

                    // A DSL that is nothing but a data source is a hard error right here, which
                    // skips the remaining DSL indicators and every later pass.
                    if (TryBuildDataIndicatorSpecSuggestionFromPureSourceDsl(dslSpec, key, name, accuracyMs, out var suggestion, out var rejectionReason))
                    {
                        result.ErrorCode = "SPEC_DSL_SHOULD_BE_DATA_INDICATOR";
                        result.ErrorMessage = rejectionReason ?? $"Indicator '{key}' ist eine reine Wertquelle und muss im Spec kind='data' sein (nicht 'dsl').";
                        result.ErrorDetails = new
                        {
                            indicator_key = key,
                            current = new { key, name, kind = "dsl", accuracy_ms = accuracyMs },
                            suggestion
                        };
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    result.ValidationErrors.Add(new { field = "dsl", key, error = ex.Message });
                }
            }

            // One helper passes silently; from two on, a warning lists the distinct keys sorted,
            // for example when ema_fast and ema_slow are both an EMA directly over SPX_MINUTE.
            if (emaHelperDslIndicatorKeys.Count >= 2)
            {
                var emaHelperKeys = emaHelperDslIndicatorKeys
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(k => k)
                    .ToArray();
                var emaMessage = $"Spec enthält mehrere EMA-Helper DSL-Indikatoren ({emaHelperKeys.Length}). Das ist oft unnötig komplex. "
                                 + "Empfehlung: Berechne EMA(period=...) direkt im Master-Pulse-Indikator über source(SPX_MINUTE) und verwende nur einen Entry-Pulse-Indikator.";
                result.Warnings.Add(emaMessage);
                result.WarningObjects.Add(new { code = "SPEC_EMA_HELPERS_MAY_BE_OVERENGINEERED", message = emaMessage, indicator_keys = emaHelperKeys });
            }

            // Lock policy invariants if requested
            var policyRoot = SYSAFEN_StrategySpecJsonReader.ReadObject(root, "enterprise_policy");
            if (policyRoot.HasValue)
            {
                // An absent version or version 1 is accepted; any other number, such as 2, stops
                // validation with SPEC_POLICY_VERSION_UNSUPPORTED.
                var policyVersion = SYSAFEN_StrategySpecJsonReader.ReadInt(policyRoot.Value, "version");
                if (policyVersion.HasValue && policyVersion.Value != 1)
                {
                    result.ErrorCode = "SPEC_POLICY_VERSION_UNSUPPORTED";
                    result.ErrorMessage = "enterprise_policy.version ist nicht unterstützt. Aktuell unterstützt: 1.";
                    result.ErrorDetails = new { version = policyVersion.Value };
                    return result;
                }
            }

            // Each policy flag is false when the policy object or the flag itself is missing.
            var singleEntryIndicator = policyRoot.HasValue && (SYSAFEN_StrategySpecJsonReader.ReadBool(policyRoot.Value, "single_entry_indicator") ?? false);
            var disallowEmaHelpers = policyRoot.HasValue && (SYSAFEN_StrategySpecJsonReader.ReadBool(policyRoot.Value, "disallow_ema_helpers") ?? false);
            var requireExactlyOnePulse01 = policyRoot.HasValue && (SYSAFEN_StrategySpecJsonReader.ReadBool(policyRoot.Value, "require_exactly_one_pulse01") ?? false);
            var forbidStatefulIndicatorsExceptPulse01 = policyRoot.HasValue && (SYSAFEN_StrategySpecJsonReader.ReadBool(policyRoot.Value, "forbid_stateful_indicators_except_pulse01") ?? false);
            var allowEveryMinuteSchedulePolicy = policyRoot.HasValue && (SYSAFEN_StrategySpecJsonReader.ReadBool(policyRoot.Value, "allow_every_minute_schedule") ?? false);
            var requireSplitGates = policyRoot.HasValue && (SYSAFEN_StrategySpecJsonReader.ReadBool(policyRoot.Value, "require_split_gates") ?? false);
            // Unthrottled every_minute schedules are allowed if either the spec's policy or the
            // constructor option enables them.
            var allowEveryMinuteSchedule = allowEveryMinuteSchedulePolicy || _allowEveryMinuteScheduleWithoutThrottlingDefault;

            // Checked before the other policy flags, so a spec breaking several policies reports
            // split gates first.
            if (requireSplitGates && combinedGateDslIndicators.Count > 0)
            {
                result.ErrorCode = "SPEC_GATES_MUST_BE_SPLIT";
                result.ErrorMessage = "enterprise_policy.require_split_gates=true: DSL-Gates müssen gesplittet werden (kein gequetschtes gate_all).";
                result.ErrorDetails = new
                {
                    code = "DSL_GATES_SHOULD_BE_SPLIT",
                    combined_gates = combinedGateDslIndicators.ToArray(),
                    fix = "Splitte die Bedingungen in mehrere DSL-Indikatoren und verdrahte pro Gate einen eigenen Condition-Trigger (Equals 1)."
                };
                return result;
            }

            // The remaining policy checks run in the order pulse_01 count, EMA helpers, stateful
            // indicators, each returning on its own violation; policyFlags echoes all four flags
            // in the details.
            if (singleEntryIndicator || disallowEmaHelpers || requireExactlyOnePulse01 || forbidStatefulIndicatorsExceptPulse01)
            {
                var policyFlags = new
                {
                    single_entry_indicator = singleEntryIndicator,
                    disallow_ema_helpers = disallowEmaHelpers,
                    require_exactly_one_pulse01 = requireExactlyOnePulse01,
                    forbid_stateful_indicators_except_pulse01 = forbidStatefulIndicatorsExceptPulse01
                };

                // Counts keys from both indicator passes; zero pulse_01 indicators fail just as
                // two do.
                if (requireExactlyOnePulse01 && pulse01IndicatorKeys.Count != 1)
                {
                    result.ErrorCode = "SPEC_POLICY_PULSE01_COUNT";
                    result.ErrorMessage = "Enterprise-Policy verletzt: require_exactly_one_pulse01 verlangt GENAU einen Indikator mit expect.series='pulse_01'.";
                    result.ErrorDetails = new
                    {
                        policy = policyFlags,
                        pulse01_indicator_keys = pulse01IndicatorKeys.OrderBy(v => v).ToArray()
                    };
                    return result;
                }

                if (disallowEmaHelpers && emaHelperDslIndicatorKeys.Count > 0)
                {
                    var emaHelperKeys = emaHelperDslIndicatorKeys
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(k => k)
                        .ToArray();
                    result.ErrorCode = "SPEC_POLICY_EMA_HELPERS_NOT_ALLOWED";
                    result.ErrorMessage = "Enterprise-Policy verletzt: disallow_ema_helpers=true. Erzeuge KEINE separaten EMA-Helper-Indikatoren. Berechne EMA(period=...) inline im Entry-Pulse-Indikator.";
                    result.ErrorDetails = new
                    {
                        policy = policyFlags,
                        ema_helper_indicator_keys = emaHelperKeys
                    };
                    return result;
                }

                if (forbidStatefulIndicatorsExceptPulse01)
                {
                    // pulse_01 indicators are the only ones allowed to be stateful: with stateful
                    // keys {pulse, ema_fast} and pulse_01 keys {pulse}, ema_fast is reported.
                    var allowedStateful = new HashSet<string>(pulse01IndicatorKeys, StringComparer.OrdinalIgnoreCase);
                    var forbiddenStateful = statefulDslIndicatorKeys
                        .Where(k => !allowedStateful.Contains(k))
                        .OrderBy(v => v)
                        .ToArray();
                    if (forbiddenStateful.Length > 0)
                    {
                        result.ErrorCode = "SPEC_POLICY_STATEFUL_INDICATORS_NOT_ALLOWED";
                        result.ErrorMessage = "Enterprise-Policy verletzt: forbid_stateful_indicators_except_pulse01=true. Nur der pulse_01 Entry-Indikator darf stateful Operatoren (ema/shift/rolling/...) enthalten. Weitere stateful DSL-Indikatoren führen sonst zu AutoRepair (dense schedule) und unnötigen Triggern.";
                        result.ErrorDetails = new
                        {
                            policy = policyFlags,
                            pulse01_indicator_keys = pulse01IndicatorKeys.OrderBy(v => v).ToArray(),
                            stateful_indicator_keys = forbiddenStateful
                        };
                        return result;
                    }
                }
            }

            // True if any leg group or leg carries a non-null dsl_exit_json, including one that
            // conflicts with clear_dsl_exit or failed normalization earlier.
            var legsUseDslExit =
                SYSAFEN_StrategySpecJsonReader.EnumerateArray(root, "leg_groups").Any(lg =>
                {
                    var exitJson = SYSAFEN_StrategySpecJsonReader.ReadAny(lg, "dsl_exit_json");
                    return exitJson.HasValue && exitJson.Value.ValueKind != JsonValueKind.Null;
                })
                || SYSAFEN_StrategySpecJsonReader.EnumerateArray(root, "legs").Any(l =>
                {
                    var exitJson = SYSAFEN_StrategySpecJsonReader.ReadAny(l, "dsl_exit_json");
                    return exitJson.HasValue && exitJson.Value.ValueKind != JsonValueKind.Null;
                });

            // requireDslExit can only be true when a strategy object exists, so '<missing>' stands
            // for a strategy object without a key.
            if (requireDslExit && !legsUseDslExit)
            {
                var strategyKey = strategyRoot.HasValue
                    ? (SYSAFEN_StrategySpecJsonReader.ReadString(strategyRoot.Value, "key") ?? "<missing>")
                    : "<missing>";
                result.ValidationErrors.Add(new { field = "strategy", key = strategyKey, error = "strategy.require_exit=true verlangt eine DSL Exit Condition. Setze leg_groups[].dsl_exit_json oder legs[].dsl_exit_json (outputType=Bool)." });
            }

            // Condition triggers per indicator, used by the pulse checks below
            var conditionTriggersByIndicator = new Dictionary<string, List<JsonElement>>(StringComparer.OrdinalIgnoreCase);

            // Validate triggers + schedules conservatively
            foreach (var trg in SYSAFEN_StrategySpecJsonReader.EnumerateArray(root, "triggers"))
            {
                // Second trigger pass: references, forbidden trigger_json, supported types,
                // condition semantics and every_minute schedules. A trigger without a key shows as
                // '<missing>' because the first trigger pass already reported it.
                var key = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "key") ?? "<missing>";

                var indKey = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "indicator_key");
                // A blank or unknown indicator_key is reported; only a known key is recorded as
                // referenced, and the later coverage check relies on that.
                if (string.IsNullOrWhiteSpace(indKey) || !indicatorKeys.Contains(indKey))
                {
                    result.ValidationErrors.Add(new { field = "trigger", key, error = $"Unknown indicator_key '{indKey}'." });
                }
                else
                {
                    indicatorsReferencedByTriggers.Add(indKey);
                }

                var triggerJsonAny = SYSAFEN_StrategySpecJsonReader.ReadAny(trg, "trigger_json");
                if (triggerJsonAny.HasValue)
                {
                    // trigger_json is rejected whatever its value, but checks for this trigger go
                    // on.
                    result.ValidationErrors.Add(new
                    {
                        field = "trigger",
                        key,
                        error = "triggers[].trigger_json ist im Spec verboten. Nutze strukturierte Felder (type + from_date/to_date/times_of_day/weekday_bitmask/schedule/...)."
                    });
                }

                var triggerType = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "type");
                // A missing type ends the checks for this trigger after the reference checks
                // above, so it is not tracked for condition or schedule checks.
                if (string.IsNullOrWhiteSpace(triggerType))
                {
                    result.ValidationErrors.Add(new { field = "trigger", key, error = "Missing triggers[].type." });
                    continue;
                }

                var normalized = triggerType.Trim().ToLowerInvariant();
                // universal_schedule is not in this set, so such triggers stop here with an
                // unknown-type error.
                var supported = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "weekday", "date_range", "simple", "condition", "interval", "schedule" };
                if (!supported.Contains(normalized))
                {
                    // The message echoes the author's original spelling, and the remaining checks
                    // for this trigger are skipped.
                    result.ValidationErrors.Add(new { field = "trigger", key, error = $"Unbekannter triggers[].type '{triggerType}'. Erlaubt: weekday|date_range|simple|condition|interval|schedule." });
                    continue;
                }

                // Track for semantic checks
                if (!string.IsNullOrWhiteSpace(indKey))
                {
                    if (!triggerJsonByIndicatorKey.TryGetValue(indKey!, out var list))
                    {
                        list = new List<JsonElement>();
                        triggerJsonByIndicatorKey[indKey!] = list;
                    }
                    list.Add(trg);
                }

                if (normalized == "condition")
                {
                    // Track for enterprise pulse checks
                    if (!string.IsNullOrWhiteSpace(indKey))
                    {
                        // Only triggers that reach this point are grouped, so a condition trigger
                        // takes part in the pulse_01 wiring check only if its type passed
                        // validation.
                        if (!conditionTriggersByIndicator.TryGetValue(indKey!, out var list))
                        {
                            list = new List<JsonElement>();
                            conditionTriggersByIndicator[indKey!] = list;
                        }
                        list.Add(trg);
                    }

                    // Condition triggers must compare against a known indicator.
                    var depIndKey = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "dependent_indicator_key");
                    // dependent_indicator_key must be present and known; either failure is
                    // reported, and the checks below still run.
                    if (string.IsNullOrWhiteSpace(depIndKey))
                    {
                        result.ValidationErrors.Add(new { field = "trigger", key, error = "condition trigger benötigt dependent_indicator_key (Timestamp- und Vergleichsquelle)." });
                    }
                    else if (!indicatorKeys.Contains(depIndKey))
                    {
                        result.ValidationErrors.Add(new { field = "trigger", key, error = $"Unknown dependent_indicator_key '{depIndKey}'." });
                    }

                    var cond = (SYSAFEN_StrategySpecJsonReader.ReadString(trg, "condition") ?? "").Trim();
                    // An empty condition defaults to GreaterThan, which matters for Bool
                    // indicators below: leaving condition out fails their Equals rule.
                    var effectiveCondition = string.IsNullOrWhiteSpace(cond) ? "GreaterThan" : cond;
                    var allowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        "Equals", "GreaterThan", "GreaterEqualThan", "LessThan", "LessEqualThan", "InRange", "OutsideRange"
                    };
                    if (!allowed.Contains(effectiveCondition))
                    {
                        result.ValidationErrors.Add(new
                        {
                            field = "trigger",
                            key,
                            error = $"condition trigger: Unbekannter condition Operator '{cond}'.",
                            Allowed = allowed.ToArray()
                        });
                    }

                    // compare_to_value stays nullable so an absent flag can be told apart from
                    // false, though both count as false in useConst.
                    var compareToValue = SYSAFEN_StrategySpecJsonReader.ReadBool(trg, "compare_to_value");
                    var compareTo = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "compare_to");
                    // The constant value may carry an optional unit: "target_value_unit"/"value_unit".
                    var constVal = SYSAFEN_StrategySpecJsonReader.ReadDecimalWithOptionalUnit(trg, "target_value", "target_value_unit")
                                   ?? SYSAFEN_StrategySpecJsonReader.ReadDecimalWithOptionalUnit(trg, "value", "value_unit");
                    // A constant comparison is inferred from any of three signals:
                    // compare_to_value=true, compare_to='value' (trimmed, any case), or a
                    // target_value or value being present. So target_value=1 alone makes useConst
                    // true even without compare_to_value.
                    var useConst = (compareToValue ?? false)
                                   || (compareTo is not null && string.Equals(compareTo.Trim(), "value", StringComparison.OrdinalIgnoreCase))
                                   || constVal is not null;

                    // Bool DSL indicators take the strict branch: condition Equals, a constant
                    // comparison, and a value of exactly 0 or 1. Equals with target_value=1 passes
                    // all three; GreaterThan with target_value=2 fails the first and third but
                    // passes the second, since the value alone sets useConst.
                    if (!string.IsNullOrWhiteSpace(indKey)
                        && dslOutputTypeByIndicatorKey.TryGetValue(indKey!, out var indOutType)
                        && indOutType == SYSAFEN_DslOutputType.Bool)
                    {
                        // Bool-Indicators must be “triggered” with Equals 1 (pure 0/1 series), per enterprise constraint.
                        if (!string.Equals(effectiveCondition, "Equals", StringComparison.OrdinalIgnoreCase))
                        {
                            result.ValidationErrors.Add(new
                            {
                                field = "trigger",
                                key,
                                error = $"Bool-Condition-Trigger muss condition='Equals' verwenden (nicht '{effectiveCondition}').",
                                DslIndicatorKey = indKey
                            });
                        }

                        if (!useConst)
                        {
                            result.ValidationErrors.Add(new
                            {
                                field = "trigger",
                                key,
                                error = "Bool-Condition-Trigger muss gegen einen festen Wert prüfen: compare_to_value=true und target_value=1 (oder 0).",
                                DslIndicatorKey = indKey
                            });
                        }

                        // A null value also fails here, so a Bool trigger with neither a compare
                        // flag nor a value collects both the constant-comparison error and this
                        // one.
                        if (constVal is null || (constVal.Value != 0m && constVal.Value != 1m))
                        {
                            result.ValidationErrors.Add(new
                            {
                                field = "trigger",
                                key,
                                error = $"Bool-Condition-Trigger benötigt target_value 0 oder 1 (gefunden: {(constVal is null ? "null" : constVal.Value.ToString(CultureInfo.InvariantCulture))}).",
                                DslIndicatorKey = indKey
                            });
                        }
                    }
                    else
                    {
                        // Everything else takes this branch, including data indicators and DSL
                        // indicators that failed to parse. InRange and OutsideRange pass the
                        // operator list above but are rejected here because the trigger carries no
                        // bounds.
                        if (string.Equals(effectiveCondition, "InRange", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(effectiveCondition, "OutsideRange", StringComparison.OrdinalIgnoreCase))
                        {
                            result.ValidationErrors.Add(new
                            {
                                field = "trigger",
                                key,
                                error = $"condition trigger: '{effectiveCondition}' wird aktuell im Spec nicht unterstützt (kein min/max im Trigger-JSON). Modellier das als Bool-DSL (>= && <=) und triggere dann Equals 1."
                            });
                        }

                        // compare_to_value=true or compare_to='value' without any value lands in
                        // this error; a value on its own already satisfies the check.
                        if (useConst)
                        {
                            if (constVal is null)
                            {
                                result.ValidationErrors.Add(new { field = "trigger", key, error = "condition trigger: compare_to_value=true benötigt target_value (oder alias: value)." });
                            }
                        }
                        else
                        {
                            // For an indicator-to-indicator comparison the dependent key is the
                            // comparison target; comparing an indicator with itself is rejected,
                            // case-insensitively.
                            if (string.IsNullOrWhiteSpace(depIndKey))
                            {
                                result.ValidationErrors.Add(new { field = "trigger", key, error = "condition trigger: compare_to_value=false benötigt dependent_indicator_key (Indicator-zu-Indicator Vergleich)." });
                            }
                            else if (!string.IsNullOrWhiteSpace(indKey) && string.Equals(indKey, depIndKey, StringComparison.OrdinalIgnoreCase))
                            {
                                // Self-compare: event-time is indicator_key, compare target is dependent_indicator_key.
                                result.ValidationErrors.Add(new
                                {
                                    field = "trigger",
                                    key,
                                    error = "condition trigger: indicator_key darf nicht gleich dependent_indicator_key sein, wenn compare_to_value=false (Self-Compare ist semantisch sinnlos/gefährlich). Setze compare_to_value=true für Bool-Gates oder nutze einen separaten Host-Indikator."
                                });
                            }
                        }
                    }
                }

                // Semantische Prüfung: schedule=every_minute_* ohne Throttling (min_gap_minutes/max_hits_per_day)
                // mit einer Uhrzeit im Namen/Key ist wahrscheinlich falsch modelliert; ohne Throttling ist es nur per Policy erlaubt.
                if (normalized == "schedule")
                {
                    // schedule falls back to schedule_type and is trimmed and lowercased before
                    // being matched against the three every_minute variants.
                    var scheduleRaw = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "schedule") ?? SYSAFEN_StrategySpecJsonReader.ReadString(trg, "schedule_type");
                    var schedule = (scheduleRaw ?? "").Trim().ToLowerInvariant();
                    if (schedule is "every_minute_in_backtest_range" or "every_minute_when_true" or "every_minute")
                    {
                        // Throttling here reads only min_gap_minutes and max_hits_per_day:
                        // min_gap_minutes=3 counts as throttled, and both absent give 0 and 0,
                        // which counts as unthrottled.
                        var minGap = SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "min_gap_minutes") ?? 0;
                        var maxHits = SYSAFEN_StrategySpecJsonReader.ReadInt(trg, "max_hits_per_day") ?? 0;
                        var isThrottled = minGap > 0 || maxHits > 0;

                        var name = (SYSAFEN_StrategySpecJsonReader.ReadString(trg, "name") ?? "").Trim();
                        var trimmedKey = (SYSAFEN_StrategySpecJsonReader.ReadString(trg, "key") ?? "").Trim();
                        // Both the name and the key are scanned for an HH:mm time such as
                        // 'entry_10:05'; a hit points to a fixed time rather than a minute grid.
                        var hasTimeInNameOrKey = TryFindTimeOfDayPattern(name, out _) || TryFindTimeOfDayPattern(trimmedKey, out _);

                        // This error does not depend on the policy, so an unthrottled schedule
                        // that the policy allows still fails when its name or key holds a time.
                        if (hasTimeInNameOrKey && !isThrottled)
                        {
                            result.ValidationErrors.Add(new
                            {
                                field = "trigger",
                                key,
                                error = "schedule='every_minute_*' ist hier wahrscheinlich falsch (Name/Key enthält eine Uhrzeit HH:mm). Wenn du 'immer um HH:mm' meinst: nutze type='weekday' mit times_of_day=['HH:mm']. Wenn du wirklich jede Minute willst: benenne den Trigger ohne Uhrzeit und/oder nutze Throttling (min_gap_minutes/max_hits_per_day).",
                                details = new
                                {
                                    key,
                                    schedule,
                                    name,
                                    trigger_key = trimmedKey,
                                    min_gap_minutes = minGap,
                                    max_hits_per_day = maxHits
                                }
                            });
                        }

                        // Unthrottled every_minute schedules fail unless the policy or the option
                        // allows them; throttled ones pass this check, though the UI-compatibility
                        // probe in the first trigger pass already reported them.
                        if (!allowEveryMinuteSchedule && !isThrottled)
                        {
                            result.ValidationErrors.Add(new
                            {
                                field = "trigger",
                                key,
                                error = "schedule='every_minute_*' ist ohne Throttling verboten (würde jede Minute Entry versuchen). Wenn du 'immer um HH:mm' meinst: nutze type='weekday' mit times_of_day=['HH:mm']. Wenn du ein Zeitfenster willst: nutze weekday times_of_day=['HH:mm-HH:mm'] oder date_range.",
                                details = new
                                {
                                    key,
                                    schedule,
                                    min_gap_minutes = minGap,
                                    max_hits_per_day = maxHits,
                                    allow_every_minute_schedule = allowEveryMinuteSchedulePolicy,
                                    allow_every_minute_schedule_default = _allowEveryMinuteScheduleWithoutThrottlingDefault
                                }
                            });
                        }
                    }
                }
            }

            // Enterprise check: pulse_01 gate indicators must have a condition trigger Equals 1.
            foreach (var indKey in pulse01IndicatorKeys)
            {
                // A pulse_01 indicator without any tracked condition trigger gets one error plus
                // one standalone fix suggestion, then skips the Equals check.
                if (!conditionTriggersByIndicator.TryGetValue(indKey, out var conditionTriggers) || conditionTriggers.Count == 0)
                {
                    result.ValidationErrors.Add(new
                    {
                        field = "entry",
                        key = indKey,
                        error = $"Gate-Indikator '{indKey}' (expect.series='pulse_01') benötigt einen condition Trigger (Equals 1). Der Zeitplan-Trigger allein ist NICHT die Entry-Bedingung.",
                        fix = BuildPulse01FixSuggestion(indKey, includeDenseScheduleIfMissing: false, includeConditionEqualsOne: true, reasonCode: "PULSE_01_REQUIRES_CONDITION_EQUALS_1")
                    });
                    // The same suggestion is built twice: once inside the error and once in
                    // fixSuggestions, which supplies the fixes array of the final error details.
                    fixSuggestions.Add(BuildPulse01FixSuggestion(indKey, includeDenseScheduleIfMissing: false, includeConditionEqualsOne: true, reasonCode: "PULSE_01_REQUIRES_CONDITION_EQUALS_1"));
                    continue;
                }

                // Condition must be Equals 1 with compare_to_value=true
                var hasEqualsOneCondition = false;
                foreach (var conditionTrigger in conditionTriggers)
                {
                    var cond = SYSAFEN_StrategySpecJsonReader.ReadString(conditionTrigger, "condition");
                    var compareToValue = SYSAFEN_StrategySpecJsonReader.ReadBool(conditionTrigger, "compare_to_value") ?? false;
                    var targetVal = SYSAFEN_StrategySpecJsonReader.ReadDecimalWithOptionalUnit(conditionTrigger, "target_value", "target_value_unit")
                                   ?? SYSAFEN_StrategySpecJsonReader.ReadDecimalWithOptionalUnit(conditionTrigger, "value", "value_unit");

                    // Stricter than the Bool branch above: compare_to_value must be explicitly
                    // true and the value exactly 1. Equals with target_value=1 but no
                    // compare_to_value passed the earlier check yet fails here. The first matching
                    // trigger is enough.
                    if (string.Equals(cond, "Equals", StringComparison.OrdinalIgnoreCase) && compareToValue && targetVal == 1m)
                    {
                        hasEqualsOneCondition = true;
                        break;
                    }
                }

                if (!hasEqualsOneCondition)
                {
                    result.ValidationErrors.Add(new
                    {
                        field = "entry",
                        key = indKey,
                        error = $"Gate-Indikator '{indKey}': condition Trigger muss condition='Equals' + compare_to_value=true + target_value=1 verwenden.",
                        fix = BuildPulse01FixSuggestion(indKey, includeDenseScheduleIfMissing: false, includeConditionEqualsOne: true, reasonCode: "PULSE_01_CONDITION_MUST_BE_EQUALS_1")
                    });
                    fixSuggestions.Add(BuildPulse01FixSuggestion(indKey, includeDenseScheduleIfMissing: false, includeConditionEqualsOne: true, reasonCode: "PULSE_01_CONDITION_MUST_BE_EQUALS_1"));
                }
            }

            // Ensure each indicator has at least one trigger.
            var indicatorsWithoutTrigger = indicatorKeys
                .Where(key => !indicatorsReferencedByTriggers.Contains(key))
                .OrderBy(value => value)
                .ToArray();
            // Each indicator needs at least one trigger pointing at it through indicator_key; any
            // without one is a hard error listing the keys sorted, with kind and data_source
            // echoed and a pulse_01 fix where it applies.
            if (indicatorsWithoutTrigger.Length > 0)
            {
                var invalidIndicators = new List<object>();
                foreach (var indicatorKey in indicatorsWithoutTrigger)
                {
                    // Every key in indicatorKeys also has an entry here, since the first indicator
                    // pass records both for each keyed indicator.
                    indicatorDataSource.TryGetValue(indicatorKey, out var indicatorMeta);
                    invalidIndicators.Add(new
                    {
                        key = indicatorKey,
                        kind = indicatorMeta.Kind,
                        data_source = indicatorMeta.DataSource,
                        fix = "Entweder entferne diesen Indikator aus indicators[] (wenn er nur ein 'Value-Source' Duplikat ist), oder hänge mindestens einen Trigger an ihn (weekday/date_range/simple/condition)."
                    });

                    // Only pulse_01 indicators get an extra wiring suggestion; other trigger-less
                    // indicators just carry the fix text above.
                    if (pulse01IndicatorKeys.Contains(indicatorKey))
                    {
                        fixSuggestions.Add(BuildPulse01FixSuggestion(indicatorKey, includeDenseScheduleIfMissing: false, includeConditionEqualsOne: true, reasonCode: "INDICATOR_HAS_NO_TRIGGER_PULSE_01"));
                    }
                }

                result.ErrorCode = "SPEC_INDICATOR_HAS_NO_TRIGGER";
                result.ErrorMessage = "Spec enthält Indikator(en) ohne Trigger. Jeder Indikator muss mindestens einen Trigger haben, sonst ist er wirkungslos (und meistens unnötig).";
                result.ErrorDetails = new
                {
                    invalid_indicators = indicatorsWithoutTrigger,
                    details = invalidIndicators,
                    fixes = fixSuggestions.ToArray()
                };
                return result;
            }

            // Local function declared after the early returns; C# lets the DSL pass above call it.
            // It recurses through unary, binary and if nodes and returns true at the first
            // stateful node it meets; any other node type counts as stateless, so a binary node
            // with an ema on its right side is stateful while a plain source plus a constant is
            // not.
            bool ContainsStatefulOperators(SYSAFEN_DslExpression expression)
            {
                return expression switch
                {
                    SYSAFEN_DslShiftExpression => true,
                    SYSAFEN_DslRollingExpression => true,
                    SYSAFEN_DslPctChangeExpression => true,
                    SYSAFEN_DslEmaExpression => true,
                    SYSAFEN_DslOpeningRangeExpression => true,
                    SYSAFEN_DslSessionValueExpression => true,
                    SYSAFEN_DslUnaryExpression unary => ContainsStatefulOperators(unary.Argument),
                    SYSAFEN_DslBinaryExpression binary => ContainsStatefulOperators(binary.Left) || ContainsStatefulOperators(binary.Right),
                    SYSAFEN_DslIfExpression ifExpression => ContainsStatefulOperators(ifExpression.Condition)
                                                        || ContainsStatefulOperators(ifExpression.ThenExpression)
                                                        || ContainsStatefulOperators(ifExpression.ElseExpression),
                    _ => false
                };
            }

            // Collect schedule hosts and condition references
            var scheduleHostIndicatorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var scheduleTriggersByIndicator = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
            var conditionIndicatorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var conditionDependentKeysForIndicatorCompare = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Third trigger pass over raw types, compared case-insensitively but untrimmed:
            // schedule, weekday, date_range and simple make an indicator a schedule host, while
            // condition triggers mark condition hosts and, for indicator-to-indicator comparisons,
            // their dependent keys. Triggers with a blank type or indicator_key are ignored.
            foreach (var trg in SYSAFEN_StrategySpecJsonReader.EnumerateArray(root, "triggers"))
            {
                var type = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "type");
                var indKey = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "indicator_key");
                if (string.IsNullOrWhiteSpace(type) || string.IsNullOrWhiteSpace(indKey))
                    continue;

                if (string.Equals(type, "schedule", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "weekday", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "date_range", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(type, "simple", StringComparison.OrdinalIgnoreCase))
                {
                    scheduleHostIndicatorKeys.Add(indKey);
                    if (!scheduleTriggersByIndicator.TryGetValue(indKey, out var scheduleList))
                    {
                        scheduleList = new List<object>();
                        scheduleTriggersByIndicator[indKey] = scheduleList;
                    }

                    var key = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "key") ?? "";
                    var name = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "name") ?? "";
                    string? schedule = null;
                    if (string.Equals(type, "schedule", StringComparison.OrdinalIgnoreCase))
                    {
                        // The schedule name is echoed in the conflict report only for type
                        // schedule; the other schedule kinds carry null.
                        schedule = (SYSAFEN_StrategySpecJsonReader.ReadString(trg, "schedule") ?? SYSAFEN_StrategySpecJsonReader.ReadString(trg, "schedule_type") ?? "").Trim();
                    }
                    scheduleList.Add(new { key, name, type, schedule });
                }

                if (string.Equals(type, "condition", StringComparison.OrdinalIgnoreCase))
                {
                    conditionIndicatorKeys.Add(indKey);
                    var depIndKey = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "dependent_indicator_key");
                    if (!string.IsNullOrWhiteSpace(depIndKey))
                    {
                        var compareToValue = SYSAFEN_StrategySpecJsonReader.ReadBool(trg, "compare_to_value") ?? false;
                        // compare_to_value alone decides here, so a trigger with target_value=1
                        // but no compare_to_value still marks its dependent key as an
                        // indicator-comparison target.
                        if (!compareToValue)
                            conditionDependentKeysForIndicatorCompare.Add(depIndKey);
                    }
                }
            }

            // Two schedule sources on one indicator, such as a weekday and a date_range trigger
            // both on 'pulse', are a hard error listing each conflicting indicator with its
            // triggers.
            var multipleScheduleTriggers = scheduleTriggersByIndicator
                .Where(kvp => kvp.Value.Count > 1)
                .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
                .Select(kvp => new { indicator_key = kvp.Key, triggers = kvp.Value.ToArray() })
                .ToArray();
            if (multipleScheduleTriggers.Length > 0)
            {
                result.ErrorCode = "SPEC_MULTIPLE_SCHEDULE_TRIGGERS";
                result.ErrorMessage = "Spec enthält mehrere Zeitplan-Trigger auf demselben indicator_key. Das ist nicht erlaubt, weil es zu uneindeutigen Timestamps/Semantik führt. Nutze genau eine Zeitplan-Quelle pro Indikator.";
                result.ErrorDetails = new
                {
                    conflicts = multipleScheduleTriggers,
                    fix = new
                    {
                        action = "Keep exactly one schedule trigger per indicator.",
                        steps = new object[]
                        {
                            new { step = 1, text = "Wähle pro indicator_key genau einen Trigger aus {schedule, weekday, date_range, simple}." },
                            new { step = 2, text = "Entferne die übrigen Zeitplan-Trigger (KI-Duplikate wie daily/weekday zusätzlich zu date_range)." },
                            new { step = 3, text = "Falls der DSL-Indikator stateful ist (ema/shift/rolling), stelle sicher, dass der verbleibende Zeitplan ein dichtes Zeit-Grid erzeugt (z.B. schedule='every_minute_in_backtest_range' oder From-To Minutenraster)." }
                        }
                    }
                };
                return result;
            }

            // Placeholder-host detection runs only when at least one DSL indicator exists and some
            // indicator hosts a schedule.
            var hasDslIndicators = indicatorDataSource.Values.Any(d => string.Equals(d.Kind, "dsl", StringComparison.OrdinalIgnoreCase));
            if (hasDslIndicators && scheduleHostIndicatorKeys.Count > 0)
            {
                var redundantScheduleHostKeys = scheduleHostIndicatorKeys
                    .Where(key =>
                    {
                        if (!indicatorDataSource.TryGetValue(key, out var meta))
                            return false;
                        // A data host on SPX_MINUTE or SPX_SECOND is redundant when it is neither
                        // a condition host nor the target of an indicator-to-indicator condition;
                        // any other data source is kept.
                        if (string.Equals(meta.Kind, "data", StringComparison.OrdinalIgnoreCase))
                        {
                            // data_source is trimmed and uppercased before the comparison, so '
                            // spx_minute' also matches.
                            var route = (meta.DataSource ?? "").Trim().ToUpperInvariant();
                            if (route is not ("SPX_MINUTE" or "SPX_SECOND"))
                                return false;
                            if (conditionDependentKeysForIndicatorCompare.Contains(key))
                                return false;
                            if (conditionIndicatorKeys.Contains(key))
                                return false;
                            return true;
                        }
                        // A constant-true DSL host counts as redundant only when another DSL
                        // indicator exists to take over its schedule and no condition trigger uses
                        // it.
                        if (string.Equals(meta.Kind, "dsl", StringComparison.OrdinalIgnoreCase) && constTrueDslIndicators.Contains(key))
                        {
                            var hasAlternativeDsl = indicatorDataSource.Any(kvp => !string.Equals(kvp.Key, key, StringComparison.OrdinalIgnoreCase) && string.Equals(kvp.Value.Kind, "dsl", StringComparison.OrdinalIgnoreCase));
                            if (!hasAlternativeDsl)
                                return false;
                            if (conditionIndicatorKeys.Contains(key))
                                return false;
                            if (conditionDependentKeysForIndicatorCompare.Contains(key))
                                return false;
                            return true;
                        }
                        return false;
                    })
                    .ToList();
                if (redundantScheduleHostKeys.Count > 0)
                {
                    // The suggested host is the first DSL-kind entry met while enumerating the
                    // indicator metadata map.
                    var fallbackDslKey = indicatorDataSource
                        .Where(kvp => string.Equals(kvp.Value.Kind, "dsl", StringComparison.OrdinalIgnoreCase))
                        .Select(kvp => kvp.Key)
                        .FirstOrDefault();
                    result.ErrorCode = "SPEC_REDUNDANT_SCHEDULE_HOST";
                    result.ErrorMessage = "Spec enthält einen redundanten Schedule-Host DataIndicator (typischer Placeholder). Lege den Zeitplan auf einen vorhandenen DSL-Indikator und entferne den extra Host.";
                    result.ErrorDetails = new
                    {
                        unused_indicator_keys = redundantScheduleHostKeys,
                        suggested_host_indicator_key = fallbackDslKey,
                        fix = new
                        {
                            action = "Move schedule trigger(s) to DSL indicator and remove placeholder data host.",
                            steps = new object[]
                            {
                                new { step = 1, text = "Wähle einen vorhandenen DSL-Indikator als schedule host (indicator_key)." },
                                new { step = 2, text = "Hänge schedule/weekday/date_range/simple Trigger an diesen host." },
                                new { step = 3, text = "Setze bei allen condition triggers dependent_indicator_key auf diesen host." },
                                new { step = 4, text = "Entferne den redundanten DataIndicator und seine Trigger aus dem Spec." }
                            }
                        }
                    };
                    return result;
                }
            }

            // If a gate indicator is a Bool eq(source INDICATOR pulse, 1), it's redundant: treat pulse_01 itself as the gate.
            if (redundantGateToPulseKey.Count > 0)
            {
                // Pairs are sorted by gate key and each gets a removal suggestion; the details
                // then carry all fix suggestions gathered so far, including pulse_01 wiring fixes.
                var pairs = redundantGateToPulseKey
                    .Select(kvp => new { gate_indicator_key = kvp.Key, pulse_indicator_key = kvp.Value })
                    .OrderBy(x => x.gate_indicator_key, StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                var suggestions = pairs
                    .Select(info => BuildRemoveRedundantGateFixSuggestion(info.gate_indicator_key, info.pulse_indicator_key))
                    .ToArray();

                foreach (var suggestion in suggestions)
                    fixSuggestions.Add(suggestion);

                result.ErrorCode = "SPEC_REDUNDANT_GATE_INDICATOR";
                result.ErrorMessage = "Spec enthält redundante Gate-Indikator(en): Bool-DSL eq(source(INDICATOR, field=pulseKey), 1). Das ist im SYSAFEN Spec-Contract nicht erlaubt/gewünscht. Verwende stattdessen den Pulse-Indikator direkt als Entry-Gate (schedule+condition auf demselben indicator_key) und entferne den Wrapper.";
                result.ErrorDetails = new
                {
                    redundant_gates = pairs,
                    fixes = fixSuggestions.ToArray()
                };
                return result;
            }

            // Exit detection by key, name and DSL indicator_key
            foreach (var trg in SYSAFEN_StrategySpecJsonReader.EnumerateArray(root, "triggers"))
            {
                // Fourth trigger pass: a trigger counts as an exit when its key starts with 'exit'
                // or contains '_exit', or its name contains 'exit', all case-insensitive.
                // 'exit_1530' and 'entry_exit' match; a key 'pre-exit' matches only if the name
                // does.
                var key = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "key") ?? "";
                var name = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "name") ?? "";
                var isExit = key.StartsWith("exit", StringComparison.OrdinalIgnoreCase)
                             || key.Contains("_exit", StringComparison.OrdinalIgnoreCase)
                             || name.Contains("exit", StringComparison.OrdinalIgnoreCase);

                var indKey = SYSAFEN_StrategySpecJsonReader.ReadString(trg, "indicator_key");
                // Flagged only when no leg group or leg uses dsl_exit_json and the trigger hangs
                // on a DSL indicator; an exit trigger on a data indicator passes.
                if (isExit && !legsUseDslExit && !string.IsNullOrWhiteSpace(indKey) && dslIndicatorKeys.Contains(indKey!))
                {
                    result.ValidationErrors.Add(new
                    {
                        field = "exit",
                        key,
                        error = "Exit darf im Spec nicht über DSL-Indikator+Trigger modelliert werden. Verwende stattdessen leg_groups[].dsl_exit_json oder legs[].dsl_exit_json (Bool-DSL, runtime-only).",
                        details = new
                        {
                            key,
                            name,
                            indicator_key = indKey,
                            hint = "Entferne den Exit-Indikator aus indicators[]/triggers[] und setze dsl_exit_json auf der LegGroup oder dem Leg."
                        }
                    });
                }
            }

            // Reached only when no hard error returned earlier; the collected field errors are
            // then wrapped into VALIDATION_ERROR together with all fix suggestions.
            if (result.ValidationErrors.Count > 0)
            {
                result.ErrorCode = "VALIDATION_ERROR";
                result.ErrorMessage = "Spec ist ungültig (Preflight). Nichts wurde geschrieben.";
                result.ErrorDetails = new
                {
                    validationErrors = result.ValidationErrors,
                    fixes = fixSuggestions.ToArray()
                };
            }

            // With no field errors ErrorCode stays null and IsOk is true, while warnings may still
            // be present.
            return result;
        }

        /// <summary>
        /// Matches Bool gates of the form eq(source INDICATOR with field k, 1) in either operand
        /// order, with operator 'eq' or '=='. On success the out value holds the trimmed k. It is
        /// reset to null before returning false because a TryGetIndicatorSourceKey call may have
        /// set it before IsConstOne rejected the other side.
        /// </summary>
        private static bool TryGetRedundantGateMapping(SYSAFEN_DslExpression expression, out string? referencedIndicatorKey)
        {
            referencedIndicatorKey = null;

            // eq(<indicator source>, const(1))  or eq(const(1), <indicator source>)
            if (expression is not SYSAFEN_DslBinaryExpression bin)
                return false;

            var op = (bin.Operator ?? "").Trim();
            if (!(string.Equals(op, "eq", StringComparison.OrdinalIgnoreCase) || string.Equals(op, "==", StringComparison.OrdinalIgnoreCase)))
                return false;

            if (TryGetIndicatorSourceKey(bin.Left, out referencedIndicatorKey) && IsConstOne(bin.Right))
                return true;

            if (TryGetIndicatorSourceKey(bin.Right, out referencedIndicatorKey) && IsConstOne(bin.Left))
                return true;

            referencedIndicatorKey = null;
            return false;
        }

        /// <summary>
        /// Accepts only a source node whose data source is INDICATOR (trimmed, any case) with a
        /// non-blank field; that field names the referenced indicator.
        /// </summary>
        private static bool TryGetIndicatorSourceKey(SYSAFEN_DslExpression expression, out string? key)
        {
            key = null;
            if (expression is not SYSAFEN_DslSourceExpression src)
                return false;

            var dataSource = (src.DataSource ?? "").Trim();
            if (!string.Equals(dataSource, "INDICATOR", StringComparison.OrdinalIgnoreCase))
                return false;

            if (string.IsNullOrWhiteSpace(src.Field))
                return false;

            key = src.Field!.Trim();
            return true;
        }

        /// <summary>
        /// Decimal comparison, so a constant written as 1.0 also counts as one.
        /// </summary>
        private static bool IsConstOne(SYSAFEN_DslExpression expression)
        {
            if (expression is not SYSAFEN_DslConstantExpression c) return false;
            return c.Value == 1m;
        }

        /// <summary>
        /// Builds the remedy for a redundant gate: delete the gate, move its triggers to the pulse,
        /// and upsert a canonical Equals-1 condition on the pulse. The upsert key derives from the
        /// sanitized gate key: gate 'Gate-A' gives 'auto_gate_a_pulse_condition_equals_1'.
        /// </summary>
        private static object BuildRemoveRedundantGateFixSuggestion(string gateIndicatorKey, string pulseIndicatorKey)
        {
            var safeGate = SanitizeKeyForSpec(gateIndicatorKey);
            return new
            {
                type = "FIX_REMOVE_REDUNDANT_GATE_INDICATOR",
                reason_code = "REDUNDANT_GATE_WRAPPER_EQ_INDICATOR_TO_1",
                gate_indicator_key = gateIndicatorKey,
                pulse_indicator_key = pulseIndicatorKey,
                steps = new[]
                {
                    "Remove the redundant gate indicator (Bool eq(pulse,1)).",
                    "Move all schedule/weekday/date_range triggers from gate -> pulse.",
                    "If there is a condition trigger on gate, replace it by a canonical pulse condition on the pulse indicator: condition='Equals', compare_to_value=true, target_value=1, dependent_indicator_key=pulse.",
                    "Avoid INDICATOR-source wrapper for pulse gates. The pulse indicator itself is the gate."
                },
                actions = new object[]
                {
                    new { action = "delete_indicator", indicator_key = gateIndicatorKey },
                    new { action = "rewrite_triggers", description = "Rewrite indicator_key and dependent_indicator_key from gate to pulse.", from_indicator_key = gateIndicatorKey, to_indicator_key = pulseIndicatorKey },
                    new
                    {
                        action = "ensure_pulse_condition",
                        description = "Ensure pulse has condition Equals 1.",
                        trigger_upsert = new
                        {
                            key = $"auto_{safeGate}_pulse_condition_equals_1",
                            type = "condition",
                            indicator_key = pulseIndicatorKey,
                            dependent_indicator_key = pulseIndicatorKey,
                            condition = "Equals",
                            compare_to_value = true,
                            target_value = 1,
                            min_offset_minutes = 1
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds the pulse_01 wiring fix. actions holds a dense schedule trigger, an Equals-1
        /// condition trigger, both or neither, depending on the two flags. Keys derive from the
        /// sanitized indicator key: 'Pulse 01' gives 'auto_pulse_01_condition_equals_1'. The
        /// condition names the same key as indicator and dependent indicator.
        /// </summary>
        private static object BuildPulse01FixSuggestion(string indicatorKey, bool includeDenseScheduleIfMissing, bool includeConditionEqualsOne, string reasonCode)
        {
            var safeKey = SanitizeKeyForSpec(indicatorKey);
            var fixes = new List<object>();

            // Optionally suggest a dense schedule on the pulse gate indicator.
            if (includeDenseScheduleIfMissing)
            {
                fixes.Add(new
                {
                    key = $"auto_{safeKey}_schedule",
                    type = "schedule",
                    schedule = "every_minute_in_backtest_range",
                    indicator_key = indicatorKey,
                    name = "Every Minute Grid",
                    min_gap_minutes = 3
                });
            }

            if (includeConditionEqualsOne)
            {
                fixes.Add(new
                {
                    key = $"auto_{safeKey}_condition_equals_1",
                    type = "condition",
                    indicator_key = indicatorKey,
                    dependent_indicator_key = indicatorKey,
                    condition = "Equals",
                    compare_to_value = true,
                    target_value = 1,
                    min_offset_minutes = 1
                });
            }

            return new
            {
                type = "FIX_PULSE_01_WIRING",
                reason_code = reasonCode,
                indicator_key = indicatorKey,
                steps = new[]
                {
                    "Attach schedule+condition to the SAME indicator_key (the pulse gate indicator).",
                    "Schedule alone provides timestamps; condition Equals 1 defines the entry gate."
                },
                actions = fixes.ToArray()
            };
        }


        private static object BuildDenseScheduleFixSuggestion(string indicatorKey, string reasonCode)
        {
            var safeKey = SanitizeKeyForSpec(indicatorKey);
            return new
            {
                type = "FIX_ADD_DENSE_SCHEDULE",
                reason_code = reasonCode,
                indicator_key = indicatorKey,
                steps = new[]
                {
                    "Stateful DSL requires a dense timestamp grid (minute-by-minute).",
                    "Add a schedule trigger with every_minute_in_backtest_range on the same indicator_key."
                },
                actions = new object[]
                {
                    new
                    {
                        key = $"auto_{safeKey}_schedule",
                        type = "schedule",
                        schedule = "every_minute_in_backtest_range",
                        indicator_key = indicatorKey,
                        name = "Every Minute Grid",
                        min_gap_minutes = 3
                    }
                }
            };
        }

        /// <summary>
        /// Lowercases letters and digits, turns any other character into '_', collapses runs of '_'
        /// and trims them from both ends: 'Gate-Key 1' becomes 'gate_key_1', and '--a--' becomes
        /// '__a__' and then 'a'. Blank input gives 'x'.
        /// </summary>
        private static string SanitizeKeyForSpec(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "x";
            var chars = value.Select(ch => char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : '_').ToArray();
            var s = new string(chars);
            // Replace collapses pairs only once per call, so the loop repeats until no '__' is
            // left: '____' becomes '__' and then '_'.
            while (s.Contains("__", StringComparison.Ordinal))
                s = s.Replace("__", "_", StringComparison.Ordinal);
            return s.Trim('_');
        }

        /// <summary>
        /// An EMA helper is an EMA with a positive period directly over source SPX_MINUTE without a
        /// field. An EMA over another source or over a source field, or an EMA nested inside a
        /// larger expression, is not a helper.
        /// </summary>
        private static bool IsEmaHelper(SYSAFEN_DslExpression expression)
        {
            if (expression is not SYSAFEN_DslEmaExpression ema)
                return false;

            if (ema.Expression is not SYSAFEN_DslSourceExpression baseSource)
                return false;

            var dataSource = (baseSource.DataSource ?? "").Trim().ToUpperInvariant();
            if (dataSource != "SPX_MINUTE")
                return false;

            // Only treat plain SPX_MINUTE EMA (without field) as helper.
            if (!string.IsNullOrWhiteSpace(baseSource.Field))
                return false;

            return ema.Period > 0;
        }

        /// <summary>
        /// Flattens the top-level chain of 'and' nodes into atoms, then counts distinct gates among
        /// the comparison atoms: each non-bound comparison is one gate, while &gt;= and &lt;=
        /// comparisons sharing a left-hand signature merge into one range gate. (x &gt;= 1) and (x
        /// &lt;= 5) and (y &gt; 0) gives ANDs=2, Atoms=3, BaseGates=1+1=2 and returns true; (x
        /// &gt;= 1) and (x &lt;= 5) alone gives BaseGates=1 and returns false.
        /// </summary>
        private static bool TryDetectCombinedGateDsl(SYSAFEN_DslExpression expression, out SYSAFEN_GateAnalysis analysis)
        {
            static bool IsAnd(string? op)
                => string.Equals(op?.Trim(), "and", StringComparison.OrdinalIgnoreCase);

            static bool IsComparison(string? op)
            {
                var normalized = (op ?? "").Trim().ToLowerInvariant();
                return normalized is "gt" or "lt" or "eq" or ">=" or "<=" or "==" or "!=" or "gte" or "lte" or "neq" or "<" or ">";
            }

            var andCount = 0;
            var atomCount = 0;
            var atomExpressions = new List<SYSAFEN_DslExpression>();
            void CollectAtoms(SYSAFEN_DslExpression expr)
            {
                // Only 'and' nodes are descended; an 'or' or any other node is one atom, so
                // comparisons under an 'or' are not counted as separate gates.
                if (expr is SYSAFEN_DslBinaryExpression binary && IsAnd(binary.Operator))
                {
                    andCount++;
                    CollectAtoms(binary.Left);
                    CollectAtoms(binary.Right);
                    return;
                }

                atomCount++;
                atomExpressions.Add(expr);
            }

            CollectAtoms(expression);

            var signatureBounds = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            var nonBoundAtoms = 0;

            foreach (var atomExpression in atomExpressions)
            {
                // Atoms that are not comparisons count in AtomCount but add no gate.
                if (atomExpression is not SYSAFEN_DslBinaryExpression comparison || !IsComparison(comparison.Operator))
                    continue;

                var signature = BuildShallowSignature(comparison.Left);
                var normalizedOp = (comparison.Operator ?? "").Trim().ToLowerInvariant();
                // Bounds are grouped by left-hand signature alone and the right-hand value is
                // ignored, so x >= 1 and x >= 2 also merge into one gate.
                if (normalizedOp is "gte" or ">=" or "lte" or "<=")
                {
                    if (!signatureBounds.TryGetValue(signature, out var bounds))
                    {
                        bounds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        signatureBounds[signature] = bounds;
                    }

                    bounds.Add(normalizedOp);
                }
                else
                {
                    nonBoundAtoms++;
                }
            }

            var boundPairs = signatureBounds.Count;
            var baseGateCount = nonBoundAtoms + boundPairs;
            analysis = new SYSAFEN_GateAnalysis(andCount, atomCount, baseGateCount);
            return baseGateCount >= 2;
        }

        /// <summary>
        /// Builds a key for a comparison's left-hand side. Source, pct_change, opening_range and
        /// session_value nodes include their parameters and recurse into their inner expression;
        /// any other node falls back to its type name, so two EMAs with different periods share one
        /// signature.
        /// </summary>
        private static string BuildShallowSignature(SYSAFEN_DslExpression expr)
        {
            if (expr is SYSAFEN_DslSourceExpression src)
            {
                var dataSource = (src.DataSource ?? "").Trim().ToUpperInvariant();
                var field = (src.Field ?? "").Trim().ToLowerInvariant();
                return $"source:{dataSource}|{field}";
            }
            if (expr is SYSAFEN_DslPctChangeExpression pct)
            {
                return $"pct_change:{BuildShallowSignature(pct.Expression)}|m={pct.Offset.Minutes ?? 0}|s={pct.Offset.Sessions ?? 0}";
            }
            if (expr is SYSAFEN_DslOpeningRangeExpression openingRange)
            {
                return $"opening_range:{BuildShallowSignature(openingRange.Expression)}|min={openingRange.Minutes}|mode={(openingRange.Mode ?? "").Trim().ToLowerInvariant()}";
            }
            if (expr is SYSAFEN_DslSessionValueExpression sessionValue)
            {
                return $"session_value:{(sessionValue.Mode ?? "").Trim().ToLowerInvariant()}|{BuildShallowSignature(sessionValue.Expression)}";
            }
            return expr.GetType().Name;
        }

        /// <summary>
        /// Recognises a DSL whose whole expression is one source node and returns a ready-made
        /// data-indicator object plus a message. SPX_MINUTE, SPX_SECOND and SPX_FLUCTUATION qualify
        /// only without a field; SPX_EMA and SPX_SMA only with a field, which becomes
        /// data_indicator_instance. Any other source, or a source wrapped in another expression,
        /// returns false.
        /// </summary>
        private static bool TryBuildDataIndicatorSpecSuggestionFromPureSourceDsl(
            SYSAFEN_DslSpec dslSpec,
            string indicatorKey,
            string? indicatorName,
            int accuracyMs,
            out object? suggestion,
            out string? rejectionReason)
        {
            suggestion = null;
            rejectionReason = null;

            if (dslSpec.Expression is not SYSAFEN_DslSourceExpression sourceExpr)
                return false;

            var dataSource = (sourceExpr.DataSource ?? "").Trim().ToUpperInvariant();
            // The data source is uppercased, so 'spx_minute' matches; a blank field is treated as
            // absent.
            var field = string.IsNullOrWhiteSpace(sourceExpr.Field) ? null : sourceExpr.Field!.Trim();

            if (dataSource is "SPX_MINUTE" or "SPX_SECOND")
            {
                if (field is not null)
                    return false;

                suggestion = new
                {
                    data_indicator = new
                    {
                        key = indicatorKey,
                        name = indicatorName,
                        kind = "data",
                        accuracy_ms = accuracyMs,
                        data_source = dataSource
                    }
                };
                rejectionReason =
                    $"Indicator '{indicatorKey}' ist nur source({dataSource}). Das muss im Spec ein DataIndicator sein.";
                return true;
            }

            if (dataSource is "SPX_EMA")
            {
                if (field is null)
                    return false;

                suggestion = new
                {
                    data_indicator = new
                    {
                        key = indicatorKey,
                        name = indicatorName,
                        kind = "data",
                        accuracy_ms = accuracyMs,
                        data_source = "SPX_EMA",
                        data_indicator_instance = field
                    },
                    interpretation = "SPX_EMA ema_20 bedeutet EMA20 auf Minutenbasis (20-Minuten-EMA), nicht '20 Tage'."
                };
                rejectionReason =
                    $"Indicator '{indicatorKey}' ist nur source(SPX_EMA, field='{field}'). Das muss im Spec ein DataIndicator sein.";
                return true;
            }

            if (dataSource is "SPX_SMA")
            {
                if (field is null)
                    return false;

                suggestion = new
                {
                    data_indicator = new
                    {
                        key = indicatorKey,
                        name = indicatorName,
                        kind = "data",
                        accuracy_ms = accuracyMs,
                        data_source = "SPX_SMA",
                        data_indicator_instance = field
                    }
                };
                rejectionReason =
                    $"Indicator '{indicatorKey}' ist nur source(SPX_SMA, field='{field}'). Das muss im Spec ein DataIndicator sein.";
                return true;
            }

            if (dataSource is "SPX_FLUCTUATION")
            {
                if (field is not null)
                    return false;

                suggestion = new
                {
                    data_indicator = new
                    {
                        key = indicatorKey,
                        name = indicatorName,
                        kind = "data",
                        accuracy_ms = accuracyMs,
                        data_source = "SPX_FLUCTUATION"
                    }
                };
                rejectionReason =
                    $"Indicator '{indicatorKey}' ist nur source(SPX_FLUCTUATION). Das muss im Spec ein DataIndicator sein.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scans for the first "DD:DD" window whose text parses as a time of day. The loop
        /// condition start + 4 &lt; trimmed.Length needs one character after the window, so a string that
        /// ends exactly in "HH:mm" (for example "entry 10:05") is not matched, while
        /// "entry_10:05_x" is. "25:00" is skipped by TimeOnly.TryParse and the scan moves on to the
        /// next position.
        /// </summary>
        internal static bool TryFindTimeOfDayPattern(string? text, out string hhmm)
        {
            // hhmm stays empty whenever the method returns false.
            hhmm = string.Empty;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            var trimmed = text.Trim();
            // Very small, dependency-free parser for "HH:mm" inside arbitrary strings.
            // Avoids Regex and keeps preflight deterministic.
            for (var start = 0; start + 4 < trimmed.Length; start++)
            {
                // Each step reads the five-character window start..start+4, so the last window
                // begins at Length-5: for 'entry 10:05' (length 11) start reaches 6 and reads
                // '10:05', and '10:05' on its own is read at start 0.
                var c0 = trimmed[start];
                var c1 = trimmed[start + 1];
                var c2 = trimmed[start + 2];
                var c3 = trimmed[start + 3];
                var c4 = trimmed[start + 4];

                if (!char.IsDigit(c0) || !char.IsDigit(c1) || c2 != ':' || !char.IsDigit(c3) || !char.IsDigit(c4))
                    continue;

                // The candidate is rebuilt from the five characters, so hhmm always has the form
                // DD:DD: 'a_09:30_b' yields '09:30'. A window such as '10:75' fails to parse and
                // the scan goes on, so a later valid time in the same text can still match.
                var candidate = $"{c0}{c1}:{c3}{c4}";

                // Validate range using parser
                if (TimeOnly.TryParse(candidate, out _))
                {
                    hhmm = candidate;
                    return true;
                }
            }

            return false;
        }
    }
}
