/*
 * Checks the started server through the collection fixture's shared HTTP client: the health body
 * and its X-POS-Bridge header, the status JSON, the set-up status and the terminal identity
 * answer. Each test only reads, so they can all run against the one server the fixture started.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace OblaRo.ProductEdge.Server.Tests;

// The service answers, reports its local state and its set-up mode.
[Collection(nameof(ServerFixture))]
public sealed class StartTests(ServerFixture server)
{
    [Fact]
    public async Task Health_status_and_setup_status_answer_from_the_started_server()
    {
        var health = await server.Client.GetAsync("/health");
        Assert.Equal("OblaRo.ProductEdge", await health.Content.ReadAsStringAsync());
        Assert.Equal("ProductEdge.v1", health.Headers.GetValues("X-POS-Bridge").Single());
        var status = await server.Client.GetFromJsonAsync<JsonObject>("/status");
        // Both values go into one tuple so a failure shows the whole pair; the null-forgiving
        // reads throw if a property is missing instead of comparing nulls.
        Assert.Equal(("compatible", "primary"), ((string?)status!["schemaState"], (string?)status["nodeRole"]));
        var setup = await server.Client.GetFromJsonAsync<JsonObject>("/system/setup-status");
        // The set-up store id must equal the store the fixture started the server with.
        Assert.Equal((true, "server", server.Store), ((bool)setup!["setupCompleted"]!, (string?)setup["mode"], (string?)setup["configuration"]!["storeId"]));
    }

    [Fact]
    public async Task Terminal_identity_is_ready_when_the_POS_database_answers()
    {
        var identity = await server.Client.GetFromJsonAsync<JsonObject>("/terminal-identity");
        Assert.Equal(("ready", true), ((string?)identity!["status"], (bool)identity["available"]!));
    }
}
