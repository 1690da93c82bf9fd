/*
 * Calls the local /api/v1 routes as a POS would, with no admin token. Each case checks only for a
 * fragment of the reply text, the charge reply's fields, or the status codes of the local
 * administrator bootstrap and sign-in.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>The local product API's device, payment, Archer and station routes (/api/v1), as a POS calls them.</summary>
[Collection(nameof(EdgeHost))]
public sealed class LocalApiTests(EdgeHost host)
{
    [Theory]
    [InlineData("GET", "/api/v1/printers", null, "{\"printers\":[]}")] // No Windows spooler here
    [InlineData("POST", "/api/v1/payments/providers", null, "[]")] // The stand-in offers none
    [InlineData("GET", "/api/v1/archer/tokens/status", null, "\"connected\":false")]
    [InlineData("POST", "/api/v1/archer/resolve", "{\"barcode\":\"4011\"}", "NEEDS_REVIEW")]
    [InlineData("POST", "/api/v1/archer/license/claim", "{}", "\"claimed\":false")]
    [InlineData("POST", "/api/v1/station/launch", "{\"stationId\":\"3\"}", "\"accepted\":true")]
    public async Task LocalApiAnswersInItsEnvelope(string method, string path, string? body, string expected)
    {
        // A body, when given, is sent as UTF-8 JSON; the method comes from the case's string.
        using var response = await host.Client.SendAsync(new HttpRequestMessage(new HttpMethod(method), path)
        { Content = body is null ? null : new StringContent(body, System.Text.Encoding.UTF8, "application/json") });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        // Only a substring is matched, so the rest of the envelope is not checked here.
        Assert.Contains(expected, text);
    }

    [Fact]
    public async Task ChargeIsAnsweredUnpaid()
    {
        var charge = await (await host.Client.PostAsJsonAsync("/api/v1/payments/p-10049/charge", new { amount = 12.5m })).Content.ReadFromJsonAsync<JsonElement>();
        // The charge echoes the payment id from the path and reports paid as false.
        Assert.Equal(("p-10049", false), (charge.GetProperty("paymentId").GetString(), charge.GetProperty("paid").GetBoolean()));
    }

    [Fact] // The owner, signed in at the cloud, sets the local administrator login, who then signs in at P1
    public async Task OwnerSetsTheLocalAdministratorWhoThenSignsIn()
    {
        using var client = host.Factory.CreateClient();
        using var bootstrap = new HttpRequestMessage(HttpMethod.Post, "/api/v1/local-auth/administrator/bootstrap") { Content = JsonContent.Create(new { username = "tools.owner", password = "tools-local-secret" }) };
        // The bootstrap is authorized with an owner token from the cloud and answers 204 with no
        // body.
        bootstrap.Headers.Authorization = new("Bearer", await host.OwnerTokenAsync("admin@tools.test"));
        Assert.Equal(System.Net.HttpStatusCode.NoContent, (await client.SendAsync(bootstrap)).StatusCode);
        Assert.True((await client.PostAsJsonAsync("/api/v1/local-auth/administrator", new { storeId = EdgeHost.Store, username = "tools.owner", password = "tools-local-secret" })).IsSuccessStatusCode);
        // The same login with a wrong password is answered 401.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await client.PostAsJsonAsync("/api/v1/local-auth/administrator", new { storeId = EdgeHost.Store, username = "tools.owner", password = "wrong-secret" })).StatusCode);
    }
}
