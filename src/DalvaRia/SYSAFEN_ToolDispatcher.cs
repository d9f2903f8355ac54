/*
 * Calls Program's non-public static ExecuteTool and GetAvailableTools through reflection, looking
 * each method up once when the class is first used and caching it. If a lookup finds nothing, the
 * wrappers return a German error string or an empty list instead of throwing.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalvaRia;

/// <summary>
/// Bridge zum MCP ToolDispatcher (aus Program.cs).
/// </summary>
public static class SYSAFEN_ToolDispatcher
{
    /// <summary>
    /// If more than one overload with this name exists, this lookup by name alone throws
    /// AmbiguousMatchException.
    /// </summary>
    private static readonly MethodInfo? _executeToolMethod =
        typeof(Program).GetMethod("ExecuteTool", BindingFlags.NonPublic | BindingFlags.Static);

    private static readonly MethodInfo? _getAvailableToolsMethod =
        typeof(Program).GetMethod("GetAvailableTools", BindingFlags.NonPublic | BindingFlags.Static);

    public static async Task<string> ExecuteToolAsync(
        IServiceProvider sp,
        string toolName,
        Dictionary<string, JsonElement> args)
    {
        if (_executeToolMethod == null)
            return $"Fehler: Tool-Dispatcher nicht initialisiert (ExecuteTool Method not found). tool='{toolName}'";

        // The argument order must match ExecuteTool's parameters; an exception that ExecuteTool
        // throws directly arrives wrapped in TargetInvocationException.
        var result = (Task<string>?)_executeToolMethod.Invoke(null, new object[] { sp, toolName, args });
        if (result == null)
            return $"Fehler: Tool-Dispatcher Invoke lieferte kein Ergebnis. tool='{toolName}'";

        return await result;
    }

    /// <summary>
    /// Liefert die Tool-Liste als List&lt;object&gt; (in Program als Anonymous Objects gebaut).
    /// Wichtig: Kein Typ erzwingen.
    /// </summary>
    public static List<object> GetAvailableTools()
    {
        if (_getAvailableToolsMethod == null)
            return new List<object>();

        // The cast needs the method to return exactly List<object>, and a null result becomes an
        // empty list.
        return (List<object>?)_getAvailableToolsMethod.Invoke(null, null) ?? new List<object>();
    }
}
