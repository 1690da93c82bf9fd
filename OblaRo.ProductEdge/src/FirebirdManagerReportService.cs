/*
 * Builds manager reports from a live Firebird database: customer account history, loyalty members,
 * item price list, item sale history, inventory valuation and a physical inventory worksheet. Each
 * method composes SQL text, appending optional filter conditions with their matching parameters,
 * and runs it through QueryReportAsync on the caller's connection and transaction. It then turns
 * each returned record into a row dictionary whose keys match the column keys passed beside it.
 * Rows, columns, any totals and the source count and truncation flag from the query result all go
 * to Report.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.PrinterDiscovery;

namespace OblaRo.ProductEdge;

public sealed partial class FirebirdManagerReportService
{
    /// <summary>Each report query reads at most this many rows; one more marks the report truncated.</summary>
    private const int MaximumRows = 20000;

    /// <summary>
    /// Lists one customer's DETFACLI ledger lines within the date range, optionally narrowed to one
    /// receipt. CustomerId must be set: its .Value is read for the parameter and the label, and
    /// reading it on a null throws InvalidOperationException.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadCustomerHistoryAsync(FbConnection connection,
        FbTransaction transaction, ReportContext context, FirebirdManagerReportCriteria criteria,
        CancellationToken cancellationToken)
    {
        // DEBITO is the only aggregated column, so every other selected column must also appear in
        // the GROUP BY appended below.
        var sql = new StringBuilder("""
            SELECT D.FECHA,D.NUMCLI,D.NUMFAC,D.NUMREC,D.CREDITO,SUM(D.DEBITO) AS DEBITO,
              D.TIPO,D.FACAMP,D.BALANCE
            FROM DETFACLI D
            WHERE D.NUMCLI=@customerId AND D.FECHA BETWEEN @dateFrom AND @dateTo
            """);
        // The "is > 0" pattern treats a null, zero or negative receipt number as no filter. The
        // same test guards the parameter and the label, so the clause, its parameter and the label
        // text appear together or not at all.
        if (criteria.ReceiptNumber is > 0)
            sql.Append(" AND D.NUMREC=@receiptNumber");
        // The grouping covers every selected column except DEBITO. Lines that differ only in
        // DEBITO merge into one row with their debits summed, and the result is ordered by date,
        // then TIPO.
        sql.Append(" GROUP BY D.FECHA,D.NUMCLI,D.NUMFAC,D.NUMREC,D.CREDITO,D.TIPO,D.FACAMP,D.BALANCE ORDER BY D.FECHA,D.TIPO");
        var data = await QueryReportAsync(connection, transaction, sql.ToString(), command =>
        {
            command.Parameters.Add(new FbParameter("@customerId", FbDbType.Integer) { Value = criteria.CustomerId.Value });
            if (criteria.ReceiptNumber is > 0)
                command.Parameters.Add(new FbParameter("@receiptNumber", FbDbType.Integer) { Value = criteria.ReceiptNumber.Value });
            AddDates(command, criteria.DateFrom, criteria.DateTo);
        }, cancellationToken, criteria);
        // TIPO decides which cells are filled. Type 1 shows CREDITO as the amount, and type 2
        // shows the receipt number and DEBITO as the payment. Any other type shows only date,
        // invoice and balance.
        var rows = data.Records.Select(record =>
        {
            var type = Int(record, "TIPO");
            var invoice = Txt(record, "NUMFAC");
            // When NUMFAC reads as empty text, FACAMP supplies the invoice cell instead.
            if (invoice.Length == 0) invoice = Txt(record, "FACAMP");
            return Row(values: new Dictionary<string, object?>
            {
                ["date"] = Day(record, "FECHA"),
                ["invoice"] = invoice,
                ["amount"] = type == 1 ? Dec(record, "CREDITO") : null,
                ["receipt"] = type == 2 ? Raw(record, "NUMREC") : null,
                ["payment"] = type == 2 ? Dec(record, "DEBITO") : null,
                ["balance"] = Dec(record, "BALANCE")
            });
        }).ToArray();
        var customer = await ReadReferenceLabelAsync(connection, transaction, "CUSTOMER",
            criteria.CustomerId.Value, cancellationToken);
        // The interpolated dates use the current culture, so the "/" in MM/dd/yyyy becomes that
        // culture's date separator.
        var label = $"Customer: {customer} ({criteria.CustomerId}) - {criteria.DateFrom:MM/dd/yyyy} to {criteria.DateTo:MM/dd/yyyy}";
        if (criteria.ReceiptNumber is > 0) label += $" - Receipt: {criteria.ReceiptNumber}";
        // The two metrics sum CREDITO and DEBITO over every record, whatever its TIPO, while the
        // table shows those values only for types 1 and 2.
        return Report("customer-history", "REPORT HISTORY SALE CUSTOMER", label, context,
            criteria.DateFrom, criteria.DateTo, "letter", new[]
        {
            Column("date", "Date", "date", "left", .8m),
            Column("invoice", "Invoice", "text", "left", .9m),
            Column("amount", "Amount", "currency", "right", .9m),
            Column("receipt", "Receipt doc", "text", "left", .9m),
            Column("payment", "Pay receipt", "currency", "right", .9m),
            Column("balance", "Balance", "currency", "right", .9m)
        }, rows, metrics: new[]
        {
            Metric("credit", "Total sale", data.Records.Sum(record => Dec(record, "CREDITO")), "currency"),
            Metric("debit", "Total receipts", data.Records.Sum(record => Dec(record, "DEBITO")), "currency")
        }, sourceRecordCount: data.SourceRecordCount, isTruncated: data.IsTruncated,
            basisNote: "DETFACLI - live Firebird");
    }

    /// <summary>
    /// Lists loyalty members with their balance, optionally limited to one member ID. The inner
    /// join drops members that have no LOYALTY_BAL row. Only four of the selected columns reach the
    /// rows, and the date range is passed to Report but never filters the query.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadLoyaltyMembersAsync(FbConnection connection,
        FbTransaction transaction, ReportContext context, FirebirdManagerReportCriteria criteria,
        CancellationToken cancellationToken)
    {
        // "WHERE 1=1" gives any condition appended later a WHERE to follow, so each can start with
        // AND.
        var sql = new StringBuilder("""
            SELECT L.ID,L.DESCRIP,L.STREET,L.CITY,L.STATE,L.ZIP,L.COUNTRY,L.TELEPHONE,
              L.MOBILE,L.FAX,L.EMAIL,L.BIRTHDAY,L.DATECREATED,L.LOYALTY,B.BALANCE
            FROM LOYALTY_CUS L JOIN LOYALTY_BAL B ON L.ID=B.IDLOYALTY
            WHERE 1=1
            """);
        // Carries the integer filter values from the SQL-building step to the command-binding
        // step, keeping clause and parameter in step.
        var filters = new Dictionary<string, int>();
        AddIntegerFilter(sql, filters, "L.ID", "customerId", criteria.CustomerId);
        var data = await QueryReportAsync(connection, transaction, sql.ToString(),
            command => AddIntegers(command, filters), cancellationToken, criteria);
        var rows = data.Records.Select(record => Row(values: new Dictionary<string, object?>
        {
            ["id"] = Int(record, "ID"), ["description"] = Txt(record, "DESCRIP"),
            ["telephone"] = FormatPhone(Txt(record, "TELEPHONE")),
            ["balance"] = Dec(record, "BALANCE")
        })).ToArray();
        // The first record, or null when the query returned none, goes to CustomerCriteria for the
        // criteria label.
        return Report("loyalty-members", "CUSTOMER LIST",
            CustomerCriteria(criteria.CustomerId, data.Records.FirstOrDefault()),
            context, criteria.DateFrom, criteria.DateTo, "letter", new[]
        {
            Column("id", "Customer", "integer", "right", .6m),
            Column("description", "Name", "text", "left", 2.2m),
            Column("telephone", "Telephone", "text", "left", 1.2m),
            Column("balance", "Balance", "currency", "right", .9m)
        }, rows, sourceRecordCount: data.SourceRecordCount, isTruncated: data.IsTruncated,
            basisNote: "LOYALTY_CUS + LOYALTY_BAL - live Firebird");
    }

    /// <summary>
    /// Lists items with cost and first price, filtered and ordered by the shared item helpers. The
    /// inner join to SECTION leaves out items whose SECTION has no match.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadItemPriceListAsync(FbConnection connection,
        FbTransaction transaction, ReportContext context, FirebirdManagerReportCriteria criteria,
        CancellationToken cancellationToken)
    {
        var (sql, filters) = ItemBaseQuery("""
            SELECT I.ID,I.BARCODE,I.DESCRIP,I.COST,I.PRICE1,I.SECTION,S.DESCRIP AS CSECTION,I.REFERENCE AS NUMREF
            FROM ITEMS I JOIN SECTION S ON I.SECTION=S.ID WHERE 1=1
            """, criteria);
        // The ORDER BY text must come after every WHERE condition, so it is appended only once
        // ItemBaseQuery has added its filters.
        sql.Append(ItemOrder(criteria, "S.DESCRIP", "I.DESCRIP"));
        var data = await QueryReportAsync(connection, transaction, sql.ToString(),
            command => AddIntegers(command, filters), cancellationToken, criteria);
        var rows = data.Records.Select(record => Row(values: new Dictionary<string, object?>
        {
            ["reference"] = Txt(record, "NUMREF"), ["upc"] = Txt(record, "BARCODE"),
            ["description"] = Txt(record, "DESCRIP"), ["section"] = Txt(record, "CSECTION"),
            ["cost"] = Dec(record, "COST"), ["price"] = Dec(record, "PRICE1")
        })).ToArray();
        return Report("item-price-list", "LIST ITEM", InventoryCriteria(criteria),
            context, criteria.DateFrom, criteria.DateTo, "letter", new[]
        {
            Column("upc", "UPC", "text", "left", 1.2m), Column("reference", "REF.", "text", "left", .9m),
            Column("description", "Description", "text", "left", 2.2m),
            Column("section", "Section", "text", "left", 1.1m),
            Column("cost", "Cost", "currency", "right", .8m), Column("price", "Price", "currency", "right", .8m)
        }, rows, sourceRecordCount: data.SourceRecordCount, isTruncated: data.IsTruncated,
            basisNote: "ITEMS + SECTION - live Firebird");
    }

    /// <summary>
    /// Produces either per-item totals or per-line invoice detail from DETSALE over the date range.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadItemSaleHistoryAsync(FbConnection connection,
        FbTransaction transaction, ReportContext context, FirebirdManagerReportCriteria criteria,
        CancellationToken cancellationToken)
    {
        // Only the Variant "invoice", compared case-insensitively, selects detail. Any other
        // value, null included, gives the grouped form, because string.Equals returns false for
        // null.
        var grouped = !string.Equals(criteria.Variant, "invoice", StringComparison.OrdinalIgnoreCase);
        // Both forms keep only lines with positive CANT.
        var select = grouped
            ? "SELECT D.BARCODE,D.DESCRIP,SUM(D.CANT) AS CANT,D.PRICE,SUM(D.PRICEEXT) AS PRICEEXT FROM DETSALE D WHERE D.XDATE BETWEEN @dateFrom AND @dateTo AND D.CANT>0"
            : "SELECT D.NUMINV,D.STATION,D.XTIME,D.XDATE,D.ID,D.BARCODE,D.DESCRIP,D.CANT,D.PRICE,D.PRICEEXT,D.TAXABLE FROM DETSALE D WHERE D.XDATE BETWEEN @dateFrom AND @dateTo AND D.CANT>0";
        var sql = new StringBuilder(select);
        var filters = new Dictionary<string, int>();
        // Sale filters go between the date condition and the GROUP BY or ORDER BY, so they must be
        // appended before either.
        AddSaleFilters(sql, filters, criteria);
        // Grouping includes PRICE, so the same barcode sold at two prices gives two rows: 3 units
        // at 1.00 and 2 at 1.50 stay separate. The grouped form has no ORDER BY.
        if (grouped) sql.Append(" GROUP BY D.BARCODE,D.DESCRIP,D.PRICE");
        else sql.Append(" ORDER BY D.NUMINV");
        // Both forms use the date parameters, and any sale filters add integer parameters as well.
        var data = await QueryReportAsync(connection, transaction, sql.ToString(), command =>
        {
            AddDates(command, criteria.DateFrom, criteria.DateTo);
            AddIntegers(command, filters);
        }, cancellationToken, criteria);
        var columns = grouped
            ? new[] { Column("upc", "UPC", "text", "left", 1.2m), Column("description", "Description", "text", "left", 2.5m), Column("quantity", "Qty sale", "number", "right", .8m), Column("price", "Price", "currency", "right", .8m), Column("total", "Price total", "currency", "right", 1m) }
            : new[] { Column("upc", "UPC", "text", "left", 1.1m), Column("invoice", "No. Invoice", "text", "left", .8m), Column("description", "Description", "text", "left", 2m), Column("date", "Date", "date", "left", .75m), Column("time", "Time", "text", "left", .7m), Column("quantity", "OnHand", "number", "right", .7m), Column("price", "Price", "currency", "right", .8m), Column("total", "Price total", "currency", "right", .9m), Column("taxable", "Tax", "text", "left", .45m) };
        // In detail rows, "quantity" holds the sold CANT even though its column is headed OnHand,
        // and any TAXABLE above zero prints as "Y".
        var rows = data.Records.Select(record => grouped
            ? Row(values: new Dictionary<string, object?> { ["upc"] = Txt(record, "BARCODE"), ["description"] = Txt(record, "DESCRIP"), ["quantity"] = Dec(record, "CANT"), ["price"] = Dec(record, "PRICE"), ["total"] = Dec(record, "PRICEEXT") })
            : Row(values: new Dictionary<string, object?> { ["invoice"] = Raw(record, "NUMINV"), ["date"] = Day(record, "XDATE"), ["time"] = Txt(record, "XTIME"), ["upc"] = Txt(record, "BARCODE"), ["description"] = Txt(record, "DESCRIP"), ["quantity"] = Dec(record, "CANT"), ["price"] = Dec(record, "PRICE"), ["total"] = Dec(record, "PRICEEXT"), ["taxable"] = Dec(record, "TAXABLE") > 0 ? "Y" : "N" })).ToArray();
        // Totals exist only for the grouped form and are summed from the row values already built,
        // not from the raw records.
        return Report("item-sale-history", "ITEM SALE HISTORY", (grouped ? "Group by items" : "Group by invoice") + " - " + InventoryCriteria(criteria), context, criteria.DateFrom, criteria.DateTo, "letter", columns, rows, metrics: grouped ? new[] { Metric("quantity", "Qty sale", rows.Sum(row => Number(row.Values, "quantity")), "number"), Metric("total", "Price total", rows.Sum(row => Number(row.Values, "total")), "currency") } : Array.Empty<FirebirdManagerReportMetric>(), sourceRecordCount: data.SourceRecordCount, isTruncated: data.IsTruncated, basisNote: "DETSALE - live Firebird");
    }

    /// <summary>
    /// Values stock on hand at cost and at first price per item, with profit in currency and as a
    /// percentage. InStockOnly adds a positive-balance condition, appended before the ordering so
    /// the ORDER BY stays last.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadInventoryValuationAsync(FbConnection connection,
        FbTransaction transaction, ReportContext context, FirebirdManagerReportCriteria criteria,
        CancellationToken cancellationToken)
    {
        var (sql, filters) = ItemBaseQuery("""
            SELECT I.ID,I.BARCODE,I.DESCRIP,I.COST,I.PRICE1,I.VPRICE1,I.SECTION,I.REFERENCE AS NUMREF,
              S.DESCRIP AS CSECTION,B.BALANCE
            FROM ITEMS I JOIN SECTION S ON I.SECTION=S.ID JOIN ITEMS_BAL B ON I.ID=B.ID WHERE 1=1
            """, criteria);
        if (criteria.InStockOnly) sql.Append(" AND B.BALANCE>0");
        sql.Append(ItemOrder(criteria, "S.DESCRIP", "I.DESCRIP"));
        var data = await QueryReportAsync(connection, transaction, sql.ToString(),
            command => AddIntegers(command, filters), cancellationToken, criteria);
        var rows = data.Records.Select(record =>
        {
            // For example, balance 4, cost 2.50 and price 4.00 give cost total 10.00, price total
            // 16.00, profit 6.00 and percent 16 / 10 * 100 - 100 = 60.
            var qty = Dec(record, "BALANCE"); var cost = Dec(record, "COST");
            var price = Dec(record, "PRICE1"); var costTotal = qty * cost;
            var priceTotal = qty * price; var profit = priceTotal - costTotal;
            return Row(values: new Dictionary<string, object?>
            {
                ["reference"] = FirstNotBlank(Txt(record, "NUMREF"), Int(record, "ID").ToString("00000000", CultureInfo.InvariantCulture)),
                ["upc"] = Txt(record, "BARCODE"), ["description"] = Txt(record, "DESCRIP"),
                ["quantity"] = qty, ["cost"] = cost, ["costTotal"] = costTotal,
                ["price"] = price, ["priceTotal"] = priceTotal, ["profit"] = profit,
                ["profitPercent"] = costTotal == 0 ? 0 : priceTotal / costTotal * 100 - 100
            });
        }).ToArray();
        // The overall percent comes from the summed totals, not from an average of row percents.
        // Rows at 10/16 and 30/33 give 49 / 40 → 22.5%, whereas averaging 60 and 10 would give 35.
        // A zero cost total yields 0, avoiding decimal division by zero, which would throw. Only
        // the total percent passes through Money; the row percent does not.
        var totalCost = Sum(rows, "costTotal"); var totalPrice = Sum(rows, "priceTotal");
        return Report("inventory-valuation", "INVENTORY VALUATION", InventoryCriteria(criteria),
            context, criteria.DateFrom, criteria.DateTo, "landscape", new[]
        {
            Column("reference", "Code/Ref", "text", "left", .8m), Column("upc", "Barcode", "text", "left", 1.05m),
            Column("description", "Description", "text", "left", 1.8m),
            Column("quantity", "On hand", "number", "right", .65m), Column("cost", "Cost unit", "currency", "right", .7m),
            Column("price", "Price sale", "currency", "right", .7m), Column("costTotal", "Cost total", "currency", "right", .8m),
            Column("priceTotal", "Price total", "currency", "right", .8m), Column("profit", "Profit $", "currency", "right", .75m),
            Column("profitPercent", "Profit %", "percent", "right", .65m)
        }, rows, metrics: new[]
        {
            Metric("costTotal", "Total cost", totalCost, "currency"), Metric("priceTotal", "Total price", totalPrice, "currency"),
            Metric("profit", "Profit $", totalPrice - totalCost, "currency"),
            Metric("profitPercent", "Profit %", totalCost == 0 ? 0 : Money(totalPrice / totalCost * 100 - 100), "percent")
        }, sourceRecordCount: data.SourceRecordCount, isTruncated: data.IsTruncated,
            basisNote: "ITEMS + SECTION + ITEMS_BAL - live Firebird");
    }

    /// <summary>
    /// Prints items with section, price and recorded balance, plus a blank line for writing the
    /// counted quantity. It uses the same joins as the valuation but has no InStockOnly condition,
    /// so items with zero or negative balance still appear.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadPhysicalInventoryWorksheetAsync(
        FbConnection connection, FbTransaction transaction, ReportContext context,
        FirebirdManagerReportCriteria criteria, CancellationToken cancellationToken)
    {
        var (sql, filters) = ItemBaseQuery("""
            SELECT I.ID,I.BARCODE,I.DESCRIP,I.PRICE1,I.SECTION,S.DESCRIP AS CSECTION,B.BALANCE
            FROM ITEMS I JOIN SECTION S ON I.SECTION=S.ID JOIN ITEMS_BAL B ON I.ID=B.ID WHERE 1=1
            """, criteria);
        sql.Append(ItemOrder(criteria, "S.DESCRIP", "I.DESCRIP"));
        var data = await QueryReportAsync(connection, transaction, sql.ToString(),
            command => AddIntegers(command, filters), cancellationToken, criteria);
        // "physical" holds a fixed run of underscores rather than data, leaving room to write the
        // count on paper.
        var rows = data.Records.Select(record => Row(values: new Dictionary<string, object?>
        {
            ["upc"] = Txt(record, "BARCODE"), ["description"] = Txt(record, "DESCRIP"),
            ["section"] = Txt(record, "CSECTION"), ["price"] = Dec(record, "PRICE1"),
            ["onHand"] = Dec(record, "BALANCE"), ["physical"] = "____________"
        })).ToArray();
        return Report("physical-inventory-worksheet", "PHYSICAL INVENTORY WORKSHEET",
            InventoryCriteria(criteria), context, criteria.DateFrom, criteria.DateTo,
            "letter", new[]
        {
            Column("upc", "UPC", "text", "left", 1.2m), Column("description", "Description", "text", "left", 2.5m),
            Column("section", "Section", "text", "left", 1.1m), Column("price", "Price", "currency", "right", .8m),
            Column("onHand", "OnHand", "number", "right", .8m), Column("physical", "Physical count", "text", "left", 1.1m)
        }, rows, sourceRecordCount: data.SourceRecordCount, isTruncated: data.IsTruncated,
            basisNote: "ITEMS + SECTION + ITEMS_BAL - live Firebird");
    }
}
