using System.Text.Json;
using DalvaRia;
using Microsoft.AspNetCore.Mvc.Testing;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using MySql.Data.MySqlClient;

namespace DalvaRia.Tests;

/// <summary>
/// The server as Program joins it, in-process, with an MCP client over its HTTP endpoint. Each
/// instance gets a user schema and a market-data schema of its own on the MariaDB at 127.0.0.1
/// (scripts/setup-db.sh), created from the schema files that ship with the server; the central run
/// queue (queue_schema.sql) is created when missing and loses this instance's jobs at the end.
/// </summary>
public class SysafenServer : IAsyncLifetime
{
    public static readonly string ServerConnection =
        Environment.GetEnvironmentVariable("SYSAFEN_TEST_SERVER") ?? "Server=127.0.0.1;Port=3306;User ID=sysafen;Password=sysafen;";

    private static readonly string SchemaDir = Path.Combine(AppContext.BaseDirectory, "Schema");

    private WebApplicationFactory<Program>? _factory;

    public string UserSchema { get; } = "t_" + Guid.NewGuid().ToString("N")[..12];
    public string DataSchema => UserSchema + "_data";
    public string UserConnectionString => ServerConnection + "Database=" + UserSchema;
    public string DataConnectionString => ServerConnection + "Database=" + DataSchema;
    public McpClient Client { get; private set; } = null!;
    public IServiceProvider Services => _factory!.Services;

    /// <summary>
    /// The environment the server starts with; by default the market data is the own data schema
    /// on the user connection's server.
    /// </summary>
    protected virtual Dictionary<string, string> Settings => new() { ["SYSAFEN_DATA_DB_SCHEMA"] = DataSchema };

    public async Task InitializeAsync()
    {
        await CreateSchemaAsync(UserSchema, "user_schema.sql");
        await CreateSchemaAsync(DataSchema, "data_schema.sql");
        await ExecuteAsync(ServerConnection, await File.ReadAllTextAsync(Path.Combine(SchemaDir, "queue_schema.sql")));

        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
        {
            foreach (var (key, value) in Settings)
                b.UseSetting(key, value);
        });
        Client = await ConnectAsync(UserConnectionString);
    }

    public async Task<McpClient> ConnectAsync(string? userConnectionString)
    {
        var http = _factory!.CreateClient();
        if (userConnectionString != null)
            http.DefaultRequestHeaders.Add(Program.ConnectionHeader, userConnectionString);
        var transport = new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri(http.BaseAddress!, "/mcp"),
            TransportMode = HttpTransportMode.StreamableHttp
        }, http, null, true);
        return await McpClient.CreateAsync(transport);
    }

    public async Task DisposeAsync()
    {
        await Client.DisposeAsync();
        await _factory!.DisposeAsync();
        await ExecuteAsync(ServerConnection, $"DROP DATABASE IF EXISTS `{UserSchema}`; DROP DATABASE IF EXISTS `{DataSchema}`; " +
            $"DELETE FROM SYSAFEN.job_queue WHERE user_schema='{UserSchema}';");
    }

    /// <summary>The tool's text answer.</summary>
    public async Task<string> CallTextAsync(string tool, object? args = null)
    {
        var dict = args == null
            ? new Dictionary<string, object?>()
            : JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(args))!;
        var result = await Client.CallToolAsync(tool, dict);
        var text = string.Concat(result.Content.OfType<TextContentBlock>().Select(c => c.Text));
        Assert.False(result.IsError == true, text);
        return text;
    }

    /// <summary>The id of the entity in a tool's answer.</summary>
    public static long Id(JsonElement result) => result.GetProperty("entity").GetProperty("id").GetInt64();

    /// <summary>The error code in a tool's answer.</summary>
    public static string? Code(JsonElement result) => result.GetProperty("error").GetProperty("code").GetString();

    /// <summary>The tool's JSON answer.</summary>
    public async Task<JsonElement> CallAsync(string tool, object? args = null)
        => JsonDocument.Parse(await CallTextAsync(tool, args)).RootElement;

    public Task ExecuteUserSqlAsync(string sql) => ExecuteAsync(UserConnectionString, sql);

    public Task ExecuteDataSqlAsync(string sql) => ExecuteAsync(DataConnectionString, sql);

    public async Task<object?> ScalarAsync(string sql)
    {
        await using var conn = new MySqlConnection(UserConnectionString);
        await conn.OpenAsync();
        return await new MySqlCommand(sql, conn).ExecuteScalarAsync();
    }

    private async Task CreateSchemaAsync(string schema, string file)
    {
        await ExecuteAsync(ServerConnection, $"CREATE DATABASE `{schema}`");
        await ExecuteAsync(ServerConnection + "Database=" + schema, await File.ReadAllTextAsync(Path.Combine(SchemaDir, file)));
    }

    private static async Task ExecuteAsync(string connectionString, string sql)
    {
        await using var conn = new MySqlConnection(connectionString);
        await conn.OpenAsync();
        await new MySqlScript(conn, sql).ExecuteAsync();
    }
}
