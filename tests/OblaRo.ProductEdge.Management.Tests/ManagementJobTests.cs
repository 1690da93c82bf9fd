/*
 * Exercises the management app's jobs through its routes and checks the results, both in the
 * responses and in the database. It covers licence checking and quarantine, first-time Firebird
 * setup, scanner and invoice keys, purchase orders and receivings, the local administrator login
 * and upload authorization. Seed rows go straight into POS.FDB or DATASALE.FDB through
 * ExecuteAsync, and store-bound routes are passed through Query. Client is the fixture's shared
 * client; tests needing another caller create one from host.Factory. StateAsync reads the JSON
 * state embedded in the served page, so the page mode and licence state can be checked without a
 * browser.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using static OblaRo.ProductEdge.Management.Tests.ManagementHost;

namespace OblaRo.ProductEdge.Management.Tests;

/// <summary>
/// P3's jobs through its routes; Firebird keys 9601+.
/// </summary>
[Collection("P3")]
public sealed class ManagementJobTests(ManagementHost host)
{
    /// <summary>
    /// Always the fixture's client, so requests in every test share its defaults.
    /// </summary>
    private HttpClient Client => host.Client;

    /// <summary>
    /// Finds the marker attribute and starts just past it, then slices up to the next
    /// "&lt;/script&gt;" and parses that span. For example, &lt;script
    /// id="management-state"&gt;{"page":"activation"}&lt;/script&gt; yields {"page":"activation"}.
    /// </summary>
    private static async Task<JsonNode> StateAsync(HttpResponseMessage response)
    {
        var html = await response.Content.ReadAsStringAsync();
        var start = html.IndexOf("id=\"management-state\">", StringComparison.Ordinal) + "id=\"management-state\">".Length;
        return JsonNode.Parse(html[start..html.IndexOf("</script>", start, StringComparison.Ordinal)])!;
    }

    // Without an activation the app opens in activation mode and an update is
    // refused; an activation record for this machine is checked with the licence service, which
    // refuses it, and the refusal is kept; a record of another machine is preserved in quarantine.
    [Fact]
    public async Task LicenceIsCheckedWithTheLicenceServiceAndItsRefusalGatesManagementAndUpdates()
    {
        // The health route must answer "ok" before any other check runs.
        Assert.Equal("ok", (await Client.GetFromJsonAsync<JsonNode>("/health"))!["status"]!.GetValue<string>());
        var fresh = await StateAsync(await Client.GetAsync("/management"));
        // With no activation, the page opens in activation mode and the licence state reads None.
        Assert.Equal(("activation", "None"), (fresh["page"]!.GetValue<string>(), fresh["licenseState"]!.GetValue<string>()));

        // The identity route supplies this machine's instanceId and deviceId, which makes the
        // saved record belong to this machine.
        var identity = (await Client.GetFromJsonAsync<JsonNode>("/api/identity"))!;
        var store = host.Factory.Services.GetRequiredService<LicenseStore>();
        store.Save(new LicenseRecord("KEY-9601", identity["instanceId"]!.GetValue<string>(), identity["deviceId"]!.GetValue<string>(), "OblaRo", "owner-9601"));
        // Opening the dashboard is followed by waiting for a status, because the result arrives
        // after the response.
        await Client.GetAsync("/management/dashboard/overview");
        // Polls up to 50 times with 100 ms pauses, about 5 seconds, until the record has a status.
        for (var tries = 0; tries < 50 && store.Evaluate().Record?.Status == null; tries++) await Task.Delay(100);
        // The refusal is kept as Status "refused", the state becomes Invalid, and the licence
        // still counts as installed.
        Assert.Equal(("refused", LicenseState.Invalid, true), (store.Evaluate().Record?.Status, store.Evaluate().State, store.Evaluate().Installed));
        var management = await StateAsync(await Client.GetAsync("/management"));
        Assert.Equal(("management", "Invalid"), (management["page"]!.GetValue<string>(), management["licenseState"]!.GetValue<string>()));
        // Applying an update is answered with 503 while the licence is Invalid.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await Client.PostAsync("/api/updates/legacy/apply", null)).StatusCode);

        // This record has ids that do not match this machine, and the dashboard then reports its
        // hardware as quarantined.
        store.Save(new LicenseRecord("KEY-9602", "other", "another-machine", "OblaRo", null));
        var quarantine = await StateAsync(await Client.GetAsync("/management/dashboard/overview"));
        Assert.Equal("quarantined", quarantine["hardware"]!["status"]!.GetValue<string>());
        // Both the licence file and its backup are removed so later tests and reruns begin without
        // an activation.
        File.Delete(store.Path);
        File.Delete(store.BackupPath);
    }

    // The local Firebird server is found, credentials are generated, and validation
    // reports the server's refusal of them; the installation reports its identity.
    [Fact]
    public async Task FirstTimeDatabaseSetupFindsTheServerAndValidatesTheGeneratedCredentials()
    {
        // Observe must find the local server and report the service as ready.
        var observed = await (await Client.PostAsync("/api/firebird/observe", null)).Content.ReadFromJsonAsync<DatabaseSetupStatus>(JsonSerializerOptions.Web);
        Assert.Equal((DatabaseSetupState.ServerFound, true), (observed!.State, observed.LocalServiceReady));
        var credentials = await (await Client.PostAsync("/api/firebird/database/generate-credentials", null)).Content.ReadFromJsonAsync<DatabaseSetupStatus>(JsonSerializerOptions.Web);
        Assert.True(credentials!.CredentialsGenerated);
        // Starting the database after generating credentials is answered with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await Client.PostAsync("/api/firebird/database/start", null)).StatusCode);
        var identity = (await Client.GetFromJsonAsync<JsonNode>("/api/identity"))!;
        // The instanceId the app reports equals the content of the instance-id file in its data
        // directory.
        Assert.Equal(File.ReadAllText(Path.Combine(host.DataDirectory, "instance-id")), identity["instanceId"]!.GetValue<string>());
    }

    // The STRICH licence is saved for the store and handed to the phone-scanning
    // screens, and the STRICH script the build ships is served.
    [Fact]
    public async Task ScannerLicenceIsSavedAndOpensPhoneScanning()
    {
        // The scanner column is cleared first, so what is read back can only come from the save
        // below.
        await ExecuteAsync("POS.FDB", "UPDATE OR INSERT INTO SETUP (ID,BARCODE_SCANNER) VALUES (1,NULL) MATCHING (ID)");
        var saved = await Client.PostAsJsonAsync(Query("/api/setup/barcode-scanner"), new { provider = "strich", licenseKey = "STRICH-9601" });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        // A caller naming the purchase-orders permission receives the saved provider and key,
        // which feed the phone-scanning screens.
        var scanning = (await Client.GetFromJsonAsync<JsonNode>(Query("/api/purchasing/barcode-scanner?permission=purchasing.purchase_orders")))!;
        Assert.Equal(("strich", "STRICH-9601"), (scanning["provider"]!.GetValue<string>(), scanning["licenseKey"]!.GetValue<string>()));
        // An unknown permission name is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Client.GetAsync(Query("/api/purchasing/barcode-scanner?permission=inventory.unknown"))).StatusCode);
        // The shipped scanner script must be served and contain "BarcodeReader".
        Assert.Contains("BarcodeReader", await Client.GetStringAsync("/management/settings/integrations/scanner/strich/bundle.js"));
    }

    // The invoice key is kept for the store; reading an invoice goes to the invoice
    // service, which answers unpaid.
    [Fact]
    public async Task InvoiceKeyIsSavedAndTheInvoiceServiceRefusesUnpaid()
    {
        // The invoice key column is cleared so the configured flag below reflects this save.
        await ExecuteAsync("POS.FDB", "UPDATE OR INSERT INTO SETUP (ID,INVOICE_CLOUD_KEY) VALUES (1,NULL) MATCHING (ID)");
        // The key is the prefix followed by 24 'k' characters; the save's response is not checked,
        // and the next line reads the result.
        await Client.PostAsJsonAsync(Query("/api/setup/invoice-ai"), new { apiKey = "invoice-key-9601-" + new string('k', 24) });
        Assert.True((await Client.GetFromJsonAsync<JsonNode>(Query("/api/setup/invoice-ai")))!["configured"]!.GetValue<bool>());
        // The body is placeholder image data, and any non-success answer from the invoice service
        // satisfies the test.
        var read = await Client.PostAsJsonAsync(Query("/api/purchasing/invoice/purchase"), new { imageDataUrl = "data:image/png;base64,AAAAAAAAAAAAAAAA" });
        Assert.False(read.IsSuccessStatusCode);
        // An invoice kind other than purchase is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PostAsJsonAsync(Query("/api/purchasing/invoice/other"), new { })).StatusCode);
    }

    // A purchase order is saved, listed, read, refused when stale, and deleted; the vendor's
    // items carry what sold of them.
    [Fact]
    public async Task PurchaseOrderIsSavedListedReadAndDeletedWithTheVendorsSales()
    {
        // The vendor and item are seeded, and the item has CASEQTY 12 and belongs to vendor 9601.
        await ExecuteAsync("POS.FDB", "UPDATE OR INSERT INTO VENDOR (ID,DESCRIP) VALUES (9601,'P3 VENDOR') MATCHING (ID)");
        await ExecuteAsync("POS.FDB", "UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,COST,PRICE1,VPRICE1,CASEQTY,VENDOR) VALUES (9601,'960100000001','P3 ITEM',0.5,1,1,12,9601) MATCHING (ID)");
        // The sales row is deleted and reinserted, so each run sees exactly 4 units sold three
        // days ago, inside the seven-day window.
        await ExecuteAsync("DATASALE.FDB", "DELETE FROM DETSALE WHERE ID=9601");
        await ExecuteAsync("DATASALE.FDB", $"INSERT INTO DETSALE (ID,VENDOR,CANT,QTY,XDATE) VALUES (9601,9601,4,4,'{DateTime.Today.AddDays(-3):yyyy-MM-dd}')");
        // The purchase is saved at id 0, and the number it gets is read back from purchaseNumber.
        var put = await Client.PutAsJsonAsync(Query("/api/purchasing/firebird/purchases/0"), new { vendorId = 9601, vendor = "p3 vendor", date = "2096-01-02", invoice = "po-1",
            lines = new[] { new { itemId = 9601, barcode = "960100000001", description = "P3 ITEM", quantity = 2, unitFactor = 12, unitCost = 0.5, priceEach = 1 } } });
        var saved = (await put.Content.ReadFromJsonAsync<JsonNode>())!;
        var number = saved["purchaseNumber"]!.GetValue<int>();
        // The invoice comes back upper-cased, and the cost total is 2 × 0.5 × 12 = 12.
        Assert.Equal(("PO-1", 12m), (saved["invoice"]!.GetValue<string>(), saved["costTotal"]!.GetValue<decimal>()));
        // Searching by vendor 9601 must list the new purchase.
        Assert.Contains((await Client.GetFromJsonAsync<JsonArray>(Query("/api/purchasing/firebird/purchases?search=9601&searchBy=vendor")))!, row => row!["purchaseNumber"]!.GetValue<int>() == number);
        // Reading the purchase by its number returns the same checksum as the save, so it can
        // guard the delete.
        Assert.Equal(saved["checksum"]!.GetValue<string>(), (await Client.GetFromJsonAsync<JsonNode>(Query($"/api/purchasing/firebird/purchases/{number}")))!["checksum"]!.GetValue<string>());
        // Suggestions over the last seven days carry the 4 units of the seeded sales row for the
        // item.
        var suggestion = (await Client.GetFromJsonAsync<JsonArray>(Query($"/api/purchasing/firebird/sales-suggestions?vendorId=9601&dateFrom={DateTime.Today.AddDays(-7):yyyy-MM-dd}&dateTo={DateTime.Today:yyyy-MM-dd}")))!.Single(row => row!["item"]!["id"]!.GetValue<int>() == 9601)!;
        Assert.Equal(4m, suggestion["quantitySold"]!.GetValue<decimal>());
        // The item's sales history counts the same 4 units in days7.
        Assert.Equal(4m, (await Client.GetFromJsonAsync<JsonNode>(Query("/api/purchasing/firebird/items/9601/sales-history")))!["days7"]!.GetValue<decimal>());

        // A stale checksum is refused and the purchase stays, so the next delete can still remove
        // it with the real checksum.
        Assert.False((await Client.SendAsync(new(HttpMethod.Delete, Query($"/api/purchasing/firebird/purchases/{number}")) { Content = JsonContent.Create(new { expectedChecksum = "stale" }) })).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await Client.SendAsync(new(HttpMethod.Delete, Query($"/api/purchasing/firebird/purchases/{number}")) { Content = JsonContent.Create(new { expectedChecksum = saved["checksum"]!.GetValue<string>() }) })).StatusCode);
    }

    // A receiving saved through its route moves stock and shows in the item's
    // history; a price change needs the item permission, which this user lacks.
    [Fact]
    public async Task ReceivingIsSavedAndShowsInTheTrackingHistoryButPriceChangesNeedTheItemPermission()
    {
        // The second item has CASEQTY 6, and that is the source of the 6 in the history check.
        await ExecuteAsync("POS.FDB", "UPDATE OR INSERT INTO VENDOR (ID,DESCRIP) VALUES (9601,'P3 VENDOR') MATCHING (ID)");
        await ExecuteAsync("POS.FDB", "UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,COST,PRICE1,VPRICE1,CASEQTY,VENDOR) VALUES (9602,'960200000001','P3 TRACKED',0.5,1,1,6,9601) MATCHING (ID)");
        var document = new { vendorId = 9601, vendor = "p3 vendor", date = "2096-02-03", invoice = "rc-1", updateItemPrices = false,
            lines = new[] { new { itemId = 9602, barcode = "960200000001", description = "P3 TRACKED", quantity = 1, unitFactor = 6, unitCost = 0.5, priceEach = 1 } } };
        // The receiving is saved without price updates, so the item permission is not needed.
        var saved = (await (await Client.PutAsJsonAsync(Query("/api/purchasing/firebird/stock/receiving"), document)).Content.ReadFromJsonAsync<JsonNode>())!;
        // Searching for "RC-1" finds the document saved with invoice "rc-1".
        Assert.Contains((await Client.GetFromJsonAsync<JsonArray>(Query("/api/purchasing/firebird/stock/receiving?search=RC-1&searchBy=invoice")))!, row => row!["documentNumber"]!.GetValue<int>() == saved["documentNumber"]!.GetValue<int>());
        // The same document with updateItemPrices set is answered with 403, because it needs the
        // item permission.
        Assert.Equal(HttpStatusCode.Forbidden, (await Client.PutAsJsonAsync(Query("/api/purchasing/firebird/stock/receiving"), document with { updateItemPrices = true })).StatusCode);
        // A receiving body posted to the transfer route is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.PutAsJsonAsync(Query("/api/purchasing/firebird/stock/transfer"), document)).StatusCode);

        Assert.Contains((await Client.GetFromJsonAsync<JsonArray>(Query("/api/management/firebird/tracking-items?search=960200000001&searchBy=barcode")))!, item => item!["id"]!.GetValue<int>() == 9602);
        var history = (await Client.GetFromJsonAsync<JsonNode>(Query("/api/management/firebird/tracking-items/9602/history?dateFrom=2096-02-01&dateTo=2096-02-28")))!;
        // The first history row is the receiving, and its quantity is 1 × unitFactor 6 = 6.
        Assert.Equal(("receiving", 6m), (history["rows"]![0]!["type"]!.GetValue<string>(), history["rows"]![0]!["quantity"]!.GetValue<decimal>()));
        Assert.Equal(HttpStatusCode.OK, (await Client.GetAsync(Query("/api/purchasing/firebird/sections"))).StatusCode);
    }

    // The owner, signed in at the cloud, sets the local administrator login, who then signs in; a wrong password is 401.
    [Fact]
    public async Task OwnerSetsTheLocalAdministratorWhoThenSignsIn()
    {
        // This client talks to the cloud at host.CloudUrl and sends the publishable key as apikey
        // on every call.
        using var cloud = new HttpClient { BaseAddress = new Uri(host.CloudUrl) };
        cloud.DefaultRequestHeaders.Add("apikey", "publishable");
        var login = new { email = "owner@p3.test", password = "owner-password" };
        // Sign-up returns the new user, whose id is linked to the organization as owner.
        var user = (await (await cloud.PostAsJsonAsync("/auth/v1/signup", login)).Content.ReadFromJsonAsync<JsonNode>())!;
        (await cloud.PostAsJsonAsync("/rest/v1/organization_users", new { user_id = user["id"]!.GetValue<string>(), organization_id = Organization, role = "owner" })).EnsureSuccessStatusCode();
        var owner = (await (await cloud.PostAsJsonAsync("/auth/v1/token?grant_type=password", login)).Content.ReadFromJsonAsync<JsonNode>())!["access_token"]!.GetValue<string>();
        // A separate client carries the owner's cloud bearer, so the shared Client's headers stay
        // unchanged.
        using var signedIn = host.Factory.CreateClient();
        signedIn.DefaultRequestHeaders.Authorization = new("Bearer", owner);
        // Bootstrap with the owner's token answers 204 and sets the local administrator login.
        Assert.Equal(HttpStatusCode.NoContent, (await signedIn.PostAsJsonAsync("/api/local-auth/administrator/bootstrap", new { username = "p3.owner", password = "p3-local-secret" })).StatusCode);
        // Signing in with the new credentials goes through the shared Client and must succeed.
        Assert.True((await Client.PostAsJsonAsync("/api/local-auth/administrator", new { storeId = Store, username = "p3.owner", password = "p3-local-secret" })).IsSuccessStatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client.PostAsJsonAsync("/api/local-auth/administrator", new { storeId = Store, username = "p3.owner", password = "wrong-secret" })).StatusCode);
    }

    // A media upload without a store session is refused before it reaches any handler.
    [Fact]
    public async Task MediaUploadNeedsAStoreSession()
    {
        // A client fresh from the factory has no store session, so the upload is refused with 401.
        using var anonymous = host.Factory.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.PostAsync(Query("/api/uploads/media"), new StringContent("x"))).StatusCode);
    }
}
