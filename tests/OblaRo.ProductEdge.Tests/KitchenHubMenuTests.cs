/*
 * Tests the KitchenHub menu built from the POS catalogue. Setup, department, section, item,
 * touch-menu and modifier rows are seeded in Firebird first. A KitchenHubService, assembled from
 * the same parts the program's start uses, then previews the menu for the store that LegacyServer
 * sets up. A second test shows that a catalogue which cannot be read comes back as a retryable
 * KitchenHubException.
 */
using Microsoft.Extensions.DependencyInjection;

namespace OblaRo.ProductEdge.Tests;

public class KitchenHubMenuTests
{
    [Fact]
    public async Task Menu_is_prepared_from_the_pos_catalogue_with_its_modifiers_and_saved_photo_link()
    {
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO SETUP (ID,SECTTOUCH,PAYINDPTO,PAYOUTDPTO,COUPONDPTO,VALUEFEEC) VALUES (1,0,9291,9292,9293,0) MATCHING (ID)");
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO DPTO (ID,DESCRIP,FOODSTAMP,WIC,TAX_TABLE,TAX1,TAX2,TAX3,TAX4,TAX5,VIEWPOS,AGECHECK) VALUES (96740,'T6 Grill',0,0,1,0,0,0,0,0,1,0) MATCHING (ID)");
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO SECTION (ID,DESCRIP,DPTO,VIEW_POS,CHARGEHOUR) VALUES (96740,'T6 Grill',96740,1,0) MATCHING (ID)");
        // Two items share the department, section and photo URL. Only the first has
        // PUBLISH_KITCHENHUB set.
        foreach (var (id, name, publish) in new[] { (96741, "T6 Burger", 1), (96742, "T6 Hidden", 0) })
            await TestStore.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,DPTO,SECTION,DELI,PRICE_ASK,QTY_ASK,CONTROLLED,KDS,MIX,PRICE1,IMAGE_PATH,IMAGE_URL,PUBLISH_KITCHENHUB) "
                + "VALUES (@id,@id,@name,96740,96740,0,0,0,0,0,0,6.75,'burger.jpg','https://photos.test/96741.jpg',@publish) MATCHING (ID)", ("id", id), ("name", name), ("publish", publish));
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO TOMENU (IDMENU,DESCRIP,CMD,CODMENU,LISTMENU,LOTTERY) VALUES (96740,'T6 Grill','',0,96740,0) MATCHING (IDMENU)");
        // Each item gets a TOITEM row under touch menu 96740, whose CMD holds the item id as text.
        foreach (var id in new[] { 96741, 96742 })
            await TestStore.ExecuteAsync("UPDATE OR INSERT INTO TOITEM (IDMENU,DESCRIP,CMD,CODMENU) VALUES (@id,'T6',@code,96740) MATCHING (IDMENU)", ("id", id), ("code", id.ToString()));
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO MODIFIER (ID,DESCRIP,MINSELECT,MAXSELECT,OPTIONBOX,XSORT,XACTIVE) VALUES (9674,'T6 Sauce',0,1,0,1,1) MATCHING (ID)");
        // The item's modifier links are deleted first because ITEMS_MODI is inserted without
        // MATCHING, so a rerun would otherwise add a second link.
        await TestStore.ExecuteAsync("DELETE FROM ITEMS_MODI WHERE IDITEM=96741");
        await TestStore.ExecuteAsync("INSERT INTO ITEMS_MODI (IDMODIFIER,IDITEM) VALUES (9674,96741)");
        // Modifier 9674 gets option 96743, priced 0.25.
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO TOMODIFIER (CODMENU,IDMENU,DESCRIP,PRICE,XSORT,XACTIVE,XCHECK,CKAWAL,MODI) VALUES (9674,96743,'T6 Ketchup',0.25,1,1,0,0,0) MATCHING (IDMENU)");
        var server = await LegacyServer.SetUpAsync();
        // Joined as the program's start joins it (Program.ServerMain.cs).
        using var hub = new KitchenHubService(server.Options, LegacyServer.Protection, new([], []), new ProductEdgeKitchenHubMenuSource(server.Profiles),
            new CloudflareProductPhotos(server.Options, LegacyServer.Protection), new FirebirdItemPhotoUrlStore(server.Profiles),
            ActivatorUtilities.CreateInstance<FirebirdKitchenHubPhotoUrlStore>(server.Services));

        // The preview reads the catalogue without sending anything.
        var preview = await hub.PreviewMenuAsync(server.Org, server.Store, default);

        // The saved station defaults to price level 1; an item taken off KitchenHub is left out.
        Assert.Equal(new KitchenHubMenuCategory("category:menu:96740", "T6 Grill", 1), preview.Categories.Single(c => c.Id == "category:menu:96740"));
        // The hidden item's id also starts with item:9674, so Single proves it was left out. The
        // price 6.75 is PRICE1, taken at price level 1.
        Assert.Equal(new KitchenHubMenuItem("item:96741", "T6 Burger", 6.75m, 1), preview.Items.Single(i => i.Id.StartsWith("item:9674")));
        // The item's media URL is the IMAGE_URL saved in Firebird.
        Assert.Equal("https://photos.test/96741.jpg", preview.Payload.Items.Single(i => i.PartnerId == "item:96741").MediaUrl);
        // Partner ids nest the item, then modifier 9674, then option 96743.
        Assert.Equal(["item:96741:modifier:9674:option:96743"], preview.Payload.Modifiers.Single(m => m.PartnerId == "item:96741:modifier:9674").PartnerOptions);
        // None of the seeded rows produce a menu issue.
        Assert.DoesNotContain(preview.Issues, issue => issue.SourceId.Contains("9674"));
    }

    [Fact]
    public async Task A_catalogue_that_cannot_be_read_is_answered_as_retryable()
    {
        var server = await LegacyServer.SetUpAsync();
        // The catalogue's location comes from PELRAVEL.DAT, the login from the saved profile: here a wrong one.
        var store = Guid.NewGuid().ToString();
        // A new store id gets a profile with the wrong password, so reading its catalogue fails at
        // login.
        await server.Profiles.SaveAsync(server.Org, store, new("server", Path.Combine(TestStore.FirebirdDirectory, "POS.FDB"), "127.0.0.1", 3050, "SYSDBA", "wrong-96749", "UTF8"));
        var error = await Assert.ThrowsAsync<KitchenHubException>(() => new ProductEdgeKitchenHubMenuSource(server.Profiles).ReadAsync(server.Org, store, "96740", 1, 1, default));
        // Status 503 with code menu_catalog_read_unavailable is the retryable answer.
        Assert.Equal((503, "menu_catalog_read_unavailable"), (error.Status, error.Code));
    }
}
