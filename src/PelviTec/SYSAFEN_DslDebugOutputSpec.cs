/*
 * Builds a named debug output from a JSON object by reading a required name, an optional output
 * type and a required expression, which is handed to the expression parser. Both helper readers
 * accept only string-valued properties and otherwise return the given default.
 */
using System;
using System.Text.Json;

namespace PelviTec
{
    public sealed record SYSAFEN_DslDebugOutputSpec
    (
        string Name,
        SYSAFEN_DslOutputType OutputType,
        SYSAFEN_DslExpression Expression
    )
    {
        public static SYSAFEN_DslDebugOutputSpec Parse(JsonElement element)
        {
            string name = GetString(element, "name", null) ?? throw new ArgumentException("debugOutputs[].name ist Pflicht.");
            // The camelCase key wins; if neither key yields a recognised name, the enum's default
            // value is used.
            SYSAFEN_DslOutputType outputType = ParseEnum<SYSAFEN_DslOutputType>(element, "outputType", null) ?? ParseEnum<SYSAFEN_DslOutputType>(element, "output_type", null) ?? default;

            JsonElement exprElem;
            // "expression" is used when present; "expr" is read only if it is absent.
            if (!element.TryGetProperty("expression", out exprElem) && !element.TryGetProperty("expr", out exprElem))
            {
                throw new ArgumentException($"debugOutputs['{name}'] benötigt 'expression' (oder 'expr').");
            }

            SYSAFEN_DslExpression expr = SYSAFEN_DslExpressionParser.ParseExpression(exprElem);
            // Only the stored name is trimmed; the error message above shows it untrimmed.
            return new SYSAFEN_DslDebugOutputSpec(name.Trim(), outputType, expr);
        }

        private static string? GetString(JsonElement root, string propertyName, string? defaultValue)
        {
            if (root.TryGetProperty(propertyName, out JsonElement prop) && prop.ValueKind == JsonValueKind.String)
            {
                return prop.GetString() ?? defaultValue;
            }

            return defaultValue;
        }

        private static TEnum? ParseEnum<TEnum>(JsonElement root, string propertyName, TEnum? defaultValue) where TEnum : struct
        {
            if (root.TryGetProperty(propertyName, out JsonElement prop) && prop.ValueKind == JsonValueKind.String)
            {
                string? raw = prop.GetString();
                // Blank or unrecognised text returns the default instead of throwing; names match
                // regardless of case.
                if (!string.IsNullOrWhiteSpace(raw) && Enum.TryParse(raw, ignoreCase: true, out TEnum enumValue))
                {
                    return enumValue;
                }
            }

            return defaultValue;
        }
    }
}
