using System.Text.Json;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>ExpectedChecksum is the SETUP checksum the printer list was read with.</summary>
public sealed record LegacyPrinterRequest(string? ExpectedChecksum);
/// <summary>
/// Key is what the legacy POS keeps in SETUP: a Windows printer's name or a network printer's id
/// (an IPv4 address[:port] is taken too).
/// </summary>
public sealed record LegacyReportPrinter(string Key, string Name, string Kind);
public sealed record LegacyReportPrinters(string Selected, string Checksum, LegacyReportPrinter[] Printers);
public sealed record LegacySalesReportNext(string Printer, bool Available, bool DirectPrint);

/// <summary>
/// The legacy POS's report printers in its SETUP row: the sales report's in PRINTERRPT (which the
/// clock report prints on too) and the expense report's in PRINTEREXP. The choices are the Windows
/// printers and the network printers set up with a model here.
/// </summary>
public sealed class LegacyPrinterSetupService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options, EdgeDatabase database, PrinterSetupService printers)
{
    private const string SalesColumn = "PRINTERRPT", ExpenseColumn = "PRINTEREXP";
    private readonly FirebirdStoreSetupService setup = new(profiles, options);

    /// <summary>
    /// The orders board's test page, on the sales report printer where it is a network printer
    /// that answers; otherwise previewed (GET /api/setup/printers/{id}/image).
    /// </summary>
    public async Task<PrinterTestResult> PrintOrPreview(string id, string? printerType, CancellationToken cancellationToken)
    {
        var printer = (await ReadPrintersAsync(SalesColumn, cancellationToken)).Selected;
        var (address, port, width) = printers.Resolve(printer);
        var printed = await ReceiptTestPage.PrintOrPreviewAsync(ReceiptTestPage.Lines("ORDERS BOARD TEST", printerType is null ? [printer] : [printer, printerType]), address, port, width, 0, true, printers.PreviewPath(id), cancellationToken);
        return printed ? new(id, true, $"Test page sent to {address}:{port}.", null)
            : new(id, false, "The sales report printer is not a network printer that answers; the test page is shown as a preview.", $"/api/setup/printers/{Uri.EscapeDataString(id)}/image");
    }

    /// <summary>Where the next sales report goes, as the clock report decides it for PRINTERRPT.</summary>
    public async Task<LegacySalesReportNext> ReadSalesReportNext()
    {
        var report = await ReadPrintersAsync(SalesColumn, CancellationToken.None);
        return new(report.Selected, report.Printers.Any(p => string.Equals(p.Key, report.Selected, StringComparison.OrdinalIgnoreCase)) || printers.Resolve(report.Selected).Address != null,
            FirebirdClockReportService.SupportsDirectPrint(report.Selected));
    }

    public Task<LegacyReportPrinters> ReadSalesReportPrinters(CancellationToken cancellationToken) => ReadPrintersAsync(SalesColumn, cancellationToken);
    public Task<LegacyReportPrinters> ReadExpenseReportPrinters(CancellationToken cancellationToken) => ReadPrintersAsync(ExpenseColumn, cancellationToken);
    public Task<LegacyReportPrinters> SaveSalesReport(string key, LegacyPrinterRequest input) => SaveAsync(SalesColumn, key, input.ExpectedChecksum);
    public Task<LegacyReportPrinters> SaveExpenseReport(string key, LegacyPrinterRequest input) => SaveAsync(ExpenseColumn, key, input.ExpectedChecksum);
    public Task<LegacyReportPrinters> ClearSalesReport() => SaveAsync(SalesColumn, "", null);
    public Task<LegacyReportPrinters> ClearExpenseReport() => SaveAsync(ExpenseColumn, "", null);

    private async Task<LegacyReportPrinters> ReadPrintersAsync(string column, CancellationToken cancellationToken)
    {
        var node = await database.GetSystemNodeConfigurationAsync();
        var document = await setup.ReadAsync(node.OrganizationId, node.StoreId, cancellationToken);
        return new(Convert.ToString(document.Values.GetValueOrDefault(column))?.Trim() ?? "", document.Checksum, Choices());
    }

    private LegacyReportPrinter[] Choices() =>
    [
        .. new WindowsPrinterService().Read().Select(p => new LegacyReportPrinter(p.Name, p.Name, "windows")),
        .. printers.Read().Where(p => p.Model != null).Select(p => new LegacyReportPrinter(p.Id, p.Name, "network"))
    ];

    private async Task<LegacyReportPrinters> SaveAsync(string column, string key, string? expectedChecksum)
    {
        if (key.Length > 0 && !Choices().Any(p => p.Key == key) && printers.Resolve(key).Address == null) throw new ArgumentException("Choose one of the listed printers.");
        var node = await database.GetSystemNodeConfigurationAsync();
        await setup.SaveAsync(node.OrganizationId, node.StoreId, new(new Dictionary<string, JsonElement> { [column] = JsonSerializer.SerializeToElement(key) }, expectedChecksum));
        return await ReadPrintersAsync(column, CancellationToken.None);
    }
}

/// <summary>PrinterName is a network printer set up here (id or name), an IPv4 address[:port], or a Windows printer.</summary>
public sealed record LegacyReceiptProfileRequest(string? PrinterName, bool AutoCut);
/// <summary>A printer to test instead of the station's saved one.</summary>
public sealed record LegacyReceiptProfileTestRequest(string? PrinterName);
public sealed record LegacyReceiptProfile(int Id, string PrinterName, bool AutoCut);
/// <summary>Path is network, windows or none; Ready says whether the printer answers there.</summary>
public sealed record LegacyPrintPath(int StationId, string PrinterName, string Path, bool Ready);

/// <summary>
/// Each POS station's receipt printer, in its STATION row (PRINTERNAME, AUTOCUT), tested and
/// previewed like the printers set up here.
/// </summary>
public sealed class LegacyReceiptProfileService(FirebirdConnectionProfileStore profiles, EdgeDatabase database, PrinterSetupService printers)
{
    private readonly FirebirdStationService stations = new(profiles);

    public async Task<LegacyReceiptProfile[]> List(CancellationToken cancellationToken)
        => [.. (await ReadAsync(cancellationToken)).Select(s => new LegacyReceiptProfile(s.Id!.Value, s.PrinterName, s.AutoCut))];

    /// <summary>The network printers a station can print on, found as the printer setup finds them.</summary>
    public Task<PrinterSetupList> Discover(CancellationToken cancellationToken) => printers.Discover(cancellationToken);

    public async Task<LegacyReceiptProfile> Save(string id, LegacyReceiptProfileRequest input, CancellationToken cancellationToken)
    {
        var station = await StationAsync(id, cancellationToken);
        var node = await database.GetSystemNodeConfigurationAsync();
        var saved = await stations.SaveAsync(node.OrganizationId, node.StoreId, station with { PrinterName = input.PrinterName?.Trim() ?? "", AutoCut = input.AutoCut, ExpectedChecksum = station.Checksum }, cancellationToken);
        return new(saved.Id!.Value, saved.PrinterName, saved.AutoCut);
    }

    public async Task<PrinterTestResult> Test(string id, LegacyReceiptProfileTestRequest? input, CancellationToken cancellationToken)
    {
        var station = await StationAsync(id, cancellationToken);
        var name = string.IsNullOrWhiteSpace(input?.PrinterName) ? station.PrinterName : input.PrinterName.Trim();
        var (address, port, width) = printers.Resolve(name);
        var printed = await ReceiptTestPage.PrintOrPreviewAsync(ReceiptTestPage.Lines($"STATION {station.Id} RECEIPT TEST", name), address, port, width, 0, station.AutoCut, printers.PreviewPath("station-" + station.Id), cancellationToken);
        return printed ? new(id, true, $"Test receipt sent to {address}:{port}.", null)
            : new(id, false, $"'{name}' is not a network printer that answers; the receipt is shown as a preview.", $"/api/setup/stations/{station.Id}/image");
    }

    public async Task<LegacyPrintPath[]> DiagnosePrintPaths(CancellationToken cancellationToken)
    {
        var windows = new WindowsPrinterService().Read();
        var paths = new List<LegacyPrintPath>();
        foreach (var station in await ReadAsync(cancellationToken))
        {
            var (address, port, _) = printers.Resolve(station.PrinterName);
            paths.Add(address != null ? new(station.Id!.Value, station.PrinterName, "network", await ReceiptTestPage.SendAsync(address, port, [], cancellationToken))
                : station.PrinterName.Length > 0 ? new(station.Id!.Value, station.PrinterName, "windows", windows.Any(p => string.Equals(p.Name, station.PrinterName, StringComparison.OrdinalIgnoreCase)))
                : new(station.Id!.Value, "", "none", false));
        }
        return [.. paths];
    }

    public string? Image(string id) => int.TryParse(id, out var station) ? printers.Image("station-" + station) : null;

    private async Task<IReadOnlyList<FirebirdStationDocument>> ReadAsync(CancellationToken cancellationToken)
    {
        var node = await database.GetSystemNodeConfigurationAsync();
        return await stations.ReadAsync(node.OrganizationId, node.StoreId, cancellationToken);
    }

    private async Task<FirebirdStationDocument> StationAsync(string id, CancellationToken cancellationToken)
        => (int.TryParse(id, out var station) ? (await ReadAsync(cancellationToken)).SingleOrDefault(s => s.Id == station) : null)
            ?? throw new KeyNotFoundException($"Station {id} does not exist.");
}
