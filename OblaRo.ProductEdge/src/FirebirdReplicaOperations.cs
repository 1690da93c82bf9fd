/*
 * Holds one purchase line's fields, with non-zero defaults for several rates and factors, and
 * finds which records from an earlier snapshot no longer appear in a newer one. Records are
 * matched by a caller-supplied string identity compared ordinally.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public sealed record FirebirdPurchaseLine
{
    public int PurchaseOrderNumber { get; init; }
    public int ItemId { get; init; }
    public string Barcode { get; init; } = "";
    public string Description { get; init; } = "";
    public string DocumentType { get; init; } = "FAC";
    public decimal OrderedQuantity { get; init; }
    public decimal Quantity { get; init; }
    public decimal ReceivedQuantity { get; init; }
    public decimal UnitCost { get; init; }
    public decimal MarkupPercent { get; init; }
    public decimal PriceEach { get; init; }
    public decimal CostExtended { get; init; }
    public decimal PriceExtended { get; init; }
    public int TaxTable { get; init; }
    public decimal TaxRate { get; init; } = 1m;
    public int DepartmentId { get; init; }
    public int SectionId { get; init; }
    public int VendorId { get; init; }
    public int UserId { get; init; }
    public decimal TaxValue { get; init; }
    public decimal UnitFactor { get; init; } = 1m;
    public decimal CaseQuantity { get; init; } = 1m;
    public string Measure { get; init; } = "1/1";
    public decimal CaseCost { get; init; }
    public decimal LineTax { get; init; }
    public decimal TotalExtended { get; init; }
    public decimal Discount { get; init; }
    public decimal OrderPoint { get; init; }
    public decimal MinimumOnHand { get; init; }
    public decimal MaximumOnHand { get; init; }
    public decimal OnHand { get; init; }
}

public static class FirebirdReplicaChangeDetector
{
    /// <summary>
    /// Returns the records of previous whose identity is absent from current, keeping only the
    /// first record per identity, in previous order.
    /// </summary>
    public static IReadOnlyList<T> FindDeleted<T>(IReadOnlyList<T> previous, IReadOnlyList<T> current, Func<T, string> identity)
    {
        // Blank or whitespace identities in current are dropped, so a previous record with a blank
        // identity is still reported as deleted.
        var currentIds = current
            .Select(identity)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToHashSet(StringComparer.Ordinal);

        // Example: previous identities A, B, B, C and current identities A, "" return the first B
        // and C; matching is case-sensitive.
        return previous
            .Where(record => !currentIds.Contains(identity(record)))
            .GroupBy(identity, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
    }
}
