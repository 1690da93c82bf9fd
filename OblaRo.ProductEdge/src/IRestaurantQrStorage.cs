/*
 * Declares asynchronous storage for restaurant QR status, stations and operations, with every call
 * scoped to an org and store pair and cancellable.
 */
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public interface IRestaurantQrStorage
{
    Task<RestaurantQrSnapshot> StatusAsync(string org, string store, CancellationToken ct);
    Task<(bool Online, RestaurantQrStation[] Stations)> StationsAsync(string org, string store, CancellationToken ct);
    Task<RestaurantQrOperation?> OperationAsync(string org, string store, string id, CancellationToken ct);
    Task<RestaurantQrOperation?> PendingAsync(string org, string store, int station, CancellationToken ct);
    Task<RestaurantQrOperation> PrepareAsync(string org, string store, RestaurantQrJob job, CancellationToken ct);
    /// <summary>
    /// Takes back an operation, such as one PrepareAsync returned, and may yield null, while
    /// PrepareAsync's result type is non-nullable.
    /// </summary>
    Task<RestaurantQrOperation?> CommitAsync(string org, string store, RestaurantQrOperation op, CancellationToken ct);
}
