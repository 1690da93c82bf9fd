/*
 * Two immutable records carry restaurant areas, tables, layout and a tax mask; one is tied to an
 * organization and store, the other to a station.
 */
namespace OblaRo.Core;

/// <summary>
/// Record equality compares the array members by reference, not by contents.
/// </summary>
public sealed record RestaurantCentralDocument(
    int Format,
    string OrganizationId,
    string StoreId,
    string Revision,
    int TaxMask,
    RestaurantCentralArea[] Areas,
    RestaurantCentralTable[] Tables,
    RestaurantCentralLayout Layout);

public sealed record RestaurantCentralBaseline(
    int Format,
    int Station,
    string LocalRevision,
    int TaxMask,
    RestaurantCentralArea[] Areas,
    RestaurantCentralTable[] Tables,
    RestaurantCentralLayout Layout);
