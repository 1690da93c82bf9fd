namespace OblaRo.ProductEdge;

/// <summary>
/// One installed Windows print queue and the status Windows reports for it.
/// </summary>
public sealed record WindowsPrinterDocument(string Name, string Status);

public interface IWindowsReceiptSpooler
{
    /// <summary>
    /// Lists current receipt print jobs.
    /// </summary>
    IReadOnlyList<WindowsPrinterDocument> Read();

    /// <summary>
    /// Sends bytes to the printer unchanged, under the given document name.
    /// </summary>
    void PrintRaw(string printerName, byte[] content, string documentName);
}
