/*
 * Reads typed values from a JSON object by property name without throwing. Each reader goes
 * through TryGet, which finds nothing unless the input is an object that holds the property, and
 * then returns null when the value's kind does not fit. The derived readers build on simpler ones:
 * ReadInt on ReadDecimal, the unit-aware reader on ReadDecimal and ReadString, and the time-of-day
 * reader on ReadAny and ReadInt. Only TryReadMsOfDay reports a message, through a false return
 * rather than an exception.
 */
using System.Globalization;
using System.Text.Json;

namespace DalvaRia.Specs;

/// <summary>
/// Tolerante Leser für Spec-JSON: fehlend, falscher Typ oder kein Objekt => null (wirft nie).
/// </summary>
public static class SYSAFEN_StrategySpecJsonReader
{
    private static bool TryGet(JsonElement obj, string name, out JsonElement el)
    {
        el = default;
        // The kind check comes first because TryGetProperty throws on non-object elements, so
        // arrays, strings or a default element simply give false.
        return obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out el);
    }

    public static string? ReadString(JsonElement obj, string name)
        => TryGet(obj, name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    public static bool? ReadBool(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var el))
            return null;
        if (el.ValueKind == JsonValueKind.True)
            return true;
        if (el.ValueKind == JsonValueKind.False)
            return false;
        return null;
    }

    public static decimal? ReadDecimal(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var el))
            return null;
        if (el.ValueKind == JsonValueKind.Number)
            return el.TryGetDecimal(out var d) ? d : null;
        // NumberStyles.Number with the invariant culture allows surrounding spaces, a sign and
        // thousands separators, so "1,000.5" gives 1000.5.
        if (el.ValueKind == JsonValueKind.String
            && decimal.TryParse(el.GetString()?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var ds))
            return ds;
        return null;
    }

    // Ganzzahlen (auch 5.0 oder "10"); Bruchzahlen oder Überlauf => null.
    public static int? ReadInt(JsonElement obj, string name)
    {
        var d = ReadDecimal(obj, name);
        // Comparing with Truncate lets 5.0 through but rejects 5.5, and the range test runs before
        // the cast so the cast cannot overflow.
        if (d is null || decimal.Truncate(d.Value) != d.Value || d.Value < int.MinValue || d.Value > int.MaxValue)
            return null;
        return (int)d.Value;
    }

    /// <summary>
    /// Wert mit optionaler Einheit: Einheit %/percent/percentage/prozent oder ein String "20%" => Wert/100.
    /// </summary>
    public static decimal? ReadDecimalWithOptionalUnit(JsonElement obj, string valueName, string unitName)
    {
        if (!TryGet(obj, valueName, out var el))
            return null;
        decimal? value = ReadDecimal(obj, valueName);
        var isPercent = false;
        // A trailing percent sign is tried only when the value is neither a number nor a plain
        // numeric string, so "20%" becomes 20 and is marked as a percentage.
        if (value is null && el.ValueKind == JsonValueKind.String)
        {
            var s = el.GetString()!.Trim();
            if (s.EndsWith('%')
                && decimal.TryParse(s[..^1].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var p))
            {
                value = p;
                isPercent = true;
            }
        }
        if (value is null)
            return null;
        var unit = ReadString(obj, unitName)?.Trim().ToLowerInvariant();
        // The unit is only considered when the value is not already a percentage, so "20%" with
        // unit "percent" is divided once, giving 0.2; 15 with unit "Prozent" gives 0.15.
        if (!isPercent && unit is "%" or "percent" or "percentage" or "prozent")
            isPercent = true;
        return isPercent ? value.Value / 100m : value;
    }

    public static JsonElement? ReadAny(JsonElement obj, string name)
        => TryGet(obj, name, out var el) ? el : null;

    public static JsonElement? ReadObject(JsonElement obj, string name)
        => TryGet(obj, name, out var el) && el.ValueKind == JsonValueKind.Object ? el : null;

    /// <summary>
    /// Array von Strings (Nicht-Strings werden übersprungen) oder ein einzelner String, an Kommas getrennt.
    /// </summary>
    public static string[]? ReadStringArray(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var el))
            return null;
        if (el.ValueKind == JsonValueKind.Array)
            return el.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToArray();
        if (el.ValueKind == JsonValueKind.String)
            return el.GetString()!.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return null;
    }

    public static IEnumerable<JsonElement> EnumerateArray(JsonElement obj, string name)
        => TryGet(obj, name, out var el) && el.ValueKind == JsonValueKind.Array ? el.EnumerateArray().ToArray() : Array.Empty<JsonElement>();

    /// <summary>
    /// Millisekunden seit Mitternacht aus msName (Vorrang) oder timeName ("HH:mm[:ss]").
    /// Beide fehlend (oder null) => true mit msOfDay=null.
    /// </summary>
    public static bool TryReadMsOfDay(JsonElement obj, string msName, string timeName, out int? msOfDay, out string? error)
    {
        msOfDay = null;
        error = null;
        var ms = ReadAny(obj, msName);
        // A present, non-null millisecond value wins even when the time text is also set; an
        // explicit JSON null falls back to the time property.
        if (ms is { ValueKind: not JsonValueKind.Null })
        {
            var v = ReadInt(obj, msName);
            // 86,399,999 is the last millisecond of a day; fractional values also fail here
            // because ReadInt returns null for them.
            if (v is null || v < 0 || v > 86_399_999)
            {
                error = $"{msName} muss eine ganze Zahl zwischen 0 und 86399999 (ms seit Mitternacht) sein.";
                return false;
            }
            msOfDay = v;
            return true;
        }

        var time = ReadAny(obj, timeName);
        if (time is null || time.Value.ValueKind == JsonValueKind.Null)
            return true;
        var s = time.Value.ValueKind == JsonValueKind.String ? time.Value.GetString()?.Trim() : null;
        // Hours may have one digit and seconds are optional, so "9:05" gives 32,700,000 ms, while
        // a non-string value or "24:00" leads to the error.
        if (string.IsNullOrEmpty(s)
            || !TimeOnly.TryParseExact(s, new[] { "H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
        {
            error = $"{timeName} muss eine Uhrzeit im Format 'HH:mm' sein (z.B. '15:55').";
            return false;
        }
        msOfDay = (int)(t.ToTimeSpan().TotalMilliseconds);
        return true;
    }
}
