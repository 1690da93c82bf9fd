/*
 * Declares immutable positional records carrying item data: a publication receipt pairing before
 * and after states with an outcome, plus promotion, vendor, auxiliary barcode and search-link
 * rows. Records compare by value and hold no behavior.
 */
namespace OblaRo.ProductEdge;

/// <summary>
/// Internal, unlike the other records, so it is visible only within this assembly.
/// </summary>
internal sealed record ItemPublicationReceipt(
    string OperationId,
    string RequestHash,
    int ItemId,
    string Channel,
    bool Enabled,
    ItemPublicationState Before,
    ItemPublicationState After,
    string Outcome);

public sealed record FirebirdItemPromotion(
    string StartingDate,
    string EndingDate,
    string SplitPrice,
    int LimitPurchase,
    decimal Price,
    decimal MinimumPurchase);

public sealed record FirebirdItemVendor(
    int VendorId,
    string VendorName,
    string Date,
    decimal CaseCost,
    string Invoice,
    decimal Balance);

public sealed record FirebirdItemAuxCode(
    string Barcode,
    int UnitPrice);

/// <summary>
/// ItemId is nullable here, unlike FirebirdItemAuxCode, so a barcode row can exist without an item
/// id.
/// </summary>
public sealed record FirebirdItemOrphanAuxCode(
    string Barcode,
    int? ItemId,
    int UnitPrice);

public sealed record FirebirdItemAuxiliarySearchLink(
    int ItemId,
    string Barcode);
