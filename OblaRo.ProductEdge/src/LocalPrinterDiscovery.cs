using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using OblaRo.PrinterDiscovery;

namespace OblaRo.ProductEdge;

/// <summary>
/// The store host's printer switches: --discover-local-printers writes what XP discovery finds to
/// the given file ("-" for the console); --probe-local-printer runs one ESC/POS action (status,
/// drawer, beep, test-cut) on the printer at an IPv4 address and prints the result.
/// </summary>
public static class LocalPrinterDiscovery
{
    public static async Task<int> RunCommandAsync(string outputPath)
    {
        var result = await PrinterDiscoveryService.DiscoverAsync();
        var json = JsonSerializer.Serialize(result, ProductEdgeJson.Options);
        if (outputPath == "-")
            Console.WriteLine(json);
        else
            await File.WriteAllTextAsync(outputPath, json);
        return result.Warnings.Length == 0 ? 0 : 1;
    }

    public static async Task<int> RunProbeCommandAsync(string address, string action)
    {
        try
        {
            var result = await LocalPrinterProbeService.ProbeAsync(new LocalPrinterProbeRequest(address, action));
            Console.WriteLine(JsonSerializer.Serialize(result, ProductEdgeJson.Options));
            return 0;
        }
        catch (Exception exception) when (exception is ArgumentException or SocketException or OperationCanceledException)
        {
            Console.Error.WriteLine(exception.Message);
            return 1;
        }
    }
}

public sealed class PrinterDiscoveryService
{
    public static Task<XpDiscoveryResult> DiscoverAsync(CancellationToken cancellationToken = default) => XpPrinterDiscovery.SearchAsync(cancellationToken);
}

/// <summary>
/// Mac is only echoed in the result; the printer is reached by Address on TCP 9100.
/// </summary>
public sealed record LocalPrinterProbeRequest(string Address, string Action = "status", string Mac = "");

public static class LocalPrinterProbeService
{
    public static Task<PrinterDiagnosticResult> ProbeAsync(LocalPrinterProbeRequest request, CancellationToken cancellationToken = default)
    {
        if (!IPAddress.TryParse(request.Address?.Trim(), out var address) || address.AddressFamily != AddressFamily.InterNetwork)
            throw new ArgumentException("Enter the printer's IPv4 address.");
        return EscPosDiagnostics.RunAsync(new XpPrinter(address.ToString(), request.Mac ?? ""), string.IsNullOrWhiteSpace(request.Action) ? "status" : request.Action.Trim(), cancellationToken);
    }
}

/// <summary>Mac names a printer that the admin XP discovery found for the same store.</summary>
public sealed record PrinterDiagnosticRequest(string Mac, string Action = "status");

/// <summary>
/// The admin routes' ESC/POS actions: XP discovery remembers, per store scope, the printers it found
/// (for two minutes); an action runs only on a printer remembered there.
/// </summary>
public static class PrinterDiagnosticsService
{
    private static readonly PrinterAddressCache Printers = new();

    public static void Remember(string scope, IEnumerable<XpPrinter> printers) => Printers.Remember(scope, printers, DateTimeOffset.UtcNow);

    public static Task<PrinterDiagnosticResult> RunAsync(string scope, PrinterDiagnosticRequest request, CancellationToken cancellationToken)
        => EscPosDiagnostics.RunAsync(Printers.Find(scope, request.Mac ?? "", DateTimeOffset.UtcNow)
            ?? throw new InvalidOperationException("Search for printers again: this printer was not found by the last search."),
            string.IsNullOrWhiteSpace(request.Action) ? "status" : request.Action.Trim(), cancellationToken);
}

public sealed record ClassicPrinterCancelResult(string JobId, bool Cancelled, string Message);

/// <summary>
/// Cancels a job of the Windows print spooler. A job id is "printer name/job number" as the
/// spooler lists it.
/// </summary>
public static class ClassicPrinterAgent
{
    private const int JobControlDelete = 5;

    public static ClassicPrinterCancelResult Cancel(string jobId)
    {
        var separator = jobId.LastIndexOf('/');
        if (separator <= 0 || !int.TryParse(jobId[(separator + 1)..], out var job) || job <= 0)
            return new(jobId, false, "The job id must be the printer name and the job number, as in \"Receipt/12\".");
        if (!OperatingSystem.IsWindows())
            return new(jobId, false, "The Windows print spooler is not available on this system.");
        if (!OpenPrinter(jobId[..separator], out var printer, IntPtr.Zero))
            return new(jobId, false, $"The printer could not be opened (Windows error {Marshal.GetLastWin32Error()}).");
        try
        {
            return SetJob(printer, job, 0, IntPtr.Zero, JobControlDelete)
                ? new(jobId, true, "The print job was cancelled.")
                : new(jobId, false, $"The print job could not be cancelled (Windows error {Marshal.GetLastWin32Error()}).");
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string printerName, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", EntryPoint = "SetJobW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetJob(IntPtr printer, int jobId, int level, IntPtr job, int command);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);
}
