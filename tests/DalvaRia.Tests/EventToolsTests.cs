/*
 * Tests the event-type lookup tools on three fixture variants. One server reaches the data
 * database through SYSAFEN_DATA_DB_SCHEMA and one through SYSAFEN_DATA_DB_CONNECTION; both are
 * seeded with the same three event types. A third server has no data database settings at all. The
 * tools are expected to list types in id order, resolve a query to candidates and a single best
 * match, and report a configuration error when no data database is set up.
 */
using System.Text.Json;

namespace DalvaRia.Tests;

/// <summary>The server with SYSAFEN_DATA_DB_SCHEMA and three event types in its data schema.</summary>
public class EventTypesServer : SysafenServer, IAsyncLifetime
{
    /// <summary>
    /// Implemented explicitly so that xUnit runs the inherited setup first and the insert only
    /// then.
    /// </summary>
    async Task IAsyncLifetime.InitializeAsync()
    {
        await InitializeAsync();
        await ExecuteDataSqlAsync("INSERT INTO event_typ (name, importance, expectation) VALUES ('FED', 3, 1), ('CPI', 2, 0), ('Handels-freie Tage', 1, 0)");
    }
}

public class EventTypesByConnectionServer : EventTypesServer
{
    /// <summary>
    /// Replaces the inherited settings with a direct data connection string, so the same seeded
    /// rows are read over the other configuration path.
    /// </summary>
    protected override Dictionary<string, string> Settings => new() { ["SYSAFEN_DATA_DB_CONNECTION"] = DataConnectionString };
}

public class UnconfiguredServer : SysafenServer
{
    /// <summary>
    /// Empty settings leave the server without any data database.
    /// </summary>
    protected override Dictionary<string, string> Settings => new();
}

public class EventToolsTests : IClassFixture<EventTypesServer>
{
    private readonly SysafenServer _server;

    public EventToolsTests(EventTypesServer server) => _server = server;

    internal static string[] Names(JsonElement items) => items.EnumerateArray().Select(i => i.GetProperty("name").GetString()!).ToArray();

    [Fact]
    public async Task ListEventTypes_ListsThemInIdOrder()
    {
        var result = await _server.CallAsync("list_event_types");

        Assert.True(result.GetProperty("ok").GetBoolean());
        // Insertion order is also id order, so FED comes first with importance 3.
        Assert.Equal(new[] { "FED", "CPI", "Handels-freie Tage" }, Names(result.GetProperty("items")));
        Assert.Equal(3, result.GetProperty("items")[0].GetProperty("importance").GetInt32());
    }

    /// <summary>
    /// Non-exact queries match case-insensitively on a trimmed substring: " E " becomes "e" and
    /// finds FED and Handels-freie Tage but not CPI. An exact query must equal the whole name apart
    /// from case, so "Handels" finds nothing.
    /// </summary>
    [Theory]
    [InlineData("fed", false, "FED")]
    [InlineData(" E ", false, "FED|Handels-freie Tage")]
    [InlineData("handels-freie tage", true, "Handels-freie Tage")]
    [InlineData("Handels", true, "")]
    public async Task ResolveEventTypeId_FindsCandidatesAndBestMatch(string query, bool exact, string expected)
    {
        var result = await _server.CallAsync("resolve_event_type_id", new { query, exact });

        var names = expected.Split('|', StringSplitOptions.RemoveEmptyEntries);
        Assert.True(result.GetProperty("ok").GetBoolean());
        Assert.Equal(names, Names(result.GetProperty("candidates")));
        var best = result.GetProperty("bestMatch");
        // bestMatch is expected to name a type only when exactly one candidate is found, and to be
        // JSON null otherwise.
        Assert.Equal(names.Length == 1 ? names[0] : null, best.ValueKind == JsonValueKind.Null ? null : best.GetProperty("name").GetString());
    }

    [Fact]
    public async Task ResolveEventTypeId_EmptyQuery_IsNotOk()
    {
        var result = await _server.CallAsync("resolve_event_type_id", new { query = "" });

        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Contains("query darf nicht leer sein", result.GetProperty("error").GetString());
    }
}

public class EventToolsByConnectionTests : IClassFixture<EventTypesByConnectionServer>
{
    private readonly SysafenServer _server;

    public EventToolsByConnectionTests(EventTypesByConnectionServer server) => _server = server;

    [Fact]
    public async Task ListAndResolve_ReadTheDataConnection()
    {
        var list = await _server.CallAsync("list_event_types");
        var resolved = await _server.CallAsync("resolve_event_type_id", new { query = "fed" });

        Assert.Equal(new[] { "FED", "CPI", "Handels-freie Tage" }, EventToolsTests.Names(list.GetProperty("items")));
        Assert.Equal("FED", resolved.GetProperty("bestMatch").GetProperty("name").GetString());
    }
}

public class EventToolsUnconfiguredTests : IClassFixture<UnconfiguredServer>
{
    private readonly SysafenServer _server;

    public EventToolsUnconfiguredTests(UnconfiguredServer server) => _server = server;

    [Theory]
    [InlineData("list_event_types")]
    [InlineData("resolve_event_type_id")]
    public async Task EventTools_WithoutDataDb_AnswerTheConfigurationText(string tool)
    {
        // list_event_types is also given the query argument; both tools are expected to fail with
        // the same configuration text.
        var result = await _server.CallAsync(tool, new { query = "fed" });

        Assert.False(result.GetProperty("ok").GetBoolean());
        Assert.Contains("Daten-DB ist nicht konfiguriert", result.GetProperty("error").GetString());
    }
}
