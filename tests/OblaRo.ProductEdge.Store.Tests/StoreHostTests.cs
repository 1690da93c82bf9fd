/*
 * Drives the running store host end to end through its HTTP client, websockets, direct SQL on the
 * store database and services taken from its container. Most tests save a record with an id or
 * name in the 96xx range, read it back, then delete it with the checksum the save returned, so
 * every delete passes the store's checksum check. A few tests instead start the program itself as
 * a child process, with its data folder set through environment variables, or launch helper
 * processes such as an FTP server, a TCP scale or a UDP printer. The Rows extensions at the end
 * read named properties from the JSON answers and throw when one is missing.
 */
extern alias cloud;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using OblaRo.ProductEdge.Testing;
using static OblaRo.ProductEdge.Store.Tests.StoreHost;

namespace OblaRo.ProductEdge.Store.Tests;

/// <summary>P2's jobs through the running store host (ids 96xx in the fresh store databases).</summary>
public sealed class StoreHostTests(StoreHost host) : IClassFixture<StoreHost>
{
    private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Delete = HttpMethod.Delete;

    [Fact]
    public async Task HealthAndStatusAnswer()
    {
        Assert.True((await Json(Get, "/api/ready")).Is("ready"));
        Assert.Equal(Data, (await Json(Get, "/healthz")).Str("dataDirectory"));
        Assert.Equal(ProductEdgeServiceManager.ServiceName, (await Json(Get, "/api/info")).Str("service"));
        var status = await Json(Get, "/api/status");
        Assert.True(status.Is("paired"));
        Assert.Equal(StoreHost.Store, status.Str("storeId"));
        Assert.Equal("bin", await host.Client.GetStringAsync("/runtime/bin/runtime.txt"));
    }

    [Fact]
    public async Task MenuButtonWithImportedPictureIsSavedAndDeletedWithTheCurrentChecksum()
    {
        using var form = new MultipartFormDataContent { { new ByteArrayContent([137, 80, 78, 71, 13, 10, 26, 10, 0]), "file", "deli.png" } };
        Assert.True((await host.Client.PostAsync(Q("/api/menu/pos/images"), form)).IsSuccessStatusCode);
        var saved = await Json(Post, "/api/menu/pos/screens", new { Description = "Deli", Command = "9601", Image = "deli.png", BillPayment = true });
        var id = saved.Int("idMenu");
        var menu = await Json(Get, "/api/menu/pos");
        Assert.Contains(menu.GetProperty("records").EnumerateArray(), r => r.Int("idMenu") == id && r.Is("billPayment"));
        Assert.Contains("deli.png", menu.GetProperty("images").EnumerateArray().Select(x => x.GetString()));
        Assert.Equal(9, (await host.Client.GetByteArrayAsync(Q("/api/menu/pos/images/deli.png"))).Length);
        await Json(Delete, $"/api/menu/pos/screens/{id}", new { ExpectedChecksum = "stale" }, HttpStatusCode.InternalServerError);
        await Json(Delete, $"/api/menu/pos/screens/{id}", new { ExpectedChecksum = saved.Str("checksum") }, NoContent);
    }

    private const HttpStatusCode NoContent = HttpStatusCode.NoContent;
    /// <summary>
    /// Every call goes through host.JsonAsync; the expected status defaults to OK, so a test that
    /// names no status expects success.
    /// </summary>
    private Task<JsonElement> Json(HttpMethod method, string path, object? body = null, HttpStatusCode expected = HttpStatusCode.OK) => host.JsonAsync(method, path, body, expected);

    /// <summary>
    /// Builds a new client from the host's factory that carries the administrator bearer token;
    /// each caller disposes its own.
    /// </summary>
    private HttpClient Administrator()
    {
        var client = host.Factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", host.Administrator);
        return client;
    }

    // P2 started as a user starts it, with its data folder in data.
    private static Process Start(string data, params string[] args)
    {
        // Runs the built program assembly under dotnet with the given arguments; both output
        // streams are redirected so callers can read them.
        var start = new ProcessStartInfo("dotnet", [typeof(global::Program).Assembly.Location, .. args]) { RedirectStandardOutput = true, RedirectStandardError = true };
        // DATA and ROOT both point at the same folder, so the child works on exactly the folder
        // the caller chose.
        start.Environment["OBLARO_PRODUCTEDGE_DATA"] = start.Environment["OBLARO_PRODUCTEDGE_ROOT"] = data;
        return Process.Start(start)!;
    }

    [Fact]
    public async Task InstallAndUninstallFindNoServiceManager()
    {
        // Both modes must end with a non-zero exit code and an error that mentions Windows.
        foreach (var mode in new[] { "install", "uninstall" })
        {
            using var process = Start(Data, mode);
            // Standard error is read to the end before waiting for exit, so a full pipe cannot
            // stall the child while the test waits on it.
            var error = await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            Assert.NotEqual(0, process.ExitCode);
            Assert.Contains("Windows", error);
        }
    }

    [Fact] // The printer answers from its own network namespace, linked to P2's by a veth pair, so nothing leaves this machine
    public async Task PrinterOnTheLinkAnswersDiscovery()
    {
        // The interface and namespace names carry this process id, so two runs on one machine do
        // not collide.
        string a = $"p2d{Environment.ProcessId}a", b = $"p2d{Environment.ProcessId}b";
        // Run returns the exit code of one ip command; Ip asserts that code is zero.
        static async Task<int> Run(string args) { using var ip = Process.Start("ip", args); await ip.WaitForExitAsync(); return ip.ExitCode; }
        static async Task Ip(string args) => Assert.Equal(0, await Run(args));
        // Making a namespace needs CAP_SYS_ADMIN; a machine that withholds it cannot hold the printer apart.
        if (await Run($"netns add {a}") != 0) return;
        await Ip($"netns add {b}");
        // From here on both namespaces exist, so the finally deletes them even when a later step
        // throws.
        try
        {
            // Each end of the pair is created directly inside its namespace and never sits in the
            // machine's main namespace.
            await Ip($"link add {a} netns {a} type veth peer name {b} netns {b}");
            foreach (var command in new[] { $"-n {a} addr add 10.209.0.1/24 dev {a}", $"-n {a} link set {a} up", $"-n {a} route add default dev {a}", $"-n {b} addr add 10.209.0.2/24 dev {b}", $"-n {b} link set {b} up" })
                await Ip(command);
            // A Python UDP listener in namespace b, bound to port 9000, prints an empty line once
            // bound and answers each FIND request by sending a FOUND reply to port 9000 of the
            // sender's address.
            using var printer = Process.Start(new ProcessStartInfo("ip", ["netns", "exec", b, "python3", "-c", "import socket\ns=socket.socket(2,2);s.setsockopt(1,6,1);s.bind(('',9000));print(flush=True)\nwhile 1:\n d,a=s.recvfrom(64)\n" +
                " if d==b'XP0001FIND':s.sendto(b'XP0001FOUND'+bytes.fromhex('001122960201')+bytes(17),(a[0],9000))"]) { RedirectStandardOutput = true })!;
            // Waiting for that printed line means the listener is bound before discovery starts,
            // so the request cannot arrive before anyone listens.
            await printer.StandardOutput.ReadLineAsync();
            // Discovery runs inside namespace a; the data folder is passed with env because the
            // command runs through ip netns exec.
            using var process = Process.Start(new ProcessStartInfo("ip", ["netns", "exec", a, "env", $"OBLARO_PRODUCTEDGE_DATA={Data}", "dotnet", typeof(global::Program).Assembly.Location, "--discover-local-printers", "-"]) { RedirectStandardOutput = true })!;
            // The reported address must be the far end of the link, so the answer can only have
            // come from the listener in namespace b.
            Assert.Contains("{\"address\":\"10.209.0.2\",\"mac\":\"00-11-22-96-02-01\"}", await process.StandardOutput.ReadToEndAsync());
            await process.WaitForExitAsync();
            Assert.Equal(0, process.ExitCode);
            // The listener loops forever and never exits by itself, so it is killed once the
            // assertions pass.
            printer.Kill();
        }
        finally { await Ip($"netns del {a}"); await Ip($"netns del {b}"); }
    }

    [Fact] // The market sync P2 hosts sends the items chosen for the online store to the stand-in's market
    public async Task ItemsChosenForTheOnlineStoreReachTheMarket()
    {
        // Tax table 1, department 9691 and item 9691 with PUBLISH_ONLINE set are upserted, so the
        // sync has at least one item to send; UPDATE OR INSERT ... MATCHING lets the test run
        // again over rows it left before.
        await host.SqlAsync("UPDATE OR INSERT INTO TAXTABLE (ID,NAMETAX1,VALUETAX1,NAMETAX2,VALUETAX2,NAMETAX3,VALUETAX3,NAMETAX4,VALUETAX4,NAMETAX5,VALUETAX5) VALUES (1,'State',8.25,'City',1,'Tax 3',0,'Tax 4',0,'Tax 5',0) MATCHING (ID)");
        await host.SqlAsync("UPDATE OR INSERT INTO DPTO (ID,DESCRIP,FOODSTAMP,WIC,TAX_TABLE,TAX1,TAX2,TAX3,TAX4,TAX5) VALUES (9691,'P2 Market',0,0,1,0,0,0,0,0) MATCHING (ID)");
        await host.SqlAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,DPTO,PRICE1,PUBLISH_ONLINE,TAX1,TAX2,TAX3,TAX4,TAX5) VALUES (9691,'9691','P2 Market item',9691,2.5,1,1,0,0,0,0) MATCHING (ID)");
        // The token is 32 random bytes in URL-safe base64 without padding, behind a gm_ prefix;
        // being new each run, it keys only this run's batches in the cloud state.
        var token = "gm_" + Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The token is saved by P1 started on P2's data folder, and read through the shared key ring.
        await StartedProgram.SaveMarketTokenThroughP1Async(Data, Data, Organization, StoreHost.Store, token, host.CloudSettings());
        var connector = host.Service<GalaxyMarketConnector>();
        var cloud = host.Cloud.Services.GetRequiredService<cloud::OblaRo.CloudStandIn.CloudState>();
        var products = 0;
        // Polls up to 120 times, 500 ms apart (about one minute), summing the products field of
        // every batch recorded under this token; the read holds cloud.Gate so it does not
        // interleave with the cloud's own writes.
        for (var attempt = 0; attempt < 120 && products == 0; attempt++, await Task.Delay(500))
            lock (cloud.Gate) products = cloud.MarketBatches.GetValueOrDefault(token)?.Sum(batch => (int)batch["products"]!) ?? 0;
        // When nothing arrived, the connector's LastCode becomes the assertion message.
        Assert.True(products > 0, (await connector.ViewAsync(Organization, StoreHost.Store, default)).LastCode);
    }

    [Fact]
    public async Task PrinterProbeAndCancelFailWithoutPrinterPicturesDownloadOnce()
    {
        // Nothing listens on 127.0.0.2:9100, so the probe fails on the refused connection.
        var probe = await host.Client.PostAsJsonAsync("/api/local-printers/probe", new { Address = "127.0.0.2" });
        Assert.Contains("Connection refused", await probe.Content.ReadAsStringAsync());
        // A job id holding an encoded slash is still answered with OK, and the job is reported as
        // not cancelled.
        Assert.False((await Json(Post, "/api/local-printers/jobs/Receipt%2F12/cancel")).Is("cancelled"));
        // The host's own readiness answer stands in for the photo host.
        var body = new { SourceBaseUrl = host.Client.BaseAddress + "api/", DestinationDirectory = Path.Combine(Data, "downloads"), FileNames = new[] { "ready" } };
        Assert.Equal("ready", (await Json(Post, "/api/local-printers/download-pictures", body)).GetProperty("downloaded")[0].GetString());
        // The same request again finds the file already in the destination folder and lists it
        // under skipped instead of downloaded.
        Assert.Equal("ready", (await Json(Post, "/api/local-printers/download-pictures", body)).GetProperty("skipped")[0].GetString());
    }

    [Fact]
    public async Task LifecycleIsAdministratorsPairingNeedsCodeRevocationStopsMaintenance()
    {
        using var administrator = Administrator();
        // Without the administrator token the lifecycle status is refused.
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.Client.GetAsync("/edge/api/v1/lifecycle/status")).StatusCode);
        Assert.Contains(StoreHost.Store, await administrator.GetStringAsync("/edge/api/v1/lifecycle/status"));
        var pairing = new { OrganizationId = Organization, StoreId = StoreHost.Store, PairingCode = "123456" };
        // The host is already paired, so a second pairing answers Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await administrator.PostAsJsonAsync("/edge/api/v1/lifecycle/pair", pairing)).StatusCode);
        var provider = host.Service<EdgeConfigurationProvider>();
        // The paired configuration is kept so the finally can restore it after revocation; later
        // tests rely on a paired host.
        var paired = provider.Configuration!;
        try
        {
            Assert.True((await administrator.PostAsJsonAsync("/edge/api/v1/lifecycle/revoke", new { OrganizationId = Organization, StoreId = StoreHost.Store })).IsSuccessStatusCode);
            // After revocation departments answer Forbidden and employees Conflict, so maintenance
            // stops on both routes.
            await Json(Get, "/api/departments", expected: HttpStatusCode.Forbidden);
            await Json(Get, "/api/employees", expected: HttpStatusCode.Conflict);
        }
        finally { await provider.UpdateAsync(paired); }
    }

    [Fact] // Pairing opened with --pairing-code; the paired store's pending outbox reaches the cloud
    public async Task HostStartedWithPairingCodePairsWithThatCodeOnly()
    {
        // A separate folder under Data keeps this second instance's database and credentials apart
        // from the host's.
        var data = Path.Combine(Data, "pairing");
        var port = FreePort();
        // A 40-character device token is registered with the cloud below, and the child is started
        // with the same token, so the cloud knows the device that later sends changes.
        var device = new string('d', 40);
        using (var cloudClient = new HttpClient { BaseAddress = new(host.Cloud.Urls.First()) })
        {
            cloudClient.DefaultRequestHeaders.Add("apikey", "publishable");
            await cloudClient.PostAsJsonAsync("/rest/v1/product_edge_devices", new { device_token = device, organization_id = Organization, store_id = StoreHost.Store });
        }
        // The market URL names port 9 on loopback; the status check later expects it back with a
        // trailing slash added.
        using var process = Start(data, "--pairing-code", "246810", "--galaxy-market-url", "http://127.0.0.1:9", "--urls", $"http://127.0.0.1:{port}",
            "--SupabaseUrl", host.Cloud.Urls.First(), "--PublishableKey", "publishable", "--DeviceToken", device);
        try
        {
            using var administrator = new HttpClient { BaseAddress = new($"http://127.0.0.1:{port}") };
            // EnsureAsync on the child's data folder yields the secret that serves as bearer token
            // against the child.
            administrator.DefaultRequestHeaders.Authorization = new("Bearer", (await LoopbackAdministrationCredentialStore.EnsureAsync(null, data)).Secret);
            while (!await administrator.GetAsync("/api/ready").ContinueWith(ready => ready.IsCompletedSuccessfully)) await Task.Delay(250);
            var pairing = new { OrganizationId = Organization, StoreId = StoreHost.Store, PairingCode = "135790" };
            // A code other than the one given at start is refused with Forbidden, and the correct
            // code then pairs.
            Assert.Equal(HttpStatusCode.Forbidden, (await administrator.PostAsJsonAsync("/edge/api/v1/lifecycle/pair", pairing)).StatusCode);
            Assert.True((await administrator.PostAsJsonAsync("/edge/api/v1/lifecycle/pair", pairing with { PairingCode = "246810" })).IsSuccessStatusCode);
            var status = JsonDocument.Parse(await administrator.GetStringAsync("/edge/api/v1/lifecycle/status")).RootElement;
            Assert.Equal((true, StoreHost.Store, "http://127.0.0.1:9/"), (status.Is("paired"), status.Str("storeId"), status.Str("galaxyMarketBaseUrl")));
            // The test opens the child's own edge database directly, so the row it enqueues sits
            // in the outbox the child sends from.
            var database = new EdgeDatabase(data);
            await database.InitializeAsync();
            var pending = await database.EnqueueAsync(new("departments", "upsert", "9627", StoreHost.Store, "{\"name\":\"P2 pending\"}", ""));
            var cloud = host.Cloud.Services.GetRequiredService<cloud::OblaRo.CloudStandIn.CloudState>();
            // The row is sent, and acknowledged rather than failed on the store's side.
            var sent = false;
            // Up to 60 polls, 500 ms apart, until the queue shows nothing pending, processing or
            // failed.
            for (var attempt = 0; attempt < 60 && !sent; attempt++, await Task.Delay(500))
                sent = await database.GetStatusAsync() is { Pending: 0, Processing: 0, Failed: 0 };
            // An empty queue alone is not enough: the cloud's changes for the store must also
            // contain this row's id.
            lock (cloud.Gate) Assert.True(sent && cloud.Changes[StoreHost.Store].Any(change => (string?)change["id"] == pending.Id));
        }
        finally { process.Kill(true); }
    }

    [Fact]
    public async Task PortalSessionsSendStatusAndAnswerPings()
    {
        // Takes a single receive of up to 8192 bytes and decodes it as UTF-8; a longer message
        // would come back cut short.
        async Task<string> ReceiveAsync(ClientWebSocket socket)
        {
            var buffer = new byte[8192];
            var received = await socket.ReceiveAsync(buffer, default);
            return Encoding.UTF8.GetString(buffer, 0, received.Count);
        }
        // Same host and port as the HTTP client, with the scheme switched to ws.
        var address = new UriBuilder(host.Client.BaseAddress!) { Scheme = "ws" };
        using var portal = new ClientWebSocket();
        await portal.ConnectAsync(new Uri(address.Uri, "/ws/portal"), default);
        // The portal sends a status message right after connecting, before the client sends
        // anything.
        Assert.Contains("\"type\":\"status\"", await ReceiveAsync(portal));
        await portal.SendAsync("{\"type\":\"ping\"}"u8.ToArray(), WebSocketMessageType.Text, true, default);
        Assert.Contains("pong", await ReceiveAsync(portal));
        using var legacy = new ClientWebSocket();
        await legacy.ConnectAsync(new Uri(address.Uri, "/ws"), default);
        // The plain /ws endpoint opens with a JSON object whose first property is updatedUtc.
        Assert.StartsWith("{\"updatedUtc\"", await ReceiveAsync(legacy));
        Assert.Contains("/ws/portal", await host.Client.GetStringAsync("/"));
    }

    [Fact]
    public async Task StoreConnectionPreparationReplicaAndLogServer()
    {
        Assert.True((await Json(Get, $"/api/firebird/store-connections/{Organization}/{StoreHost.Store}")).Is("connected"));
        using var administrator = Administrator();
        Assert.Contains("\"connectionConfigured\":true", await administrator.GetStringAsync(Q("/api/firebird/administration-preparations")));
        // The same route without the administrator token answers Unauthorized.
        await Json(Get, "/api/firebird/administration-preparations", expected: HttpStatusCode.Unauthorized);
        // The stations route name comes from the sync contract; posting with no body returns an
        // empty JSON array.
        var replica = await administrator.PostAsync(Q(ProductEdgeSyncContract.ReplicaEntities["stations"].RouteName), null);
        Assert.Equal("[]", await replica.Content.ReadAsStringAsync());
        Assert.True((await Json(Get, "/api/logserver/status")).Is("available"));
    }

    [Fact]
    public async Task ListDepartmentHoldsBulkAndAddedTouchItems()
    {
        // Item 9611 is written straight into the store database, so only the touch-list add below
        // links it to the department.
        await host.SqlAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP) VALUES (9611,'961100000001','TOUCH APPLE') MATCHING (ID)");
        var department = await Json(Post, "/api/departments", new { Description = "Fruit 9611" });
        var id = department.Id();
        using var administrator = Administrator();
        var bulk = new { Items = new[] { new { ItemId = 9612, Description = "TOUCH PEAR", Barcode = "9612", DepartmentId = id } } };
        // The bulk bootstrap creates item 9612 in the new department and answers NoContent.
        Assert.Equal(NoContent, (await administrator.PostAsJsonAsync(Q("/api/cas/items/bootstrap"), bulk)).StatusCode);
        var added = await Json(Post, "/api/touch-list/items", new { DepartmentId = id, ItemId = 9611 });
        Assert.Equal("TOUCH APPLE", added.Str("description"));
        Assert.Equal(9611, (await Json(Get, "/api/touch-list/items/search?search=961100")).EnumerateArray().Single().Id());
        var list = (await Json(Get, "/api/touch-list/items")).GetProperty("records").EnumerateArray().Select(x => x.Int("itemId"));
        // Superset, not equality, because the list can also hold items that other tests or earlier
        // runs left behind.
        Assert.Superset(new HashSet<int> { 9611, 9612 }, list.ToHashSet());
        // Each delete carries the checksum from its own save: the touch item's from the add, the
        // department's from its creation.
        await Json(Delete, "/api/touch-list/items/9611", new { ExpectedChecksum = added.Sum() }, NoContent);
        await Json(Delete, $"/api/departments/{id}", new { ExpectedChecksum = department.Sum() }, NoContent);
    }

    [Fact]
    public async Task ModifierClassIsSavedListedAndDeleted()
    {
        var saved = await Json(Post, "/api/inventory/modifier-classes", new { Description = "Sauces 9621", MaximumSelections = 2, Active = true });
        // The saved class is nested under modifier, so its id and checksum are read from there.
        var id = saved.GetProperty("modifier").Id();
        Assert.Contains((await Json(Get, "/api/inventory/modifier-classes")).EnumerateArray(), x => x.Id() == id);
        Assert.Contains((await Json(Get, "/api/inventory/modifier-classes/active")).EnumerateArray(), x => x.Id() == id);
        await Json(Get, $"/api/inventory/modifier-classes/{id}/details");
        await Json(Delete, $"/api/inventory/modifier-classes/{id}", new { ExpectedChecksum = saved.GetProperty("modifier").Sum() });
    }

    [Fact]
    public async Task CasScaleIsTestedSavedAndSentTheItem()
    {
        // Port 0 lets the system choose a free loopback port, which is read back from the bound
        // endpoint.
        var scale = new TcpListener(IPAddress.Loopback, 0);
        scale.Start();
        var port = ((IPEndPoint)scale.LocalEndpoint).Port;
        // The scale side accepts two connections: the first, from the connection test, is closed
        // at once; the second reads one comma-separated line and answers field 0, then 1, then
        // fields 1 and 2, so "A,B,C" is answered "A,1,B,C"; it then waits for one more line.
        var answering = Task.Run(async () =>
        {
            using (await scale.AcceptTcpClientAsync()) { } // the connection test
            using var client = await scale.AcceptTcpClientAsync();
            using var reader = new StreamReader(client.GetStream());
            var fields = (await reader.ReadLineAsync())!.Split(',');
            await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"{fields[0]},1,{fields[1]},{fields[2]}\n"));
            await reader.ReadLineAsync();
        });
        Assert.True((await Json(Post, "/api/cas/setups/test", new { Ip = "127.0.0.1", TcpPort = port })).Is("connected"));
        var saved = await Json(Post, "/api/cas/setups", new { Description = "Deli 9631", Ip = "127.0.0.1", TcpPort = port, Department = 1 });
        await host.SqlAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,SERIAL,PRICE1) VALUES (9631,'9631','HAM',1,2.49) MATCHING (ID)");
        // AfterCommitAsync is called as if an items upsert for 9631 had just been committed, and
        // it returns the transfer job to follow.
        var job = await host.Service<CasItemTransferService>().AfterCommitAsync(new(Organization, StoreHost.Store, "items", "upsert", "9631", "{}"), "{\"code\":9631}");
        JsonElement followed;
        // Polls the job every 200 ms until its status reads completed.
        do { await Task.Delay(200); followed = await Json(Get, $"/api/cas/item-transfer/jobs/{job!.Id}"); }
        while (followed.Str("status") != "completed");
        var sent = followed.GetProperty("scales")[0];
        // The scale entry's message becomes the assertion text when the scale did not confirm.
        Assert.True(sent.Str("status") == "confirmed", sent.Str("message"));
        scale.Stop();
        await Json(Delete, $"/api/cas/setups/{saved.Id()}", new { ExpectedChecksum = saved.Sum() }, NoContent);
    }

    [Fact]
    public async Task BarcodeScannerLicenceIsStoredNotReturned()
    {
        await Json(Post, "/api/barcode-scanner/settings", new { Provider = "strich", LicenseKey = "licence-9641" });
        var read = await Json(Get, "/api/barcode-scanner/settings");
        Assert.Equal(("strich", true), (read.Str("provider"), read.Is("hasLicense")));
        // The key is stored but never echoed; hasLicense alone tells that one exists.
        Assert.DoesNotContain("licence-9641", read.ToString());
    }

    [Fact]
    public async Task PaymentServerIsSavedStaleUpdateRefused()
    {
        var saved = await Json(Post, "/api/payment-server", new { TypeServer = 6, CodePayAppId = "app-9651", IpHost = "127.0.0.1", IpPort = 9651, Emv = true });
        // Reads through the service instead of the API, to check the stored values and that the
        // stored checksum equals the one the save returned.
        var stored = (await host.Service<FirebirdPaymentServerService>().ReadAsync(Organization, StoreHost.Store, default)).Single(x => x.Id == saved.Id());
        Assert.Equal(("app-9651", 9651, true, saved.Sum()), (stored.CodePayAppId, stored.IpPort, stored.Emv, stored.Checksum));
        // An update carrying a stale checksum must be refused with a server error.
        await Json(Post, "/api/payment-server", new { Id = stored.Id, IpPort = 1, ExpectedChecksum = "stale" }, HttpStatusCode.InternalServerError);
    }

    [Fact]
    public async Task EmployeeIsSavedAndArchived()
    {
        var manager = new Dictionary<string, bool> { ["MAN07"] = true };
        await Json(Post, "/api/employees", new { Description = "MANAGER 9661", BackOffice = true, Permissions = manager });
        var clerk = await Json(Post, "/api/employees", new { Description = "CLERK 9662" });
        var archived = await Json(Post, "/api/employees/archive", new { Id = clerk.Id(), ExpectedChecksum = clerk.Sum() });
        Assert.True(archived.Is("archived"));
        var names = (await Json(Get, "/api/employees")).EnumerateArray().Select(x => x.Str("description")).ToArray();
        Assert.Contains("MANAGER 9661", names);
        Assert.DoesNotContain("CLERK 9662", names);
        // Archiving sets DELETED to 1 and records exactly one GP_SOFT_DELETE row for the clerk;
        // the archived clerk also drops out of the list above.
        Assert.Equal((1, 1), (Convert.ToInt32(await host.SqlAsync("SELECT DELETED FROM EMPLOYEE WHERE ID=@p0", clerk.Id())),
            Convert.ToInt32(await host.SqlAsync("SELECT COUNT(*) FROM GP_SOFT_DELETE WHERE SOURCE='EMPLOYEE' AND RECORD_ID=@p0", clerk.Id()))));
    }

    [Fact] // The list's files are downloaded from its FTP site, here pyftpdlib on loopback
    public async Task EwicListIsSavedDownloadedAndDeletedPasswordNotReturned()
    {
        // Data/ftp-9671 is the FTP root with an apl subfolder; Parent turns the created subfolder
        // back into the root.
        var site = Directory.CreateDirectory(Path.Combine(Data, "ftp-9671", "apl")).Parent!.FullName;
        await File.WriteAllTextAsync(Path.Combine(site, "apl", "APL9671.TXT"), "approved products");
        var port = FreePort();
        // pyftpdlib serves the root on loopback for user wic; standard error is redirected so the
        // test can wait for its start line.
        using var ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -d {site} -u wic -P secret-9671") { RedirectStandardError = true })!;
        var saved = await Json(Post, "/api/ewic-apl", new { Description = "State APL 9671", VendorId = "V1", Enabled = true, FtpSite = $"127.0.0.1:{port}", Username = "wic", Password = "secret-9671", RemoteDirectory = "apl" });
        // The save answer gives an empty password back.
        Assert.Equal("", saved.Str("password"));
        // The description comes back upper-cased.
        Assert.Contains((await Json(Get, "/api/ewic-apl")).EnumerateArray(), x => x.Str("description") == "STATE APL 9671");
        // The database still holds the password exactly as it was entered.
        Assert.Equal("secret-9671", await host.SqlAsync("SELECT PASSWORD FROM EWICSETUP WHERE ID=@p0", saved.Id()));
        // Reads error lines until the server says it is starting, so the download does not race
        // the listener.
        while (!(await ftp.StandardError.ReadLineAsync())!.Contains("starting FTP server")) { }
        var download = await Json(Post, $"/api/ewic-apl/{saved.Id()}/download");
        ftp.Kill();
        // The download reports the folder it wrote into, and the file there has the served
        // content.
        Assert.Equal("approved products", await File.ReadAllTextAsync(Path.Combine(download.Str("destinationDirectory"), "APL9671.TXT")));
        await Json(Delete, $"/api/ewic-apl/{saved.Id()}", new { ExpectedChecksum = saved.Sum() }, NoContent);
    }

    [Fact]
    public async Task PosOptionPasswordIsSet()
    {
        var read = await Json(Get, "/api/pos-option-password");
        var options = read.GetProperty("options").EnumerateArray().Select(x => x.GetString()).ToArray();
        // Only the first option changes; the rest are posted back as read, together with the
        // checksum of that read.
        options[0] = "9681";
        await Json(Post, "/api/pos-option-password", new { Options = options, ExpectedChecksum = read.Sum() });
        Assert.Equal("9681", (await Json(Get, "/api/pos-option-password")).GetProperty("options")[0].GetString());
    }

    [Fact]
    public async Task PaidOutBillIsSavedListedAndDeleted()
    {
        var saved = await Json(Post, "/api/paid-out-bills", new { Note = "ICE 9691", Amount = 12.5m, Cash = 12.5m, Date = "2096-09-01", Time = "10:00" });
        // The date filter isolates this test's bill: exactly one before the delete, none after it.
        Assert.Single((await Json(Get, "/api/paid-out-bills?date=2096-09-01")).EnumerateArray());
        await Json(Get, "/api/paid-out-bills/references");
        await Json(Delete, $"/api/paid-out-bills/{saved.Id()}", new { ExpectedChecksum = saved.Sum() }, NoContent);
        Assert.Empty((await Json(Get, "/api/paid-out-bills?date=2096-09-01")).EnumerateArray());
    }

    [Fact] // A new bill whose generated ID is already taken leaves that row alone
    public async Task PaidOutBillDoesNotOverwriteTheRowOfATakenId()
    {
        // GEN_ID(GEN_PAIDOUT,0) reads the generator without advancing it, so +1 is the id the next
        // save will take; inserting that row first makes the id taken.
        await host.SqlAsync("INSERT INTO PAIDOUT (ID,DESCRIP,AMOUNT,CASH,VCHECK,XDATE,XTIME) VALUES (GEN_ID(GEN_PAIDOUT,0)+1,'ICE 9692',5,5,0,'2096-09-02','09:00')");
        // The save must fail with a server error instead of writing over the existing row.
        await Json(Post, "/api/paid-out-bills", new { Note = "ICE 9693", Amount = 7m, Cash = 7m, Date = "2096-09-02", Time = "10:00" }, HttpStatusCode.InternalServerError);
        Assert.Equal("ICE 9692", await host.SqlAsync("SELECT DESCRIP FROM PAIDOUT WHERE XDATE='2096-09-02'"));
    }

    [Theory]
    [InlineData("/api/customers", 100)]
    [InlineData("/api/loyalty-members", 0)]
    public async Task ContactIsSavedFoundAndDeleted(string path, decimal credit)
    {
        // path.Length keeps the two rows apart: "/api/customers" has 14 characters, giving
        // "CONTACT 14", telephone "30555514" and loyalty "970014"; the loyalty path has 20.
        var saved = await Json(Post, path, new { Description = "CONTACT " + path.Length, Telephone = "305555" + path.Length, LineCredit = credit, CustomerType = 1, Status = 1, Terms = 1, Loyalty = "9700" + path.Length });
        // The search for CONTACT must include the saved id; ids are compared as strings through
        // Str.
        Assert.Contains((await Json(Get, path + "?search=CONTACT")).EnumerateArray(), x => x.Str("id") == saved.Str("id"));
        await Json(Delete, $"{path}/{saved.Str("id")}", new { ExpectedChecksum = saved.Sum() }, NoContent);
    }

    [Theory] // A new contact whose generated ID is already taken leaves that row alone
    [InlineData("/api/customers", "CUSTOMER", 100)]
    [InlineData("/api/loyalty-members", "LOYALTY_CUS", 0)]
    public async Task ContactDoesNotOverwriteTheRowOfATakenId(string path, string table, decimal credit)
    {
        // The same next-id read, here on the fixture's GEN_AUTOSEQ_FIXTURE generator, which both
        // tables in this theory use.
        var id = await host.SqlAsync("SELECT GEN_ID(GEN_AUTOSEQ_FIXTURE,0)+1 FROM RDB$DATABASE");
        await host.SqlAsync($"INSERT INTO {table} (ID,DESCRIP,TELEPHONE) VALUES (@p0,'KEPT','3056660000')", id!);
        await Json(Post, path, new { Description = "NEW", Telephone = "3056660000", LineCredit = credit, CustomerType = 1, Status = 1, Terms = 1 }, HttpStatusCode.InternalServerError);
        Assert.Equal("KEPT", await host.SqlAsync($"SELECT DESCRIP FROM {table} WHERE ID=@p0", id!));
    }

    [Fact]
    public async Task ModifierPictureIsUploadedListedAndSelected()
    {
        // The answer gives the name the file was stored under, and every later step uses that name
        // instead of sauce.png.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==")), "file", "sauce.png" } };
        var uploaded = await host.Client.PostAsync(Q("/api/inventory/modifier-class-images"), form);
        var name = JsonDocument.Parse(await uploaded.Content.ReadAsStringAsync()).RootElement.Str("fileName")!;
        Assert.Contains(name, (await Json(Get, "/api/inventory/modifier-class-images")).GetProperty("images").EnumerateArray().Select(x => x.GetString()));
        // The file fetched by the returned name is longer than 8 bytes.
        Assert.True((await host.Client.GetByteArrayAsync(Q($"/api/inventory/modifier-class-images/{name}"))).Length > 8);
        Assert.Equal(name, (await Json(Post, "/api/inventory/modifier-class-images/select", new { FileName = name })).Str("fileName"));
    }

    [Fact] // P2's sign-in: offline a cloud user is sent to a local Store User, whose session reaches the store
    public async Task OfflineTheSignedInStoreUserReachesTheStore()
    {
        // This client carries a cloud user token; while offline it is refused with
        // ServiceUnavailable and a message pointing to a local Store User, while the host's
        // default client still reaches departments.
        using var client = host.Factory.CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "cloud-user-token");
        using var refused = await client.GetAsync(Q("/api/departments"));
        Assert.Equal(HttpStatusCode.ServiceUnavailable, refused.StatusCode);
        Assert.Contains("local Store User while offline", await refused.Content.ReadAsStringAsync());
        await Json(Get, "/api/departments");
    }

    [Theory] // the store permission guard on every maintenance route
    [InlineData(null, HttpStatusCode.Unauthorized)]
    [InlineData("0000000000000000000000000000000000000000000000000000000000000000", HttpStatusCode.Forbidden)]
    public async Task MaintenanceNeedsAStoreUserWithPermission(string? token, HttpStatusCode expected)
    {
        // A new client with no default token; the null case sends no Authorization header at all.
        using var client = host.Factory.CreateClient();
        if (token is not null) client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // Two routes from different maintenance areas must answer with the same status.
        Assert.Equal(expected, (await client.GetAsync(Q("/api/menu/pos"))).StatusCode);
        Assert.Equal(expected, (await client.GetAsync(Q("/api/customers?search=A"))).StatusCode);
    }
}

/// <summary>
/// JSON reading helpers for the tests above; JsonElement.GetProperty throws KeyNotFoundException
/// when a name is missing, so a field that is absent fails the test at the read.
/// </summary>
internal static class Rows
{
    public static int Id(this JsonElement row) => row.Int("id");
    public static string Sum(this JsonElement row) => row.Str("checksum");
    public static int Int(this JsonElement row, string name) => row.GetProperty(name).GetInt32();
    public static bool Is(this JsonElement row, string name) => row.GetProperty(name).GetBoolean();
    /// <summary>
    /// JsonElement.ToString gives a string's value without quotes and the raw JSON text for other
    /// kinds, so Str also reads numbers: a property holding 42 gives "42".
    /// </summary>
    public static string Str(this JsonElement row, string name) => row.GetProperty(name).ToString();
}
