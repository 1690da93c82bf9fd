/*
 * Folds saved credit-card settlement snapshots into a manager report as per-rate sections plus a
 * total, placed right after the payments section. Notes on incomplete coverage are appended to the
 * subtitle. Snapshots are deduplicated by close, screened by version and rate count, and their
 * rate details are checked against the saved totals before any per-rate figures are used. The file
 * also declares the dashboard permission map, the card-reference metadata and small records for
 * this service.
 */
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using System.Text.Json;

namespace OblaRo.ProductEdge;

public sealed partial class FirebirdManagerReportService
{
    internal static FirebirdManagerReport AddSavedCreditSettlement(
        FirebirdManagerReport report,
        IReadOnlyList<SavedCreditSettlement> snapshots)
    {
        // The first snapshot for each CloseNumber wins, so which duplicate survives depends on the
        // caller's ordering.
        var currentSnapshots = snapshots.GroupBy(row => row.CloseNumber).Select(group => group.First()).ToArray();
        // Snapshots with another version or no rates are excluded from every section and are
        // reported only as missing coverage.
        var reliableSnapshots = currentSnapshots
            .Where(row => row.Version == 1 && row.RateCount > 0)
            .ToArray();
        var missingCoverage = currentSnapshots.Length - reliableSnapshots.Length;
        var sections = report.Sections.ToList();
        var settlementRates = new List<CreditSettlementRate>();
        var unverified = 0;
        foreach (var snapshot in reliableSnapshots)
        {
            CreditSettlementDetails? details = null;
            try
            {
                // Malformed JSON is swallowed here and leaves details null, which sends the
                // snapshot to the unverified count below.
                details = JsonSerializer.Deserialize<CreditSettlementDetails>(snapshot.Details);
            }
            catch (JsonException)
            {
            }
            var rates = details?.Rates;
            // Rate detail is accepted only if every rate is positive, rates are distinct and match
            // RateCount, and all four sums equal the saved amounts exactly. For example, RateCount
            // 2 with rates 2.5 and 2.5 is rejected.
            if (details?.Version != 1 ||
                rates is null ||
                rates.Length != snapshot.RateCount ||
                rates.Any(rate => rate is null || rate.Rate <= 0) ||
                rates.Select(rate => rate.Rate).Distinct().Count() != snapshot.RateCount ||
                rates.Sum(rate => rate.Collected) != snapshot.Collected ||
                rates.Sum(rate => rate.Refunded) != snapshot.Refunded ||
                rates.Sum(rate => rate.ProcessingFees) != snapshot.Fee ||
                rates.Sum(rate => rate.NetDeposit) != snapshot.Deposit)
            {
                // An unverified snapshot is still reliable, so its saved amounts still reach the
                // total section; it only adds nothing to the per-rate sections.
                unverified++;
                continue;
            }
            settlementRates.AddRange(rates);
        }

        var settlementSections = new List<FirebirdManagerReportSection>();
        // Per-rate sections are ordered by ascending rate. The title format trims trailing zeros,
        // so a rate of 2.5000 shows as "2.5%".
        foreach (var group in settlementRates.GroupBy(rate => rate.Rate).OrderBy(group => group.Key))
        {
            settlementSections.Add(SettlementSection(
                $"credit-settlement-{group.Key}",
                $"Credit card settlement · {group.Key:0.####}% · Estimated",
                group.Sum(x => x.Collected),
                group.Sum(x => x.Refunded),
                group.Sum(x => x.ProcessingFees),
                group.Sum(x => x.NetDeposit)));
        }
        // The total comes from the saved snapshot amounts, not from the rates. When some snapshots
        // are unverified, the per-rate sections can add up to less than this total.
        if (reliableSnapshots.Length > 0)
        {
            settlementSections.Add(SettlementSection(
                "credit-settlement-total",
                "Credit card settlement total · Estimated from saved processing rate",
                reliableSnapshots.Sum(x => x.Collected),
                reliableSnapshots.Sum(x => x.Refunded),
                reliableSnapshots.Sum(x => x.Fee),
                reliableSnapshots.Sum(x => x.Deposit)));
        }

        var inserted = sections.FindIndex(section => section.Key == "payments");
        // If there is no "payments" section, the settlement sections are appended at the end.
        sections.InsertRange(inserted < 0 ? sections.Count : inserted + 1, settlementSections);
        // For example, 3 reliable snapshots out of 4 distinct closes produce "3/4 closes".
        var coverageNote = missingCoverage > 0
            ? $" · Credit settlement coverage incomplete: {reliableSnapshots.Length}/{currentSnapshots.Length} closes with saved calculation; others unavailable."
            : "";
        if (unverified > 0)
        {
            coverageNote += $" · Rate detail unavailable for {unverified} closes; totals use saved amounts.";
        }
        // The with-expression returns a copy, and the input report is left unchanged.
        return report with { Sections = sections, Subtitle = report.Subtitle + coverageNote };
    }

    private static FirebirdManagerReportSection SettlementSection(
        string key,
        string title,
        decimal collected,
        decimal refunded,
        decimal fee,
        decimal deposit)
        => new(
            key,
            title,
            new FirebirdManagerReportLine[]
            {
                Line("Credit payments", null, collected),
                Line("Credit refunds", null, -refunded),
                Line("Net credit", null, collected - refunded),
                Line("Processing fees", null, -fee),
                Line("Net bank deposit", null, deposit)
            });

    /// <summary>
    /// Keys are compared ordinally, so lookups are case-sensitive.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> DashboardWidgetPermissions = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["sales"] = "dashboard.sales_trend",
        ["hourly"] = "dashboard.hourly_sales",
        ["payments"] = "dashboard.payment_methods",
        ["cashiers"] = "dashboard.cashier_sales",
        ["departments"] = "dashboard.department_sales",
        ["top-items"] = "reports.inventory"
    };

    private sealed record DashboardPaymentValue(string Key, string Label, decimal Count, decimal Amount);
    private sealed class DashboardHourBucket
    {
        public DashboardHourBucket(int hour) => Hour = hour;
        internal int Hour { get; }
        internal decimal Transactions { get; set; }
        internal decimal Sales { get; set; }
    }

    /// <summary>
    /// Each entry pairs a source name with a response name, a display label and a maximum length.
    /// </summary>
    internal static readonly (string Source, string Response, string Label, int MaxLength)[] CardSystemReferences = new[]
    {
        ("OPERATION_ID", "operationId", "Operation ID", 36),
        ("MERCHANT_ORDER_NO", "merchantOrderNo", "Merchant order number", 32),
        ("ORIG_MERCHANT_ORDER_NO", "originalMerchantOrderNo", "Original merchant order number", 32),
        ("TRANS_NO", "transactionNumber", "Transaction number", 255)
    };

    private sealed record QueryRows(
        IReadOnlyList<Dictionary<string, object?>> Records,
        int SourceRecordCount,
        bool IsTruncated);

    private sealed record ReportContext(
        string CompanyName,
        string CompanyAddress,
        string Telephone,
        string Fax,
        string TenderLabel);

    private sealed record TaxRates(decimal Tax1, decimal Tax2, decimal Tax3);

    private sealed partial record PaidOutSummary(
        int CashCount,
        decimal CashAmount,
        int CheckCount,
        decimal CheckAmount,
        decimal TotalAmount);
}
