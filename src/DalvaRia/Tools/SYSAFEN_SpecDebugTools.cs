/*
 * Parses a strategy spec, runs it through two canonicalization passes and a bounded
 * validate-and-repair loop, and reports what would change. The spec and its JSON text move
 * together through each stage. After every canonicalization or repair rewrite, the new text is
 * parsed again, so later stages always see a freshly parsed spec. The final validation decides the
 * outcome. The response collects the errors and warnings, the de-duplicated fix messages from both
 * stages and, on request, the resulting JSON texts.
 */
using System.ComponentModel;
using System.Linq;
using System.Text.Json;
using DalvaRia.Specs;
using DalvaRia.Specs.Validation;
using ModelContextProtocol.Server;

namespace DalvaRia.Tools;

[McpServerToolType]
public sealed class SYSAFEN_SpecDebugTools
{
    /// <summary>
    /// Both collaborators come in through the constructor and are never reassigned; the constructor
    /// rejects null for either one.
    /// </summary>
    private readonly SYSAFEN_StrategySpecParser _parser;
    private readonly SYSAFEN_StrategySpecPreflightValidator _validator;

    public SYSAFEN_SpecDebugTools(SYSAFEN_StrategySpecParser parser, SYSAFEN_StrategySpecPreflightValidator validator)
    {
        _parser = parser ?? throw new ArgumentNullException(nameof(parser));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
    }

    /// <summary>
    /// Dry-Run für apply_strategy_spec.
    /// Ziel: Clients sehen, ob der Server Canonicalization/AutoRepair anwenden würde — ohne DB-Schreibzugriff.
    /// </summary>
    [McpServerTool(Name = "dry_run_apply_strategy_spec")]
    [Description("""
                 Dry-Run für apply_strategy_spec (ohne DB). Ideal um zu debuggen, warum der Server Canonicalization/AutoRepair macht.

                 Eingabe:
                 - spec_json: Spec JSON als String (kein Tool-Envelope), z.B. { "version":"1", ... }
                 - include_specs: Wenn true, liefert canonical_spec_json und repaired_spec_json (kann groß sein).
                 """)]
    public string DryRunApplyStrategySpec(
        [Description("Spec JSON String (V1).")] string spec_json,
        [Description("Wenn true, return enthält canonical_spec_json / repaired_spec_json. Default: false.")] bool include_specs = false)
    {
        // When parsing fails, the parser's own code and message are used if they are present;
        // otherwise generic fallbacks fill in, and the parser's details are passed through
        // unchanged.
        if (!_parser.TryParseV1(spec_json, out var spec, out var code, out var msg, out var details))
        {
            return SYSAFEN_ToolResult.Error(code ?? "SPEC_PARSE_ERROR", msg ?? "Spec parse failed.", details);
        }

        List<string> canonFixes = new();
        List<string> repairFixes = new();

        // canonicalJson always holds the raw text of the most recently parsed spec, so it is the
        // input for the next pass and the text that is reported.
        var canonicalJson = spec.RootRaw.GetRawText();

        // 1) Canonicalize redundant gate indicators
        if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(canonicalJson, out var gateCanonJson, out var gateMsgs))
        {
            canonFixes.AddRange(gateMsgs);
            // A successful reparse replaces spec. On failure, a fixed error code is returned and
            // the parser's own code, message and details are dropped.
            if (!_parser.TryParseV1(gateCanonJson, out spec, out code, out msg, out details))
            {
                return SYSAFEN_ToolResult.Error("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (gate).");
            }
            canonicalJson = spec.RootRaw.GetRawText();
        }

        // 2) Canonicalize redundant schedule-host indicators
        if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantScheduleHosts(canonicalJson, out var schedCanonJson, out var schedMsgs))
        {
            canonFixes.AddRange(schedMsgs);
            if (!_parser.TryParseV1(schedCanonJson, out spec, out code, out msg, out details))
            {
                return SYSAFEN_ToolResult.Error("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (schedule host).");
            }
            canonicalJson = spec.RootRaw.GetRawText();
        }

        // 3) Preflight validate -> AutoRepair suggestions -> reparse -> revalidate
        var validation = _validator.Validate(spec);
        // Stays null unless at least one repair round produced text that parsed.
        string? repairedJson = null;

        if (!validation.IsOk)
        {
            // At most two repair rounds run. For example, if round one fixes one error and
            // revalidation reveals another, round two tries again; anything still failing after
            // that is reported as is.
            for (int i = 0; i < 2 && !validation.IsOk; i++)
            {
                if (!SYSAFEN_StrategySpecAutoRepair.TryApplyFixSuggestions(spec, validation, out var newJson, out var fixes))
                {
                    // When no suggestion applies, the loop ends and the last validation result
                    // stands.
                    break;
                }

                repairFixes.AddRange(fixes);

                // The fixes from this round are already recorded before the reparse. If the
                // reparse fails, the loop ends with the previous spec and validation kept.
                if (!_parser.TryParseV1(newJson, out var repairedSpec, out code, out msg, out details))
                {
                    break;
                }

                spec = repairedSpec;
                repairedJson = newJson;
                validation = _validator.Validate(spec);
            }
        }

        // Every reported field comes from the last validation, whether that is the original one or
        // a revalidation after repair.
        var ok = validation.IsOk;
        var errCode = validation.ErrorCode;
        var errMsg = validation.ErrorMessage;
        var errDetails = validation.ErrorDetails;

        var warnings = validation.Warnings;
        var warningObjects = validation.WarningObjects;

        // Distinct drops repeated messages across passes and keeps the order in which each first
        // appeared.
        var distinctCanonFixes = canonFixes.Distinct().ToArray();
        var distinctRepairFixes = repairFixes.Distinct().ToArray();

        var canonicalOut = include_specs ? canonicalJson : null;
        // Without any successful repair, repaired_spec_json falls back to the canonical text, so
        // both fields hold the same text.
        var repairedOut = include_specs ? (repairedJson ?? canonicalJson) : null;

        var data = new
        {
            dry_run_ok = ok,
            error_code = errCode,
            error_message = errMsg,
            error_details = errDetails,
            warnings = warnings,
            warning_objects = warningObjects,

            fixes_canonicalize_preflight = distinctCanonFixes,
            fixes_autorepair = distinctRepairFixes,

            // Optional full normalized specs
            canonical_spec_json = canonicalOut,
            repaired_spec_json = repairedOut
        };

        return SYSAFEN_ToolResult.Ok("dry_run_apply_strategy_spec_result", data: data);
    }
}
