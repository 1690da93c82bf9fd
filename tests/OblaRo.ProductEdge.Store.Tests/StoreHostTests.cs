using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace OblaRo.ProductEdge.Store.Tests;

/// <summary>P2's jobs through the running store host (ids 96xx in the fresh store databases).</summary>
public sealed class StoreHostTests(StoreHost host) : IClassFixture<StoreHost>
{
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Delete = HttpMethod.Delete;

    [Fact] // P2-05
    public async Task HealthReadinessInformationAndStatusAnswer()
    {
        Assert.True((await host.JsonAsync(Get, "/api/ready")).GetProperty("ready").GetBoolean());
        Assert.Equal(StoreHost.Data, (await host.JsonAsync(Get, "/healthz")).GetProperty("dataDirectory").GetString());
        Assert.Equal(ProductEdgeServiceManager.ServiceName, (await host.JsonAsync(Get, "/api/info")).GetProperty("service").GetString());
        var status = await host.JsonAsync(Get, "/api/status");
        Assert.True(status.GetProperty("paired").GetBoolean());
        Assert.Equal(StoreHost.Store, status.GetProperty("storeId").GetString());
    }

    [Fact] // P2-13
    public async Task MenuButtonIsSavedWithItsImportedPictureReadAndDeletedOnlyWithTheCurrentChecksum()
    {
        using var form = new MultipartFormDataContent { { new ByteArrayContent([137, 80, 78, 71, 13, 10, 26, 10, 0]), "file", "deli.png" } };
        var imported = await host.Client.PostAsync(StoreHost.Q("/api/menu/pos/images"), form);
        Assert.Contains("deli.png", await imported.Content.ReadAsStringAsync());
        var saved = await host.JsonAsync(Post, "/api/menu/pos/screens", new { Description = "Deli", Command = "9601", Image = "deli.png", BillPayment = true });
        var id = saved.GetProperty("idMenu").GetInt32();
        var menu = await host.JsonAsync(Get, "/api/menu/pos");
        Assert.Contains(menu.GetProperty("records").EnumerateArray(), r => r.GetProperty("idMenu").GetInt32() == id && r.GetProperty("billPayment").GetBoolean());
        Assert.Contains("deli.png", menu.GetProperty("images").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(9, (await host.Client.GetByteArrayAsync(StoreHost.Q("/api/menu/pos/images/deli.png"))).Length);
        await host.JsonAsync(Delete, $"/api/menu/pos/screens/{id}", new { ExpectedChecksum = "stale" }, HttpStatusCode.InternalServerError);
        await host.JsonAsync(Delete, $"/api/menu/pos/screens/{id}", new { ExpectedChecksum = saved.GetProperty("checksum").GetString() }, HttpStatusCode.NoContent);
    }
}
