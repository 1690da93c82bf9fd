/*
 * Maps the cloud sync endpoints on an in-process web host and drives the sync client against them
 * as two devices of one store would. InitializeAsync starts the host before any test. Each device
 * is registered through the REST devices table before it exchanges. The host's single CloudState
 * then carries one device's pushed operation to the other device's pull.
 */
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OblaRo.CloudStandIn;
using OblaRo.ProductEdge;

namespace CloudStandIn.Tests;

// 004's SupabaseSyncClient against the cloud stand-in, started on a free loopback port.
public sealed class SupabaseSyncTests : IAsyncLifetime
{
    const string Org = "6a1f0c2e-1b7d-4c55-9a0e-0f3d7e2b9c11", Store = "b2c4e6f8-0a1b-4c3d-8e5f-7a9b1c3d5e7f";
    WebApplication app = null!;
    string url = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the OS choose a free port, which is known only after StartAsync; that is why
        // url is read from app.Urls afterwards.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        // One CloudState per host, so every request in a test sees the same registered devices and
        // revisions.
        builder.Services.AddSingleton<CloudState>();
        app = builder.Build();
        Supabase.Map(app);
        await app.StartAsync();
        url = app.Urls.First();
    }

    public async Task DisposeAsync() => await app.DisposeAsync();

    /// <summary>
    /// Registers the token under Org and Store first, then returns a client carrying that same
    /// token; a client that skips registration is refused, as the last test shows.
    /// </summary>
    async Task<SupabaseSyncClient> Device(string token)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(HttpMethod.Post, url + "/rest/v1/product_edge_devices")
        { Content = JsonContent.Create(new { device_token = token, organization_id = Org, store_id = Store }) };
        request.Headers.Add("apikey", "publishable");
        (await http.SendAsync(request)).EnsureSuccessStatusCode();
        return new(new HttpClient(), Options.Create(new EdgeOptions { SupabaseUrl = url, PublishableKey = "publishable", DeviceToken = token }));
    }

    [Fact]
    public async Task An_operation_one_device_sends_is_acknowledged_and_reaches_the_other_device_of_the_store()
    {
        var first = await Device(new string('a', 40));
        var second = await Device(new string('b', 40));
        // An upsert of record 7 with checksum c7; the 3 comes back in the acknowledgement next to
        // the record id and checksum.
        var operation = new OutboxItem(Guid.NewGuid().ToString("D"), "item", "upsert", "7", "{\"id\":7}", "c7", 3, 0);

        var sent = await first.ExchangeAsync([operation], 0, 100, null, default);
        // Sends nothing from revision 0, so this device only pulls what the first one pushed.
        var received = await second.ExchangeAsync([], 0, 100, null, default);

        Assert.Equal(new SyncAcknowledgement(operation.Id, "7", 3, "c7"), Assert.Single(sent.Acknowledgements));
        Assert.Empty(sent.Changes);
        var change = Assert.Single(received.Changes);
        Assert.Equal(("item", "7", Store, "{\"id\":7}", "c7"), (change.Entity, change.RecordId, change.StoreId, change.PayloadJson, change.Checksum));
        // With one change pulled, NextRevision lands on that change's revision.
        Assert.Equal(change.Revision, received.NextRevision);
    }

    [Fact]
    public async Task An_unregistered_device_is_refused()
    {
        // The 40 'c' token never went through Device, so the exchange gets 401.
        var client = new SupabaseSyncClient(new HttpClient(), Options.Create(new EdgeOptions { SupabaseUrl = url, PublishableKey = "publishable", DeviceToken = new string('c', 40) }));
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.ExchangeAsync([], 0, 100, null, default));
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, error.StatusCode);
    }
}
