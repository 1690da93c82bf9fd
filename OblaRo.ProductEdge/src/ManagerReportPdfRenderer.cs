/*
 * Turns a manager report into a single PDF 1.4 file, with no PDF library involved. Layout walks
 * the report's header, table rows, group summaries, sections, totals and footers, and records
 * positioned text, rectangles and lines on pages whose coordinates run from the top-left corner.
 * CreatePdf then turns each page's element list into a content stream, numbers the fixed catalog,
 * page tree, font and info objects ahead of the per-page objects, and writes the objects,
 * cross-reference table and trailer by byte offset. All text is forced into Latin-1 so that one
 * character is one byte.
 */
using System.Globalization;
using System.Text;

namespace OblaRo.ProductEdge;

/// <summary>
/// One laid-out page, with its size in points. Element Y values are measured downward from the top
/// edge and are flipped only in PageContent; Layout keeps appending to Elements after a page is
/// created, including footers once the page count is known.
/// </summary>
internal sealed record ManagerReportPage(
    float Width,
    float Height,
    List<ManagerReportElement> Elements);

internal static class ManagerReportPdfRenderer
{
    /// <summary>
    /// The object number of each object is its list index plus one. Objects 1 to 5 are fixed:
    /// catalog, page tree, regular font, bold font and info. Each page then adds its content stream
    /// followed by its page object.
    /// </summary>
    internal static byte[] CreatePdf(FirebirdManagerReport report)
    {
        var pages = Layout(report);

        // The empty entry at index 1 reserves object 2 for the page tree, which can only be
        // written once the page object numbers are known.
        var objects = new List<byte[]>
        {
            Bytes("<< /Type /Catalog /Pages 2 0 R >>"),
            ([]),
            Bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"),
            Bytes("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"),
            Bytes("<< /Producer (OblaRo Product Edge) >>")
        };

        // Pages contribute two objects each, starting at 6, so their page objects are 7, 9, 11 and
        // so on. Three pages give Kids [7 0 R 9 0 R 11 0 R].
        var pageObjectIds = Enumerable.Range(0, pages.Count)
            .Select(index => 7 + (index * 2))
            .ToArray();

        objects[1] = Bytes(
            $"<< /Type /Pages /Count {pages.Count} /Kids [{string.Join(' ', pageObjectIds.Select(value => $"{value} 0 R"))}] >>");

        foreach (var page in pages)
        {
            var content = PageContent(page);
            // Length is the byte count of the already-encoded content, so it matches what sits
            // between stream and endstream.
            objects.Add(Bytes($"<< /Length {content.Length} >>\nstream\n").Concat(content).Concat(Bytes("\nendstream")).ToArray());
            // After the Add, Count equals the content stream's object number, because numbers are
            // index plus one.
            var contentId = objects.Count;
            objects.Add(Bytes(
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {page.Width} {page.Height}] /Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {contentId} 0 R >>"));
        }

        using var output = new MemoryStream();
        // The second line is a PDF comment made of high-byte characters, the usual marker that the
        // file holds binary data.
        output.Write(Bytes("%PDF-1.4\n%âãÏÓ\n"));
        // The leading 0 fills slot zero so that offsets[n] belongs to object n. It is skipped when
        // the table is written, because the free entry is emitted on its own.
        var offsets = new List<long> { 0 };
        for (var index = 0; index < objects.Count; index++)
        {
            offsets.Add(output.Position);
            output.Write(Bytes($"{index + 1} 0 obj\n"));
            output.Write(objects[index]);
            output.Write(Bytes("\nendobj\n"));
        }

        var xref = output.Position;
        // Every cross-reference entry must be exactly 20 bytes: ten digits, space, five digits,
        // space, the type letter, space and newline. Object 0 is the usual free-list head with
        // generation 65535.
        output.Write(Bytes($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n"));
        foreach (var offset in offsets.Skip(1))
        {
            output.Write(Bytes($"{offset:0000000000} 00000 n \n"));
        }

        // startxref carries the byte position of the xref keyword, taken before the table was
        // written.
        output.Write(Bytes($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 5 0 R >>\nstartxref\n{xref}\n%%EOF\n"));
        return output.ToArray();
    }

    /// <summary>
    /// Works in points on a top-down y axis. The local y is the shared cursor that NewPage,
    /// Sections, the table helpers and the totals band all advance. Each helper checks the
    /// remaining space against a threshold from the bottom edge before drawing, and starts a new
    /// page when it runs out.
    /// </summary>
    internal static IReadOnlyList<ManagerReportPage> Layout(FirebirdManagerReport report)
    {
        var landscape = report.Layout == "landscape";
        // Landscape gives 792x612, receipt gives a narrow 260x792 strip, and any other layout
        // value gives portrait letter at 612x792.
        var width = landscape ? 792f : report.Layout == "receipt" ? 260f : 612f;
        var height = landscape ? 612f : 792f;
        var margin = report.Layout == "receipt" ? 18f : 36f;
        var pages = new List<ManagerReportPage>();
        // The group keys are collected before drawing so that sections already printed as group
        // summaries under the table are left out of the trailing section list.
        var rowGroupKeys = report.Rows.Where(row => !string.IsNullOrWhiteSpace(row.Group)).Select(row => row.Group!).ToHashSet(StringComparer.Ordinal);

        ManagerReportPage page = null!;
        var y = 0f;

        // Creates a page, draws the company and title header, and resets y below it. For a
        // non-receipt layout whose subtitle wraps to three lines, those lines sit at 62, 72 and
        // 82, subtitleExtra is 20, y becomes 106 and the blue rule is drawn at 96.
        void NewPage()
        {
            page = new ManagerReportPage(width, height, []);
            pages.Add(page);
            AddText(page, margin, 25, report.CompanyName, report.Layout == "receipt" ? 11 : 15, true, 15, 23, 42);
            if (report.CompanyAddress.Length > 0)
            {
                AddText(page, margin, 44, Trim(report.CompanyAddress, landscape ? 70 : 46), 7, false, 71, 85, 105);
            }

            // Outside receipts the title block is right-aligned within a fixed 210 or 280 point
            // box. Receipts stack it below the company name instead.
            var titleX = report.Layout == "receipt" ? margin : width - margin - (landscape ? 280 : 210);
            AddText(page, titleX, report.Layout == "receipt" ? 64 : 25, Trim(report.Title, report.Layout == "receipt" ? 34 : 42), report.Layout == "receipt" ? 10 : 13, true, 30, 64, 175);
            AddText(page, titleX, report.Layout == "receipt" ? 80 : 44,
                $"{report.DateFrom:MM/dd/yyyy} - {report.DateTo:MM/dd/yyyy}", 8, true, 15, 23, 42);

            var subtitleExtra = 0f;
            if (report.Subtitle.Length > 0)
            {
                if (report.Layout == "receipt")
                {
                    AddText(page, titleX, 94, Trim(report.Subtitle, 34), 7, false, 71, 85, 105);
                }
                else
                {
                    var subtitleLines = Wrap(report.Subtitle, landscape ? 112 : 82);
                    for (var index = 0; index < subtitleLines.Count; index++)
                    {
                        AddText(page, margin, 62 + (index * 10), subtitleLines[index], 7, false, 71, 85, 105);
                    }

                    subtitleExtra = Math.Max(0, subtitleLines.Count - 1) * 10;
                }
            }

            y = (report.Layout == "receipt" ? 116 : 86) + subtitleExtra;
            AddLine(page, margin, y - 10, width - margin, y - 10, 1, 30, 64, 175);
        }

        // A section header needs at least 110 points above the bottom edge, and each line needs
        // 70. When a line breaks onto a new page, the header is repeated there with a continued
        // suffix.
        void Sections(IEnumerable<FirebirdManagerReportSection> sections)
        {
            foreach (var section in sections)
            {
                if (y > height - 110)
                {
                    NewPage();
                }

                AddRect(page, margin, y, width - (margin * 2), 22, 15, 23, 42);
                AddText(page, margin + 8, y + 6, section.Title.ToUpperInvariant(), 8, true, 255, 255, 255);
                y += 22;
                foreach (var line in section.Lines)
                {
                    if (y > height - 70)
                    {
                        NewPage();
                        AddRect(page, margin, y, width - (margin * 2), 22, 15, 23, 42);
                        AddText(page, margin + 8, y + 6, section.Title.ToUpperInvariant() + (report.Spanish ? " · CONTINUACIÓN" : " · CONTINUED"), 8, true, 255, 255, 255);
                        y += 22;
                    }

                    // A label of exactly "Total" is drawn in bold.
                    AddText(page, margin + 8, y + 5, Trim(line.Label, report.Layout == "receipt" ? 24 : 44), 8, line.Label == "Total", 30, 41, 59);
                    if (line.Count.HasValue)
                    {
                        AddText(page, width - margin - (report.Layout == "receipt" ? 90 : 150), y + 5, line.Count.Value.ToString("0.##", CultureInfo.InvariantCulture), 8, false, 71, 85, 105);
                    }

                    AddText(page, width - margin - (report.Layout == "receipt" ? 55 : 80), y + 5, line.Amount.ToString("$#,##0.00;-$#,##0.00", CultureInfo.InvariantCulture), 8, true, 15, 23, 42);
                    AddLine(page, margin, y + 18, width - margin, y + 18, 0.25f, 226, 232, 240);
                    y += 18;
                }

                y += 12;
            }
        }

        // The first page is created before anything else, so page is never null when the table or
        // sections draw.
        NewPage();
        if (report.Rows.Count > 0)
        {
            var available = width - (margin * 2);
            // Each weight is clamped to at least 0.25 and shares the usable width in proportion.
            // With 540 points available and weights 2, 1 and 1, the widths are 270, 135 and 135
            // and the offsets are 0, 270 and 405.
            var columnWidths = report.Columns
                .Select(column => Math.Max(0.25f, (float)column.Weight))
                .ToArray();
            // The sum is also clamped to 0.25, which guards against division by zero.
            var totalWeight = Math.Max(0.25f, columnWidths.Sum());
            var columnWidthsWithLayout = columnWidths.Select(value => available * value / totalWeight).ToArray();
            var columnOffsets = new float[columnWidthsWithLayout.Length];
            for (var index = 1; index < columnOffsets.Length; index++)
            {
                columnOffsets[index] = columnOffsets[index - 1] + columnWidthsWithLayout[index - 1];
            }

            // Header labels wrap within each column less 8 points of padding. The band grows to
            // fit the tallest column: two wrapped lines give max(22, 2*9+12) = 30.
            void TableHeader()
            {
                var wrappedHeader = report.Columns
                    .Select((column, index) => ReportTextLayout.Wrap(
                        column.Label.ToUpperInvariant(),
                        Math.Max(1, columnWidthsWithLayout[index] - 8),
                        6.5f,
                        true))
                    .ToArray();
                var headerHeight = Math.Max(22f, (wrappedHeader.Max(lines => lines.Count) * 9) + 12);
                AddRect(page, margin, y, available, headerHeight, 15, 23, 42);
                for (var index = 0; index < report.Columns.Count; index++)
                {
                    for (var line = 0; line < wrappedHeader[index].Count; line++)
                    {
                        AddCell(page, margin + columnOffsets[index] + 4, y + 6 + (line * 9),
                            wrappedHeader[index][line], Math.Max(1, columnWidthsWithLayout[index] - 8), 6.5f, true,
                            "left", 255, 255, 255);
                    }
                }

                y += headerHeight;
            }

            void TableSummary(FirebirdManagerReportSection section)
            {
                // The break check reserves room for the title band and every line, so a summary is
                // never split across pages. A new page repeats the table header above it.
                var summaryHeight = 22f + (section.Lines.Count * 18f);
                if (y > height - 40 - summaryHeight)
                {
                    NewPage();
                    TableHeader();
                }

                AddRect(page, margin, y, available, 20, 239, 246, 255);
                AddText(page, margin + 5, y + 5, Trim(section.Title.ToUpperInvariant(), landscape ? 108 : 80), 7, true, 30, 64, 175);
                y += 20;
                foreach (var line in section.Lines)
                {
                    AddText(page, margin + 8, y + 5, Trim(line.Label, 44), 7, true, 30, 41, 59);
                    if (line.Count.HasValue)
                    {
                        AddText(page, width - margin - 150, y + 5, line.Count.Value.ToString("#,##0.##", CultureInfo.InvariantCulture), 7, false, 71, 85, 105);
                    }

                    AddText(page, width - margin - 80, y + 5, line.Amount.ToString("$#,##0.00;-$#,##0.00", CultureInfo.InvariantCulture), 7, true, 15, 23, 42);
                    y += 18;
                }
            }

            TableHeader();
            string? activeGroup = null;
            for (var index = 0; index < report.Rows.Count; index++)
            {
                var row = report.Rows[index];
                // Breaking before a row clears activeGroup, so the group band is drawn again at
                // the top of the new page.
                if (y > height - 68)
                {
                    NewPage();
                    TableHeader();
                    activeGroup = null;
                }

                if (!string.IsNullOrWhiteSpace(row.Group) && row.Group != activeGroup)
                {
                    activeGroup = row.Group;
                    // A group label may hold several lines separated by newlines. Two or more
                    // lines make a 31-point band, but only the first two are drawn, the second in
                    // a smaller font.
                    var groupLabels = (row.GroupLabel ?? row.Group).Split(
                        '\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                    var groupHeight = groupLabels.Length > 1 ? 31f : 19f;
                    AddRect(page, margin, y, available, groupHeight, 239, 246, 255);
                    for (var line = 0; line < Math.Min(2, groupLabels.Length); line++)
                    {
                        AddText(page, margin + 5, y + 5 + (line * 12), Trim(groupLabels[line], landscape ? 108 : 80),
                            line == 0 ? 7.5f : 6.5f, true, 30, 64, 175);
                    }

                    y += groupHeight;
                }

                // A missing value formats to an empty string, which wraps to zero lines. The total
                // and amount columns are measured and drawn in bold.
                var wrappedCells = report.Columns.Select((column, columnIndex) =>
                {
                    row.Values.TryGetValue(column.Key, out var value);
                    var text = Format(value, column.Format);
                    return ReportTextLayout.Wrap(text, Math.Max(1, columnWidthsWithLayout[columnIndex] - 8), 6.5f,
                        column.Key is "total" or "amount");
                }).ToArray();
                var lineCount = wrappedCells.Max(cell => cell.Count);
                // Wrapped lines advance 9 points each, and the last line of the row adds 18 to
                // leave row spacing. A tall row can break between its lines, which repeats the
                // table header but not the group band.
                for (var line = 0; line < lineCount; line++)
                {
                    if (y > height - 52)
                    {
                        NewPage();
                        TableHeader();
                    }

                    for (var columnIndex = 0; columnIndex < report.Columns.Count; columnIndex++)
                    {
                        if (line >= wrappedCells[columnIndex].Count)
                        {
                            continue;
                        }

                        AddCell(page, margin + columnOffsets[columnIndex] + 4, y + 5,
                            wrappedCells[columnIndex][line],
                            Math.Max(1, columnWidthsWithLayout[columnIndex] - 8), 6.5f, report.Columns[columnIndex].Key is "total" or "amount",
                            report.Columns[columnIndex].Align, 30, 41, 59);
                    }

                    y += line == lineCount - 1 ? 18 : 9;
                }

                AddLine(page, margin, y, width - margin, y, 0.25f, 226, 232, 240);

                // A group ends at the last row or where the next row's group differs. The summary
                // drawn is the first section whose Key equals the group.
                var groupEnds = !string.IsNullOrWhiteSpace(row.Group) &&
                    (index == report.Rows.Count - 1 || row.Group != report.Rows[index + 1].Group);
                if (groupEnds)
                {
                    var section = report.Sections.FirstOrDefault(value => value.Key == row.Group);
                    if (section is not null)
                    {
                        TableSummary(section);
                        // Customer statements start each following group on a fresh page.
                        if (report.Key == "customer-statement" && index < report.Rows.Count - 1)
                        {
                            NewPage();
                            TableHeader();
                            activeGroup = null;
                        }
                    }
                }
            }

            if (report.Sections.Count > 0)
            {
                y += 12;
                // Only sections that did not serve as group summaries are listed after the table.
                Sections(report.Sections.Where(section => !rowGroupKeys.Contains(section.Key)));
            }
        }
        else
        {
            Sections(report.Sections);
        }

        if (report.Totals.Count > 0)
        {
            if (y > height - 95)
            {
                NewPage();
            }

            AddRect(page, margin, y + 4, width - (margin * 2), 45, 30, 64, 175);
            // The blue band is split evenly between the totals. On a 612-wide page with four
            // totals, each segment is (540-16)/4 = 131, labels are trimmed to 29 characters and
            // values to 32.
            var segmentWidth = (width - (margin * 2) - 16) / report.Totals.Count;
            for (var index = 0; index < report.Totals.Count; index++)
            {
                var metric = report.Totals[index];
                var x = margin + 8 + (index * segmentWidth);
                AddText(page, x, y + 12, Trim(metric.Label.ToUpperInvariant(), Math.Max(7, (int)(segmentWidth / 4.5f))), 6.5f, true, 191, 219, 254);
                AddText(page, x, y + 27, Trim(Format(metric.Value, metric.Format), Math.Max(7, (int)(segmentWidth / 4f))), 9, true, 255, 255, 255);
            }
        }

        // Footers are added last because the page count is final only once every page exists.
        for (var index = 0; index < pages.Count; index++)
        {
            AddLine(pages[index], margin, height - 28, width - margin, height - 28, 0.4f, 203, 213, 225);
            AddText(pages[index], margin, height - 21, "OblaRo · " + report.Source, 6.5f, false, 100, 116, 139);
            AddText(pages[index], width - margin - 65, height - 21,
                report.Spanish ? $"Página {index + 1} de {pages.Count}" : $"Page {index + 1} of {pages.Count}",
                6.5f, true, 71, 85, 105);
        }

        return pages;
    }

    /// <summary>
    /// Turns a cell or total value into display text using invariant culture. The numeric formats
    /// go through decimal, and percent appends a literal sign without scaling, so 12.5 becomes
    /// "12.50%". A date format applies only to DateOnly values; everything else falls back to its
    /// invariant string.
    /// </summary>
    private static string Format(object? value, string format)
    {
        if (value is null)
        {
            return "";
        }

        if (format == "date" && value is DateOnly dateValue)
        {
            return dateValue.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
        }

        if (format == "currency")
        {
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture)
                .ToString("$#,##0.00;-$#,##0.00", CultureInfo.InvariantCulture);
        }

        if (format == "number")
        {
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture)
                .ToString("#,##0.##", CultureInfo.InvariantCulture);
        }

        if (format == "percent")
        {
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture)
                .ToString("0.00'%'", CultureInfo.InvariantCulture);
        }

        if (format == "integer")
        {
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture)
                .ToString("#,##0", CultureInfo.InvariantCulture);
        }

        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Writes each element as PDF operators, with colour channels scaled from 0-255 to 0-1. The y
    /// axis is flipped against the page height. For text, the font size is subtracted as well, so a
    /// 15-point line at y 25 on a 792-high page gets its baseline at 752.
    /// </summary>
    private static byte[] PageContent(ManagerReportPage page)
    {
        var content = new StringBuilder();
        foreach (var element in page.Elements)
        {
            var color = string.Create(CultureInfo.InvariantCulture, $"{element.Red / 255f:0.###} {element.Green / 255f:0.###} {element.Blue / 255f:0.###}");
            if (element.Kind == ManagerReportElementKind.Text)
            {
                content.Append(color).Append(" rg BT /").Append(element.Bold ? "F2" : "F1")
                    .Append(' ').Append(element.FontSize.ToString("0.##", CultureInfo.InvariantCulture))
                    .Append(" Tf ")
                    .Append(element.X.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                    .Append((page.Height - element.Y - element.FontSize).ToString("0.##", CultureInfo.InvariantCulture))
                    .Append(" Td (").Append(Escape(element.Text)).Append(") Tj ET\n");
            }
            else if (element.Kind == ManagerReportElementKind.Rectangle)
            {
                // The re operator takes the bottom-left corner, so the rectangle's height is
                // subtracted as well.
                content.Append(color).Append(" rg ")
                    .Append(element.X.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                    .Append((page.Height - element.Y - element.Height).ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(element.Width.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                    .Append(element.Height.ToString("0.##", CultureInfo.InvariantCulture)).Append(" re f\n");
            }
            else
            {
                // A line element reuses Height as the stroke width and Width as the end x. Both
                // ends are drawn at the same flipped y.
                content.Append(color).Append(" RG ")
                    .Append(element.Height.ToString("0.##", CultureInfo.InvariantCulture)).Append(" w ")
                    .Append(element.X.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                    .Append((page.Height - element.Y).ToString("0.##", CultureInfo.InvariantCulture)).Append(" m ")
                    .Append(element.Width.ToString("0.##", CultureInfo.InvariantCulture)).Append(' ')
                    .Append((page.Height - element.Y).ToString("0.##", CultureInfo.InvariantCulture)).Append(" l S\n");
            }
        }

        return Bytes(content.ToString());
    }

    private static void AddText(ManagerReportPage page, float x, float y, string value, float size, bool bold,
        byte r, byte g, byte b)
    {
        page.Elements.Add(new ManagerReportElement(
            ManagerReportElementKind.Text, x, y, 0, 0, Latin(value), size, bold, r, g, b));
    }

    /// <summary>
    /// Text wider than the cell is scaled down to fit: a 120-point measurement in a 100-point cell
    /// turns 6.5 into about 5.42. Right and center alignment then offset x by all or half of the
    /// leftover width, measured at the final size.
    /// </summary>
    private static void AddCell(ManagerReportPage page, float x, float y, string value, float width, float size, bool bold,
        string align, byte r, byte g, byte b)
    {
        var measureWidth = ReportTextLayout.Measure(Latin(value), size, bold);
        if (measureWidth > width)
        {
            size *= width / measureWidth;
        }

        var textX = align == "right" ? Math.Max(0, width - ReportTextLayout.Measure(Latin(value), size, bold)) :
            align == "center" ? Math.Max(0, width - ReportTextLayout.Measure(Latin(value), size, bold)) / 2 :
            0;
        AddText(page, x + textX, y, value, size, bold, r, g, b);
    }

    private static void AddLine(ManagerReportPage page, float x1, float y, float x2, float unused, float size,
        byte r, byte g, byte b)
    {
        page.Elements.Add(new ManagerReportElement(
            ManagerReportElementKind.Line, x1, y, x2, size, "", 0, false, r, g, b));
    }

    private static void AddRect(ManagerReportPage page, float x, float y, float width, float height, byte r, byte g, byte b)
    {
        page.Elements.Add(new ManagerReportElement(
            ManagerReportElementKind.Rectangle, x, y, width, height, "", 0, false, r, g, b));
    }

    private static string Trim(string value, int length)
    {
        // The cut leaves room for the three dots, so "ABCDEFGHIJKL" trimmed to 10 becomes
        // "ABCDEFG...". Because at least one character is kept, limits below 4 give results longer
        // than the limit.
        return value.Length <= length ? value : value[..Math.Max(1, length - 3)] + "...";
    }

    /// <summary>
    /// Breaks at the last space at or before index length, and hard-cuts at length when no space is
    /// found past index 0. With length 10, "alpha beta gamma" splits at the space at index 10 into
    /// "alpha beta" and "gamma".
    /// </summary>
    private static IReadOnlyList<string> Wrap(string value, int length)
    {
        var lines = new List<string>();
        var remaining = value.Trim();
        while (remaining.Length > length)
        {
            var split = remaining.LastIndexOf(' ', length);
            if (split < 1)
            {
                split = length;
            }

            lines.Add(remaining[..split].TrimEnd());
            remaining = remaining[split..].TrimStart();
        }

        if (remaining.Length > 0)
        {
            lines.Add(remaining);
        }

        return lines;
    }

    private static string Escape(string value)
    {
        // Backslashes are doubled first so the escapes added for parentheses are not escaped a
        // second time.
        return Latin(value)
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("(", "\\(", StringComparison.Ordinal)
            .Replace(")", "\\)", StringComparison.Ordinal);
    }

    private static string Latin(string value)
    {
        // Characters above 255 become '?', since the fonts use WinAnsi and Bytes writes Latin-1
        // with one byte per character. Null becomes empty.
        return new string((value ?? "").Select(character => character <= 255 ? character : '?').ToArray());
    }

    private static byte[] Bytes(string value) => Encoding.Latin1.GetBytes(value);
}
