/*
 * End-to-end tests that drive the running local console over HTTP through the shared
 * LocalConsoleHost collection fixture. Each test seeds Firebird rows with host-side SQL or the
 * Firebird services, calls routes through SendAsync, and checks status codes and JSON. Rows are
 * written with UPDATE OR INSERT ... MATCHING (ID), so a rerun against the same database updates
 * them instead of failing on a duplicate key. Callers are told apart by the bearer given to
 * host.Request: tests pass none for the default caller, a token from SignInAsync for a seeded
 * employee, or a made-up value such as "none" to be refused.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge.LocalConsole.Tests;

/// <summary>P4's jobs through the running local console; rows use keys 9801+.</summary>
[Collection(nameof(LocalConsoleHost))]
public sealed class LocalConsoleJobTests(LocalConsoleHost host)
{
    /// <summary>
    /// The fixture's client, shared by every test in the collection; its BaseAddress is also used
    /// to build URLs for bare HttpClients that carry no token.
    /// </summary>
    private readonly HttpClient client = host.Client;

    /// <summary>
    /// Sends one request and fails with method, path, status and body in the message unless the
    /// status equals expected. An empty body, as with 204 NoContent, returns default (ValueKind
    /// Undefined). Otherwise the root is cloned so the returned element does not depend on the
    /// parsed JsonDocument.
    /// </summary>
    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null, HttpStatusCode expected = HttpStatusCode.OK, string? bearer = null)
    {
        using var response = await client.SendAsync(host.Request(method, path, body, bearer));
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{method} {path}: {response.StatusCode} {text}");
        return text.Length == 0 ? default : JsonDocument.Parse(text).RootElement.Clone();
    }

    private async Task<DigitalMenu> PublishAsync(string name, bool active)
    {
        // Item 9801 is written first because the saved menu's only detail refers to it by ItemId.
        await LocalConsoleHost.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,PRICE1) VALUES (9801,'980100000001','P4 TACO',2.5) MATCHING (ID)");
        // Saves the menu through FirebirdDigitalMenuService directly rather than over HTTP; active
        // false yields a menu the player tests treat as a draft.
        return await new FirebirdDigitalMenuService(host.Profiles).SaveAsync(host.Organization, host.Store,
            new DigitalMenu { Description = name, Active = active, Details = [new DigitalMenuDetail { ItemId = 9801 }] }, default);
    }

    [Fact]
    public async Task PlayerPageIsServedAndPlaysThePublishedMenuWithAnIssuedGrantUntilItIsRevoked()
    {
        // Two menus are saved, one active and one not, so the content list can be checked both for
        // what it includes and for what it leaves out.
        var published = await PublishAsync("P4 Lunch", true);
        var draft = await PublishAsync("P4 Draft", false);
        var page = await client.GetStringAsync("/api/digital-menu/player");
        // The served page must point at the player's own API base path.
        Assert.Contains("/api/digital-menu/player/api/", page);
        // A display device opens the page without the console token, and a browser's preflight carries none.
        Assert.Equal(HttpStatusCode.OK, (await new HttpClient().GetAsync(client.BaseAddress + "api/digital-menu/player")).StatusCode);
        // A CORS preflight from another origin to a guarded route must get 204 even though it
        // carries no token.
        using var preflight = new HttpRequestMessage(HttpMethod.Options, client.BaseAddress + "api/side-kitchens");
        preflight.Headers.Add("Origin", "http://127.0.0.1:8521");
        preflight.Headers.Add("Access-Control-Request-Method", "GET");
        Assert.Equal(HttpStatusCode.NoContent, (await new HttpClient().SendAsync(preflight)).StatusCode);

        // Issuing a grant returns its id and the accessToken a display device will present as
        // bearer.
        var issued = await SendAsync(HttpMethod.Post, "/api/firebird/digital-menu/player-access?" + host.Scope);
        var token = issued.GetProperty("accessToken").GetString();
        var listed = await SendAsync(HttpMethod.Get, "/api/firebird/digital-menu/player-access?" + host.Scope);
        Assert.Contains(listed.EnumerateArray(), grant => grant.GetProperty("id").GetString() == issued.GetProperty("id").GetString());

        // What the page does: the list of published menus, then each menu.
        var menus = await SendAsync(HttpMethod.Get, "/api/digital-menu/player/api/content", bearer: token);
        // Only the active menu is listed; the draft must be absent.
        Assert.Contains(menus.EnumerateArray(), menu => menu.GetProperty("id").GetString() == published.Id);
        Assert.DoesNotContain(menus.EnumerateArray(), menu => menu.GetProperty("id").GetString() == draft.Id);
        var menu = await SendAsync(HttpMethod.Get, "/api/digital-menu/player/api/content/" + Uri.EscapeDataString(published.Id), bearer: token);
        Assert.Equal("P4 TACO", menu.GetProperty("details")[0].GetProperty("item").GetProperty("description").GetString());
        // Asking by id for the draft is answered 404 even with a valid grant.
        await SendAsync(HttpMethod.Get, "/api/digital-menu/player/api/content/" + Uri.EscapeDataString(draft.Id), expected: HttpStatusCode.NotFound, bearer: token);
        // A menu's media files are fetched one after another.
        foreach (var media in new[] { "a.png", "b.png" })
            await SendAsync(HttpMethod.Get, "/api/digital-menu/player/media/" + media, expected: HttpStatusCode.NotFound, bearer: token);

        // Revoking the grant by its id makes the same token get 401 on the next content call.
        await SendAsync(HttpMethod.Delete, $"/api/firebird/digital-menu/player-access/{issued.GetProperty("id").GetString()}?{host.Scope}", expected: HttpStatusCode.NoContent);
        await SendAsync(HttpMethod.Get, "/api/digital-menu/player/api/content", expected: HttpStatusCode.Unauthorized, bearer: token);
    }

    [Fact]
    public async Task PairedPlayerGetsItsOwnSessionAndReplicatesItsMenuButAnUnknownTokenIsRefused()
    {
        (await new HttpClient().PostAsJsonAsync(host.ApiUrl + "/digital-menu/menus", new { organizationId = host.Organization, storeId = host.Store, description = "P4 Replicated" })).EnsureSuccessStatusCode();
        // The issued token is traded at the pair route for the paired player's own accessToken,
        // and the answer's grant carries the store it belongs to.
        var issued = await SendAsync(HttpMethod.Post, "/api/firebird/digital-menu/player-access?" + host.Scope);
        var paired = await SendAsync(HttpMethod.Post, "/api/digital-menu/player/pair", new { accessToken = issued.GetProperty("accessToken").GetString() });
        Assert.Equal(host.Store, paired.GetProperty("grant").GetProperty("storeId").GetString());
        // This call, made with the paired token, is what makes the console write the replica file
        // checked below.
        await SendAsync(HttpMethod.Get, "/api/digital-menu/player/api/content", bearer: paired.GetProperty("accessToken").GetString());
        // Single requires exactly one file under menu-player-replica whose text contains this
        // store's id.
        var replica = Directory.GetFiles(Path.Combine(host.Data, "menu-player-replica")).Single(file => File.ReadAllText(file).Contains(host.Store));
        Assert.Contains("P4 Replicated", File.ReadAllText(replica));

        // The public pairing route allows one call a minute per address and ?token=: this one is keyed apart.
        await SendAsync(HttpMethod.Post, "/api/digital-menu/player/pair?token=unknown", new { accessToken = new string('A', 64) }, HttpStatusCode.Unauthorized);
    }

    [Fact]
    public async Task DraftMenuIsPreviewedWithABackOfficeSession()
    {
        var draft = await PublishAsync("P4 Preview", false);
        // With the back-office scope the draft can be read through preview, though the content
        // route refuses drafts.
        var preview = await SendAsync(HttpMethod.Get, $"/api/digital-menu/player/api/preview/{Uri.EscapeDataString(draft.Id)}?{host.Scope}");
        Assert.Equal("P4 Preview", preview.GetProperty("description").GetString());
        var grant = await SendAsync(HttpMethod.Post, $"/api/digital-menu/player/preview/{Uri.EscapeDataString(draft.Id)}?{host.Scope}");
        // A preview grant's access token has 64 characters.
        Assert.Equal(64, grant.GetProperty("grant").GetProperty("accessToken").GetString()!.Length);
        // A bearer of "none" is not a back-office session, so a preview grant is refused with 401.
        await SendAsync(HttpMethod.Post, $"/api/digital-menu/player/preview/{Uri.EscapeDataString(draft.Id)}?{host.Scope}", expected: HttpStatusCode.Unauthorized, bearer: "none");
        await SendAsync(HttpMethod.Get, "/api/digital-menu/player/preview");
        await SendAsync(HttpMethod.Get, "/api/digital-menu/player/preview", expected: HttpStatusCode.Unauthorized, bearer: "none");
        Assert.Equal("", await host.SignInAsync("981109"));
    }

    [Fact]
    public async Task SideKitchensAndIconSearchArePassedOnToTheProductEdgeApiWithTheCallersAuthorization()
    {
        // Creating a kitchen answers 201 with an integer id that forms the item path used below.
        var created = await SendAsync(HttpMethod.Post, "/api/side-kitchens", new { name = "Grill" }, HttpStatusCode.Created);
        var path = "/api/side-kitchens/" + created.GetProperty("id").GetInt32();
        await SendAsync(HttpMethod.Put, path, new { name = "Fryer" });
        // Single requires that the default caller now sees exactly one kitchen, the renamed one.
        Assert.Equal("Fryer", (await SendAsync(HttpMethod.Get, "/api/side-kitchens")).EnumerateArray().Single().GetProperty("name").GetString());
        // A different bearer sees none of them, so kitchens are kept per caller's authorization.
        Assert.Empty((await SendAsync(HttpMethod.Get, "/api/side-kitchens", bearer: "another caller")).EnumerateArray());
        // A name made only of whitespace is rejected with 400.
        await SendAsync(HttpMethod.Post, "/api/side-kitchens", new { name = " " }, HttpStatusCode.BadRequest);
        await SendAsync(HttpMethod.Delete, path, expected: HttpStatusCode.NoContent);
        await SendAsync(HttpMethod.Get, path, expected: HttpStatusCode.NotFound);

        (await new HttpClient().PostAsJsonAsync(host.ApiUrl + "/menu-builder/icons", new { name = "Taco", url = "http://127.0.0.1/taco.svg", tags = new[] { "mexican" } })).EnsureSuccessStatusCode();
        // The query "Mexican" differs from the tag "mexican" only in case, and exactly one icon
        // must be found.
        var found = await SendAsync(HttpMethod.Post, "/api/products/menu-builder-icon-search", new { query = "Mexican" });
        Assert.Equal("Taco", found.GetProperty("icons").EnumerateArray().Single().GetProperty("name").GetString());
        await SendAsync(HttpMethod.Post, "/api/products/menu-builder-icon-search", new { query = "" }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task LogViewerShowsHistoryStreamsDiagnosticsAndLogsOut()
    {
        // History is filtered to Information level and the Lifetime type, which holds the host's
        // "Now listening on" startup message.
        var history = await SendAsync(HttpMethod.Get, "/api/observable/log-viewer/history?minimumLevel=Information&type=Lifetime");
        Assert.Contains(history.GetProperty("entries").EnumerateArray(), entry => entry.GetProperty("message").GetString()!.StartsWith("Now listening on"));
        Assert.True((await SendAsync(HttpMethod.Get, "/api/observable/log-viewer/diagnostics")).GetProperty("threads").GetInt32() > 0);

        // ResponseHeadersRead returns as soon as the headers arrive, so the test can read the
        // first lines of the event stream without waiting for the body to end.
        using var stream = await client.SendAsync(host.Request(HttpMethod.Get, "/api/observable/log-viewer/stream"), HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", stream.Content.Headers.ContentType?.MediaType);
        using var reader = new StreamReader(await stream.Content.ReadAsStreamAsync());
        // The first event line the stream sends is "id: 1".
        Assert.Equal("id: 1", await reader.ReadLineAsync());
        // All three viewer routes refuse a bearer of "none" with 401.
        foreach (var path in new[] { "history", "diagnostics", "stream" })
            await SendAsync(HttpMethod.Get, "/api/observable/log-viewer/" + path, expected: HttpStatusCode.Unauthorized, bearer: "none");

        // A separate back-office employee is seeded so that logging out ends only that session and
        // not the session the rest of the tests use.
        await LocalConsoleHost.ExecuteAsync("UPDATE OR INSERT INTO EMPLOYEE (ID,DESCRIP,PASSWORD,BACKOFFICE) VALUES (9812,'P4 Viewer','981201',1) MATCHING (ID)");
        var other = await host.SignInAsync("981201");
        await SendAsync(HttpMethod.Post, "/api/observable/log-viewer/logout", expected: HttpStatusCode.NoContent, bearer: other);
        // After logout the token no longer validates as a local session.
        Assert.Null(await host.Database.ValidateLocalSessionAsync(other));
    }

    [Fact]
    public async Task ReceivingReturnIsDeletedAndAStaleChecksumIsRefused()
    {
        await LocalConsoleHost.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,PRICE1) VALUES (9801,'980100000001','P4 TACO',2.5) MATCHING (ID)");
        await LocalConsoleHost.ExecuteAsync("UPDATE OR INSERT INTO VENDOR (ID,DESCRIP) VALUES (9801,'P4 VENDOR') MATCHING (ID)");
        // The return is saved through FirebirdStockDocumentService directly and is then deleted
        // over HTTP under the receiving_return route.
        var service = new FirebirdStockDocumentService(host.Profiles, host.Options);
        var saved = await service.SaveAsync(host.Organization, host.Store, "return", new FirebirdStockDocument
        {
            VendorId = 9801, Vendor = "p4 vendor", Date = new DateOnly(2096, 1, 2), Invoice = "p4-1",
            Lines = [new() { ItemId = 9801, Barcode = "980100000001", Description = "P4 TACO", Quantity = 1, UnitFactor = 1, UnitCost = 1, PriceEach = 2 }]
        });
        var path = $"/api/firebird/stock-documents/receiving_return/{saved.DocumentNumber}?{host.Scope}";
        // A return to vendor takes PUR04 (purchasing.return_to_vendor).
        await LocalConsoleHost.ExecuteAsync("UPDATE OR INSERT INTO EMPLOYEE (ID,DESCRIP,PASSWORD,BACKOFFICE,PUR04) VALUES (9814,'P4 Stock','981401',1,1) MATCHING (ID)");
        var stock = await host.SignInAsync("981401");
        // A checksum that does not match the stored document is answered 500 and the document
        // remains.
        await SendAsync(HttpMethod.Delete, path, new { expectedChecksum = "stale" }, HttpStatusCode.InternalServerError, stock);
        // With the checksum returned by the save, the delete answers 204.
        await SendAsync(HttpMethod.Delete, path, new { expectedChecksum = saved.Checksum }, HttpStatusCode.NoContent, stock);
        // Reading the deleted return through the service now throws InvalidOperationException.
        await Assert.ThrowsAnyAsync<InvalidOperationException>(() => service.ReadOneAsync(host.Organization, host.Store, "return", saved.DocumentNumber!.Value));
    }

    [Fact]
    public async Task ClockEntryIsCreatedCorrectedReadAndReported()
    {
        await LocalConsoleHost.ExecuteAsync("UPDATE OR INSERT INTO EMPLOYEE (ID,DESCRIP,HOURRATE,OVERTIME,SALARY) VALUES (9801,'P4 CLERK',10,15,0) MATCHING (ID)");
        // Earlier clock rows of employee 9801 are removed so the Single read and the report totals
        // below see only this test's entry.
        await LocalConsoleHost.ExecuteAsync("DELETE FROM CLOCKTIME WHERE EMPLOYEE=9801");
        var employees = await SendAsync(HttpMethod.Get, "/api/firebird/clock-times/employees?" + host.Scope);
        Assert.Contains(employees.EnumerateArray(), employee => employee.GetProperty("description").GetString() == "P4 CLERK");
        var entry = new { employeeId = 9801, dateIn = "2097-01-05", timeIn = "08:00", dateOut = "2097-01-05", timeOut = "16:30" };
        var created = await SendAsync(HttpMethod.Post, "/api/firebird/clock-times?" + host.Scope, entry);
        // 08:00 to 16:30 on the same day gives 8 hours and 30 minutes, and the entry carries the
        // employee's name.
        Assert.Equal((8, 30, "P4 CLERK"), (created.GetProperty("hours").GetInt32(), created.GetProperty("minutes").GetInt32(), created.GetProperty("employeeName").GetString()));

        // The is var pattern always matches; it binds the copy with timeOut 18:00 so its members
        // can be reused in a new object that also carries the id and the checksum from creation.
        var corrected = await SendAsync(HttpMethod.Put, "/api/firebird/clock-times?" + host.Scope, entry with { timeOut = "18:00" } is var value
            ? new { id = created.GetProperty("id").GetInt32(), value.employeeId, value.dateIn, value.timeIn, value.dateOut, value.timeOut, expectedChecksum = created.GetProperty("checksum").GetString() } : null);
        // 08:00 to 18:00 is 10 whole hours.
        Assert.Equal(10, corrected.GetProperty("hours").GetInt32());
        var rows = await SendAsync(HttpMethod.Get, $"/api/firebird/clock-times?{host.Scope}&employeeId=9801&dateFrom=2097-01-01&dateTo=2097-01-31&dateField=in");
        Assert.Equal("18:00", rows.EnumerateArray().Single().GetProperty("timeOut").GetString());

        var dates = $"{host.Scope}&dateFrom=2097-01-01&dateTo=2097-01-31";
        var report = await SendAsync(HttpMethod.Get, "/api/firebird/clock-reports?" + dates);
        // The report writes the 10 hours as "010:00:00", with three digits for hours.
        Assert.Contains(report.GetProperty("employees").EnumerateArray(), employee => employee.GetProperty("totalHours").GetString() == "010:00:00");
        var pdf = await (await client.SendAsync(host.Request(HttpMethod.Get, "/api/firebird/clock-reports/pdf?" + dates))).Content.ReadAsByteArrayAsync();
        // A PDF file begins with the bytes "%PDF".
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        // Where Windows is absent there is no spooler: printing is refused.
        await SendAsync(HttpMethod.Post, "/api/firebird/clock-reports/print?" + host.Scope, new { dateFrom = "2097-01-01", dateTo = "2097-01-31" }, HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task CustomReportFieldsPreviewAndSavedDefinitions()
    {
        await LocalConsoleHost.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,PRICE1) VALUES (9801,'980100000001','P4 TACO',2.5) MATCHING (ID)");
        // The field list for the ITEMS source must not be empty.
        var fields = await SendAsync(HttpMethod.Get, $"/api/firebird/custom-reports/fields?{host.Scope}&source=ITEMS");
        Assert.NotEqual(0, fields.GetArrayLength());
        // One column, DESCRIP labelled Item, with a filter ID eq 9801, so the preview should hold
        // the seeded item.
        var definition = new CustomReportDefinition("", 0, "P4 items", "ITEMS", [new CustomReportColumn("DESCRIP", "Item")], [new CustomReportFilter("ID", "eq", "9801")]);
        var preview = await SendAsync(HttpMethod.Post, "/api/firebird/custom-reports/preview?" + host.Scope, definition);
        Assert.Contains("P4 TACO", preview.GetRawText());
        // Saving answers with an id, which must then appear in the list of saved definitions.
        var saved = await SendAsync(HttpMethod.Post, "/api/firebird/custom-reports?" + host.Scope, definition);
        Assert.Contains(saved.GetProperty("id").GetString()!, (await SendAsync(HttpMethod.Get, "/api/firebird/custom-reports?" + host.Scope)).GetRawText());
        // EMPLOYEE is refused as a source with 400.
        await SendAsync(HttpMethod.Get, $"/api/firebird/custom-reports/fields?{host.Scope}&source=EMPLOYEE", expected: HttpStatusCode.BadRequest);
    }

    [Fact]
    public async Task ManagerReportIsShownAsPdfAndWorkbookAndDashboardIsRead()
    {
        var dates = $"{host.Scope}&dateFrom=2097-01-01&dateTo=2097-01-31";
        await SendAsync(HttpMethod.Get, "/api/firebird/reports/gross-sales/filters?" + host.Scope);
        // The report answer names its own key.
        var report = await SendAsync(HttpMethod.Get, "/api/firebird/reports/gross-sales?" + dates);
        Assert.Equal("gross-sales", report.GetProperty("key").GetString());
        var pdf = await (await client.SendAsync(host.Request(HttpMethod.Get, "/api/firebird/reports/gross-sales/pdf?" + dates))).Content.ReadAsByteArrayAsync();
        Assert.Equal("%PDF", Encoding.ASCII.GetString(pdf, 0, 4));
        // With fileFormat=xlsx the same route returns a workbook; an .xlsx file is a ZIP package
        // and so begins with "PK".
        var workbook = await (await client.SendAsync(host.Request(HttpMethod.Get, "/api/firebird/reports/gross-sales/pdf?fileFormat=xlsx&" + dates))).Content.ReadAsByteArrayAsync();
        Assert.Equal("PK", Encoding.ASCII.GetString(workbook, 0, 2));
        await SendAsync(HttpMethod.Get, $"/api/firebird/reports/item-price-list/references?{host.Scope}&kind=department&query=P4");

        // Only the sales and payments widgets are asked for; the answer must be a JSON object.
        var dashboard = await SendAsync(HttpMethod.Get, $"/api/firebird/administrative-dashboard?{dates}&widgets=sales,payments");
        Assert.Equal(JsonValueKind.Object, dashboard.ValueKind);
    }

    [Fact]
    public async Task StationReadThroughP4IsArchivedAndItsLogWritten()
    {
        // Station 9801 is reset to DELETED 0 and its soft-delete log row removed, so each run
        // archives a live station from scratch.
        await LocalConsoleHost.ExecuteAsync("UPDATE OR INSERT INTO STATION (ID,PRICEDEF,DELETED) VALUES (9801,1,0) MATCHING (ID)");
        await LocalConsoleHost.ExecuteAsync("DELETE FROM GP_SOFT_DELETE WHERE SOURCE='STATION' AND RECORD_ID=9801");
        var station = (await SendAsync(HttpMethod.Get, "/api/firebird/stations?" + host.Scope)).EnumerateArray().Single(row => row.GetProperty("id").GetInt32() == 9801);
        // Archiving takes the checksum read from the station list; the answer reports both the
        // archive and its log write.
        var archived = await SendAsync(HttpMethod.Post, "/api/firebird/archive?" + host.Scope, new { id = 9801, expectedChecksum = station.GetProperty("checksum").GetString() });
        Assert.True(archived.GetProperty("archived").GetBoolean() && archived.GetProperty("logSynchronized").GetBoolean());
        // The archive sets the station's DELETED column to 1.
        Assert.Equal(1, Convert.ToInt32(await LocalConsoleHost.ExecuteAsync("SELECT DELETED FROM STATION WHERE ID=9801")));
    }

    [Theory]
    [InlineData("/api/firebird/clock-times/employees", "")]
    [InlineData("/api/firebird/reports/customer-list/filters", "reports.customer")]
    public async Task FirebirdRoutesRefuseACallerWithoutTheStorePermission(string path, string _)
    {
        // This employee has back-office access and the INV06 and POS00 rights, but is refused
        // these routes with 403.
        await LocalConsoleHost.ExecuteAsync("UPDATE OR INSERT INTO EMPLOYEE (ID,DESCRIP,PASSWORD,BACKOFFICE,INV06,POS00) VALUES (9813,'P4 Cashier','981301',1,1,1) MATCHING (ID)");
        var clerk = await host.SignInAsync("981301");
        await SendAsync(HttpMethod.Get, $"{path}?{host.Scope}", expected: HttpStatusCode.Forbidden, bearer: clerk);
        // An empty bearer is not a caller at all and gets 401 instead.
        await SendAsync(HttpMethod.Get, $"{path}?{host.Scope}", expected: HttpStatusCode.Unauthorized, bearer: "");
    }

    [Fact] // The owner, signed in at the cloud, sets the local administrator login, who then signs in at P4
    public async Task OwnerSetsTheLocalAdministratorWhoThenSignsIn()
    {
        using var cloud = new HttpClient { BaseAddress = new Uri(host.ApiUrl) };
        cloud.DefaultRequestHeaders.Add("apikey", "publishable");
        var login = new { email = "owner@p4.test", password = "owner-password" };
        // Signs the owner up, then links the new user to the host's organization with the owner
        // role.
        var user = await (await cloud.PostAsJsonAsync("/auth/v1/signup", login)).Content.ReadFromJsonAsync<JsonElement>();
        (await cloud.PostAsJsonAsync("/rest/v1/organization_users", new { user_id = user.GetProperty("id").GetString(), organization_id = host.Organization, role = "owner" })).EnsureSuccessStatusCode();
        // A password grant returns the owner's cloud access token.
        var owner = (await (await cloud.PostAsJsonAsync("/auth/v1/token?grant_type=password", login)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("access_token").GetString();
        // Called with the owner's cloud token, bootstrap sets the local administrator's username
        // and password and answers 204.
        await SendAsync(HttpMethod.Post, "/api/local-auth/administrator/bootstrap", new { username = "p4.owner", password = "p4-local-secret" }, HttpStatusCode.NoContent, owner);
        // Those credentials then sign in for the host's store; a wrong password is answered 401.
        await SendAsync(HttpMethod.Post, "/api/local-auth/administrator", new { storeId = host.Store, username = "p4.owner", password = "p4-local-secret" });
        await SendAsync(HttpMethod.Post, "/api/local-auth/administrator", new { storeId = host.Store, username = "p4.owner", password = "wrong-secret" }, HttpStatusCode.Unauthorized);
    }
}
