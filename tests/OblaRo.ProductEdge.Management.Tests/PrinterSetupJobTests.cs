using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using static OblaRo.ProductEdge.Management.Tests.ManagementHost;

namespace OblaRo.ProductEdge.Management.Tests;

/// <summary>
/// P3's printer setup, report printers, station receipt profiles and catering reports through its
/// routes; a loopback listener stands in for an ESC/POS printer. Firebird keys 9609+.
/// </summary>
[Collection("P3")]
public sealed class PrinterSetupJobTests(ManagementHost host)
{
    /// <summary>
    /// All route calls in the loopback tests go through the shared host's client; the namespace
    /// test builds its own client.
    /// </summary>
    private HttpClient Client => host.Client;

    // The bytes one connection to the listener sends.
    private static async Task<string> ReceiveAsync(TcpListener printer)
    {
        // Accepts exactly one connection and gives up with a TimeoutException after ten seconds,
        // so a print that never connects fails the awaiting test instead of hanging it.
        using var client = await printer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        using var bytes = new MemoryStream();
        // Copies until the sender closes its side, so the result is the whole job only once P3 has
        // finished writing and closed the connection.
        await client.GetStream().CopyToAsync(bytes);
        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    // P3 started in its own network namespace, linked by a veth pair to the printer's, so
    // nothing leaves this machine (its routes answer on a Unix socket). The printer discovery finds,
    // is given a model and prints on, and once it stops answering, the test page is previewed.
    [Fact]
    public async Task PrinterFoundOnTheLinkIsGivenAModelPrintedOnAndPreviewed()
    {
        // Interface and namespace names carry the process id so two runs on one machine do not
        // collide; the P3 data directory and its socket file sit under the shared host's data
        // directory.
        string a = $"p3h{Environment.ProcessId}a", b = $"p3h{Environment.ProcessId}b", data = Path.Combine(host.DataDirectory, "p3-06"), socket = Path.Combine(data, "p3.sock");
        // Run starts the ip tool, waits for it and returns its exit code; Ip asserts that code is
        // zero, so any failed setup step fails the test.
        static async Task<int> Run(string args) { using var ip = Process.Start("ip", args); await ip.WaitForExitAsync(); return ip.ExitCode; }
        static async Task Ip(string args) => Assert.Equal(0, await Run(args));
        // Making a namespace needs CAP_SYS_ADMIN; a machine that withholds it cannot hold the printer apart.
        if (await Run($"netns add {a}") != 0) return;
        await Ip($"netns add {b}");
        Process? p3 = null;
        try
        {
            // One veth pair, each end created directly inside its own namespace, is the only link
            // between the two.
            await Ip($"link add {a} netns {a} type veth peer name {b} netns {b}");
            // P3's end gets the first address of the /24 with a default route through the link, so
            // whatever P3 sends leaves over the veth; the printer's end gets the second address on
            // the same subnet.
            foreach (var command in new[] { $"-n {a} addr add 10.213.0.1/24 dev {a}", $"-n {a} link set {a} up", $"-n {a} route add default dev {a}", $"-n {b} addr add 10.213.0.2/24 dev {b}", $"-n {b} link set {b} up" })
                await Ip(command);
            // The Python printer answers discovery datagrams on UDP 9000 with a fixed reply from a
            // background thread. It accepts one TCP connection on 9100 and collects it until
            // closed. It then prints the job as one line, with each newline turned into '|', and
            // exits.
            using var printer = Process.Start(new ProcessStartInfo("ip", ["netns", "exec", b, "python3", "-c", "import socket,threading\nu=socket.socket(2,2);u.setsockopt(1,6,1);u.bind(('',9000));t=socket.create_server(('',9100))\n" +
                "def xp():\n while 1:\n  d,a=u.recvfrom(64)\n  if d==b'XP0001FIND':u.sendto(b'XP0001FOUND'+bytes.fromhex('001122960601')+bytes(17),(a[0],9000))\n" +
                "threading.Thread(target=xp,daemon=True).start();print(flush=True)\nc,_=t.accept();b=b''\nwhile (r:=c.recv(4096)):b+=r\nprint(b.decode('latin-1').replace('\\n','|'),flush=True)"]) { RedirectStandardOutput = true })!;
            // The script prints an empty line only after both sockets are bound and the discovery
            // thread is running, so reading that line waits for the printer to be ready.
            await printer.StandardOutput.ReadLineAsync();
            // The application's own assembly is run with dotnet inside P3's namespace, so its only
            // network is the veth link.
            var start = new ProcessStartInfo("ip", ["netns", "exec", a, "dotnet", typeof(global::Program).Assembly.Location]);
            // Settings reach P3 as environment variables, where the double underscore separates
            // configuration sections. Listening on a Unix socket lets the test reach P3 across the
            // namespace boundary through the file system.
            foreach (var (name, value) in new[] { ("DataDirectory", Directory.CreateDirectory(data).FullName), ("ListenUrl", "http://unix:" + socket), ("LicenseUrl", "http://127.0.0.1:9/license"), ("Logging__LogLevel__Default", "Warning") })
                start.Environment[name] = value;
            p3 = Process.Start(start)!;
            // Every connection this client opens is a Unix domain socket connection to P3's socket
            // file; the localhost base address only forms the request URI and Host header.
            using var client = new HttpClient(new SocketsHttpHandler { ConnectCallback = async (_, token) =>
            {
                var unix = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                await unix.ConnectAsync(new UnixDomainSocketEndPoint(socket), token);
                // Passing true gives the stream ownership of the socket, so disposing the stream
                // closes it.
                return new NetworkStream(unix, true);
            } }) { BaseAddress = new("http://localhost") };
            // Waits up to 60 × 500 ms = 30 s for the socket file to appear as the sign that P3 is
            // listening. The loop never fails on its own, so a P3 that never starts shows up as a
            // failed request below.
            for (var tries = 0; tries < 60 && !File.Exists(socket); tries++) await Task.Delay(500);

            // Posting to the printers route runs discovery; Single requires exactly one printer to
            // be found on the link.
            var found = (await (await client.PostAsync("/api/setup/printers", null)).Content.ReadFromJsonAsync<JsonNode>())!["printers"]!.AsArray().Single()!;
            var id = found["id"]!.GetValue<string>();
            // The id comes from the printer's discovery reply and the address from where it
            // answered, the printer's end of the veth.
            Assert.Equal(("00-11-22-96-06-01", "10.213.0.2"), (id, found["address"]!.GetValue<string>()));
            // Before a model is set, the test page is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync($"/api/setup/printers/{id}/test", new { printerType = "kitchen" })).StatusCode);
            await client.PostAsJsonAsync($"/api/setup/printers/{id}/model", new { model = "escpos-58" });
            await client.PostAsJsonAsync($"/api/setup/printers/{id}/advanced", new { height = 600 });
            // With a model and height set, the kitchen test page goes to the printer and the route
            // reports printed true.
            Assert.True((await (await client.PostAsJsonAsync($"/api/setup/printers/{id}/test", new { printerType = "kitchen" })).Content.ReadFromJsonAsync<JsonNode>())!["printed"]!.GetValue<bool>());
            // The printer's one output line is the whole job with newlines shown as '|', so the
            // assertions match the header text and the fixed control sequences that end the job.
            var page = await printer.StandardOutput.ReadLineAsync();
            Assert.StartsWith("\u001B@OBLARO|KITCHEN PRINTER TEST|", page);
            Assert.EndsWith("|\u001BJ\u00FF\u001BJK\u001DV\u0001", page);

            // The script exits after its single connection, so nothing answers on the link
            // afterwards and the next test page must fall back to a preview.
            await printer.WaitForExitAsync();
            // A test page that cannot be printed comes back with printed false and a link to a
            // rendered image.
            var preview = (await (await client.PostAsJsonAsync($"/api/setup/printers/{id}/test", new { printerType = "receipt" })).Content.ReadFromJsonAsync<JsonNode>())!;
            Assert.False(preview["printed"]!.GetValue<bool>());
            Assert.Equal("image/png", (await client.GetAsync(preview["image"]!.GetValue<string>())).Content.Headers.ContentType!.MediaType);
            // The model set earlier is still listed after the failed print, so it was stored and
            // not only used for one job.
            Assert.Equal("escpos-58", (await client.GetFromJsonAsync<JsonNode>("/api/setup/printers"))!["printers"]![0]!["model"]!.GetValue<string>());
        }
        finally
        {
            // P3 is killed before the namespaces go; deleting a namespace also removes the veth
            // end inside it.
            p3?.Kill();
            await Ip($"netns del {a}");
            await Ip($"netns del {b}");
        }
    }

    // The sales report printer is saved in SETUP with the checksum it was read with (a stale
    // one is refused), the orders board's test prints on it, and it is cleared.
    [Fact]
    public async Task SalesReportPrinterIsSavedReadPrintedOnAndCleared()
    {
        // SETUP row 1 has its report printer cleared first, so the test starts from no selection
        // whatever an earlier run stored.
        await ExecuteAsync("POS.FDB", "UPDATE OR INSERT INTO SETUP (ID,PRINTERRPT) VALUES (1,NULL) MATCHING (ID)");
        // Port 0 lets the OS pick a free port; the key saved below is the loopback address, a
        // colon and that port.
        using var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        var key = $"127.0.0.1:{((IPEndPoint)printer.LocalEndpoint).Port}";
        var read = (await Client.GetFromJsonAsync<JsonNode>("/api/setup/sales-report/printers"))!;
        // A save whose checksum differs from the one the read returned is refused, so a value
        // changed since the read is not overwritten.
        Assert.False((await Client.PostAsJsonAsync($"/api/setup/sales-report/{key}", new { expectedChecksum = "stale" })).IsSuccessStatusCode);
        var saved = await Client.PostAsJsonAsync($"/api/setup/sales-report/{key}", new { expectedChecksum = read["checksum"]!.GetValue<string>() });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        Assert.Equal(key, (await Client.GetFromJsonAsync<JsonNode>("/api/setup/sales-report/printers"))!["selected"]!.GetValue<string>());
        // The next sales report is routed to the same key.
        Assert.Equal(key, (await Client.GetFromJsonAsync<JsonNode>("/api/setup/sales-report-next"))!["printer"]!.GetValue<string>());

        // Listening is armed before the request and awaited after it, so the connection P3 makes
        // during the request is collected while the request runs.
        var received = ReceiveAsync(printer);
        Assert.True((await (await Client.PostAsync("/api/setup/orders-board/test", null)).Content.ReadFromJsonAsync<JsonNode>())!["printed"]!.GetValue<bool>());
        // The orders board test goes to the sales report printer just saved.
        Assert.Contains("ORDERS BOARD TEST", await received);
        await Client.PostAsync("/api/setup/sales-report/clear", null);
        // After clearing, selected reads as an empty string rather than being absent.
        Assert.Equal("", (await Client.GetFromJsonAsync<JsonNode>("/api/setup/sales-report/printers"))!["selected"]!.GetValue<string>());
    }

    // A station's receipt printer is saved in its STATION row and listed; its test prints
    // and cuts where the printer answers, and is previewed where it names no network printer.
    [Fact]
    public async Task StationReceiptPrinterIsSavedListedTestedAndPreviewed()
    {
        // Station 9609 is reset to no printer and not deleted, so it appears in the station list
        // and only the save below gives it a printer.
        await ExecuteAsync("POS.FDB", "UPDATE OR INSERT INTO STATION (ID,PRINTERNAME,DELETED) VALUES (9609,NULL,0) MATCHING (ID)");
        using var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        var address = $"127.0.0.1:{((IPEndPoint)printer.LocalEndpoint).Port}";
        // The printer name is the listener's host and port, and autoCut is turned on for the
        // receipts this station prints.
        var saved = await Client.PostAsJsonAsync("/api/setup/stations/9609/printer", new { printerName = address, autoCut = true });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        Assert.Contains((await Client.GetFromJsonAsync<JsonArray>("/api/setup/stations"))!, s => s!["id"]!.GetValue<int>() == 9609 && s["printerName"]!.GetValue<string>() == address);

        var received = ReceiveAsync(printer);
        // With a null body, the test uses the printer saved in the station's row.
        Assert.True((await (await Client.PostAsJsonAsync("/api/setup/stations/9609/test", (object?)null)).Content.ReadFromJsonAsync<JsonNode>())!["printed"]!.GetValue<bool>());
        var bytes = await received;
        Assert.Contains("STATION 9609 RECEIPT TEST", bytes);
        // With autoCut saved, the receipt ends with this fixed control sequence.
        Assert.EndsWith("\u001DV\u0001", bytes);
        var paths = await (await Client.PostAsync("/api/setup/stations/diagnose-print-paths", null)).Content.ReadFromJsonAsync<JsonArray>();
        var path = paths!.Single(p => p!["stationId"]!.GetValue<int>() == 9609)!;
        // While the listener is open, the diagnosis reports the station's path as network and
        // ready.
        Assert.Equal(("network", true), (path["path"]!.GetValue<string>(), path["ready"]!.GetValue<bool>()));

        // A printerName that is not an address names no network printer, so the same route returns
        // a preview image instead of printing.
        var preview = (await (await Client.PostAsJsonAsync("/api/setup/stations/9609/test", new { printerName = "Front counter" })).Content.ReadFromJsonAsync<JsonNode>())!;
        Assert.False(preview["printed"]!.GetValue<bool>());
        Assert.Equal("image/png", (await Client.GetAsync(preview["image"]!.GetValue<string>())).Content.Headers.ContentType!.MediaType);
    }

    // A catering month with two sales lists its month, its summary and one page per sale; a
    // month out of range is refused.
    [Fact]
    public async Task CateringMonthListsItsSummaryAndMonthlyPages()
    {
        // Earlier runs' rows for these two invoices are removed from both tables so the counts and
        // sums below hold on every run.
        await ExecuteAsync("DATASALE.FDB", "DELETE FROM HEADSALE WHERE NUMINV IN (960901,960902)");
        await ExecuteAsync("DATASALE.FDB", "DELETE FROM DETSALE WHERE NUMINV IN (960901,960902)");
        // Two catering sales in March 2095: 960901 on the 3rd for 120 and 960902 on the 17th for
        // 80.5, each with one detail line of quantity 2.
        foreach (var (invoice, day, total) in new[] { (960901, 3, 120m), (960902, 17, 80.5m) })
        {
            await ExecuteAsync("DATASALE.FDB", $"INSERT INTO HEADSALE (XDATE,NUMINV,CUSTOMER,TOTAL,CATERING) VALUES ('2095-03-{day:D2}',{invoice},'Hall {invoice}',{total},1)");
            await ExecuteAsync("DATASALE.FDB", $"INSERT INTO DETSALE (ID,DESCRIP,CANT,VPRICEEXT,XDATE,NUMINV) VALUES (9609,'Tray',2,{total},'2095-03-{day:D2}',{invoice})");
        }
        // March 2095 must list exactly these two sales, so the count holds only while no other
        // catering sale falls in that month.
        Assert.Contains((await Client.GetFromJsonAsync<JsonArray>("/api/catering-reports/months"))!, m => m!["year"]!.GetValue<int>() == 2095 && m["month"]!.GetValue<int>() == 3 && m["sales"]!.GetValue<int>() == 2);
        var summary = (await Client.GetFromJsonAsync<JsonNode>("/api/catering-reports/summary?year=2095&month=3"))!;
        // The summary sums the seeded rows: 2 sales, quantity 2 + 2 = 4, total 120 + 80.5 = 200.5.
        Assert.Equal((2, 4m, 200.5m), (summary["sales"]!.GetValue<int>(), summary["quantity"]!.GetValue<decimal>(), summary["total"]!.GetValue<decimal>()));
        // Months must lie in 1–12; month 13 is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync("/api/catering-reports/summary?year=2095&month=13")).StatusCode);

        var reports = (await Client.GetFromJsonAsync<JsonNode>("/api/catering-reports/monthly?year=2095&month=3"))!["reports"]!.AsArray();
        // There is one report per sale, in invoice order.
        Assert.Equal([960901, 960902], reports.Select(r => r!["id"]!.GetValue<int>()));
        // Each report's image link serves a PNG page; the second report is fetched here.
        var page = await Client.GetAsync(reports[1]!["image"]!.GetValue<string>());
        Assert.Equal("image/png", page.Content.Headers.ContentType!.MediaType);
    }
}
