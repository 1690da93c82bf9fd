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
    private HttpClient Client => host.Client;

    // The bytes one connection to the listener sends.
    private static async Task<string> ReceiveAsync(TcpListener printer)
    {
        using var client = await printer.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        using var bytes = new MemoryStream();
        await client.GetStream().CopyToAsync(bytes);
        return Encoding.ASCII.GetString(bytes.ToArray());
    }

    // P3-07: the sales report printer is saved in SETUP with the checksum it was read with (a stale
    // one is refused), the orders board's test prints on it, and it is cleared.
    [Fact]
    public async Task SalesReportPrinterIsSavedReadPrintedOnAndCleared()
    {
        await ExecuteAsync("POS.FDB", "UPDATE OR INSERT INTO SETUP (ID,PRINTERRPT) VALUES (1,NULL) MATCHING (ID)");
        using var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        var key = $"127.0.0.1:{((IPEndPoint)printer.LocalEndpoint).Port}";
        var read = (await Client.GetFromJsonAsync<JsonNode>("/api/setup/sales-report/printers"))!;
        Assert.False((await Client.PostAsJsonAsync($"/api/setup/sales-report/{key}", new { expectedChecksum = "stale" })).IsSuccessStatusCode);
        var saved = await Client.PostAsJsonAsync($"/api/setup/sales-report/{key}", new { expectedChecksum = read["checksum"]!.GetValue<string>() });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        Assert.Equal(key, (await Client.GetFromJsonAsync<JsonNode>("/api/setup/sales-report/printers"))!["selected"]!.GetValue<string>());
        Assert.Equal(key, (await Client.GetFromJsonAsync<JsonNode>("/api/setup/sales-report-next"))!["printer"]!.GetValue<string>());

        var received = ReceiveAsync(printer);
        Assert.True((await (await Client.PostAsync("/api/setup/orders-board/test", null)).Content.ReadFromJsonAsync<JsonNode>())!["printed"]!.GetValue<bool>());
        Assert.Contains("ORDERS BOARD TEST", await received);
        await Client.PostAsync("/api/setup/sales-report/clear", null);
        Assert.Equal("", (await Client.GetFromJsonAsync<JsonNode>("/api/setup/sales-report/printers"))!["selected"]!.GetValue<string>());
    }

    // P3-08: a station's receipt printer is saved in its STATION row and listed; its test prints
    // and cuts where the printer answers, and is previewed where it names no network printer.
    [Fact]
    public async Task StationReceiptPrinterIsSavedListedTestedAndPreviewed()
    {
        await ExecuteAsync("POS.FDB", "UPDATE OR INSERT INTO STATION (ID,PRINTERNAME,DELETED) VALUES (9609,NULL,0) MATCHING (ID)");
        using var printer = new TcpListener(IPAddress.Loopback, 0);
        printer.Start();
        var address = $"127.0.0.1:{((IPEndPoint)printer.LocalEndpoint).Port}";
        var saved = await Client.PostAsJsonAsync("/api/setup/stations/9609/printer", new { printerName = address, autoCut = true });
        Assert.True(saved.IsSuccessStatusCode, await saved.Content.ReadAsStringAsync());
        Assert.Contains((await Client.GetFromJsonAsync<JsonArray>("/api/setup/stations"))!, s => s!["id"]!.GetValue<int>() == 9609 && s["printerName"]!.GetValue<string>() == address);

        var received = ReceiveAsync(printer);
        Assert.True((await (await Client.PostAsJsonAsync("/api/setup/stations/9609/test", (object?)null)).Content.ReadFromJsonAsync<JsonNode>())!["printed"]!.GetValue<bool>());
        var bytes = await received;
        Assert.Contains("STATION 9609 RECEIPT TEST", bytes);
        Assert.EndsWith("\u001DV\u0001", bytes);
        var paths = await (await Client.PostAsync("/api/setup/stations/diagnose-print-paths", null)).Content.ReadFromJsonAsync<JsonArray>();
        var path = paths!.Single(p => p!["stationId"]!.GetValue<int>() == 9609)!;
        Assert.Equal(("network", true), (path["path"]!.GetValue<string>(), path["ready"]!.GetValue<bool>()));

        var preview = (await (await Client.PostAsJsonAsync("/api/setup/stations/9609/test", new { printerName = "Front counter" })).Content.ReadFromJsonAsync<JsonNode>())!;
        Assert.False(preview["printed"]!.GetValue<bool>());
        Assert.Equal("image/png", (await Client.GetAsync(preview["image"]!.GetValue<string>())).Content.Headers.ContentType!.MediaType);
    }

    // P3-09: a catering month with two sales lists its month, its summary and one page per sale; a
    // month out of range is refused.
    [Fact]
    public async Task CateringMonthListsItsSummaryAndMonthlyPages()
    {
        await ExecuteAsync("DATASALE.FDB", "DELETE FROM HEADSALE WHERE NUMINV IN (960901,960902)");
        await ExecuteAsync("DATASALE.FDB", "DELETE FROM DETSALE WHERE NUMINV IN (960901,960902)");
        foreach (var (invoice, day, total) in new[] { (960901, 3, 120m), (960902, 17, 80.5m) })
        {
            await ExecuteAsync("DATASALE.FDB", $"INSERT INTO HEADSALE (XDATE,NUMINV,CUSTOMER,TOTAL,CATERING) VALUES ('2095-03-{day:D2}',{invoice},'Hall {invoice}',{total},1)");
            await ExecuteAsync("DATASALE.FDB", $"INSERT INTO DETSALE (ID,DESCRIP,CANT,VPRICEEXT,XDATE,NUMINV) VALUES (9609,'Tray',2,{total},'2095-03-{day:D2}',{invoice})");
        }
        Assert.Contains((await Client.GetFromJsonAsync<JsonArray>("/api/catering-reports/months"))!, m => m!["year"]!.GetValue<int>() == 2095 && m["month"]!.GetValue<int>() == 3 && m["sales"]!.GetValue<int>() == 2);
        var summary = (await Client.GetFromJsonAsync<JsonNode>("/api/catering-reports/summary?year=2095&month=3"))!;
        Assert.Equal((2, 4m, 200.5m), (summary["sales"]!.GetValue<int>(), summary["quantity"]!.GetValue<decimal>(), summary["total"]!.GetValue<decimal>()));
        Assert.Equal(HttpStatusCode.BadRequest, (await Client.GetAsync("/api/catering-reports/summary?year=2095&month=13")).StatusCode);

        var reports = (await Client.GetFromJsonAsync<JsonNode>("/api/catering-reports/monthly?year=2095&month=3"))!["reports"]!.AsArray();
        Assert.Equal([960901, 960902], reports.Select(r => r!["id"]!.GetValue<int>()));
        var page = await Client.GetAsync(reports[1]!["image"]!.GetValue<string>());
        Assert.Equal("image/png", page.Content.Headers.ContentType!.MediaType);
    }
}
