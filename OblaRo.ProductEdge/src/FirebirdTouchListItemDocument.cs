/*
 * Init-only record holding an item's ids, display fields, type code and two checksum strings.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdTouchListItemDocument
{
    public int ItemId { get; init; }
    /// <summary>
    /// Strings default to empty, so omitting them in an initializer never leaves null.
    /// </summary>
    public string Description { get; init; } = "";
    public string Barcode { get; init; } = "";
    public int DepartmentId { get; init; }
    public int ButtonColor { get; init; }
    public string Image { get; init; } = "";
    public int Type { get; init; }
    public string Checksum { get; init; } = "";
    public string ExpectedChecksum { get; init; } = "";
}
