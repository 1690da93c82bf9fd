namespace OblaRo.ProductEdge;

/// <summary>Detached preview of one source-backed Mix & Match promotion row.</summary>
public sealed record FirebirdMixMatchPreview(
    string Id,
    string OrganizationId,
    string StoreId,
    string SourceTable,
    string SourceKey,
    string Code,
    string Description,
    decimal RegularPrice,
    decimal OfferPrice,
    decimal DiscountAmount,
    decimal MarginPercent,
    int Quantity,
    int PurchaseLimit,
    decimal MinimumPurchase,
    int Loyalty,
    string StartDate,
    string EndDate,
    string SourceChecksum,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    string SyncState = "synchronized");
