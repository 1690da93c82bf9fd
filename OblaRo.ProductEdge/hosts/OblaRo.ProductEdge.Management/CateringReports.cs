/*
 * Builds a month's catering reports from the sales that LegacyLogServerWriter returns. Each sale
 * is drawn as an 80 mm receipt-style PNG at the path the writer gives, and the report carries the
 * route that serves that image. A picture is drawn only when its file is missing or refresh is
 * true, so repeated reads reuse the files already on disk.
 */
using System.Globalization;

namespace OblaRo.ProductEdge;

/// <summary>Image is the route of the report's page (GET /api/catering-reports/monthly/{id}/image).</summary>
public sealed record CateringReport(int Id, DateOnly Date, string Customer, decimal Total, CateringLine[] Lines, string Image);
public sealed record CateringMonthlyReport(int Year, int Month, CateringReport[] Reports);

/// <summary>
/// The month's catering reports, one per catering sale, each drawn once as a page image (again
/// where refresh asks for it).
/// </summary>
public sealed class CateringReportService(LegacyLogServerWriter log)
{
    public async Task<CateringMonthlyReport> ReadMonthlyAsync(int year, int month, bool refresh, CancellationToken cancellationToken)
    {
        var reports = new List<CateringReport>();
        foreach (var sale in await log.ReadCateringSalesAsync(year, month, cancellationToken))
        {
            var path = log.CateringReportImagePath(sale.Id, year, month);
            // Example of a line: quantity 2 becomes "     2" (right-aligned to 6, with "0.##"
            // dropping the zeros), and amount 12.5 becomes "12.50" right-aligned to 12.
            // InvariantCulture keeps the decimal point regardless of the server's culture.
            if (refresh || !File.Exists(path))
                ReceiptTestPage.Png(
                [
                    "CATERING REPORT", $"Invoice {sale.Id}  {sale.Date:yyyy-MM-dd}", sale.Customer, "------------------------------------------------",
                    .. sale.Lines.Select(l => $"{l.Quantity.ToString("0.##", CultureInfo.InvariantCulture),6} {l.Description,-28} {l.Amount.ToString("0.00", CultureInfo.InvariantCulture),12}"),
                    "------------------------------------------------", $"{"TOTAL",-35} {sale.Total.ToString("0.00", CultureInfo.InvariantCulture),12}"
                ], ReceiptTestPage.Models["escpos-80"], 0, path);
            // The route carries year and month because the image path is built from the sale id,
            // year and month together.
            reports.Add(new(sale.Id, sale.Date, sale.Customer, sale.Total, sale.Lines, $"/api/catering-reports/monthly/{sale.Id}/image?year={year}&month={month}"));
        }
        // Reports keep the order in which the writer returned the sales; a month with no sales
        // gives an empty array.
        return new(year, month, [.. reports]);
    }
}
