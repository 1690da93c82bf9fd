namespace OblaRo.ProductEdge;

/// <summary>
/// Date is nullable, so a purchase may carry no date.
/// </summary>
public sealed record FirebirdPurchaseSummary(
    int PurchaseNumber,
    int VendorId,
    string Vendor,
    DateOnly? Date,
    string Invoice,
    decimal Total);

public sealed record FirebirdPurchaseReference(
    int Id,
    string Description);

public sealed record FirebirdPurchaseReferences(
    IReadOnlyList<FirebirdPurchaseReference> Vendors);

/// <summary>
/// Item record for purchasing; Reference defaults to an empty string, so callers may omit it and it
/// is never null unless passed explicitly.
/// </summary>
public sealed record FirebirdPurchaseItem(
    int Id,
    string Barcode,
    string Description,
    decimal Cost,
    decimal Price,
    decimal VatPrice,
    int TaxTable,
    decimal TaxRate,
    int DepartmentId,
    int SectionId,
    int VendorId,
    decimal CaseQuantity,
    decimal OrderPoint,
    decimal MinimumOnHand,
    decimal MaximumOnHand,
    decimal OnHand,
    string Reference = "");

/// <summary>
/// One of the vendor's items with what sold of it in the chosen dates and the eaches to order.
/// </summary>
public sealed record FirebirdPurchaseSuggestion(
    FirebirdPurchaseItem Item,
    decimal QuantitySold,
    decimal SuggestedQuantity);
