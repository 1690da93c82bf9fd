/*
 * Serves the manager-report endpoints for one organization and store: full report reads, PDF
 * export, criteria pick lists and reference search. Each public method resolves the store's
 * connection profile, opens the main Firebird database with a read transaction, and commits that
 * transaction only after all reads finish. ReadAsync also builds the company header and reads the
 * store setup, then dispatches on the lowercased report key. The two DETSALE-based reports
 * additionally open the sales database. The finished report is passed through
 * ManagerReportLanguage with the store's LANG setting. The static helpers at the end build report
 * columns, rows, metrics and rounded money values shared by the per-report readers.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using static OblaRo.ProductEdge.FirebirdCustomerSql;

namespace OblaRo.ProductEdge;

/// <summary>
/// The report dispatcher: opens the main (and, for DETSALE reports, the sales) database, reads the
/// company header and hands the criteria to the per-report reader named by the report key.
/// </summary>
public sealed partial class FirebirdManagerReportService
{
    /// <summary>
    /// Resolves the connection profile for an organization and store, and rejects a store without
    /// one.
    /// </summary>
    private readonly FirebirdConnectionProfileStore _profiles;
    /// <summary>
    /// Used here only to resolve the name of the sales database that holds DETSALE.
    /// </summary>
    private readonly FirebirdPurchaseService _purchases;
    /// <summary>
    /// Passed with each profile to FirebirdCustomerSql.BuildConnection.
    /// </summary>
    private readonly EdgeOptions _options;
    /// <summary>
    /// Its ReadAsync returns the company rows used for the report header.
    /// </summary>
    private readonly FirebirdCompanyService dpo;
    /// <summary>
    /// Its ReadAsync returns store setup values; the LANG value selects the report language.
    /// </summary>
    private readonly FirebirdStoreSetupService dpp;

    /// <summary>Approved DSITRANS rows, the same test the daily and card-type queries spell out.</summary>
    private const string ApprovedCardTransactionsPredicate = """
(TRIM(DSIXRETURNCODE)='000000'
  OR (UPPER(TRIM(RESPONSEORIGIN))='PAXPOSLINK' AND TRIM(DSIXRETURNCODE) IN ('000002','000003'))
  OR (UPPER(TRIM(RESPONSEORIGIN))='CODEPAYECRHUB' AND TRIM(DSIXRETURNCODE) IN ('000','0','103')))
""";

    private const string CardTransactionsSource = "DSITRANS · live Firebird";

    /// <summary>One row over MaximumRows is read so that the reader can tell the result was cut.</summary>
    private const string EwicTransactionsSql = """
SELECT FIRST 20001 XTYPE,INVOICE,STATION,CLERK,XDATE,XTIME,TOTALR,TOTALA,REF,AUTHCODE,CAT,CSUB,
  MEASURE,ITEM,UPC,PRICE,CANT,PRICEORIG,CANTORIG
FROM EWICTRANS WHERE XDATE>=@dateFrom AND XDATE<=@dateTo
ORDER BY XDATE,INVOICE,XTIME
""";

    /// <summary>
    /// The order of work is: validate the range, normalize the key, load the profile, header and
    /// setup, open the main database, build the report, commit, and apply the language.
    /// </summary>
    public async Task<FirebirdManagerReport> ReadAsync(string organizationId, string storeId, string reportKey,
        FirebirdManagerReportCriteria criteria, CancellationToken cancellationToken)
    {
        ValidateDateRange(criteria.DateFrom, criteria.DateTo);
        // A null or blank key becomes "" and falls through to "Unknown report." once the
        // connections are open.
        var key = (reportKey ?? "").Trim().ToLowerInvariant();
        var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var context = await ReadContextAsync(organizationId, storeId, cancellationToken);
        var setup = await dpp.ReadAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await ReadTransactionAsync(connection, cancellationToken);
        FirebirdManagerReport report;
        // Sales detail (DETSALE) lives in the sales database named by PELRAVEL.DAT.
        if (key is "item-sale-history" or "top-bottom-items")
        {
            // Only the database of the main profile's connection settings is changed, pointing at
            // the resolved sales database.
            var builder = BuildConnection(profile);
            builder.Database = await _purchases.ResolveSalesDatabaseAsync(profile, cancellationToken);
            await using var sales = new FbConnection(builder.ConnectionString);
            await sales.OpenAsync(cancellationToken);
            await using var salesTransaction = await ReadTransactionAsync(sales, cancellationToken);
            // Item sale history reads only the sales database. The top and bottom items reader
            // also receives the main connection and transaction.
            report = key == "item-sale-history"
                ? await ReadItemSaleHistoryAsync(sales, salesTransaction, context, criteria, cancellationToken)
                : await ReadTopBottomItemsAsync(sales, salesTransaction, connection, transaction, context, criteria, cancellationToken);
            // The sales transaction is committed before its connection is disposed at the end of
            // this block.
            await salesTransaction.CommitAsync(cancellationToken);
        }
        else
        {
            // Arms are tried in order. The guarded "customer-history" arm must stay above the
            // throwing one. `is > 0` treats a null CustomerId like 0, so it asks the user to
            // choose a customer.
            report = key switch
            {
                "gross-sales" => await ReadGrossSalesAsync(connection, transaction, context, criteria, cancellationToken),
                "cashier-sales" => await ReadCashierSalesAsync(connection, transaction, context, criteria, cancellationToken),
                "cards-daily-transactions" => await ReadCardTransactionsAsync(connection, transaction, context, criteria.DateFrom, criteria.DateTo, criteria.Variant ?? "", cancellationToken),
                "ewic-transactions" => await ReadEwicTransactionsAsync(connection, transaction, context, criteria.DateFrom, criteria.DateTo, cancellationToken),
                "customer-history" when criteria.CustomerId is > 0 => await ReadCustomerHistoryAsync(connection, transaction, context, criteria, cancellationToken),
                "customer-history" => throw new InvalidOperationException("Choose a customer."),
                "loyalty-members" => await ReadLoyaltyMembersAsync(connection, transaction, context, criteria, cancellationToken),
                "item-price-list" => await ReadItemPriceListAsync(connection, transaction, context, criteria, cancellationToken),
                "inventory-valuation" => await ReadInventoryValuationAsync(connection, transaction, context, criteria, cancellationToken),
                "physical-inventory-worksheet" => await ReadPhysicalInventoryWorksheetAsync(connection, transaction, context, criteria, cancellationToken),
                "negative-on-hand" => await ReadNegativeOnHandAsync(connection, transaction, context, criteria, cancellationToken),
                "special-promo-prices" => await ReadSpecialPromoPricesAsync(connection, transaction, context, criteria, cancellationToken),
                "mix-match-report" => await ReadMixMatchReportAsync(connection, transaction, context, criteria, cancellationToken),
                "price-change-audit" => await ReadPriceChangeAuditAsync(connection, transaction, context, criteria, cancellationToken),
                "inventory-adjustments" => await ReadInventoryAdjustmentsAsync(connection, transaction, context, criteria, cancellationToken),
                "inventory-loss-store-use" => await ReadInventoryLossStoreUseAsync(connection, transaction, context, criteria, cancellationToken),
                _ => throw new InvalidOperationException("Unknown report.")
            };
        }
        // A reader that throws leaves this commit unreached, and the transaction is disposed with
        // the connection.
        await transaction.CommitAsync(cancellationToken);
        // A missing LANG entry, or a value that converts to null, passes "" to
        // ManagerReportLanguage.Apply.
        return ManagerReportLanguage.Apply(report, setup.Values.TryGetValue("LANG", out var language)
            ? Convert.ToString(language, CultureInfo.InvariantCulture) ?? "" : "");
    }

    public async Task<ManagerReportPdf> CreatePdfAsync(string organizationId, string storeId, string reportKey,
        FirebirdManagerReportCriteria criteria, CancellationToken cancellationToken)
    {
        // Going through ReadAsync gives the PDF the same validation, dispatch and language as the
        // on-screen report.
        var report = await ReadAsync(organizationId, storeId, reportKey, criteria, cancellationToken);
        // The file name is the product prefix, the report key and both dates as yyyyMMdd joined by
        // hyphens.
        return new ManagerReportPdf(ManagerReportPdfRenderer.CreatePdf(report),
            $"OblaRo-{report.Key}-{criteria.DateFrom:yyyyMMdd}-{criteria.DateTo:yyyyMMdd}.pdf");
    }

    /// <summary>
    /// The pick lists of the report criteria. Every list is read for every report; the page shows
    /// those its report uses.
    /// </summary>
    public async Task<FirebirdManagerReportFilters> ReadFiltersAsync(string organizationId, string storeId, string reportKey,
        CancellationToken cancellationToken)
    {
        // Every list is read for any report key, so the cost is the same for every page.
        var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await ReadTransactionAsync(connection, cancellationToken);
        // The table name is interpolated, so List is only ever called with the fixed table names
        // below. Rows are sorted by description, then ID.
        async Task<IReadOnlyList<FirebirdManagerReportReference>> List(string table) =>
            (await QueryAsync(connection, transaction, $"SELECT ID,DESCRIP FROM {table} ORDER BY DESCRIP,ID", null, cancellationToken))
                .Records.Select(record => new FirebirdManagerReportReference(Int(record, "ID"), Txt(record, "DESCRIP"))).ToArray();
        // The awaits run one after another in argument order on the single connection and
        // transaction. Stations contribute only their IDs.
        var filters = new FirebirdManagerReportFilters(await List("EMPLOYEE"), await List("VENDOR"),
            (await QueryAsync(connection, transaction, "SELECT ID FROM STATION ORDER BY ID", null, cancellationToken))
                .Records.Select(record => Int(record, "ID")).ToArray(),
            await List("DPTO"), await List("SECTION"), await List("CATEGORY"), await List("FAMILY"));
        await transaction.CommitAsync(cancellationToken);
        return filters;
    }

    /// <summary>
    /// Finds up to limit references of one kind by id or by a part of the description (items also by
    /// UPC). The loyalty report's customers are loyalty members, every other report's are customers.
    /// </summary>
    public async Task<IReadOnlyList<FirebirdManagerReportReference>> SearchReferencesAsync(string organizationId,
        string storeId, string reportKey, string kind, string query, int limit, CancellationToken cancellationToken)
    {
        // The table is always one of these fixed names, which is what allows it to be interpolated
        // into the SQL below. An unknown kind is rejected before any connection is opened.
        var table = (kind ?? "").Trim().ToLowerInvariant() switch
        {
            "customer" when reportKey == "loyalty-members" => "LOYALTY_CUS",
            "customer" => "CUSTOMER",
            "item" => "ITEMS",
            "vendor" => "VENDOR",
            "cashier" => "EMPLOYEE",
            "department" => "DPTO",
            "section" => "SECTION",
            "category" => "CATEGORY",
            "division" => "FAMILY",
            _ => throw new InvalidOperationException("Unknown reference kind.")
        };
        // A null query is handled as blank; a blank query gives the pattern "%%", which matches
        // every non-null description.
        var text = (query ?? "").Trim();
        var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await ReadTransactionAsync(connection, cancellationToken);
        // limit is interpolated into FIRST and also passed to QueryAsync. The ITEMS table alone
        // adds an exact barcode match.
        var data = await QueryAsync(connection, transaction,
            $"SELECT FIRST {limit} ID,DESCRIP FROM {table} WHERE (@id>0 AND ID=@id) OR UPPER(DESCRIP) LIKE @pattern" +
            (table == "ITEMS" ? " OR BARCODE=@query" : "") + " ORDER BY DESCRIP,ID", command =>
            {
                // Text that is not an integer sets @id to 0, and the @id>0 test then switches off
                // the ID match. A query of "12" matches ID 12, any description containing "12"
                // and, for items, barcode "12".
                command.Parameters.Add(new FbParameter("@id", FbDbType.Integer) { Value = int.TryParse(text, out var id) ? id : 0 });
                // Both sides are uppercased, so the description match is a case-insensitive
                // "contains".
                command.Parameters.Add(new FbParameter("@pattern", FbDbType.VarChar) { Value = "%" + text.ToUpperInvariant() + "%" });
                if (table == "ITEMS") command.Parameters.Add(new FbParameter("@query", FbDbType.VarChar) { Value = text });
            }, cancellationToken, limit);
        // The records are already loaded, so the commit comes before they are projected to
        // references.
        await transaction.CommitAsync(cancellationToken);
        return data.Records.Select(record => new FirebirdManagerReportReference(Int(record, "ID"), Txt(record, "DESCRIP"))).ToArray();
    }

    /// <summary>
    /// The report header names the first enabled company row, else any row; with none it reads
    /// "OblaRo" with blank contact fields, as the clock report does.
    /// </summary>
    private async Task<ReportContext> ReadContextAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        // Enabled companies are preferred. Failing that, any row is used, and with no rows the
        // fallbacks below apply.
        var companies = await dpo.ReadAsync(organizationId, storeId, cancellationToken);
        var company = companies.FirstOrDefault(value => value.Enabled) ?? companies.FirstOrDefault();
        // The address is street, then "city, state", then zip, joined by spaces with blank parts
        // dropped. A blank state leaves the city alone without a trailing comma.
        var address = company is null ? "" : string.Join(" ", new[]
        {
            company.Street.Trim(), string.Join(", ", new[] { company.City.Trim(), company.State.Trim() }.Where(value => value.Length > 0)),
            company.Zip.Trim()
        }.Where(value => value.Length > 0));
        // The last argument is the tender label that the summary and dashboard widgets show as
        // "Tender 1".
        return new ReportContext(company?.Description.Trim() ?? "OblaRo", address, company?.Telephone.Trim() ?? "",
            company?.Fax.Trim() ?? "", "Tender 1");
    }

    private async Task<FirebirdManagerReport> ReadGrossSalesAsync(FbConnection connection, FbTransaction transaction,
        ReportContext context, FirebirdManagerReportCriteria criteria, CancellationToken cancellationToken)
    {
        // The close-out is ungrouped and filtered only by the optional station. The paid-out
        // summary below covers the whole date range for every station.
        var closeOut = (await ReadCloseOutAsync(connection, transaction, criteria.DateFrom, criteria.DateTo,
            null, criteria.Station, null, cancellationToken))[0];
        var paidOut = await ReadPaidOutSummaryAsync(connection, transaction, criteria.DateFrom, criteria.DateTo, cancellationToken);
        var rates = await ReadTaxRatesAsync(connection, transaction, cancellationToken);
        return BuildSummaryReport("gross-sales", "GROSS SALES REPORT", context, criteria.DateFrom, criteria.DateTo,
            "letter", closeOut, paidOut, rates, true, null);
    }

    private async Task<FirebirdManagerReport> ReadCashierSalesAsync(FbConnection connection, FbTransaction transaction,
        ReportContext context, FirebirdManagerReportCriteria criteria, CancellationToken cancellationToken)
    {
        // A null or non-positive cashier is refused before any query runs.
        if (criteria.CashierId is not > 0) throw new InvalidOperationException("Choose cashier");
        var closeOut = (await ReadCloseOutAsync(connection, transaction, criteria.DateFrom, criteria.DateTo,
            criteria.CashierId, criteria.Station, null, cancellationToken))[0];
        var paidOut = await ReadPaidOutSummaryAsync(connection, transaction, criteria.DateFrom, criteria.DateTo, cancellationToken);
        var cashier = await ReadReferenceLabelAsync(connection, transaction, "EMPLOYEE", criteria.CashierId.Value, cancellationToken);
        // Tax rates are passed as zeros for the cashier report. The subtitle is "Name (id)", or
        // "Cashier (id)" when the employee has no description.
        return BuildSummaryReport("cashier-sales", "CASHIER SALES REPORT", context, criteria.DateFrom, criteria.DateTo,
            "letter", closeOut, paidOut, new TaxRates(0, 0, 0), false, $"{FirstNotBlank(cashier, "Cashier")} ({criteria.CashierId})");
    }

    private static async Task<PaidOutSummary> ReadPaidOutSummaryAsync(FbConnection connection, FbTransaction transaction,
        DateOnly dateFrom, DateOnly dateTo, CancellationToken cancellationToken)
    {
        // NCASH and NCHECK count the rows with a nonzero cash or check amount. Because this is an
        // aggregate with no GROUP BY, it returns one row even when no rows match, and COALESCE
        // turns the empty sums into 0.
        await using var command = new FbCommand("""
SELECT COALESCE(SUM(CASE WHEN CASH<>0 THEN 1 ELSE 0 END),0) AS NCASH,COALESCE(SUM(CASH),0) AS CASH,
  COALESCE(SUM(CASE WHEN VCHECK<>0 THEN 1 ELSE 0 END),0) AS NCHECK,COALESCE(SUM(VCHECK),0) AS VCHECK,
  COALESCE(SUM(AMOUNT),0) AS AMOUNT
FROM PAIDOUT WHERE XDATE>=@dateFrom AND XDATE<=@dateTo
""", connection, transaction);
        AddDates(command, dateFrom, dateTo);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // The result of ReadAsync is not checked; this relies on the single-row guarantee above.
        await reader.ReadAsync(cancellationToken);
        return new PaidOutSummary(Integer(reader, "NCASH"), Decimal(reader, "CASH"), Integer(reader, "NCHECK"),
            Decimal(reader, "VCHECK"), Decimal(reader, "AMOUNT"));
    }

    /// <summary>The store has one tax setup row, TAXTABLE ID 1; without it every rate reads 0.</summary>
    private static async Task<TaxRates> ReadTaxRatesAsync(FbConnection connection, FbTransaction transaction,
        CancellationToken cancellationToken)
    {
        // Only ID 1 is read, and the rates are returned as stored.
        await using var command = new FbCommand("SELECT VALUETAX1,VALUETAX2,VALUETAX3 FROM TAXTABLE WHERE ID=1", connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken)
            ? new TaxRates(Decimal(reader, "VALUETAX1"), Decimal(reader, "VALUETAX2"), Decimal(reader, "VALUETAX3"))
            : new TaxRates(0, 0, 0);
    }

    /// <summary>
    /// The table name comes only from constants in this class; a missing row gives an empty label.
    /// </summary>
    private static async Task<string> ReadReferenceLabelAsync(FbConnection connection, FbTransaction transaction,
        string table, int value, CancellationToken cancellationToken)
    {
        // The table name is interpolated while the ID is a parameter, so callers must pass only
        // fixed table names.
        await using var command = new FbCommand($"SELECT DESCRIP FROM {table} WHERE ID=@id", connection, transaction);
        command.Parameters.Add(new FbParameter("@id", FbDbType.Integer) { Value = value });
        var label = await command.ExecuteScalarAsync(cancellationToken);
        // Both a missing row (null) and a NULL description (DBNull) give "".
        return label is null or DBNull ? "" : Convert.ToString(label, CultureInfo.InvariantCulture)!.Trim();
    }

    /// <summary>
    /// With a groupBy column, that column (CASHIER or STATION) is the first one read; the other
    /// one stays 0.
    /// </summary>
    private static CloseOutAggregate ReadCloseOut(FbDataReader reader)
    {
        // The first column's name decides which key is filled: STATION fills the station, CASHIER
        // fills the cashier, and any other first column leaves both 0. Every other field is read
        // by column name, so column order beyond the first does not matter.
        var first = reader.GetName(0).Trim().ToUpperInvariant();
        return new CloseOutAggregate(
            first == "STATION" ? Integer(reader, "STATION") : 0, first == "CASHIER" ? Integer(reader, "CASHIER") : 0,
            Integer(reader, "SOURCE_COUNT"), Decimal(reader, "COUNTS"), Decimal(reader, "M_TOTAL"),
            Decimal(reader, "C_EFE"), Decimal(reader, "M_EFE"), Decimal(reader, "C_DEB"), Decimal(reader, "M_DEB"),
            Decimal(reader, "C_CRE"), Decimal(reader, "M_CRE"), Decimal(reader, "C_EBT"), Decimal(reader, "M_EBT"),
            Decimal(reader, "C_EBTC"), Decimal(reader, "M_EBTC"), Decimal(reader, "C_GIF"), Decimal(reader, "M_GIF"),
            Decimal(reader, "C_CHE"), Decimal(reader, "M_CHE"), Decimal(reader, "C_WIC"), Decimal(reader, "M_WIC"),
            Decimal(reader, "C_CXC"), Decimal(reader, "M_CXC"), Decimal(reader, "C_DEV"), Decimal(reader, "M_DEV"),
            Decimal(reader, "N_CANC"), Decimal(reader, "M_CANC"), Decimal(reader, "N_RET"), Decimal(reader, "M_RET"),
            Decimal(reader, "N_DESC"), Decimal(reader, "M_DESC"), Decimal(reader, "N_VOID"), Decimal(reader, "M_VOID"),
            Decimal(reader, "TAX1"), Decimal(reader, "TAX2"), Decimal(reader, "TAX3"), Decimal(reader, "EXENTO"),
            Decimal(reader, "TAXABLE1"), Decimal(reader, "TAXABLE2"), Decimal(reader, "TAXABLE3"),
            Decimal(reader, "QTENDER1"), Decimal(reader, "TTENDER1"), Decimal(reader, "QDCASHBACK"), Decimal(reader, "QECASHBACK"),
            Decimal(reader, "TDCASHBACK"), Decimal(reader, "TECASHBACK"), Decimal(reader, "QCONTDEP"), Decimal(reader, "VCONTDEP"));
    }

    /// <summary>
    /// One group per invoice, in reading order; the group label carries the invoice header (station,
    /// clerk, date and time, requested and approved totals, reference and authorization).
    /// </summary>
    private static IReadOnlyList<FirebirdManagerReportRow> BuildEwicRows(List<EwicTransactionRecord> records) =>
        records.GroupBy(record => record.Invoice).SelectMany(group =>
        {
            // GroupBy keeps groups in the order each invoice first appears, which is the SQL order
            // XDATE, INVOICE, XTIME. The header comes from the invoice's first line.
            var head = group.First();
            var label = $"Invoice {head.Invoice} · {head.TransactionType} · Station {head.Station} · Clerk {head.Clerk} · " +
                $"{head.Date:MM/dd/yyyy} {head.Time} · Request {head.TotalRequest:0.00} · Approval {head.TotalApproval:0.00} · " +
                $"Ref {head.Reference} · Auth {head.AuthorizationCode}";
            // Every line of an invoice shares its group key and label, so the renderer draws one
            // band per invoice.
            return group.Select(record => Row(head.Invoice, label, new Dictionary<string, object?>
            {
                ["categorySub"] = $"{record.Category} / {record.Subcategory}", ["measure"] = record.Measure,
                ["upc"] = record.Upc, ["description"] = record.Item,
                ["quantityOriginal"] = record.QuantityOriginal, ["priceOriginal"] = record.PriceOriginal,
                ["quantityApproved"] = record.QuantityApproved, ["priceApproved"] = record.PriceApproved
            }));
        }).ToArray();

    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile) =>
        FirebirdCustomerSql.BuildConnection(profile, _options);

    /// <summary>
    /// Uses the clock report's range rule, so manager reports and clock reports accept the same
    /// ranges.
    /// </summary>
    private static void ValidateDateRange(DateOnly dateFrom, DateOnly dateTo) =>
        FirebirdClockTimeService.ValidateDateRange(dateFrom, dateTo);

    private static void AddDates(FbCommand command, DateOnly dateFrom, DateOnly dateTo)
    {
        AddDate(command, "@dateFrom", dateFrom);
        AddDate(command, "@dateTo", dateTo);
    }

    /// <summary>
    /// Null sections or metrics become empty lists, and the generated-at stamp is local server
    /// time.
    /// </summary>
    private static FirebirdManagerReport Report(string key, string title, string subtitle, ReportContext context,
        DateOnly dateFrom, DateOnly dateTo, string layout, IReadOnlyList<FirebirdManagerReportColumn> columns,
        IReadOnlyList<FirebirdManagerReportRow> rows, IReadOnlyList<FirebirdManagerReportSection>? sections = null,
        IReadOnlyList<FirebirdManagerReportMetric>? metrics = null, int sourceRecordCount = 0, bool isTruncated = false,
        string basisNote = "Firebird") =>
        new(key, title, subtitle, layout, context.CompanyName, context.CompanyAddress, context.Telephone, context.Fax,
            dateFrom, dateTo, DateTimeOffset.Now, columns, rows, sections ?? [], metrics ?? [], sourceRecordCount,
            isTruncated, basisNote);

    private static FirebirdManagerReportColumn Column(string key, string label, string format, string align, decimal weight) =>
        new(key, label, format, align, weight);

    /// <summary>
    /// Passing null for the group and label puts the row outside any group band.
    /// </summary>
    private static FirebirdManagerReportRow Row(IReadOnlyDictionary<string, object?> values) => Row(null, null, values);

    /// <summary>A row without a group (null) is drawn outside any group band.</summary>
    private static FirebirdManagerReportRow Row(string? group, string? groupLabel, IReadOnlyDictionary<string, object?> values) =>
        new(group!, groupLabel!, values);

    private static FirebirdManagerReportLine Line(string label, decimal? count, decimal amount) => new(label, count, amount);

    private static FirebirdManagerReportMetric Metric(string key, string label, object? value, string format) =>
        new(key, label, value, format);

    /// <summary>
    /// Rounds to cents, with midpoints away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>A missing key or a null value counts as 0.</summary>
    private static decimal Number(IReadOnlyDictionary<string, object?> values, string key) =>
        values.TryGetValue(key, out var value) && value is not null ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : 0;

    /// <summary>
    /// Missing or null values add 0, following Number.
    /// </summary>
    private static decimal Sum(IEnumerable<FirebirdManagerReportRow> rows, string key) => rows.Sum(row => Number(row.Values, key));

    /// <summary>
    /// With no non-blank value the result is "", which is why callers put a fixed fallback last.
    /// </summary>
    private static string FirstNotBlank(params string[] values) =>
        values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? "";

    /// <summary>
    /// A zero divisor returns 0 instead of throwing, so 50 / 0 gives 0 while 50 / 4 gives 12.5.
    /// </summary>
    private static decimal SafeDivide(decimal value, decimal divisor) => divisor == 0 ? 0 : value / divisor;

    /// <summary>The taxable base that yields this tax at rate percent; a zero rate gives 0.</summary>
    private static decimal TaxableFromTax(decimal tax, decimal rate) => rate == 0 ? 0 : Money(tax * 100 / rate);
}
