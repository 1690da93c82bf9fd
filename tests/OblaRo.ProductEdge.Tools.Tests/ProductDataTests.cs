using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using SkiaSharp;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>
/// Item pictures through P1's routes; UPC look-ups, provider keys and the AI PLU reference through
/// the services P1 registers (their RouteHandlers routes are mapped by issue 9), against the cloud
/// stand-in's Go-UPC and OpenAI.
/// </summary>
[Collection(nameof(EdgeHost))]
public sealed class ProductDataTests(EdgeHost host)
{
    const string Org = EdgeHost.Organization, Store = EdgeHost.Store;

    [Fact] // P1-31
    public async Task PictureAboveKestrelsCapIsUploadedListedReadAndPicked()
    {
        using var bitmap = new SKBitmap(400, 400);
        var noise = new Random(10031);
        for (var i = 0; i < 400 * 400; i++) bitmap.SetPixel(i % 400, i / 400, new SKColor((uint)noise.Next() | 0xFF000000));
        var png = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        Assert.True(png.Length > 256 * 1024);
        using var form = new MultipartFormDataContent { { new ByteArrayContent(png), "file", "apples.png" } };

        var saved = await (await host.Client.PostAsync(EdgeHost.Q("/api/firebird/item-images"), form)).Content.ReadFromJsonAsync<JsonElement>();
        var name = saved.GetProperty("fileName").GetString()!;
        var library = await host.Client.GetFromJsonAsync<JsonElement>(EdgeHost.Q("/api/firebird/item-images"));
        Assert.Contains(name, library.GetProperty("images").EnumerateArray().Select(x => x.GetString()));
        Assert.NotEmpty(await host.Client.GetByteArrayAsync(EdgeHost.Q("/api/firebird/item-images/" + name)));
        var picked = await host.Client.PatchAsJsonAsync(EdgeHost.Q("/api/firebird/item-images"), new { fileName = name });
        Assert.True(picked.IsSuccessStatusCode, await picked.Content.ReadAsStringAsync());
    }

    [Fact] // P1-35, P1-33
    public async Task SavedKeysAreReportedAndTheLookupsAnswerFromTheProviders()
    {
        var goKeys = host.Service<GoUpcKeys>();
        var aiKeys = host.Service<OpenAiPluKeys>();
        Assert.False(await goKeys.ConfiguredAsync(Org, Store, default));
        await goKeys.SaveAsync(Org, Store, "go-upc-key-10033", default);
        await aiKeys.SaveAsync(Org, Store, "sk-openai-test-key-10033", default);
        await aiKeys.SaveDailyPhotoLimitAsync(Org, Store, 3, default);
        Assert.True(await goKeys.ConfiguredAsync(Org, Store, default));
        Assert.Equal(3, await aiKeys.DailyPhotoLimitAsync(Org, Store, default));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.Service<UpcItemDbKeys>().SaveAsync(Org, Store, " ", default));

        using var cloud = new HttpClient();
        (await cloud.PostAsJsonAsync(host.Cloud.Urls.First() + "/upc/products", new { upc = "781138811156", name = "Test Crackers" })).EnsureSuccessStatusCode();
        Assert.Equal("Test Crackers", Assert.Single(await host.Service<GoUpcService>().LookupAsync(Org, Store, "781138811156", default)).Title);
        Assert.Equal("Test Crackers", Assert.Single(await host.Service<CombinedUpcService>().LookupAsync(Org, Store, "781138811156", default)).Title);
        Assert.Empty(await host.Service<CombinedUpcService>().LookupAsync(Org, Store, "000000000000", default));
        Assert.Equal("Red apples", (await host.Service<OpenAiPluService>().CreateReferenceAsync(Org, Store, "Red apples (PLU 4016)", default)).Title);
    }
}
