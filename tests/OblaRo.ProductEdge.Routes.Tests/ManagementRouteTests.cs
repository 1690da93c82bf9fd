/*
 * Checks P1's management routes against rows seeded with SQL, reusing
 * CatalogRouteTests.SeedItemAsync for items. Saves that take an expectedChecksum are given the
 * checksum from a read just before, and a stale checksum is expected to fail. LogRowsAsync then
 * counts LOGSQL rows in LOGSERVER.FDB holding a saved text, to show the change was logged. Item
 * ids 3601 to 3901 keep each test's rows apart within the shared host.
 */
using System.Net;

namespace OblaRo.ProductEdge.Routes.Tests;

/// <summary>P1's labels, price signs, adjustments, item history, company, store setup, payment servers.</summary>
[Collection("P1")]
public sealed class ManagementRouteTests(EdgeHost host)
{
    /// <summary>
    /// Counts LOGSQL rows whose XML contains the text, passed as a parameter; any count above 0
    /// shows the save was logged.
    /// </summary>
    private static async Task<int> LogRowsAsync(string text) =>
        Convert.ToInt32(await EdgeHost.SqlAsync("LOGSERVER.FDB", "SELECT COUNT(*) FROM LOGSQL WHERE XML CONTAINING @p0", text));

    [Fact]
    public async Task LabelPrintIsRefusedAtTheWindowsPrinter()
    {
        await CatalogRouteTests.SeedItemAsync(3601, "918360001", "ROUTES LABEL");
        // With the label printer off in the store setup, the print is refused with an error
        // starting "Enable Label printer".
        var refused = await host.JsonAsync(HttpMethod.Post, "/api/firebird/items/3601/print-label", new { quantity = 1 }, HttpStatusCode.BadRequest);
        Assert.StartsWith("Enable Label printer", refused.GetProperty("error").GetString());
        // Enabled in the store setup (SETUP.ZEBRA), the print goes on to the Windows queue, which is not here.
        var setup = await host.JsonAsync(HttpMethod.Get, "/api/firebird/store-setup");
        // Turns SETUP.ZEBRA on for row 1, sent with the checksum just read.
        await host.JsonAsync(HttpMethod.Post, "/api/firebird/store-setup",
            new { values = new Dictionary<string, object> { ["ID"] = 1, ["ZEBRA"] = 1 }, expectedChecksum = setup.GetProperty("checksum").GetString() });
        // The print is still refused, but with a different message, which shows it got past the
        // enable check.
        refused = await host.JsonAsync(HttpMethod.Post, "/api/firebird/items/3601/print-label", new { quantity = 1 }, HttpStatusCode.BadRequest);
        Assert.Contains("label printer to 'zebra'", refused.GetProperty("error").GetString());
    }

    [Fact]
    public async Task PriceSignsFindItemsAndTheirSections()
    {
        await CatalogRouteTests.SeedItemAsync(3701, "918370001", "ROUTES SIGN");
        // The containing search finds the seeded item by part of its description and returns its
        // barcode.
        Assert.Contains("918370001", (await host.JsonAsync(HttpMethod.Get, "/api/firebird/price-signs?query=ROUTES%20SIGN&searchBy=containing")).GetRawText());
        // The refreshed sections include ROUTES SECTION, section 1 as seeded by SeedItemAsync.
        Assert.Contains("ROUTES SECTION", (await host.JsonAsync(HttpMethod.Post, "/api/firebird/price-signs/sections/refresh")).GetRawText());
        // A promotion saved without a split price is signed at its own price.
        var relations = await host.JsonAsync(HttpMethod.Get, "/api/firebird/items/3701/relations");
        // The promotion runs from yesterday to tomorrow so it is active whatever day the test
        // runs; splitPrice is empty and the price is 0.99.
        await host.JsonAsync(HttpMethod.Put, "/api/firebird/items/3701/relations", new
        {
            expectedChecksum = relations.GetProperty("checksum").GetString(), vendors = Array.Empty<object>(), auxCodes = Array.Empty<object>(), modifiers = Array.Empty<object>(),
            promotions = new[] { new { startingDate = $"{DateTime.Today.AddDays(-1):yyyy-MM-dd}", endingDate = $"{DateTime.Today.AddDays(1):yyyy-MM-dd}", splitPrice = "", limitPurchase = 0, price = 0.99m, minimumPurchase = 0m } }
        });
        // The sign price is returned as the string "0.99".
        Assert.Contains("\"signPrice\":\"0.99\"", (await host.JsonAsync(HttpMethod.Get, "/api/firebird/price-signs?query=ROUTES%20SIGN&searchBy=containing")).GetRawText());
    }

    [Fact]
    public async Task AdjustmentMovesTheBalanceOnce()
    {
        await CatalogRouteTests.SeedItemAsync(3801, "918380001", "ROUTES FLOUR");
        // The item starts with a balance of 10.
        await EdgeHost.SqlAsync("POS.FDB", "UPDATE OR INSERT INTO ITEMS_BAL (ID,BALANCE) VALUES (3801,10) MATCHING (ID)");
        var found = await host.JsonAsync(HttpMethod.Get, "/api/firebird/inventory-adjustments/items?query=918380001");
        Assert.Equal(10m, found[0].GetProperty("balance").GetDecimal());
        // The command is kept in one variable so the second post below sends the same commandId.
        var command = new { commandId = Guid.NewGuid().ToString("N"), itemId = 3801, quantity = 2m, operation = "subtract", account = 2 };
        var posted = await host.JsonAsync(HttpMethod.Post, "/api/firebird/inventory-adjustments", command);
        // Subtracting 2 from 10 gives 8, recorded with action EXT.
        Assert.Equal((10m, 8m, "EXT"), (posted.GetProperty("previousBalance").GetDecimal(), posted.GetProperty("newBalance").GetDecimal(), posted.GetProperty("action").GetString()));
        // Posting the same command again fails with 500.
        await host.JsonAsync(HttpMethod.Post, "/api/firebird/inventory-adjustments", command, HttpStatusCode.InternalServerError);
        var after = await host.JsonAsync(HttpMethod.Get, "/api/firebird/inventory-adjustments/items?query=918380001");
        // The balance stays at 8 and the store-use quantity is the single 2, so the adjustment was
        // applied once.
        Assert.Equal((8m, 2m), (after[0].GetProperty("balance").GetDecimal(), after[0].GetProperty("storeUseQuantity").GetDecimal()));
    }

    [Fact]
    public async Task ItemHistoryCountsSalesByPeriod()
    {
        // Earlier runs' sales for item 3901 are removed so the sums below hold.
        await EdgeHost.SqlAsync("DATASALE.FDB", "DELETE FROM DETSALE WHERE ID=3901");
        // Two sales are seeded: 4 units 3 days ago and 1 unit 40 days ago.
        foreach (var (days, quantity) in new[] { (3, 4m), (40, 1m) })
            await EdgeHost.SqlAsync("DATASALE.FDB", "INSERT INTO DETSALE (ID,BARCODE,DESCRIP,QTY,CANT,PRICE,COSTEXT,VPRICEEXT,PRICEEXT,XDATE) VALUES (3901,'918390001','ROUTES RICE',@p0,@p0,1.25,2,5,5,@p1)",
                quantity, DateTime.Today.AddDays(-days));
        var history = await host.JsonAsync(HttpMethod.Get, "/api/firebird/items/3901/purchase-sales-history");
        // The 7-day window holds only the 4 units, the 60-day window holds both, 4 + 1 = 5, and
        // the total sold is 5.
        Assert.Equal((4m, 5m, 5m), (history.GetProperty("days7").GetDecimal(), history.GetProperty("days60").GetDecimal(), history.GetProperty("quantitySold").GetDecimal()));
        var from = DateTime.Today.AddDays(-60).ToString("yyyy-MM-dd");
        var movement = await host.JsonAsync(HttpMethod.Get, $"/api/firebird/items/3901/movement?dateFrom={from}&dateTo={DateTime.Today:yyyy-MM-dd}&period=day");
        // Grouped by day over the last 60 days, the two sale days give two rows.
        Assert.Equal(2, movement.GetProperty("rows").GetArrayLength());
    }

    [Fact]
    public async Task CompanyIsSavedCheckedAndLogged()
    {
        // id and expectedChecksum are typed as nullable here because a with expression keeps each
        // property's type, so the later copies can set them to real values.
        var company = new { id = (int?)null, expectedChecksum = (string?)null, description = "ROUTES MARKET", street = "1 MAIN ST", city = "TOWN", state = "TX", zip = "75001",
            country = "US", telephone = "5550100", fax = "", stateId = "", federalId = "", corporateId = "", storeType = 1 };
        // A save with a null id creates the company and returns its new id and checksum.
        var saved = await host.JsonAsync(HttpMethod.Post, "/api/firebird/companies", company);
        var id = saved.GetProperty("id").GetInt32();
        Assert.Contains("ROUTES MARKET", (await host.JsonAsync(HttpMethod.Get, "/api/firebird/companies")).GetRawText());
        Assert.NotEqual(0, await LogRowsAsync("ROUTES MARKET"));
        // A stale checksum on an existing company fails with 500.
        await host.JsonAsync(HttpMethod.Post, "/api/firebird/companies", company with { id = (int?)id, expectedChecksum = (string?)"stale" }, HttpStatusCode.InternalServerError);
        var renamed = await host.JsonAsync(HttpMethod.Post, "/api/firebird/companies",
            company with { id = (int?)id, expectedChecksum = saved.GetProperty("checksum").GetString(), description = "ROUTES MARKET 2" });
        Assert.Equal(id, renamed.GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task StoreSetupIsSavedAgainstItsChecksumAndLogged()
    {
        var current = await host.JsonAsync(HttpMethod.Get, "/api/firebird/store-setup");
        // Store setup values are keyed by SETUP column name, with ID 1 selecting the row.
        var saved = await host.JsonAsync(HttpMethod.Post, "/api/firebird/store-setup",
            new { values = new Dictionary<string, object> { ["ID"] = 1, ["PRINTERRPT"] = "ROUTES PRINTER" }, expectedChecksum = current.GetProperty("checksum").GetString() });
        // The response echoes the stored values, including the new report printer.
        Assert.Equal("ROUTES PRINTER", saved.GetProperty("values").GetProperty("PRINTERRPT").GetString());
        Assert.NotEqual(0, await LogRowsAsync("ROUTES PRINTER"));
    }

    [Fact]
    public async Task PaymentServersAreListed()
    {
        // A payment server row needs only its ID to be listed.
        await EdgeHost.SqlAsync("POS.FDB", "UPDATE OR INSERT INTO PAYSERVER (ID) VALUES (42) MATCHING (ID)");
        Assert.Contains("42", (await host.JsonAsync(HttpMethod.Get, "/api/firebird/payment-servers")).GetRawText());
    }
}
