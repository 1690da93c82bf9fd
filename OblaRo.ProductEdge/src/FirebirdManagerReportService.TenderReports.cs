/*
 * Builds manager reports from Firebird tender data: approved card transactions in three layouts,
 * eWIC transaction detail, and close-out summaries. Each reader runs its SQL on the caller's
 * connection and transaction. It maps reader columns into row dictionaries or aggregates, then
 * passes columns, rows, sections and metrics to the shared Report factory. The card and eWIC
 * readers cap their row lists and flag truncation. BuildSummaryReport lays out one
 * CloseOutAggregate, produced by ReadCloseOutAsync from the CLOSE_OUT sums in CloseOutProjection,
 * as payment, other, tax and expense sections.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using static OblaRo.ProductEdge.FirebirdCustomerSql;

namespace OblaRo.ProductEdge;

public sealed partial class FirebirdManagerReportService
{
/// <summary>
/// Picks the DSITRANS query for a normalized variant. The "daily" and "card-type" queries spell out
/// the approval filter inline: return code 000000, or 000002/000003 from PAXPOSLINK, or 000/0/103
/// from CODEPAYECRHUB. Any other variant returns the detail query. For each CardSystemReferences
/// field, that query selects the real column when availableColumns lists it. Otherwise it selects
/// an empty VARCHAR of the field's MaxLength under the same name, so the result set still has a
/// column by that name. With availableColumns null, every such field becomes a placeholder.
/// </summary>
internal static string BuildCardTransactionsSql(string variant, IReadOnlySet<string>? availableColumns = null) => variant switch
{
    "daily" => """
SELECT COUNT(PURCHASE) AS NCOUNT,COALESCE(SUM(CAST(PURCHASE AS NUMERIC(12,2))),0) AS PURCHASE,XDATE
FROM DSITRANS WHERE XDATE>=@dateFrom AND XDATE<=@dateTo AND (TRIM(DSIXRETURNCODE)='000000'
  OR (UPPER(TRIM(RESPONSEORIGIN))='PAXPOSLINK' AND TRIM(DSIXRETURNCODE) IN ('000002','000003'))
  OR (UPPER(TRIM(RESPONSEORIGIN))='CODEPAYECRHUB' AND TRIM(DSIXRETURNCODE) IN ('000','0','103')))
GROUP BY XDATE ORDER BY XDATE
""",
    "card-type" => """
SELECT FIRST 20001 CARDTYPE,TRANCODE,COUNT(PURCHASE) AS NCOUNT,
  COALESCE(SUM(CAST(PURCHASE AS NUMERIC(12,2))),0) AS PURCHASE
FROM DSITRANS WHERE XDATE>=@dateFrom AND XDATE<=@dateTo AND (TRIM(DSIXRETURNCODE)='000000'
  OR (UPPER(TRIM(RESPONSEORIGIN))='PAXPOSLINK' AND TRIM(DSIXRETURNCODE) IN ('000002','000003'))
  OR (UPPER(TRIM(RESPONSEORIGIN))='CODEPAYECRHUB' AND TRIM(DSIXRETURNCODE) IN ('000','0','103')))
GROUP BY CARDTYPE,TRANCODE ORDER BY CARDTYPE,TRANCODE
""",
    _ => $"""
SELECT FIRST 20001 CARDTYPE,TRANCODE,AUTHCODE,REFNO,
  CAST(PURCHASE AS NUMERIC(12,2)) AS PURCHASE,XDATE,XTIME,PAYMENT,INVOICENO,
  {string.Join(',', CardSystemReferences.Select(field =>
        availableColumns?.Contains(field.Source) == true ? field.Source : $"CAST('' AS VARCHAR({field.MaxLength})) AS {field.Source}"))}
FROM DSITRANS WHERE XDATE>=@dateFrom AND XDATE<=@dateTo AND {ApprovedCardTransactionsPredicate}
ORDER BY PAYMENT,XDATE,XTIME
"""
};

/// <summary>
/// Runs one of three card layouts and packages it as the "cards-daily-transactions" report. Each
/// branch fills rows, columns and title, and the two row-level branches also set truncated. The
/// shared tail then builds the subtitle and the count and grand-total metrics.
/// </summary>
private async Task<FirebirdManagerReport> ReadCardTransactionsAsync(FbConnection connection, FbTransaction transaction,
    ReportContext context, DateOnly dateFrom, DateOnly dateTo, string variant, CancellationToken cancellationToken)
    {
        // Trimming and lowercasing makes " Daily " select the daily layout. A null or unrecognised
        // variant falls to "detail", which also hits the default branch of
        // BuildCardTransactionsSql.
        string normalizedVariant = variant?.Trim().ToLowerInvariant() switch
        {
            "daily" => "daily",
            "card-type" => "card-type",
            _ => "detail"
        };
        List<FirebirdManagerReportRow> rows = [];
        // Only the card-type and detail branches reassign this, so the daily layout is never
        // reported as truncated.
        bool truncated = false;
        FirebirdManagerReportColumn[] columns;
        string title;
        if (normalizedVariant == "daily")
        {
            await using FbCommand command = new(BuildCardTransactionsSql(normalizedVariant), connection, transaction);
            AddDates(command, dateFrom, dateTo);
            await using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            // Grouped rows have no single source record, so both Row identifiers are null.
            while (await reader.ReadAsync(cancellationToken))
                rows.Add(Row(null, null, new Dictionary<string, object?> {
                    ["count"] = Integer(reader, "NCOUNT"), ["date"] = Date(reader, "XDATE"),
                    ["amount"] = Money(Decimal(reader, "PURCHASE"))}));
            columns =
            [
                Column("count", "No. Trans.", "integer", "right", 1m),
                Column("date", "Date", "date", "left", 1m),
                Column("amount", "Amount", "currency", "right", 1m)
            ];
            title = "CREDIT CARD DAILY BY DAY TRANSACTION";
        }
        else if (normalizedVariant == "card-type")
        {
            await using FbCommand command = new(BuildCardTransactionsSql(normalizedVariant), connection, transaction);
            AddDates(command, dateFrom, dateTo);
            await using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            // A blank CARDTYPE falls back to TRANCODE, so a group with no card type is still
            // labelled.
            while (await reader.ReadAsync(cancellationToken))
                rows.Add(Row(null, null, new Dictionary<string, object?> {
                    ["cardType"] = FirstNotBlank(Text(reader, "CARDTYPE"), Text(reader, "TRANCODE")),
                    ["count"] = Integer(reader, "NCOUNT"), ["amount"] = Money(Decimal(reader, "PURCHASE"))}));
            // When more than MaximumRows rows came back, exactly one row, the last, is dropped and
            // the report is marked truncated.
            truncated = rows.Count > MaximumRows;
            if (truncated) rows.RemoveAt(rows.Count - 1);
            columns =
            [
                Column("cardType", "Card Type", "text", "left", 1m),
                Column("count", "Count", "integer", "right", 1m),
                Column("amount", "Amount", "currency", "right", 1m)
            ];
            title = "SUMMARY CREDIT CARD REPORT";
        }
        else
        {
            // The column names come from Firebird's system table, which pads names with spaces,
            // hence the TRIM. The set ignores case, so Contains in BuildCardTransactionsSql
            // matches field sources regardless of casing.
            HashSet<string> availableColumns = new(StringComparer.OrdinalIgnoreCase);
            await using (FbCommand metadata = new("SELECT TRIM(RDB$FIELD_NAME) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='DSITRANS'", connection, transaction))
            await using (FbDataReader fields = await metadata.ExecuteReaderAsync(cancellationToken))
                while (await fields.ReadAsync(cancellationToken)) availableColumns.Add(fields.GetString(0));
            // The detail query must be built after the metadata read, because its select list
            // depends on which columns exist.
            string query = BuildCardTransactionsSql(normalizedVariant, availableColumns);
            await using FbCommand command = new(query, connection, transaction);
            AddDates(command, dateFrom, dateTo);
            await using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                // PAYMENT serves as both identifiers of the row. Rows arrive ordered by PAYMENT,
                // then date and time.
                string id = Text(reader, "PAYMENT");
                rows.Add(Row(id, id, new Dictionary<string, object?> {
                    ["cardType"] = FirstNotBlank(Text(reader, "CARDTYPE"), Text(reader, "TRANCODE")),
                    ["transaction"] = Text(reader, "TRANCODE"), ["authCode"] = Text(reader, "AUTHCODE"),
                    ["reference"] = Text(reader, "REFNO"), ["date"] = Date(reader, "XDATE"),
                    ["time"] = Text(reader, "XTIME"), ["amount"] = Money(Decimal(reader, "PURCHASE")),
                    ["invoice"] = Text(reader, "INVOICENO"),
                    ["operationId"] = Text(reader, "OPERATION_ID"),
                    ["merchantOrderNo"] = Text(reader, "MERCHANT_ORDER_NO"),
                    ["originalMerchantOrderNo"] = Text(reader, "ORIG_MERCHANT_ORDER_NO"),
                    ["transactionNumber"] = Text(reader, "TRANS_NO")}));
            }
            // Same cap as the card-type branch: exceeding MaximumRows removes one trailing row and
            // sets the flag.
            truncated = rows.Count > MaximumRows;
            if (truncated) rows.RemoveAt(rows.Count - 1);
            List<FirebirdManagerReportColumn> detailColumns =
            [
                Column("cardType", "Card Type", "text", "left", 1m),
                Column("transaction", "Transaction", "text", "left", 1m),
                Column("authCode", "Authcode", "text", "left", 1m),
                Column("reference", "RefNo", "text", "left", 1m),
                Column("date", "Date", "date", "left", 1m),
                Column("time", "Time", "time", "left", 1m),
                Column("amount", "Amount", "currency", "right", 1m),
                Column("invoice", "Invoice", "text", "left", 1m)
            ];
            // Adds one text column per CardSystemReferences entry, keyed by its Response name and
            // headed by its Label, after the fixed columns and in the same order as the list.
            detailColumns.AddRange(CardSystemReferences.Select(field => Column(field.Response, field.Label, "text", "left", 1m)));
            columns = detailColumns.ToArray();
            title = "CREDIT CARD DAILY TRANSACTION";
        }
        // The count metric sums each row's "count" value where one exists (daily and card-type)
        // and counts 1 per row otherwise (detail). For example, card-type groups counting 3 and 5
        // give 8, and four detail rows give 4. Both metrics cover only the rows kept after
        // truncation.
        return Report("cards-daily-transactions", title, normalizedVariant switch {
            "daily" => "Grouped by day",
            "card-type" => "Summary by card type",
            _ => "Detailed approved transactions"}, context, dateFrom, dateTo, "landscape", columns, rows, [], [
            Metric("count", "Count", rows.Sum(value => value.Values.TryGetValue("count", out object? count) ? Convert.ToInt32(count, CultureInfo.InvariantCulture) : 1), "integer"),
            Metric("amount", "Grand total", Sum(rows, "amount"), "currency")], rows.Count, truncated, CardTransactionsSource);
    }

    /// <summary>
    /// Reads eWIC line records for the date range, applies the same MaximumRows cap, and hands the
    /// records to BuildEwicRows to shape into invoice-grouped report rows.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadEwicTransactionsAsync(FbConnection connection,
        FbTransaction transaction, ReportContext context, DateOnly dateFrom, DateOnly dateTo,
        CancellationToken cancellationToken)
    {
        List<EwicTransactionRecord> records = [];
        await using FbCommand command = new(EwicTransactionsSql, connection, transaction);
        AddDates(command, dateFrom, dateTo);
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            records.Add(new EwicTransactionRecord(
                Text(reader, "XTYPE"), Text(reader, "INVOICE"), Text(reader, "STATION"), Text(reader, "CLERK"),
                Date(reader, "XDATE"), Text(reader, "XTIME"), Decimal(reader, "TOTALR"), Decimal(reader, "TOTALA"),
                Text(reader, "REF"), Text(reader, "AUTHCODE"), Text(reader, "CAT"), Text(reader, "CSUB"),
                Text(reader, "MEASURE"), Text(reader, "ITEM"), Text(reader, "UPC"), Decimal(reader, "PRICE"),
                Decimal(reader, "CANT"), Decimal(reader, "PRICEORIG"), Decimal(reader, "CANTORIG")));

        // Truncation is applied to the raw records before grouping, so the cap counts source
        // lines, not grouped rows.
        bool truncated = records.Count > MaximumRows;
        if (truncated) records.RemoveAt(records.Count - 1);
        IReadOnlyList<FirebirdManagerReportRow> rows = BuildEwicRows(records);
        // The final argument is a relative width; description gets the widest share at 2.5.
        FirebirdManagerReportColumn[] columns =
        [
            Column("categorySub", "Cat / Sub", "text", "left", .8m),
            Column("measure", "Measure", "text", "left", .75m),
            Column("upc", "UPC", "text", "left", 1.3m),
            Column("description", "Description", "text", "left", 2.5m),
            Column("quantityOriginal", "Qty Orig", "number", "right", .8m),
            Column("priceOriginal", "Price Orig", "currency", "right", .9m),
            Column("quantityApproved", "Qty Approval", "number", "right", .9m),
            Column("priceApproved", "Price Approval", "currency", "right", 1m)
        ];
        // The reported count is the number of records kept, which can differ from the number of
        // rows BuildEwicRows produced.
        return Report("ewic-transactions", "EWIC TRANSACTION DETAIL", "Transactions grouped by invoice",
            context, dateFrom, dateTo, "landscape", columns, rows, [], [], records.Count, truncated,
            "EWICTRANS · live Firebird");
    }

    /// <summary>
    /// Lays out one close-out aggregate as a sectioned summary with headline metrics. When
    /// includeTaxSection is true, tax and expense sections and the net-sale and deposit metrics are
    /// added. Otherwise a Z-out count metric leads instead.
    /// </summary>
    private FirebirdManagerReport BuildSummaryReport(string key, string title, ReportContext context, DateOnly dateFrom,
        DateOnly dateTo, string layout, CloseOutAggregate value, PaidOutSummary paidOut,
        TaxRates rates, bool includeTaxSection, string? cashierLabel)
    {
        // The cashback line combines debit and EBT cashback counts and shows their amount negated,
        // because cashback is money paid out. For example, 20 plus 10 shows as -30.
        FirebirdManagerReportLine[] paymentLines =
        [
            Line("Cash", value.CashCount, value.CashAmount), Line("Debit", value.DebitCount, value.DebitAmount),
            Line("Credit", value.CreditCount, value.CreditAmount), Line("EBT Food", value.EbtCount, value.EbtAmount),
            Line("EBT Cash", value.EbtCashCount, value.EbtCashAmount), Line("Gift card", value.GiftCount, value.GiftAmount),
            Line("WIC", value.WicCount, value.WicAmount), Line("Check", value.CheckCount, value.CheckAmount),
            Line("On Account", value.AccountCount, value.AccountAmount), Line(context.TenderLabel, value.TenderCount, value.TenderAmount),
            Line("CashBack EFT", value.DebitCashBackCount + value.EbtCashBackCount, -(value.DebitCashBackAmount + value.EbtCashBackAmount)),
            Line("Total", value.TransactionCount, value.PaymentTotal)
        ];
        // On Account appears here as well as among the payment lines, with the same figures.
        FirebirdManagerReportLine[] otherLines =
        [
            Line("Recycle Deposit CDL", value.ContainerDepositCount, value.ContainerDepositAmount),
            Line("On Account", value.AccountCount, value.AccountAmount),
            Line("Total Discount", value.DiscountCount, value.DiscountAmount),
            Line("Total Return", value.ReturnCount, value.ReturnAmount),
            Line("Cancel Transaction", value.CancelCount, value.CancelAmount),
            Line("PaidOut", value.PaidOutCount, value.PaidOutAmount),
            Line("Void", value.VoidCount, value.VoidAmount)
        ];
        List<FirebirdManagerReportSection> sections =
        [
            new("payments", "Type Payment Information", paymentLines),
            new("other", "Other Information", otherLines)
        ];
        // Taxable bases are derived from each collected tax amount and its rate through
        // TaxableFromTax, not from the TAXABLE sums in the projection.
        decimal taxable1 = TaxableFromTax(value.Tax1, rates.Tax1);
        decimal taxable2 = TaxableFromTax(value.Tax2, rates.Tax2);
        decimal taxable3 = TaxableFromTax(value.Tax3, rates.Tax3);
        // Whatever gross sale is not a taxable base or tax is treated as non-taxable. For example,
        // a gross of 110 with Tax1 7, a taxable1 of 100 and the other buckets at 0 gives non-tax 3
        // and net sale 103, which is gross minus all taxes.
        decimal nonTaxable = value.PaymentTotal - taxable1 - taxable2 - taxable3 - value.Tax1 - value.Tax2 - value.Tax3;
        decimal netSale = taxable1 + taxable2 + taxable3 + nonTaxable;
        // The tax section is inserted at index 0 and the expense section appended, giving the
        // order tax, payments, other, expense.
        if (includeTaxSection)
        {
            sections.Insert(0, new FirebirdManagerReportSection("tax", "Information Tax", new[]{
                Line($"Taxable 1 ({rates.Tax1:0.###}%)", null, taxable1),
                Line($"Taxable 2 ({rates.Tax2:0.###}%)", null, taxable2),
                Line($"Taxable 3 ({rates.Tax3:0.###}%)", null, taxable3),
                Line("Non Tax", null, nonTaxable), Line("Net Sale", null, netSale),
                Line("Tax 1", null, value.Tax1), Line("Tax 2", null, value.Tax2), Line("Tax 3", null, value.Tax3),
                Line("Total Taxes", null, value.Tax1 + value.Tax2 + value.Tax3),
                Line("Gross Sale", null, value.PaymentTotal)}));
            sections.Add(new FirebirdManagerReportSection("expense", "Expense", new[]{
                Line("Bills Cash Paid Out", paidOut.CashCount, paidOut.CashAmount),
                Line("Bills Check Paid", paidOut.CheckCount, paidOut.CheckAmount),
                Line("Total Paid Out", paidOut.CashCount + paidOut.CheckCount, paidOut.TotalAmount)}));
        }
        List<FirebirdManagerReportMetric> metrics =
        [
            Metric("sales", "# of Sale", value.TransactionCount, "integer"),
            Metric("average", "% of Sale", Money(SafeDivide(value.PaymentTotal, value.TransactionCount)), "currency"),
            Metric("gross", "Gross sale", Money(value.PaymentTotal), "currency")
        ];
        // Without the tax section the metrics read Z-out count, sales, average, gross.
        if (!includeTaxSection) metrics.Insert(0, Metric("zout", "Count Z-Out", value.SourceCount, "integer"));
        // With it, net sale goes in at index 1 and deposit is appended, giving sales, net,
        // average, gross, deposit.
        if (includeTaxSection)
        {
            metrics.Insert(1, Metric("net", "Net sale", Money(netSale), "currency"));
            // Cash bank deposit is cash tendered minus cash paid out. For example, 500 cash and 40
            // paid out give 460.
            metrics.Add(Metric("deposit", "Cash bank deposit", Money(value.CashAmount - paidOut.CashAmount), "currency"));
        }
        // A null cashierLabel means the aggregate covers every station.
        string scope = cashierLabel is null ? "All stations" : "Cashier: " + cashierLabel;
        // The summary has no table columns or rows. Its record count is the number of close-out
        // rows aggregated, and it is never flagged truncated.
        return Report(key, title, scope, context, dateFrom, dateTo, layout, [], [], sections, metrics,
            value.SourceCount, false, includeTaxSection ? "CLOSE_OUT + TAXTABLE + PAIDOUT" : "CLOSE_OUT + EMPLOYEE + PAIDOUT");
    }

    /// <summary>
    /// Sums CLOSE_OUT rows in the date range into CloseOutAggregate values, optionally filtered by
    /// cashier and station. When groupBy names a column, the query yields one aggregate per value
    /// of that column, in ascending order. Otherwise it yields a single total.
    /// </summary>
    private async Task<IReadOnlyList<CloseOutAggregate>> ReadCloseOutAsync(FbConnection connection,
        FbTransaction transaction, DateOnly dateFrom, DateOnly dateTo, int? cashierId, int? station,
        string? groupBy, CancellationToken cancellationToken)
    {
        const string table = "c";
        // The group column is selected ahead of the projection, so the reader sees it first in
        // each grouped row.
        string grouped = groupBy is null ? "" : $"{table}.{groupBy},";
        StringBuilder query = new($"SELECT {grouped}{CloseOutProjection(table)} FROM CLOSE_OUT {table} WHERE {table}.XDATE>=@dateFrom AND {table}.XDATE<=@dateTo");
        // Only positive IDs add a filter; null, zero or negative means no filter on that column.
        if (cashierId is > 0) query.Append($" AND {table}.CASHIER=@cashier");
        if (station is > 0) query.Append($" AND {table}.STATION=@station");
        if (groupBy is not null) query.Append($" GROUP BY {table}.{groupBy} ORDER BY {table}.{groupBy}");
        await using FbCommand command = new(query.ToString(), connection, transaction);
        AddDates(command, dateFrom, dateTo);
        // These parameters are added under exactly the same conditions that appended their
        // placeholders to the SQL, so each placeholder in the query has a value.
        if (cashierId is > 0) command.Parameters.AddWithValue("@cashier", cashierId.Value);
        if (station is > 0) command.Parameters.AddWithValue("@station", station.Value);
        List<CloseOutAggregate> rows = [];
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) rows.Add(ReadCloseOut(reader));
        // Ungrouped callers always receive at least one aggregate, falling back to
        // CloseOutAggregate.Empty. A grouped query with no matching rows returns an empty list.
        if (rows.Count == 0 && groupBy is null) rows.Add(CloseOutAggregate.Empty);
        return rows;
    }

    /// <summary>
    /// Builds the SUM list over close-out rows under the given table alias. COALESCE turns the sum
    /// of an empty set into 0. Gift, check, WIC, account and tender-1 amounts are netted against
    /// their refund columns. Every refund count and amount is added together into C_DEV and M_DEV.
    /// SOURCE_COUNT counts the close-out rows in each group. For a row where a netted or added
    /// column is NULL, that whole expression is NULL, so SUM skips it.
    /// </summary>
    private static string CloseOutProjection(string alias) => $"""
COUNT(*) AS SOURCE_COUNT,
COALESCE(SUM({alias}.Q_SALE),0) AS COUNTS,COALESCE(SUM({alias}.T_SALE),0) AS M_TOTAL,
COALESCE(SUM({alias}.Q_CASH),0) AS C_EFE,COALESCE(SUM({alias}.T_CASH),0) AS M_EFE,
COALESCE(SUM({alias}.Q_DEBIT),0) AS C_DEB,COALESCE(SUM({alias}.T_DEBIT),0) AS M_DEB,
COALESCE(SUM({alias}.Q_CREDIT),0) AS C_CRE,COALESCE(SUM({alias}.T_CREDIT),0) AS M_CRE,
COALESCE(SUM({alias}.Q_EBT),0) AS C_EBT,COALESCE(SUM({alias}.T_EBT),0) AS M_EBT,
COALESCE(SUM({alias}.Q_EBTCASH),0) AS C_EBTC,COALESCE(SUM({alias}.T_EBTCASH),0) AS M_EBTC,
COALESCE(SUM({alias}.Q_GIFT),0) AS C_GIF,COALESCE(SUM({alias}.T_GIFT-{alias}.T_RGIFT),0) AS M_GIF,
COALESCE(SUM({alias}.Q_CHECK),0) AS C_CHE,COALESCE(SUM({alias}.T_CHECK-{alias}.T_RCHECK),0) AS M_CHE,
COALESCE(SUM({alias}.Q_WIC),0) AS C_WIC,COALESCE(SUM({alias}.T_WIC-{alias}.T_RWIC),0) AS M_WIC,
COALESCE(SUM({alias}.Q_ACC),0) AS C_CXC,COALESCE(SUM({alias}.T_ACC-{alias}.T_RACC),0) AS M_CXC,
COALESCE(SUM({alias}.Q_RCASH+{alias}.Q_RSTCRE+{alias}.Q_RDEBIT+{alias}.Q_RCREDIT+{alias}.Q_REBT+{alias}.Q_REBTCASH+{alias}.Q_RCHECK+{alias}.Q_RWIC+{alias}.Q_RACC+{alias}.Q_RGIFT+{alias}.Q_REWIC),0) AS C_DEV,
COALESCE(SUM({alias}.T_RCASH+{alias}.T_RSTCRE+{alias}.T_RDEBIT+{alias}.T_RCREDIT+{alias}.T_REBT+{alias}.T_REBTCASH+{alias}.T_RCHECK+{alias}.T_RWIC+{alias}.T_RACC+{alias}.T_RGIFT+{alias}.T_REWIC),0) AS M_DEV,
COALESCE(SUM({alias}.Q_CANC),0) AS N_CANC,COALESCE(SUM({alias}.T_CANC),0) AS M_CANC,
COALESCE(SUM({alias}.Q_POUT),0) AS N_RET,COALESCE(SUM({alias}.T_POUT),0) AS M_RET,
COALESCE(SUM({alias}.Q_REBATE),0) AS N_DESC,COALESCE(SUM({alias}.T_REBATE),0) AS M_DESC,
COALESCE(SUM({alias}.Q_VOID),0) AS N_VOID,COALESCE(SUM({alias}.T_VOID),0) AS M_VOID,
COALESCE(SUM({alias}.TAX1),0) AS TAX1,COALESCE(SUM({alias}.TAX2),0) AS TAX2,COALESCE(SUM({alias}.TAX3),0) AS TAX3,
COALESCE(SUM({alias}.NONTAX),0) AS EXENTO,COALESCE(SUM({alias}.TAXABLE1),0) AS TAXABLE1,
COALESCE(SUM({alias}.TAXABLE2),0) AS TAXABLE2,COALESCE(SUM({alias}.TAXABLE3),0) AS TAXABLE3,
COALESCE(SUM({alias}.QTENDER1),0) AS QTENDER1,COALESCE(SUM({alias}.TTENDER1-{alias}.TRTENDER1),0) AS TTENDER1,
COALESCE(SUM({alias}.QDCASHBACK),0) AS QDCASHBACK,COALESCE(SUM({alias}.QECASHBACK),0) AS QECASHBACK,
COALESCE(SUM({alias}.TDCASHBACK),0) AS TDCASHBACK,COALESCE(SUM({alias}.TECASHBACK),0) AS TECASHBACK,
COALESCE(SUM({alias}.QCONTDEP),0) AS QCONTDEP,COALESCE(SUM({alias}.VCONTDEP),0) AS VCONTDEP
""";
}
