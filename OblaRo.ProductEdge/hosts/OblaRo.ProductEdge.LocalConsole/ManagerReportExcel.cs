using ClosedXML.Excel;

namespace OblaRo.ProductEdge;

/// <summary>A manager report as an .xlsx workbook: title lines, the columns and rows, then the totals.</summary>
public static class ManagerReportExcel
{
    public static byte[] Create(FirebirdManagerReport report)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(report.Key.Length > 31 ? report.Key[..31] : report.Key);
        sheet.Cell(1, 1).Value = report.Title;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(2, 1).Value = report.Subtitle;
        sheet.Cell(3, 1).Value = report.CompanyName;
        var row = 5;
        for (var column = 0; column < report.Columns.Count; column++)
        {
            sheet.Cell(row, column + 1).Value = report.Columns[column].Label;
            sheet.Cell(row, column + 1).Style.Font.Bold = true;
        }
        foreach (var line in report.Rows)
        {
            row++;
            for (var column = 0; column < report.Columns.Count; column++)
                sheet.Cell(row, column + 1).Value = Value(line.Values.GetValueOrDefault(report.Columns[column].Key));
        }
        row++;
        foreach (var total in report.Totals)
        {
            row++;
            sheet.Cell(row, 1).Value = total.Label;
            sheet.Cell(row, 1).Style.Font.Bold = true;
            sheet.Cell(row, 2).Value = Value(total.Value);
        }
        sheet.Columns().AdjustToContents();
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        return stream.ToArray();
    }

    private static XLCellValue Value(object? value) => value switch
    {
        null => Blank.Value,
        bool flag => flag,
        DateOnly date => date.ToDateTime(TimeOnly.MinValue),
        DateTime time => time,
        DateTimeOffset time => time.DateTime,
        string text => text,
        IConvertible number when value is not char => Convert.ToDouble(number, System.Globalization.CultureInfo.InvariantCulture),
        _ => Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? ""
    };
}
