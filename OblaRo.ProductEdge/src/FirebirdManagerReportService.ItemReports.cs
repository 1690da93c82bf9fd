/*
 * Builds item-level manager reports from live Firebird data. Each report method composes SQL and,
 * where it filters by item attributes, extends it through ItemBaseQuery or AddIntegerFilter, which
 * append " AND column=@name" fragments and record the integer values in a dictionary. Inside the
 * callback passed to QueryReportAsync, AddIntegers binds that dictionary, along with any dates, as
 * parameters. Each record becomes a keyed value dictionary whose keys match the report's Column
 * definitions, and Report then assembles the result. Filters must be appended before the ORDER BY
 * text, because every fragment begins with AND and extends the open WHERE clause.
 */
using FirebirdSql.Data.FirebirdClient;
using static OblaRo.ProductEdge.FirebirdCustomerSql;
using System.Data;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace OblaRo.ProductEdge;

public sealed partial class FirebirdManagerReportService
{
    /// <summary>
    /// Lists items whose ITEMS_BAL balance is below zero, with optional item-attribute filters. The
    /// date range is passed to Report but is not used in the query.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadNegativeOnHandAsync(
        FbConnection connection, FbTransaction transaction, ReportContext context,
        FirebirdManagerReportCriteria criteria, CancellationToken cancellationToken)
    {
        // The base SQL ends inside its WHERE clause (B.BALANCE<0), so each filter ItemBaseQuery
        // appends narrows the result with an extra AND condition.
        var (sql, filters) = ItemBaseQuery(
            """
            SELECT I.ID,I.BARCODE,I.DESCRIP,I.PRICE1,I.SECTION,S.DESCRIP AS CSECTION,B.BALANCE
            FROM ITEMS I JOIN SECTION S ON I.SECTION=S.ID JOIN ITEMS_BAL B ON I.ID=B.ID WHERE B.BALANCE<0
            """,
            criteria);
        // The ORDER BY is appended only after ItemBaseQuery has added its filters; appending it
        // earlier would place the AND fragments after ORDER BY and produce invalid SQL.
        sql.Append(ItemOrder(criteria, "S.DESCRIP", "I.DESCRIP"));
        // Only the integer filters gathered by ItemBaseQuery are bound, because this SQL has no
        // date parameters.
        var data = await QueryReportAsync(connection, transaction, sql.ToString(), command => AddIntegers(command, filters), cancellationToken, criteria);

        // Rows carry no group key or label. Each value dictionary key must match a Column key
        // below for the value to land in that column.
        var rows = data.Records.Select(record => Row(
            null,
            null,
            new Dictionary<string, object?>
            {
                ["upc"] = Txt(record, "BARCODE"),
                ["description"] = Txt(record, "DESCRIP"),
                ["section"] = Txt(record, "CSECTION"),
                ["price"] = Dec(record, "PRICE1"),
                ["onHand"] = Dec(record, "BALANCE"),
            })).ToArray();

        var columns = new[]
        {
            Column("upc", "UPC", "text", "left", 13m),
            Column("description", "Description", "text", "left", 27m),
            Column("section", "Section", "text", "left", 11m),
            Column("price", "Price", "currency", "right", 8m),
            Column("onHand", "OnHand", "number", "right", 8m),
        };
        // The two empty collections fill the arguments that the top/bottom report uses for its
        // department sections.
        return Report("negative-on-hand", "NEGATIVE INVENTORY REPORT", InventoryCriteria(criteria), context,
            criteria.DateFrom, criteria.DateTo, "letter", columns, rows, [], [],
            data.SourceRecordCount, data.IsTruncated, "ITEMS + SECTION + ITEMS_BAL - live Firebird");
    }

    /// <summary>
    /// Lists special prices active on the single day DateFrom. BETWEEN includes both ends, so a
    /// promotion running 03/01 to 03/05 appears when DateFrom is 03/01 or 03/05. DateTo is ignored.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadSpecialPromoPricesAsync(
        FbConnection connection, FbTransaction transaction, ReportContext context,
        FirebirdManagerReportCriteria criteria, CancellationToken cancellationToken)
    {
        // The WHERE clause already holds the date test, so the item filters are appended as AND
        // conditions after it.
        var (sql, filters) = ItemBaseQuery(
            """
            SELECT I.ID,I.BARCODE,I.DESCRIP,I.SECTION,S.DESCRIP AS CSECTION,
              P.DSTARTING,P.DENDING,P.SPLITPRICE,P.PRICE,P.LIMITPUR
            FROM ITEMS I JOIN SECTION S ON I.SECTION=S.ID JOIN ITEMS_SPECIAL P ON I.ID=P.ID
            WHERE @dateFrom BETWEEN P.DSTARTING AND P.DENDING
            """,
            criteria);
        sql.Append(ItemOrder(criteria, "S.DESCRIP", "I.DESCRIP"));
        var data = await QueryReportAsync(connection, transaction, sql.ToString(), command =>
        {
            // @dateFrom is written into the fixed SQL text, so it must be bound here alongside any
            // filter parameters. Parameters are bound by name, so their order does not matter.
            AddDate(command, "@dateFrom", criteria.DateFrom);
            AddIntegers(command, filters);
        }, cancellationToken, criteria);
        var rows = data.Records.Select(record => Row(null, null, new Dictionary<string, object?>
        {
            ["upc"] = Txt(record, "BARCODE"), ["description"] = Txt(record, "DESCRIP"),
            ["start"] = Day(record, "DSTARTING"), ["end"] = Day(record, "DENDING"),
            ["promoPrice"] = Dec(record, "SPLITPRICE"), ["unitPrice"] = Dec(record, "PRICE"),
            ["limit"] = Dec(record, "LIMITPUR"),
        })).ToArray();
        var columns = new[]
        {
            Column("upc", "UPC", "text", "left", 12m), Column("description", "Description", "text", "left", 22m),
            Column("start", "Start", "date", "left", 8m), Column("end", "End", "date", "left", 8m),
            Column("promoPrice", "Promo price", "currency", "right", 8m), Column("unitPrice", "Unit price", "currency", "right", 8m),
            Column("limit", "Limit per sale", "number", "right", 1m),
        };
        // The report range is passed as DateFrom to DateFrom because the query checks only that
        // one day.
        return Report("special-promo-prices", "SPECIAL PROMOTION REPORT", $"Date: {criteria.DateFrom:MM/dd/yyyy} - {InventoryCriteria(criteria)}", context,
            criteria.DateFrom, criteria.DateFrom, "letter", columns, rows, [], [], data.SourceRecordCount, data.IsTruncated, "ITEMS + ITEMS_SPECIAL - live Firebird");
    }

    /// <summary>
    /// Lists items joined to their mix-and-match rule through I.MIX=M.CICLO. STATUS is 'ON' when
    /// the rule price equals the item's PRICE1 and 'OFF' otherwise, including when either value is
    /// NULL.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadMixMatchReportAsync(
        FbConnection connection, FbTransaction transaction, ReportContext context,
        FirebirdManagerReportCriteria criteria, CancellationToken cancellationToken)
    {
        // WHERE 1=1 opens the clause without a real condition, so the AND fragments from
        // ItemBaseQuery can be appended uniformly.
        var (sql, filters) = ItemBaseQuery(
            """
            SELECT I.ID,I.BARCODE,I.DESCRIP,I.PRICE1,I.SECTION,S.DESCRIP AS CSECTION,
              M.CANTD,M.OFFER,M.IDATE,M.EDATE,M.NOTE,M.CICLO,M.MINTOTAL,M.PRECIO,
              IIF(M.PRECIO=I.PRICE1,'ON','OFF') AS STATUS
            FROM ITEMS I JOIN SECTION S ON I.SECTION=S.ID JOIN MIXMATCH M ON I.MIX=M.CICLO WHERE 1=1
            """,
            criteria);
        sql.Append(ItemOrder(criteria, "S.DESCRIP", "I.DESCRIP"));
        var data = await QueryReportAsync(connection, transaction, sql.ToString(), command => AddIntegers(command, filters), cancellationToken, criteria);
        // NOTE serves as both the group key and the group label. The offer text combines quantity
        // and price, so CANTD 3 with OFFER 5 gives "3/5.00". The limit column shows the raw CICLO
        // value.
        var rows = data.Records.Select(record => Row(Txt(record, "NOTE"), Txt(record, "NOTE"), new Dictionary<string, object?>
        {
            ["upc"] = Txt(record, "BARCODE"), ["description"] = Txt(record, "DESCRIP"),
            ["start"] = Day(record, "IDATE"), ["end"] = Day(record, "EDATE"),
            ["offer"] = $"{Dec(record, "CANTD"):0}/{Dec(record, "OFFER"):0.00}", ["limit"] = Raw(record, "CICLO"),
            ["minimum"] = Dec(record, "MINTOTAL"), ["status"] = Txt(record, "STATUS"),
        })).ToArray();
        var columns = new[]
        {
            Column("upc", "UPC", "text", "left", 11m), Column("description", "Description", "text", "left", 18m), Column("status", "Status", "text", "center", 5.5m), Column("start", "Start", "date", "left", 7.5m),
            Column("end", "End", "date", "left", 7.5m), Column("offer", "Promo price", "text", "left", 6.5m),
            Column("limit", "Limit", "text", "left", 6m), Column("minimum", "Min sale", "currency", "right", 7m),
        };
        return Report("mix-match-report", "MIXMATCH REPORT", InventoryCriteria(criteria), context,
            criteria.DateFrom, criteria.DateTo, "letter", columns, rows, [], [], data.SourceRecordCount, data.IsTruncated,
            "ITEMS + MIXMATCH - live Firebird");
    }

    /// <summary>
    /// Lists price audit entries whose UDATE equals DateFrom exactly. No item filters are applied
    /// here.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadPriceChangeAuditAsync(
        FbConnection connection, FbTransaction transaction, ReportContext context,
        FirebirdManagerReportCriteria criteria, CancellationToken cancellationToken)
    {
        // The direction is chosen from two fixed literals before interpolation, so the only
        // variable text in the SQL is "ASC" or "DESC". It affects only DESCRIP because UDATE is
        // always ascending, and within a single day UDATE is constant.
        var direction = IsDescending(criteria) ? "DESC" : "ASC";
        var sql =
            $"SELECT A.BARCODE,A.DESCRIP,A.OLD_COST,A.OLD_PRICE,A.NEW_COST,A.NEW_PRICE,A.USERS,A.UDATE\n" +
            $"FROM ITEMS_AUDITPRICE A WHERE A.UDATE=@dateFrom ORDER BY A.UDATE,A.DESCRIP {direction}";
        var data = await QueryReportAsync(connection, transaction, sql, command => AddDate(command, "@dateFrom", criteria.DateFrom), cancellationToken, criteria);
        var rows = data.Records.Select(record => Row(null, null, new Dictionary<string, object?>
        {
            ["upc"] = Txt(record, "BARCODE"), ["description"] = Txt(record, "DESCRIP"), ["date"] = Day(record, "UDATE"),
            ["oldCost"] = Dec(record, "OLD_COST"), ["oldPrice"] = Dec(record, "OLD_PRICE"), ["newCost"] = Dec(record, "NEW_COST"), ["newPrice"] = Dec(record, "NEW_PRICE"), ["user"] = Txt(record, "USERS"),
        })).ToArray();
        var columns = new[]
        {
            Column("upc", "UPC", "text", "left", 11m), Column("description", "Description", "text", "left", 18m), Column("date", "Date", "date", "left", 7.5m),
            Column("oldCost", "Previous cost", "currency", "right", 8m), Column("oldPrice", "Previous price", "currency", "right", 8m),
            Column("newCost", "Updated cost", "currency", "right", 8m), Column("newPrice", "Updated price", "currency", "right", 8m),
            Column("user", "User", "text", "left", 9m),
        };
        // The report covers one day, so its range is DateFrom to DateFrom.
        return Report("price-change-audit", "PRICE ADJUSTMENT AUDIT REPORT", $"Date: {criteria.DateFrom:MM/dd/yyyy}", context,
            criteria.DateFrom, criteria.DateFrom, "letter", columns, rows, [], [], data.SourceRecordCount, data.IsTruncated, "ITEMS_AUDITPRICE - live Firebird");
    }

    /// <summary>
    /// Lists ADJUST entries in the inclusive DateFrom to DateTo range, joined to the item and to
    /// the employee who made them.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadInventoryAdjustmentsAsync(
        FbConnection connection, FbTransaction transaction, ReportContext context,
        FirebirdManagerReportCriteria criteria, CancellationToken cancellationToken)
    {
        var sql = new StringBuilder(
            """
            SELECT A.NUMADJ,A.NTYPE,A.IDITEM,I.BARCODE,I.DESCRIP,A.QTYADJ,A.DIFF,A.ACCOUNT,A.ACTION AS STATUS,
              A.SECTION,A.GROUPADJ,A.QTYOLD,A.DATEX,A.TIMEX,A.COST,A.PRICE,E.DESCRIP AS CUSERS
            FROM ADJUST A JOIN ITEMS I ON A.IDITEM=I.ID JOIN EMPLOYEE E ON A.NUSER=E.ID
            WHERE A.DATEX BETWEEN @dateFrom AND @dateTo
            """);
        // This report builds its own filter set and appends only the item filter, not the full
        // ItemBaseQuery set.
        var filters = new Dictionary<string, int>();
        AddIntegerFilter(sql, filters, "A.IDITEM", "itemId", criteria.ItemId);
        // The order is fixed by date and then document number; the descending option is not
        // consulted here.
        sql.Append(" ORDER BY A.DATEX,A.NUMADJ");
        var data = await QueryReportAsync(connection, transaction, sql.ToString(), command =>
        { AddDates(command, criteria.DateFrom, criteria.DateTo); AddIntegers(command, filters); }, cancellationToken, criteria);
        var rows = data.Records.Select(record =>
        {
            // NTYPE 1 is shown as a subtraction and any other value as an addition. With QTYOLD 10
            // and QTYADJ 3, type 1 gives an on-hand value of 7, and any other type gives 13.
            var type = Int(record, "NTYPE");
            var oldBalance = Dec(record, "QTYOLD");
            var quantity = Dec(record, "QTYADJ");
            var cost = Dec(record, "COST");
            return Row(null, null, new Dictionary<string, object?>
            {
                ["document"] = Raw(record, "NUMADJ"), ["upc"] = Txt(record, "BARCODE"), ["description"] = Txt(record, "DESCRIP"),
                ["status"] = type == 1 ? "Subtract" : "Add", ["oldBalance"] = oldBalance, ["quantity"] = quantity,
                ["onHand"] = type == 1 ? oldBalance - quantity : oldBalance + quantity, ["user"] = Txt(record, "CUSERS"),
                ["date"] = Day(record, "DATEX"), ["time"] = Txt(record, "TIMEX"), ["cost"] = cost, ["costTotal"] = Money(cost * quantity),
            });
        }).ToArray();
        var columns = new[]
        {
            Column("document", "No. Doc", "text", "left", 6.5m), Column("upc", "UPC", "text", "left", 9.5m), Column("description", "Description", "text", "left", 15m),
            Column("cost", "Cost", "currency", "right", 6.5m), Column("status", "Status", "text", "left", 5.5m), Column("quantity", "Qty adjust", "number", "right", 6.5m),
            Column("oldBalance", "Old balance", "number", "right", 6.5m), Column("costTotal", "Cost total", "currency", "right", 7.5m), Column("onHand", "On hand", "number", "right", 6.5m),
            Column("user", "User", "text", "left", 8m), Column("date", "Date", "date", "left", 7m), Column("time", "Time", "text", "left", 6m),
        };
        // The twelve columns need the wider landscape layout, while the other reports here use
        // letter.
        return Report("inventory-adjustments", "INVENTORY ADJUSTMENT",
            $"{criteria.DateFrom:MM/dd/yyyy} to {criteria.DateTo:MM/dd/yyyy} - Section: {IdOrAll(criteria.SectionId)} - Item: {IdOrAll(criteria.ItemId)}", context,
            criteria.DateFrom, criteria.DateTo, "landscape", columns, rows, [], [], data.SourceRecordCount, data.IsTruncated,
            "ADJUST + ITEMS + EMPLOYEE - live Firebird");
    }

    /// <summary>
    /// Ranks sold items per department from DETSALE on the sales connection. It then reads
    /// department names and current balances from the main connection and adds department total
    /// sections.
    /// </summary>
    private async Task<FirebirdManagerReport> ReadTopBottomItemsAsync(
        FbConnection salesConnection, FbTransaction? salesTransaction,
        FbConnection mainConnection, FbTransaction? mainTransaction,
        ReportContext context, FirebirdManagerReportCriteria criteria, CancellationToken cancellationToken)
    {
        const int MaximumReturnedItems = 100;
        // A null MaximumRecords falls back to 100, and the result is clamped to 20..500. For
        // example, 5 becomes 20 and 1000 becomes 500. The clamped integer is interpolated straight
        // into FIRST.
        var maximum = Math.Clamp(criteria.MaximumRecords ?? MaximumReturnedItems, 20, 500);
        // Only the variant "bottom", compared case-insensitively, selects ascending order; any
        // other value produces the top-selling report.
        var bottom = string.Equals(criteria.Variant, "bottom", StringComparison.OrdinalIgnoreCase);
        var sales = new StringBuilder($"""
SELECT FIRST {maximum} D.ID,D.BARCODE,D.DESCRIP,SUM(D.QTY) AS ITEMS_SOLD,SUM(D.CANT) AS CANT,SUM(D.PRICEEXT) AS TOTAL,D.DEPART
FROM DETSALE D
WHERE D.XDATE BETWEEN @dateFrom AND @dateTo
""");
        var filters = new Dictionary<string, int>();
        AddSaleFilters(sales, filters, criteria);
        // FIRST applies to the whole ordered result, which is sorted by department first. The cap
        // therefore counts rows across all departments, so later departments can be cut off once
        // the limit is reached.
        sales.Append(" GROUP BY D.ID,D.BARCODE,D.DESCRIP,D.DEPART ORDER BY D.DEPART,SUM(D.QTY) ").Append(bottom ? "ASC" : "DESC");
        var data = await QueryReportAsync(salesConnection, salesTransaction, sales.ToString(), command =>
        { AddDates(command, criteria.DateFrom, criteria.DateTo); AddIntegers(command, filters); }, cancellationToken, criteria);

        // Department names come from the main database. ToDictionary throws if DPTO returns the
        // same ID twice.
        var departmentData = await QueryAsync(mainConnection, mainTransaction, "SELECT ID,DESCRIP FROM DPTO", null, cancellationToken, MaximumRows);
        var departments = departmentData.Records.ToDictionary(record => Int(record, "ID"), record => Txt(record, "DESCRIP"));
        // Non-positive and repeated IDs are dropped, so each remaining ID gets exactly one IN
        // parameter.
        var itemIds = data.Records.Select(record => Int(record, "ID")).Where(value => value > 0).Distinct().ToArray();
        var balances = new Dictionary<int, decimal>();
        if (itemIds.Length > 0)
        {
            // Builds one named parameter per ID. For example, IDs [7,12] give "IN
            // (@item0,@item1)", binding item0=7 and item1=12. The list can hold at most the
            // clamped maximum of 500 entries.
            var balanceSql = new StringBuilder("SELECT ID,BALANCE FROM ITEMS_BAL WHERE ID IN (");
            var balanceParameters = new Dictionary<string, int>();
            for (var index = 0; index < itemIds.Length; index++)
            {
                if (index > 0) balanceSql.Append(',');
                var name = $"item{index}";
                balanceSql.Append('@').Append(name);
                balanceParameters[name] = itemIds[index];
            }
            balanceSql.Append(')');
            var balanceData = await QueryAsync(mainConnection, mainTransaction, balanceSql.ToString(), command => AddIntegers(command, balanceParameters), cancellationToken, MaximumRows);
            // If ITEMS_BAL returns an ID more than once, the last balance read wins.
            foreach (var record in balanceData.Records) balances[Int(record, "ID")] = Dec(record, "BALANCE");
        }
        // Rows with no balance record or an unknown department are dropped, so the report can show
        // fewer rows than the sales query returned.
        var rows = data.Records.Where(record => balances.ContainsKey(Int(record, "ID")) && departments.ContainsKey(Int(record, "DEPART"))).Select(record =>
        {
            var department = Int(record, "DEPART");
            departments.TryGetValue(department, out var label);
            return Row(department.ToString(CultureInfo.InvariantCulture), label ?? department.ToString(CultureInfo.InvariantCulture), new Dictionary<string, object?>
            {
                ["upc"] = Txt(record, "BARCODE"), ["description"] = Txt(record, "DESCRIP"), ["itemsSold"] = Dec(record, "ITEMS_SOLD"),
                ["quantity"] = Dec(record, "CANT"), ["total"] = Dec(record, "TOTAL"), ["onHand"] = balances[Int(record, "ID")],
            });
        }).ToArray();
        // Creates one section per department key, labelled from its first row. Items sold use the
        // "0.##" format, so 12.5 prints as "12.5" and 12 prints as "12". The summed quantity and
        // total are passed as the line values.
        var sections = rows.GroupBy(row => row.Group).Select(group => new FirebirdManagerReportSection(group.Key ?? "department", group.First().GroupLabel + " - TOTAL", [
            Line("Department total · " + Sum(group, "itemsSold").ToString("0.##", CultureInfo.InvariantCulture) + " items sold", Sum(group, "quantity"), Sum(group, "total"))])).ToArray();
        var columns = new[]
        {
            Column("upc", "UPC", "text", "left", 12m), Column("description", "Description", "text", "left", 24m),
            Column("itemsSold", "Items sold", "number", "right", 7m), Column("quantity", "Quantity sold", "number", "right", 7m),
            Column("onHand", "OnHand", "number", "right", 7m), Column("total", "Total", "currency", "right", 9m),
        };
        return Report("top-bottom-items", bottom ? "BOTTOM SELLING ITEMS BY DEPARTMENT" : "TOP SELLING ITEMS BY DEPARTMENT",
            $"Maximum records: {maximum} - {InventoryCriteria(criteria)}", context, criteria.DateFrom, criteria.DateTo,
            "letter", columns, rows, sections, [], data.SourceRecordCount, data.IsTruncated,
            "DETSALE + DPTO + ITEMS_BAL - live Firebird");
    }

    /// <summary>
    /// Wraps SQL whose WHERE clause is already open and appends up to six equality filters on item
    /// columns in a fixed order. It returns the builder so the caller can append ORDER BY, and
    /// returns the parameter values for AddIntegers.
    /// </summary>
    internal static (StringBuilder Sql, Dictionary<string, int> Filters) ItemBaseQuery(string sql, FirebirdManagerReportCriteria criteria)
    {
        var builder = new StringBuilder(sql);
        var filters = new Dictionary<string, int>();
        AddIntegerFilter(builder, filters, "I.DPTO", "departmentId", criteria.DepartmentId);
        AddIntegerFilter(builder, filters, "I.SECTION", "sectionId", criteria.SectionId);
        AddIntegerFilter(builder, filters, "I.CATEGORY", "categoryId", criteria.CategoryId);
        AddIntegerFilter(builder, filters, "I.FAMILY", "divisionId", criteria.DivisionId);
        AddIntegerFilter(builder, filters, "I.VENDOR", "vendorId", criteria.VendorId);
        AddIntegerFilter(builder, filters, "I.ID", "itemId", criteria.ItemId);
        return (builder, filters);
    }

    /// <summary>
    /// Applies the same criteria as ItemBaseQuery, but to the denormalized DETSALE columns.
    /// divisionId maps to D.DIVISION here, where ItemBaseQuery maps it to I.FAMILY.
    /// </summary>
    private static void AddSaleFilters(StringBuilder sql, Dictionary<string, int> filters, FirebirdManagerReportCriteria criteria)
    {
        AddIntegerFilter(sql, filters, "D.DEPART", "departmentId", criteria.DepartmentId);
        AddIntegerFilter(sql, filters, "D.SECTION", "sectionId", criteria.SectionId);
        AddIntegerFilter(sql, filters, "D.CATEGORY", "categoryId", criteria.CategoryId);
        AddIntegerFilter(sql, filters, "D.DIVISION", "divisionId", criteria.DivisionId);
        AddIntegerFilter(sql, filters, "D.VENDOR", "vendorId", criteria.VendorId);
        AddIntegerFilter(sql, filters, "D.ID", "itemId", criteria.ItemId);
    }

    /// <summary>
    /// A null, zero or negative value means "no filter", so 0 effectively selects all. A repeated
    /// name overwrites the earlier value but still appends a second SQL condition.
    /// </summary>
    private static void AddIntegerFilter(StringBuilder sql, Dictionary<string, int> filters, string column, string name, int? value)
    {
        if (value is null or <= 0) return;
        sql.Append(" AND ").Append(column).Append("=@").Append(name);
        filters[name] = value.Value;
    }

    /// <summary>
    /// Adds the "@" prefix to each dictionary key so it matches the placeholder text written by
    /// AddIntegerFilter or by the caller, and binds each value as a Firebird integer.
    /// </summary>
    private static void AddIntegers(FbCommand command, IReadOnlyDictionary<string, int> values)
    {
        foreach (var value in values)
            command.Parameters.Add(new FbParameter("@" + value.Key, FbDbType.Integer) { Value = value.Value });
    }

    /// <summary>
    /// The direction applies only to the item column, so the group column always sorts ascending.
    /// For example, the descending option gives " ORDER BY S.DESCRIP,I.DESCRIP DESC".
    /// </summary>
    private static string ItemOrder(FirebirdManagerReportCriteria criteria, string groupColumn, string itemColumn) =>
        $" ORDER BY {groupColumn},{itemColumn} {(IsDescending(criteria) ? "DESC" : "ASC")}";
}
