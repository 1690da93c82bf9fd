/*
 * Positional record holding an id with barcode, description and image strings.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdTouchListCatalogItem(
    int Id,
    string Barcode,
    string Description,
    string Image);
