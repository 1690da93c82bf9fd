/*
 * Seeds a POS department, a section, a priced item with a picture file, and a menu row holding
 * that item. It then registers a hub store with one connected provider at the cloud host, and
 * saves the hub credentials against the settings revision just read. Preparing photos yields a
 * preview. The draft, configure and publish steps then run in that order, each quoting the preview
 * id and snapshot hash so all three act on the same snapshot. Finally it reads the cloud host's
 * state to see what was published.
 */
extern alias cloud;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using cloud::OblaRo.CloudStandIn;
using Microsoft.Extensions.DependencyInjection;

namespace OblaRo.ProductEdge.Server.Tests;

// The POS menu built into a KitchenHub menu, drafted, attached and published at the
// stand-in's KitchenHub API (KitchenHubApiUrl).
[Collection(nameof(ServerFixture))]
public sealed class KitchenHubMenuTests(ServerFixture server)
{
    [Fact]
    public async Task The_POS_menu_is_previewed_drafted_configured_and_published_to_KitchenHub()
    {
        // UPDATE OR INSERT ... MATCHING makes every seeding line rerunnable over rows left by
        // earlier runs.
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO SETUP (ID, SECTTOUCH, PAYINDPTO, PAYOUTDPTO, COUPONDPTO, VALUEFEEC) VALUES (1, 0, 9291, 9292, 9293, 0) MATCHING (ID)");
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO DPTO (ID, DESCRIP, FOODSTAMP, WIC, TAX_TABLE, TAX1, TAX2, TAX3, TAX4, TAX5, VIEWPOS, AGECHECK) VALUES (9511, 'P5 Grill', 0, 0, 1, 0, 0, 0, 0, 0, 1, 0) MATCHING (ID)");
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO SECTION (ID, DESCRIP, DPTO, VIEW_POS, CHARGEHOUR) VALUES (9511, 'P5 Grill', 9511, 1, 0) MATCHING (ID)");
        // The burger's photo (a 1x1 PNG) sits in the POS picture folder, with no hosted link yet.
        await server.PhotoFolderAsync("p5-burger.png");
        // PUBLISH_KITCHENHUB = 1 puts the item on the hub menu, and the NULL IMAGE_URL leaves its
        // photo for the prepare step to publish.
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID, BARCODE, DESCRIP, DPTO, SECTION, DELI, PRICE_ASK, QTY_ASK, CONTROLLED, KDS, MIX, PRICE1, PUBLISH_KITCHENHUB, IMAGE_PATH, IMAGE_URL) "
            + "VALUES (9512, '9512', 'P5 Burger', 9511, 9511, 0, 0, 0, 0, 0, 0, 7.5, 1, 'p5-burger.png', NULL) MATCHING (ID)");
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO TOMENU (IDMENU, DESCRIP, CMD, CODMENU, LISTMENU, LOTTERY) VALUES (9511, 'P5 Grill', '', 0, 9511, 0) MATCHING (IDMENU)");
        // The TOITEM row puts the burger's code under menu 9511, the number the TOMENU row uses.
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO TOITEM (IDMENU, DESCRIP, CMD, CODMENU) VALUES (9512, 'P5 Burger', '9512', 9511) MATCHING (IDMENU)");
        // A store id unique to this run keeps the cloud host's record apart from earlier runs.
        var hubStore = "p5-" + Guid.NewGuid().ToString("N");
        using (var cloud = new HttpClient { BaseAddress = new Uri(server.CloudUrl) })
            await cloud.PostAsJsonAsync("/kitchenhub/stores", new { client_id = hubStore, client_secret = "p5-hub-secret", id = hubStore, name = "P5 Kitchen", location_id = "p5-location",
                providers = new[] { new { provider_id = "ubereats", integration_id = "p5-uber", status = "connected", online = true } } });
        // The PUT below must quote this current revision as expectedRevision.
        var (_, before) = await server.SendAsync(HttpMethod.Get, "/v1/system/kitchenhub/settings");
        var (saved, view) = await server.SendAsync(HttpMethod.Put, "/v1/system/kitchenhub/settings",
            new { expectedRevision = (long)before!["revision"]!, clientId = hubStore, clientSecret = "p5-hub-secret", stationId = 1, priceLevel = 1, storeId = hubStore });
        // The store name comes back from the cloud, which shows that the saved credentials reached
        // it.
        Assert.Equal((200, "P5 Kitchen"), (saved, (string?)view!["storeName"]));

        // Preparing the photos publishes the burger's to the stand-in's photo host.
        var (prepared, preview) = await server.SendAsync(HttpMethod.Post, "/v1/system/kitchenhub/menu/prepare-photos", new { operationId = Guid.NewGuid(), expectedRevision = (long)view["revision"]! });
        Assert.True(prepared == 200, preview?.ToJsonString());
        Assert.Contains(preview!["photos"]!.AsArray(), photo => (string?)photo!["state"] == "ready" && ((string?)photo["url"])!.StartsWith(server.CloudUrl + "/p/"));
        // The preview lists the item as item:9512 at 7.5, the PRICE1 seeded above.
        Assert.Contains(preview!["items"]!.AsArray(), item => (string?)item!["id"] == "item:9512" && (decimal)item["price"]! == 7.5m);
        Assert.True((bool)preview["canSubmit"]!, preview["issues"]!.ToJsonString());
        // Every step reuses the revision from the saved view, so none of them may change the
        // settings revision; each is judged by its first job's state and code.
        foreach (var (step, code) in new[] { ("draft", "menu_draft_confirmed"), ("configure", "menu_configured"), ("publish", "menu_publish_confirmed") })
        {
            var (status, result) = await server.SendAsync(HttpMethod.Post, "/v1/system/kitchenhub/menu/" + step,
                new { operationId = Guid.NewGuid(), expectedRevision = (long)view["revision"]!, previewId = (string)preview["previewId"]!, snapshotSha256 = (string)preview["snapshotSha256"]! });
            Assert.True(status == 200, result?.ToJsonString());
            Assert.Equal(("applied", code), ((string?)result!["jobs"]![0]!["state"], (string?)result["jobs"]![0]!["code"]));
        }
        var hub = server.Cloud.Services.GetRequiredService<CloudState>();
        // CloudState is shared with the cloud host's request handling, so it is read under its
        // Gate lock.
        lock (hub.Gate)
        {
            var kept = hub.KitchenHubStores[hubStore];
            Assert.Contains(kept["menus"]!["publish"]!["items"]!.AsArray(), item => (string?)item!["partner_id"] == "item:9512");
            // Expects three recorded changes, and a configured menu id equal to the published
            // menu's partner id.
            Assert.Equal((3, (string?)kept["menus"]!["publish"]!["menu"]!["partner_id"]), (kept["changes"]!.AsObject().Count, (string?)kept["configured_menu_id"]));
        }
    }
}
