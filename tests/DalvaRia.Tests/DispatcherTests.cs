/*
 * Checks that SYSAFEN_ToolDispatcher mirrors the MCP server: its tool list matches the names and
 * descriptions served over MCP, and ExecuteToolAsync returns the same text, binds JSON arguments
 * by name and turns unknown tool names into an error text. The in-process tests share one
 * SysafenServer fixture and call the dispatcher with its service provider. The logging test
 * instead starts a separate server process, calls two tools over MCP and then reads the log files
 * that process writes.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Client;

namespace DalvaRia.Tests;

public class DispatcherTests : IClassFixture<SysafenServer>
{
    private readonly SysafenServer _server;

    public DispatcherTests(SysafenServer server) => _server = server;

    /// <summary>
    /// Round-trips an anonymous object through JSON into the name-to-JsonElement dictionary that
    /// ExecuteToolAsync takes, so each property becomes a tool argument under its own name.
    /// </summary>
    private static Dictionary<string, JsonElement> Args(object args)
        => JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(JsonSerializer.Serialize(args))!;

    [Fact]
    public async Task GetAvailableTools_ListsEveryToolOfToolsListWithItsDescription()
    {
        var listed = (await _server.Client.ListToolsAsync()).ToDictionary(t => t.Name, t => t.Description);

        // GetAvailableTools returns objects of its own shape, so they are serialised and read back
        // as string dictionaries with "name" and "description" keys before being compared with the
        // MCP listing.
        var tools = JsonSerializer.Deserialize<List<Dictionary<string, string>>>(JsonSerializer.Serialize(SYSAFEN_ToolDispatcher.GetAvailableTools()))!;

        Assert.Equal(listed, tools.ToDictionary(t => t["name"]!, t => t["description"]));
    }

    [Fact]
    public async Task ExecuteToolAsync_ToolWithoutArguments_AnswersAsOverMcp()
    {
        var text = await SYSAFEN_ToolDispatcher.ExecuteToolAsync(_server.Services, "help_overview", new());

        Assert.Equal(await _server.CallTextAsync("help_overview"), text);
    }

    [Fact]
    public async Task ExecuteToolAsync_BindsArgumentsByNameAndDefaultsTheMissingOnes()
    {
        // The dispatcher call has no HTTP request behind it, so the test puts a context carrying
        // the user connection header on the shared accessor for create_strategy to read.
        var context = new DefaultHttpContext();
        context.Request.Headers[Program.ConnectionHeader] = _server.UserConnectionString;
        _server.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = context;

        var text = await SYSAFEN_ToolDispatcher.ExecuteToolAsync(_server.Services, "create_strategy",
            Args(new { name = "Dispatched", symbol = "qqq", trade_fee = 2.5 }));

        // The symbol is expected in upper case ("qqq" becomes "QQQ"), and backtest_start_date,
        // which was not passed, is expected to come back as 2022-07-01.
        var created = JsonDocument.Parse(text).RootElement.GetProperty("created");
        Assert.Equal("QQQ", created.GetProperty("symbol").GetString());
        Assert.Equal("2022-07-01", created.GetProperty("backtest_start_date").GetString());
        Assert.Equal(1L, await _server.ScalarAsync("SELECT COUNT(*) FROM strategy WHERE name='Dispatched'"));
    }

    [Fact]
    public async Task ExecuteToolAsync_UnknownTool_AnswersAnErrorText()
    {
        var text = await SYSAFEN_ToolDispatcher.ExecuteToolAsync(_server.Services, "no_such_tool", new());

        Assert.Contains("no_such_tool", text);
        Assert.StartsWith("Fehler", text);
    }

    /// <summary>
    /// The logger starts once per process, so the server runs here in a process of its own, with a
    /// working directory of its own.
    /// </summary>
    [Fact]
    public async Task Server_LogsTheSqlOfItsToolCallsToItsLogFile()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var start = new ProcessStartInfo("dotnet", $"\"{typeof(Program).Assembly.Location}\" --urls http://127.0.0.1:0")
        {
            WorkingDirectory = dir,
            RedirectStandardOutput = true,
            Environment = { ["SYSAFEN_DATA_DB_SCHEMA"] = _server.DataSchema }
        };
        using var process = Process.Start(start)!;
        try
        {
            string? line;
            // Skips startup output until the host prints its address; binding to port 0 lets the
            // OS pick a free port, so the URL is only known from this line.
            while ((line = await process.StandardOutput.ReadLineAsync()) != null && !line.Contains("Now listening on: "))
            {
            }
            var url = line!.Split("Now listening on: ")[1].Trim();

            var http = new HttpClient();
            http.DefaultRequestHeaders.Add(Program.ConnectionHeader, _server.UserConnectionString);
            await using var client = await McpClient.CreateAsync(new HttpClientTransport(
                new HttpClientTransportOptions { Endpoint = new Uri(url + "/mcp"), TransportMode = HttpTransportMode.StreamableHttp }, http, null, true));
            await client.CallToolAsync("create_strategy", new Dictionary<string, object?> { ["name"] = "Logged" });
            await client.CallToolAsync("list_event_types");

            var expected = new[] { "[SQL_EXECUTE] INSERT INTO strategy", "[SQL_EXECUTE] ListEventTypes" };
            var log = "";
            // Polls the DalvaRia_*.log files under the process's logs directory up to 50 times,
            // 100 ms apart (about five seconds), until both SQL markers appear, since the log can
            // be written after the tool calls return.
            for (var i = 0; i < 50 && !expected.All(log.Contains); i++, await Task.Delay(100))
                log = string.Concat(Directory.GetFiles(Path.Combine(dir, "logs"), "DalvaRia_*.log").Select(File.ReadAllText));
            Assert.All(expected, e => Assert.Contains(e, log));
        }
        finally
        {
            // Kills the whole process tree before the temporary working directory and its logs are
            // deleted.
            process.Kill(true);
            Directory.Delete(dir, true);
        }
    }
}
