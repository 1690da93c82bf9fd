/*
 * Immutable stock document summary with value equality; Date is nullable, so a document without a
 * date keeps null.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdStockDocumentSummary(
    int DocumentNumber,
    int VendorId,
    string Vendor,
    int PurchaseOrderNumber,
    DateOnly? Date,
    string Invoice,
    decimal Total);
