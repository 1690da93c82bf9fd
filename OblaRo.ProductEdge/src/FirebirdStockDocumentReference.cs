/*
 * Immutable records that pair a numeric id with a description, plus a wrapper that holds them as a
 * read-only vendor list.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdStockDocumentReference(int Id, string Description);

public sealed record FirebirdStockDocumentReferences(
    IReadOnlyList<FirebirdStockDocumentReference> Vendors);
