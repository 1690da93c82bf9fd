/*
 * Reads, saves and deletes receiving and return stock documents, each kept as a header row and
 * detail rows in a store's Firebird database, and searches the item catalog and purchase orders
 * that feed them. Public calls that reach the database first resolve the store's connection
 * profile, open an unpooled connection, check the expected tables and columns, and do all their
 * work in one transaction that they commit or roll back themselves. Saves and deletes pass through
 * one in-process gate and a NoWait write transaction. They reverse the stock of the stored lines,
 * rewrite or remove the rows, apply stock for the new lines through stored procedures, and reject
 * the write when the document's checksum no longer matches the one the client read. Normalize and
 * NormalizeLine derive every line and header amount before anything is written, and
 * ComputeChecksum produces the concurrency token returned with each document read.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// The profile store supplies Firebird connection details per organization and store, and the
/// options supply the command timeout. The write gate lives on the instance, so saves and deletes
/// are serialized only among callers that share the same instance.
/// </summary>
public sealed class FirebirdStockDocumentService(
    FirebirdConnectionProfileStore profiles,
    IOptions<EdgeOptions> options)
{
    /// <summary>
    /// Options are read once, at construction. BuildConnection then takes the command timeout from
    /// this snapshot for every connection it builds.
    /// </summary>
    private readonly EdgeOptions _options = options.Value;
    /// <summary>
    /// Initial and maximum count of 1, so only one SaveAsync or DeleteAsync body runs at a time on
    /// this instance. Read methods never wait on it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Header columns shared by HRECEIVING and HRETURN, without the kind-specific number column,
    /// which callers prepend. This order drives the INSERT column list, the UPDATE SET list and the
    /// header SELECT. Each name needs a lower-cased parameter of the same name in
    /// AddHeaderParameters.
    /// </summary>
    private static readonly string[] HeaderFields = [
        "IDVENDOR","VENDOR","NUMPO","DATEX","TAXCOST","TCOST","TSALE","NUSER",
        "NUMINV","TTOTAL","TTAX","TDISCOUNT"];
    /// <summary>
    /// Detail columns shared by DRECEIVING, DRETURN and the DPURCHASE schema check. InsertLineAsync
    /// binds one lower-cased parameter per name, so any column added here needs a matching
    /// parameter there.
    /// </summary>
    private static readonly string[] DetailFields = [
        "NUMPO","IDITEM","BARCODE","DESCRIP","TYPEDOC","QTYPO","QTY","RQTY","COST","MG",
        "PRICE","COSTEXT","PRICEEXT","TAXTABLE","DPTO","SECTION","IDVENDOR","NUSER",
        "TAXVALUE","UNIT","DATEX","TIMEX","TCOST","TTAX","TTOTAL","TDISCOUNT"];
    /// <summary>
    /// Maximum number of header rows ReadAsync returns for receivings. It is interpolated into the
    /// SELECT FIRST clause.
    /// </summary>
    internal const int ReceivingListLimit = 100;
    /// <summary>
    /// Maximum number of header rows ReadAsync returns for returns. It currently equals the
    /// receiving limit but is chosen separately by kind.
    /// </summary>
    internal const int ReturnListLimit = 100;
    /// <summary>
    /// The tax multiplier sums only the tax slots enabled on the item, each using the rate from
    /// TAXTABLE row 1. Example: TAX1 and TAX3 at 7 and 3 give 1.10. A missing TAXTABLE row yields
    /// 1.
    /// </summary>
    private const string TaxRateSql = "(1 + (CASE WHEN COALESCE(i.TAX1,0) <> 0 THEN COALESCE(t.VALUETAX1,0) ELSE 0 END + CASE WHEN COALESCE(i.TAX2,0) <> 0 THEN COALESCE(t.VALUETAX2,0) ELSE 0 END + CASE WHEN COALESCE(i.TAX3,0) <> 0 THEN COALESCE(t.VALUETAX3,0) ELSE 0 END + CASE WHEN COALESCE(i.TAX4,0) <> 0 THEN COALESCE(t.VALUETAX4,0) ELSE 0 END + CASE WHEN COALESCE(i.TAX5,0) <> 0 THEN COALESCE(t.VALUETAX5,0) ELSE 0 END) / 100.0)";

    /// <summary>
    /// Builds the catalog search statement. Without an offset, it reads up to 50 matches straight
    /// from ITEMS, with the filter inline. With an offset, an inner query pages matching item ids
    /// under the same filter and order, and the outer query joins ITEMS back by id. Its WHERE
    /// placeholder then becomes empty, because the inner query has already filtered. The parameter
    /// names the filter refers to are bound later by FirebirdDocumentItemSearch.AddParameters.
    /// </summary>
    internal static string BuildItemSearchSql(
        string searchBy,
        int wordCount,
        bool filterVendor = false,
        int? offset = null,
        int alternativeCount = 0,
        string active = "1=1")
    {
        // The word count and alternative count decide how many numbered parameters the filter
        // references. The caller must later bind the same words and padding, or the statement will
        // reference unbound parameters.
        var where = FirebirdDocumentItemSearch.BuildWhere(searchBy, wordCount, alternativeCount);
        // "1=1" is the no-filter default. Any other predicate, such as the soft-delete filter, is
        // ANDed after the base filter is parenthesised, so any OR inside the base filter stays
        // grouped.
        if (active != "1=1") where = $"({where}) AND {active}";
        // @vendorId is bound by the caller only when vendorId is positive, which is exactly when
        // filterVendor is passed as true.
        if (filterVendor) where = $"({where}) AND i.VENDOR=@vendorId";
        // BuildOrder may return an empty string. In the unpaged case the statement then has no
        // ORDER BY at all.
        var order = FirebirdDocumentItemSearch.BuildOrder(searchBy, alternativeCount);
        // SKIP/FIRST without ORDER BY would return arbitrary pages, so a deterministic order is
        // forced whenever an offset is given.
        if (offset is not null && order.Length == 0) order = "i.DESCRIP,i.ID";
        // The same order clause is reused in both the inner paging query and the outer joined
        // query, so the joined rows come back in the paged order.
        var orderClause = order.Length == 0 ? "" : $"ORDER BY {order}";
        // Paging is over immutable ITEMS.ID values, then full-shape rows are
        // joined back in the exact match order. Limit is LIMIT + 1 for "has more".
        var source = offset is null
            ? "ITEMS i"
            : $"(SELECT FIRST 26 SKIP {Math.Max(0, offset.Value)} i.ID FROM ITEMS i WHERE {where} {orderClause}) matched JOIN ITEMS i ON i.ID=matched.ID";
        // The placeholders are replaced textually, not interpolated, so the tax expression and
        // paging subquery are inserted as plain SQL. Example: offset 50 gives an inner FIRST 26
        // SKIP 50 over matching ids and an outer FIRST 26. A negative offset is clamped to SKIP 0.
        return """
SELECT FIRST {{SOURCE_LIMIT}} i.ID,i.BARCODE,i.DESCRIP,i.COST,i.PRICE1,i.VPRICE1,i.TAX_TABLE,
  i.DPTO,i.SECTION,i.VENDOR,i.CASEQTY,i.ORDER_POINT,i.MINONHAND,i.MAXONHAND,i.REFERENCE,
  COALESCE(i.CASECOST,i.COST * CASE WHEN i.CASEQTY>0 THEN i.CASEQTY ELSE 1 END) PREVIOUSCASECOST,
  COALESCE(b.BALANCE,0) ONHAND,{{TAXRATE}} TAXRATE
FROM {{SOURCE}}
LEFT JOIN ITEMS_BAL b ON b.ID=i.ID
LEFT JOIN TAXTABLE t ON t.ID=1
{{WHERE}}
{{ORDER}}
"""
            .Replace("{{SOURCE_LIMIT}}", (offset is null ? 50 : 26).ToString(CultureInfo.InvariantCulture))
            .Replace("{{TAXRATE}}", TaxRateSql)
            .Replace("{{SOURCE}}", source)
            .Replace("{{WHERE}}", offset is null ? $"WHERE {where}" : "")
            .Replace("{{ORDER}}", orderClause);
    }

    /// <summary>
    /// Lists the newest document headers of one kind, highest number first, optionally filtered by
    /// a search term. Example: for receivings, mode "number" with term "42" filters NUMREC=42. Term
    /// "acme" in any mode other than invoice uses VENDOR CONTAINING. Lines are not loaded here.
    /// </summary>
    public async Task<IReadOnlyList<FirebirdStockDocumentSummary>> ReadAsync(
        string organizationId,
        string storeId,
        string kind,
        string? search,
        string? searchBy,
        CancellationToken cancellationToken = default)
    {
        // Config rejects any kind other than receiving or return before a connection is opened.
        var config = Config(kind);
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        // BuildConnection turns pooling off, so each call opens and closes its own connection. The
        // await using disposes it on every exit path.
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // A read-only snapshot transaction with NoWait. The data seen stays consistent for the
        // whole call, and the commit at the end releases it.
        await using var transaction = await BeginReadAsync(connection, cancellationToken);
        // Every table and column name below is fixed text, so the schema is checked under the same
        // transaction before any document SQL runs.
        await EnsureSchemaAsync(connection, transaction, config, cancellationToken);
        var term = search?.Trim() ?? "";
        // An unknown or missing search mode falls through to number or vendor-name matching,
        // depending on whether the term parses as an integer.
        var mode = searchBy?.Trim().ToLowerInvariant() ?? "number";
        // An empty term leaves the filter empty, so the newest documents are listed unfiltered.
        var filter = "";
        // "invoice" always matches text, even when the term is numeric. "vendor" with a
        // non-numeric term falls through to vendor-name matching. Example: mode "vendor" with "17"
        // filters IDVENDOR=17, while "acme" filters VENDOR CONTAINING "acme".
        if (term.Length > 0)
            filter = mode switch
            {
                "invoice" => " WHERE NUMINV CONTAINING @text",
                "vendor" when int.TryParse(term, out _) => " WHERE IDVENDOR=@number",
                _ when int.TryParse(term, out _) => $" WHERE {config.NumberColumn}=@number",
                _ => " WHERE VENDOR CONTAINING @text"
            };
        // Kind comes from Config, so "receiving_return" has already become "return" and gets the
        // return limit.
        var limit = config.Kind == "receiving" ? ReceivingListLimit : ReturnListLimit;
        // Only fixed table and column names and the integer limit are interpolated. The user's
        // term reaches the statement only through the @number and @text parameters.
        await using var command = new FbCommand($"""
SELECT FIRST {limit} {config.NumberColumn},IDVENDOR,VENDOR,NUMPO,DATEX,NUMINV,TTOTAL FROM {config.HeaderTable}{filter} ORDER BY {config.NumberColumn} DESC
""", connection, transaction);
        // The term is parsed again here; the filter only contains @number when TryParse succeeded,
        // so this cannot throw.
        if (filter.Contains("@number", StringComparison.Ordinal)) command.Parameters.AddWithValue("@number", int.Parse(term, CultureInfo.InvariantCulture));
        // CONTAINING is Firebird's substring match and is case-insensitive for most character
        // sets, so the term is passed as typed.
        if (filter.Contains("@text", StringComparison.Ordinal)) command.Parameters.AddWithValue("@text", term);
        // The summaries keep the statement's descending number order.
        var matches = new List<FirebirdStockDocumentSummary>();
        // The reader is disposed by this using block before the transaction is committed below.
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken))
                matches.Add(new FirebirdStockDocumentSummary(
                    Integer(reader, config.NumberColumn),
                    Integer(reader, "IDVENDOR"),
                    FieldText(reader, "VENDOR"),
                    Integer(reader, "NUMPO"),
                    Date(reader, "DATEX"),
                    FieldText(reader, "NUMINV"),
                    Decimal(reader, "TTOTAL")));
        // Committing a read-only transaction changes nothing; it only ends the snapshot.
        await transaction.CommitAsync(cancellationToken);
        return matches;
    }

    /// <summary>
    /// Returns the vendor list used to pick a document's vendor, ordered by name and then id. It is
    /// capped at 10000 rows, and any beyond the cap are not returned.
    /// </summary>
    public async Task<FirebirdStockDocumentReferences> ReadReferencesAsync(
        string organizationId,
        string storeId,
        string kind,
        CancellationToken cancellationToken = default)
    {
        // The result is discarded; the call only makes an unknown kind fail before any database
        // work.
        Config(kind);
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await BeginReadAsync(connection, cancellationToken);
        // Only the VENDOR table is checked, since it is the only table this method reads.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "VENDOR",
            ["ID","DESCRIP"], cancellationToken);
        var vendors = new List<FirebirdStockDocumentReference>();
        // The command and reader share one using scope and are disposed before the commit.
        await using (var command = new FbCommand("SELECT FIRST 10000 ID,DESCRIP FROM VENDOR ORDER BY DESCRIP,ID", connection, transaction))
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken))
                vendors.Add(new FirebirdStockDocumentReference(Integer(reader, "ID"), FieldText(reader, "DESCRIP")));
        await transaction.CommitAsync(cancellationToken);
        return new FirebirdStockDocumentReferences(vendors);
    }

    /// <summary>
    /// Searches the item catalog for adding lines to a document. A blank term with a positive
    /// vendor lists that vendor's items, and a term searches by mode. Paging via offset applies
    /// only to term searches. Guard clauses return empty results without opening a connection.
    /// </summary>
    public async Task<IReadOnlyList<FirebirdStockDocumentItem>> SearchItemsAsync(
        string organizationId,
        string storeId,
        string kind,
        string? search,
        int? vendorId,
        string? searchBy,
        CancellationToken cancellationToken = default,
        int? offset = null)
    {
        // Only the normalized Kind is used from the config. Unknown kinds still throw here.
        var config = Config(kind);
        var term = search?.Trim() ?? "";
        // A search page must never accidentally repeat a full empty-search listing.
        if (offset is not null && term.Length == 0) return [];
        // With no term and no vendor there is nothing to list. A vendor with no term lists all of
        // that vendor's items.
        if (term.Length < 1 && (vendorId is null || vendorId <= 0)) return [];
        // The length limit applies after trimming, so a 60-character term with surrounding spaces
        // is accepted.
        if (term.Length > 60) throw new InvalidOperationException("Item search is too long.");
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await BeginReadAsync(connection, cancellationToken);
        // Only catalog tables are needed, since no document tables are read.
        await EnsureCatalogSchemaAsync(connection, transaction, cancellationToken);
        // The shared matching logic runs on this connection and transaction, so all of it reads
        // the same snapshot.
        var matches = await ReadItemMatchesAsync(connection, transaction, config.Kind, term, vendorId, searchBy, cancellationToken, offset);
        await transaction.CommitAsync(cancellationToken);
        return matches;
    }
    /// <summary>
    /// Runs the item search on a caller-supplied connection and transaction, so other services can
    /// reuse it inside their own transaction. It runs one query, or a second fallback query when
    /// the camera-retail conditions hold.
    /// </summary>
    internal static async Task<IReadOnlyList<FirebirdStockDocumentItem>> ReadItemMatchesAsync(
        FbConnection connection,
        FbTransaction transaction,
        string kind,
        string term,
        int? vendorId,
        string? searchBy,
        CancellationToken cancellationToken,
        int? offset = null)
    {
        // The camera-retail path is only tried for receivings. It also turns on the soft-delete
        // filter for the search.
        var legacyCameraCode = kind == "receiving" ? FirebirdDocumentItemSearch.CameraRetailBody(term, searchBy) : null;
        // A camera-retail body code forces the "camera-retail" mode. Otherwise the caller's mode
        // is normalized by the search helper.
        var mode = legacyCameraCode is not null
            ? "camera-retail"
            : FirebirdDocumentItemSearch.NormalizeMode(searchBy);
        // Words split from the term feed both the placeholder count in the SQL and the parameters
        // bound later, so both must come from the same array.
        var words = FirebirdDocumentItemSearch.Words(term);
        // Listing a vendor's items ignores the search mode and barcode alternatives entirely.
        var listVendorItems = vendorId is > 0 && term.Length == 0;
        // Barcode alternatives are looked up only for modes that use them and only when a term is
        // present. Their count becomes the padding that sizes the filter's extra parameters.
        var alternatives = !listVendorItems && FirebirdDocumentItemSearch.MatchesBarcodeAlternatives(mode)
            ? await FirebirdBarcodePolicy.SearchAlternativesAsync(term, connection, transaction, cancellationToken)
            : [];
        // The soft-delete predicate is fetched from the database only on the camera-retail path.
        // Every other path passes the "1=1" default, which BuildItemSearchSql leaves out.
        var active = legacyCameraCode is not null
            ? await FirebirdSoftDelete.PredicateAsync(connection, transaction, "ITEMS", "i", cancellationToken)
            : "1=1";
        // The local reader takes the code and padding as arguments, so the fallback can rerun the
        // same SQL shape with the camera body code and its own alternatives.
        async Task<List<FirebirdStockDocumentItem>> Read(string code, string[] padding)
        {
            // The vendor listing selects the same columns as BuildItemSearchSql, so ReadItem can
            // read both shapes by name.
            var sql = listVendorItems
                // ITEMS.VENDOR is the integer item primary vendor.
                ? $"""
SELECT FIRST 10000 i.ID,i.BARCODE,i.DESCRIP,i.COST,i.PRICE1,i.VPRICE1,i.TAX_TABLE,
  i.DPTO,i.SECTION,i.VENDOR,i.CASEQTY,i.ORDER_POINT,i.MINONHAND,i.MAXONHAND,i.REFERENCE,
  COALESCE(i.CASECOST,i.COST * CASE WHEN i.CASEQTY>0 THEN i.CASEQTY ELSE 1 END) PREVIOUSCASECOST,
  COALESCE(b.BALANCE,0) ONHAND,{TaxRateSql} TAXRATE
FROM ITEMS i
LEFT JOIN ITEMS_BAL b ON b.ID=i.ID
LEFT JOIN TAXTABLE t ON t.ID=1
WHERE i.VENDOR=@vendorId
ORDER BY i.DESCRIP,i.ID
"""
                : BuildItemSearchSql(mode, words.Length, vendorId is > 0, offset, padding.Length, active);
            // Rows are collected in the order the statement returns them.
            var matches = new List<FirebirdStockDocumentItem>();
            await using var command = new FbCommand(sql, connection, transaction);
            // Both the vendor listing and a vendor-filtered search reference @vendorId, and both
            // happen exactly when vendorId is positive.
            if (vendorId is > 0) command.Parameters.AddWithValue("@vendorId", vendorId.Value);
            // The vendor listing has no search placeholders, so no search parameters are bound for
            // it.
            if (!listVendorItems) FirebirdDocumentItemSearch.AddParameters(command, code, mode, words, padding);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken)) matches.Add(ReadItem(reader));
            return matches;
        }
        // The first pass always uses the trimmed term as typed, with the alternatives fetched
        // above.
        var values = await Read(term, alternatives);
        // The fallback search on the camera body code only runs on the first page and only for
        // EAN-13 stores, and only when the plain term found nothing.
        if (values.Count == 0 && offset is null or 0 && legacyCameraCode is not null && await FirebirdBarcodePolicy.IsEan13Async(connection, transaction, cancellationToken))
            values = await Read(legacyCameraCode, FirebirdCatalogSearch.BarcodeAlternatives(legacyCameraCode, "barcode", true));
        // When the fallback runs, its results replace the empty first result entirely.
        return values;
    }

    /// <summary>
    /// Lists up to 200 purchase order headers, newest first. A numeric term matches either the
    /// order number or the vendor id, so "12" can return order 12 together with every order of
    /// vendor 12. A text term matches the vendor name or the invoice.
    /// </summary>
    public async Task<IReadOnlyList<FirebirdStockPurchaseOrderSummary>> ReadPurchaseOrdersAsync(
        string organizationId,
        string storeId,
        string? search,
        CancellationToken cancellationToken = default)
    {
        // Purchase orders are not tied to a document kind, so no Config call happens here.
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await BeginReadAsync(connection, cancellationToken);
        await EnsurePurchaseSchemaAsync(connection, transaction, cancellationToken);
        var term = search?.Trim() ?? "";
        // An empty term lists the newest orders without a WHERE clause.
        var filter = term.Length == 0 ? "" :
            int.TryParse(term, out _) ? " WHERE NUMPUR=@number OR IDVENDOR=@number" :
            " WHERE VENDOR CONTAINING @text OR NUMINV CONTAINING @text";
        await using var command = new FbCommand($"""
SELECT FIRST 200 NUMPUR,IDVENDOR,VENDOR,DATEX,NUMINV,TTOTAL FROM HPURCHASE{filter} ORDER BY NUMPUR DESC
""", connection, transaction);
        // @number is present only when the term parsed as an int above, so this parse sees the
        // same string.
        if (filter.Contains("@number", StringComparison.Ordinal)) command.Parameters.AddWithValue("@number", int.Parse(term, CultureInfo.InvariantCulture));
        if (filter.Contains("@text", StringComparison.Ordinal)) command.Parameters.AddWithValue("@text", term);
        // Each row becomes a summary; NULL columns read as 0, empty text or a null date.
        var matches = new List<FirebirdStockPurchaseOrderSummary>();
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken))
                matches.Add(new(
                    Integer(reader, "NUMPUR"), Integer(reader, "IDVENDOR"), FieldText(reader, "VENDOR"),
                    Date(reader, "DATEX"), FieldText(reader, "NUMINV"), Decimal(reader, "TTOTAL")));
        // Commit only ends the read snapshot.
        await transaction.CommitAsync(cancellationToken);
        return matches;
    }

    /// <summary>
    /// Loads one purchase order with its lines, shaped as a stock document with PurchaseOrderNumber
    /// set and DocumentNumber left unset. A receiving built from it therefore saves as a new
    /// document that consumes this order.
    /// </summary>
    public async Task<FirebirdStockDocument> ReadPurchaseOrderAsync(
        string organizationId, string storeId, int purchaseNumber,
        CancellationToken cancellationToken = default)
    {
        // Zero and negative numbers are rejected before any connection is opened.
        if (purchaseNumber <= 0) throw new InvalidOperationException("Select a valid purchase order.");
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await BeginReadAsync(connection, cancellationToken);
        // Both purchase tables are checked before the header and line queries run.
        await EnsurePurchaseSchemaAsync(connection, transaction, cancellationToken);
        // The catalog check is also needed, because the line query joins ITEMS, ITEMS_BAL and
        // TAXTABLE.
        await EnsureCatalogSchemaAsync(connection, transaction, cancellationToken);
        // No lock is taken on this read. SaveAsync reads the order again WITH LOCK in its own
        // transaction before consuming it.
        var result = await ReadPurchaseOrderAsync(connection, transaction, purchaseNumber, false, cancellationToken)
            ?? throw new InvalidOperationException("The selected HPURCHASE record no longer exists in Firebird.");
        // Nothing was written, so the commit only releases the snapshot.
        await transaction.CommitAsync(cancellationToken);
        return result;
    }
    /// <summary>
    /// Loads one document with its lines and checksum. A client is expected to send that checksum
    /// back as ExpectedChecksum when saving or deleting.
    /// </summary>
    public async Task<FirebirdStockDocument> ReadOneAsync(
        string organizationId,
        string storeId,
        string kind,
        int documentNumber,
        CancellationToken cancellationToken = default)
    {
        var config = Config(kind);
        // The label is lower-cased into the message, for example "Select a valid return."
        if (documentNumber <= 0) throw new InvalidOperationException("Select a valid " + config.Label.ToLowerInvariant() + ".");
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await BeginReadAsync(connection, cancellationToken);
        // The full header, detail, vendor and catalog schema is checked, since ReadDocumentAsync
        // joins item data into each line.
        await EnsureSchemaAsync(connection, transaction, config, cancellationToken);
        // A missing header yields null, which becomes this error rather than an empty document.
        var result = await ReadDocumentAsync(connection, transaction, config, documentNumber, false, cancellationToken)
            ?? throw new InvalidOperationException("The selected " + config.HeaderTable + " record no longer exists in Firebird.");
        // Commit releases the read-only snapshot.
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Creates a document when DocumentNumber is missing or not positive, and otherwise rewrites
    /// that document. All writes happen in one transaction: header, lines, stock, consumed purchase
    /// order, item price updates and vendor history. The saved rows are then read back and returned
    /// with the changes made.
    /// </summary>
    public async Task<FirebirdStockDocument> SaveAsync(
        string organizationId,
        string storeId,
        string kind,
        FirebirdStockDocument input,
        CancellationToken cancellationToken = default)
    {
        // Unknown kinds fail here, before the gate is taken.
        var config = Config(kind);
        // Validation and all derived amounts are computed before the gate and the connection, so
        // bad input fails without touching the database.
        var normalized = Normalize(input);
        // A single in-process gate serializes writes from this service instance. Other processes
        // are only stopped by the row locks and NoWait transactions.
        await _gate.WaitAsync(cancellationToken);
        // The finally below releases the gate on every path, including failures in opening the
        // connection.
        try
        {
            // The profile is resolved inside the gate, so a slow lookup holds up other writers on
            // this instance.
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
            await connection.OpenAsync(cancellationToken);
            // A snapshot write transaction with NoWait, so a lock conflict with another
            // transaction raises an error at once instead of blocking.
            await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
            }, cancellationToken);
            // Any failure from here on rolls back every write made below.
            try
            {
                // Every table and column the writes below use is checked first, inside the write
                // transaction.
                await EnsureSchemaAsync(connection, transaction, config, cancellationToken);
                // An unknown vendor stops the save before a number is reserved or any row is
                // written.
                await EnsureVendorExistsAsync(connection, transaction, normalized.VendorId, cancellationToken);
                // A new document reserves its number through AUTOSEQ inside this transaction. If
                // the save fails, the whole transaction is rolled back.
                var number = normalized.DocumentNumber is > 0
                    ? normalized.DocumentNumber.Value
                    : await NextNumberAsync(connection, transaction, config, cancellationToken);
                // The row is read WITH LOCK only when editing an existing number. Under a NoWait
                // transaction, a concurrent writer makes this fail immediately instead of waiting.
                var current = await ReadDocumentAsync(
                    connection,
                    transaction,
                    config,
                    number,
                    normalized.DocumentNumber is > 0,
                    cancellationToken);
                // Only an edit can fail here. For a new number the missing header is expected and
                // leads to the insert branch.
                if (normalized.DocumentNumber is > 0 && current is null)
                    throw new InvalidOperationException("The selected " + config.HeaderTable + " record no longer exists in Firebird.");
                // For an edit, the locked current row's checksum must equal the one the client
                // read. A new document has no current row and skips the check.
                EnsureNotChanged(current, normalized.ExpectedChecksum, config);
                // The number, reserved or given, is written onto the normalized value, so header
                // and lines insert under the same number.
                var value = normalized with { DocumentNumber = number };
                // A null current row means a new document: the header is inserted and there are no
                // old lines to reverse.
                if (current is null)
                    await InsertHeaderAsync(connection, transaction, config, value, cancellationToken);
                else
                {
                    // Before rewriting an existing document its old lines are reversed first
                    // (negated direction), so on-hand stock reflects only the new lines after the
                    // detail rows are replaced.
                    await ApplyInventoryAsync(connection, transaction, current.Lines, -config.InventoryDirection, cancellationToken);
                    // UpdateHeaderAsync requires exactly one updated row, so a header that
                    // vanished mid-transaction aborts the save.
                    await UpdateHeaderAsync(connection, transaction, config, value, cancellationToken);
                    // Old detail rows are removed before the new ones are inserted, so the detail
                    // table ends up holding only the lines being saved.
                    await ExecuteAsync(connection, transaction, $"DELETE FROM {config.DetailTable} WHERE {config.NumberColumn}=@number", [("@number", number)], cancellationToken);
                }
                // Lines are inserted in the order the client sent them; reading back orders them
                // by item and barcode.
                foreach (var line in value.Lines)
                    await InsertLineAsync(connection, transaction, config, value, line, cancellationToken);
                // Stock is applied for every line, including repeated items, each by Quantity *
                // UnitFactor; a receiving adds and a return subtracts.
                await ApplyInventoryAsync(connection, transaction, value.Lines, config.InventoryDirection, cancellationToken);
                // Consuming the source order is the last detail write: a later
                // validation failure rolls back both the receiving and this delete.
                if (config.Kind == "receiving" && current is null && value.PurchaseOrderNumber > 0)
                {
                    // Re-read under the transaction immediately before deleting.
                    var purchase = await ReadPurchaseOrderAsync(connection, transaction, value.PurchaseOrderNumber, true, cancellationToken)
                        ?? throw new InvalidOperationException("The source purchase order changed or was already received. Reopen Receiving before saving.");
                    _ = purchase;
                    // Purchase lines are removed before the header, matching the explicit
                    // detail-then-header order used for documents.
                    await ExecuteAsync(connection, transaction, "DELETE FROM DPURCHASE WHERE NUMPUR=@number", [("@number", value.PurchaseOrderNumber)], cancellationToken);
                    var purchaseHeaders = await ExecuteAsync(connection, transaction, "DELETE FROM HPURCHASE WHERE NUMPUR=@number", [("@number", value.PurchaseOrderNumber)], cancellationToken);
                    // Deleting anything other than exactly one header aborts the save, and the
                    // receiving inserts above roll back with it.
                    if (purchaseHeaders != 1) throw new InvalidOperationException("Firebird did not consume exactly one HPURCHASE record.");
                }
                // Collected changes go back to the caller in the saved result; the list stays
                // empty when prices are not updated.
                var priceChanges = new List<ReceivingItemPriceChange>();
                // Grouping by item keeps the last line per item, so each ITEMS row is updated once
                // with the final line's cost and price.
                if (config.Kind == "receiving" && value.UpdateItemPrices)
                    foreach (var line in value.Lines.GroupBy(line => line.ItemId).Select(group => group.Last()))
                    {
                        // The item's current values are read inside the same transaction, so the
                        // comparison reflects any earlier writes in this save.
                        await using var before = new FbCommand("SELECT BARCODE,DESCRIP,CASECOST,COST,PRICE1,VPRICE1,CASEQTY FROM ITEMS WHERE ID=@id", connection, transaction);
                        before.Parameters.AddWithValue("@id", line.ItemId);
                        // Stays null when the item's stored values already match the line.
                        ReceivingItemPriceChange? change;
                        // The reader is closed before the UPDATE below runs on the same
                        // connection.
                        await using (var reader = await before.ExecuteReaderAsync(cancellationToken))
                        {
                            // An item deleted since the line was chosen aborts the whole save.
                            if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException("Receiving item no longer exists.");
                            // Values are taken by index in the SELECT's column order. A NULL
                            // CASEQTY reads as 0, which never equals a normalized factor of at
                            // least 1, so such an item always counts as changed.
                            change = DetectPriceChange(
                                line,
                                Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)?.Trim() ?? "",
                                Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture)?.Trim() ?? "",
                                DecimalAt(reader, 2),
                                DecimalAt(reader, 3),
                                DecimalAt(reader, 4),
                                DecimalAt(reader, 5),
                                DecimalAt(reader, 6));
                        }
                        // Only changed items are written and reported.
                        if (change is not null)
                        {
                            // Item cost and price are only written when something differs from the
                            // current ITEMS row; unchanged items produce no update and no report.
                            await UpdateItemPriceAsync(connection, transaction, value.Date!.Value, line, cancellationToken);
                            // The change records old and new values as detected before the UPDATE
                            // ran.
                            priceChanges.Add(change);
                        }
                    }
                // Vendor history is appended inside the same transaction, so it rolls back
                // together with the receiving.
                var vendorHistory = config.Kind == "receiving"
                    ? await ReceivingVendorHistoryStore.AppendAsync(connection, transaction, value, cancellationToken)
                    : [];
                // The saved document is read back before commit, so the returned checksum reflects
                // the rows as written.
                var saved = await ReadDocumentAsync(connection, transaction, config, number, false, cancellationToken)
                    ?? throw new InvalidOperationException("Firebird did not return the " + config.Label.ToLowerInvariant() + " after saving.");
                // Commit happens only after the read-back succeeded, so a missing saved document
                // rolls back the whole save.
                await transaction.CommitAsync(cancellationToken);
                // The checksum was computed on the read-back value before these lists were
                // attached, and it is not recalculated.
                return saved with { ItemPriceChanges = priceChanges, VendorHistoryChanges = vendorHistory };
            }
            catch
            {
                // Rollback uses CancellationToken.None, so a cancelled request still rolls back. A
                // rollback failure is swallowed so the original exception is rethrown.
                try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
                // The bare throw rethrows the original exception with its stack trace.
                throw;
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Deletes one document after checking its checksum. Its stock effect is reversed, and the
    /// detail and header rows are removed in one NoWait write transaction under the same gate as
    /// SaveAsync.
    /// </summary>
    public async Task DeleteAsync(
        string organizationId,
        string storeId,
        string kind,
        int documentNumber,
        FirebirdStockDocumentDeleteRequest input,
        CancellationToken cancellationToken = default)
    {
        var config = Config(kind);
        // Invalid numbers fail before the gate is taken.
        if (documentNumber <= 0) throw new InvalidOperationException("Select a valid " + config.Label.ToLowerInvariant() + ".");
        // Released in the finally below, even when a connection or lock step fails.
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
            await connection.OpenAsync(cancellationToken);
            // The same snapshot, NoWait, write settings as SaveAsync, so a document locked by
            // another writer fails at once.
            await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
            }, cancellationToken);
            try
            {
                // Schema checks run inside the write transaction before any delete statement.
                await EnsureSchemaAsync(connection, transaction, config, cancellationToken);
                // WITH LOCK holds the header row for this transaction, and a missing row ends the
                // delete with an error before anything changes.
                var current = await ReadDocumentAsync(connection, transaction, config, documentNumber, true, cancellationToken)
                    ?? throw new InvalidOperationException("The selected " + config.HeaderTable + " record no longer exists in Firebird.");
                // The delete is refused when the stored document changed since the client read it.
                // An empty expected checksum skips the check.
                EnsureNotChanged(current, input.ExpectedChecksum, config);
                // Stock from the stored lines is reversed before the rows go away, while those
                // lines are still known.
                await ApplyInventoryAsync(connection, transaction, current.Lines, -config.InventoryDirection, cancellationToken);
                // Detail rows are explicitly deleted first; no implicit cascade is assumed.
                await ExecuteAsync(connection, transaction, $"DELETE FROM {config.DetailTable} WHERE {config.NumberColumn}=@number", [("@number", documentNumber)], cancellationToken);
                // The returned count is the number of header rows removed, which is checked right
                // below.
                var rows = await ExecuteAsync(connection, transaction, $"DELETE FROM {config.HeaderTable} WHERE {config.NumberColumn}=@number", [("@number", documentNumber)], cancellationToken);
                // Exactly one header must be removed; otherwise the transaction rolls back,
                // restoring both stock and detail rows.
                if (rows != 1) throw new InvalidOperationException("Firebird did not delete exactly one " + config.HeaderTable + " record.");
                // Commit makes stock reversal and both deletes visible together.
                await transaction.CommitAsync(cancellationToken);
            }
            catch
            {
                // Rollback ignores cancellation and swallows its own failure, so the original
                // exception is the one rethrown.
                try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
                throw;
            }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Validates the header fields, normalizes every kept line, and derives header totals from the
    /// normalized lines. Example: an entered case cost of 10.00 at quantity 3, plus a unit cost of
    /// 0.83 with factor 12 at quantity 2, gives CostTotal 30.00 + 19.92 = 49.92.
    /// </summary>
    internal static FirebirdStockDocument Normalize(FirebirdStockDocument input)
    {
        // Vendor ids of zero or below are rejected; whether the vendor exists is checked later,
        // inside the save transaction.
        if (input.VendorId <= 0) throw new InvalidOperationException("Choose the vendor.");
        // A date is required because the header and every line bind it as DATEX.
        if (input.Date is null) throw new InvalidOperationException("Choose the document date.");
        // Rows with neither an item id nor a barcode are treated as blank grid rows and dropped. A
        // row with a barcode but no item id reaches NormalizeLine and is rejected there.
        var lines = input.Lines
            .Where(line => line.ItemId > 0 || !string.IsNullOrWhiteSpace(line.Barcode))
            .Select(NormalizeLine)
            .ToArray();
        // All-blank input, or input with only blank rows, fails here.
        if (lines.Length == 0) throw new InvalidOperationException("Add at least one item to the detail grid.");
        // Quantities are checked after NormalizeLine rounding and clamping, so -5 and 0.004 both
        // become 0.00 and are rejected.
        if (lines.Any(line => line.Quantity <= 0)) throw new InvalidOperationException("Every detail line needs a quantity greater than zero.");
        // Vendor and invoice are upper-cased and length-checked. The checksum is cleared, since
        // only the read-back after saving sets it.
        return input with
        {
            Vendor = Text(input.Vendor, 35, "Vendor"),
            Invoice = Text(input.Invoice, 20, "Invoice"),
            Lines = lines,
            CostTotal = Money(lines.Sum(line => (line.EnteredCaseCost is not null ? line.CaseCost : line.UnitCost * line.UnitFactor) * line.Quantity)),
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
    /// Normalizes one line and derives its costs, tax, markup and extended totals from the factor,
    /// the cost entry, the price and the quantity. Amounts go through Money, so each is rounded to
    /// cents. Example with an entered case 10.00, factor 12, discount 1.00, rate 1.07, quantity 3:
    /// unit 0.83, net case 9.00, tax 1.89, total 28.89.
    /// </summary>
    internal static FirebirdStockDocumentLine NormalizeLine(FirebirdStockDocumentLine input)
    {
        // A row with a barcode but no item id fails here, which also covers free-typed barcodes
        // that never matched an item.
        if (input.ItemId <= 0) throw new InvalidOperationException("Choose a valid Firebird item in every row.");
        // A missing or non-positive factor means one each per case; factors keep two decimals.
        var factor = input.UnitFactor <= 0 ? 1 : Math.Round(input.UnitFactor, 2, MidpointRounding.AwayFromZero);
        // Receiving lets the operator enter either a per-EACH cost or one case
        // cost. Keep the field they typed, but derive the other from the item's
        // case conversion so Save/Post always has one internally consistent line.
        if (input.EnteredCaseCost is < 0) throw new InvalidOperationException("Case cost cannot be negative.");
        // When a case cost is entered, the per-each cost is derived from it. Example: 10.00 / 12 =
        // 0.8333, which rounds to 0.83. Otherwise the typed unit cost is used, floored at zero.
        var unitCost = Money(input.EnteredCaseCost is { } caseCost ? caseCost / factor : Math.Max(0, input.UnitCost));
        // Negative prices are floored at zero and rounded to cents.
        var price = Money(Math.Max(0, input.PriceEach));
        // Quantity keeps two decimals; negatives become 0 and are rejected by Normalize.
        var quantity = Math.Round(Math.Max(0, input.Quantity), 2, MidpointRounding.AwayFromZero);
        // The discount applies per case, as the netCase step below subtracts it from the case
        // cost.
        var discount = Money(Math.Max(0, input.Discount));
        // An entered case cost is kept, rounded to cents. Otherwise the case cost is derived, for
        // example 0.83 * 12 = 9.96.
        var caseCostTotal = Money(input.EnteredCaseCost ?? unitCost * factor);
        // Example: case 10.00 with discount 1.00 gives 9.00. A discount larger than the case gives
        // 0, never a negative net.
        var netCase = Math.Max(0, caseCostTotal - discount);
        // TaxRate is a multiplier (1 + percent / 100); anything at or below 1 counts as no tax.
        var tax = input.TaxRate > 1 ? input.TaxRate : 1;
        // Tax is computed on the discounted case cost, per case, times quantity. Example: net case
        // 9.00, rate 1.07, qty 3 gives (9.63 - 9.00) * 3 = 1.89.
        var lineTax = Money((netCase * tax - netCase) * quantity);
        // Tax per each, on the undiscounted unit cost. Example: 0.83 * 1.07 = 0.8881, less 0.83
        // gives 0.0581, which rounds to 0.06.
        var taxPerEach = Money(unitCost * tax - unitCost);
        // Markup is a percent over unit cost. Example: price 1.25 on cost 1.00 gives 25. A zero
        // cost yields 0 rather than dividing by zero.
        var markup = unitCost == 0 ? 0 : Money((price / unitCost * 100) - 100);
        // CaseQuantity falls back to the factor, Measure renders the factor as "12/1" style text,
        // and ReceivedQuantity counts eaches. Example: quantity 3 at factor 12 gives 36.00.
        return input with
        {
            Barcode = Text(input.Barcode, 16, "UPC"),
            Description = FirebirdDocumentDescription.Normalize(input.Description),
            Reference = Text(input.Reference, 12, "Reference"),
            DocumentType = string.IsNullOrWhiteSpace(input.DocumentType) ? "INV" : Text(input.DocumentType, 3, "Document type"),
            UnitFactor = factor,
            CaseQuantity = input.CaseQuantity <= 0 ? factor : input.CaseQuantity,
            Measure = $"{factor:0.##}/1",
            UnitCost = unitCost,
            CaseCost = caseCostTotal,
            PriceEach = price,
            Quantity = quantity,
            ReceivedQuantity = Money(quantity * factor),
            MarkupPercent = markup,
            TaxRate = tax,
            TaxValue = taxPerEach,
            LineTax = lineTax,
            CostExtended = Money(unitCost * quantity),
            PriceExtended = Money(price * quantity),
            TotalExtended = Money(netCase * quantity + lineTax),
            Discount = discount
        };
    }

    /// <summary>
    /// Exposes the stock sign for a kind, +1 for receiving and -1 for return, throwing for any
    /// other kind.
    /// </summary>
    internal static int InventoryDirection(string kind) => Config(kind).InventoryDirection;

    /// <summary>
    /// Reads one header and its lines, and stamps the checksum that SaveAsync and DeleteAsync
    /// compare against. It returns null when no header has that number. With withLock, the header
    /// row is locked for the rest of the caller's transaction.
    /// </summary>
    private static async Task<FirebirdStockDocument?> ReadDocumentAsync(FbConnection connection, FbTransaction transaction, StockDocumentConfig config, int documentNumber, bool withLock, CancellationToken cancellationToken)
    {
        FirebirdStockDocument? value;
        // The number column and table come from the config's fixed names; only the number itself
        // is a parameter.
        await using (var command = new FbCommand($"SELECT FIRST 1 {config.NumberColumn},{string.Join(',', HeaderFields)} FROM {config.HeaderTable} WHERE {config.NumberColumn}=@number{(withLock ? " WITH LOCK" : "")}", connection, transaction))
        {
            command.Parameters.AddWithValue("@number", documentNumber);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // Only the first row is read; the FIRST 1 clause guarantees there is at most one.
            value = await reader.ReadAsync(cancellationToken) ? ReadHeader(reader, config) : null;
        }
        // A missing header returns before the detail query runs.
        if (value is null) return null;
        // Returns store their own NUMREF on each line; receivings show the item's current
        // REFERENCE instead.
        var referenceExpression = config.HasReference ? "d.NUMREF" : "COALESCE(i.REFERENCE,'')";
        // Lines are joined LEFT to current item data, so a line whose item is gone still loads,
        // with zero limits and on-hand. CASEQTY falls back to the stored UNIT factor when the item
        // has none.
        var lineSql = $"""
SELECT d.NUMPO,d.IDITEM,d.BARCODE,d.DESCRIP,d.TYPEDOC,d.QTYPO,d.QTY,d.RQTY,d.COST,d.MG,d.PRICE,
  d.COSTEXT,d.PRICEEXT,d.TAXTABLE,d.DPTO,d.SECTION,d.IDVENDOR,d.NUSER,d.TAXVALUE,d.UNIT,
  d.TCOST,d.TTAX,d.TTOTAL,d.TDISCOUNT,{referenceExpression} NUMREF,
  COALESCE(i.CASECOST,i.COST * CASE WHEN i.CASEQTY>0 THEN i.CASEQTY ELSE 1 END) PREVIOUSCASECOST,
  {TaxRateSql} TAXRATE,COALESCE(i.CASEQTY,d.UNIT) CASEQTY,COALESCE(i.ORDER_POINT,0) ORDER_POINT,
  COALESCE(i.MINONHAND,0) MINONHAND,COALESCE(i.MAXONHAND,0) MAXONHAND,COALESCE(b.BALANCE,0) ONHAND
FROM {config.DetailTable} d
LEFT JOIN ITEMS i ON i.ID=d.IDITEM
LEFT JOIN ITEMS_BAL b ON b.ID=d.IDITEM
LEFT JOIN TAXTABLE t ON t.ID=1
WHERE d.{config.NumberColumn}=@number
ORDER BY d.IDITEM,d.BARCODE
""";
        // Lines come back ordered by item id then barcode, which also fixes their order in the
        // checksum JSON.
        var lines = new List<FirebirdStockDocumentLine>();
        await using (var command = new FbCommand(lineSql, connection, transaction))
        {
            command.Parameters.AddWithValue("@number", documentNumber);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken)) lines.Add(ReadLine(reader));
        }
        // The lines replace whatever the header reader left in Lines before the hash is taken.
        value = value with { Lines = lines };
        // The checksum is computed last, over the header and the lines exactly as read.
        return value with { Checksum = ComputeChecksum(value) };
    }

    /// <summary>
    /// Reads one HPURCHASE header and its DPURCHASE lines into the stock document shape, optionally
    /// locking the header. It returns null when the order does not exist, which SaveAsync treats as
    /// already received or changed.
    /// </summary>
    private static async Task<FirebirdStockDocument?> ReadPurchaseOrderAsync(
        FbConnection connection,
        FbTransaction transaction,
        int purchaseNumber,
        bool withLock,
        CancellationToken cancellationToken)
    {
        FirebirdStockDocument? value;
        // WITH LOCK is appended only for the consume step inside SaveAsync.
        await using (var command = new FbCommand("SELECT FIRST 1 NUMPUR,IDVENDOR,VENDOR,DATEX,NUMINV,TCOST,TSALE,TAXCOST,TTAX,TDISCOUNT,TTOTAL,NUSER FROM HPURCHASE WHERE NUMPUR=@number" + (withLock ? " WITH LOCK" : ""), connection, transaction))
        {
            command.Parameters.AddWithValue("@number", purchaseNumber);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // DocumentNumber stays unset, so a receiving started from this order saves as new and
            // reserves its own number.
            value = await reader.ReadAsync(cancellationToken) ? new FirebirdStockDocument
            {
                PurchaseOrderNumber = purchaseNumber,
                VendorId = Integer(reader, "IDVENDOR"),
                Vendor = FieldText(reader, "VENDOR"),
                Date = Date(reader, "DATEX"),
                Invoice = FieldText(reader, "NUMINV"),
                CostTotal = Decimal(reader, "TCOST"),
                SaleTotal = Decimal(reader, "TSALE"),
                TaxCost = Decimal(reader, "TAXCOST"),
                Tax = Decimal(reader, "TTAX"),
                Discount = Decimal(reader, "TDISCOUNT"),
                Total = Decimal(reader, "TTOTAL"),
                UserId = Integer(reader, "NUSER")
            } : null;
        }
        // Without a header, the purchase lines are not read.
        if (value is null) return null;
        // DPURCHASE is read with QTY aliased as QTYPO, so the ordered quantity and the quantity
        // both start at the ordered amount. The line reference always comes from the item's
        // current REFERENCE.
        var lineSql = $"""
SELECT d.NUMPO,d.IDITEM,d.BARCODE,d.DESCRIP,d.TYPEDOC,d.QTY QTYPO,d.QTY,d.RQTY,d.COST,d.MG,d.PRICE,
  d.COSTEXT,d.PRICEEXT,d.TAXTABLE,d.DPTO,d.SECTION,d.IDVENDOR,d.NUSER,d.TAXVALUE,d.UNIT,
  d.TCOST,d.TTAX,d.TTOTAL,d.TDISCOUNT,COALESCE(i.REFERENCE,'') NUMREF,
  COALESCE(i.CASECOST,i.COST * CASE WHEN i.CASEQTY>0 THEN i.CASEQTY ELSE 1 END) PREVIOUSCASECOST,
  {TaxRateSql} TAXRATE,COALESCE(i.CASEQTY,d.UNIT) CASEQTY,COALESCE(i.ORDER_POINT,0) ORDER_POINT,
  COALESCE(i.MINONHAND,0) MINONHAND,COALESCE(i.MAXONHAND,0) MAXONHAND,COALESCE(b.BALANCE,0) ONHAND
FROM DPURCHASE d
LEFT JOIN ITEMS i ON i.ID=d.IDITEM
LEFT JOIN ITEMS_BAL b ON b.ID=d.IDITEM
LEFT JOIN TAXTABLE t ON t.ID=1
WHERE d.NUMPUR=@number
ORDER BY d.IDITEM,d.BARCODE
""";
        // ReadLine maps these rows exactly as it maps document lines, since the column names
        // match.
        var lines = new List<FirebirdStockDocumentLine>();
        await using (var command = new FbCommand(lineSql, connection, transaction))
        {
            command.Parameters.AddWithValue("@number", purchaseNumber);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken)) lines.Add(ReadLine(reader));
        }
        // Lines are attached before hashing, so the checksum covers the order's lines as well.
        value = value with { Lines = lines };
        // The checksum uses the same clearing rules as documents, even though purchase orders are
        // never saved through this service.
        value = value with { Checksum = ComputeChecksum(value) };
        return value;
    }

    /// <summary>
    /// Maps a header row by column name. NULL numbers read as 0, NULL text as empty and a NULL date
    /// as null. The number column name comes from the config.
    /// </summary>
    private static FirebirdStockDocument ReadHeader(DbDataReader reader, StockDocumentConfig config) => new()
    {
        DocumentNumber = Integer(reader, config.NumberColumn),
        VendorId = Integer(reader, "IDVENDOR"),
        Vendor = FieldText(reader, "VENDOR"),
        PurchaseOrderNumber = Integer(reader, "NUMPO"),
        Date = Date(reader, "DATEX"),
        Invoice = FieldText(reader, "NUMINV"),
        CostTotal = Decimal(reader, "TCOST"),
        SaleTotal = Decimal(reader, "TSALE"),
        TaxCost = Decimal(reader, "TAXCOST"),
        Tax = Decimal(reader, "TTAX"),
        Discount = Decimal(reader, "TDISCOUNT"),
        Total = Decimal(reader, "TTOTAL"),
        UserId = Integer(reader, "NUSER")
    };

    /// <summary>
    /// Maps one detail row, joined with live item data, by column name. It restores whether a case
    /// cost was typed, and rebuilds Measure from the stored factor. Example: UNIT 12 gives "12/1".
    /// A CASEQTY of zero or below gives a previous case quantity of 1.
    /// </summary>
    private static FirebirdStockDocumentLine ReadLine(DbDataReader reader) => new()
    {
        PreviousCaseCost = reader.IsDBNull(reader.GetOrdinal("PREVIOUSCASECOST")) ? null : Decimal(reader, "PREVIOUSCASECOST"),
        PreviousCaseQuantity = Decimal(reader, "CASEQTY") > 0 ? Decimal(reader, "CASEQTY") : 1,
        EnteredCaseCost = RestoreEnteredCaseCost(Decimal(reader, "UNIT"), Decimal(reader, "COST"), Decimal(reader, "TCOST")),
        PurchaseOrderNumber = Integer(reader, "NUMPO"),
        ItemId = Integer(reader, "IDITEM"),
        Barcode = FieldText(reader, "BARCODE"),
        Description = FieldText(reader, "DESCRIP"),
        DocumentType = FieldText(reader, "TYPEDOC"),
        OrderedQuantity = Decimal(reader, "QTYPO"),
        Quantity = Decimal(reader, "QTY"),
        ReceivedQuantity = Decimal(reader, "RQTY"),
        UnitCost = Decimal(reader, "COST"),
        MarkupPercent = Decimal(reader, "MG"),
        PriceEach = Decimal(reader, "PRICE"),
        CostExtended = Decimal(reader, "COSTEXT"),
        PriceExtended = Decimal(reader, "PRICEEXT"),
        TaxTable = Integer(reader, "TAXTABLE"),
        DepartmentId = Integer(reader, "DPTO"),
        SectionId = Integer(reader, "SECTION"),
        VendorId = Integer(reader, "IDVENDOR"),
        UserId = Integer(reader, "NUSER"),
        TaxValue = Decimal(reader, "TAXVALUE"),
        UnitFactor = Decimal(reader, "UNIT"),
        CaseCost = Decimal(reader, "TCOST"),
        LineTax = Decimal(reader, "TTAX"),
        TotalExtended = Decimal(reader, "TTOTAL"),
        Discount = Decimal(reader, "TDISCOUNT"),
        Reference = FieldText(reader, "NUMREF"),
        TaxRate = Decimal(reader, "TAXRATE"),
        CaseQuantity = Decimal(reader, "CASEQTY"),
        OrderPoint = Decimal(reader, "ORDER_POINT"),
        MinimumOnHand = Decimal(reader, "MINONHAND"),
        MaximumOnHand = Decimal(reader, "MAXONHAND"),
        OnHand = Decimal(reader, "ONHAND"),
        Measure = Decimal(reader, "UNIT").ToString("0.##", CultureInfo.InvariantCulture) + "/1"
    };
    /// <summary>
    /// Recovers whether the operator typed a case cost: COST is stored per each and TCOST as the
    /// case cost. Example: factor 12, cost 0.83, case 10.00 gives 12 * 0.83 = 9.96, which differs
    /// from 10.00, while 10.00 / 12 rounds to 0.83, so 10.00 is returned. If the case equals unit
    /// times factor, null is returned and the line reads as unit-cost entry.
    /// </summary>
    internal static decimal? RestoreEnteredCaseCost(decimal factor, decimal unitCost, decimal caseCost) =>
        factor > 0 && caseCost >= 0 && caseCost != Money(unitCost * factor) && Money(caseCost / factor) == Money(unitCost)
            ? caseCost
            : null;

    /// <summary>
    /// Maps one catalog row into the item record by position in its constructor. Both item query
    /// shapes must therefore supply every column named here. PREVIOUSCASECOST stays null only when
    /// the item has neither a case cost nor a cost.
    /// </summary>
    private static FirebirdStockDocumentItem ReadItem(DbDataReader reader) => new(
        Integer(reader, "ID"), FieldText(reader, "BARCODE"), FieldText(reader, "DESCRIP"),
        Decimal(reader, "COST"), Decimal(reader, "PRICE1"), Decimal(reader, "VPRICE1"),
        Integer(reader, "TAX_TABLE"), Decimal(reader, "TAXRATE"), Integer(reader, "DPTO"),
        Integer(reader, "SECTION"), Integer(reader, "VENDOR"), Decimal(reader, "CASEQTY"),
        Decimal(reader, "ORDER_POINT"), Decimal(reader, "MINONHAND"), Decimal(reader, "MAXONHAND"),
        Decimal(reader, "ONHAND"), FieldText(reader, "REFERENCE"))
    {
        PreviousCaseCost = reader.IsDBNull(reader.GetOrdinal("PREVIOUSCASECOST")) ? null : Decimal(reader, "PREVIOUSCASECOST")
    };

    private static async Task InsertHeaderAsync(FbConnection connection, FbTransaction transaction, StockDocumentConfig config, FirebirdStockDocument value, CancellationToken cancellationToken)
    {
        // The number column goes first, followed by the shared header columns in their fixed
        // order.
        var columns = new[] { config.NumberColumn }.Concat(HeaderFields).ToArray();
        // Column names come only from the config and HeaderFields, never from input.
        await using var command = new FbCommand($"INSERT INTO {config.HeaderTable} ({string.Join(',', columns)}) VALUES ({string.Join(',', columns.Select(column => "@" + column.ToLowerInvariant()))})", connection, transaction);
        AddHeaderParameters(command, config, value, true);
        var rows = await command.ExecuteNonQueryAsync(cancellationToken);
        // A trigger or constraint that results in zero rows stops the save before any lines are
        // written.
        if (rows != 1) throw new InvalidOperationException("Firebird did not create exactly one " + config.HeaderTable + " record.");
    }

    private static async Task UpdateHeaderAsync(FbConnection connection, FbTransaction transaction, StockDocumentConfig config, FirebirdStockDocument value, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand($"UPDATE {config.HeaderTable} SET {string.Join(',', HeaderFields.Select(column => column + "=@" + column.ToLowerInvariant()))} WHERE {config.NumberColumn}=@number", connection, transaction);
        AddHeaderParameters(command, config, value, false);
        var rows = await command.ExecuteNonQueryAsync(cancellationToken);
        if (rows != 1) throw new InvalidOperationException("Firebird did not update exactly one " + config.HeaderTable + " record.");
    }

    /// <summary>
    /// Binds the header values for both insert and update. Only the number parameter's name differs
    /// between the two.
    /// </summary>
    private static void AddHeaderParameters(FbCommand command, StockDocumentConfig config, FirebirdStockDocument value, bool inserting)
    {
        // On insert the number binds to a parameter named after the number column; on update it
        // binds to @number in the WHERE clause.
        command.Parameters.AddWithValue(inserting ? "@" + config.NumberColumn.ToLowerInvariant() : "@number", value.DocumentNumber!.Value);
        command.Parameters.AddWithValue("@idvendor", value.VendorId);
        command.Parameters.AddWithValue("@vendor", value.Vendor);
        // Zero means no source purchase order; SaveAsync consumes an order only when this is
        // positive on a new receiving.
        command.Parameters.AddWithValue("@numpo", value.PurchaseOrderNumber);
        // Bound as a typed Date at midnight. Normalize has already guaranteed the date is present,
        // so the null-forgiving access holds.
        command.Parameters.Add(new FbParameter("@datex", FbDbType.Date) { Value = value.Date!.Value.ToDateTime(TimeOnly.MinValue) });
        command.Parameters.AddWithValue("@taxcost", value.TaxCost);
        command.Parameters.AddWithValue("@tcost", value.CostTotal);
        command.Parameters.AddWithValue("@tsale", value.SaleTotal);
        // The user id is written as supplied on the input; Normalize does not check it.
        command.Parameters.AddWithValue("@nuser", value.UserId);
        command.Parameters.AddWithValue("@numinv", value.Invoice);
        command.Parameters.AddWithValue("@ttotal", value.Total);
        command.Parameters.AddWithValue("@ttax", value.Tax);
        command.Parameters.AddWithValue("@tdiscount", value.Discount);
    }

    /// <summary>
    /// Inserts one detail row per line, binding a parameter for each column. Returns add NUMREF,
    /// receivings do not. Vendor, user and date come from the header, so every line carries the
    /// document's values for them.
    /// </summary>
    private static async Task InsertLineAsync(FbConnection connection, FbTransaction transaction, StockDocumentConfig config, FirebirdStockDocument header, FirebirdStockDocumentLine line, CancellationToken cancellationToken)
    {
        // NUMREF is appended only when the kind stores a line reference.
        var columns = new[] { config.NumberColumn }.Concat(DetailFields)
            .Concat(config.HasReference ? ["NUMREF"] : Array.Empty<string>()).ToArray();
        // Column names come from fixed lists; every value goes through a parameter.
        await using var command = new FbCommand($"INSERT INTO {config.DetailTable} ({string.Join(',', columns)}) VALUES ({string.Join(',', columns.Select(column => "@" + column.ToLowerInvariant()))})", connection, transaction);
        command.Parameters.AddWithValue("@" + config.NumberColumn.ToLowerInvariant(), header.DocumentNumber!.Value);
        // A header-level purchase order number overrides the line's own; otherwise each line keeps
        // the one it carried.
        command.Parameters.AddWithValue("@numpo", header.PurchaseOrderNumber > 0 ? header.PurchaseOrderNumber : line.PurchaseOrderNumber);
        command.Parameters.AddWithValue("@iditem", line.ItemId);
        command.Parameters.AddWithValue("@barcode", line.Barcode);
        command.Parameters.AddWithValue("@descrip", line.Description);
        command.Parameters.AddWithValue("@typedoc", line.DocumentType);
        command.Parameters.AddWithValue("@qtypo", line.OrderedQuantity);
        command.Parameters.AddWithValue("@qty", line.Quantity);
        command.Parameters.AddWithValue("@rqty", line.ReceivedQuantity);
        command.Parameters.AddWithValue("@cost", line.UnitCost);
        command.Parameters.AddWithValue("@mg", line.MarkupPercent);
        command.Parameters.AddWithValue("@price", line.PriceEach);
        command.Parameters.AddWithValue("@costext", line.CostExtended);
        command.Parameters.AddWithValue("@priceext", line.PriceExtended);
        command.Parameters.AddWithValue("@taxtable", line.TaxTable);
        command.Parameters.AddWithValue("@dpto", line.DepartmentId);
        command.Parameters.AddWithValue("@section", line.SectionId);
        // The header vendor is written to each line, overriding any vendor the line carried in.
        command.Parameters.AddWithValue("@idvendor", header.VendorId);
        command.Parameters.AddWithValue("@nuser", header.UserId);
        command.Parameters.AddWithValue("@taxvalue", line.TaxValue);
        command.Parameters.AddWithValue("@unit", line.UnitFactor);
        // Each line stores the document date, so editing the header date rewrites it on every line
        // during a save.
        command.Parameters.Add(new FbParameter("@datex", FbDbType.Date) { Value = header.Date!.Value.ToDateTime(TimeOnly.MinValue) });
        // TIMEX records the server's local wall-clock time of the insert, not the document date.
        command.Parameters.AddWithValue("@timex", DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
        // TCOST on a line stores the case cost, which RestoreEnteredCaseCost later compares with
        // COST and UNIT.
        command.Parameters.AddWithValue("@tcost", line.CaseCost);
        command.Parameters.AddWithValue("@ttax", line.LineTax);
        command.Parameters.AddWithValue("@ttotal", line.TotalExtended);
        command.Parameters.AddWithValue("@tdiscount", line.Discount);
        // Binds the reference only when the column list above included NUMREF.
        if (config.HasReference) command.Parameters.AddWithValue("@numref", line.Reference);
        var rows = await command.ExecuteNonQueryAsync(cancellationToken);
        // A single failed line insert aborts the whole save.
        if (rows != 1) throw new InvalidOperationException("Firebird did not create exactly one " + config.DetailTable + " row.");
    }

    /// <summary>
    /// Moves stock for each line through a stored procedure, one call per line, so repeated items
    /// are moved once per line. A positive direction adds and any other value subtracts.
    /// </summary>
    private static async Task ApplyInventoryAsync(
        FbConnection connection,
        FbTransaction transaction,
        IReadOnlyList<FirebirdStockDocumentLine> lines,
        int direction,
        CancellationToken cancellationToken)
    {
        // Reversals pass the negated kind direction, so a receiving is undone through
        // ITEM_QTY_LESS and a return through ITEM_QTY_ADD.
        var procedure = direction > 0 ? "ITEM_QTY_ADD" : "ITEM_QTY_LESS";
        foreach (var line in lines)
        {
            await using var command = new FbCommand("EXECUTE PROCEDURE " + procedure + "(@item,@quantity)", connection, transaction);
            command.Parameters.AddWithValue("@item", line.ItemId);
            // Stock moves in eaches. Example: 3 cases of 12 add 36 units.
            command.Parameters.AddWithValue("@quantity", Money(line.Quantity * line.UnitFactor));
            // The procedure's result is not checked; any error it raises fails the transaction.
            await command.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    // VPRICE1 holds the price with tax and PRICE1 the pre-tax price.
    // Only a changed tuple is reported.
    internal static ReceivingItemPriceChange? DetectPriceChange(
        FirebirdStockDocumentLine line,
        string barcode,
        string description,
        decimal oldCaseCost,
        decimal oldCost,
        decimal oldPrice,
        decimal oldVatPrice,
        decimal? oldCaseQuantity = null)
    {
        // The stored price is pre-tax: PriceEach minus the per-each tax value. Example: 1.07 -
        // 0.07 = 1.00.
        var price = Money(line.PriceEach - line.TaxValue);
        // Returns null only when case cost, unit cost, pre-tax price and taxed price all match the
        // item. The case quantity must match too, unless no old case quantity is given.
        if (oldCaseCost == line.CaseCost && oldCost == line.UnitCost
            && oldPrice == price && oldVatPrice == line.PriceEach
            && (oldCaseQuantity is null || oldCaseQuantity == line.UnitFactor)) return null;
        // The flag reports whether a sale price changed. Example: a new cost with unchanged prices
        // returns a change with the flag false.
        return new(line.ItemId, barcode, description, oldVatPrice, line.PriceEach,
            line.CaseCost, line.UnitCost, price,
            oldPrice != price || oldVatPrice != line.PriceEach, line.UnitFactor);
    }

    /// <summary>
    /// Writes the line's cost, both prices, case cost and factor to the item, and stamps DATEUP
    /// with the document date. It expects exactly one updated row.
    /// </summary>
    private static async Task UpdateItemPriceAsync(
        FbConnection connection,
        FbTransaction transaction,
        DateOnly date,
        FirebirdStockDocumentLine line,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(
            "UPDATE ITEMS SET COST=@cost,PRICE1=@price,VPRICE1=@vatPrice,DATEUP=@date," +
            "CASECOST=@caseCost,CASEQTY=@caseQuantity WHERE ID=@id",
            connection,
            transaction);
        command.Parameters.AddWithValue("@cost", line.UnitCost);
        // The same pre-tax derivation as DetectPriceChange, so the written PRICE1 matches the
        // value that was compared.
        command.Parameters.AddWithValue("@price", Money(line.PriceEach - line.TaxValue));
        command.Parameters.AddWithValue("@vatPrice", line.PriceEach);
        command.Parameters.Add(new FbParameter("@date", FbDbType.Date) { Value = date.ToDateTime(TimeOnly.MinValue) });
        command.Parameters.AddWithValue("@caseCost", line.CaseCost);
        // CASEQTY takes the line's factor, so later searches derive the previous case cost from
        // this new quantity.
        command.Parameters.AddWithValue("@caseQuantity", line.UnitFactor);
        command.Parameters.AddWithValue("@id", line.ItemId);
        var rows = await command.ExecuteNonQueryAsync(cancellationToken);
        // A missing item aborts the save and rolls back every earlier write.
        if (rows != 1) throw new InvalidOperationException(
            $"Firebird item {line.ItemId} could not be updated with the receiving cost and price.");
    }

    /// <summary>
    /// Reserves the next document number through AUTOSEQ, keyed by header table. The number is
    /// taken inside the save transaction, which the existing note covers for failure.
    /// </summary>
    private static async Task<int> NextNumberAsync(FbConnection connection, FbTransaction transaction, StockDocumentConfig config, CancellationToken cancellationToken)
    {
        // The table name is concatenated into the statement, which is only done with the fixed
        // names from Config.
        await using var command = new FbCommand("EXECUTE PROCEDURE AUTOSEQ('" + config.HeaderTable + "')", connection, transaction);
        // AUTOSEQ's first output value is taken as the number.
        var value = await command.ExecuteScalarAsync(cancellationToken);
        if (value is null or DBNull) throw new InvalidOperationException("Firebird AUTOSEQ did not reserve a " + config.Label.ToLowerInvariant() + " number.");
        // The output is converted to an int with the invariant culture.
        return Convert.ToInt32(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Checks that the vendor id still exists, inside the save transaction.
    /// </summary>
    private static async Task EnsureVendorExistsAsync(FbConnection connection, FbTransaction transaction, int vendorId, CancellationToken cancellationToken)
    {
        // Only existence is needed, so a single id is selected.
        await using var command = new FbCommand("SELECT FIRST 1 ID FROM VENDOR WHERE ID=@id", connection, transaction);
        command.Parameters.AddWithValue("@id", vendorId);
        // ExecuteScalar returns null only when no row matches, which fails the save before
        // anything is written.
        if (await command.ExecuteScalarAsync(cancellationToken) is null)
            throw new InvalidOperationException("The selected vendor no longer exists in Firebird VENDOR.");
    }

    /// <summary>
    /// The header, detail, vendor and catalog tables are all checked before any document SQL runs,
    /// since the column lists below are built from these names.
    /// </summary>
    private static async Task EnsureSchemaAsync(FbConnection connection, FbTransaction transaction, StockDocumentConfig config, CancellationToken cancellationToken)
    {
        // The header table is checked with its number column followed by the shared header fields.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, config.HeaderTable,
            [config.NumberColumn, .. HeaderFields], cancellationToken);
        // NUMREF is required in the detail table only for returns, matching InsertLineAsync.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, config.DetailTable,
            [config.NumberColumn, .. DetailFields, .. (config.HasReference ? ["NUMREF"] : Array.Empty<string>())], cancellationToken);
        // VENDOR is checked because saves verify the vendor id before writing.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "VENDOR",
            ["ID", "DESCRIP"], cancellationToken);
        // Catalog tables are checked because document line reads join ITEMS, ITEMS_BAL and
        // TAXTABLE.
        await EnsureCatalogSchemaAsync(connection, transaction, cancellationToken);
    }

    /// <summary>
    /// Checks the purchase order tables read by ReadPurchaseOrdersAsync and ReadPurchaseOrderAsync,
    /// and deleted when a receiving consumes an order.
    /// </summary>
    private static async Task EnsurePurchaseSchemaAsync(FbConnection connection, FbTransaction transaction, CancellationToken cancellationToken)
    {
        // These names match the header columns selected from HPURCHASE.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "HPURCHASE",
            ["NUMPUR", "IDVENDOR", "VENDOR", "DATEX", "NUMINV", "TCOST", "TSALE",
             "TAXCOST", "TTAX", "TDISCOUNT", "TTOTAL", "NUSER"], cancellationToken);
        // DPURCHASE is keyed by NUMPUR followed by the same detail field list as the document
        // tables.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "DPURCHASE",
            [.. new[] { "NUMPUR" }.Concat(DetailFields)], cancellationToken);
    }

    /// <summary>
    /// Checks the catalog tables read by item searches and line joins. ITEMS also lists DATEUP and
    /// CASECOST, which UpdateItemPriceAsync writes.
    /// </summary>
    private static async Task EnsureCatalogSchemaAsync(FbConnection connection, FbTransaction transaction, CancellationToken cancellationToken)
    {
        // Includes the five tax flags used by the tax-rate expression and the columns written when
        // item prices are updated.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "ITEMS",
            ["ID","BARCODE","DESCRIP","COST","PRICE1","VPRICE1","TAX_TABLE","TAX1","TAX2","TAX3","TAX4","TAX5",
             "DPTO","SECTION","VENDOR","CASEQTY","ORDER_POINT","MINONHAND","MAXONHAND","REFERENCE","NUMSTOCK1",
             "NUMSTOCK2","NUMSTOCK3","DATEUP","CASECOST"], cancellationToken);
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "ITEMS_AUX",
            ["ID","BARCODE"], cancellationToken);
        // ITEMS_BAL supplies the on-hand balance that the queries join.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "ITEMS_BAL",
            ["ID","BALANCE"], cancellationToken);
        // TAXTABLE supplies the five rates that the tax-rate expression reads from row 1.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "TAXTABLE",
            ["ID","VALUETAX1","VALUETAX2","VALUETAX3","VALUETAX4","VALUETAX5"], cancellationToken);
    }

    /// <summary>
    /// Raises a conflict when a stored document's checksum differs from the one the client read.
    /// Comparison is ordinal after trimming the expected value, so case differences in the hex
    /// count as a change.
    /// </summary>
    private static void EnsureNotChanged(FirebirdStockDocument? current, string? expectedChecksum, StockDocumentConfig config)
    {
        // An empty expected checksum skips the check, and a new document (null current) is never
        // compared.
        if (current is not null && !string.IsNullOrWhiteSpace(expectedChecksum) && !string.Equals(current.Checksum, expectedChecksum.Trim(), StringComparison.Ordinal))
            throw new InvalidOperationException("The " + config.Label.ToLowerInvariant() + " changed in Firebird. Reopen it before saving.");
    }

    /// <summary>
    /// The checksum hashes the JSON of the document after clearing fields that are not stored,
    /// are per-request (flags, previous case values, reported changes) or are read live from the
    /// item (on hand, order point, limits, case quantity). A reread of unchanged rows therefore
    /// gives the same hash, even after another document moved the same item.
    /// </summary>
    internal static string ComputeChecksum(FirebirdStockDocument value)
    {
        // Any field added to the document or line records changes the serialized JSON. Fields that
        // do not come from the document's own rows must be cleared here, or the check will report
        // false conflicts.
        var normalized = value with { Checksum = "", ExpectedChecksum = "", UpdateItemPrices = false,
            ItemPriceChanges = null, LogServerRecorded = null,
            Lines = value.Lines.Select(line => line with { PreviousCaseCost = null, PreviousCaseQuantity = null,
                CaseQuantity = 0, OrderPoint = 0, MinimumOnHand = 0, MaximumOnHand = 0, OnHand = 0 }).ToArray() };
        // SHA-256 over the UTF-8 JSON, rendered as 64 lower-case hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(normalized)))).ToLowerInvariant();
    }

    /// <summary>
    /// Receivings add stock and store no line reference; returns remove stock and store NUMREF.
    /// </summary>
    private static StockDocumentConfig Config(string kind) => kind.Trim().ToLowerInvariant() switch
    {
        "receiving" => new("receiving", "HRECEIVING", "DRECEIVING", "NUMREC", "Receiving", 1, false),
        "return" or "receiving_return" => new("return", "HRETURN", "DRETURN", "NUMRET", "Return", -1, true),
        _ => throw new InvalidOperationException("Choose receiving or return stock document type.")
    };

    /// <summary>
    /// Runs one non-query with the given parameters and returns the affected row count, which
    /// callers check when it matters.
    /// </summary>
    private static async Task<int> ExecuteAsync(FbConnection connection, FbTransaction transaction, string sql, IReadOnlyList<(string Name, object? Value)> parameters, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(sql, connection, transaction);
        // Parameters are added in list order; names must match those used in the SQL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        return await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Every read method uses this snapshot, NoWait, read-only transaction, so reads never write
    /// and never wait on locks.
    /// </summary>
    private static Task<FbTransaction> BeginReadAsync(FbConnection connection, CancellationToken cancellationToken) =>
        connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Read
        }, cancellationToken);

    /// <summary>
    /// Builds a connection from the store's profile with SQL dialect 3, no pooling and database
    /// triggers disabled. The command timeout is clamped to between 5 and 600 seconds. Example: a
    /// configured 2 becomes 5, and 1000 becomes 600.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile) => new()
    {
        Database = profile.Database,
        DataSource = profile.Host,
        Port = profile.Port,
        UserID = profile.User,
        Password = profile.Password,
        Charset = profile.Charset,
        Dialect = 3,
        Pooling = false,
        NoDatabaseTriggers = true,
        ConnectionTimeout = 15,
        CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600),
        ServerType = FbServerType.Default
    };

    /// <summary>
    /// Every amount is clamped to ±99,999,999,999.99 and rounded half away from zero to cents.
    /// Example: 2.345 becomes 2.35.
    /// </summary>
    private static decimal Money(decimal value) => decimal.Round(Math.Clamp(value, -99999999999.99m, 99999999999.99m), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Normalizes a header or line text field and enforces its column length. Null becomes an empty
    /// string. Example: "  inv-12 " becomes "INV-12", six characters.
    /// </summary>
    private static string Text(string? value, int maximum, string label)
    {
        // Text is trimmed and upper-cased before the length check, so surrounding spaces do not
        // count toward the limit.
        var text = value?.Trim().ToUpperInvariant() ?? "";
        // Length is counted after trimming and upper-casing.
        if (text.Length > maximum) throw new InvalidOperationException(label + " is too long.");
        return text;
    }

    /// <summary>
    /// NULL reads as an empty string, and trailing spaces, such as fixed-width padding, are
    /// removed. Leading spaces are kept.
    /// </summary>
    private static string FieldText(DbDataReader reader, string name)
        => reader.IsDBNull(reader.GetOrdinal(name)) ? "" : (Convert.ToString(reader[name], CultureInfo.InvariantCulture)?.TrimEnd() ?? "");
    /// <summary>
    /// NULL reads as 0, so a missing id and a zero id cannot be told apart by callers.
    /// </summary>
    private static int Integer(DbDataReader reader, string name)
        => reader.IsDBNull(reader.GetOrdinal(name)) ? 0 : Convert.ToInt32(reader[name], CultureInfo.InvariantCulture);

    /// <summary>
    /// NULL reads as 0m, and values convert with the invariant culture.
    /// </summary>
    private static decimal Decimal(DbDataReader reader, string name)
        => reader.IsDBNull(reader.GetOrdinal(name)) ? 0m : Convert.ToDecimal(reader[name], CultureInfo.InvariantCulture);

    /// <summary>
    /// Positional variant used where columns are read by index rather than by name.
    /// </summary>
    private static decimal DecimalAt(DbDataReader reader, int index)
        => reader.IsDBNull(index) ? 0m : Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);

    /// <summary>
    /// NULL gives a null date; any time part of the stored value is dropped.
    /// </summary>
    private static DateOnly? Date(DbDataReader reader, string name)
        => reader.IsDBNull(reader.GetOrdinal(name)) ? null : DateOnly.FromDateTime(Convert.ToDateTime(reader[name], CultureInfo.InvariantCulture));

    /// <summary>
    /// Fixed per-kind settings: public kind name, header and detail tables, number column, label
    /// for messages, stock sign (+1 adds, -1 removes), and whether lines store NUMREF.
    /// </summary>
    private sealed record StockDocumentConfig(
        string Kind,
        string HeaderTable,
        string DetailTable,
        string NumberColumn,
        string Label,
        int InventoryDirection,
        bool HasReference);
}
