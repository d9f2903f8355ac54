/*
 * Turns DSL configuration JSON text into an immutable spec whose init-only properties keep their
 * defaults when the object is built directly. ParseFromConfigJson unwraps an optional dslSpec or
 * dsl_spec wrapper and re-parses a spec that was given as a JSON string. It then reads each
 * setting by its camelCase key first, its snake_case key second, and a default last. The private
 * helpers return null for a missing key or a value of the wrong JSON kind, which lets the ??
 * chains move on. Session, sources, debug outputs and the required expression go to their own
 * parsers.
 */
using System.Text.Json;

namespace PelviTec;

public sealed class SYSAFEN_DslSpec
{
    public string EngineVersion { get; init; } = "1";

    public SYSAFEN_DslOutputType OutputType { get; init; } = SYSAFEN_DslOutputType.Value;

    public SYSAFEN_DslNullHandling NullHandling { get; init; } = SYSAFEN_DslNullHandling.Throw;

    public bool ForceRecompute { get; init; } = false;

    public SYSAFEN_DslSessionSpec Session { get; init; } = SYSAFEN_DslSessionSpec.DefaultUsEquitiesSession;

    /// <summary>
    /// If true, computed DSL values are persisted into the database.
    /// If false, evaluation is performed in-memory only (no DB persistence).
    /// </summary>
    public bool PersistValuesToDatabase { get; init; } = true;

    public SYSAFEN_DslExpression Expression { get; init; } = new SYSAFEN_DslConstantExpression(0m);

    public IReadOnlyList<SYSAFEN_DslSourceSpec> Sources { get; init; } = Array.Empty<SYSAFEN_DslSourceSpec>();

    public IReadOnlyList<SYSAFEN_DslDebugOutputSpec> DebugOutputs { get; init; } = Array.Empty<SYSAFEN_DslDebugOutputSpec>();

    /// <summary>
    /// Throws ArgumentException for blank text, for a root that is not an object after unwrapping,
    /// and for a missing expression. Malformed JSON surfaces as the JsonException from
    /// JsonDocument.Parse.
    /// </summary>
    public static SYSAFEN_DslSpec ParseFromConfigJson(string configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
            throw new ArgumentException("DSL config_json darf nicht leer sein.", nameof(configJson));

        using JsonDocument doc = JsonDocument.Parse(configJson);
        JsonElement root = doc.RootElement;

        // Allow wrapper forms:
        // 1) { "dslSpec": { ... } }
        // 2) { "dsl_spec": { ... } }
        // 3) { "dslSpec": "{\"version\":\"1\",...}" }  (top-level string containing JSON)
        // 4) { "dsl_spec": "{\"version\":\"1\",...}" }
        if (root.ValueKind == JsonValueKind.Object)
        {
            // If both wrapper keys are present, dslSpec wins and dsl_spec is ignored. The wrapped
            // value replaces root whatever its kind, and non-objects fail the object check below.
            if (root.TryGetProperty("dslSpec", out JsonElement wrapped))
                root = wrapped;
            else if (root.TryGetProperty("dsl_spec", out JsonElement snake))
                root = snake;
        }

        // If DSL Spec was provided as a JSON string, parse it once more.
        if (root.ValueKind == JsonValueKind.String)
        {
            string? jsonText = root.GetString();
            // A blank inner string is not re-parsed, so root stays a String and the object check
            // below throws.
            if (!string.IsNullOrWhiteSpace(jsonText))
            {
                using JsonDocument inner = JsonDocument.Parse(jsonText);
                // Clone detaches the element from inner, which is disposed when this block ends
                // while root is still read further down.
                root = inner.RootElement.Clone();
            }
        }

        if (root.ValueKind != JsonValueKind.Object)
            throw new ArgumentException("DSL Spec muss ein JSON Object sein.");

        string engineVersion = GetString(root, "engineVersion")
                               ?? GetString(root, "engine_version")
                               ?? "1";

        // For example, "outputType": "value" matches Value case-insensitively. An unknown name or
        // a non-string value yields null, so output_type is tried next and then Value is used.
        SYSAFEN_DslOutputType outputType = ParseEnum<SYSAFEN_DslOutputType>(root, "outputType") ??
                                       ParseEnum<SYSAFEN_DslOutputType>(root, "output_type") ??
                                       SYSAFEN_DslOutputType.Value;

        SYSAFEN_DslNullHandling nullHandling = ParseEnum<SYSAFEN_DslNullHandling>(root, "nullHandling") ??
                                           ParseEnum<SYSAFEN_DslNullHandling>(root, "null_handling") ??
                                           SYSAFEN_DslNullHandling.Throw;

        // The string "true" is not a JSON boolean, so GetBool returns null and the default
        // applies: false here, and true for persistence below.
        bool forceRecompute = GetBool(root, "forceRecompute") ??
                              (GetBool(root, "force_recompute") ?? false);

        bool persistValues = GetBool(root, "persistValuesToDatabase") ??
                             (GetBool(root, "persist_values_to_database") ?? true);

        SYSAFEN_DslSessionSpec session = SYSAFEN_DslSessionSpec.DefaultUsEquitiesSession;
        // A session value that is not an object is ignored, and the default US equities session is
        // kept.
        if (root.TryGetProperty("session", out JsonElement sessionEl) && sessionEl.ValueKind == JsonValueKind.Object)
        {
            session = SYSAFEN_DslSessionSpec.Parse(sessionEl);
        }

        IReadOnlyList<SYSAFEN_DslSourceSpec> sources = Array.Empty<SYSAFEN_DslSourceSpec>();
        // Only the camelCase key is read for sources. Array items that are not objects are skipped
        // without error, so [1, {...}] yields one source.
        if (root.TryGetProperty("sources", out JsonElement sourcesEl) && sourcesEl.ValueKind == JsonValueKind.Array)
        {
            List<SYSAFEN_DslSourceSpec> list = new List<SYSAFEN_DslSourceSpec>();
            foreach (JsonElement item in sourcesEl.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                list.Add(SYSAFEN_DslSourceSpec.Parse(item));
            }
            sources = list;
        }

        IReadOnlyList<SYSAFEN_DslDebugOutputSpec> debug = Array.Empty<SYSAFEN_DslDebugOutputSpec>();
        if (root.TryGetProperty("debugOutputs", out JsonElement debugEl) && debugEl.ValueKind == JsonValueKind.Array)
        {
            List<SYSAFEN_DslDebugOutputSpec> list = new List<SYSAFEN_DslDebugOutputSpec>();
            foreach (JsonElement item in debugEl.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                list.Add(SYSAFEN_DslDebugOutputSpec.Parse(item));
            }
            debug = list;
        }
        else if (root.TryGetProperty("debug_outputs", out JsonElement debugSnake) && debugSnake.ValueKind == JsonValueKind.Array)
        {
            List<SYSAFEN_DslDebugOutputSpec> list = new List<SYSAFEN_DslDebugOutputSpec>();
            foreach (JsonElement item in debugSnake.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                list.Add(SYSAFEN_DslDebugOutputSpec.Parse(item));
            }
            debug = list;
        }

        // Unlike the other settings, expression has no fallback here. The property's constant-0
        // default applies only to objects built directly.
        if (!root.TryGetProperty("expression", out JsonElement exprEl))
            throw new ArgumentException("DSL Spec benötigt property 'expression'.");

        SYSAFEN_DslExpression expression = SYSAFEN_DslExpressionParser.ParseExpression(exprEl);

        return new SYSAFEN_DslSpec
        {
            EngineVersion = engineVersion,
            OutputType = outputType,
            NullHandling = nullHandling,
            ForceRecompute = forceRecompute,
            PersistValuesToDatabase = persistValues,
            Session = session,
            Sources = sources,
            DebugOutputs = debug,
            Expression = expression
        };
    }

    private static string? GetString(JsonElement root, string propertyName)
    {
        if (root.TryGetProperty(propertyName, out JsonElement el) && el.ValueKind == JsonValueKind.String)
            return el.GetString();
        return null;
    }

    /// <summary>
    /// Returns null rather than false for a missing key or any non-boolean kind, so callers can
    /// tell absence apart from an explicit false.
    /// </summary>
    private static bool? GetBool(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out JsonElement el))
            return null;
        if (el.ValueKind == JsonValueKind.True)
            return true;
        if (el.ValueKind == JsonValueKind.False)
            return false;
        return null;
    }

    private static TEnum? ParseEnum<TEnum>(JsonElement root, string propertyName) where TEnum : struct
    {
        if (root.TryGetProperty(propertyName, out JsonElement el) && el.ValueKind == JsonValueKind.String)
        {
            string? text = el.GetString();
            // Enum.TryParse also accepts numeric text such as "1" as the underlying value, even
            // when no member is defined for it.
            if (!string.IsNullOrWhiteSpace(text) && Enum.TryParse<TEnum>(text, ignoreCase: true, out TEnum value))
                return value;
        }

        return null;
    }
}
