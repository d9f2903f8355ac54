using System.Text.Json;

namespace DalvaRia.Triggers;

/// <summary>
/// Reads parts of a stored UniversalTrigger JSON (mainTriggerType / string-encoded mainTriggerJson)
/// without throwing.
/// </summary>
public static class SYSAFEN_UniversalTriggerInspector
{
    /// <summary>
    /// The innerTriggerType of an interval trigger as create_interval_trigger and
    /// create_every_minute_when_true_trigger write it; null for anything else or unreadable JSON.
    /// </summary>
    public static string? TryGetIntervalInnerTriggerType(string? triggerJson)
    {
        if (string.IsNullOrWhiteSpace(triggerJson))
        {
            return null;
        }

        try
        {
            using var outer = JsonDocument.Parse(triggerJson);
            var root = outer.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("mainTriggerType", out var typeEl) || typeEl.ValueKind != JsonValueKind.String
                || typeEl.GetString() != "SYSAFEN_IntervalTrigger"
                || !root.TryGetProperty("mainTriggerJson", out var mainEl) || mainEl.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            using var main = JsonDocument.Parse(mainEl.GetString() ?? "");
            return main.RootElement.ValueKind == JsonValueKind.Object
                && main.RootElement.TryGetProperty("innerTriggerType", out var innerEl)
                && innerEl.ValueKind == JsonValueKind.String
                ? innerEl.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
