/*
 * Builds the administrative dashboard for one store and date range from two Firebird databases.
 * Everything runs inside read transactions. The main database supplies the overall close-out
 * aggregate, which is always read and feeds the KPIs and every percentage share. It also supplies
 * the per-day and per-cashier aggregates and the employee and department names. A second
 * connection to the sales database is opened only when an hourly, department or top-item widget is
 * requested, and it supplies sale-line detail. Widget names are matched with exact lowercase
 * Contains checks, so the list should come from NormalizeDashboardWidgets.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using static OblaRo.ProductEdge.FirebirdCustomerSql;

namespace OblaRo.ProductEdge;

/// <summary>
/// The administrative dashboard: close-out totals (CLOSE_OUT, main database) for the figures,
/// trend, payments and cashiers; sale detail (DETSALE, sales database) for hours, departments and
/// top items. Widgets that were not asked for stay empty.
/// </summary>
public sealed partial class FirebirdManagerReportService
{
    /// <summary>Blank means every widget; an unknown widget name is refused.</summary>
    internal static IReadOnlyList<string> NormalizeDashboardWidgets(string? widgets)
    {
        // Entries are split on commas, trimmed, lowercased and de-duplicated, so "
        // Sales,HOURLY,sales" becomes ["sales", "hourly"], and empty pieces such as those from
        // ",," are dropped.
        var selected = (widgets ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(value => value.ToLowerInvariant()).Distinct().ToArray();
        // Null, empty or all-comma input selects every key of DashboardWidgetPermissions.
        if (selected.Length == 0) return DashboardWidgetPermissions.Keys.ToArray();
        // A single unrecognised name rejects the whole request rather than being skipped.
        return selected.All(DashboardWidgetPermissions.ContainsKey)
            ? selected : throw new InvalidOperationException("Unknown dashboard widget.");
    }

    /// <summary>
    /// Returns empty arrays for widgets that were not requested, but the KPIs are computed on every
    /// call.
    /// </summary>
    public async Task<FirebirdAdministrativeDashboard> ReadAdministrativeDashboardAsync(string organizationId, string storeId,
        DateOnly dateFrom, DateOnly dateTo, IReadOnlyList<string> widgets, CancellationToken cancellationToken)
    {
        // The range is checked before any profile lookup or connection, so a bad range never opens
        // the database.
        ValidateDateRange(dateFrom, dateTo);
        var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await ReadTransactionAsync(connection, cancellationToken);
        // An ungrouped read with no cashier or station filter yields the store-wide totals. Taking
        // [0] relies on that read returning at least one aggregate.
        var total = (await ReadCloseOutAsync(connection, transaction, dateFrom, dateTo, null, null, null, cancellationToken))[0];
        // Total tax is the sum of the three tax buckets and is treated as the difference between
        // gross and net.
        var taxes = total.Tax1 + total.Tax2 + total.Tax3;
        // Gross is PaymentTotal, net is gross minus taxes, and the average ticket is gross per
        // transaction. For example, 1000.00 with 70.00 tax over 40 transactions gives net 930.00
        // and average 25.00. SafeDivide turns zero transactions into an average of 0.
        var kpis = new FirebirdDashboardKpis(total.PaymentTotal, total.PaymentTotal - taxes, taxes, total.TransactionCount,
            Money(SafeDivide(total.PaymentTotal, total.TransactionCount)));
        // The XDATE-grouped aggregates and the date list are paired by position, so both reads
        // must return dates in the same order. Zip stops at the shorter of the two sequences.
        var daily = widgets.Contains("sales")
            ? (await ReadCloseOutAsync(connection, transaction, dateFrom, dateTo, null, null, "XDATE", cancellationToken))
                .Zip(await ReadCloseOutDatesAsync(connection, transaction, dateFrom, dateTo, cancellationToken), (value, date) =>
                    new FirebirdDashboardDailySale(date, value.PaymentTotal, value.PaymentTotal - value.Tax1 - value.Tax2 - value.Tax3,
                        value.Tax1 + value.Tax2 + value.Tax3, value.TransactionCount)).ToArray()
            : [];
        FirebirdDashboardPaymentMethod[] payments = [];
        if (widgets.Contains("payments"))
        {
            // The keys and labels here are what the page receives; "Tender 1" matches the tender
            // label set in the report context.
            DashboardPaymentValue[] values =
            [
                new("cash", "Cash", total.CashCount, total.CashAmount), new("debit", "Debit", total.DebitCount, total.DebitAmount),
                new("credit", "Credit", total.CreditCount, total.CreditAmount), new("ebt", "EBT Food", total.EbtCount, total.EbtAmount),
                new("ebt-cash", "EBT Cash", total.EbtCashCount, total.EbtCashAmount), new("gift", "Gift card", total.GiftCount, total.GiftAmount),
                new("wic", "WIC", total.WicCount, total.WicAmount), new("check", "Check", total.CheckCount, total.CheckAmount),
                new("account", "On Account", total.AccountCount, total.AccountAmount), new("tender", "Tender 1", total.TenderCount, total.TenderAmount)
            ];
            // Tenders with neither an amount nor a count are dropped. The share is amount × 100 /
            // store total, rounded to cents, so 250.00 cash of 1000.00 gives 25.00. A zero store
            // total gives 0.
            payments = values.Where(value => value.Amount != 0 || value.Count != 0).Select(value => new FirebirdDashboardPaymentMethod(
                value.Key, value.Label, value.Amount, value.Count, Money(SafeDivide(value.Amount * 100, total.PaymentTotal)))).ToArray();
        }
        FirebirdDashboardCashierSale[] cashiers = [];
        if (widgets.Contains("cashiers"))
        {
            // ToDictionary needs unique employee IDs. A cashier with no EMPLOYEE row falls back to
            // "Cashier {id}" below.
            var names = (await QueryAsync(connection, transaction, "SELECT ID,DESCRIP FROM EMPLOYEE", null, cancellationToken))
                .Records.ToDictionary(record => Int(record, "ID"), record => Txt(record, "DESCRIP"));
            // Each cashier's share is measured against the same store-wide total as the payments,
            // and the list is ordered by sales, highest first.
            cashiers = (await ReadCloseOutAsync(connection, transaction, dateFrom, dateTo, null, null, "CASHIER", cancellationToken))
                .Select(value => new FirebirdDashboardCashierSale(value.Cashier, names.GetValueOrDefault(value.Cashier) ?? $"Cashier {value.Cashier}",
                    value.PaymentTotal, value.TransactionCount, Money(SafeDivide(value.PaymentTotal, value.TransactionCount)),
                    Money(SafeDivide(value.PaymentTotal * 100, total.PaymentTotal))))
                .OrderByDescending(value => value.Sales).ToArray();
        }
        FirebirdDashboardHourlySale[] hourly = [];
        FirebirdDashboardDepartmentSale[] departments = [];
        FirebirdDashboardTopItem[] topItems = [];
        // The sales database is opened only when at least one detail widget is requested, which
        // avoids a second connection for close-out-only dashboards.
        if (widgets.Contains("hourly") || widgets.Contains("departments") || widgets.Contains("top-items"))
        {
            // The main profile's connection settings are reused with only the database swapped for
            // the resolved sales database.
            var builder = BuildConnection(profile);
            builder.Database = await _purchases.ResolveSalesDatabaseAsync(profile, cancellationToken);
            await using var sales = new FbConnection(builder.ConnectionString);
            await sales.OpenAsync(cancellationToken);
            await using var salesTransaction = await ReadTransactionAsync(sales, cancellationToken);
            // Department names come from DPTO on the main connection while the detail comes from
            // the sales connection, so both transactions stay open together here.
            var departmentNames = (await QueryAsync(connection, transaction, "SELECT ID,DESCRIP FROM DPTO", null, cancellationToken))
                .Records.ToDictionary(record => Int(record, "ID"), record => Txt(record, "DESCRIP"));
            if (widgets.Contains("hourly"))
            {
                // XTIME is the sale's "HH:MM:SS" text; its first two characters are the hour.
                var buckets = Enumerable.Range(0, 24).Select(hour => new DashboardHourBucket(hour)).ToArray();
                // Each hour group counts distinct invoice numbers and sums the extended price,
                // with COALESCE turning an empty sum into 0.
                var data = await QueryAsync(sales, salesTransaction, """
SELECT SUBSTRING(TRIM(XTIME) FROM 1 FOR 2) AS XHOUR,COUNT(DISTINCT NUMINV) AS TRANSACTIONS,COALESCE(SUM(PRICEEXT),0) AS SALES
FROM DETSALE WHERE XDATE>=@dateFrom AND XDATE<=@dateTo GROUP BY 1
""", command => AddDates(command, dateFrom, dateTo), cancellationToken, null);
                // Several text groups can map to the same hour, such as "09" and a single-digit
                // "9:". Adding into pre-built buckets merges them.
                foreach (var record in data.Records)
                {
                    // TrimEnd(':') lets "9:05:00" yield "9:" and then 9. Text that does not parse,
                    // or an hour outside 0–23, is skipped.
                    if (!int.TryParse(Txt(record, "XHOUR").TrimEnd(':'), out var hour) || hour is < 0 or > 23) continue;
                    buckets[hour].Transactions += Dec(record, "TRANSACTIONS");
                    buckets[hour].Sales += Dec(record, "SALES");
                }
                // Only hours with activity are returned, each labelled as two-digit hour plus
                // ":00", for example 9 → "09:00".
                hourly = buckets.Where(bucket => bucket.Transactions > 0 || bucket.Sales != 0).Select(bucket => new FirebirdDashboardHourlySale(
                    bucket.Hour, $"{bucket.Hour:00}:00", bucket.Sales, bucket.Transactions)).ToArray();
            }
            // Each department row carries quantity, net sales, a zero tax column and gross sales.
            if (widgets.Contains("departments"))
            {
                var data = await QueryAsync(sales, salesTransaction, """
SELECT DEPART,COALESCE(SUM(CANT),0) AS QUANTITY,COALESCE(SUM(PRICEEXT),0) AS SALES
FROM DETSALE WHERE XDATE>=@dateFrom AND XDATE<=@dateTo GROUP BY DEPART
""", command => AddDates(command, dateFrom, dateTo), cancellationToken, null);
                // The department shares are taken against the total of the department rows, not
                // the close-out total, so they add up to roughly 100.
                var sum = data.Records.Sum(record => Dec(record, "SALES"));
                // DETSALE carries no tax per line, so department net and gross are the same sale amount.
                departments = data.Records.Select(record => new FirebirdDashboardDepartmentSale(Int(record, "DEPART"),
                        departmentNames.GetValueOrDefault(Int(record, "DEPART")) ?? $"Department {Int(record, "DEPART")}",
                        Dec(record, "QUANTITY"), Dec(record, "SALES"), 0, Dec(record, "SALES"), Money(SafeDivide(Dec(record, "SALES") * 100, sum))))
                    .OrderByDescending(value => value.GrossSales).ToArray();
            }
            if (widgets.Contains("top-items"))
            {
                // ORDER BY 6 sorts on the sixth select column, SALES, so FIRST 10 returns the ten
                // items with the highest sales. Items with an unknown department get a blank
                // department name.
                var data = await QueryAsync(sales, salesTransaction, """
SELECT FIRST 10 ID,BARCODE,DESCRIP,DEPART,COALESCE(SUM(CANT),0) AS QUANTITY,COALESCE(SUM(PRICEEXT),0) AS SALES,
  COALESCE(SUM(QTY),0) AS ITEMS_SOLD
FROM DETSALE WHERE XDATE>=@dateFrom AND XDATE<=@dateTo GROUP BY ID,BARCODE,DESCRIP,DEPART ORDER BY 6 DESC
""", command => AddDates(command, dateFrom, dateTo), cancellationToken, null);
                topItems = data.Records.Select(record => new FirebirdDashboardTopItem(Int(record, "ID"), Txt(record, "BARCODE"),
                    Txt(record, "DESCRIP"), Int(record, "DEPART"), departmentNames.GetValueOrDefault(Int(record, "DEPART")) ?? "",
                    Dec(record, "QUANTITY"), Dec(record, "SALES"), Dec(record, "ITEMS_SOLD"))).ToArray();
            }
            // The sales transaction is committed inside the block, before its connection is
            // disposed at the block's end.
            await salesTransaction.CommitAsync(cancellationToken);
        }
        // The main transaction is committed only after every widget, including the department-name
        // lookup, has been read.
        await transaction.CommitAsync(cancellationToken);
        // The generated-at stamp is local server time, and the basis string names both source
        // tables.
        return new FirebirdAdministrativeDashboard(dateFrom, dateTo, DateTimeOffset.Now, "CLOSE_OUT + DETSALE - live Firebird",
            kpis, daily, hourly, payments, cashiers, departments, topItems);
    }

    /// <summary>The business dates in the order ReadCloseOutAsync groups them by XDATE.</summary>
    private static async Task<IReadOnlyList<DateOnly>> ReadCloseOutDatesAsync(FbConnection connection, FbTransaction transaction,
        DateOnly dateFrom, DateOnly dateTo, CancellationToken cancellationToken) =>
        (await QueryAsync(connection, transaction, "SELECT c.XDATE FROM CLOSE_OUT c WHERE c.XDATE>=@dateFrom AND c.XDATE<=@dateTo GROUP BY c.XDATE ORDER BY c.XDATE",
            command => AddDates(command, dateFrom, dateTo), cancellationToken, null))
        .Records.Select(record => Day(record, "XDATE") ?? dateFrom).ToArray();
}
