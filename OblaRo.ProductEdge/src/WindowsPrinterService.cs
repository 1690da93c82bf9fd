using System.ComponentModel;
using System.Runtime.InteropServices;

namespace OblaRo.ProductEdge;

/// <summary>
/// The local Windows print spooler: lists the installed printers with their state and sends raw
/// bytes to one of them. Where Windows is absent there is no spooler: no printers are listed and
/// printing is refused. The optional guard runs before every spooler call (test hosts pass one
/// that throws, so no real printer is reached).
/// </summary>
public sealed class WindowsPrinterService(Action<string>? guard = null) : IWindowsReceiptSpooler
{
    private const int PrinterEnumLocal = 2, PrinterEnumConnections = 4;

    public IReadOnlyList<WindowsPrinterDocument> Read()
    {
        guard?.Invoke(nameof(Read));
        if (!OperatingSystem.IsWindows()) return [];
        const int level = 2;
        EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, level, IntPtr.Zero, 0, out var needed, out _);
        if (needed == 0) return [];
        var buffer = Marshal.AllocHGlobal(needed);
        try
        {
            if (!EnumPrinters(PrinterEnumLocal | PrinterEnumConnections, null, level, buffer, needed, out _, out var count))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var size = Marshal.SizeOf<PrinterInfo2>();
            return Enumerable.Range(0, count)
                .Select(index => Marshal.PtrToStructure<PrinterInfo2>(buffer + index * size))
                .Select(info => new WindowsPrinterDocument(info.PrinterName ?? "", Status(info.Status)))
                .OrderBy(printer => printer.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void PrintRaw(string printerName, byte[] content, string documentName)
    {
        guard?.Invoke(nameof(PrintRaw));
        if (!OperatingSystem.IsWindows())
            throw new InvalidOperationException("Windows printing is not available on this computer.");
        if (!OpenPrinter(printerName, out var printer, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            var document = new DocInfo1 { DocumentName = documentName, DataType = "RAW" };
            if (StartDocPrinter(printer, 1, document) == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                if (!StartPagePrinter(printer)) throw new Win32Exception(Marshal.GetLastWin32Error());
                var unmanaged = Marshal.AllocHGlobal(content.Length);
                try
                {
                    Marshal.Copy(content, 0, unmanaged, content.Length);
                    if (!WritePrinter(printer, unmanaged, content.Length, out var written) || written != content.Length)
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally
                {
                    Marshal.FreeHGlobal(unmanaged);
                    EndPagePrinter(printer);
                }
            }
            finally
            {
                EndDocPrinter(printer);
            }
        }
        finally
        {
            ClosePrinter(printer);
        }
    }

    /// <summary>The most serious PRINTER_STATUS_* flag wins; no flag means the printer is ready.</summary>
    private static string Status(int flags) =>
        (flags & 0x8) != 0 ? "Paper jam" :
        (flags & 0x10) != 0 ? "Out of paper" :
        (flags & 0x80) != 0 ? "Offline" :
        (flags & 0x2) != 0 ? "Error" :
        (flags & 0x1) != 0 ? "Paused" :
        (flags & 0x400) != 0 ? "Printing" : "Ready";

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PrinterInfo2
    {
        public string? ServerName, PrinterName, ShareName, PortName, DriverName, Comment, Location;
        public IntPtr DevMode;
        public string? SepFile, PrintProcessor, DataType, Parameters;
        public IntPtr SecurityDescriptor;
        public int Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, Jobs, AveragePpm;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo1
    {
        public string? DocumentName;
        public string? OutputFile;
        public string? DataType;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "EnumPrintersW")]
    private static extern bool EnumPrinters(int flags, string? name, int level, IntPtr buffer, int size, out int needed, out int returned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "OpenPrinterW")]
    private static extern bool OpenPrinter(string name, out IntPtr printer, IntPtr defaults);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "StartDocPrinterW")]
    private static extern int StartDocPrinter(IntPtr printer, int level, [In] DocInfo1 document);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool StartPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool WritePrinter(IntPtr printer, IntPtr bytes, int count, out int written);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndPagePrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool EndDocPrinter(IntPtr printer);

    [DllImport("winspool.drv", SetLastError = true)]
    private static extern bool ClosePrinter(IntPtr printer);
}
