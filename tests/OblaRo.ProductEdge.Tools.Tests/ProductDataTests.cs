/*
 * Covers product data: it uploads and picks item pictures through the host's routes, and calls the
 * UPC and OpenAI PLU services straight from the host's container. Provider products are seeded
 * through the cloud's /upc/products route before each lookup. One test changes the shared
 * EdgeOptions in place and restores them, and the https picture test returns early when the host
 * has no https pictures.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using SkiaSharp;
using Xunit.Abstractions;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>
/// Item pictures through P1's routes; UPC look-ups, provider keys and the AI PLU reference through
/// the services P1 registers (their RouteHandlers routes are mapped), against the cloud
/// stand-in's Go-UPC and OpenAI.
/// </summary>
[Collection(nameof(EdgeHost))]
public sealed class ProductDataTests(EdgeHost host, ITestOutputHelper output)
{
    const string Org = EdgeHost.Organization, Store = EdgeHost.Store;

    [Fact]
    public async Task PictureAboveKestrelsCapIsUploadedListedReadAndPicked()
    {
        using var bitmap = new SKBitmap(400, 400);
        var noise = new Random(10031);
        // A fixed seed gives random pixels whose alpha is forced to full by OR-ing 0xFF000000. The
        // index i gives column i % 400 and row i / 400.
        for (var i = 0; i < 400 * 400; i++) bitmap.SetPixel(i % 400, i / 400, new SKColor((uint)noise.Next() | 0xFF000000));
        var png = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        // Noise compresses badly, so the PNG exceeds 256 × 1024 = 262144 bytes.
        Assert.True(png.Length > 256 * 1024);
        using var form = new MultipartFormDataContent { { new ByteArrayContent(png), "file", "apples.png" } };

        var saved = await (await host.Client.PostAsync(EdgeHost.Q("/api/firebird/item-images"), form)).Content.ReadFromJsonAsync<JsonElement>();
        // The file name the upload returns is the key for the listing, the read and the pick that
        // follow.
        var name = saved.GetProperty("fileName").GetString()!;
        var library = await host.Client.GetFromJsonAsync<JsonElement>(EdgeHost.Q("/api/firebird/item-images"));
        Assert.Contains(name, library.GetProperty("images").EnumerateArray().Select(x => x.GetString()));
        Assert.NotEmpty(await host.Client.GetByteArrayAsync(EdgeHost.Q("/api/firebird/item-images/" + name)));
        var picked = await host.Client.PatchAsJsonAsync(EdgeHost.Q("/api/firebird/item-images"), new { fileName = name });
        Assert.True(picked.IsSuccessStatusCode, await picked.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SavedKeysAreReportedAndTheLookupsAnswerFromTheProviders()
    {
        var goKeys = host.Service<GoUpcKeys>();
        var aiKeys = host.Service<OpenAiPluKeys>();
        // Go-UPC must report no key before the save, which makes the true after the save
        // meaningful.
        Assert.False(await goKeys.ConfiguredAsync(Org, Store, default));
        await goKeys.SaveAsync(Org, Store, "go-upc-key-10033", default);
        await aiKeys.SaveAsync(Org, Store, "sk-openai-test-key-10033", default);
        await aiKeys.SaveDailyPhotoLimitAsync(Org, Store, 3, default);
        Assert.True(await goKeys.ConfiguredAsync(Org, Store, default));
        Assert.Equal(3, await aiKeys.DailyPhotoLimitAsync(Org, Store, default));
        // A blank key is refused with InvalidOperationException rather than saved.
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Service<UpcItemDbKeys>().SaveAsync(Org, Store, " ", default));

        using var cloud = new HttpClient();
        (await cloud.PostAsJsonAsync(host.CloudUrl + "/upc/products", new { upc = "781138811156", name = "Test Crackers" })).EnsureSuccessStatusCode();
        Assert.Equal("Test Crackers", Assert.Single(await host.Service<GoUpcService>().LookupAsync(Org, Store, "781138811156", default)).Title);
        Assert.Equal("Test Crackers", Assert.Single(await host.Service<CombinedUpcService>().LookupAsync(Org, Store, "781138811156", default)).Title);
        // A UPC the providers do not know gives an empty result, not an error.
        Assert.Empty(await host.Service<CombinedUpcService>().LookupAsync(Org, Store, "000000000000", default));
        // The reference title is the given text without its parenthetical, so "Red apples (PLU
        // 4016)" gives "Red apples".
        Assert.Equal("Red apples", (await host.Service<OpenAiPluService>().CreateReferenceAsync(Org, Store, "Red apples (PLU 4016)", default)).Title);
    }

    [Fact] // With managed provider access (its device registered at the cloud its options name) P1's OpenAI check goes through the shared gateway
    public async Task OpenAiIsValidatedThroughTheManagedGateway()
    {
        // P1 reads its access from its options on each call; the stand-in's Supabase, where its device is registered, as its cloud makes it managed.
        var options = host.Service<IOptions<EdgeOptions>>().Value;
        var cloud = options.InvoiceCloudUrl;
        // The options object is shared and read on each call, so pointing its cloud URL here
        // changes the mode right away. The finally block puts back the old URL for the other tests
        // on the same host.
        options.InvoiceCloudUrl = host.CloudUrl;
        try
        {
            Assert.Equal("managed", (await host.Client.GetFromJsonAsync<JsonElement>(EdgeHost.Q("/api/firebird/store-setup/openai"))).GetProperty("mode").GetString());
            var validated = await host.Client.PostAsync(EdgeHost.Q("/api/firebird/store-setup/openai/validate"), null);
            Assert.True(validated.IsSuccessStatusCode, await validated.Content.ReadAsStringAsync());
        }
        finally { options.InvoiceCloudUrl = cloud; }
    }

    [Fact] // A provider's pictures are taken only over https on port 443
    public async Task ProviderPictureIsDownloadedOverHttpsSavedAndLinkedUntilRemoved()
    {
        // Without https pictures the test returns early and passes, with only a note in its
        // output.
        if (!host.PicturesOverHttps) { output.WriteLine("The cloud stand-in could not bind 127.0.0.1:443 (root is needed): no https download tried."); return; }
        await host.Service<UpcItemDbKeys>().SaveAsync(Org, Store, "upcitemdb-key-10034", default);
        using var cloud = new HttpClient();
        (await cloud.PostAsJsonAsync(host.CloudUrl + "/upc/products", new { upc = "781138810340", name = "Test Pretzels" })).EnsureSuccessStatusCode();

        var found = await (await host.Client.PostAsJsonAsync(EdgeHost.Q("/api/firebird/upc/lookup"), new { upc = "781138810340" })).Content.ReadFromJsonAsync<JsonElement>();
        // The first image of the first lookup result is passed on as the ticket for the photo
        // download.
        var saved = await host.Client.PostAsJsonAsync(EdgeHost.Q("/api/firebird/upc/photo"), new { ticket = found[0].GetProperty("images")[0].GetString() });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());

        await using (var db = new FbConnection(EdgeHost.Connection(host.Main)))
        {
            await db.OpenAsync();
            // UPDATE OR INSERT ... MATCHING (ID) lets the item row be written again when the test
            // reruns.
            await new FbCommand("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP) VALUES (3401,'781138810340','TEST PRETZELS') MATCHING (ID)", db).ExecuteNonQueryAsync();
        }
        var path = EdgeHost.Q("/api/firebird/items/3401/automatic-photo");
        (await host.Client.PostAsync(path, null)).EnsureSuccessStatusCode();
        JsonElement status = default;
        // Polls up to 100 times with 100 ms between tries (about 10 s). It stops once the status
        // is set and no longer "pending"; ValueKind 0 means nothing has been read yet.
        for (var tries = 0; tries < 100 && (status.ValueKind == 0 || status.GetProperty("state").GetString() == "pending"); tries++, await Task.Delay(100))
            status = await host.Client.GetFromJsonAsync<JsonElement>(path);
        Assert.Equal("ready", status.GetProperty("state").GetString());
        // Once removed, the item is never queued again.
        var removed = await host.Client.SendAsync(new HttpRequestMessage(HttpMethod.Delete, path) { Content = JsonContent.Create(new { expectedFileName = status.GetProperty("fileName").GetString() }) });
        Assert.Equal("removed", (await removed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state").GetString());
        // After removal, a new request for an automatic photo answers "removed" instead of queuing
        // the item.
        Assert.Equal("removed", (await (await host.Client.PostAsync(path, null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state").GetString());
    }
}
