/*
 * Immutable records carrying price-sign item data, a source-table column mapping, and a preview of
 * mapped names and values with checksum and sync state.
 */
namespace OblaRo.ProductEdge;

/// <summary>
/// FeeRate defaults to zero; dates and the sign price are kept as strings.
/// </summary>
public sealed record FirebirdPriceSignItem(int ItemId, string Barcode, string Description, decimal RegularPrice, string SignPrice, string PriceSource, string StartDate, string EndDate, decimal MinimumPurchase, int PurchaseLimit, string Measure, string UnitSize, string ImagePath, decimal FeeRate = 0m);

/// <summary>
/// WriteBackApproved is true unless a caller passes false.
/// </summary>
public sealed record FirebirdTaxTableMapping(
    string SourceTable,
    string SourceKeyColumn,
    IReadOnlyList<string> NameColumns,
    IReadOnlyList<string> ValueColumns,
    bool WriteBackApproved = true
);

/// <summary>
/// SyncState defaults to "synchronized" when omitted.
/// </summary>
public sealed record FirebirdTaxTablePreview(
    string Id,
    string OrganizationId,
    string StoreId,
    string SourceTable,
    string SourceKey,
    string Code,
    IReadOnlyList<string> Names,
    IReadOnlyList<decimal> Values,
    string SourceChecksum,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    string SyncState = "synchronized"
);
