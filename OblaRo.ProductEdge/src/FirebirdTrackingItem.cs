namespace OblaRo.ProductEdge;

/// <summary>
/// The ITEMS row whose movements a FirebirdTrackingHistory lists.
/// </summary>
public sealed record FirebirdTrackingItem(int Id, string Barcode, string Description);
