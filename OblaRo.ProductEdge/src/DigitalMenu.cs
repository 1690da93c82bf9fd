/*
 * Immutable records describing a digital menu screen: a menu holds its display settings and an
 * array of details, each detail ordering one item and optionally carrying it, while a separate
 * result wraps the file a screen plays.
 */
namespace OblaRo.ProductEdge;

public sealed record DigitalMenuDetail
{
  public string Id { get; init; } = "";
  public int ItemId { get; init; }
  public int SortOrder { get; init; }
  public bool Featured { get; init; }
  public bool Active { get; init; } = true;
  public string HdImagePath { get; init; } = "";
  /// <summary>
  /// Nullable, so a detail may arrive without its joined item, and readers of Price or FeeRate must
  /// handle null.
  /// </summary>
  public DigitalMenuItem? Item { get; init; }
}

public sealed record DigitalMenu
{
  /// <summary>
  /// default! only silences the nullable warning; Layout stays null unless an initializer sets it.
  /// </summary>
  public DigitalMenuLayout Layout { get; init; } = default!;
  public string Id { get; init; } = "";
  public string Checksum { get; init; } = "";
  public string Description { get; init; } = "";
  public int MenuType { get; init; } = 1;
  public string Template { get; init; } = "sections";
  public int Orientation { get; init; }
  public string BackgroundColor { get; init; } = "#FFFFFF";
  public string TextColor { get; init; } = "#111111";
  public string PriceColor { get; init; } = "#111111";
  public string BackgroundImagePath { get; init; } = "";
  public decimal TextScale { get; init; } = 1;
  public bool ShowImage { get; init; } = true;
  public bool ShowPrice { get; init; } = true;
  public int PageSeconds { get; init; } = 15;
  public bool Active { get; init; } = true;
  public bool Deleted { get; init; }
  /// <summary>
  /// Empty rather than null when unset; record equality compares this array by reference, so menus
  /// with equal details in separate arrays differ.
  /// </summary>
  public DigitalMenuDetail[] Details { get; init; } = [];
}

/// <summary>
/// The item joined to a detail for display; FeeRate is the store's display price fee.
/// </summary>
public sealed record DigitalMenuItem(int ItemId, string Barcode, string Description, decimal Price, string SectionName,
  int DepartmentId, string DepartmentName, decimal FeeRate);

/// <summary>
/// The entertainment file a menu screen plays and its kind ("video" or "image").
/// </summary>
public sealed record DigitalMenuEntertainment(string AttPath, string Media);

/// <summary>
/// Attachment is nullable, so a result may carry no file.
/// </summary>
public sealed record DigitalMenuEntertainmentResult(DigitalMenuEntertainment? Attachment);
