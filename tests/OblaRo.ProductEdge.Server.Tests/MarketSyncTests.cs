extern alias cloud;
using cloud::OblaRo.CloudStandIn;
using Microsoft.Extensions.DependencyInjection;

namespace OblaRo.ProductEdge.Server.Tests;

// The market sync keeping the stand-in's market catalogue (GalaxyMarketUrl) in step with
// the POS catalogue.
[Collection(nameof(ServerFixture))]
public sealed class MarketSyncTests(ServerFixture server)
{
    [Fact]
    public async Task The_market_token_is_saved_and_the_items_chosen_for_the_online_store_reach_the_market()
    {
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO DPTO (ID, DESCRIP, FOODSTAMP, WIC, TAX_TABLE, TAX1, TAX2, TAX3, TAX4, TAX5) VALUES (9521, 'P5 Market', 0, 0, 1, 0, 0, 0, 0, 0) MATCHING (ID)");
        // An item goes online with its photo, published to the photo host on the way.
        await server.PhotoFolderAsync("p5-market.png");
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID, BARCODE, DESCRIP, DPTO, PRICE1, PUBLISH_ONLINE, TAX1, TAX2, TAX3, TAX4, TAX5, IMAGE_PATH, IMAGE_URL, ITEMS_URL) "
            + "VALUES (9521, '9521', 'P5 Market item', 9521, 2.5, 1, 1, 0, 0, 0, 0, 'p5-market.png', NULL, NULL) MATCHING (ID)");
        var token = server.MarketToken;
        var connector = server.Host.Services.GetRequiredService<GalaxyMarketConnector>();
        // The token P1 saved (see ServerFixture) is read through the shared key ring.
        Assert.Equal("ready", (await connector.ViewAsync(server.Organization, server.Store, default)).CredentialState);
        var cloud = server.Cloud.Services.GetRequiredService<CloudState>();
        int products = 0;
        for (var attempt = 0; attempt < 120 && products == 0; attempt++)
        {
            await Task.Delay(500);
            lock (cloud.Gate) products = cloud.MarketBatches.GetValueOrDefault(token)?.Sum(batch => (int)batch["products"]!) ?? 0;
        }
        Assert.True(products > 0, (await connector.ViewAsync(server.Organization, server.Store, default)).LastCode);
        Assert.Equal("catalog_synced", (await connector.ViewAsync(server.Organization, server.Store, default)).LastCode);
        // Chosen again while the market holds it unchanged (as a pass saved it), the item is confirmed from what was sent.
        var operation = Guid.NewGuid();
        await server.ChooseOnlineAsync(9521, operation);
        var sync = await server.SyncOutcomeAsync(9521, operation);
        Assert.True((string?)sync["state"] == "confirmed", sync.ToJsonString());
    }
}
