namespace OblaRo.ProductEdge;

/// <summary>
/// Prints the clock report on a Store Setup report printer: the same PDF that "Save PDF" gives is
/// sent to the spooler as the print job. Returns the number of pages sent.
/// </summary>
public sealed class WindowsClockReportPrinter(WindowsPrinterService printers)
{
    public int Print(FirebirdClockReport report, string reportPrinter)
    {
        printers.PrintRaw(reportPrinter, ClockReportRenderer.CreatePdf(report),
            $"OblaRo Clock In & Out {report.DateFrom:MM/dd/yyyy} - {report.DateTo:MM/dd/yyyy}");
        return ClockReportRenderer.Layout(report).Count;
    }
}
