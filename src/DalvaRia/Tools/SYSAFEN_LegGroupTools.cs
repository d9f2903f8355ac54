/*
 * Exposes leg-group management as MCP tools: create, partial update, delete, and list per
 * strategy. Each tool forwards its arguments to the injected database service. Each tool returns a
 * string built by SYSAFEN_ToolResult, either Ok with a kind, id and data payload or Error with a
 * code, message and context. The only state is the service reference. Listing also calls the
 * service once per group to attach that group's legs.
 */
using System.ComponentModel;
using ModelContextProtocol.Server;
using DalvaRia.Services;

namespace DalvaRia.Tools;

/// <summary>
/// The ModelContextProtocol server uses this attribute to find the class and register its
/// McpServerTool methods as callable tools.
/// </summary>
[McpServerToolType]
public class SYSAFEN_LegGroupTools
{
    /// <summary>
    /// Every tool method goes through this service; the class keeps no other state between calls.
    /// </summary>
    private readonly SYSAFEN_DatabaseService _db;

    public SYSAFEN_LegGroupTools(SYSAFEN_DatabaseService db)
    {
        _db = db;
    }

    /// <summary>
    /// Checks the name and quantity before touching the database, then passes the optional settings
    /// through unchanged. A null optional setting is stored as absent; stop_loss_use_high falls
    /// back to false instead. Percentages are fractions, so 1.5 means 150% and 0.5 means 50%.
    /// </summary>
    [McpServerTool(Name = "create_leg_group")]
    [Description("Erstellt eine LegGroup (Container für zusammengehörige Options-Positionen).\n" +
        "Eine LegGroup kann mehrere Legs enthalten, z.B. für Spreads oder Iron Condors.\n" +
        "StopLoss/TakeProfit werden auf Gruppenebene angewendet.")]
    public async Task<string> CreateLegGroup(
        [Description("ID der Strategie")] long strategy_id,
        [Description("Name der LegGroup, z.B. 'Daily Put Spread' oder 'Iron Condor'")] string name,
        [Description("Anzahl der Kontrakte (default: 1)")] int quantity = 1,
        [Description("Minimale Days-To-Expiry, z.B. 0 für 0DTE, 7 für wöchentlich (optional)")] int? min_dte_days = null,
        [Description("Maximale Days-To-Expiry (optional)")] int? max_dte_days = null,
        [Description("StopLoss Faktor (Bruch): 1.0=100%, 1.5=150%, 2.0=200% (optional)")] decimal? stop_loss_pct = null,
        [Description("TakeProfit Faktor (Bruch): 0.5=50%, 1.0=100% (optional)")] decimal? take_profit_pct = null,
        [Description("Use High für StopLoss-Prüfung (OHLC). true = High statt MidPrice verwenden (optional)")] bool stop_loss_use_high = false,
        [Description("Early Exit Zeitpunkt in Millisekunden seit Mitternacht, z.B. 57600000 für 16:00 (optional)")] int? early_exit_ms = null,
        [Description("Slippage in Dollar pro Kontrakt (optional)")] decimal? slippage = null)
    {
        // Rejects null, empty and whitespace-only names such as "   " before any database call.
        if (string.IsNullOrWhiteSpace(name))
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Name darf nicht leer sein.");

        // Zero or negative quantities fail here, and the rejected value is echoed in the error
        // context.
        if (quantity < 1)
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "quantity muss mindestens 1 sein.", new { quantity });

        // This method does not check that strategy_id exists. The service returns the new group's
        // id, which is used both as the result id and as group_id in the payload.
        var id = await _db.CreateLegGroupAsync(
            strategy_id, name, quantity, min_dte_days, max_dte_days, stop_loss_pct, take_profit_pct,
            stop_loss_use_high, early_exit_ms, slippage);

        // Echoes the inputs with the new id so the caller sees exactly what was stored. It also
        // warns that the group cannot trade until it has legs, and suggests the leg-creation tools
        // as next steps.
        return SYSAFEN_ToolResult.Ok("leg_group", id, name, new
        {
            group_id = id,
            strategy_id,
            name,
            quantity,
            min_dte_days,
            max_dte_days,
            stop_loss_pct,
            take_profit_pct,
            stop_loss_use_high,
            early_exit_ms,
            slippage
        }, warnings: new[]
        {
            "Leg group is created but not trade-ready until it has legs."
        }, nextActions: new[]
        {
            "create_leg", "quick_sell_put", "quick_sell_call", "list_legs"
        });
    }

    /// <summary>
    /// Partial update: a null value leaves that field untouched. A clear_* flag sets its field to
    /// NULL, except clear_stop_loss_use_high, which resets it to false. All arguments go to the
    /// service in a single call.
    /// </summary>
    [McpServerTool(Name = "update_leg_group")]
    [Description("Aktualisiert eine LegGroup. Nur angegebene Felder werden geändert.\n\n" +
        "BEISPIEL: StopLoss ändern\n" +
        "→ update_leg_group(group_id: 10, stop_loss_pct: 3.0)\n\n" +
        "BEISPIEL: DTE-Range ändern\n" +
        "→ update_leg_group(group_id: 10, min_dte_days: 7, max_dte_days: 14)\n\n" +
        "BEISPIEL: StopLoss entfernen (auf NULL setzen)\n" +
        "→ update_leg_group(group_id: 10, clear_stop_loss: true)")]
    public async Task<string> UpdateLegGroup(
        [Description("ID der LegGroup")] long group_id,
        [Description("Neuer Name (optional)")] string? name = null,
        [Description("Neue Quantity (optional)")] int? quantity = null,
        [Description("Neue Min DTE (optional)")] int? min_dte_days = null,
        [Description("Neue Max DTE (optional)")] int? max_dte_days = null,
        [Description("Neuer StopLoss Faktor (Bruch): 1.0=100%, 1.5=150%, 2.0=200% (optional)")] decimal? stop_loss_pct = null,
        [Description("Neuer TakeProfit Faktor (Bruch): 0.5=50%, 1.0=100% (optional)")] decimal? take_profit_pct = null,
        [Description("Use High für StopLoss-Prüfung (optional)")] bool? stop_loss_use_high = null,
        [Description("Neuer Early Exit in ms (optional)")] int? early_exit_ms = null,
        [Description("Neue Slippage in USD (optional)")] decimal? slippage = null,
        [Description("DSL Exit Spec JSON (optional). Wird direkt in dsl_exit_json gespeichert.")] string? dsl_exit_json = null,
        [Description("Min DTE auf NULL setzen (entfernen)")] bool clear_min_dte = false,
        [Description("Max DTE auf NULL setzen (entfernen)")] bool clear_max_dte = false,
        [Description("StopLoss auf NULL setzen (entfernen)")] bool clear_stop_loss = false,
        [Description("TakeProfit auf NULL setzen (entfernen)")] bool clear_take_profit = false,
        [Description("Use High auf false setzen (reset)")] bool clear_stop_loss_use_high = false,
        [Description("Early Exit auf NULL setzen (entfernen)")] bool clear_early_exit = false,
        [Description("Slippage auf NULL setzen (entfernen)")] bool clear_slippage = false,
        [Description("DSL Exit JSON auf NULL setzen (entfernen)")] bool clear_dsl_exit_json = false)
    {
        // The service returns one boolean. False covers both a missing group and a request with
        // nothing to change, so the single NO_CHANGES error stands for both cases.
        var updated = await _db.UpdateLegGroupAsync(
            group_id, name, quantity, min_dte_days, max_dte_days, stop_loss_pct, take_profit_pct,
            stop_loss_use_high, early_exit_ms, slippage, dsl_exit_json,
            clear_min_dte, clear_max_dte, clear_stop_loss, clear_take_profit,
            clear_stop_loss_use_high, clear_early_exit, clear_slippage, clear_dsl_exit_json);
        if (!updated)
            return SYSAFEN_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (LegGroup nicht gefunden oder keine Werte angegeben).", new { group_id });

        // The change summary is built from the request arguments, not read back from the database.
        // If a value and its clear flag are both given, both lines appear in the summary.
        var changes = new List<string>();
        if (name != null) changes.Add($"Name: '{name}'");
        if (quantity.HasValue) changes.Add($"Quantity: {quantity}");
        if (min_dte_days.HasValue) changes.Add($"Min DTE: {min_dte_days}");
        if (max_dte_days.HasValue) changes.Add($"Max DTE: {max_dte_days}");
        // The P0 format multiplies by 100 and shows no decimals, so a fraction of 1.5 is shown as
        // 150 %. The exact symbol and spacing depend on the current culture.
        if (stop_loss_pct.HasValue) changes.Add($"StopLoss: {stop_loss_pct:P0}");
        if (take_profit_pct.HasValue) changes.Add($"TakeProfit: {take_profit_pct:P0}");
        if (stop_loss_use_high.HasValue) changes.Add($"StopLossUseHigh: {stop_loss_use_high}");
        if (early_exit_ms.HasValue) changes.Add($"Early Exit: {early_exit_ms}ms");
        // A literal dollar sign is placed before the decimal, so 0.05 is shown as $0.05, with a
        // culture-dependent separator.
        if (slippage.HasValue) changes.Add($"Slippage: ${slippage}");
        // Only the fact that the JSON was set is reported; its content is not echoed back.
        if (dsl_exit_json != null) changes.Add("DSL Exit: gesetzt");
        if (clear_min_dte) changes.Add("Min DTE: entfernt");
        if (clear_max_dte) changes.Add("Max DTE: entfernt");
        if (clear_stop_loss) changes.Add("StopLoss: entfernt");
        if (clear_take_profit) changes.Add("TakeProfit: entfernt");
        if (clear_stop_loss_use_high) changes.Add("StopLossUseHigh: reset false");
        if (clear_early_exit) changes.Add("Early Exit: entfernt");
        if (clear_slippage) changes.Add("Slippage: entfernt");
        if (clear_dsl_exit_json) changes.Add("DSL Exit: entfernt");

        // No name is passed here because the update may not have changed it.
        return SYSAFEN_ToolResult.Ok("leg_group", group_id, null, new { group_id, changes = changes.ToArray() });
    }

    [McpServerTool(Name = "delete_leg_group")]
    [Description("Löscht eine LegGroup komplett. ACHTUNG: Alle Legs in dieser Gruppe werden ebenfalls gelöscht!\n\n" +
        "BEISPIEL: LegGroup entfernen\n" +
        "→ delete_leg_group(group_id: 10)")]
    public async Task<string> DeleteLegGroup(
        [Description("ID der zu löschenden LegGroup")] long group_id)
    {
        // A false result is reported as NOT_FOUND; whether dependent legs are also removed is
        // decided inside the service.
        var deleted = await _db.DeleteLegGroupAsync(group_id);
        return deleted
            ? SYSAFEN_ToolResult.Ok("leg_group", group_id, null, new { deleted = true, group_id })
            : SYSAFEN_ToolResult.Error("NOT_FOUND", $"LegGroup mit ID {group_id} wurde nicht gefunden.", new { group_id });
    }

    [McpServerTool(Name = "list_leg_groups")]
    [Description("Zeigt alle LegGroups einer Strategie mit ihren Einstellungen.")]
    public async Task<string> ListLegGroups(
        [Description("ID der Strategie")] long strategy_id)
    {
        var groups = await _db.ListLegGroupsAsync(strategy_id);
        // The empty case keeps the same payload shape as the normal case, with an empty groups
        // array, so callers need no special handling.
        if (groups.Count == 0)
            return SYSAFEN_ToolResult.Ok("leg_group_list", data: new { strategy_id, groups = Array.Empty<object>() });

        var list = new List<object>();
        foreach (var group in groups)
        {
            // Legs are loaded group by group and awaited one after another. This gives one extra
            // query per group, and the output keeps the order the service returned.
            var legs = await _db.ListLegsAsync(group.Id);
            // Only these group fields are projected; stop_loss_use_high, early exit, slippage and
            // DSL exit are not included. A CriterionValue2 of 0 is output as null, so a stored
            // zero and an unset value look the same.
            list.Add(new
            {
                group.Id,
                group.Name,
                group.Quantity,
                group.MinDteDays,
                group.MaxDteDays,
                group.StopLossPct,
                group.TakeProfitPct,
                Legs = legs.Select(leg => new
                {
                    leg.Id,
                    leg.ExecutionType,
                    leg.OptionType,
                    leg.CriterionName,
                    leg.CriterionValue1,
                    CriterionValue2 = leg.CriterionValue2 == 0 ? (decimal?)null : leg.CriterionValue2,
                    leg.DependLegId
                }).ToArray()
            });
        }

        // The accumulated list is turned into an array so that the payload shape matches the empty
        // case above.
        return SYSAFEN_ToolResult.Ok("leg_group_list", data: new { strategy_id, groups = list.ToArray() });
    }
}
