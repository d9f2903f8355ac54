using System.ComponentModel;
using System.Reflection;
using System.Text.Json;
using DalvaRia.Mcp.Contracts;
using DalvaRia.Services;
using DalvaRia.Specs;
using DalvaRia.Specs.Validation;
using DalvaRia.Tools;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using PelviTec;

namespace DalvaRia;

/// <summary>
/// The MCP server (HTTP, endpoint /mcp). The user schema's connection string comes with each
/// request in the header X-SYSAFEN-Connection; the market-data schema comes from the environment,
/// SYSAFEN_DATA_DB_CONNECTION (a full connection string) or SYSAFEN_DATA_DB_SCHEMA (a schema on
/// the user connection's server).
/// </summary>
public class Program
{
    public const string ConnectionHeader = "X-SYSAFEN-Connection";

    /// <summary>
    /// Tool classes whose constructor takes the two market-data settings as plain strings after
    /// their services.
    /// </summary>
    private static readonly Type[] DataDbToolTypes = { typeof(SYSAFEN_EventTools), typeof(SYSAFEN_IndicatorValueTools) };

    public static void Main(string[] args)
    {
        using var log = SYSAFEN_FileLogger.CreateScope(Path.Combine("logs", "DalvaRia"), SYSAFEN_FileLogger.LOGTYPE.ALL);
        var builder = WebApplication.CreateBuilder(args);

        builder.Services.AddHttpContextAccessor();
        builder.Services.AddScoped(sp => new SYSAFEN_DatabaseService(
            sp.GetRequiredService<IHttpContextAccessor>().HttpContext?.Request.Headers[ConnectionHeader].ToString() ?? ""));
        builder.Services.AddOptions<SYSAFEN_PreflightEnterpriseOptions>();
        builder.Services.AddSingleton<SYSAFEN_StrategySpecParser>();
        builder.Services.AddSingleton<SYSAFEN_StrategySpecPreflightValidator>();
        builder.Services.AddScoped<SYSAFEN_StrategySpecApplyService>();
        builder.Services.AddScoped<SYSAFEN_StrategySpecExportService>();

        var mcp = builder.Services.AddMcpServer().WithHttpTransport();
        foreach (var method in ToolMethods())
        {
            mcp.Services.AddSingleton(sp => method.IsStatic
                ? McpServerTool.Create(method, (object?)null, new McpServerToolCreateOptions { Services = sp })
                : McpServerTool.Create(method, r => CreateToolInstance(r.Services!, method.DeclaringType!),
                    new McpServerToolCreateOptions { Services = sp }));
        }

        var app = builder.Build();
        app.MapMcp("/mcp");
        app.Run();
    }

    /// <summary>
    /// Every [McpServerTool] method of the [McpServerToolType] classes in this assembly.
    /// </summary>
    private static IEnumerable<MethodInfo> ToolMethods() => typeof(Program).Assembly.GetTypes()
        .Where(t => t.GetCustomAttribute<McpServerToolTypeAttribute>() != null)
        .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
        .Where(m => m.GetCustomAttribute<McpServerToolAttribute>() != null);

    /// <summary>
    /// Builds a tool class for one call from the request's services; the market-data tools also get
    /// the two settings ("" when unset, which they report as not configured).
    /// </summary>
    private static object CreateToolInstance(IServiceProvider sp, Type toolType)
    {
        if (!DataDbToolTypes.Contains(toolType))
            return ActivatorUtilities.CreateInstance(sp, toolType);

        var config = sp.GetRequiredService<IConfiguration>();
        return ActivatorUtilities.CreateInstance(sp, toolType,
            config["SYSAFEN_DATA_DB_CONNECTION"] ?? "", config["SYSAFEN_DATA_DB_SCHEMA"] ?? "");
    }

    /// <summary>
    /// Runs a tool by name outside MCP (SYSAFEN_ToolDispatcher): built as the server builds it, from a
    /// scope of the given services, the arguments bound by parameter name.
    /// </summary>
    private static async Task<string> ExecuteTool(IServiceProvider sp, string toolName, Dictionary<string, JsonElement> args)
    {
        var method = ToolMethods().FirstOrDefault(m => ToolName(m) == toolName);
        if (method == null)
            return $"Fehler: Unbekanntes Tool '{toolName}'.";

        await using var scope = sp.CreateAsyncScope();
        var values = method.GetParameters().Select(p => args.TryGetValue(p.Name!, out var value)
            ? value.Deserialize(p.ParameterType, McpJsonUtilities.DefaultOptions)
            : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
        var result = method.Invoke(method.IsStatic ? null : CreateToolInstance(scope.ServiceProvider, method.DeclaringType!), values);
        return result as string ?? await (Task<string>)result!;
    }

    /// <summary>
    /// Name and description of every tool, as tools/list gives them (SYSAFEN_ToolDispatcher).
    /// </summary>
    private static List<object> GetAvailableTools() => ToolMethods()
        .Select(m => (object)new { name = ToolName(m), description = m.GetCustomAttribute<DescriptionAttribute>()?.Description })
        .ToList();

    private static string? ToolName(MethodInfo method) => method.GetCustomAttribute<McpServerToolAttribute>()!.Name;
}
