/*
 * Immutable purchase order summary with vendor id and name, a nullable date and a decimal total.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdStockPurchaseOrderSummary(
    int PurchaseNumber,
    int VendorId,
    string Vendor,
    DateOnly? Date,
    string Invoice,
    decimal Total);
