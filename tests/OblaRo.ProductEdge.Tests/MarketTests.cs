/*
 * Tests three things: how the market connector turns Firebird catalogue rows into the product
 * batch it posts, the tax profile projection on its own, and item publication flags. Market
 * answers HTTP requests in process: a GET gets a store descriptor, and the first POST body is kept
 * in Batch. A test can then start the connector, wait for one batch and inspect the JSON it sent.
 * Rates and Flags feed ProjectMarketTaxProfileAsync directly, with a lambda in place of the lookup
 * of modifier groups.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace OblaRo.ProductEdge.Tests;

public class MarketTests
{
    /// <summary>The market answered on this machine: its store on GET, each batch kept on POST.</summary>
    private sealed class Market : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// RunContinuationsAsynchronously keeps the test's await from resuming inline inside
        /// SendAsync while the connector is still waiting for its response.
        /// </summary>
        internal readonly TaskCompletionSource<JsonElement> Batch = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Passing false for disposeHandler lets the connector dispose each client without
        /// disposing this shared handler.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, false);
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // Only the first body is kept, since TrySetResult ignores later batches. Clone copies
            // the root element so it stays usable after the parsed document is gone.
            if (request.Content is not null) Batch.TrySetResult(JsonDocument.Parse(await request.Content.ReadAsStringAsync(ct)).RootElement.Clone());
            // Requests without content get a store descriptor with version 1, a batch size of 500
            // and a fresh store id; posts get an empty object.
            var body = request.Content is null ? $"{{\"apiVersion\":1,\"maxBatchSize\":500,\"store\":{{\"id\":\"{Guid.NewGuid()}\",\"name\":\"T67 Market\",\"catalog_sequence\":0}}}}" : "{}";
            return new(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }

    [Fact]
    public async Task Market_product_is_built_from_catalogue_rows_with_its_tax_and_modifier_groups()
    {
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO TAXTABLE (ID,NAMETAX1,VALUETAX1,NAMETAX2,VALUETAX2,NAMETAX3,VALUETAX3,NAMETAX4,VALUETAX4,NAMETAX5,VALUETAX5) "
            + "VALUES (1,'State',8.25,'City',1,'Tax 3',0,'Tax 4',0,'Tax 5',0) MATCHING (ID)");
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO DPTO (ID,DESCRIP,FOODSTAMP,WIC,TAX_TABLE,TAX1,TAX2,TAX3,TAX4,TAX5) VALUES (96730,'T67 Grill',0,0,1,0,0,0,0,0) MATCHING (ID)");
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,DPTO,PRICE1,PUBLISH_ONLINE,TAX1,TAX2,TAX3,TAX4,TAX5) VALUES (96730,'96730','Burger',96730,12.35,1,1,0,0,0,0) MATCHING (ID)");
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO MODIFIER (ID,DESCRIP,MINSELECT,MAXSELECT,OPTIONBOX,XSORT,XACTIVE) VALUES (9673,'Sides',1,2,0,1,1) MATCHING (ID)");
        // These link rows are plain inserts, not matched by key, so they are deleted first to keep
        // reruns from adding duplicates.
        await TestStore.ExecuteAsync("DELETE FROM ITEMS_MODI WHERE IDITEM=96730");
        await TestStore.ExecuteAsync("INSERT INTO ITEMS_MODI (IDMODIFIER,IDITEM) VALUES (9673,96730)");
        await TestStore.ExecuteAsync("DELETE FROM TOMODIFIER WHERE CODMENU=9673");
        await TestStore.ExecuteAsync("INSERT INTO TOMODIFIER (CODMENU,IDMENU,DESCRIP,PRICE,XSORT,XACTIVE,XCHECK,MODI) VALUES (9673,96731,'Fries',1.5,1,1,1,0)");
        // 'Gone' is inactive (XACTIVE 0), so the group's only option in the batch is 'Fries'.
        await TestStore.ExecuteAsync("INSERT INTO TOMODIFIER (CODMENU,IDMENU,DESCRIP,PRICE,XSORT,XACTIVE,XCHECK,MODI) VALUES (9673,96732,'Gone',1,2,0,0,0)");
        var server = await LegacyServer.SetUpAsync();
        var market = new Market();
        var connector = new GalaxyMarketConnector(market, LegacyServer.Protection, server.Options, server.Database, server.Profiles);
        // The connector is configured for the store before StartAsync, which leads to the batch
        // post awaited below.
        await connector.ConfigureAsync(server.Org, server.Store, new GalaxyMarketSetup("gm_" + new string('a', 43), true, 1), default);

        await connector.StartAsync(default);
        // The 30-second limit fails the test instead of hanging if no batch is posted.
        var batch = await market.Batch.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await connector.StopAsync(default);

        var product = batch.GetProperty("products").EnumerateArray().Single(p => p.GetProperty("id").GetString() == "96730");
        // Prices go out as cents: PRICE1 12.35 becomes 1235.
        Assert.Equal(("Burger", "96730", 1235, true), (product.GetProperty("name").GetString(), product.GetProperty("departmentId").GetString(),
            product.GetProperty("priceCents").GetInt32(), product.GetProperty("active").GetBoolean()));
        var taxes = product.GetProperty("taxProfile").GetProperty("components").EnumerateArray().Take(2).Select(c => c.GetRawText());
        // Rates are scaled by 10,000: 8.25 becomes 82500 and 1 becomes 10000. City is disabled
        // because the item's TAX2 is 0, while TAX1 of 1 enables State.
        Assert.Equal(["{\"slot\":1,\"name\":\"State\",\"rateUnits\":82500,\"enabled\":true}", "{\"slot\":2,\"name\":\"City\",\"rateUnits\":10000,\"enabled\":false}"], taxes);
        var group = Assert.Single(product.GetProperty("modifierGroups").EnumerateArray());
        // Group and option ids are paths: the modifier is "/9673" and its option "/9673/96731";
        // the option price 1.5 becomes 150 cents.
        Assert.Equal(("/9673", "Sides", 1, 2), (group.GetProperty("id").GetString(), group.GetProperty("name").GetString(),
            group.GetProperty("minimum").GetInt32(), group.GetProperty("maximum").GetInt32()));
        var option = Assert.Single(group.GetProperty("options").EnumerateArray());
        Assert.Equal(("/9673/96731", "Fries", 150, true), (option.GetProperty("id").GetString(), option.GetProperty("name").GetString(),
            option.GetProperty("priceCents").GetInt32(), option.GetProperty("default").GetBoolean()));
    }

    private static MarketTaxRateSource[] Rates(decimal state = 8.25m) =>
        [new(1, "State", state), new(2, "City", 1m), new(3, "Tax 3", 0m), new(4, "Tax 4", 0m), new(5, "Tax 5", 0m)];

    /// <summary>
    /// The item's five tax switches, with only slot 1 on.
    /// </summary>
    private static readonly decimal?[] Flags = [1m, 0m, 0m, 0m, 0m];

    [Fact]
    public async Task Tax_profile_gives_every_modifier_leaf_the_item_tax_components()
    {
        MarketTaxGroupSource Option(int id, int? subgroup = null) => new(id, []) { SubgroupId = subgroup };
        // Item 96730 has options 1 and 2, and option 2 opens subgroup 50, which holds option 3.
        // The leaves are options 1 and 3, giving two modifier profiles.
        var groups = new Dictionary<int, MarketTaxGroupSource[]> { [96730] = [Option(1), Option(2, 50)], [50] = [Option(3)] };

        var profile = await GalaxyMarketConnector.ProjectMarketTaxProfileAsync(96730, Rates(), Flags, (id, _) => Task.FromResult(groups[id]));

        Assert.Equal([new MarketTaxComponent(1, "State", 82500, true), new MarketTaxComponent(2, "City", 10000, false)], profile.Components.Take(2));
        Assert.Equal(2, profile.ModifierProfiles.Length);
        Assert.All(profile.ModifierProfiles, leaf => Assert.Equal(profile.Components, leaf.Components));
    }

    [Theory]
    [InlineData(8.12345, 0, 0, "galaxy_market_tax_profile_precision_invalid")]
    [InlineData(8.25, 2, 0, "galaxy_market_tax_profile_option_invalid")]
    [InlineData(8.25, 0, 96730, "galaxy_market_tax_profile_graph_invalid")]
    public async Task Tax_profile_refuses_bad_rates_options_and_cycles(decimal state, int employee, int subgroup, string code)
    {
        MarketTaxGroupSource[] groups = [new(1, []) { Employee = employee, SubgroupId = subgroup }];
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            GalaxyMarketConnector.ProjectMarketTaxProfileAsync(96730, Rates(state), Flags, (_, _) => Task.FromResult(groups)));
        // The error code comes back as the exception message.
        Assert.Equal(code, error.Message);
    }

    [Fact]
    public async Task Item_publication_flags_are_saved_and_read_back()
    {
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,PUBLISH_ONLINE,PUBLISH_KITCHENHUB) VALUES (96720,'96720','T67 Cake',0,1) MATCHING (ID)");
        var server = await LegacyServer.SetUpAsync();
        var publication = new FirebirdItemPublication(server.Profiles, server.Database, server.Options);
        var before = await publication.ReadAsync(server.Org, server.Store, 96720);
        // The write carries an operation id, the one channel to change, its new value and the
        // revision read just before.
        var write = new ItemPublicationWrite(Guid.NewGuid().ToString(), "onlineStore", true, before.Revision);

        var saved = await publication.WriteAsync(server.Org, server.Store, 96720, write);

        // Turning on onlineStore leaves kitchenHub as seeded (1).
        Assert.Equal((true, true, false), (saved.State.OnlineStore, saved.State.KitchenHub, saved.Replayed));
        Assert.Equal(saved.State, await publication.ReadAsync(server.Org, server.Store, 96720));
        // Sending the same write again, with the same operation id, is answered as a replay.
        Assert.True((await publication.WriteAsync(server.Org, server.Store, 96720, write)).Replayed);
        // A write made against the old revision is refused instead of overwriting the newer state.
        var stale = await Assert.ThrowsAsync<ItemPublicationException>(() => publication.WriteAsync(server.Org, server.Store, 96720,
            write with { OperationId = Guid.NewGuid().ToString(), Channel = "kitchenHub", Enabled = false }));
        Assert.Equal(("item_publication_changed", 409), (stale.Code, stale.Status));
    }
}
