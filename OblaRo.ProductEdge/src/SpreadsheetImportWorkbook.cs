/*
 * Loads an uploaded XLSX, XLS or CSV file into a workbook of string rows, with caps on size,
 * sheets, columns, rows, cells and text. It also guesses which sheet, header row and columns hold
 * item fields, checks a user-edited mapping, and turns the data rows into JSON item documents with
 * per-row errors, warnings and defaulted fields. The usual path is Read, then Suggest, then Parse.
 * Parse runs ValidateMapping and CompileFunctions itself, so an invalid mapping throws before any
 * row is produced. The only shared data is the static field and alias tables.
 */
namespace OblaRo.ProductEdge;

using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ExcelDataReader;

public static class SpreadsheetImportWorkbook
{
    /// <summary>
    /// 26,214,400 is 25 × 1024 × 1024, which matches the 25 MB limit in the error message.
    /// </summary>
    public const int MaximumBytes = 26_214_400;
    /// <summary>
    /// These are the only keys a mapping may target. ValidateMapping and CompileFunctions reject
    /// any other key, and the array's length also caps how many functions a mapping may have.
    /// </summary>
    public static readonly string[] AllowedFields = ["upc", "description", "department", "section", "cost", "case_cost", "case_qty", "price1", "price2", "price3", "price4", "price5", "reference", "location", "wildcard", "volume", "unit_symbol", "food_stamp", "wic", "deli", "tax1", "tax2", "tax3", "tax4", "tax5", "vendor_key"];
    /// <summary>
    /// Only these fields may be built by joining several source columns through Concatenations.
    /// </summary>
    public static readonly string[] JoinableFields = ["upc", "description", "reference", "department", "section"];

    /// <summary>
    /// Alias values are compared with Normalize(cell), so each entry must be lowercase letters and
    /// digits with no accents, spaces or punctuation.
    /// </summary>
    private static readonly Dictionary<string, string[]> Aliases = new()
    {
        ["upc"] = ["upc", "barcode", "ean", "gtin", "codigodebarras"],
        ["description"] = ["itemname", "description", "descrip", "descripcion", "productname", "producto", "name"],
        ["department"] = ["department", "depto", "dpto", "departamento", "departmentid", "deptid", "dptoid"],
        ["section"] = ["section", "seccion", "subcategory", "subdpto", "subdepto", "subdepartment", "sectionid", "subdepartmentid"],
        ["cost"] = ["cost", "unitcost", "costeach", "costo"],
        ["case_cost"] = ["casecost", "costpercase", "costocaja"],
        ["case_qty"] = ["case", "caseqty", "pack", "unitspercase"],
        ["price1"] = ["price", "price1", "retailprice", "saleprice", "precio"],
        ["reference"] = ["reference", "referencia", "sku", "ref"],
        ["tax1"] = ["tax", "tax1", "taxable"],
        ["tax2"] = ["tax2", "taxable2", "impuesto2"],
        ["tax3"] = ["tax3", "taxable3", "impuesto3"],
        ["food_stamp"] = ["ebt", "foodstamp", "snap"],
        ["deli"] = ["weigth", "weight", "weighted", "deli"],
        ["vendor_key"] = ["vendor", "vendorid", "vendorcode", "proveedor", "vendorname", "supplier"]
    };

    /// <summary>
    /// The header is normalized before matching, so "Qty On Hand" becomes "qtyonhand" and is
    /// treated as a stock column that must not be mapped.
    /// </summary>
    internal static bool IsStockHeader(string header) => Normalize(header) is "st" or "stock" or "onhand" or "qtyonhand" or "quantityonhand" or "existencia" or "existencias" or "inventorybalance" or "balance";

    public static ImportWorkbook Read(byte[] bytes, string fileName)
    {
        // Empty files are rejected here, as are files over the size cap, before any parsing.
        if (bytes.Length is 0 or > MaximumBytes) throw new InvalidOperationException("Choose a file of up to 25 MB.");
        // The reader is chosen from the file name's extension alone.
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        if (extension is not ".xlsx" and not ".xls" and not ".csv") throw new InvalidOperationException("Supported files: XLSX, XLS and CSV.");
        using var stream = new MemoryStream(bytes, writable: false);
        if (extension == ".xlsx")
        {
            // The archive leaves the stream open so that the spreadsheet reader can reuse it. The
            // loop sums the declared uncompressed entry lengths, with 104,857,600 equal to 100 MB,
            // and limits the archive to 2,048 entries.
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
            long declared = 0;
            foreach (var entry in archive.Entries) if ((declared += entry.Length) > 104_857_600 || archive.Entries.Count > 2_048) throw new InvalidOperationException("The expanded workbook is too large.");
            // Enumerating the archive moves the stream, so it is rewound before the reader starts
            // at the beginning.
            stream.Position = 0;
        }
        // The provider must be registered before Encoding.GetEncoding(1252) can resolve that code
        // page on .NET.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // LeaveOpen keeps the MemoryStream under its own using block. AnalyzeInitialCsvRows sets
        // how many leading CSV rows the reader inspects.
        var configuration = new ExcelReaderConfiguration { LeaveOpen = true, FallbackEncoding = Encoding.GetEncoding(1252), AnalyzeInitialCsvRows = 100 };
        using var reader = extension == ".csv" ? ExcelReaderFactory.CreateCsvReader(stream, configuration) : ExcelReaderFactory.CreateReader(stream, configuration);
        var sheets = new List<ImportSheet>();
        var rows = 0;
        var cells = 0;
        var totalText = 0;
        // A do-while is used because the reader already sits on the first sheet. NextResult moves
        // it to the next sheet until none remain.
        do
        {
            // This check runs at the start of each sheet, so a ninth sheet or a sheet wider than
            // 128 columns aborts the whole read.
            if (sheets.Count >= 8 || reader.FieldCount > 128) throw new InvalidOperationException("Limit: 8 sheets and 128 columns.");
            var sheetRows = new List<string[]>();
            while (reader.Read())
            {
                // The row and cell counters add up across all sheets. Cells count FieldCount for
                // every row, including empty cells.
                if (++rows > 50_000 || (cells += reader.FieldCount) > 2_000_000) throw new InvalidOperationException("Limit: 50,000 rows and 2 million cells.");
                var row = new string[reader.FieldCount];
                for (var index = 0; index < row.Length; index++)
                {
                    var value = reader.GetValue(index);
                    // Dates keep only the date part in ISO form, doubles go through NumericCell,
                    // and other formattable values use the invariant culture.
                    row[index] = value switch
                    {
                        null => "",
                        DateTime date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        double number => NumericCell(number, reader.GetNumberFormatString(index)),
                        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                        _ => value.ToString() ?? ""
                    };
                    // totalText counts characters across every sheet. 16,777,216 is 16 × 1024 ×
                    // 1024.
                    if (row[index].Length > 4_096) throw new InvalidOperationException("A cell exceeds 4,096 characters.");
                    if ((totalText += row[index].Length) > 16_777_216) throw new InvalidOperationException("Workbook text exceeds the 16 MB processing limit.");
                }
                sheetRows.Add(row);
            }
            // The sheet is named "CSV" when the reader reports no name.
            sheets.Add(new ImportSheet(reader.Name ?? "CSV", [.. sheetRows]));
        } while (reader.NextResult());
        // Any directory part is stripped from the file name. The lowercase hex SHA-256 of the raw
        // bytes identifies the file's content.
        return new ImportWorkbook(Path.GetFileName(fileName), Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), [.. sheets]);
    }

    // Marks values too large for exact double precision and keeps the zero padding of
    // zero-only number formats, so barcodes stored as numbers are not silently altered.
    private static string NumericCell(double value, string? format)
    {
        // At or above 1e15, the digits may no longer match the typed value. G17 prints the stored
        // double in full after the marker, for example "[EXCEL_PRECISION_RISK]1234567890123456",
        // and Parse turns that into a row error.
        if (Math.Abs(value) >= 1e15)
            return "[EXCEL_PRECISION_RISK]" + value.ToString("G17", CultureInfo.InvariantCulture);
        // A format of 2–16 zeros only marks a padded code. For example, value 12345 with format
        // "000000000000" keeps its 12-digit width.
        if (value >= 0 && value < 1e15 && value == Math.Truncate(value) && format is not null && Regex.IsMatch(format, "^0{2,16}$"))
        {
            var integer = (long)value;
            // "D" plus the format length pads with zeros, so the example above gives
            // "000000012345".
            return integer.ToString("D" + format.Length, CultureInfo.InvariantCulture);
        }
        // G15 hides floating noise, so a stored 0.30000000000000004 prints as "0.3".
        return value.ToString("G15", CultureInfo.InvariantCulture);
    }

    public static ImportMapping Suggest(ImportWorkbook workbook)
    {
        // The starting score of -1 makes the first scanned row win even when it matches nothing.
        // Later rows replace it only with a strictly higher score, so ties keep the earliest row.
        var best = (score: -1, sheet: 0, header: 0, columns: new Dictionary<string, int>());
        for (var sheetIndex = 0; sheetIndex < workbook.Sheets.Length; sheetIndex++)
            for (var rowIndex = 0; rowIndex < Math.Min(50, workbook.Sheets[sheetIndex].Rows.Length); rowIndex++)
            {
                var row = workbook.Sheets[sheetIndex].Rows[rowIndex];
                var columns = new Dictionary<string, int>();
                foreach (var field in Aliases)
                {
                    // For each field, this finds the first cell whose normalized text is one of
                    // that field's aliases. For example, "Unit Cost" becomes "unitcost" and maps
                    // to cost.
                    var index = Array.FindIndex(row, value => field.Value.Contains(Normalize(value)));
                    if (index >= 0) columns[field.Key] = index;
                }
                // Each matched field adds 1, and upc and description add 10 more each. A row with
                // barcode, description and cost scores 3 + 20 = 23, which outweighs header rows
                // missing either key column.
                var score = columns.Count + (columns.ContainsKey("upc") ? 10 : 0) + (columns.ContainsKey("description") ? 10 : 0);
                if (score > best.score) best = (score, sheetIndex, rowIndex, columns);
            }
        var headerRow = workbook.Sheets[best.sheet].Rows.ElementAtOrDefault(best.header) ?? [];
        var unitColumn = Array.FindIndex(headerRow, header => Normalize(header) == "unit");
        // The layout counts as a grouped report only when a UNIT header exists and both case_qty
        // and cost were matched. This flag also makes Parse read department and section header
        // rows.
        var groupedReport = unitColumn >= 0 && best.columns.ContainsKey("case_qty") && best.columns.ContainsKey("cost");
        if (groupedReport) best.columns["cost"] = unitColumn; // UNIT is each unit's cost
        // case_cost is never suggested automatically. It has to be mapped by hand.
        best.columns.Remove("case_cost");
        var lookups = new Dictionary<string, int>();
        // These are name columns for coded fields. One is recorded only when its code column is
        // mapped and the name column is a different column.
        foreach (var (field, aliases) in new Dictionary<string, string[]> { ["department"] = ["departmentname", "deptname", "dptoname"], ["section"] = ["sectionname", "subdepartmentname", "subdptoname"], ["vendor_key"] = ["vendorname", "suppliername"] })
        {
            var description = Array.FindIndex(headerRow, value => aliases.Contains(Normalize(value)));
            if (best.columns.TryGetValue(field, out var code) && description >= 0 && description != code) lookups[field] = description;
        }
        // The header row is returned 1-based, which ValidateMapping and Parse rely on. It comes
        // with empty default department and section and "." as the decimal separator.
        return new ImportMapping(best.sheet, best.header + 1, best.columns, groupedReport, "", "", ".", null, null, lookups.Count == 0 ? null : lookups);
    }

    /// <summary>
    /// Matching is done on the trimmed, lowercased value. Excel error literals such as "#N/A" and
    /// "#VALUE!" also count as not applicable.
    /// </summary>
    internal static bool IsNotApplicable(string value) => value.Trim().ToLowerInvariant() is "n/a" or "na" or "n.a." or "null" or "none" or "#n/a" or "not applicable" or "no aplica" or "-" or "#value!" or "#div/0!" or "#ref!" or "#num!";

    public static void ValidateMapping(ImportWorkbook book, ImportMapping map)
    {
        // Column indexes must lie in 0–127, matching Read's column cap. A source column may be
        // shared only when every field sharing it is a tax flag, so tax1 and tax2 may both read
        // one column but cost and price1 may not.
        if (map.Sheet < 0 || map.Sheet >= book.Sheets.Length || map.HeaderRow < 1 || map.HeaderRow > book.Sheets[map.Sheet].Rows.Length || !map.Columns.ContainsKey("upc") || !map.Columns.ContainsKey("description") || map.Columns.Any(p => Array.IndexOf(AllowedFields, p.Key) < 0 || p.Value < 0 || p.Value >= 128) || map.Columns.GroupBy(p => p.Value).Any(group => group.Count() > 1 && group.Any(p => !p.Key.StartsWith("tax", StringComparison.Ordinal))) || map.DecimalSeparator is not ("." or ",")) throw new InvalidOperationException("Review the sheet, header row and column mappings. Only tax flags may share a source column. Barcode and description are required.");
        // HeaderRow is 1-based, so subtracting 1 gives the header row's array index.
        var headers = book.Sheets[map.Sheet].Rows[map.HeaderRow - 1];
        // Name columns are allowed only for department, section or vendor_key, and only when that
        // field is mapped. Each one must lie within the header row and must not be a stock column.
        foreach (var (field, column) in map.LookupDescriptions ?? [])
            if (field is not ("department" or "section" or "vendor_key") || !map.Columns.ContainsKey(field) || column < 0 || column >= headers.Length || IsStockHeader(headers[column])) throw new InvalidOperationException("Choose a valid description column for the mapped department, section or vendor.");
        // Mapped columns are checked against the header row's width, so a column beyond the last
        // header cell is rejected even if data rows are wider.
        if (map.Columns.Values.Any(index => index >= headers.Length || IsStockHeader(headers[index]))) throw new InvalidOperationException("Stock / ST columns cannot be imported as item fields. Leave them unmapped; inventory balances use a separate workflow.");
        // Concatenations is keyed by field, so its count can exceed the five joinable fields only
        // through invalid keys.
        if (map.Concatenations?.Count > JoinableFields.Length) throw new InvalidOperationException("Too many joined import fields.");
        foreach (var (field, expression) in map.Concatenations ?? [])
        {
            // A join must begin with the field's own mapped column and list 2–8 distinct columns.
            // Its separator must be non-null, at most 8 characters and free of control characters.
            if (!JoinableFields.Contains(field) || !map.Columns.TryGetValue(field, out var first) || expression is not { Columns.Length: >= 2 and <= 8 } || expression.Columns[0] != first || expression.Columns.Distinct().Count() != expression.Columns.Length || expression.Separator is null || expression.Separator.Length > 8 || expression.Separator.Any(char.IsControl) || expression.Columns.Any(index => index < 0 || index >= headers.Length || IsStockHeader(headers[index])))
                throw new InvalidOperationException($"Joined field {field}: choose 2–8 different text columns in order and a separator of up to 8 characters. Stock columns cannot be joined.");
        }
        // Compiling here only surfaces function errors during validation. Parse compiles the
        // functions again for use.
        _ = CompileFunctions(map);
    }
    private static Dictionary<string, ImportIifFunction> CompileFunctions(ImportMapping map)
    {
        // The number of functions is capped at the number of allowed fields, which is 26.
        if (map.Functions?.Count > AllowedFields.Length) throw new InvalidOperationException("Too many import functions.");
        var compiled = new Dictionary<string, ImportIifFunction>();
        foreach (var (field, source) in map.Functions ?? [])
        {
            if (Array.IndexOf(AllowedFields, field) < 0 || field is "upc" or "description" || !map.Columns.ContainsKey(field)) throw new InvalidOperationException("Functions are allowed only on mapped optional fields, never barcode or description.");
            // A blank function source means no transform, so nothing is compiled for that field.
            if (string.IsNullOrWhiteSpace(source)) continue;
            try { compiled[field] = ImportIifFunction.Compile(source); }
            catch (InvalidOperationException exception) { throw new InvalidOperationException($"Function {field}: {exception.Message}", exception); }
        }
        return compiled;
    }

    public static ImportParsedRow[] Parse(ImportWorkbook book, ImportMapping map, bool useDefaults = false)
    {
        ValidateMapping(book, map);
        var functions = CompileFunctions(map);
        // Without a join, Cell returns the raw untrimmed cell, or "" when the field is unmapped or
        // the row is shorter than the column index. With a join, parts are trimmed and empty ones
        // dropped, so "A ", "", "B" joined with "-" gives "A-B".
        string Cell(string[] row, string field)
        {
            if (map.Concatenations?.TryGetValue(field, out var expression) != true)
                return map.Columns.TryGetValue(field, out var index) && index < row.Length ? row[index] : "";
            return string.Join(expression.Separator, expression.Columns.Select(i => i < row.Length ? row[i].Trim() : "").Where(value => value.Length > 0));
        }
        var rows = book.Sheets[map.Sheet].Rows;
        var result = new List<ImportParsedRow>();
        // These running values are updated by grouped-report header rows and used for rows that
        // have no mapped department or section column.
        var department = map.DefaultDepartment.Trim();
        var section = map.DefaultSection.Trim();
        // Duplicate checking ignores case, so "abc123" and "ABC123" count as the same barcode.
        var barcodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // HeaderRow is 1-based, so used as an index it points at the first row after the header.
        for (var index = map.HeaderRow; index < rows.Length; index++)
        {
            var row = rows[index];
            var upc = Cell(row, "upc").Trim();
            var description = Cell(row, "description").Trim();
            // This skips a grouped report's trailing count line. The row must have no description,
            // an integer barcode equal to the number of rows parsed so far, and only blank rows
            // after it; for example, "3" after three items at the end of the sheet.
            if (map.GroupedReport && description.Length == 0 && int.TryParse(upc, out var ordinal) && ordinal == result.Count && result.Count > 0 && rows.Skip(index + 1).All(remaining => remaining.All(string.IsNullOrWhiteSpace))) continue;
            // In a grouped report, a row with letters in the barcode column and no description is
            // a group heading, not an item.
            if (map.GroupedReport && description.Length == 0 && upc.Any(char.IsLetter) && !upc.StartsWith("[EXCEL_PRECISION_RISK]", StringComparison.Ordinal))
            {
                // Leading whitespace in the raw cell marks a section heading. A heading without it
                // sets the department and resets the section to the mapping's default.
                if (Cell(row, "upc").Length != Cell(row, "upc").TrimStart().Length) { section = upc; continue; }
                (department, section) = (upc, map.DefaultSection.Trim()); continue;
            }
            // Blank rows and repeated "UPC" / "Item Name" header rows are dropped without
            // producing a result.
            if (row.All(string.IsNullOrWhiteSpace) || Normalize(upc) == "upc" && Normalize(description) == "itemname") continue;
            if (upc.Length == 0 && description.Length == 0) continue;
            // The barcode goes through the write-back service's text normalization for upc before
            // the length and duplicate checks, so those checks see the normalized value.
            upc = FirebirdItemWriteBackService.NormalizeText("upc", upc);
            var errors = new List<string>();
            var warnings = new List<string>();
            // Transformed applies the field's compiled function, if there is one. It records a
            // warning quoting the original value whenever the output differs.
            string Transformed(string field, string original)
            {
                if (!functions.TryGetValue(field, out var function)) return original;
                var transformed = function.Apply(original, map.DecimalSeparator);
                if (transformed != original) warnings.Add($"Function {field}: source '{original}' became '{transformed}' using {map.Functions![field]}; original source retained.");
                return transformed;
            }
            var document = new JsonObject();
            var lookupDescriptions = new Dictionary<string, string>();
            // Name texts are collected only when missing lookups are to be created. Blank and
            // not-applicable texts are skipped.
            if (map.CreateMissingLookups)
                foreach (var (field, column) in map.LookupDescriptions ?? [])
                {
                    var text = column < row.Length ? row[column].Trim() : "";
                    if (!string.IsNullOrWhiteSpace(text) && !IsNotApplicable(text)) lookupDescriptions[field] = text;
                }
            // A warning is added for every joined field on every row, listing 1-based column
            // numbers.
            foreach (var field in map.Concatenations?.Keys ?? Enumerable.Empty<string>())
                warnings.Add($"Joined {field}: columns {string.Join(",", map.Concatenations![field].Columns.Select(i => i + 1))} became '{Cell(row, field)}'; original source retained.");
            var defaults = new List<ImportDefaultedField>();
            if (upc.Length is 0 or > 16) errors.Add("Barcode must contain 1–16 characters; it will not be truncated.");
            if (upc.StartsWith("[EXCEL_PRECISION_RISK]", StringComparison.Ordinal)) errors.Add("Excel numeric precision is unsafe. Recover the original barcode as text.");
            if (upc.Contains('E', StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(upc, @"^[\d.]+[eE][+\-]?\d+$")) errors.Add("Barcode is scientific notation. Recover the original barcode as text.");
            // HashSet.Add returns false on a repeat, so the first occurrence stays clean and every
            // later one gets the error.
            if (!barcodes.Add(upc)) errors.Add("Duplicate barcode in this file.");
            // Department and section are left out of the JSON document because they are returned
            // separately, with fallbacks, after this loop.
            foreach (var field in map.Columns.Keys.Where(k => k is not ("department" or "section")))
            {
                var value = field == "upc" ? upc : Transformed(field, Cell(row, field).Trim());
                // Empty optional fields are simply omitted. An empty upc or description still goes
                // on, and the length checks report it.
                if (value.Length is 0 && field is not ("upc" or "description")) continue;
                if (useDefaults && field is not ("upc" or "description") && IsNotApplicable(value))
                {
                    defaults.Add(new ImportDefaultedField(field, value));
                    continue;
                }
                try
                {
                    if (field is "upc" or "description" or "reference" or "location" or "wildcard" or "unit_symbol") document[field] = value;
                    else if (field is "food_stamp" or "wic" or "deli" or "tax1" or "tax2" or "tax3" or "tax4" or "tax5") document[field] = Normalize(value) switch { "1" or "true" or "yes" or "si" or "t" => true, "0" or "false" or "no" or "f" => false, _ => throw new FormatException() };
                    else if (field == "vendor_key")
                    {
                        // When a vendor is given as a name containing letters, the name is kept
                        // for lookup creation and the document receives "0" as its key.
                        if (map.CreateMissingLookups && !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _) && value.Any(char.IsLetter)) { lookupDescriptions.TryAdd(field, value); document[field] = "0"; continue; }
                        // Otherwise the vendor must be a non-negative invariant integer, which is
                        // stored as a string.
                        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer) || integer < 0) throw new FormatException();
                        document[field] = integer.ToString(CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Only the $, € and £ symbols and ordinary spaces are removed.
                        var clean = value.Replace("$", "").Replace("€", "").Replace("£", "").Replace(" ", "");
                        // With ",", de-DE parsing treats "." as grouping, so "1.234,50" becomes
                        // 1234.50.
                        var culture = map.DecimalSeparator == "." ? CultureInfo.GetCultureInfo("en-US") : CultureInfo.GetCultureInfo("de-DE");
                        // AllowParentheses makes "(5.00)" parse as -5.00.
                        if (!decimal.TryParse(clean, NumberStyles.Number | NumberStyles.AllowParentheses, culture, out var amount)) throw new FormatException();
                        // A negative cost is raised to 0 with a warning. Any other negative amount
                        // fails the check below.
                        if (amount < 0 && field == "cost") { warnings.Add($"COST {value} changed to 0.00 by the import rule; original source retained."); amount = 0; }
                        // At most two decimal places are allowed: 1.005 rounds to 1.00 and is
                        // rejected, while 1.500 equals 1.50 and is accepted.
                        if (amount is < 0 or > 9_999_999_999.99m || decimal.Round(amount, 2) != amount) throw new FormatException();
                        document[field] = amount;
                    }
                }
                catch (FormatException) when (useDefaults && field is not "upc" and not "description") { defaults.Add(new ImportDefaultedField(field, value)); }
                catch (FormatException) { errors.Add($"Invalid {field}: {value}"); }
            }
            // A mapped column wins. Otherwise the running grouped value or default applies, and
            // both go through any function defined for the field.
            var rowDepartment = Transformed("department", map.Columns.ContainsKey("department") ? Cell(row, "department").Trim() : department);
            var rowSection = Transformed("section", map.Columns.ContainsKey("section") ? Cell(row, "section").Trim() : section);
            if (description.Length is 0 or > 50) errors.Add("Description must contain 1–50 characters.");
            // index + 1 gives the 1-based sheet row number. Rows with errors are still returned so
            // that every problem can be reported.
            result.Add(new ImportParsedRow(index + 1, document, rowDepartment, rowSection, [.. errors], [.. warnings], defaults.ToArray(), lookupDescriptions.Count == 0 ? null : lookupDescriptions));
        }
        return [.. result];
    }

    /// <summary>
    /// FormD splits accents into separate marks, which the letter-or-digit filter then drops. For
    /// example, "Código de Barras" becomes "codigodebarras".
    /// </summary>
    public static string Normalize(string value) => string.Concat(value.Normalize(NormalizationForm.FormD).Where(char.IsLetterOrDigit)).ToLowerInvariant();
}
