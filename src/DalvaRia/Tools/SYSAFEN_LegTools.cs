/*
 * Exposes operations to create, update, delete and list the legs of a LegGroup as MCP tools. The
 * tools check text arguments, fix the sign of criterion values by option type, and pass storage to
 * the injected database service. CreateLeg is the central path: the four quick delta tools and the
 * two protective tools only check their own argument range, then call it with a fixed execution
 * type, option type and criterion. UpdateLeg repeats CreateLeg's checks for the fields it
 * receives. When a criterion value changes, it reads the stored leg to learn which option type and
 * criterion the sign rule applies to. A missing row is reported as a NOT_FOUND result by the
 * delete tool and as NO_CHANGES by the update tool.
 */
using ModelContextProtocol.Server;
using DalvaRia.Services;
using System.ComponentModel;
using System.Text.Json;

namespace DalvaRia.Tools;

/// <summary>
/// These are MCP tools for the legs of a LegGroup. Every result is a string built by
/// SYSAFEN_ToolResult, and validation failures are returned as error results instead of
/// exceptions.
/// </summary>
[McpServerToolType]
public class SYSAFEN_LegTools
{
    /// <summary>
    /// This is the only field, so the class keeps no other state between calls, and each tool reads
    /// and writes leg data only through this service.
    /// </summary>
    private readonly SYSAFEN_DatabaseService _db;
    
    public SYSAFEN_LegTools(SYSAFEN_DatabaseService db) => _db = db;

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure: execution type, option type,
    /// criterion name, then the depend_leg_id requirement. Nothing is written until all of them
    /// pass, and the id returned by CreateLegAsync is the one echoed in the result.
    /// </summary>
    [McpServerTool(Name = "create_leg")]
    [Description(@"Erstellt ein Leg (einzelne Options-Position) in einer LegGroup.

WICHTIGE KONZEPTE:
- execution_type: 'Sell' = Prämie kassieren (Short), 'Buy' = Prämie zahlen (Long)
- option_type: 'P' = Put, 'C' = Call

=== SELECTION CRITERIA (criterion_name) - WÄHLE DAS RICHTIGE! ===

1. 'Delta' - Auswahl nach Delta-Wert (0.01-0.50)
   → WANN: Wenn eine bestimmte Wahrscheinlichkeit/Delta gewünscht ist
   → Beispiel: 'Sell Put bei 10 Delta' → criterion_value1=0.10

2. 'Premium Range' - Auswahl nach Prämien-Bereich
   → WANN: Wenn eine bestimmte Prämie gewünscht ist (z.B. '$1-2 Premium')
   → criterion_value1=min, criterion_value2=max
   → Beispiel: 'Premium $1-2' → criterion_value1=1.0, criterion_value2=2.0

3. 'Strike Offset' - Absoluter Abstand vom UNDERLYING-PREIS (ATM)
   → WANN: Wenn Strike X Punkte vom aktuellen Kurs entfernt sein soll
   → Beispiel: 'Put 100 Punkte unter dem aktuellen SPX' → criterion_value1=100
   ⚠️ NICHT verwenden wenn Abstand zu einem anderen Leg gemeint ist!

4. 'Leg to Leg Strike Offset' - Abstand zu einem ANDEREN LEG ⭐
   → WANN: Bei Spreads, Iron Condors - wenn Strike relativ zu einem anderen Leg ist
   → BRAUCHT: depend_leg_id (ID des Referenz-Legs)
   → Beispiel: 'Buy Put 100 Punkte unter dem Short Put'
     → criterion_name='Leg to Leg Strike Offset', criterion_value1=100, depend_leg_id=<ID des Short Put>

5. 'Leg to Leg Strike Offset Closest' - Wie #4, aber nimmt nächsten verfügbaren Strike
   → WANN: Wenn exakter Offset nicht verfügbar, nächster Strike akzeptabel

6. 'Leg to Leg Strike MaxOffset maxPrice' - Max Offset mit Preis-Limit
   → WANN: 'Long Put max $0.15, mindestens 50 Punkte unter Short Put'
   → criterion_value1=Offset, criterion_value2=maxPrice, depend_leg_id erforderlich

=== IRON CONDOR / SPREAD BEISPIEL ===
Für 'Buy Put 100 Punkte unter dem Short Put':
1. ERST Short Put erstellen → merke dir die Leg-ID (z.B. ID 42)
2. DANN Long Put: criterion_name='Leg to Leg Strike Offset', criterion_value1=100, depend_leg_id=42

⚠️ HÄUFIGER FEHLER: 'Strike Offset' statt 'Leg to Leg Strike Offset' verwenden!
- '100 Punkte unter dem SHORT PUT' = Leg to Leg (relativ zum anderen Leg)
- '100 Punkte unter dem AKTUELLEN KURS' = Strike Offset (absolut)

AUTOMATISCHE VORZEICHEN-ANPASSUNG:
Bei Put werden Delta/Offset-Werte AUTOMATISCH negativ gemacht!
Du gibst immer den POSITIVEN Wert an (z.B. 100 für 100 Punkte).")]
    public async Task<string> CreateLeg(
        [Description("ID der LegGroup")] long group_id,
        [Description("'Sell' = Short (Prämie kassieren), 'Buy' = Long (Prämie zahlen)")] string execution_type,
        [Description("'P' = Put, 'C' = Call")] string option_type,
        [Description("Auswahlkriterium: 'Delta', 'Premium Range', 'Strike Offset', 'Leg to Leg Strike Offset'")] string criterion_name,
        [Description("Hauptwert des Kriteriums, z.B. 0.10 für 10 Delta")] decimal criterion_value1,
        [Description("Zweiter Wert (für Ranges), z.B. max Premium (optional)")] decimal criterion_value2 = 0,
        [Description("Bei Ranges: true = höchster Wert im Bereich, false = niedrigster (default: true)")] bool highest_in_range = true,
        [Description("ID eines anderen Legs für 'Leg to Leg' Kriterien (optional)")] long? depend_leg_id = null,
        [Description("StopLoss Faktor (Bruch) für dieses Leg (optional, überschreibt Group-Einstellung). Beispiele: 1.0=100%, 1.5=150%, 2.0=200%.")] decimal? stop_loss_pct = null,
        [Description("TakeProfit Faktor (Bruch) für dieses Leg (optional, überschreibt Group-Einstellung). Beispiele: 0.5=50%, 1.0=100%.")] decimal? take_profit_pct = null,
        [Description("Use High für StopLoss-Prüfung (OHLC). true = High statt MidPrice verwenden (optional)")] bool stop_loss_use_high = false,
        [Description("Slippage für dieses Leg (optional)")] decimal? slippage = null)
    {
        // Only surrounding whitespace is tolerated and the comparison stays case-sensitive, so '
        // Sell ' passes but 'sell' is rejected.
        execution_type = execution_type.Trim();
        if (execution_type != "Sell" && execution_type != "Buy")
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "execution_type muss 'Sell' oder 'Buy' sein.", new { execution_type });
        
        // Unlike execution_type, the option type is uppercased, so ' p ' becomes 'P'. Every later
        // comparison uses this normalized value.
        option_type = option_type.Trim().ToUpper();
        if (option_type != "P" && option_type != "C")
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "option_type muss 'P' (Put) oder 'C' (Call) sein.", new { option_type });
        
        // Names are matched case-insensitively, but criterion_name itself is stored as typed, not
        // replaced by the list's spelling. 'Percentage (OTM)', 'Fixed Premium', 'Premium Range'
        // and 'Strike Offset' are accepted but fall outside the sign adjustment below, so their
        // values are stored exactly as given.
        var validCriteria = new[] { "Delta", "Percentage (OTM)", "Fixed Premium", "Premium Range", "Strike Offset", "Leg to Leg Strike Offset", "Leg to Leg Strike Offset Closest", "Leg to Leg Strike MaxOffset maxPrice" };
        if (!validCriteria.Any(c => c.Equals(criterion_name, StringComparison.OrdinalIgnoreCase)))
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Ungültiges Kriterium '{criterion_name}'.", new { criterion_name, validCriteria });
        
        // The prefix test covers all three leg-to-leg criteria. Only the presence of depend_leg_id
        // is required; this method does not look the referenced leg up.
        if (criterion_name.StartsWith("Leg to Leg", StringComparison.OrdinalIgnoreCase) && !depend_leg_id.HasValue)
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "'Leg to Leg' Kriterien benötigen eine depend_leg_id.", new { criterion_name });
        
        // ========================================
        // AUTOMATISCHE VORZEICHEN-ANPASSUNG für Puts
        // ========================================
        // Bei Put-Optionen sind Delta, Offset und MaxPrice-Werte negativ.
        // Der User gibt aber oft positive Werte an (z.B. 0.10 für 10 Delta).
        // Wir negieren diese Werte automatisch für Puts.
        decimal adjustedValue1 = criterion_value1;
        decimal adjustedValue2 = criterion_value2;
        
        // Only these four criteria carry a direction. The match is case-insensitive, like the
        // validation above, so 'delta' also triggers the adjustment.
        var needsSignAdjustment = new[] { 
            "Delta", 
            "Leg to Leg Strike Offset", 
            "Leg to Leg Strike Offset Closest",
            "Leg to Leg Strike MaxOffset maxPrice"
        }.Any(c => c.Equals(criterion_name, StringComparison.OrdinalIgnoreCase));
        
        if (needsSignAdjustment)
        {
            // Values that are already negative are left alone, so 0.10 and -0.10 both end as -0.10
            // on a put Delta leg.
            if (option_type == "P")
            {
                // Put: Positive Werte → negativ machen (Absolutwert nehmen und negieren)
                if (adjustedValue1 > 0) adjustedValue1 = -adjustedValue1;
                
                // criterion_value2 ist bei "maxPrice" die Prämie - NICHT negieren!
                var isMaxPriceCriterion = criterion_name.Equals("Leg to Leg Strike MaxOffset maxPrice", StringComparison.OrdinalIgnoreCase);
                // Example: a put with 'Leg to Leg Strike MaxOffset maxPrice' and values 50 and
                // 0.15 becomes -50 and 0.15. For the other listed criteria, a positive value2 is
                // flipped as well.
                if (!isMaxPriceCriterion && adjustedValue2 > 0) adjustedValue2 = -adjustedValue2;
            }
            else if (option_type == "C")
            {
                // Call: Negative Werte (falsch) → positiv machen
                if (adjustedValue1 < 0) adjustedValue1 = -adjustedValue1;
                // Calls mirror the put rule: a call Delta of -0.10 is stored as 0.10, and for the
                // maxPrice criterion value2 is also forced positive.
                if (adjustedValue2 < 0) adjustedValue2 = -adjustedValue2;
            }
        }
        
        // The adjusted values are what gets stored; the caller's raw criterion values are not
        // persisted anywhere.
        var id = await _db.CreateLegAsync(group_id, execution_type, option_type, criterion_name,
            adjustedValue1, adjustedValue2, highest_in_range, depend_leg_id, stop_loss_pct, take_profit_pct, stop_loss_use_high, slippage);
        
        var legType = option_type == "P" ? "Put" : "Call";
        // True only when a sign actually flipped. A put Delta sent as 0.10 reports true; the same
        // leg sent as -0.10 reports false; criteria outside the list always report false.
        var wasAdjusted = needsSignAdjustment && (adjustedValue1 != criterion_value1 || adjustedValue2 != criterion_value2);
        
        // A criterion_value2 of zero is reported as null, the same convention ListLegs uses, so an
        // unset second value and an explicit 0 look alike. nextActions only suggests follow-up
        // tools to the client; nothing here calls them.
        return SYSAFEN_ToolResult.Ok("leg", id,
            entityName: $"{execution_type} {legType}",
            new { id, group_id, execution_type, option_type, criterion_name, 
                  criterion_value1 = adjustedValue1, 
                  criterion_value2 = adjustedValue2 == 0 ? null : (decimal?)adjustedValue2, 
                  highest_in_range, depend_leg_id, stop_loss_pct, take_profit_pct, stop_loss_use_high, slippage, valueAdjusted = wasAdjusted },
            Array.Empty<string>(),
            nextActions: new[] { "create_leg (repeat for more legs)", "create_data_indicator and/or create_dsl_indicator", "create_weekday_trigger", "create_condition_trigger", "validate_strategy_readiness", "validate_strategy_semantics" });
    }

    /// <summary>
    /// In this tool's contract, a null argument or a false clear flag means "leave as is". Deciding
    /// which columns are actually written is left to UpdateLegAsync, which receives every argument.
    /// </summary>
    [McpServerTool(Name = "update_leg")]
    [Description(@"Aktualisiert ein Leg. Nur angegebene Felder werden geändert.

BEISPIEL: Delta ändern
→ update_leg(leg_id: 25, criterion_value1: 0.15)

BEISPIEL: StopLoss hinzufügen
→ update_leg(leg_id: 25, stop_loss_pct: 2.0)

BEISPIEL: Von Put auf Call ändern
→ update_leg(leg_id: 25, option_type: 'C')

BEISPIEL: StopLoss entfernen
→ update_leg(leg_id: 25, clear_stop_loss: true)")]
    public async Task<string> UpdateLeg(
        [Description("ID des Legs")] long leg_id,
        [Description("Neuer Execution Type: 'Sell' oder 'Buy' (optional)")] string? execution_type = null,
        [Description("Neuer Option Type: 'P' oder 'C' (optional)")] string? option_type = null,
        [Description("Neues Kriterium: 'Delta', 'Premium Range', etc. (optional)")] string? criterion_name = null,
        [Description("Neuer Hauptwert, z.B. 0.10 für Delta (optional)")] decimal? criterion_value1 = null,
        [Description("Neuer Zweitwert, z.B. für Ranges (optional)")] decimal? criterion_value2 = null,
        [Description("Highest in Range (optional)")] bool? highest_in_range = null,
        [Description("Neue depend_leg_id für Leg-to-Leg (optional)")] long? depend_leg_id = null,
        [Description("Neuer StopLoss als Dezimal (optional)")] decimal? stop_loss_pct = null,
        [Description("Neuer TakeProfit als Dezimal (optional)")] decimal? take_profit_pct = null,
        [Description("Use High für StopLoss-Prüfung (optional)")] bool? stop_loss_use_high = null,
        [Description("Neue Slippage in USD (optional)")] decimal? slippage = null,
        [Description("DSL Exit Spec JSON (optional). Wird direkt in dsl_exit_json gespeichert.")] string? dsl_exit_json = null,
        [Description("depend_leg_id auf NULL setzen")] bool clear_depend_leg = false,
        [Description("StopLoss auf NULL setzen")] bool clear_stop_loss = false,
        [Description("TakeProfit auf NULL setzen")] bool clear_take_profit = false,
        [Description("Use High auf false setzen (reset)")] bool clear_stop_loss_use_high = false,
        [Description("Slippage auf NULL setzen")] bool clear_slippage = false,
        [Description("DSL Exit JSON auf NULL setzen")] bool clear_dsl_exit_json = false)
    {
        // criterion_name is checked against the list used by CreateLeg, and new criterion values
        // get CreateLeg's sign adjustment for the leg's option type and criterion: a
        // criterion_value1 of 0.15 on a put Delta leg is stored as -0.15.
        if (execution_type != null)
        {
            // These are the same rules as in CreateLeg (trimmed, case-sensitive 'Sell' or 'Buy'),
            // but they are checked only when the field is supplied.
            execution_type = execution_type.Trim();
            if (execution_type != "Sell" && execution_type != "Buy")
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "execution_type muss 'Sell' oder 'Buy' sein.", new { execution_type });
        }
        if (option_type != null)
        {
            option_type = option_type.Trim().ToUpper();
            if (option_type != "P" && option_type != "C")
                return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "option_type muss 'P' oder 'C' sein.", new { option_type });
        }
        // This list mirrors CreateLeg's; keeping the two identical keeps every creatable criterion
        // updatable, and the reverse.
        var validCriteria = new[] { "Delta", "Percentage (OTM)", "Fixed Premium", "Premium Range", "Strike Offset", "Leg to Leg Strike Offset", "Leg to Leg Strike Offset Closest", "Leg to Leg Strike MaxOffset maxPrice" };
        if (criterion_name != null && !validCriteria.Any(c => c.Equals(criterion_name, StringComparison.OrdinalIgnoreCase)))
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", $"Ungültiges Kriterium '{criterion_name}'.", new { criterion_name, validCriteria });
        // The stored leg is read only when a criterion value changes, because only then does the
        // sign rule need the current option type or criterion. Changing only option_type therefore
        // leaves stored values with their old sign. If the leg is missing and no option_type is
        // given, no adjustment happens and UpdateLegAsync decides the outcome.
        var storedLeg = criterion_value1.HasValue || criterion_value2.HasValue ? await _db.GetLegByIdAsync(leg_id) : null;
        // Values in the request win over stored ones. A put Delta leg switched to 'C' in the same
        // request with criterion_value1 -0.15 is stored as +0.15.
        var effectiveOption = option_type ?? storedLeg?.OptionType;
        // The empty fallback matches no listed criterion, which switches the adjustment off when
        // neither the request nor the stored leg names one.
        var effectiveCriterion = criterion_name ?? storedLeg?.CriterionName ?? "";
        // The pattern 'is "P" or "C"' binds to effectiveOption alone, so the condition reads:
        // criterion is in the list and the option is P or C.
        if (new[] { "Delta", "Leg to Leg Strike Offset", "Leg to Leg Strike Offset Closest", "Leg to Leg Strike MaxOffset maxPrice" }
            .Any(c => c.Equals(effectiveCriterion, StringComparison.OrdinalIgnoreCase)) && effectiveOption is "P" or "C")
        {
            // Put values negative, call values positive; a put's maxPrice premium keeps its sign.
            var sign = effectiveOption == "P" ? -1 : 1;
            // Math.Abs makes the result independent of the sign the caller typed: 0.15 and -0.15
            // both become -0.15 for a put and 0.15 for a call.
            if (criterion_value1.HasValue) criterion_value1 = sign * Math.Abs(criterion_value1.Value);
            // The maxPrice exemption applies only when sign is negative. For a call, the premium
            // in value2 is forced positive like any other value.
            if (criterion_value2.HasValue && !(sign < 0 && effectiveCriterion.Equals("Leg to Leg Strike MaxOffset maxPrice", StringComparison.OrdinalIgnoreCase)))
                criterion_value2 = sign * Math.Abs(criterion_value2.Value);
        }
        
        // Adjusted values are sent. A false result covers both an unknown leg and a request the
        // service found nothing to change in, and the two cases are not told apart.
        var success = await _db.UpdateLegAsync(leg_id,
            execution_type, option_type, criterion_name, criterion_value1, criterion_value2, highest_in_range, depend_leg_id, stop_loss_pct, take_profit_pct, stop_loss_use_high, slippage, dsl_exit_json,
            clear_depend_leg, clear_stop_loss, clear_take_profit, clear_stop_loss_use_high, clear_slippage, clear_dsl_exit_json);
        
        if (!success)
            return SYSAFEN_ToolResult.Error("NO_CHANGES", "Keine Änderungen vorgenommen (Leg nicht gefunden oder keine Werte angegeben).", new { leg_id });
        
        // The change list is built from the request, not read back from storage, so it shows what
        // was asked for, including the sign-adjusted criterion values.
        var updates = new List<string>();
        if (execution_type != null) updates.Add($"Execution: {execution_type}");
        if (option_type != null) updates.Add($"Option: {(option_type == "P" ? "Put" : "Call")}");
        if (criterion_name != null) updates.Add($"Kriterium: {criterion_name}");
        if (criterion_value1.HasValue) updates.Add($"Value1: {criterion_value1}");
        if (criterion_value2.HasValue) updates.Add($"Value2: {criterion_value2}");
        if (highest_in_range.HasValue) updates.Add($"Highest: {highest_in_range}");
        if (depend_leg_id.HasValue) updates.Add($"DependLeg: {depend_leg_id}");
        // P0 multiplies by 100 and shows no decimals, so a factor of 1.5 appears as 150 with the
        // current culture's percent sign.
        if (stop_loss_pct.HasValue) updates.Add($"StopLoss: {stop_loss_pct:P0}");
        if (take_profit_pct.HasValue) updates.Add($"TakeProfit: {take_profit_pct:P0}");
        if (stop_loss_use_high.HasValue) updates.Add($"StopLossUseHigh: {stop_loss_use_high}");
        if (slippage.HasValue) updates.Add($"Slippage: ${slippage}");
        // Only the fact that DSL exit JSON was supplied is reported, not its content; this method
        // neither parses nor checks the string.
        if (dsl_exit_json != null) updates.Add("DSL Exit: gesetzt");
        if (clear_depend_leg) updates.Add("DependLeg: entfernt");
        if (clear_stop_loss) updates.Add("StopLoss: entfernt");
        if (clear_take_profit) updates.Add("TakeProfit: entfernt");
        if (clear_stop_loss_use_high) updates.Add("StopLossUseHigh: reset false");
        if (clear_slippage) updates.Add("Slippage: entfernt");
        if (clear_dsl_exit_json) updates.Add("DSL Exit: entfernt");
        
        // The result carries only leg_id and the change list, not the updated leg, so a caller
        // must use list_legs to see the stored values.
        return SYSAFEN_ToolResult.Ok("leg", leg_id, null, new { leg_id, changes = updates.ToArray() });
    }

    /// <summary>
    /// The only failure reported is a false return from DeleteLegAsync, shown as NOT_FOUND. Legs
    /// that point to this one through depend_leg_id are not looked up here.
    /// </summary>
    [McpServerTool(Name = "delete_leg")]
    [Description(@"Löscht ein einzelnes Leg aus einer LegGroup.

BEISPIEL: Leg entfernen
→ delete_leg(leg_id: 25)

HINWEIS: Wenn andere Legs von diesem Leg abhängen (depend_leg_id), 
solltest du diese zuerst aktualisieren oder löschen!")]
    public async Task<string> DeleteLeg([Description("ID des zu löschenden Legs")] long leg_id)
    {
        var success = await _db.DeleteLegAsync(leg_id);
        
        return success 
            ? SYSAFEN_ToolResult.Ok("leg", leg_id, null, new { deleted = true, leg_id })
            : SYSAFEN_ToolResult.Error("NOT_FOUND", $"Leg mit ID {leg_id} wurde nicht gefunden.", new { leg_id });
    }

    [McpServerTool(Name = "list_legs")]
    [Description("Zeigt alle Legs einer LegGroup mit ihren Auswahlkriterien.")]
    public async Task<string> ListLegs([Description("ID der LegGroup")] long group_id)
    {
        // An empty result has the same shape as a filled one (group_id plus a legs array), so a
        // group with no legs and a nonexistent group look identical to the caller.
        var legs = await _db.ListLegsAsync(group_id);
        
        if (legs.Count == 0)
            return SYSAFEN_ToolResult.Ok("leg_list", data: new { group_id, legs = Array.Empty<object>() });
        
        // Only some columns are projected: highest_in_range, stop_loss_use_high, slippage and the
        // DSL exit JSON are left out. Criterion values appear as stored, so put deltas and offsets
        // show as negative.
        var result = legs.Select(leg => new
        {
            id = leg.Id,
            group_id = group_id,
            execution_type = leg.ExecutionType,
            option_type = leg.OptionType,
            criterion_name = leg.CriterionName,
            criterion_value1 = leg.CriterionValue1,
            criterion_value2 = leg.CriterionValue2 == 0 ? null : (decimal?)leg.CriterionValue2,
            depend_leg_id = leg.DependLegId,
            stop_loss_pct = leg.StopLossPct,
            take_profit_pct = leg.TakeProfitPct
        }).ToArray();
        
        return SYSAFEN_ToolResult.Ok("leg_list", data: new { group_id, legs = result });
    }

    // ========================================
    // Schnell-Tools für häufige Optionen-Strategien
    // ========================================

    [McpServerTool(Name = "quick_sell_put")]
    [Description("Schnell-Tool: Erstellt einen Sell Put mit Delta-Auswahl. Für einfache Strategien ohne komplexe Konfiguration.")]
    public async Task<string> QuickSellPut(
        [Description("ID der LegGroup")] long group_id,
        [Description("Delta-Wert, z.B. 0.10 für 10 Delta, 0.16 für 16 Delta")] decimal delta,
        [Description("StopLoss Faktor (Bruch), z.B. 1.5 für 150% (optional)")] decimal? stop_loss_pct = null,
        [Description("TakeProfit Faktor (Bruch), z.B. 0.5 für 50% (optional)")] decimal? take_profit_pct = null)
    {
        // Both bounds are inclusive and are checked on the positive form the caller sends.
        // CreateLeg then stores a put delta as negative, so 0.10 becomes -0.10.
        if (delta < 0.01m || delta > 0.50m)
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Delta sollte zwischen 0.01 und 0.50 liegen (1-50 Delta).", new { delta });
        
        // Fixed arguments are highest_in_range true and no depend leg; stop_loss_use_high and
        // slippage keep CreateLeg's defaults of false and null.
        return await CreateLeg(group_id, "Sell", "P", "Delta", delta, 0, true, null, stop_loss_pct, take_profit_pct);
    }

    [McpServerTool(Name = "quick_sell_call")]
    [Description("Schnell-Tool: Erstellt einen Sell Call mit Delta-Auswahl. Für einfache Strategien ohne komplexe Konfiguration.")]
    public async Task<string> QuickSellCall(
        [Description("ID der LegGroup")] long group_id,
        [Description("Delta-Wert, z.B. 0.10 für 10 Delta")] decimal delta,
        [Description("StopLoss Faktor (Bruch) (optional)")] decimal? stop_loss_pct = null,
        [Description("TakeProfit Faktor (Bruch) (optional)")] decimal? take_profit_pct = null)
    {
        // Same inclusive range as the put tool. CreateLeg leaves a positive call delta unchanged.
        if (delta < 0.01m || delta > 0.50m)
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Delta sollte zwischen 0.01 und 0.50 liegen.", new { delta });
        
        return await CreateLeg(group_id, "Sell", "C", "Delta", delta, 0, true, null, stop_loss_pct, take_profit_pct);
    }

    [McpServerTool(Name = "quick_buy_put")]
    [Description("Schnell-Tool: Erstellt einen Buy Put (Long Put) mit Delta-Auswahl. Häufig als Absicherung in Credit Spreads verwendet.")]
    public async Task<string> QuickBuyPut(
        [Description("ID der LegGroup")] long group_id,
        [Description("Delta-Wert, z.B. 0.05 für 5 Delta (typisch für Absicherung)")] decimal delta)
    {
        if (delta < 0.01m || delta > 0.50m)
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Delta sollte zwischen 0.01 und 0.50 liegen.", new { delta });
        
        // No stop loss or take profit is passed for this long leg, so both stay null on the
        // created leg.
        return await CreateLeg(group_id, "Buy", "P", "Delta", delta, 0, true, null, null, null);
    }

    [McpServerTool(Name = "quick_buy_call")]
    [Description("Schnell-Tool: Erstellt einen Buy Call (Long Call) mit Delta-Auswahl. Häufig als Absicherung in Call Credit Spreads verwendet.")]
    public async Task<string> QuickBuyCall(
        [Description("ID der LegGroup")] long group_id,
        [Description("Delta-Wert, z.B. 0.05 für 5 Delta (typisch für Absicherung)")] decimal delta)
    {
        if (delta < 0.01m || delta > 0.50m)
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "Delta sollte zwischen 0.01 und 0.50 liegen.", new { delta });
        
        // As with the long put, both exit factors are passed as null and the delta is kept
        // positive because this is a call.
        return await CreateLeg(group_id, "Buy", "C", "Delta", delta, 0, true, null, null, null);
    }

    // ========================================
    // Schnell-Tools für Iron Condor / Spreads (Leg-to-Leg)
    // ========================================

    [McpServerTool(Name = "quick_protective_put")]
    [Description(@"Erstellt einen Long Put mit Strike-Abstand zu einem anderen Leg (Absicherung).

VERWENDEN FÜR:
- Iron Condor: 'Buy Put 100 Punkte unter dem Short Put'
- Put Credit Spread: 'Long Put als Absicherung'

WICHTIG: Der Short Put muss ZUERST erstellt werden, dann diese Funktion mit dessen ID aufrufen!")]
    public async Task<string> QuickProtectivePut(
        [Description("ID der LegGroup")] long group_id,
        [Description("ID des Short Put Legs (muss vorher erstellt worden sein)")] long short_put_leg_id,
        [Description("Abstand in Punkten zum Short Put Strike (z.B. 100 für '100 Punkte unter dem Short Put')")] decimal offset_points)
    {
        // Zero and negative offsets are rejected, so CreateLeg always receives a positive offset
        // and turns it into -100 for a 100-point put offset.
        if (offset_points <= 0)
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "offset_points muss positiv sein (z.B. 100 für 100 Punkte Abstand).", new { offset_points });
        
        // The referenced leg's existence and type are not checked here. CreateLeg's depend_leg_id
        // requirement is always met because the id is passed directly.
        return await CreateLeg(
            group_id: group_id,
            execution_type: "Buy",
            option_type: "P",
            criterion_name: "Leg to Leg Strike Offset",
            criterion_value1: offset_points,
            criterion_value2: 0,
            highest_in_range: true,
            depend_leg_id: short_put_leg_id
        );
    }

    [McpServerTool(Name = "quick_protective_call")]
    [Description(@"Erstellt einen Long Call mit Strike-Abstand zu einem anderen Leg (Absicherung).

VERWENDEN FÜR:
- Iron Condor: 'Buy Call 100 Punkte über dem Short Call'
- Call Credit Spread: 'Long Call als Absicherung'

WICHTIG: Der Short Call muss ZUERST erstellt werden, dann diese Funktion mit dessen ID aufrufen!")]
    public async Task<string> QuickProtectiveCall(
        [Description("ID der LegGroup")] long group_id,
        [Description("ID des Short Call Legs (muss vorher erstellt worden sein)")] long short_call_leg_id,
        [Description("Abstand in Punkten zum Short Call Strike (z.B. 100 für '100 Punkte über dem Short Call')")] decimal offset_points)
    {
        // Same check as the protective put. For a call the positive offset stays positive, so 100
        // is stored as +100 relative to the referenced leg.
        if (offset_points <= 0)
            return SYSAFEN_ToolResult.Error("VALIDATION_ERROR", "offset_points muss positiv sein (z.B. 100 für 100 Punkte Abstand).", new { offset_points });
        
        // highest_in_range is set to true even though this criterion uses no range, matching the
        // protective put. Stop loss, take profit and slippage stay unset.
        return await CreateLeg(
            group_id: group_id,
            execution_type: "Buy",
            option_type: "C",
            criterion_name: "Leg to Leg Strike Offset",
            criterion_value1: offset_points,
            criterion_value2: 0,
            highest_in_range: true,
            depend_leg_id: short_call_leg_id
        );
    }
}
