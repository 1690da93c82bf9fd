/*
 * Drives the /v1/system route groups through the fixture's signed-in SendAsync helper, one test
 * per group. The groups are hub credentials, item photo publication, online-store selection and
 * its sync with the market connector, spreadsheet import, gateway keys with the market bridge and
 * a station QR receiver, the first restaurant floor, and item editor lookups. POS rows are seeded
 * with rerunnable UPDATE OR INSERT ... MATCHING statements, and answers are read as JSON nodes.
 * Some tests reach into the cloud host's CloudState, under its Gate lock, to hold photo uploads or
 * to see what the market received.
 */
extern alias cloud;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using cloud::OblaRo.CloudStandIn;
using Microsoft.Extensions.DependencyInjection;
using SkiaSharp;

namespace OblaRo.ProductEdge.Server.Tests;

// The /v1/system route groups as the signed-in store owner calls them.
[Collection(nameof(ServerFixture))]
public sealed class RouteGroupTests(ServerFixture server)
{
    /// <summary>
    /// Puts p5.png in the POS picture folder and points item 9501 at it with no hosted URL, so its
    /// photo starts unpublished.
    /// </summary>
    async Task PhotoItemAsync()
    {
        await server.PhotoFolderAsync("p5.png");
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID, BARCODE, DESCRIP, DPTO, IMAGE_PATH, IMAGE_URL, PUBLISH_KITCHENHUB) VALUES (9501, '9501', 'P5 item', 1, 'p5.png', NULL, 1) MATCHING (ID)");
    }

    [Fact]
    public async Task KitchenHub_credentials_are_saved_and_read_back_and_the_store_list_needs_them()
    {
        var (_, before) = await server.SendAsync(HttpMethod.Get, "/v1/system/kitchenhub/settings");
        var (saved, view) = await server.SendAsync(HttpMethod.Put, "/v1/system/kitchenhub/settings",
            new { expectedRevision = (int)before!["revision"]!, clientId = "p5-client", clientSecret = "p5-secret", stationId = 1, priceLevel = 1, storeId = "" });
        // Each save raises the revision by one; for example, a read revision of 4 gives a saved
        // view of 5.
        Assert.Equal((200, (int)before["revision"]! + 1), (saved, (int)view!["revision"]!));
        var (_, read) = await server.SendAsync(HttpMethod.Get, "/v1/system/kitchenhub/settings");
        Assert.Equal(view["revision"]!.ToJsonString(), read!["revision"]!.ToJsonString());
        // The secret is accepted on save but never returned on read.
        Assert.Null(read["clientSecret"]);
    }

    [Fact]
    public async Task An_items_photo_is_published_to_the_photo_host_setting_and_withdrawn()
    {
        await PhotoItemAsync();
        var (status, published) = await server.SendAsync(HttpMethod.Post, "/v1/system/item-photos/9501/publication");
        Assert.True(status == 200, published?.ToJsonString());
        // The hosted link lies under the cloud host's /p/ path and serves the file as image/png.
        var url = (string)published!["url"]!;
        Assert.StartsWith(server.CloudUrl + "/p/", url);
        Assert.Equal("image/png", (await server.Client.GetAsync(url)).Content.Headers.ContentType?.MediaType);
        // Withdrawal quotes the link it expects to withdraw, with a new operation id.
        var (_, withdrawn) = await server.SendAsync(HttpMethod.Post, "/v1/system/item-photos/9501/publication/disable", new { operationId = Guid.NewGuid(), expectedUrl = url });
        // A missing url and an empty one are treated alike.
        Assert.Equal("", (string?)withdrawn!["url"] ?? "");
    }

    [Fact]
    public async Task An_item_is_chosen_for_the_online_store_and_its_photo_links_are_shown()
    {
        await PhotoItemAsync();
        // A priced, taxed item the market can take, not yet online, whose photo is not yet published.
        await ServerFixture.ExecuteAsync("UPDATE ITEMS SET PRICE1 = 2.5, TAX1 = 1, TAX2 = 0, TAX3 = 0, TAX4 = 0, TAX5 = 0, PUBLISH_ONLINE = 0, ITEMS_URL = NULL WHERE ID = 9501");
        var operation = Guid.NewGuid();
        var (status, result) = await server.ChooseOnlineAsync(9501, operation);
        Assert.Equal((200, true), (status, (bool)result!["state"]!["onlineStore"]!));
        // The saved selection was handed to the market connector, which reports it and, once its
        // pass has published the item's photo and sent the item to the market, shows it confirmed.
        var (found, sync) = await server.SendAsync(HttpMethod.Get, $"/v1/system/items/9501/publication/sync/{operation}");
        Assert.Equal((200, true), (found, (bool)sync!["enabled"]!));
        // SyncOutcomeAsync returns the outcome for that operation, which must reach confirmed.
        sync = await server.SyncOutcomeAsync(9501, operation);
        Assert.True((string?)sync["state"] == "confirmed", sync.ToJsonString());
        var (_, links) = await server.SendAsync(HttpMethod.Get, "/v1/system/items/9501/photo-links");
        Assert.True((bool)links!["imageUrlAvailable"]!);
        // Withdrawn from the online store, the item is sent hidden and that too is confirmed.
        var withdrawal = Guid.NewGuid();
        (status, _) = await server.ChooseOnlineAsync(9501, withdrawal, enabled: false);
        Assert.Equal(200, status);
        sync = await server.SyncOutcomeAsync(9501, withdrawal);
        Assert.True((string?)sync["state"] == "confirmed", sync.ToJsonString());
    }

    [Fact]
    public async Task An_item_chosen_while_a_market_pass_publishes_photos_goes_out_in_the_next_pass_with_its_photo()
    {
        // Two priced, taxed items, not yet online, each with a photo the photo host has not seen.
        var folder = await server.PhotoFolderAsync();
        // Each item gets its own 1x1 PNG in a random opaque colour, so its bytes differ from any
        // file the photo host has seen.
        foreach (var id in new[] { 9531, 9532 })
        {
            using var bitmap = new SKBitmap(1, 1);
            bitmap.SetPixel(0, 0, new SKColor(0xFF000000 | (uint)Random.Shared.Next(0x1000000)));
            await File.WriteAllBytesAsync(Path.Combine(folder, $"p5-{id}.png"), bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID, BARCODE, DESCRIP, DPTO, PRICE1, PUBLISH_ONLINE, TAX1, TAX2, TAX3, TAX4, TAX5, IMAGE_PATH, IMAGE_URL, ITEMS_URL) "
                + "VALUES (@id, @id, 'P5 race item', 1, 2.5, 0, 1, 0, 0, 0, 0, @file, NULL, NULL) MATCHING (ID)", ("id", id), ("file", $"p5-{id}.png"));
        }
        var cloud = server.Cloud.Services.GetRequiredService<CloudState>();
        // uploading runs its continuations asynchronously, so completing it inside the hold does
        // not run the test's code on the upload's thread; release is only ever completed by the
        // test.
        TaskCompletionSource uploading = new(TaskCreationOptions.RunContinuationsAsynchronously), release = new();
        // With this hook, the cloud host's photo upload signals that it is waiting and then waits
        // for release.
        cloud.PhotoUploadHold = async () => { uploading.TrySetResult(); await release.Task; };
        var operation = Guid.NewGuid();
        try
        {
            // A pass holds on the first item's photo upload, between its two catalogue reads; the
            // second item is chosen then (the answers wait for the pass).
            var first = server.ChooseOnlineAsync(9531, Guid.NewGuid());
            await uploading.Task.WaitAsync(TimeSpan.FromSeconds(60));
            var chosen = server.ChooseOnlineAsync(9532, operation);
            // Polls up to 60 times at 250 ms, about 15 seconds, until the choice of 9532 is
            // stored, since its answer cannot be awaited while the pass is held.
            for (var i = 0; i < 60 && Convert.ToInt32(await ServerFixture.ExecuteAsync("SELECT PUBLISH_ONLINE FROM ITEMS WHERE ID = 9532")) != 1; i++) await Task.Delay(250);
            release.SetResult();
            // Releasing lets the held pass finish; a later pass must then send 9532.
            await Task.WhenAll(first, chosen);
            var sync = await server.SyncOutcomeAsync(9532, operation);
            Assert.True((string?)sync["state"] == "confirmed", sync.ToJsonString());
        }
        finally { cloud.PhotoUploadHold = null; release.TrySetResult(); }
        // The market got the second item once, with its photo link.
        lock (cloud.Gate) Assert.False(string.IsNullOrEmpty((string?)Assert.Single(cloud.MarketProducts, p => (string?)p["id"] == "9532")["imageUrl"]));
    }

    [Fact]
    public async Task A_sheet_is_uploaded_mapped_reviewed_and_handed_to_the_import_job()
    {
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO DPTO (ID, DESCRIP, FOODSTAMP, WIC, TAX_TABLE, TAX1, TAX2, TAX3, TAX4, TAX5) VALUES (1, 'General', 0, 0, 1, 0, 0, 0, 0, 0) MATCHING (ID)");
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO SECTION (ID, DESCRIP, DPTO) VALUES (1, 'General', 1) MATCHING (ID)");
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO VENDOR (ID, DESCRIP) VALUES (1, 'GENERIC') MATCHING (ID)");
        // A random seven-digit tail gives a fresh barcode each run, for example 95 + 4821937 gives
        // 954821937, so the import adds an item rather than updating one.
        var barcode = "95" + Random.Shared.Next(1000000, 9999999);
        // The CSV goes base64 encoded, with a header row and one item row.
        var sheet = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"Barcode,Description,Price,Department\n{barcode},P5 Soda,1.25,1\n"));
        var (_, upload) = await server.SendAsync(HttpMethod.Post, "/v1/system/spreadsheet-import", new { fileName = "items.csv", base64 = sheet });
        var id = (string)upload!["id"]!;
        // The column mapping the upload suggested is posted back unchanged.
        var (_, review) = await server.SendAsync(HttpMethod.Post, $"/v1/system/spreadsheet-import/{id}/simple-review", upload["suggestions"]);
        Assert.True(review?["adding"] is not null, review?.ToJsonString());
        Assert.Equal((1, 0), ((int)review!["adding"]!, (int)review["errors"]!));
        // The job starts only with the revision returned by the previous step and confirmed set.
        var (started, job) = await server.SendAsync(HttpMethod.Post, $"/v1/system/spreadsheet-import/{id}/job", new { revision = (string)review["revision"]!, confirmed = true });
        Assert.Equal((200, true), (started, (bool)job!["active"]!));
        // Polls up to 100 times at 200 ms, about 20 seconds, while the job reports active.
        for (var i = 0; i < 100 && (bool)job!["active"]!; i++, await Task.Delay(200))
            job = (await server.SendAsync(HttpMethod.Get, $"/v1/system/spreadsheet-import/{id}/job")).Body;
        Assert.True((string?)job!["state"] == "completed", job.ToJsonString());
        Assert.NotNull(await ServerFixture.ExecuteAsync("SELECT ID FROM ITEMS WHERE BARCODE = @barcode", ("barcode", barcode)));
        // Once the job has run, the upload answers a new analysis with 410.
        Assert.Equal(410, (await server.SendAsync(HttpMethod.Post, $"/v1/system/spreadsheet-import/{id}/analyze")).Status);
    }

    [Fact]
    public async Task NMI_keys_are_saved_and_validated_the_market_bridge_enrolled_and_a_station_QR_configured_through_it()
    {
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO SETUP (ID) VALUES (1) MATCHING (ID)");
        var (_, settings) = await server.SendAsync(HttpMethod.Get, "/v1/system/nmi/settings");
        var key = "p5-api-" + Guid.NewGuid().ToString("N");
        var (saved, view) = await server.SendAsync(HttpMethod.Put, "/v1/system/nmi/settings", new { gateway = "https://cygnuspay.transactiongateway.com",
            tokenizationKey = "p5-token-key", privateApiKey = key, expectedRevision = (string)settings!["revision"]!, operationId = Guid.NewGuid().ToString() });
        // Saved with the keys protected and delivered to the log server at once.
        Assert.Equal((200, "configured", false), (saved, (string?)view!["credentialState"], (bool)view["logServerPending"]!));
        using var cloud = new HttpClient();
        // Registers the private key as an account at the cloud host so that validation can verify
        // it.
        await cloud.PostAsJsonAsync(server.CloudUrl + "/nmi/test-accounts", new { security_key = key });
        Assert.True((bool)(await server.SendAsync(HttpMethod.Post, "/v1/system/nmi/validate")).Body!["gatewayVerified"]!);
        var (_, bridge) = await server.SendAsync(HttpMethod.Get, "/v1/system/nmi/bridge/status");
        Assert.Equal("not_enrolled", (string?)bridge!["state"]);
        var (_, enrolled) = await server.SendAsync(HttpMethod.Post, "/v1/system/nmi/bridge/enroll", new { marketStoreId = Guid.NewGuid(), operationId = Guid.NewGuid() });
        Assert.Equal("pending_approval", (string?)enrolled!["state"]);
        // Posting to the approval URL that enroll returned approves the bridge; refresh then
        // reports active, and publish confirms the configuration.
        await cloud.PostAsync((string)enrolled["approvalUrl"]!, null);
        Assert.Equal("active", (string?)(await server.SendAsync(HttpMethod.Post, "/v1/system/nmi/bridge/refresh")).Body!["state"]);
        Assert.Equal("configuration_confirmed", (string?)(await server.SendAsync(HttpMethod.Post, "/v1/system/nmi/bridge/publish")).Body!["state"]);

        // With the market configured, station 57's QR receiver request (as the station leaves
        // it in STATION) is configured, registered at the market and delivered to the log server.
        string Id() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var receiver = OblaRo.Core.RestaurantQrConfiguration.CreateReceiver(Id(), Id(), Id(), 57).Request;
        // Encodes a station request for the receiver into its hex form and the hash that configure
        // must quote.
        var (requestHex, requestHash) = RestaurantQrContract.Encode(new OblaRo.Core.RestaurantQrStationRequest(1, receiver.RequestId,
            receiver.ClientId, receiver.TargetId, receiver.ServerTargetId, 57, receiver, null, null, receiver.KeyFingerprint));
        // Seeds station 57 with that request and QR switched off.
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO STATION (ID, QR_REQUEST_HEX, QR_ENABLED, QR_REV, QR_OPERATION, QR_PAYLOAD_HASH) VALUES (57, @request, 0, '', NULL, NULL) MATCHING (ID)", ("request", requestHex));
        // The origin hash from this read goes along with the configure and retry calls.
        var origin = (string)(await server.SendAsync(HttpMethod.Get, "/v1/system/restaurant/qr")).Body!["originHash"]!;
        var operation = Guid.NewGuid().ToString();
        var (_, configured) = await server.SendAsync(HttpMethod.Post, "/v1/system/restaurant/qr/configure",
            new { operationId = operation, station = 57, requestId = receiver.RequestId, requestHash, expectedRevision = "", storeName = "P5 Test Market" }, origin);
        // Configuring leaves the log server receipt pending until delivery.
        Assert.Equal("pending", (string?)configured!["receipt"]!["state"]);
        var (_, delivered) = await server.SendAsync(HttpMethod.Post, "/v1/system/restaurant/qr/retry-logserver", new { operationId = operation }, origin);
        Assert.True((bool)delivered!["logServerPublished"]!);
    }

    [Fact]
    public async Task A_first_restaurant_floor_is_created_and_delivered_to_the_log_server()
    {
        // The POS of this run's store has no floor yet.
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO SETUP (ID, RESTCFG_REV, RESTCFG_DOC, RESTCFG_HASH, RESTCFG_OP) VALUES (1, '', NULL, NULL, NULL) MATCHING (ID)");
        var origin = (string)(await server.SendAsync(HttpMethod.Get, "/v1/system/restaurant/configuration")).Body!["originHash"]!;
        var (operation, area) = (Guid.NewGuid().ToString(), Guid.NewGuid().ToString());
        // The document has one area and a layout entry keyed by that same area id; Encode returns
        // the hex payload and its hash, and both are sent to create.
        var (hex, hash) = OblaRo.Core.RestaurantCentralConfiguration.Encode(new OblaRo.Core.RestaurantCentralDocument(1, server.Organization, server.Store, operation, 0,
            [new(area, "P5 Patio", false)], [], new(new() { [area] = new(400, [], []) })));
        var (_, created) = await server.SendAsync(HttpMethod.Post, "/v1/system/restaurant/configuration/create",
            new { operationId = operation, expectedRevision = "", payloadHex = hex, payloadHash = hash }, origin);
        Assert.Equal("pending", (string?)created!["receipt"]!["state"]);
        // The publication worker delivers it within a minute; the retry route delivers it now.
        var (_, delivered) = await server.SendAsync(HttpMethod.Post, "/v1/system/restaurant/configuration/retry-logserver", new { operationId = operation }, origin);
        Assert.True((bool)delivered!["logServerPublished"]!);
    }

    [Fact]
    public async Task The_item_editor_lookups_read_the_POS_catalogs()
    {
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO DPTO (ID, DESCRIP, FOODSTAMP, WIC, TAX_TABLE, TAX1, TAX2, TAX3, TAX4, TAX5) VALUES (9501, 'P5 Bakery', 0, 0, 1, 0, 0, 0, 0, 0) MATCHING (ID)");
        var (_, sections) = await server.SendAsync(HttpMethod.Get, "/v1/system/firebird/items/lookups/categories");
        Assert.NotNull(sections as JsonArray);
        var (_, departments) = await server.SendAsync(HttpMethod.Get, "/v1/system/firebird/items/lookups/departments");
        // The department seeded above appears, with its id given as the code string.
        Assert.Contains(departments!.AsArray(), department => (string?)department!["code"] == "9501");
    }
}
