/*
 * Immutable input records read by MenuCompiler.Prepare. Categories have string ids and list
 * integer product ids; products carry a price, an optional photo path, modifier groups and review
 * reasons.
 */
namespace OblaRo.KitchenHub;

/// <summary>Immutable snapshot consumed only by the Partner compiler.</summary>
public sealed record AlaCarteSnapshot(string CatalogId, DateTimeOffset CapturedAt,
    IReadOnlyList<SourceCategory> Categories, IReadOnlyList<SourceProduct> Products);
public sealed record SourceCategory(string Id, string Name, IReadOnlyList<int> ProductIds);
public sealed record SourceProduct(int Id, string Name, decimal Price, string? PhotoPath,
    IReadOnlyList<SourceModifier> Modifiers, IReadOnlyList<string> ReviewReasons);
