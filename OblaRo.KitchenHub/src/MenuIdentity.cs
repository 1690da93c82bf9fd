/*
 * Immutable, value-compared record identifying a menu entry; root item and parent partner are
 * optional.
 */
namespace OblaRo.KitchenHub;

public sealed record MenuIdentity(
    string PartnerId,
    string Kind,
    int SourceId,
    int? RootItemId,
    string? ParentPartnerId);
