using System.Text.Json;

namespace DalvaRia.Specs;
/// <summary>
/// Server-seitig vom MCP-Client gesetzter Mutationskontext.
/// Der LLM kann diese Werte nicht ändern.
///
/// WICHTIG:
/// Der MCP-Client transportiert diesen Kontext als JSON-String (optionaler Tool-Parameter `context_json`),
/// weil wir im Client keine typisierten/komplexen Objekte als Tool-Parameter senden wollen.
/// </summary>
public sealed class SYSAFEN_ApplyContext
{
    public string? RequestId { get; init; }
    public long? UserId { get; init; }

    public bool AllowDeletes { get; init; }

    /// <summary>
    /// Explizite Erlaubnis, ein Strategy-Run im Journal als State=RUN zu starten.
    /// 
    /// STOP/FREEZE-Semantik (auch post-REJECT):
    /// Wenn der User Apply zwingend verweigert, MUSS das MCP-Tool danach entweder:
    /// - ENTWEDER gar nichts tun (STOP - freeze), oder
    /// - nur explizite Fixes aufnehmen, die der User exakt genannt hat.
    /// Kein eigenständiges Improvement/Pipeline-Fortsetzen nach Denied/Reject.
    ///
    /// WICHTIG:
    /// Der MCP-Client transportiert diesen Kontext als JSON-String (optionaler Tool-Parameter `context_json`),
    /// weil wir im Client keine typisierten/komplexen Objekte als Tool-Parameter senden wollen.
    /// </summary>
    public bool AllowRunExecutionTools { get; init; } = false;

    /// <summary>
    /// Apply-Intent fuer Strategy-DSL-Mutationen.
    /// "CreateNew" -> Insert in tStrategyN
    /// "Modify" -> Update in tStrategyN, nur ueber enforced_strategy_id lösbar
    /// </summary>
    public string? StrategyApplyIntent { get; init; }

    /// <summary>
    /// Wird im Edit-and-Save-Flow vom Desktop gesetzt (UserQuestion.StrategyID).
    /// Bei gesetzt und Intent=Modify SPEC/strategy.enforced_strategy_id matchen muss, sonst Abbruach ohne änderung.
    /// </summary>
    public long? EnforcedStrategyId { get; init; }

    /// <summary>
    /// User-originale Chat-Nachricht aus Open-WebUI.
    /// Wird im MCP-Client aus messages[] extrahiert und an runAgenticRequest weitergereicht.
    /// Ermöglicht User-Wording-Scan und Guards für explizite Modellanweisungen.
    /// </summary>
    public string? UserMessage { get; init; }

    /// <summary>
    /// Best-effort parse aus JSON-String.
    /// Fehlende/ungültige Werte => null (MCP fällt auf harte Defaults zurück).
    /// </summary>
    public static SYSAFEN_ApplyContext? TryParse(string? contextJson)
    {
        // Null or blank input means "no context"; callers fall back to their own defaults rather
        // than an all-false instance.
        if (string.IsNullOrWhiteSpace(contextJson)) return null;

        try
        {
            using var doc = JsonDocument.Parse(contextJson);
            var root = doc.RootElement;
            // Arrays, strings or numbers at the root are not a context; only an object is read.
            if (root.ValueKind != JsonValueKind.Object) return null;

            string? requestId = root.TryGetProperty("request_id", out var ridEl) && ridEl.ValueKind == JsonValueKind.String
                ? ridEl.GetString()
                : null;

            // GetInt64 throws for fractional or out-of-range numbers (e.g. 1.5 or 1e30); the catch
            // below then discards the whole context, not just this field.
            long? userId = root.TryGetProperty("user_id", out var uidEl) && uidEl.ValueKind == JsonValueKind.Number
                ? uidEl.GetInt64()
                : null;

            // Only a real JSON boolean grants the permission; "true" as a string or 1 as a number
            // leaves it false.
            bool allowDeletes = root.TryGetProperty("allow_deletes", out var adEl) && (adEl.ValueKind == JsonValueKind.True || adEl.ValueKind == JsonValueKind.False)
                ? adEl.GetBoolean()
                : false;

            // Same rule as allow_deletes: anything but a JSON true/false keeps run execution
            // disabled.
            bool allowRunExec = root.TryGetProperty("allow_run_execution_tools", out var arEl) && (arEl.ValueKind == JsonValueKind.True || arEl.ValueKind == JsonValueKind.False)
                ? arEl.GetBoolean()
                : false;

            string? strategyApplyIntent = root.TryGetProperty("strategy_apply_intent", out var intentEl) && intentEl.ValueKind == JsonValueKind.String
                ? intentEl.GetString()
                : null;

            // A non-numeric id such as "42" is ignored and yields null, so no strategy id is
            // enforced.
            long? enforcedStrategyId = root.TryGetProperty("enforced_strategy_id", out var enforcedEl) && enforcedEl.ValueKind == JsonValueKind.Number
                ? enforcedEl.GetInt64()
                : null;

            string? userMessage = root.TryGetProperty("user_message", out var umEl) && umEl.ValueKind == JsonValueKind.String
                ? umEl.GetString()
                : null;

            return new SYSAFEN_ApplyContext
            {
                RequestId = requestId,
                UserId = userId,
                AllowDeletes = allowDeletes,
                AllowRunExecutionTools = allowRunExec,

                // Wichtig: Intent + Enforced-ID sind die einzigen "anti-upsert" Felder, die NOCH vor DSL-Validierung
                // merged werden müssen (Tool-Routing & Mutationen dürfen nie an der LLM-JSON hängen).
                StrategyApplyIntent = strategyApplyIntent,
                EnforcedStrategyId = enforcedStrategyId,

                // User-original Chat-Nachricht aus Open-WebUI extrahieren
                UserMessage = userMessage
            };
        }
        catch
        {
            // Malformed JSON or an oversized number ends here, so one bad field drops every value,
            // including granted permissions.
            return null;
        }
    }
}
