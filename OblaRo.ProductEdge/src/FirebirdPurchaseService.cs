/*
 * Reads and writes purchase orders in the Firebird main database, and reads sold quantities from a
 * separate sales database that PELRAVEL.DAT locates. Each public method checks its input and then
 * passes a lambda to ReadMainAsync, ReadSalesAsync or WriteAsync. Those open a fresh unpooled
 * connection, run the lambda inside one concurrency, no-wait transaction, and then commit or roll
 * back. Saving first runs Normalize to recompute every line and header total, then checks that the
 * stored order still matches the checksum the caller read, and then deletes and reinserts the
 * lines in the same transaction. ReadDocumentAsync is shared by reads, saves and deletes, and it
 * stamps every document it returns with the checksum that later writes compare against.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>
/// Purchase orders (HPURCHASE header, DPURCHASE lines) in the main database, and purchase and
/// sales-history reads. The sales detail lives in the sales database that PELRAVEL.DAT
/// names (DBSALE, or RDBSALE in OFFLINE mode), on the same server as the main database.
/// </summary>
public sealed partial class FirebirdPurchaseService(FirebirdConnectionProfileStore profiles)
{
    /// <summary>
    /// One parser instance serves every sales-database lookup made by this service.
    /// </summary>
    private readonly LegacyPelravelDatParser _parser = new();
    /// <summary>
    /// Capacity one, so inside this instance at most one WriteAsync call reaches the database at a
    /// time; reads never wait on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Runs on every ReadSalesAsync call, so the sales database is worked out again for each sales
    /// read from the current PELRAVEL.DAT contents.
    /// </summary>
    internal async Task<string> ResolveSalesDatabaseAsync(ProtectedFirebirdConnectionProfile profile, CancellationToken ct)
    {
        // With no selected PELRAVEL.DAT location, the fixed default path is read, as for the main profile.
        var path = await profiles.ReadPelravelDatPathAsync(ct) ?? @"C:\OblaRo\PELRAVEL.DAT";
        var pelravel = await _parser.ParseAsync(path, ct);
        // The parser's own Path is preferred over the requested one; whichever is used, its folder
        // anchors relative DBSALE values in file mode.
        return ResolveSalesDatabaseValue(profile.Mode, pelravel.Path ?? path, pelravel.Tags);
    }

    /// <summary>
    /// A "host:path" value gives its path, since the caller keeps its own host and port. A local
    /// value in file mode is taken relative to the PELRAVEL.DAT folder.
    /// </summary>
    public static string ResolveSalesDatabaseValue(string mode, string pelravelDatPath, IReadOnlyDictionary<string, string> tags)
    {
        // Only a STATUS of OFFLINE, compared trimmed and case-insensitively, switches to RDBSALE;
        // a missing or other STATUS keeps DBSALE.
        var offline = string.Equals(tags.GetValueOrDefault("STATUS")?.Trim(), "OFFLINE", StringComparison.OrdinalIgnoreCase);
        // An OFFLINE file with a blank RDBSALE still falls back to DBSALE; for example, STATUS
        // "offline", RDBSALE "" and DBSALE "SALES.FDB" gives "SALES.FDB".
        var value = offline && !string.IsNullOrWhiteSpace(tags.GetValueOrDefault("RDBSALE"))
            ? tags["RDBSALE"] : tags.GetValueOrDefault("DBSALE");
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("PELRAVEL.DAT does not contain the sales database (DBSALE).");
        value = value.Trim();
        // A value that parses as a server path gives only its database part, which is then opened
        // on the profile's own host and port by Connection.
        if (LegacyFirebirdServerPath.TryParse(value) is { } server) return server.Database;
        // For example, with PELRAVEL.DAT at C:\OblaRo\PELRAVEL.DAT, a DBSALE of "data\sales.fdb"
        // in file mode becomes C:\OblaRo\data\sales.fdb; an absolute value keeps its path; other
        // modes pass the trimmed value through unchanged.
        return string.Equals(mode, "file", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFullPath(value, Path.GetDirectoryName(Path.GetFullPath(pelravelDatPath))!)
            : value;
    }

    /// <summary>
    /// Returns at most the 100 highest-numbered orders that match, newest first.
    /// </summary>
    public async Task<IReadOnlyList<FirebirdPurchaseSummary>> ReadAsync(string organizationId, string storeId, string? search, string? searchBy, CancellationToken cancellationToken = default)
    {
        // An empty or null term gives no WHERE clause, so the newest 100 orders are listed
        // whatever searchBy says.
        var term = search?.Trim() ?? "";
        // As for receivings: an unknown search mode matches the number, or the vendor name when the
        // term is not an integer.
        var filter = term.Length == 0 ? "" : (searchBy?.Trim().ToLowerInvariant() ?? "number") switch
        {
            "invoice" => " WHERE NUMINV CONTAINING @text",
            "vendor" when int.TryParse(term, out _) => " WHERE IDVENDOR=@number",
            _ when int.TryParse(term, out _) => " WHERE NUMPUR=@number",
            _ => " WHERE VENDOR CONTAINING @text"
        };
        // Plain read with no lock, in a read transaction on the main database.
        return await ReadMainAsync(organizationId, storeId, async (connection, transaction) =>
        {
            // Only one of the fixed filter literals is interpolated into the SQL; the search term
            // itself is always bound as a parameter.
            await using var command = new FbCommand($"SELECT FIRST 100 NUMPUR,IDVENDOR,VENDOR,DATEX,NUMINV,TTOTAL FROM HPURCHASE{filter} ORDER BY NUMPUR DESC", connection, transaction);
            // The parameters are chosen by looking for the placeholder in the chosen filter; the
            // @number branches are taken only after int.TryParse accepted the term.
            if (filter.Contains("@number", StringComparison.Ordinal)) command.Parameters.AddWithValue("@number", int.Parse(term, CultureInfo.InvariantCulture));
            if (filter.Contains("@text", StringComparison.Ordinal)) command.Parameters.AddWithValue("@text", term);
            var matches = new List<FirebirdPurchaseSummary>();
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                matches.Add(new(Integer(reader, "NUMPUR"), Integer(reader, "IDVENDOR"), FieldText(reader, "VENDOR"), Date(reader, "DATEX"), FieldText(reader, "NUMINV"), Decimal(reader, "TTOTAL")));
            // The cast makes the lambda return IReadOnlyList, which is the T that ReadMainAsync is
            // asked for.
            return (IReadOnlyList<FirebirdPurchaseSummary>)matches;
        }, cancellationToken);
    }

    /// <summary>
    /// Vendor choices for the order form, capped at 10000 rows and sorted by description and then
    /// by ID, so vendors with equal names keep a stable order.
    /// </summary>
    public Task<FirebirdPurchaseReferences> ReadReferencesAsync(string organizationId, string storeId, CancellationToken cancellationToken = default)
        => ReadMainAsync(organizationId, storeId, async (connection, transaction) =>
        {
            var vendors = new List<FirebirdPurchaseReference>();
            await using var command = new FbCommand("SELECT FIRST 10000 ID,DESCRIP FROM VENDOR ORDER BY DESCRIP,ID", connection, transaction);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken)) vendors.Add(new(Integer(reader, "ID"), FieldText(reader, "DESCRIP")));
            return new FirebirdPurchaseReferences(vendors);
        }, cancellationToken);

    /// <summary>
    /// The same item search as receiving (FirebirdStockDocumentService), without its camera-code
    /// fallback.
    /// </summary>
    public async Task<IReadOnlyList<FirebirdPurchaseItem>> SearchItemsAsync(string organizationId, string storeId, string? search, string? searchBy, CancellationToken cancellationToken = default, int? vendorId = null, int? offset = null)
    {
        // The && checks bind before ||, so an empty term returns nothing when an offset is given,
        // or when no positive vendor is given. An empty term with vendor 5 and no offset lists
        // that vendor's items; the same call with offset 20 returns [].
        var term = search?.Trim() ?? "";
        if (offset is not null && term.Length == 0 || term.Length == 0 && vendorId is not > 0) return [];
        // The length limit is checked only after the empty cases, and it applies to the trimmed
        // term.
        if (term.Length > 60) throw new InvalidOperationException("Item search is too long.");
        // The shared receiving search runs in "purchase" mode, and each match is copied into a
        // FirebirdPurchaseItem by Item.
        return await ReadMainAsync(organizationId, storeId, async (connection, transaction) =>
            (IReadOnlyList<FirebirdPurchaseItem>)(await FirebirdStockDocumentService.ReadItemMatchesAsync(connection, transaction, "purchase", term, vendorId, searchBy, cancellationToken, offset)).Select(Item).ToArray(),
            cancellationToken);
    }

    public Task<IReadOnlyList<FirebirdPurchaseItem>> ReadVendorItemsAsync(string organizationId, string storeId, int vendorId, CancellationToken cancellationToken = default)
    {
        // Checked here because SearchItemsAsync would quietly return an empty list for an empty
        // term and a non-positive vendor.
        if (vendorId <= 0) throw new InvalidOperationException("Choose the vendor.");
        return SearchItemsAsync(organizationId, storeId, null, null, cancellationToken, vendorId);
    }

    /// <summary>
    /// The vendor's items with what sold of each between the dates (DETSALE.CANT in the sales
    /// database); the suggestion is what sold beyond the stock on hand, at least nothing.
    /// </summary>
    public async Task<IReadOnlyList<FirebirdPurchaseSuggestion>> ReadSalesSuggestionsAsync(string organizationId, string storeId, int vendorId, DateOnly dateFrom, DateOnly dateTo, CancellationToken cancellationToken = default)
    {
        // Equal dates are allowed and cover a single day.
        if (dateTo < dateFrom) throw new InvalidOperationException("The end date is before the start date.");
        // Items come from a main-database transaction and sales from a separate sales-database
        // transaction, so the two reads are not one snapshot.
        var items = await ReadVendorItemsAsync(organizationId, storeId, vendorId, cancellationToken);
        var sold = await ReadSalesAsync(organizationId, storeId, async (connection, transaction) =>
        {
            var values = new Dictionary<int, decimal>();
            // BETWEEN includes both end dates. The vendor filter uses the vendor stored on each
            // DETSALE row, and quantities are summed per item ID.
            await using var command = new FbCommand("SELECT D.ID,SUM(D.CANT) SOLD FROM DETSALE D WHERE D.VENDOR=@vendorId AND D.XDATE BETWEEN @dateFrom AND @dateTo GROUP BY D.ID", connection, transaction);
            command.Parameters.AddWithValue("@vendorId", vendorId);
            // Both bounds are sent as DATE values taken at midnight, so only the calendar day
            // takes part in the comparison.
            command.Parameters.Add(new FbParameter("@dateFrom", FbDbType.Date) { Value = dateFrom.ToDateTime(TimeOnly.MinValue) });
            command.Parameters.Add(new FbParameter("@dateTo", FbDbType.Date) { Value = dateTo.ToDateTime(TimeOnly.MinValue) });
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken)) values[Integer(reader, "ID")] = Decimal(reader, "SOLD");
            return values;
        }, cancellationToken);
        // Sales for items outside the vendor list are dropped. For example, 12 sold with 5 on hand
        // suggests 7, while 3 sold with 5 on hand suggests 0. An item with no sales and -2 on hand
        // suggests 2.
        return items.Select(item => new FirebirdPurchaseSuggestion(item, sold.GetValueOrDefault(item.Id), Math.Max(0, sold.GetValueOrDefault(item.Id) - item.OnHand))).ToArray();
    }

    public async Task<FirebirdPurchaseSalesHistory> ReadSalesHistoryAsync(string organizationId, string storeId, int itemId, CancellationToken cancellationToken = default)
    {
        if (itemId <= 0) throw new InvalidOperationException("Select a saved item.");
        // Uses the local clock of this process, not the database server's date.
        var today = DateOnly.FromDateTime(DateTime.Today);
        // Set inside the lambda so the result can report which sales database file the figures
        // came from.
        string source = "";
        var sold = await ReadSalesAsync(organizationId, storeId, async (connection, transaction) =>
        {
            source = connection.Database;
            // Each period gives one output column in this order, and the all-time SOLD column
            // comes last; the indexes used below depend on this order.
            var periods = new[] { 7, 15, 21, 30, 45, 60 };
            // Builds, for example, COALESCE(SUM(CASE WHEN D.XDATE>@d7 THEN D.CANT ELSE 0 END),0)
            // D7 for each period, all in one pass over the item's DETSALE rows.
            await using var command = new FbCommand("SELECT " + string.Join(",", periods.Select(days => $"COALESCE(SUM(CASE WHEN D.XDATE>@d{days} THEN D.CANT ELSE 0 END),0) D{days}")) + ",COALESCE(SUM(D.CANT),0) SOLD FROM DETSALE D WHERE D.ID=@itemId", connection, transaction);
            command.Parameters.AddWithValue("@itemId", itemId);
            // Each cut-off is today minus the period with a strict greater-than. If today is day
            // 10, @d7 is day 3, and rows from day 4 onward count toward D7.
            foreach (var days in periods) command.Parameters.Add(new FbParameter($"@d{days}", FbDbType.Date) { Value = today.AddDays(-days).ToDateTime(TimeOnly.MinValue) });
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // An aggregate without GROUP BY always returns exactly one row, even when no rows
            // match, so the result of ReadAsync is not checked.
            await reader.ReadAsync(cancellationToken);
            // Every column is converted in order to decimal, and NULL becomes 0, which gives seven
            // values.
            return Enumerable.Range(0, reader.FieldCount).Select(index => reader.IsDBNull(index) ? 0m : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture)).ToArray();
        }, cancellationToken);
        // Indexes 0 to 5 are the 7, 15, 21, 30, 45 and 60 day sums, and index 6 is the all-time
        // total.
        return new(sold[0], sold[1], sold[2], sold[3], sold[4], sold[5], sold[6], source);
    }

    /// <summary>
    /// The row is read without a lock; its Checksum is what the caller sends back as
    /// ExpectedChecksum when saving or deleting.
    /// </summary>
    public async Task<FirebirdPurchaseDocument> ReadOneAsync(string organizationId, string storeId, int purchaseNumber, CancellationToken cancellationToken = default)
    {
        if (purchaseNumber <= 0) throw new InvalidOperationException("Select a valid purchase order.");
        return await ReadMainAsync(organizationId, storeId, async (connection, transaction) =>
            await ReadDocumentAsync(connection, transaction, purchaseNumber, false, cancellationToken)
                ?? throw new InvalidOperationException("The selected HPURCHASE record no longer exists in Firebird."), cancellationToken);
    }

    /// <summary>
    /// A purchase order moves no stock: its header and lines are written, and an existing order
    /// is rewritten only while it still matches the checksum the caller read.
    /// </summary>
    public async Task<FirebirdPurchaseDocument> SaveAsync(string organizationId, string storeId, FirebirdPurchaseDocument input, CancellationToken cancellationToken = default)
    {
        // Validation and recalculation happen before any connection opens, so bad input never
        // reaches the database.
        var value = Normalize(input);
        return await WriteAsync(organizationId, storeId, async (connection, transaction) =>
        {
            // The vendor is checked inside the write transaction, so a vendor deleted since the
            // form loaded stops the save.
            await using (var vendor = new FbCommand("SELECT FIRST 1 ID FROM VENDOR WHERE ID=@id", connection, transaction))
            {
                vendor.Parameters.AddWithValue("@id", value.VendorId);
                if (await vendor.ExecuteScalarAsync(cancellationToken) is null) throw new InvalidOperationException("The selected vendor no longer exists in Firebird VENDOR.");
            }
            // A positive number edits that order; otherwise AUTOSEQ reserves the next number
            // inside this same transaction.
            var number = value.PurchaseNumber is > 0 ? value.PurchaseNumber.Value : await NextNumberAsync(connection, transaction, cancellationToken);
            // The header is locked only when editing, so a competing NoWait writer on the same
            // order fails at once instead of waiting.
            var current = await ReadDocumentAsync(connection, transaction, number, value.PurchaseNumber is > 0, cancellationToken);
            if (value.PurchaseNumber is > 0 && current is null) throw new InvalidOperationException("The selected HPURCHASE record no longer exists in Firebird.");
            // Skipped for a new order or a blank expected checksum; otherwise the stored document
            // must hash to exactly what the caller read.
            EnsureNotChanged(current, value.ExpectedChecksum);
            value = value with { PurchaseNumber = number };
            // Lines are replaced wholesale rather than matched one by one; because this runs in
            // the same transaction, any later failure rolls back the delete too.
            if (current is not null) await ExecuteAsync(connection, transaction, "DELETE FROM DPURCHASE WHERE NUMPUR=@number", number, cancellationToken);
            // INSERT or UPDATE is chosen by whether a header with this number was found, not by
            // whether the input carried a number.
            await using (var header = new FbCommand(current is null
                ? "INSERT INTO HPURCHASE (NUMPUR,IDVENDOR,VENDOR,DATEX,NUMINV,TCOST,TSALE,TAXCOST,TTAX,TDISCOUNT,TTOTAL,NUSER) VALUES (@number,@idvendor,@vendor,@datex,@numinv,@tcost,@tsale,@taxcost,@ttax,@tdiscount,@ttotal,@nuser)"
                : "UPDATE HPURCHASE SET IDVENDOR=@idvendor,VENDOR=@vendor,DATEX=@datex,NUMINV=@numinv,TCOST=@tcost,TSALE=@tsale,TAXCOST=@taxcost,TTAX=@ttax,TDISCOUNT=@tdiscount,TTOTAL=@ttotal,NUSER=@nuser WHERE NUMPUR=@number", connection, transaction))
            {
                header.Parameters.AddWithValue("@number", number);
                header.Parameters.AddWithValue("@idvendor", value.VendorId);
                header.Parameters.AddWithValue("@vendor", value.Vendor);
                // Date is non-null here because Normalize rejects a missing date.
                header.Parameters.Add(new FbParameter("@datex", FbDbType.Date) { Value = value.Date!.Value.ToDateTime(TimeOnly.MinValue) });
                header.Parameters.AddWithValue("@numinv", value.Invoice);
                header.Parameters.AddWithValue("@tcost", value.CostTotal);
                header.Parameters.AddWithValue("@tsale", value.SaleTotal);
                header.Parameters.AddWithValue("@taxcost", value.TaxCost);
                header.Parameters.AddWithValue("@ttax", value.Tax);
                header.Parameters.AddWithValue("@tdiscount", value.Discount);
                header.Parameters.AddWithValue("@ttotal", value.Total);
                header.Parameters.AddWithValue("@nuser", value.UserId);
                // Any count other than one throws, and RunAsync then rolls back the whole save.
                if (await header.ExecuteNonQueryAsync(cancellationToken) != 1) throw new InvalidOperationException("Firebird did not write exactly one HPURCHASE record.");
            }
            // The lines are inserted in Normalize's order, and the header totals written above
            // were summed from exactly these lines.
            foreach (var line in value.Lines)
            {
                await using var command = new FbCommand("INSERT INTO DPURCHASE (NUMPUR,NUMPO,IDITEM,BARCODE,DESCRIP,TYPEDOC,QTYPO,QTY,RQTY,COST,MG,PRICE,COSTEXT,PRICEEXT,TAXTABLE,DPTO,SECTION,IDVENDOR,NUSER,TAXVALUE,UNIT,DATEX,TIMEX,TCOST,TTAX,TTOTAL,TDISCOUNT) VALUES (@number,@numpo,@iditem,@barcode,@descrip,@typedoc,@qtypo,@qty,@rqty,@cost,@mg,@price,@costext,@priceext,@taxtable,@dpto,@section,@idvendor,@nuser,@taxvalue,@unit,@datex,@timex,@tcost,@ttax,@ttotal,@tdiscount)", connection, transaction);
                // The line's vendor and user come from the header, and @timex is the current local
                // time as HH:mm:ss text. The TCOST, TTAX and TTOTAL columns hold the case cost,
                // line tax and line total.
                foreach (var (name, parameter) in new (string, object)[] {
                    ("@number", number), ("@numpo", line.PurchaseOrderNumber), ("@iditem", line.ItemId), ("@barcode", line.Barcode), ("@descrip", line.Description),
                    ("@typedoc", line.DocumentType), ("@qtypo", line.OrderedQuantity), ("@qty", line.Quantity), ("@rqty", line.ReceivedQuantity), ("@cost", line.UnitCost),
                    ("@mg", line.MarkupPercent), ("@price", line.PriceEach), ("@costext", line.CostExtended), ("@priceext", line.PriceExtended), ("@taxtable", line.TaxTable),
                    ("@dpto", line.DepartmentId), ("@section", line.SectionId), ("@idvendor", value.VendorId), ("@nuser", value.UserId), ("@taxvalue", line.TaxValue),
                    ("@unit", line.UnitFactor), ("@timex", DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)), ("@tcost", line.CaseCost),
                    ("@ttax", line.LineTax), ("@ttotal", line.TotalExtended), ("@tdiscount", line.Discount) })
                    command.Parameters.AddWithValue(name, parameter);
                // Added on its own so the date is sent with an explicit DATE type rather than one
                // inferred by AddWithValue.
                command.Parameters.Add(new FbParameter("@datex", FbDbType.Date) { Value = value.Date!.Value.ToDateTime(TimeOnly.MinValue) });
                // The inserted row count is not checked for lines.
                await command.ExecuteNonQueryAsync(cancellationToken);
            }
            // The order is read back in the same transaction so the result carries the joined item
            // fields and a fresh checksum for the next save.
            return await ReadDocumentAsync(connection, transaction, number, false, cancellationToken)
                ?? throw new InvalidOperationException("Firebird did not return the purchase order after saving.");
        }, cancellationToken);
    }

    public Task DeleteAsync(string organizationId, string storeId, int purchaseNumber, FirebirdPurchaseDeleteRequest input, CancellationToken cancellationToken = default)
    {
        if (purchaseNumber <= 0) throw new InvalidOperationException("Select a valid purchase order.");
        return WriteAsync(organizationId, storeId, async (connection, transaction) =>
        {
            // Locked so no other NoWait writer can change the order between the checksum check and
            // the deletes.
            var current = await ReadDocumentAsync(connection, transaction, purchaseNumber, true, cancellationToken)
                ?? throw new InvalidOperationException("The selected HPURCHASE record no longer exists in Firebird.");
            EnsureNotChanged(current, input.ExpectedChecksum);
            // Lines go first, then the header, all inside one transaction.
            await ExecuteAsync(connection, transaction, "DELETE FROM DPURCHASE WHERE NUMPUR=@number", purchaseNumber, cancellationToken);
            if (await ExecuteAsync(connection, transaction, "DELETE FROM HPURCHASE WHERE NUMPUR=@number", purchaseNumber, cancellationToken) != 1)
                throw new InvalidOperationException("Firebird did not delete exactly one HPURCHASE record.");
            // The value is discarded; it only gives WriteAsync a T.
            return true;
        }, cancellationToken);
    }

    internal static FirebirdPurchaseDocument Normalize(FirebirdPurchaseDocument input)
    {
        if (input.VendorId <= 0) throw new InvalidOperationException("Choose the vendor.");
        if (input.Date is null) throw new InvalidOperationException("Choose the purchase order date.");
        // Rows with neither an item nor a barcode are dropped as empty grid rows, while a row with
        // a barcode but no valid item reaches NormalizeLine and throws.
        var lines = input.Lines.Where(line => line.ItemId > 0 || !string.IsNullOrWhiteSpace(line.Barcode)).Select(NormalizeLine).ToArray();
        if (lines.Length == 0) throw new InvalidOperationException("Add at least one item to the detail grid.");
        // Checked after rounding, so a quantity of 0.004 rounds to 0 and is rejected.
        if (lines.Any(line => line.Quantity <= 0)) throw new InvalidOperationException("Every detail line needs a quantity greater than zero.");
        // Header totals are always recomputed from the normalized lines, and any totals the caller
        // sent are ignored. Checksum is cleared because only a read-back document has one.
        return input with
        {
            Vendor = Text(input.Vendor, 35, "Vendor"),
            Invoice = Text(input.Invoice, 20, "Invoice"),
            Lines = lines,
            CostTotal = Money(lines.Sum(line => line.CaseCost * line.Quantity)),
            SaleTotal = Money(lines.Sum(line => line.PriceEach * line.Quantity * line.UnitFactor)),
            TaxCost = Money(lines.Sum(line => line.TaxValue * line.Quantity * line.UnitFactor)),
            Tax = Money(lines.Sum(line => line.LineTax)),
            Discount = Money(lines.Sum(line => line.Discount)),
            Total = Money(lines.Sum(line => line.TotalExtended)),
            ExpectedChecksum = input.ExpectedChecksum?.Trim() ?? "",
            Checksum = ""
        };
    }

    /// <summary>
    /// Quantities are cases of UnitFactor eaches, costed as on receiving: tax on the discounted
    /// case cost, the markup over the unit cost.
    /// </summary>
    private static FirebirdPurchaseLine NormalizeLine(FirebirdPurchaseLine input)
    {
        // Throws for the whole document, so a single bad row stops the save.
        if (input.ItemId <= 0) throw new InvalidOperationException("Choose a valid Firebird item in every row.");
        // A factor of zero or less means single units (1); other factors are rounded to two
        // places.
        var factor = input.UnitFactor <= 0 ? 1 : Math.Round(input.UnitFactor, 2, MidpointRounding.AwayFromZero);
        // Negative costs, prices, quantities and discounts are clamped to zero rather than
        // rejected.
        var unitCost = Money(Math.Max(0, input.UnitCost));
        var price = Money(Math.Max(0, input.PriceEach));
        var quantity = Math.Round(Math.Max(0, input.Quantity), 2, MidpointRounding.AwayFromZero);
        var discount = Money(Math.Max(0, input.Discount));
        // For example, a unit cost of 2.00 with factor 12 gives a case cost of 24.00.
        var caseCost = Money(unitCost * factor);
        // The discount applies per case and the net cannot fall below zero; a 24.00 case with a
        // 30.00 discount nets 0.
        var netCase = Math.Max(0, caseCost - discount);
        // TaxRate is a multiplier such as 1.07, and any value of 1 or less is treated as untaxed.
        var tax = input.TaxRate > 1 ? input.TaxRate : 1;
        // With net case 24.00, rate 1.07 and 3 cases, this gives (25.68 - 24.00) * 3 = 5.04.
        var lineTax = Money((netCase * tax - netCase) * quantity);
        // In the same example with price 3.00, this gives Measure "12/1", ReceivedQuantity 36,
        // MarkupPercent 50.00, TaxValue 0.14, CostExtended 6.00 and TotalExtended 77.04;
        // OrderedQuantity is always set equal to Quantity.
        return input with
        {
            Barcode = Text(input.Barcode, 16, "UPC"),
            Description = FirebirdDocumentDescription.Normalize(input.Description),
            DocumentType = string.IsNullOrWhiteSpace(input.DocumentType) ? "INV" : Text(input.DocumentType, 3, "Document type"),
            UnitFactor = factor,
            Measure = $"{factor:0.##}/1",
            UnitCost = unitCost,
            CaseCost = caseCost,
            PriceEach = price,
            Quantity = quantity,
            OrderedQuantity = quantity,
            ReceivedQuantity = Money(quantity * factor),
            MarkupPercent = unitCost == 0 ? 0 : Money(price / unitCost * 100 - 100),
            TaxRate = tax,
            TaxValue = Money(unitCost * tax - unitCost),
            LineTax = lineTax,
            CostExtended = Money(unitCost * quantity),
            PriceExtended = Money(price * quantity),
            TotalExtended = Money(netCase * quantity + lineTax),
            Discount = discount
        };
    }

    /// <summary>
    /// Returns null when no header exists. withLock adds WITH LOCK to the header select, so it must
    /// only be used inside a write transaction.
    /// </summary>
    private static async Task<FirebirdPurchaseDocument?> ReadDocumentAsync(FbConnection connection, FbTransaction transaction, int number, bool withLock, CancellationToken cancellationToken)
    {
        FirebirdPurchaseDocument? value;
        await using (var command = new FbCommand("SELECT FIRST 1 NUMPUR,IDVENDOR,VENDOR,DATEX,NUMINV,TCOST,TSALE,TAXCOST,TTAX,TDISCOUNT,TTOTAL,NUSER FROM HPURCHASE WHERE NUMPUR=@number" + (withLock ? " WITH LOCK" : ""), connection, transaction))
        {
            command.Parameters.AddWithValue("@number", number);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            value = await reader.ReadAsync(cancellationToken) ? new FirebirdPurchaseDocument
            {
                PurchaseNumber = number, VendorId = Integer(reader, "IDVENDOR"), Vendor = FieldText(reader, "VENDOR"), Date = Date(reader, "DATEX"),
                Invoice = FieldText(reader, "NUMINV"), CostTotal = Decimal(reader, "TCOST"), SaleTotal = Decimal(reader, "TSALE"), TaxCost = Decimal(reader, "TAXCOST"),
                Tax = Decimal(reader, "TTAX"), Discount = Decimal(reader, "TDISCOUNT"), Total = Decimal(reader, "TTOTAL"), UserId = Integer(reader, "NUSER")
            } : null;
        }
        // With no header row, the lines are not read at all.
        if (value is null) return null;
        var lines = new List<FirebirdPurchaseLine>();
        // The LEFT JOINs keep lines whose item or balance row is gone; CASEQTY then falls back to
        // the line's UNIT and the other joined values to 0. The ORDER BY keeps the checksum stable
        // between reads.
        await using (var command = new FbCommand("""
SELECT d.NUMPO,d.IDITEM,d.BARCODE,d.DESCRIP,d.TYPEDOC,d.QTYPO,d.QTY,d.RQTY,d.COST,d.MG,d.PRICE,d.COSTEXT,d.PRICEEXT,d.TAXTABLE,d.DPTO,d.SECTION,
  d.IDVENDOR,d.NUSER,d.TAXVALUE,d.UNIT,d.TCOST,d.TTAX,d.TTOTAL,d.TDISCOUNT,COALESCE(i.CASEQTY,d.UNIT) CASEQTY,COALESCE(i.ORDER_POINT,0) ORDER_POINT,
  COALESCE(i.MINONHAND,0) MINONHAND,COALESCE(i.MAXONHAND,0) MAXONHAND,COALESCE(b.BALANCE,0) ONHAND
FROM DPURCHASE d LEFT JOIN ITEMS i ON i.ID=d.IDITEM LEFT JOIN ITEMS_BAL b ON b.ID=d.IDITEM
WHERE d.NUMPUR=@number ORDER BY d.IDITEM,d.BARCODE
""", connection, transaction))
        {
            command.Parameters.AddWithValue("@number", number);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // TaxRate is rebuilt from the stored values; for example, COST 2.00 and TAXVALUE 0.14
            // give 1.07, and a zero COST gives 1.
            while (await reader.ReadAsync(cancellationToken))
                lines.Add(new FirebirdPurchaseLine
                {
                    PurchaseOrderNumber = Integer(reader, "NUMPO"), ItemId = Integer(reader, "IDITEM"), Barcode = FieldText(reader, "BARCODE"), Description = FieldText(reader, "DESCRIP"),
                    DocumentType = FieldText(reader, "TYPEDOC"), OrderedQuantity = Decimal(reader, "QTYPO"), Quantity = Decimal(reader, "QTY"), ReceivedQuantity = Decimal(reader, "RQTY"),
                    UnitCost = Decimal(reader, "COST"), MarkupPercent = Decimal(reader, "MG"), PriceEach = Decimal(reader, "PRICE"), CostExtended = Decimal(reader, "COSTEXT"),
                    PriceExtended = Decimal(reader, "PRICEEXT"), TaxTable = Integer(reader, "TAXTABLE"), DepartmentId = Integer(reader, "DPTO"), SectionId = Integer(reader, "SECTION"),
                    VendorId = Integer(reader, "IDVENDOR"), UserId = Integer(reader, "NUSER"), TaxValue = Decimal(reader, "TAXVALUE"), UnitFactor = Decimal(reader, "UNIT"),
                    CaseCost = Decimal(reader, "TCOST"), LineTax = Decimal(reader, "TTAX"), TotalExtended = Decimal(reader, "TTOTAL"), Discount = Decimal(reader, "TDISCOUNT"),
                    TaxRate = Decimal(reader, "COST") == 0 ? 1 : 1 + Decimal(reader, "TAXVALUE") / Decimal(reader, "COST"), CaseQuantity = Decimal(reader, "CASEQTY"),
                    Measure = Decimal(reader, "UNIT").ToString("0.##", CultureInfo.InvariantCulture) + "/1", OrderPoint = Decimal(reader, "ORDER_POINT"),
                    MinimumOnHand = Decimal(reader, "MINONHAND"), MaximumOnHand = Decimal(reader, "MAXONHAND"), OnHand = Decimal(reader, "ONHAND")
                });
        }
        value = value with { Lines = lines };
        // The checksum covers the joined ITEMS and ITEMS_BAL values as well, so a change to an
        // item's balance alone also makes a saved checksum stale.
        return value with { Checksum = ComputeChecksum(value) };
    }

    /// <summary>
    /// Hashes the JSON form of the whole record with both checksum fields blanked and gives
    /// lowercase hex, so adding or renaming a record property changes every checksum.
    /// </summary>
    internal static string ComputeChecksum(FirebirdPurchaseDocument value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value with { Checksum = "", ExpectedChecksum = "" })))).ToLowerInvariant();

    private static void EnsureNotChanged(FirebirdPurchaseDocument? current, string? expectedChecksum)
    {
        // Compared ordinally after trimming, so an expected checksum in uppercase hex will not
        // match.
        if (current is not null && !string.IsNullOrWhiteSpace(expectedChecksum) && !string.Equals(current.Checksum, expectedChecksum.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("The purchase order changed in Firebird. Reopen it before saving.");
    }

    /// <summary>
    /// The procedure's first output value is taken as the new number, and its absence throws.
    /// </summary>
    private static async Task<int> NextNumberAsync(FbConnection connection, FbTransaction transaction, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand("EXECUTE PROCEDURE AUTOSEQ('HPURCHASE')", connection, transaction);
        var value = await command.ExecuteScalarAsync(cancellationToken);
        if (value is null or DBNull) throw new InvalidOperationException("Firebird AUTOSEQ did not reserve a purchase order number.");
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns the affected row count, which DeleteAsync uses to confirm that exactly one header
    /// was removed.
    /// </summary>
    private static async Task<int> ExecuteAsync(FbConnection connection, FbTransaction transaction, string sql, int number, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@number", number);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Positional mapping, so the argument order must follow FirebirdPurchaseItem's constructor.
    /// </summary>
    private static FirebirdPurchaseItem Item(FirebirdStockDocumentItem item) => new(item.Id, item.Barcode, item.Description, item.Cost, item.Price, item.VatPrice,
        item.TaxTable, item.TaxRate, item.DepartmentId, item.SectionId, item.VendorId, item.CaseQuantity, item.OrderPoint, item.MinimumOnHand, item.MaximumOnHand, item.OnHand, item.Reference);

    /// <summary>
    /// The profile is looked up on every call, and the lambda runs against the profile's main
    /// database.
    /// </summary>
    internal async Task<T> ReadMainAsync<T>(string organizationId, string storeId, Func<FbConnection, FbTransaction, Task<T>> read, CancellationToken cancellationToken)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        return await RunAsync(Connection(profile, profile.Database), FbTransactionBehavior.Read, read, cancellationToken);
    }

    internal async Task<T> ReadSalesAsync<T>(string organizationId, string storeId, Func<FbConnection, FbTransaction, Task<T>> read, CancellationToken cancellationToken)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        // Same host, port, credentials and charset as the main profile, with the database path
        // swapped for the sales one.
        return await RunAsync(Connection(profile, await ResolveSalesDatabaseAsync(profile, cancellationToken)), FbTransactionBehavior.Read, read, cancellationToken);
    }

    /// <summary>
    /// Writes are serialized in this process; other writers are stopped by the NoWait row locks.
    /// </summary>
    private async Task<T> WriteAsync<T>(string organizationId, string storeId, Func<FbConnection, FbTransaction, Task<T>> write, CancellationToken cancellationToken)
    {
        // If cancellation happens while waiting, this throws before the try, so Release runs only
        // after the gate was really taken.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            // The profile lookup happens inside the gate, so it is part of the serialized section.
            return await RunAsync(Connection(profile, profile.Database), FbTransactionBehavior.Write, write, cancellationToken);
        }
        finally { _gate.Release(); }
    }

    private static async Task<T> RunAsync<T>(string connectionString, FbTransactionBehavior behavior, Func<FbConnection, FbTransaction, Task<T>> work, CancellationToken cancellationToken)
    {
        await using var connection = new FbConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        // Concurrency gives a snapshot of the database, NoWait makes lock conflicts fail at once,
        // and behavior adds the read or write mode.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | behavior }, cancellationToken);
        try
        {
            var result = await work(connection, transaction);
            // Read transactions are committed too, which ends them normally.
            await transaction.CommitAsync(cancellationToken);
            return result;
        }
        catch
        {
            // Uses CancellationToken.None so the rollback still runs after a cancellation; a
            // rollback failure is swallowed so the original exception is the one rethrown.
            try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    /// <summary>
    /// With Pooling off, every RunAsync opens and closes a real connection. NoDatabaseTriggers
    /// stops database-level triggers from firing for these connections, and the timeout is 15
    /// seconds.
    /// </summary>
    private static string Connection(ProtectedFirebirdConnectionProfile profile, string database) => new FbConnectionStringBuilder
    {
        Database = database, DataSource = profile.Host, Port = profile.Port, UserID = profile.User, Password = profile.Password,
        Charset = profile.Charset, Dialect = 3, Pooling = false, NoDatabaseTriggers = true, ConnectionTimeout = 15, ServerType = FbServerType.Default
    }.ConnectionString;

    /// <summary>
    /// Clamps to plus or minus 99,999,999,999.99 and then rounds half away from zero, so 2.345
    /// becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Money(decimal value) => decimal.Round(Math.Clamp(value, -99999999999.99m, 99999999999.99m), 2, MidpointRounding.AwayFromZero);

    private static string Text(string? value, int maximum, string label)
    {
        // Null becomes "", and the text is trimmed and uppercased before the length check, so "
        // acme " is stored as "ACME".
        var text = value?.Trim().ToUpperInvariant() ?? "";
        return text.Length > maximum ? throw new InvalidOperationException(label + " is too long.") : text;
    }

    /// <summary>
    /// NULL reads as "", and trailing spaces are trimmed so padded values come back without their
    /// padding.
    /// </summary>
    private static string FieldText(DbDataReader reader, string name) => reader.IsDBNull(reader.GetOrdinal(name)) ? "" : Convert.ToString(reader[name], CultureInfo.InvariantCulture)?.TrimEnd() ?? "";

    /// <summary>
    /// NULL reads as 0 here and as 0m in Decimal, so missing values cannot be told apart from real
    /// zeros.
    /// </summary>
    private static int Integer(DbDataReader reader, string name) => reader.IsDBNull(reader.GetOrdinal(name)) ? 0 : Convert.ToInt32(reader[name], CultureInfo.InvariantCulture);

    private static decimal Decimal(DbDataReader reader, string name) => reader.IsDBNull(reader.GetOrdinal(name)) ? 0m : Convert.ToDecimal(reader[name], CultureInfo.InvariantCulture);

    /// <summary>
    /// NULL stays null, and any time part of the value is dropped.
    /// </summary>
    private static DateOnly? Date(DbDataReader reader, string name) => reader.IsDBNull(reader.GetOrdinal(name)) ? null : DateOnly.FromDateTime(Convert.ToDateTime(reader[name], CultureInfo.InvariantCulture));
}
