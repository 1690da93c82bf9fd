/*
 * Readiness flag plus the stations and operation statuses, held as arrays.
 */
namespace OblaRo.ProductEdge;

public sealed record RestaurantQrSnapshot(bool Ready, RestaurantQrStation[] Stations, RestaurantQrOperationStatus[] Operations);
