/*
 * Lays out a clock-time payroll report as positioned text, line and rectangle elements and writes
 * them out as a minimal PDF. Layout walks the report's employees and rows top to bottom, tracking
 * a shared current page and vertical cursor and starting a new page whenever the cursor passes a
 * threshold. CreatePdf then turns each page's elements into a content stream through PageContent
 * and assembles numbered objects, a cross-reference table and a trailer. Elements use top-down
 * coordinates, and PageContent flips them into PDF's bottom-up space.
 */
namespace OblaRo.ProductEdge;

using System.Globalization;
using System.Linq;
using System.Text;

/// <summary>
/// One drawing instruction in top-down page units; for lines, Width holds the end x and Height the
/// stroke width, and text elements leave both at zero.
/// </summary>
internal sealed record ClockReportElement(ClockReportElementKind Kind, float X, float Y, float Width, float Height, string Text, float FontSize, bool Bold, byte Red, byte Green, byte Blue);
internal sealed record ClockReportPage(List<ClockReportElement> Elements);

internal static class ClockReportRenderer
{
    /// <summary>
    /// US Letter size in points (8.5 by 11 inches at 72 points per inch); PageHeight is also used
    /// to flip every y coordinate.
    /// </summary>
    private const float PageWidth = 612;
    private const float PageHeight = 792;

    /// <summary>
    /// Returns pages in order, each already carrying its header and footer, with "Page n of N"
    /// correct because footers are added only after every page exists.
    /// </summary>
    internal static IReadOnlyList<ClockReportPage> Layout(FirebirdClockReport report)
    {
        var pages = new List<ClockReportPage>();
        // Assigned by the NewPage call before the first loop, so no element is ever added to a
        // null page.
        ClockReportPage page = null!;
        float y = 0;

        // Chooses the label language for the whole report from the Spanish flag.
        string L(string english, string spanish) => report.Spanish ? spanish : english;
        // Opens a page with the company and report header and resets the cursor to 104, just below
        // the rule drawn at 89.
        void NewPage()
        {
            page = new ClockReportPage([]);
            pages.Add(page);
            AddText(page, 42, 34, report.CompanyName, 15, true, 15, 23, 42);
            if (report.CompanyAddress.Length > 0) AddText(page, 42, 54, report.CompanyAddress, 8, false, 71, 85, 105);
            // Joins only the non-empty parts, so with a telephone but no fax the line is just
            // "Tel: ..." with no separator.
            var sub = string.Join("  ·  ", new[] { report.Telephone.Length > 0 ? $"Tel: {report.Telephone}" : "", report.Fax.Length > 0 ? $"Fax: {report.Fax}" : "" }.Where(value => value.Length > 0));
            if (sub.Length > 0) AddText(page, 42, 67, sub, 8, false, 71, 85, 105);
            AddText(page, 386, 34, L("CLOCKTIME REPORT", "REPORTE HORARIO"), 13, true, 30, 64, 175);
            AddText(page, 386, 54, $"{report.DateFrom:MM/dd/yyyy} - {report.DateTo:MM/dd/yyyy}", 9, true, 15, 23, 42);
            AddText(page, 386, 68, $"{L("Generated", "Generado")} {report.GeneratedAt:MM/dd/yyyy h:mm tt}", 7, false, 100, 116, 139);
            AddLine(page, 42, 89, 570, 89, 1, 30, 64, 175);
            y = 104;
        }

        // Draws the 51-unit employee banner plus column header strip; continued marks a repeat
        // after a page break so the rows keep their column titles.
        void EmployeeHeader(FirebirdClockReportEmployee employee, bool continued)
        {
            AddRect(page, 42, y, 528, 27, 239, 246, 255);
            AddText(page, 50, y + 7, $"{L("EMPLOYEE", "EMPLEADO")} {employee.EmployeeId} · {employee.EmployeeName}{(continued ? L(" · CONTINUED", " · CONTINUACIÓN") : "")}", 9, true, 30, 64, 175);
            AddText(page, 360, y + 7, $"{L("Rate", "Tarifa")} ${employee.HourRate:0.00}   OT ${employee.OvertimeRate:0.00}   {L("Salary", "Salario")} ${employee.Salary:0.00}", 7, true, 71, 85, 105);
            y += 31;
            AddRect(page, 42, y, 528, 20, 15, 23, 42);
            AddText(page, 50, y + 6, L("DATE IN", "FECHA ENTRADA"), 7, true, 255, 255, 255);
            AddText(page, 135, y + 6, L("TIME IN", "HORA ENTRADA"), 7, true, 255, 255, 255);
            AddText(page, 215, y + 6, L("DATE OUT", "FECHA SALIDA"), 7, true, 255, 255, 255);
            AddText(page, 300, y + 6, L("TIME OUT", "HORA SALIDA"), 7, true, 255, 255, 255);
            AddText(page, 390, y + 6, L("WORKED", "TRABAJADO"), 7, true, 255, 255, 255);
            AddText(page, 515, y + 6, L("RECORD", "REGISTRO"), 7, true, 255, 255, 255);
            y += 20;
        }

        NewPage();
        foreach (var employee in report.Employees)
        {
            // Thresholds differ by what follows: a new employee needs room for the header and at
            // least some rows, so the cutoff is lower than the 700 used per row.
            if (y > 650) NewPage();
            EmployeeHeader(employee, false);
            foreach (var row in employee.Rows)
            {
                // A row that would start past 700 moves to a fresh page and re-emits the header
                // marked as continued before drawing.
                if (y > 700) { NewPage(); EmployeeHeader(employee, true); }
                // Shading follows the record Id's parity, not the row's position, so two adjacent
                // rows can both be shaded or both plain.
                if (row.Id % 2 == 0) AddRect(page, 42, y, 528, 18, 248, 250, 252);
                AddText(page, 50, y + 5, row.DateIn.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 8, false, 30, 41, 59);
                AddText(page, 135, y + 5, row.TimeIn, 8, false, 30, 41, 59);
                AddText(page, 215, y + 5, row.DateOut.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture), 8, false, 30, 41, 59);
                AddText(page, 300, y + 5, row.TimeOut, 8, false, 30, 41, 59);
                AddText(page, 390, y + 5, row.Worked, 8, true, 15, 23, 42);
                AddText(page, 525, y + 5, $"#{row.Id}", 8, true, 30, 64, 175);
                AddLine(page, 42, y + 18, 570, y + 18, 0.35f, 226, 232, 240);
                y += 18;
            }
            // The 63-unit summary block needs to finish above the footer rule at 758, so it breaks
            // at 655 and repeats the header on the new page.
            if (y > 655) { NewPage(); EmployeeHeader(employee, true); }
            AddRect(page, 42, y + 3, 528, 48, 248, 250, 252);
            AddText(page, 50, y + 11, L("Total hours", "Horas totales") + "  " + employee.TotalHours, 8, true, 15, 23, 42);
            AddText(page, 175, y + 11, L("Regular", "Regular") + "  " + employee.RegularHours, 7, true, 71, 85, 105);
            AddText(page, 295, y + 11, L("Overtime", "Horas extra") + "  " + employee.OvertimeHours, 7, true, 126, 34, 206);
            AddText(page, 50, y + 30, $"{L("Regular", "Regular")} pay  ${employee.RegularPay:0.00}", 7, true, 71, 85, 105);
            AddText(page, 175, y + 30, $"{L("Overtime", "Horas extra")}  ${employee.OvertimePay:0.00}", 7, true, 126, 34, 206);
            AddText(page, 295, y + 30, $"{L("Salary", "Salario")}  ${employee.Salary:0.00}", 7, true, 71, 85, 105);
            AddText(page, 448, y + 27, $"TOTAL  ${employee.TotalPay:0.00}", 9, true, 30, 64, 175);
            y += 63;
        }
        // The grand-total box is 57 units tall, so it starts on a new page when the cursor is past
        // 650.
        if (y > 650) NewPage();
        AddRect(page, 42, y, 528, 57, 30, 64, 175);
        AddText(page, 52, y + 10, L("REPORT TOTAL", "TOTAL DEL REPORTE"), 9, true, 255, 255, 255);
        AddText(page, 175, y + 10, report.TotalHours, 12, true, 255, 255, 255);
        AddText(page, 52, y + 32, $"{L("Regular", "Regular")} ${report.RegularPay:0.00}   {L("Overtime", "Horas extra")} ${report.OvertimePay:0.00}   {L("Salary", "Salario")} ${report.Salary:0.00}", 8, true, 219, 234, 254);
        AddText(page, 430, y + 29, $"${report.TotalPay:0.00}", 16, true, 255, 255, 255);

        // Runs after all content so pages.Count is final for the page-of-total label.
        for (var index = 0; index < pages.Count; index++)
        {
            AddLine(pages[index], 42, 758, 570, 758, 0.5f, 203, 213, 225);
            AddText(pages[index], 42, 766, "OblaRo · CLOCKTIME + EMPLOYEE", 7, false, 100, 116, 139);
            AddText(pages[index], 510, 766, $"{L("Page", "Página")} {index + 1} {L("of", "de")} {pages.Count}", 7, true, 71, 85, 105);
        }
        return pages;
    }

    /// <summary>
    /// Object numbers are fixed: 1 catalog, 2 page tree, 3 and 4 fonts, 5 info, then a content/page
    /// pair per page.
    /// </summary>
    internal static byte[] CreatePdf(FirebirdClockReport report)
    {
        var pages = Layout(report);
        var objects = new List<byte[]>();
        objects.Add(Bytes("<< /Type /Catalog /Pages 2 0 R >>"));
        // Page i is object 7 + 2i because each content stream is added just before its page; with
        // two pages the kids are 7 and 9 and the contents 6 and 8.
        var pageObjectIndexes = Enumerable.Range(0, pages.Count).Select(index => 7 + index * 2).ToArray();
        objects.Add(Bytes($"<< /Type /Pages /Count {pages.Count} /Kids [{string.Join(' ', pageObjectIndexes.Select(value => $"{value} 0 R"))}] >>"));
        objects.Add(Bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
        objects.Add(Bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
        objects.Add(Bytes("<< /Producer (OblaRo Product Edge) >>"));
        foreach (var page in pages)
        {
            var content = PageContent(page);
            // Length can be the array's length because Latin1 writes one byte per character, so
            // byte and character counts agree.
            objects.Add(Bytes($"<< /Length {content.Length} >>\nstream\n").Concat(content).Concat(Bytes("\nendstream")).ToArray());
            // Taken after the content was added, so it equals that content's one-based object
            // number.
            var contentObject = objects.Count;
            objects.Add(Bytes($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {PageWidth} {PageHeight}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {contentObject} 0 R >>"));
        }
        using var stream = new MemoryStream();
        // The second line is a comment of high-valued bytes that marks the file as binary for PDF
        // readers.
        stream.Write(Bytes("%PDF-1.4\n%âãÏÓ\n"));
        // The leading zero stands in for object 0 and is skipped when the table is written,
        // keeping each offset aligned with its object number.
        var offsets = new List<long> { 0 };
        for (var index = 0; index < objects.Count; index++)
        {
            offsets.Add(stream.Position);
            stream.Write(Bytes($"{index + 1} 0 obj\n"));
            stream.Write(objects[index]);
            stream.Write(Bytes("\nendobj\n"));
        }
        // Recorded before writing the table because startxref must point at where the xref keyword
        // begins.
        var xref = stream.Position;
        // Entry 0 is the free-list head required by PDF; the count is one more than the number of
        // objects for that reason.
        stream.Write(Bytes($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n"));
        // Each entry is a 10-digit byte offset and generation 00000.
        foreach (var offset in offsets.Skip(1)) stream.Write(Bytes($"{offset:0000000000} 00000 n \n"));
        stream.Write(Bytes($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 5 0 R >>\nstartxref\n{xref}\n%%EOF\n"));
        return stream.ToArray();
    }

    /// <summary>
    /// Builds the page's drawing operators as text and returns them encoded for a content stream.
    /// </summary>
    private static byte[] PageContent(ClockReportPage page)
    {
        var builder = new StringBuilder();
        foreach (var element in page.Elements)
        {
            // Scales each 0–255 channel to 0–1 with up to three decimals, e.g. 30 becomes 0.118;
            // the invariant culture keeps a dot as decimal separator.
            var fill = string.Create(CultureInfo.InvariantCulture, $"{element.Red / 255f:0.###} {element.Green / 255f:0.###} {element.Blue / 255f:0.###}");
            switch (element.Kind)
            {
                case ClockReportElementKind.Text:
                    // The baseline sits FontSize below the element's top, e.g. Y 34 at size 15
                    // gives 792 - 34 - 15 = 743.
                    builder.Append(fill).Append(" rg BT /").Append(element.Bold ? "F2" : "F1").Append(' ').Append(element.FontSize.ToString("0.##", CultureInfo.InvariantCulture)).Append(" Tf ")
                        .Append(element.X.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                        .Append((PageHeight - element.Y - element.FontSize).ToString("0.##", CultureInfo.InvariantCulture)).Append(" Td (").Append(EscapePdf(element.Text)).Append(") Tj ET\n");
                    break;
                case ClockReportElementKind.Line:
                    // Uses stroke color (RG) and Height as the line width, then moves to the start
                    // and strokes to the end point.
                    builder.Append(fill).Append(" RG ").Append(element.Height.ToString("0.##", CultureInfo.InvariantCulture)).Append(" w ")
                        .Append(element.X.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                        .Append((PageHeight - element.Y).ToString("0.##", CultureInfo.InvariantCulture)).Append(" m ")
                        .Append(element.Width.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ').Append((PageHeight - element.Height - element.Y + element.Height).ToString("0.##", CultureInfo.InvariantCulture)).Append(" l S\n");
                    break;
                case ClockReportElementKind.Rectangle:
                    // PDF rectangles start at their lower-left corner, so the flipped y subtracts
                    // the height: Y 104 and height 27 give 661.
                    builder.Append(fill).Append(" rg ")
                        .Append(element.X.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                        .Append((PageHeight - element.Y - element.Height).ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                        .Append(element.Width.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                        .Append(element.Height.ToString("0.##", CultureInfo.InvariantCulture)).Append(" re f\n");
                    break;
            }
        }
        return Bytes(builder.ToString());
    }

    /// <summary>
    /// Text is reduced to Latin-1 here so that every stored element already matches the encoding
    /// used when writing.
    /// </summary>
    private static void AddText(ClockReportPage page, float x, float y, string value, float fontSize, bool bold, byte red, byte green, byte blue)
        => page.Elements.Add(new ClockReportElement(ClockReportElementKind.Text, x, y, 0, 0, Latin(value), fontSize, bold, red, green, blue));
    /// <summary>
    /// The initializer replaces the positional y2 with the stroke width, so Height holds the width
    /// that PageContent reads for the w operator.
    /// </summary>
    private static void AddLine(ClockReportPage page, float x1, float y1, float x2, float y2, float width, byte red, byte green, byte blue)
        => page.Elements.Add(new ClockReportElement(ClockReportElementKind.Line, x1, y1, x2, y2, "", 0, false, red, green, blue) { Height = width });
    private static void AddRect(ClockReportPage page, float x, float y, float width, float height, byte red, byte green, byte blue)
        => page.Elements.Add(new ClockReportElement(ClockReportElementKind.Rectangle, x, y, width, height, "", 0, false, red, green, blue));
    /// <summary>
    /// Backslashes are escaped first; otherwise the backslashes added before parentheses would
    /// themselves be doubled.
    /// </summary>
    private static string EscapePdf(string value) => Latin(value).Replace("\\", "\\\\", StringComparison.Ordinal).Replace("(", "\\(", StringComparison.Ordinal).Replace(")", "\\)", StringComparison.Ordinal);
    /// <summary>
    /// Null becomes empty, and any character above 255 becomes '?' so Latin1 encoding cannot lose
    /// it silently.
    /// </summary>
    private static string Latin(string value) => new string((value ?? "").Select(character => character <= 255 ? character : '?').ToArray());
    private static byte[] Bytes(string value) => Encoding.Latin1.GetBytes(value);
}
