/*
 * Turns a parsed strategy spec into database writes for a strategy and its leg groups, legs,
 * indicators and triggers. Each entity is addressed by a spec key, which a key table maps to a
 * database id. ApplyAsync runs in fixed phases: a schema check; a chain of canonicalization steps
 * that each rewrite the spec's root JSON and re-parse it; preflight validation with up to two
 * auto-repair rounds; and one database transaction. Inside that transaction it upserts the
 * strategy, leg groups and legs, applies deletes or desired-state pruning, and then upserts
 * indicators and triggers. Mapped keys take the update path, unmapped keys are created and mapped,
 * and most failures come back as SYSAFEN_ToolResult error strings rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using MySql.Data.MySqlClient;
using DalvaRia.Specs;
using DalvaRia.Specs.Validation;
using DalvaRia.Tools;
using DalvaRia.Triggers;

namespace DalvaRia.Services;

/// <summary>
/// Apply einer strukturierten Strategy-Spec über die vorhandene DB-Domain (aiStrategy*).
/// Minimaler 1-Call Produktkern: apply_strategy_spec (idempotent via strategy.key/leg_group.key/leg.key/indicator.key/trigger.key).
/// </summary>
public sealed class SYSAFEN_StrategySpecApplyService
{
    /// <summary>
    /// Collaborators are injected once and shared by every call. These four readonly fields are the
    /// only fields, so all progress of one apply lives in locals of ApplyAsync.
    /// </summary>
    private readonly SYSAFEN_DatabaseService _databaseService;
    private readonly SYSAFEN_StrategySpecPreflightValidator _preflightValidator;
    private readonly SYSAFEN_StrategySpecParser _parser;
    private readonly ILogger<SYSAFEN_StrategySpecApplyService> _logger;

    public SYSAFEN_StrategySpecApplyService(
        SYSAFEN_DatabaseService databaseService,
        SYSAFEN_StrategySpecPreflightValidator preflightValidator,
        SYSAFEN_StrategySpecParser parser,
        ILogger<SYSAFEN_StrategySpecApplyService>? logger = null)
    {
        _databaseService = databaseService;
        _preflightValidator = preflightValidator;
        _parser = parser;
        // Without a logger the service logs to the no-op NullLogger, so the _logger calls below
        // need no null checks.
        _logger = logger ?? NullLogger<SYSAFEN_StrategySpecApplyService>.Instance;
    }

    /// <summary>
    /// Applies without a context, which has three effects. The message-driven canonicalizers get no
    /// user message. No strategy id is enforced. AllowDeletes reads as false, so delete lists and
    /// desired_state updates of mapped strategies are refused.
    /// </summary>
    public Task<string> ApplyAsync(SYSAFEN_StrategySpecV1 spec) => ApplyAsync(spec, context: null);

    /// <summary>
    /// The order of phases matters. The schema check comes first because later steps read and write
    /// the key table. Canonicalization precedes preflight so validation sees the rewritten spec.
    /// The enforced-id key is settled before the transaction opens, so strategyKey stays fixed
    /// during the transactional phase.
    /// </summary>
    public async Task<string> ApplyAsync(SYSAFEN_StrategySpecV1 spec, SYSAFEN_ApplyContext? context)
    {
        // phase names the step in progress and appears in log lines and in the APPLY_SPEC_FAILED
        // details. Each block below sets it before starting its work.
        var phase = "schema_check";
        try
        {
            // A failure here ends the call before the spec is touched. The catches map the two
            // known exception types to their own codes and anything else to INTERNAL_ERROR.
            await _databaseService.RequireMcpEntityKeyTableAsync();
        }
        catch (SYSAFEN_SchemaNotMigratedException ex)
        {
            _logger.LogError(ex, "apply_strategy_spec failed in phase={Phase} (schema not migrated)", phase);
            // The schema name from the exception goes into the details, so the caller can see
            // which schema lacks migration.
            return SYSAFEN_ToolResult.Error("SCHEMA_NOT_MIGRATED", ex.Message, new { schema = ex.SchemaName });
        }
        catch (SYSAFEN_DbConnectionFailedException ex)
        {
            _logger.LogError(ex, "apply_strategy_spec failed in phase={Phase} (db connection failed)", phase);
            return SYSAFEN_ToolResult.Error("DB_CONNECTION_FAILED", ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "apply_strategy_spec failed in phase={Phase}", phase);
            // Unknown exceptions still produce a result string, with the exception message passed
            // through as the error text.
            return SYSAFEN_ToolResult.Error("INTERNAL_ERROR", ex.Message);
        }
        // Kept apart from the preflight warnings so the success payload can report them in their
        // own arrays. They join the general warning list only after preflight has passed.
        var canonicalizationWarnings = new List<string>();
        var repairWarnings = new List<string>();
        try
        {
            // Canonicalization (best-effort, deterministic)
            var rootJsonForCanon = spec.RootRaw.GetRawText();
            // Every canonicalization step follows the same pattern. It serializes the current spec
            // root, lets one canonicalizer rewrite it, and adopts the result only if the
            // canonicalizer returns true and the parser accepts the new JSON. If either returns
            // false, the spec is unchanged and that step's warnings are dropped. Steps run in
            // sequence, each on the output of the ones before, so reordering them changes what
            // later steps see.
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeStrategyStartEndDatesToBacktestDates(rootJsonForCanon, out var canonJson, out var warnings1) &&
                _parser.TryParseV1(canonJson, out var canonSpec, out _, out _, out _))
            {
                // Reassigning spec is what carries this step's rewrite into the next one. Each
                // later step starts from spec.RootRaw of the latest adopted version.
                spec = canonSpec;
                foreach (var w in warnings1)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            // Re-reads the root from the possibly replaced spec rather than reusing the earlier
            // text. A rewrite adopted by the previous step is therefore not lost.
            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeStrategyFromToDatesToBacktestDates(rootJsonForCanon, out var canonJson2, out var warnings2) &&
                _parser.TryParseV1(canonJson2, out var canonSpec2, out _, out _, out _))
            {
                spec = canonSpec2;
                foreach (var w in warnings2)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRemoveZeroQuantityLegsAndPruneEmptyLegGroups(rootJsonForCanon, out var canonJson3, out var warnings3) &&
                _parser.TryParseV1(canonJson3, out var canonSpec3, out _, out _, out _))
            {
                spec = canonSpec3;
                foreach (var w in warnings3)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeEveryMinuteSchedule_FillDateRangeFromStrategy(rootJsonForCanon, out var canonJson4, out var warnings4) &&
                _parser.TryParseV1(canonJson4, out var canonSpec4, out _, out _, out _))
            {
                spec = canonSpec4;
                foreach (var w in warnings4)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(rootJsonForCanon, out var canonJson5, out var warnings5) &&
                _parser.TryParseV1(canonJson5, out var canonSpec5, out _, out _, out _))
            {
                spec = canonSpec5;
                foreach (var w in warnings5)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeWeekdaysArrayToWeekdayBitmask(rootJsonForCanon, out var canonJson6, out var warnings6) &&
                _parser.TryParseV1(canonJson6, out var canonSpec6, out _, out _, out _))
            {
                spec = canonSpec6;
                foreach (var w in warnings6)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            // One of the steps that also receive context?.UserMessage. With a null context, or a
            // context without a message, the canonicalizer is passed null for it.
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeLegGroupDteFromUserMessage(
                        rootJsonForCanon,
                        context?.UserMessage,
                        out var canonJson7,
                        out var warnings7) &&
                    _parser.TryParseV1(canonJson7, out var canonSpec7, out _, out _, out _))
            {
                spec = canonSpec7;
                foreach (var w in warnings7)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeStopLossTakeProfitFromUserMessage(
                        rootJsonForCanon,
                        context?.UserMessage,
                        out var canonJson9,
                        out var warnings9) &&
                    _parser.TryParseV1(canonJson9, out var canonSpec9, out _, out _, out _))
            {
                spec = canonSpec9;
                foreach (var w in warnings9)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            // Runs after the stop-loss/take-profit step even though its variables are numbered 8.
            // The numbers on canonJson/warnings variables do not reflect execution order.
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeScheduleOnlyPulse01_RemoveRedundantCondition(
                    rootJsonForCanon,
                    out var canonJson8,
                    out var warnings8) &&
                _parser.TryParseV1(canonJson8, out var canonSpec8, out _, out _, out _))
            {
                spec = canonSpec8;
                foreach (var w in warnings8)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeConditionTriggers_DefaultFireTypeMust(
                    rootJsonForCanon,
                    out var canonJson10,
                    out var warnings10) &&
                _parser.TryParseV1(canonJson10, out var canonSpec10, out _, out _, out _))
            {
                spec = canonSpec10;
                foreach (var w in warnings10)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(
                    rootJsonForCanon,
                    out var canonJson11,
                    out var warnings11) &&
                _parser.TryParseV1(canonJson11, out var canonSpec11, out _, out _, out _))
            {
                spec = canonSpec11;
                foreach (var w in warnings11)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeIndicators_DefaultNameFromKey(
                    rootJsonForCanon,
                    out var canonJson12,
                    out var warnings12) &&
                _parser.TryParseV1(canonJson12, out var canonSpec12, out _, out _, out _))
            {
                spec = canonSpec12;
                foreach (var w in warnings12)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRemoveUntriggeredDataIndicators(
                    rootJsonForCanon,
                    out var canonJson13,
                    out var warnings13) &&
                _parser.TryParseV1(canonJson13, out var canonSpec13, out _, out _, out _))
            {
                spec = canonSpec13;
                foreach (var w in warnings13)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_RemoveRedundantTimeHost(
                    rootJsonForCanon,
                    out var canonJson14,
                    out var warnings14) &&
                _parser.TryParseV1(canonJson14, out var canonSpec14, out _, out _, out _))
            {
                spec = canonSpec14;
                foreach (var w in warnings14)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            // Canonicalization (best-effort): einzelne Wochentags-Indikatoren → ein Indikator mit debug_outputs.
            // Nur wenn die user_message explizit einen einzelnen Indikator mit Debug-Reihen verlangt (keine Änderung für andere Specs).
            if (ShouldPreferSingleIntradayIndicatorWithDebugOutputs(context?.UserMessage)
                && SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_ConsolidateWeekdayIndicatorsToDebugOutputs(
                    rootJsonForCanon,
                    out var canonJson15,
                    out var warnings15) &&
                _parser.TryParseV1(canonJson15, out var canonSpec15, out _, out _, out _))
            {
                spec = canonSpec15;
                foreach (var w in warnings15)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_RemoveRedundantClockHostDsl(
                    rootJsonForCanon,
                    out var canonJson16,
                    out var warnings16) &&
                _parser.TryParseV1(canonJson16, out var canonSpec16, out _, out _, out _))
            {
                spec = canonSpec16;
                foreach (var w in warnings16)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeIntradayBucketStat_DebugOutputs_MainShouldNotBeSingleWeekday(
                    rootJsonForCanon,
                    out var canonJson17,
                    out var warnings17) &&
                _parser.TryParseV1(canonJson17, out var canonSpec17, out _, out _, out _))
            {
                spec = canonSpec17;
                foreach (var w in warnings17)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantScheduleHosts(
                    rootJsonForCanon,
                    out var canonJson18,
                    out var warnings18) &&
                _parser.TryParseV1(canonJson18, out var canonSpec18, out _, out _, out _))
            {
                spec = canonSpec18;
                foreach (var w in warnings18)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit(
                    rootJsonForCanon,
                    out var canonJson19,
                    out var warnings19) &&
                _parser.TryParseV1(canonJson19, out var canonSpec19, out _, out _, out _))
            {
                spec = canonSpec19;
                foreach (var w in warnings19)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeAlwaysWhenIndicatorTrue_UseMinuteGrid(
                    rootJsonForCanon,
                    out var canonJson20,
                    out var warnings20) &&
                _parser.TryParseV1(canonJson20, out var canonSpec20, out _, out _, out _))
            {
                spec = canonSpec20;
                foreach (var w in warnings20)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeDefaultStopLossUseHigh(
                    rootJsonForCanon,
                    out var canonJson21,
                    out var warnings21) &&
                _parser.TryParseV1(canonJson21, out var canonSpec21, out _, out _, out _))
            {
                spec = canonSpec21;
                foreach (var w in warnings21)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeSingleEntryIndicator_RemoveRedundantMinuteHost(
                    rootJsonForCanon,
                    out var canonJson22,
                    out var warnings22) &&
                _parser.TryParseV1(canonJson22, out var canonSpec22, out _, out _, out _))
            {
                spec = canonSpec22;
                foreach (var w in warnings22)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }

            rootJsonForCanon = spec.RootRaw.GetRawText();
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeFixExitCrossDown(
                    rootJsonForCanon,
                    out var canonJson23,
                    out var warnings23) &&
                _parser.TryParseV1(canonJson23, out var canonSpec23, out _, out _, out _))
            {
                spec = canonSpec23;
                foreach (var w in warnings23)
                {
                    canonicalizationWarnings.Add(w);
                    _logger.LogInformation("Spec canonicalized: {Warning}", w);
                }
            }
        }
        catch (Exception ex)
        {
            // A throw anywhere in the chain skips the remaining steps but keeps every rewrite
            // adopted so far, along with its collected warnings. The failure is logged as a
            // warning and the call continues into preflight with that spec.
            _logger.LogWarning(ex, "apply_strategy_spec: canonicalization failed (best-effort), continuing with preflight. strategy_key={StrategyKey}", spec.Strategy.Key);
        }

        phase = "preflight";
        // Preflight runs on the canonicalized spec. A failure here does not end the call yet,
        // because the repair loop below gets up to two rounds to fix it.
        var preflight = _preflightValidator.Validate(spec);
        if (!preflight.IsOk)
        {
            // Auto-repair (best-effort): apply known fix_suggestions deterministically, then re-validate.
            // Bounded attempts to avoid loops.
            for (var attempt = 1; attempt <= 2 && !preflight.IsOk; attempt++)
            {
                // Each round hands the latest failing preflight result to the auto-repair,
                // re-parses the repaired JSON and validates again. The loop stops early when no
                // repair applies or the repaired JSON fails to parse, keeping spec and preflight
                // from the last good round. Example: a spec that passes after one repair leaves
                // after a single round with its repair warnings recorded. One that still fails
                // after two rounds falls through to the error below.
                if (!SYSAFEN_StrategySpecAutoRepair.TryApplyFixSuggestions(spec, preflight, out var repairedJson, out var repairWarn))
                    break;
                if (!_parser.TryParseV1(repairedJson, out var repairedSpec, out _, out _, out _))
                    break;

                foreach (var w in repairWarn)
                {
                    // Repair warnings go into repairWarnings for the payload and, once preflight
                    // passes, into the general warnings.
                    repairWarnings.Add(w);
                }

                spec = repairedSpec;
                preflight = _preflightValidator.Validate(spec);
            }

            // Apart from the schema check, nothing has touched the database yet, so the error
            // needs no rollback. The collected canonicalization and repair warnings are not
            // included in the error.
            if (!preflight.IsOk)
            {
                _logger.LogWarning(
                    "apply_strategy_spec preflight failed: code={Code} strategy_key={StrategyKey}",
                    preflight.ErrorCode ?? "VALIDATION_ERROR",
                    spec.Strategy.Key);

                // Error code and message fall back to generic values when the validator leaves
                // them null. ErrorDetails is passed through unchanged.
                return SYSAFEN_ToolResult.Error(
                    preflight.ErrorCode ?? "VALIDATION_ERROR",
                    preflight.ErrorMessage ?? "Spec ist ungültig (Preflight). Nichts wurde geschrieben.",
                    preflight.ErrorDetails);
            }
        }

        // Repair and canonicalization warnings are merged only after preflight passes. Error
        // results never carry them.
        foreach (var w in repairWarnings.Concat(canonicalizationWarnings))
            preflight.Warnings.Add(w);

        // warnings refers to preflight.Warnings itself. Every later warnings.Add, such as the
        // auto-heal and pruning notices, lands in the same list that now also holds the repair and
        // canonicalization warnings.
        var warnings = preflight.Warnings;
        var warningObjects = preflight.WarningObjects;
        // Normalizes apply_mode to trimmed lower case. Null or whitespace becomes "merge", and "
        // Desired_State " becomes "desired_state". Only "desired_state" is compared against below,
        // so any other value behaves like merge.
        var applyMode = (spec.ApplyMode ?? "merge").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(applyMode)) applyMode = "merge";

        // Strategy-Key ist User-sichtbar. MCP-Keys werden in der Symbol-Tabelle *_mcp_entity_key gespeichert.
        // Bei erzwungener Strategy-ID erzeugen wir (wenn nötig) einen Key aus der ID (strategy_<id>).
        var strategyKey = spec.Strategy.Key;
        // When the context pins a strategy id, the spec's strategy.key is replaced by the key
        // mapped to that id. Example: EnforcedStrategyId 42 with no mapping yields the key
        // "strategy_42", which is mapped to 42 here. The lookup inside the transaction then finds
        // id 42.
        if (context?.EnforcedStrategyId is > 0)
        {
            // This lookup and the upsert below are called without a transaction argument. Both run
            // before the transaction scope is opened.
            var existingKey = await _databaseService.GetMcpEntityKeyByIdAsync("strategy", 0, context.EnforcedStrategyId.Value);
            if (string.IsNullOrWhiteSpace(existingKey))
            {
                existingKey = $"strategy_{context.EnforcedStrategyId.Value}";
                await _databaseService.UpsertMcpEntityKeyAsync("strategy", 0, existingKey, context.EnforcedStrategyId.Value);
            }

            strategyKey = existingKey;
        }

        // Every entity write below passes tx, and tx.Commit is reached only at the end of the try
        // block. Error results returned inside this block leave before the commit, and only the
        // catch calls Rollback explicitly.
        await using (var txScope = await _databaseService.BeginUserTransactionScopeAsync(System.Data.IsolationLevel.ReadCommitted))
        {
            MySqlTransaction tx = txScope.Transaction;
            try
            {
                phase = "upsert_strategy";
                // Resolves the strategy key at scope 0 inside the transaction. Null means the key
                // has no mapping, which leads to the create path further down.
                var strategyId = await _databaseService.GetMcpEntityIdByKeyAsync("strategy", 0, strategyKey, tx);
                var strategyCreated = false;
                var strategyUpdated = false;

                var strategyName = spec.Strategy.Name;
                var strategySymbol = spec.Strategy.Symbol;
                var backtestStartDate = spec.Strategy.BacktestStartDate;
                var backtestEndDate = spec.Strategy.BacktestEndDate;
                var tradeFee = spec.Strategy.TradeFee;
                var useMargin = spec.Strategy.UseMargin;
                var marginValue = spec.Strategy.MarginValue;
                var recordTimeseries = spec.Strategy.RecordTimeseries;

                // Replaced on every path that continues. An existing strategy gets its merged
                // config; a healed or new strategy gets a fresh config built from the spec.
                var configJson = "{}";

                // Semantik-Regel: desired_state ist bei Updates nur zulässig wenn allow_deletes explizit true ist.
                if (strategyId is not null && applyMode == "desired_state")
                {
                    // For a key that is already mapped, desired_state is refused unless
                    // AllowDeletes is true. For a key without a mapping this check does not apply.
                    if (!(context?.AllowDeletes ?? false))
                    {
                        return SYSAFEN_ToolResult.Error(
                            "POLICY_DENIED",
                            "apply_mode='desired_state' ist für Updates nur erlaubt, wenn allow_deletes=true (expliziter Lösch-Intent).",
                            new { apply_mode = applyMode, strategy_key = strategyKey, strategy_id = strategyId.Value });
                    }
                }

                // Für Updates: Config aus der bestehenden Strategy holen und nur die spezifizierten Felder ersetzen
                if (strategyId is not null)
                {
                    var existingStrategyId = strategyId.Value;
                    // Reads the strategy row within the transaction. Null means the key table
                    // points at an id whose strategy row no longer exists.
                    var existingStrategy = await _databaseService.GetStrategyByIdAsync(existingStrategyId, tx);

                    if (existingStrategy is null)
                    {
                        // Stale mapping: key exists but referenced strategy no longer exists (often after manual deletion by user).
                        // Healing-Regel: wenn strategy.name und strategy.symbol gesetzt sind, legen wir eine frische Strategy an und
                        // mappen den Key still um. Andernfalls bleibt das stale Mapping als Fehler sichtbar.
                        if (!string.IsNullOrWhiteSpace(strategyName) && !string.IsNullOrWhiteSpace(strategySymbol))
                        {
                            // Built from the spec alone, since there is no stored config to merge.
                            // Fields the spec omits are written as JSON null. backtestStartDate
                            // and backtestEndDate keep their camelCase names while the rest use
                            // snake_case, matching the keys the merge branch writes.
                            var freshConfigJson = JsonSerializer.Serialize(new
                            {
                                backtestStartDate,
                                backtestEndDate,
                                trade_fee = tradeFee,
                                use_margin = useMargin,
                                margin_value = marginValue,
                                record_timeseries = recordTimeseries
                            });

                            // Name and symbol are trimmed and the symbol upper-cased, as on the
                            // normal create path. The existing key is then re-pointed to the new
                            // id with tx.
                            var freshStrategyId = await _databaseService.CreateStrategyAsync(
                                strategyName.Trim(),
                                strategySymbol.Trim().ToUpperInvariant(),
                                freshConfigJson,
                                tx);

                            // Key zeigt jetzt auf die neue Strategie.
                            await _databaseService.UpsertMcpEntityKeyAsync("strategy", 0, strategyKey, freshStrategyId, tx);

                            // Setting strategyCreated prevents the update branch below from
                            // running on the fresh row, and counts the row as one creation.
                            strategyId = freshStrategyId;
                            configJson = freshConfigJson;
                            strategyCreated = true;
                            strategyUpdated = false;
                            // Recorded as a warning so the caller learns that the key now points
                            // to a different id than before.
                            warnings.Add($"Stale strategy mapping auto-healed: strategy_key='{strategyKey}' mapped_id={existingStrategyId} -> new_id={freshStrategyId}.");
                        }
                        else
                        {
                            // Without a name and a symbol no replacement row can be created, so
                            // the call stops. The details list two options for the caller.
                            return SYSAFEN_ToolResult.Error(
                                "STALE_STRATEGY_MAPPING",
                                "Strategy key ist gemappt, aber die referenzierte Strategie existiert nicht mehr (stale mapping).",
                                new { strategy_key = strategyKey, mapped_id = existingStrategyId, options = new[] { "use_new_strategy_key", "delete_mapping" } });
                        }
                    }
                    else
                    {
                        // Keys are case-insensitive, so a stored "Trade_Fee" and the spec's
                        // "trade_fee" address one entry. The spec value then replaces the stored
                        // value but keeps the stored spelling of the key.
                        var configDict = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

                        // Existierende Config als Basis parsen (falls vorhanden)
                        if (!string.IsNullOrWhiteSpace(existingStrategy.ConfigJson))
                        {
                            try
                            {
                                // Stored values are kept as JsonElement and serialized back
                                // unchanged, so config keys this method does not know survive an
                                // update. Invalid JSON, or JSON that is not an object, throws and
                                // is swallowed by the empty catch. A literal null is skipped by
                                // the check below. Either way the merge starts from an empty
                                // dictionary.
                                var existingConfig = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(existingStrategy.ConfigJson);
                                if (existingConfig is not null)
                                {
                                    foreach (var kvp in existingConfig)
                                    {
                                        configDict[kvp.Key] = kvp.Value;
                                    }
                                }
                            }
                            catch
                            {
                                // Falls ConfigJson nicht valide ist, ignorieren wir es
                            }
                        }

                        // Nur die Felder überschreiben, die in der neuen Spec NICHT null sind
                        if (!string.IsNullOrWhiteSpace(backtestStartDate))
                            configDict["backtestStartDate"] = backtestStartDate;
                        // Example: stored {"trade_fee":1.5,"use_margin":true} plus a spec with
                        // trade_fee 2 and no use_margin gives {"trade_fee":2,"use_margin":true}.
                        // Blank date strings count as absent, so they leave the stored dates in
                        // place.
                        if (!string.IsNullOrWhiteSpace(backtestEndDate))
                            configDict["backtestEndDate"] = backtestEndDate;
                        if (tradeFee.HasValue)
                            configDict["trade_fee"] = tradeFee.Value;
                        if (useMargin.HasValue)
                            configDict["use_margin"] = useMargin.Value;
                        if (marginValue.HasValue)
                            configDict["margin_value"] = marginValue.Value;
                        if (recordTimeseries.HasValue)
                            configDict["record_timeseries"] = recordTimeseries.Value;

                        // Serializes the merged dictionary. Its values are a mix of JsonElement
                        // from the stored config and plain values from the spec.
                        configJson = JsonSerializer.Serialize(configDict);
                    }
                }
                else
                {
                    // Neue Strategy: alle Felder in configJson setzen
                    configJson = JsonSerializer.Serialize(new
                    {
                        backtestStartDate,
                        backtestEndDate,
                        trade_fee = tradeFee,
                        use_margin = useMargin,
                        margin_value = marginValue,
                        record_timeseries = recordTimeseries
                    });
                }

                // Runs for a mapped strategy whose row still exists; the healed case is excluded
                // because its row was just created from the same values. Blank name or symbol
                // becomes null. Here the name is passed untrimmed and the symbol upper-cased but
                // not trimmed. The call's boolean result becomes strategyUpdated.
                if (strategyId is not null && !strategyCreated)
                {
                    strategyUpdated = await _databaseService.UpdateStrategyAsync(
                        strategyId.Value,
                        string.IsNullOrWhiteSpace(strategyName) ? null : strategyName,
                        string.IsNullOrWhiteSpace(strategySymbol) ? null : strategySymbol.ToUpperInvariant(),
                        configJson,
                        tx);
                }
                else if (strategyId is null)
                {
                    // Name and symbol are checked only when no mapping exists, since an update may
                    // omit both.
                    if (string.IsNullOrWhiteSpace(strategyName))
                        return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "strategy.name ist Pflicht beim Erstellen (bei Upsert ohne existierendes Mapping).");
                    if (string.IsNullOrWhiteSpace(strategySymbol))
                        return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "strategy.symbol ist Pflicht beim Erstellen (bei Upsert ohne existierendes Mapping).");

                    // The strategy row and its key mapping are both written with tx. A repeated
                    // apply with the same key therefore finds this id and takes the update path.
                    strategyId = await _databaseService.CreateStrategyAsync(strategyName.Trim(), strategySymbol.Trim().ToUpperInvariant(), configJson, tx);
                    // Key auf die neue ID mappen.
                    await _databaseService.UpsertMcpEntityKeyAsync("strategy", 0, strategyKey, strategyId.Value, tx);
                    strategyCreated = true;
                }

                // Collects key/id pairs per entity type for the success payload. Each section is
                // added once its phase has finished.
                var entities = new Dictionary<string, object>();
                entities["strategy"] = new { key = strategyKey, id = strategyId.Value };
                // Counters run across all entity types. Updates are counted only when the database
                // method returns true, so an update call returning false adds nothing.
                var createdCount = strategyCreated ? 1 : 0;
                var updatedCount = strategyUpdated ? 1 : 0;

                phase = "upsert_leg_groups";
                // Holds only leg groups from this spec. Legs resolve group_key solely through this
                // map, so a leg cannot join a group that exists in the database but is absent from
                // the spec.
                var legGroupIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                foreach (var lg in spec.LegGroups)
                {
                    var legGroupElement = lg.Raw;
                    var legGroupKey = lg.Key;
                    var legGroupName = lg.Name;

                    // Leg-group keys are looked up with the strategy id as scope, whereas the
                    // strategy key itself uses scope 0.
                    var existingLgId = await _databaseService.GetMcpEntityIdByKeyAsync("leg_group", strategyId.Value, legGroupKey, tx);
                    if (existingLgId is not null)
                    {
                        // The early exit may come as early_exit_ms or early_exit_time. A value the
                        // reader rejects stops the apply with the reader's message, prefixed by
                        // the group key.
                        if (!SYSAFEN_StrategySpecJsonReader.TryReadMsOfDay(legGroupElement, "early_exit_ms", "early_exit_time", out var earlyMs, out var earlyErr))
                        {
                            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"LegGroup '{legGroupKey}': {earlyErr}");
                        }

                        // Optional fields are passed as read, null where absent, along with the
                        // clear_* flags, which default to false. When clear_dsl_exit is true,
                        // dsl_exit_json is not read and null is passed with the flag set. Unlike
                        // creation, quantity gets no default here.
                        var ok = await _databaseService.UpdateLegGroupAsync(
                            existingLgId.Value,
                            string.IsNullOrWhiteSpace(legGroupName) ? null : legGroupName,
                            SYSAFEN_StrategySpecJsonReader.ReadInt(legGroupElement, "quantity"),
                            SYSAFEN_StrategySpecJsonReader.ReadInt(legGroupElement, "min_dte_days"),
                            SYSAFEN_StrategySpecJsonReader.ReadInt(legGroupElement, "max_dte_days"),
                            SYSAFEN_StrategySpecJsonReader.ReadDecimal(legGroupElement, "stop_loss_pct"),
                            SYSAFEN_StrategySpecJsonReader.ReadDecimal(legGroupElement, "take_profit_pct"),
                            SYSAFEN_StrategySpecJsonReader.ReadBool(legGroupElement, "stop_loss_use_high"),
                            earlyMs,
                            SYSAFEN_StrategySpecJsonReader.ReadDecimal(legGroupElement, "slippage"),
                            (SYSAFEN_StrategySpecJsonReader.ReadBool(legGroupElement, "clear_dsl_exit") ?? false)
                                ? null
                                : ReadAndNormalizeDslExitConfigJson(legGroupElement, $"LegGroup '{legGroupKey}'"),
                            SYSAFEN_StrategySpecJsonReader.ReadBool(legGroupElement, "clear_min_dte") ?? false,
                            SYSAFEN_StrategySpecJsonReader.ReadBool(legGroupElement, "clear_max_dte") ?? false,
                            SYSAFEN_StrategySpecJsonReader.ReadBool(legGroupElement, "clear_stop_loss") ?? false,
                            SYSAFEN_StrategySpecJsonReader.ReadBool(legGroupElement, "clear_take_profit") ?? false,
                            SYSAFEN_StrategySpecJsonReader.ReadBool(legGroupElement, "clear_stop_loss_use_high") ?? false,
                            SYSAFEN_StrategySpecJsonReader.ReadBool(legGroupElement, "clear_early_exit") ?? false,
                            SYSAFEN_StrategySpecJsonReader.ReadBool(legGroupElement, "clear_slippage") ?? false,
                            SYSAFEN_StrategySpecJsonReader.ReadBool(legGroupElement, "clear_dsl_exit") ?? false,
                            tx);
                        // The id is recorded even when the update returns false, so legs can still
                        // reference the group by key.
                        if (ok) updatedCount++;
                        legGroupIds[legGroupKey] = existingLgId.Value;
                    }
                    else
                    {
                        // A name is required only when creating. The update branch passes null for
                        // a blank name.
                        if (string.IsNullOrWhiteSpace(legGroupName))
                        {
                            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"LegGroup '{legGroupKey}' hat keinen name (Pflicht beim Erstellen).");
                        }

                        if (!SYSAFEN_StrategySpecJsonReader.TryReadMsOfDay(legGroupElement, "early_exit_ms", "early_exit_time", out var earlyMs, out var earlyErr))
                        {
                            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"LegGroup '{legGroupKey}': {earlyErr}");
                        }

                        // Creation-only defaults: quantity 1 and stop_loss_use_high false. The
                        // clear_* flags are not read here. If normalizing dsl_exit_json throws,
                        // the outer catch reports APPLY_SPEC_FAILED with phase upsert_leg_groups.
                        var createdId = await _databaseService.CreateLegGroupAsync(
                            strategyId.Value,
                            legGroupName,
                            SYSAFEN_StrategySpecJsonReader.ReadInt(legGroupElement, "quantity") ?? 1,
                            SYSAFEN_StrategySpecJsonReader.ReadInt(legGroupElement, "min_dte_days"),
                            SYSAFEN_StrategySpecJsonReader.ReadInt(legGroupElement, "max_dte_days"),
                            SYSAFEN_StrategySpecJsonReader.ReadDecimal(legGroupElement, "stop_loss_pct"),
                            SYSAFEN_StrategySpecJsonReader.ReadDecimal(legGroupElement, "take_profit_pct"),
                            SYSAFEN_StrategySpecJsonReader.ReadBool(legGroupElement, "stop_loss_use_high") ?? false,
                            earlyMs,
                            SYSAFEN_StrategySpecJsonReader.ReadDecimal(legGroupElement, "slippage"),
                            ReadAndNormalizeDslExitConfigJson(legGroupElement, $"LegGroup '{legGroupKey}'"),
                            tx);

                        // Maps the new id to the key with tx, so a later apply of the same key
                        // takes the update path.
                        await _databaseService.UpsertMcpEntityKeyAsync("leg_group", strategyId.Value, legGroupKey, createdId, tx);
                        createdCount++;
                        legGroupIds[legGroupKey] = createdId;
                    }
                }

                entities["leg_groups"] = legGroupIds.Select(kvp => new { key = kvp.Key, id = kvp.Value }).ToArray();

                phase = "upsert_legs";
                var legIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

                // Legs sind abhängig voneinander (depend_leg_key referenziert die Id eines anderen Leg).
                // Daher werden sie schrittweise aufgelöst: persistiert werden Legs, deren depend_leg_key bereits in legIds steht,
                // bis nichts mehr bleibt oder kein Fortschritt mehr möglich ist.
                var legsRemaining = spec.Legs.Select(l => l.Raw).ToList();

                // Counts passes over the remaining legs. Every pass that does not return removes
                // at least one leg, so there are never more passes than starting legs. The 5000
                // cap can therefore trip only with more than 5000 legs.
                var iterations = 0;
                while (legsRemaining.Count > 0)
                {
                    if (++iterations > 5000) // Safety cap.
                    {
                        return SYSAFEN_ToolResult.Error("INTERNAL_ERROR", "Leg-Auflösung hat zu viele Iterationen (möglicher Zyklus in depend_leg_key).");
                    }

                    var progressed = false;

                    // Walks backwards so RemoveAt(idx) does not shift positions still to be
                    // visited. Example: remaining [A, B] where B depends on A. In the first pass,
                    // B at index 1 is skipped because A has no id yet, then A at index 0 is
                    // persisted and removed. In the second pass, B finds A in legIds and is
                    // persisted, emptying the list.
                    for (var idx = legsRemaining.Count - 1; idx >= 0; idx--)
                    {
                        var legElement = legsRemaining[idx];
                        var legKey = SYSAFEN_StrategySpecJsonReader.ReadString(legElement, "key");
                        var groupKey = SYSAFEN_StrategySpecJsonReader.ReadString(legElement, "group_key");

                        // Key and group checks come before the dependency check, so a malformed
                        // leg fails immediately even if it would otherwise have been deferred.
                        if (string.IsNullOrWhiteSpace(legKey) || string.IsNullOrWhiteSpace(groupKey))
                        {
                            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "legs[].key und legs[].group_key sind Pflicht.");
                        }

                        // Only leg groups upserted from this spec are known here.
                        if (!legGroupIds.TryGetValue(groupKey, out var legGroupId))
                        {
                            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Leg '{legKey}' referenziert unbekannte group_key '{groupKey}'.");
                        }

                        var criterionName = SYSAFEN_StrategySpecJsonReader.ReadString(legElement, "criterion_name");
                        var dependLegKey = SYSAFEN_StrategySpecJsonReader.ReadString(legElement, "depend_leg_key");

                        // Criteria whose name contains "Leg to Leg" or "Leg-to-Leg" require a
                        // reference leg. Other criteria may still carry depend_leg_key, which is
                        // then resolved the same way.
                        if (IsLegDependencyCriterion(criterionName) && string.IsNullOrWhiteSpace(dependLegKey))
                        {
                            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR",
                                $"Leg '{legKey}': criterion_name='{criterionName}' benötigt 'depend_leg_key' (Key des Referenz-Legs).");
                        }

                        long? dependLegId = null;
                        if (!string.IsNullOrWhiteSpace(dependLegKey))
                        {
                            // The reference must be a leg from this spec persisted earlier in this
                            // pass or in a previous one. A key that exists only in the database,
                            // or a leg that depends on itself, never resolves and ends in the
                            // unresolved-references error.
                            if (!legIds.TryGetValue(dependLegKey, out var resolvedDependId))
                            {
                                continue; // Abhängigkeit noch nicht aufgelöst: im nächsten Durchlauf erneut versuchen.
                            }

                            dependLegId = resolvedDependId;
                        }

                        // Existing legs are found by key within this strategy's scope. legGroupId
                        // is not passed to the update call, so group_key only decides which group
                        // a newly created leg joins.
                        var existingLegId = await _databaseService.GetMcpEntityIdByKeyAsync("leg", strategyId.Value, legKey, tx);
                        if (existingLegId is not null)
                        {
                            var executionRaw = SYSAFEN_StrategySpecJsonReader.ReadString(legElement, "execution_type");
                            var optionRaw = SYSAFEN_StrategySpecJsonReader.ReadString(legElement, "option_type");

                            string? execution = null;
                            // On update, execution_type and option_type are optional: when absent,
                            // null is passed. A value that is present but unrecognized is
                            // rejected. Example: "short" becomes "Sell", while "hold" returns
                            // VALIDATION_ERROR.
                            if (executionRaw is not null)
                            {
                                execution = NormalizeLegExecutionType(executionRaw);
                                if (execution is null)
                                {
                                    return SYSAFEN_ToolResult.Error(
                                        "VALIDATION_ERROR",
                                        $"Leg '{legKey}': execution_type ist ungültig. Erlaubt: Buy|Sell (Aliases: LONG|SHORT).",
                                        new { leg = legKey, execution_type = executionRaw });
                                }
                            }

                            string? option = null;
                            if (optionRaw is not null)
                            {
                                option = NormalizeLegOptionType(optionRaw);
                                if (option is null)
                                {
                                    return SYSAFEN_ToolResult.Error(
                                        "VALIDATION_ERROR",
                                        $"Leg '{legKey}': option_type ist ungültig. Erlaubt: P|C (Aliases: PUT|CALL).",
                                        new { leg = legKey, option_type = optionRaw });
                                }
                            }

                            // As with leg groups, absent fields pass as null, clear_* flags
                            // default to false, and clear_dsl_exit true skips reading
                            // dsl_exit_json. clear_depend_leg is a separate flag; dependLegId is
                            // null whenever depend_leg_key is blank.
                            var ok = await _databaseService.UpdateLegAsync(
                                existingLegId.Value,
                                execution,
                                option,
                                criterionName,
                                SYSAFEN_StrategySpecJsonReader.ReadDecimal(legElement, "criterion_value1"),
                                SYSAFEN_StrategySpecJsonReader.ReadDecimal(legElement, "criterion_value2"),
                                SYSAFEN_StrategySpecJsonReader.ReadBool(legElement, "highest_in_range"),
                                dependLegId,
                                SYSAFEN_StrategySpecJsonReader.ReadDecimal(legElement, "stop_loss_pct"),
                                SYSAFEN_StrategySpecJsonReader.ReadDecimal(legElement, "take_profit_pct"),
                                SYSAFEN_StrategySpecJsonReader.ReadBool(legElement, "stop_loss_use_high"),
                                SYSAFEN_StrategySpecJsonReader.ReadDecimal(legElement, "slippage"),
                                (SYSAFEN_StrategySpecJsonReader.ReadBool(legElement, "clear_dsl_exit") ?? false)
                                    ? null
                                    : ReadAndNormalizeDslExitConfigJson(legElement, $"Leg '{legKey}'"),
                                SYSAFEN_StrategySpecJsonReader.ReadBool(legElement, "clear_depend_leg") ?? false,
                                SYSAFEN_StrategySpecJsonReader.ReadBool(legElement, "clear_stop_loss") ?? false,
                                SYSAFEN_StrategySpecJsonReader.ReadBool(legElement, "clear_take_profit") ?? false,
                                SYSAFEN_StrategySpecJsonReader.ReadBool(legElement, "clear_stop_loss_use_high") ?? false,
                                SYSAFEN_StrategySpecJsonReader.ReadBool(legElement, "clear_slippage") ?? false,
                                SYSAFEN_StrategySpecJsonReader.ReadBool(legElement, "clear_dsl_exit") ?? false,
                                tx);
                            // The id is recorded even when the update returns false, so legs that
                            // depend on this key can still resolve.
                            if (ok) updatedCount++;
                            legIds[legKey] = existingLegId.Value;
                        }
                        else
                        {
                            var executionRaw = SYSAFEN_StrategySpecJsonReader.ReadString(legElement, "execution_type");
                            var optionRaw = SYSAFEN_StrategySpecJsonReader.ReadString(legElement, "option_type");
                            var criterionValue1 = SYSAFEN_StrategySpecJsonReader.ReadDecimal(legElement, "criterion_value1");
                            // Creation defaults are criterion_value2 0 and highest_in_range true.
                            // criterion_value1 has no default and is required below.
                            var criterionValue2 = SYSAFEN_StrategySpecJsonReader.ReadDecimal(legElement, "criterion_value2") ?? 0m;
                            var highestInRange = SYSAFEN_StrategySpecJsonReader.ReadBool(legElement, "highest_in_range") ?? true;

                            // Unlike the update path, a missing type normalizes to null here and
                            // fails the combined check below. Creation therefore needs both types.
                            var normalizedExecution = NormalizeLegExecutionType(executionRaw);
                            var normalizedOption = NormalizeLegOptionType(optionRaw);

                            // One combined check covers all four required fields in a single
                            // error, with the raw inputs in the details.
                            if (string.IsNullOrWhiteSpace(normalizedExecution)
                                || string.IsNullOrWhiteSpace(normalizedOption)
                                || string.IsNullOrWhiteSpace(criterionName)
                                || criterionValue1 is null)
                            {
                                return SYSAFEN_ToolResult.Error(
                                    "VALIDATION_ERROR",
                                    $"Leg '{legKey}' ist ungültig (execution_type muss Buy|Sell (Aliases: LONG|SHORT), option_type muss P|C (Aliases: PUT|CALL), criterion_name + criterion_value1 erforderlich).",
                                    new { leg = legKey, execution_type = executionRaw, option_type = optionRaw, criterion_name = criterionName });
                            }

                            // dependLegId is null unless depend_leg_key was set and resolved
                            // above.
                            var createdId = await _databaseService.CreateLegAsync(
                                legGroupId,
                                normalizedExecution,
                                normalizedOption,
                                criterionName,
                                criterionValue1.Value,
                                criterionValue2,
                                highestInRange,
                                dependLegId,
                                SYSAFEN_StrategySpecJsonReader.ReadDecimal(legElement, "stop_loss_pct"),
                                SYSAFEN_StrategySpecJsonReader.ReadDecimal(legElement, "take_profit_pct"),
                                SYSAFEN_StrategySpecJsonReader.ReadBool(legElement, "stop_loss_use_high") ?? false,
                                SYSAFEN_StrategySpecJsonReader.ReadDecimal(legElement, "slippage"),
                                ReadAndNormalizeDslExitConfigJson(legElement, $"Leg '{legKey}'"),
                                tx);

                            // The key mapping serves later applies. It is the legIds entry set
                            // next that lets later legs in this pass or the next resolve
                            // depend_leg_key to this id.
                            await _databaseService.UpsertMcpEntityKeyAsync("leg", strategyId.Value, legKey, createdId, tx);
                            createdCount++;
                            legIds[legKey] = createdId;
                        }

                        // Reached only after a successful update or create. Legs skipped by the
                        // continue above stay in the list for the next pass.
                        legsRemaining.RemoveAt(idx);
                        progressed = true;
                    }

                    // A complete pass with no persisted leg means every remaining leg waits on a
                    // key that will not appear. The loop ends with their keys and references in
                    // the details.
                    if (!progressed)
                    {
                        var unresolved = legsRemaining.Select(l => new
                        {
                            key = SYSAFEN_StrategySpecJsonReader.ReadString(l, "key"),
                            depend_leg_key = SYSAFEN_StrategySpecJsonReader.ReadString(l, "depend_leg_key")
                        }).ToArray();
                        return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Unauflösbare depend_leg_key Referenzen (Zyklus oder fehlende Keys).", new { unresolved });
                    }
                }

                entities["legs"] = legIds.Select(kvp => new { key = kvp.Key, id = kvp.Value }).ToArray();

                phase = "optional_deletes_and_pruning";
                // Without permission, any delete_* entry rejects the whole apply, even though the
                // strategy, leg groups and legs were already written with tx. The return happens
                // before the commit.
                var allowDeletes = context?.AllowDeletes ?? false;
                if (!allowDeletes)
                {
                    if (spec.DeleteIndicators.Count > 0 || spec.DeleteTriggers.Count > 0 || spec.DeleteLegGroups.Count > 0 || spec.DeleteLegs.Count > 0)
                    {
                        return SYSAFEN_ToolResult.Error(
                            "POLICY_DENIED",
                            "Spec enthält delete_* Listen, aber allow_deletes=false. Löschen ist nur erlaubt, wenn der User es explizit verlangt.",
                            new { strategy_key = strategyKey, spec.DeleteIndicators, spec.DeleteTriggers, spec.DeleteLegGroups, spec.DeleteLegs });
                    }
                }

                // Entries differing only in case collapse into one, keeping the first spelling.
                var deleteIndicators = spec.DeleteIndicators.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                var deleteTriggers = spec.DeleteTriggers.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                var deleteLegGroups = spec.DeleteLegGroups.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                var deleteLegs = spec.DeleteLegs.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

                // desired_state = Strategy wird exakt auf den Spec-Inhalt gezogen.
                // Dazu löschen wir nach dem Upsert alles, was in der DB zur Strategy gehört, aber im Spec nicht mehr vorkommt.
                if (applyMode == "desired_state")
                {
                    // Blank keys are left out of the spec sets. desired_state then schedules for
                    // deletion every key mapped for this strategy that the spec does not name.
                    var specLegGroupKeys = new HashSet<string>(spec.LegGroups.Select(x => x.Key).Where(s => !string.IsNullOrWhiteSpace(s)), StringComparer.OrdinalIgnoreCase);
                    var specLegKeys = new HashSet<string>(spec.Legs.Select(x => x.Key).Where(s => !string.IsNullOrWhiteSpace(s)), StringComparer.OrdinalIgnoreCase);
                    var specIndicatorKeys = new HashSet<string>(spec.Indicators.Select(x => x.Key).Where(s => !string.IsNullOrWhiteSpace(s)), StringComparer.OrdinalIgnoreCase);
                    var specTriggerKeys = new HashSet<string>(spec.Triggers.Select(x => x.Key).Where(s => !string.IsNullOrWhiteSpace(s)), StringComparer.OrdinalIgnoreCase);

                    // The key lists are read with tx, so the transaction's own writes, such as leg
                    // groups and legs created above, are among the keys read.
                    var existingLegGroupKeys = await _databaseService.ListMcpEntityKeysForStrategyAsync("leg_group", strategyId.Value, tx);
                    var dbLegGroupKeys = new HashSet<string>(existingLegGroupKeys, StringComparer.OrdinalIgnoreCase);

                    var existingLegKeys = await _databaseService.ListMcpEntityKeysForStrategyAsync("leg", strategyId.Value, tx);
                    var dbLegKeys = new HashSet<string>(existingLegKeys, StringComparer.OrdinalIgnoreCase);

                    var existingIndicatorKeys = await _databaseService.ListMcpEntityKeysForStrategyAsync("indicator", strategyId.Value, tx);
                    var dbIndicatorKeys = new HashSet<string>(existingIndicatorKeys, StringComparer.OrdinalIgnoreCase);

                    var existingTriggerKeys = await _databaseService.ListMcpEntityKeysForStrategyAsync("trigger", strategyId.Value, tx);
                    var dbTriggerKeys = new HashSet<string>(existingTriggerKeys, StringComparer.OrdinalIgnoreCase);

                    // Delete Lists: Keys die weg oder explizit gelöscht sollen, markieren wir für den Cleanup-Pass.
                    foreach (var k in deleteLegGroups) specLegGroupKeys.Remove(k);
                    // Removing explicit delete keys from the spec sets makes such a key count as
                    // missing, so it also lands in the prune lists. Example: legs [a, b],
                    // delete_legs [b] and database keys [a, b, c] give missing legs [b, c].
                    foreach (var k in deleteLegs) specLegKeys.Remove(k);
                    foreach (var k in deleteIndicators) specIndicatorKeys.Remove(k);
                    foreach (var k in deleteTriggers) specTriggerKeys.Remove(k);

                    // Only database keys are considered, so spec keys without a mapping never
                    // enter the delete lists.
                    var missingLegGroupKeys = dbLegGroupKeys.Where(k => !specLegGroupKeys.Contains(k)).ToArray();
                    var missingLegKeys = dbLegKeys.Where(k => !specLegKeys.Contains(k)).ToArray();
                    var missingIndicatorKeys = dbIndicatorKeys.Where(k => !specIndicatorKeys.Contains(k)).ToArray();
                    var missingTriggerKeys = dbTriggerKeys.Where(k => !specTriggerKeys.Contains(k)).ToArray();

                    // The counts include explicit deletes that are mapped in the database. The
                    // prune lists are merged into the explicit lists without duplicates, ignoring
                    // case.
                    if (missingLegGroupKeys.Length + missingLegKeys.Length + missingIndicatorKeys.Length + missingTriggerKeys.Length > 0)
                    {
                        warnings.Add($"Desired-State: Prune {missingLegGroupKeys.Length} leg_groups, {missingLegKeys.Length} legs, {missingIndicatorKeys.Length} indicators, {missingTriggerKeys.Length} triggers (nicht im Spec erwähnt).");
                        deleteLegGroups = deleteLegGroups.Concat(missingLegGroupKeys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        deleteLegs = deleteLegs.Concat(missingLegKeys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        deleteIndicators = deleteIndicators.Concat(missingIndicatorKeys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                        deleteTriggers = deleteTriggers.Concat(missingTriggerKeys).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                    }
                }

                // Deletion runs in the order triggers, indicators, legs, leg groups. Keys without
                // a mapping are skipped without a warning. A key that is both upserted in legs or
                // leg_groups and listed for deletion is removed here right after its upsert.
                foreach (var triggerKey in deleteTriggers)
                {
                    var triggerId = await _databaseService.GetMcpEntityIdByKeyAsync("trigger", strategyId.Value, triggerKey, tx);
                    if (triggerId is not null)
                    {
                        await _databaseService.DeleteTriggerAsync(triggerId.Value, tx);
                        await _databaseService.DeleteMcpEntityKeyAsync("trigger", strategyId.Value, triggerKey, tx);
                    }
                }

                // Indicators are deleted before the indicator phase runs. A key listed both in
                // indicators and delete_indicators is therefore removed here and created again
                // below with a new id; the same holds for triggers.
                foreach (var indicatorKey in deleteIndicators)
                {
                    var indicatorId = await _databaseService.GetMcpEntityIdByKeyAsync("indicator", strategyId.Value, indicatorKey, tx);
                    if (indicatorId is not null)
                    {
                        await _databaseService.DeleteIndicatorAsync(indicatorId.Value, tx);
                        await _databaseService.DeleteMcpEntityKeyAsync("indicator", strategyId.Value, indicatorKey, tx);
                    }
                }

                foreach (var legKey in deleteLegs)
                {
                    var legId = await _databaseService.GetMcpEntityIdByKeyAsync("leg", strategyId.Value, legKey, tx);
                    if (legId is not null)
                    {
                        await _databaseService.DeleteLegAsync(legId.Value, tx);
                        await _databaseService.DeleteMcpEntityKeyAsync("leg", strategyId.Value, legKey, tx);
                    }
                }

                foreach (var legGroupKey in deleteLegGroups)
                {
                    var lgId = await _databaseService.GetMcpEntityIdByKeyAsync("leg_group", strategyId.Value, legGroupKey, tx);
                    if (lgId is not null)
                    {
                        await _databaseService.DeleteLegGroupAsync(lgId.Value, tx);
                        await _databaseService.DeleteMcpEntityKeyAsync("leg_group", strategyId.Value, legGroupKey, tx);
                    }
                }

                // Auch ohne deklarierte delete_* Elemente kann es stale Mappings geben.
                var cleaned = await _databaseService.CleanupMcpEntityKeysForStrategyAsync(strategyId.Value, tx);
                // The removal count comes from the database service. Only a positive count adds a
                // warning.
                if (cleaned > 0)
                {
                    warnings.Add($"MCP-Key cleanup: {cleaned} verwaiste Key-Mappings entfernt (nach delete_*).");
                }

                phase = "upsert_indicators";
                // Only indicators from this spec land here, and triggers resolve indicator_key
                // solely through this map.
                var indicatorIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                foreach (var ind in spec.Indicators)
                {
                    var indicatorElement = ind.Raw;
                    var indicatorKey = ind.Key;
                    var indicatorName = ind.Name;
                    var kind = ind.Kind;
                    // On update accuracy_ms is passed as read, null when absent. Only creation
                    // falls back to 60000.
                    var accuracy = SYSAFEN_StrategySpecJsonReader.ReadInt(indicatorElement, "accuracy_ms");

                    var existingIndicatorId = await _databaseService.GetMcpEntityIdByKeyAsync("indicator", strategyId.Value, indicatorKey, tx);

                    if (existingIndicatorId is not null)
                    {
                        // update meta (name/accuracy) und, falls im Spec angegeben, die data/dsl-Config.
                        string? dataJson = null;
                        // On update the kind comes from the spec, not from the stored row. A data
                        // indicator gets a new config only when data_source is given, and a dsl
                        // indicator only when dsl_json is given; otherwise dataJson stays null.
                        // Example: data_source "spx" with ema_field "close" gives
                        // {"data_source":"SPX","ema_field":"close"}.
                        if (string.Equals(kind, "data", StringComparison.OrdinalIgnoreCase))
                        {
                            var dataSrc = SYSAFEN_StrategySpecJsonReader.ReadString(indicatorElement, "data_source");
                            if (!string.IsNullOrWhiteSpace(dataSrc))
                            {
                                var dataConfig = new Dictionary<string, object>();
                                dataConfig["data_source"] = dataSrc.ToUpperInvariant();
                                var emaField = SYSAFEN_StrategySpecJsonReader.ReadString(indicatorElement, "ema_field");
                                var smaField = SYSAFEN_StrategySpecJsonReader.ReadString(indicatorElement, "sma_field");
                                if (!string.IsNullOrWhiteSpace(emaField))
                                    dataConfig["ema_field"] = emaField;
                                if (!string.IsNullOrWhiteSpace(smaField))
                                    dataConfig["sma_field"] = smaField;
                                dataJson = JsonSerializer.Serialize(dataConfig);
                            }
                        }
                        else if (string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                        {
                            // Optional: wenn dsl_json im Spec steht, validieren wir es und schreiben normalisierte Config-JSON.
                            var dslEl = SYSAFEN_StrategySpecJsonReader.ReadAny(indicatorElement, "dsl_json");
                            if (dslEl is not null)
                            {
                                dataJson = SYSAFEN_DslConfigNormalizer.NormalizeDslConfigJson(dslEl.Value);
                                // The parse result is not used. If parsing throws, the outer catch
                                // reports APPLY_SPEC_FAILED with phase upsert_indicators.
                                PelviTec.SYSAFEN_DslSpec.ParseFromConfigJson(dataJson);
                            }
                        }

                        // A kind other than data or dsl on update is not rejected; it leaves
                        // dataJson null, unlike the creation path.
                        var ok = await _databaseService.UpdateIndicatorAsync(
                            existingIndicatorId.Value,
                            string.IsNullOrWhiteSpace(indicatorName) ? null : indicatorName,
                            accuracy,
                            dataJson,
                            tx);

                        if (ok) updatedCount++;
                        indicatorIds[indicatorKey] = existingIndicatorId.Value;
                        continue;
                    }

                    // missing -> create
                    if (string.IsNullOrWhiteSpace(indicatorName) || string.IsNullOrWhiteSpace(kind))
                    {
                        // Creation needs both name and kind, whereas the update path accepts
                        // either being blank.
                        return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Indikator '{indicatorKey}' benötigt name und kind beim Erstellen.");
                    }

                    string entityClass;
                    string indicatorType;
                    string indicatorConfigJson;

                    // The kind fixes the entity class and indicator type strings stored with the
                    // new row. Only data and dsl are accepted.
                    if (string.Equals(kind, "data", StringComparison.OrdinalIgnoreCase))
                    {
                        entityClass = "SYSAFEN_DataIndicator";
                        indicatorType = "DataIndicator";
                        var dataSrc = SYSAFEN_StrategySpecJsonReader.ReadString(indicatorElement, "data_source");
                        if (string.IsNullOrWhiteSpace(dataSrc))
                        {
                            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Data-Indikator '{indicatorKey}' benötigt data_source.");
                        }

                        var dataConfig = new Dictionary<string, object>();
                        dataConfig["data_source"] = dataSrc.ToUpperInvariant();
                        var emaField = SYSAFEN_StrategySpecJsonReader.ReadString(indicatorElement, "ema_field");
                        var smaField = SYSAFEN_StrategySpecJsonReader.ReadString(indicatorElement, "sma_field");
                        if (!string.IsNullOrWhiteSpace(emaField))
                            dataConfig["ema_field"] = emaField;
                        if (!string.IsNullOrWhiteSpace(smaField))
                            dataConfig["sma_field"] = smaField;
                        indicatorConfigJson = JsonSerializer.Serialize(dataConfig);
                    }
                    else if (string.Equals(kind, "dsl", StringComparison.OrdinalIgnoreCase))
                    {
                        entityClass = "SYSAFEN_DslIndicator";
                        indicatorType = "DslIndicator";
                        var dslEl = SYSAFEN_StrategySpecJsonReader.ReadAny(indicatorElement, "dsl_json");
                        if (dslEl is null)
                        {
                            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"DSL-Indikator '{indicatorKey}' benötigt dsl_json.");
                        }

                        indicatorConfigJson = SYSAFEN_DslConfigNormalizer.NormalizeDslConfigJson(dslEl.Value);
                        PelviTec.SYSAFEN_DslSpec.ParseFromConfigJson(indicatorConfigJson);
                    }
                    else
                    {
                        return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Unbekannter indicator kind '{kind}' (erlaubt: data|dsl).", new { kind });
                    }

                    // Creates the row with accuracy_ms defaulting to 60000, then maps its key with
                    // tx.
                    var createdId = await _databaseService.CreateIndicatorAsync(strategyId.Value, indicatorName, entityClass, indicatorType, accuracy ?? 60000, indicatorConfigJson, tx);
                    await _databaseService.UpsertMcpEntityKeyAsync("indicator", strategyId.Value, indicatorKey, createdId, tx);
                    createdCount++;
                    indicatorIds[indicatorKey] = createdId;
                }

                entities["indicators"] = indicatorIds.Select(kvp => new { key = kvp.Key, id = kvp.Value }).ToArray();

                phase = "upsert_triggers";
                // Collected only for the entities section of the payload.
                var triggerIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                foreach (var tr in spec.Triggers)
                {
                    var triggerElement = tr.Raw;
                    var triggerKey = tr.Key;
                    var type = tr.Type;
                    // A trigger without a name is stored as "Trigger".
                    var triggerName = tr.Name ?? "Trigger";
                    var indicatorKey = tr.IndicatorKey;

                    // A trigger must point at an indicator from this spec. One that exists only in
                    // the database is reported as unknown.
                    if (string.IsNullOrWhiteSpace(indicatorKey) || !indicatorIds.TryGetValue(indicatorKey, out var indicatorId))
                    {
                        return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Trigger '{triggerKey}' referenziert unbekannte indicator_key '{indicatorKey}'.");
                    }

                    // Resolve keys referenced by the trigger type (indicator/operand/variable references) to real DB ids.
                    string triggerConfigJson;
                    try
                    {
                        // The builder gets the key-to-id map for resolving references, plus
                        // backtest dates taken from the spec rather than from the merged config,
                        // so they are null when the spec omits them. Its exceptions become a
                        // VALIDATION_ERROR naming the trigger instead of reaching the outer catch.
                        triggerConfigJson = SYSAFEN_UniversalTriggerJsonBuilder.BuildUniversalTriggerJson(
                            type,
                            triggerElement,
                            indicatorIds,
                            backtestStartDate,
                            backtestEndDate);
                    }
                    catch (Exception ex)
                    {
                        return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Trigger '{triggerKey}' ist ungültig: {ex.Message}", new { key = triggerKey, type });
                    }

                    // Trigger keys are looked up under the strategy id scope. The indicator check
                    // above runs first, so an unknown indicator is reported even for an existing
                    // trigger.
                    var existingTriggerId = await _databaseService.GetMcpEntityIdByKeyAsync("trigger", strategyId.Value, triggerKey, tx);
                    if (existingTriggerId is not null)
                    {
                        // Only name and config are passed on update. indicatorId is used solely
                        // when creating.
                        var ok = await _databaseService.UpdateTriggerAsync(existingTriggerId.Value, triggerName, triggerConfigJson, tx);
                        if (ok) updatedCount++;
                        triggerIds[triggerKey] = existingTriggerId.Value;
                        continue;
                    }

                    // New triggers get the fixed class name SYSAFEN_UniversalTrigger and are
                    // attached to the resolved indicator id.
                    var createdId = await _databaseService.CreateTriggerAsync(indicatorId, triggerName, "SYSAFEN_UniversalTrigger", triggerConfigJson, tx);
                    await _databaseService.UpsertMcpEntityKeyAsync("trigger", strategyId.Value, triggerKey, createdId, tx);
                    createdCount++;
                    triggerIds[triggerKey] = createdId;
                }

                entities["triggers"] = triggerIds.Select(kvp => new { key = kvp.Key, id = kvp.Value }).ToArray();

                phase = "commit";
                // The commit is the last database step. A failing commit lands in the catch, which
                // attempts a rollback.
                tx.Commit();

                var data = new
                {
                    strategy_id = strategyId.Value,
                    created = createdCount,
                    updated = updatedCount
                };

                // Reports the effective strategy key, which differs from the spec's key when an
                // enforced id was used. The two warning arrays are deduplicated with exact string
                // comparison.
                var okPayload = new
                {
                    spec_version = spec.Version,
                    apply_mode = applyMode,
                    strategy_key = strategyKey,
                    entities,
                    warning_objects = warningObjects,
                    enterprise_policy = TryReadEnterprisePolicyJson(spec.RootRaw),
                    canonicalization_warnings = canonicalizationWarnings.Distinct().ToArray(),
                    repair_warnings = repairWarnings.Distinct().ToArray()
                };

                // The general warning list is deduplicated before output, and three follow-up tool
                // names are suggested to the caller.
                return SYSAFEN_ToolResult.Ok(
                    "apply_strategy_spec_result",
                    null,
                    null,
                    data,
                    warnings.Distinct().ToArray(),
                    new[] { "validate_strategy_readiness", "validate_strategy_semantics", "export_strategy_spec" },
                    okPayload);
            }
            catch (Exception ex)
            {
                // A failing rollback is swallowed, so the original exception is the one logged and
                // returned.
                try { tx.Rollback(); } catch { /* best effort */ }
                _logger.LogError(ex, "apply_strategy_spec failed: phase={Phase} strategy_key={StrategyKey} apply_mode={ApplyMode}", phase, strategyKey, applyMode);
                // The phase in the details shows which step failed. For example, a throw while
                // deleting indicators reports "optional_deletes_and_pruning".
                return SYSAFEN_ToolResult.Error("APPLY_SPEC_FAILED", ex.Message, new { phase, strategy_key = strategyKey, apply_mode = applyMode });
            }
        }
    }

    /// <summary>
    /// Decides from the user message whether to run the weekday-consolidation canonicalizer. It
    /// requires no explicit five-indicator request, a singular indicator or dsl phrase, a
    /// debug-series wish and a weekday mention. Example: "bitte nur ein indikator mit debug reihen
    /// für mo bis fr" passes every check and returns true; a null or blank message returns false.
    /// </summary>
    private static bool ShouldPreferSingleIntradayIndicatorWithDebugOutputs(string? userMessage)
    {
        if (string.IsNullOrWhiteSpace(userMessage))
            return false;

        // Lower-cased once, so every check below ignores case.
        var message = userMessage.Trim().ToLowerInvariant();

        // Explizit mehrere Indikatoren angefordert → keine Konsolidierung.
        if (message.Contains("5 indikator") || message.Contains("fünf indikator") || message.Contains("fuenf indikator") || message.Contains("5 indikatoren")
            || message.Contains("fünf indikatoren") || message.Contains("fuenf indikatoren"))
            return false;

        // Matches a count word up to 40 characters before an indicator or dsl word, or such a word
        // followed by a count word. .NET \w and \b treat umlauts as word characters. "genau" and
        // "nur" count only before the indicator word.
        var hasSingularIndicatorPhrase =
            System.Text.RegularExpressions.Regex.IsMatch(message, @"\b(1|ein|eine|einen|genau|nur)\b.{0,40}\b(dsl|indik\w*|indicator\w*)\b",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            || System.Text.RegularExpressions.Regex.IsMatch(message, @"\b(dsl|indik\w*|indicator\w*)\b.{0,40}\b(1|ein|eine|einen)\b",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        var hasIndicatorWord = message.Contains("indik") || message.Contains("indicator");
        var hasDslWord = message.Contains("dsl");

        // Fallback when neither regex matches: an indicator or dsl word anywhere plus a count word
        // surrounded by spaces. A count word at the very start or end, or next to punctuation,
        // does not satisfy this fallback.
        if (!hasSingularIndicatorPhrase
            && !(hasIndicatorWord && (message.Contains(" 1 ") || message.Contains(" ein ") || message.Contains(" eine ") || message.Contains(" einen ")))
            && !(hasDslWord && (message.Contains(" 1 ") || message.Contains(" ein ") || message.Contains(" eine ") || message.Contains(" einen "))))
        {
            return false;
        }

        // Requires "debug" plus one of the series words. "reihe" already covers "reihen" as a
        // substring.
        var wantsDebugReport = message.Contains("debug") && (message.Contains("reihe") || message.Contains("reihen") || message.Contains("series") || message.Contains("value"));
        if (!wantsDebugReport)
            return false;

        // Intraday-Wochentage (de + en); the two-letter ones only as words, not inside "indikator".
        var hasWeekdayPhrase =
            System.Text.RegularExpressions.Regex.IsMatch(message, @"\b(mo|di|mi|do|fr)\b", System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            || message.Contains("mon") || message.Contains("tue") || message.Contains("wed") || message.Contains("thu") || message.Contains("fri")
            || message.Contains("montag") || message.Contains("dienstag") || message.Contains("mittwoch") || message.Contains("donnerstag")
            || message.Contains("freitag");

        // The longer weekday checks are substring tests, so any text containing "mon", "fri" and
        // so on counts. The two-letter German abbreviations must stand as whole words.
        return hasWeekdayPhrase;
    }

    /// <summary>
    /// Case-insensitive substring test. Blank names never count as dependency criteria.
    /// </summary>
    private static bool IsLegDependencyCriterion(string? criterionName)
    {
        if (string.IsNullOrWhiteSpace(criterionName)) return false;
        return criterionName.Contains("Leg to Leg", StringComparison.OrdinalIgnoreCase)
            || criterionName.Contains("Leg-to-Leg", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// After trimming and ignoring case, Buy or Long gives "Buy" and Sell or Short gives "Sell".
    /// Anything else, blank included, gives null, which the callers reject. Example: " long "
    /// becomes "Buy".
    /// </summary>
    private static string? NormalizeLegExecutionType(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();
        if (trimmed.Equals("Buy", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("Long", StringComparison.OrdinalIgnoreCase))
            return "Buy";
        if (trimmed.Equals("Sell", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("Short", StringComparison.OrdinalIgnoreCase))
            return "Sell";
        return null;
    }

    /// <summary>
    /// Same scheme for option type: C or Call gives "C", P or Put gives "P", and any other input
    /// gives null. Example: "PUT" becomes "P".
    /// </summary>
    private static string? NormalizeLegOptionType(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var trimmed = raw.Trim();
        if (trimmed.Equals("C", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("Call", StringComparison.OrdinalIgnoreCase))
            return "C";
        if (trimmed.Equals("P", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("Put", StringComparison.OrdinalIgnoreCase))
            return "P";
        return null;
    }

    /// <summary>
    /// Liest das optionale <c>dsl_exit_json</c>-Feld und normalisiert es zu einem kanonischen DSL-Config-JSON-string.
    /// Rückgabe <c>null</c>, wenn das Feld nicht vorhanden ist.
    /// </summary>
    private static string? ReadAndNormalizeDslExitConfigJson(JsonElement obj, string contextLabel)
    {
        // An absent field and an explicit JSON null both yield null, so the create paths store no
        // DSL exit. Any other value kind is normalized together with the context label.
        var raw = SYSAFEN_StrategySpecJsonReader.ReadAny(obj, "dsl_exit_json");
        if (raw is null)
            return null;

        var rawValue = raw.Value;
        if (rawValue.ValueKind == JsonValueKind.Null)
            return null;

        return SYSAFEN_DslConfigNormalizer.NormalizeDslExitConfigJson(rawValue, contextLabel);
    }

    /// <summary>
    /// Copies the optional enterprise_policy block into the success payload. Deserializing into
    /// object yields a JsonElement for the subtree.
    /// </summary>
    private static object? TryReadEnterprisePolicyJson(JsonElement specRoot)
    {
        try
        {
            // Read from the final spec root, after canonicalization and repair have been applied.
            var el = SYSAFEN_StrategySpecJsonReader.ReadAny(specRoot, "enterprise_policy");
            if (el is null || el.Value.ValueKind == JsonValueKind.Null)
                return null;

            return JsonSerializer.Deserialize<object>(el.Value.GetRawText());
        }
        catch
        {
            // Any exception while reading or deserializing yields null, so a malformed policy
            // block shows as null and never fails the apply.
            return null;
        }
    }
}
