/*
 * Builds DSL expression records from a JSON tree whose nodes name their type in kind.
 * ParseExpression dispatches on the trimmed, lower-cased kind and recurses through
 * RequireExpression for child nodes, so one call parses the whole tree depth-first. The field
 * helpers read snake_case keys, treat JSON null like an absent key and throw ArgumentException
 * naming the kind and key. The first bad node stops the parse. Strings such as op, mode and unit
 * pass through unchecked, while const values, weekdays, dates and enum fields are converted here.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviTec;

/// <summary>
/// Turns a JSON expression tree (nodes discriminated by "kind", snake_case keys) into the DSL records.
/// Operator, mode and unit strings are kept as written; the engine checks them.
/// </summary>
public static class SYSAFEN_DslExpressionParser
{
    /// <summary>
    /// Used only for the option_quote selector. Property names match regardless of case, enum
    /// values may be given as names, and metadata properties such as $type need not come first in
    /// the object.
    /// </summary>
    private static readonly JsonSerializerOptions SelectorJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowOutOfOrderMetadataProperties = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Throws ArgumentException for a non-object element, for a missing or unknown kind, or for any
    /// invalid field in this node or below it.
    /// </summary>
    public static SYSAFEN_DslExpression ParseExpression(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new ArgumentException($"DSL expression muss ein JSON Object sein (gefunden: {element.ValueKind}).");

        // Lower-casing and trimming make " Binary " and "binary" the same kind.
        string kind = (GetString(element, "kind") ?? throw new ArgumentException("DSL expression benötigt 'kind'.")).Trim().ToLowerInvariant();

        // An explicit weekday_bitmask wins, and weekday is read only when the bitmask is absent or
        // null. rolling_mean and rolling_std are rolling with op fixed to mean or std. session_ms
        // and ms_of_day read no fields, and any extra keys on them are ignored. For option_quote,
        // the selector is deserialized with SelectorJsonOptions and a null result becomes an
        // ArgumentException.
        return kind switch
        {
            "const" => ParseConst(element),
            "source" => new SYSAFEN_DslSourceExpression(RequireString(element, kind, "data_source"), GetString(element, "field")),
            "intraday_bucket_stat" => new SYSAFEN_DslIntradayBucketStatExpression(
                RequireString(element, kind, "data_source"),
                RequireString(element, kind, "metric"),
                GetInt(element, kind, "lookback_years"),
                GetDate(element, kind, "from_date"),
                GetDate(element, kind, "to_date"),
                GetInt(element, kind, "weekday_bitmask") ?? GetWeekdayMask(element)),
            "unary" => new SYSAFEN_DslUnaryExpression(RequireString(element, kind, "op"), RequireExpression(element, kind, "arg")),
            "binary" => new SYSAFEN_DslBinaryExpression(RequireString(element, kind, "op"), RequireExpression(element, kind, "left"), RequireExpression(element, kind, "right")),
            "if" => new SYSAFEN_DslIfExpression(RequireExpression(element, kind, "condition"), RequireExpression(element, kind, "then"), RequireExpression(element, kind, "else")),
            "shift" => new SYSAFEN_DslShiftExpression(RequireExpression(element, kind, "expr"), ParseOffset(element, kind)),
            "pct_change" => new SYSAFEN_DslPctChangeExpression(RequireExpression(element, kind, "expr"), ParseOffset(element, kind)),
            "rolling" => new SYSAFEN_DslRollingExpression(RequireString(element, kind, "op"), RequireExpression(element, kind, "expr"), ParseWindow(element, kind)),
            "rolling_mean" => new SYSAFEN_DslRollingExpression("mean", RequireExpression(element, kind, "expr"), ParseWindow(element, kind)),
            "rolling_std" => new SYSAFEN_DslRollingExpression("std", RequireExpression(element, kind, "expr"), ParseWindow(element, kind)),
            "ema" => new SYSAFEN_DslEmaExpression(RequireExpression(element, kind, "expr"), RequireInt(element, kind, "period")),
            "opening_range" => new SYSAFEN_DslOpeningRangeExpression(RequireExpression(element, kind, "expr"), RequireInt(element, kind, "minutes"), GetString(element, "mode")),
            "session_value" => new SYSAFEN_DslSessionValueExpression(RequireString(element, kind, "mode"), RequireExpression(element, kind, "expr")),
            "cross_up" => new SYSAFEN_DslCrossUpExpression(RequireExpression(element, kind, "left"), RequireExpression(element, kind, "right")),
            "cross_down" => new SYSAFEN_DslCrossDownExpression(RequireExpression(element, kind, "left"), RequireExpression(element, kind, "right")),
            "session_ms" => new SYSAFEN_DslSessionMsExpression(),
            "ms_of_day" => new SYSAFEN_DslMsOfDayExpression(),
            "option_quote" => new SYSAFEN_DslOptionQuoteExpression(
                Require(element, kind, "selector").Deserialize<SYSAFEN_DslOptionSelector>(SelectorJsonOptions)
                    ?? throw new ArgumentException("DSL 'option_quote' benötigt 'selector'."),
                RequireEnum<SYSAFEN_DslOptionQuoteField>(element, kind, "field"),
                RequireEnum<DataGranularity>(element, kind, "granularity")),
            _ => throw new ArgumentException($"Unbekannter DSL kind '{kind}'.")
        };
    }

    /// <summary>
    /// A number or numeric string; "0.1%" or unit 'percent'/'%' divides by 100 (once). A bool gives a bool constant.
    /// </summary>
    private static SYSAFEN_DslExpression ParseConst(JsonElement element)
    {
        JsonElement value = Require(element, "const", "value");
        // Booleans are checked first, so true and false become a bool constant and never reach the
        // percent handling.
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False)
            return new SYSAFEN_DslConstantBoolExpression(value.GetBoolean());

        bool percent = false;
        decimal number;
        if (value.ValueKind == JsonValueKind.Number)
        {
            number = value.GetDecimal();
        }
        else if (value.ValueKind == JsonValueKind.String)
        {
            string text = (value.GetString() ?? "").Trim();
            // A trailing percent sign is removed before parsing: "0.1%" leaves "0.1" with percent
            // set.
            if (text.EndsWith('%'))
            {
                percent = true;
                text = text[..^1].Trim();
            }
            // Invariant culture with NumberStyles.Float accepts "-1.5" and "1e-3" but not "0,5" or
            // "1,000".
            if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                throw new ArgumentException($"DSL 'const'.value '{value.GetString()}' ist keine Zahl.");
        }
        else
        {
            throw new ArgumentException("DSL 'const'.value muss number, bool oder string sein.");
        }

        string? unit = GetString(element, "unit")?.Trim();
        // The unit and a trailing % set the same flag, so "5%" with unit percent gives 0.05, not
        // 0.0005.
        if (string.Equals(unit, "percent", StringComparison.OrdinalIgnoreCase) || unit == "%")
            percent = true;

        // For example, 4745 stays 4745, and "0.1%" gives 0.1 / 100 = 0.001.
        return new SYSAFEN_DslConstantExpression(percent ? number / 100m : number);
    }

    private static SYSAFEN_DslShiftOffset ParseOffset(JsonElement element, string kind)
    {
        JsonElement offset = Require(element, kind, "offset");
        if (offset.ValueKind != JsonValueKind.Object)
            throw new ArgumentException($"DSL '{kind}'.offset muss ein Object {{minutes|sessions}} sein.");
        // Both minutes and sessions are optional, so an empty offset object passes and yields two
        // nulls.
        return new SYSAFEN_DslShiftOffset(GetInt(offset, kind, "minutes"), GetInt(offset, kind, "sessions"));
    }

    private static SYSAFEN_DslWindow ParseWindow(JsonElement element, string kind)
    {
        JsonElement window = Require(element, kind, "window");
        if (window.ValueKind != JsonValueKind.Object)
            throw new ArgumentException($"DSL '{kind}'.window muss ein Object {{unit, size}} sein.");
        // The kind is extended with .window so that errors name the nested object, as in DSL
        // 'rolling.window'.size.
        return new SYSAFEN_DslWindow(RequireString(window, kind + ".window", "unit"), RequireInt(window, kind + ".window", "size"));
    }

    /// <summary>
    /// "weekday" as a DayOfWeek name (or a unique prefix) or number (0 = Sunday), or an array of these,
    /// turned into the engine's bitmask (Sunday = 1 … Saturday = 64).
    /// </summary>
    private static int? GetWeekdayMask(JsonElement element)
    {
        // Returns null when weekday is missing or null, so intraday_bucket_stat then gets no mask
        // at all.
        if (!element.TryGetProperty("weekday", out JsonElement weekday) || weekday.ValueKind == JsonValueKind.Null)
            return null;

        int mask = 0;
        // A single value is handled as a one-element array, and an empty array yields mask 0
        // rather than null.
        foreach (JsonElement item in weekday.ValueKind == JsonValueKind.Array ? weekday.EnumerateArray().ToArray() : new[] { weekday })
        {
            // Non-strings use their raw text: 3 becomes "3", while true or 2.5 match no day and
            // fail.
            string text = item.ValueKind == JsonValueKind.String ? (item.GetString() ?? "").Trim() : item.GetRawText();
            // Numbers map directly, with 0 meaning Sunday. Otherwise a text of at least two
            // characters is matched as a case-insensitive prefix of the DayOfWeek names in value
            // order, so "Mo" gives 1 and "fri" gives 5. A single letter gives -1.
            int day = int.TryParse(text, out int n) ? n
                : text.Length < 2 ? -1 : Array.FindIndex(Enum.GetNames<DayOfWeek>(), name => name.StartsWith(text, StringComparison.OrdinalIgnoreCase));
            if (day is < 0 or > 6)
                throw new ArgumentException($"DSL 'intraday_bucket_stat'.weekday '{text}' ist kein Wochentag.");
            // For example, ["Mo", "Fr"] sets 1 << 1 and 1 << 5, giving 2 | 32 = 34; a repeated day
            // sets the same bit again.
            mask |= 1 << day;
        }
        return mask;
    }

    private static JsonElement Require(JsonElement element, string kind, string key)
    {
        // JSON null counts as missing, so every required field rejects both cases.
        if (!element.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            throw new ArgumentException($"DSL '{kind}' benötigt '{key}'.");
        return value;
    }

    private static SYSAFEN_DslExpression RequireExpression(JsonElement element, string kind, string key) =>
        ParseExpression(Require(element, kind, key));

    private static string? GetString(JsonElement element, string key) =>
        element.TryGetProperty(key, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    private static string RequireString(JsonElement element, string kind, string key)
    {
        // A non-string value and a blank string fail alike, and the text is returned untrimmed.
        string? text = Require(element, kind, key).ValueKind == JsonValueKind.String ? GetString(element, key) : null;
        if (string.IsNullOrWhiteSpace(text))
            throw new ArgumentException($"DSL '{kind}'.{key} muss ein nicht-leerer String sein.");
        return text;
    }

    private static int? GetInt(JsonElement element, string kind, string key)
    {
        if (!element.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            return null;
        // Fractions and values outside the Int32 range fail, such as 2.5 or 3000000000.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int number))
            throw new ArgumentException($"DSL '{kind}'.{key} muss eine ganze Zahl sein.");
        return number;
    }

    private static int RequireInt(JsonElement element, string kind, string key)
    {
        // Calling Require first makes a missing key fail with the required-field message instead
        // of the integer message. It also guarantees that GetInt below returns a value.
        Require(element, kind, key);
        return GetInt(element, kind, key)!.Value;
    }

    private static DateOnly? GetDate(JsonElement element, string kind, string key)
    {
        if (!element.TryGetProperty(key, out JsonElement value) || value.ValueKind == JsonValueKind.Null)
            return null;
        // Only the exact form yyyy-MM-dd passes: 2024-01-02 does, but 2024-1-2 or a date with a
        // time does not.
        if (value.ValueKind != JsonValueKind.String
            || !DateOnly.TryParseExact(value.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly date))
            throw new ArgumentException($"DSL '{kind}'.{key} muss ein Datum YYYY-MM-DD sein.");
        return date;
    }

    private static TEnum RequireEnum<TEnum>(JsonElement element, string kind, string key) where TEnum : struct, Enum
    {
        string text = RequireString(element, kind, key).Trim();
        // Numeric strings are rejected because Enum.TryParse would accept them even for values
        // with no named member; names match ignoring case.
        if (int.TryParse(text, out _) || !Enum.TryParse(text, ignoreCase: true, out TEnum value))
            throw new ArgumentException($"DSL '{kind}'.{key} '{text}' ist ungültig. Erlaubt: {string.Join(", ", Enum.GetNames<TEnum>())}.");
        return value;
    }
}
