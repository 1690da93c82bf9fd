/*
 * Immutable record of one modifier detail item: id, description, barcode, image, type, price,
 * cost, quantities, position, tax fields and selection flags. Unset strings are empty, Active is
 * true and ButtonColor has its own non-zero default.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdModifierDetail
{
    public int ItemId { get; init; }
    public string Description { get; init; } = "";
    public string Barcode { get; init; } = "";
    /// <summary>
    /// Defaults to 5 instead of 0 when an initializer does not set it.
    /// </summary>
    public int ButtonColor { get; init; } = 5;
    public string Image { get; init; } = "";
    public int Type { get; init; }
    public decimal Price { get; init; }
    public decimal Cost { get; init; }
    public int Pizza { get; init; }
    public int Quantity { get; init; }
    public int Position { get; init; }
    public bool Active { get; init; } = true;
    public bool Checked { get; init; }
    public int Tax1 { get; init; }
    public int Tax2 { get; init; }
    public int Tax3 { get; init; }
    public bool Modifier { get; init; }
    public bool CheckAlways { get; init; }
}
