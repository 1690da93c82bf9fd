/*
 * Declares the records returned by restaurant configuration reads, saves and baseline previews,
 * and the storage contract behind them. Every storage call is scoped by org and store and takes a
 * cancellation token, and PrepareAsync returns the operation type that CommitPreparedAsync and
 * PreparedConflictAsync accept as their original.
 */
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Core;

namespace OblaRo.ProductEdge;

/// <summary>
/// NoChanges defaults to false, so callers may leave it out.
/// </summary>
public sealed record RestaurantConfigurationReceipt(string OperationId, string Revision, string PayloadHash, bool Saved, bool LogServerPublished, long LogServerId, string State, string ErrorCode, bool NoChanges = false);

/// <summary>
/// PendingOriginal defaults to null, so readers must handle its absence.
/// </summary>
public sealed record RestaurantConfigurationReadView(bool SchemaReady, string OriginHash, RestaurantCentralDocument Configuration, RestaurantConfigurationReceipt Receipt, RestaurantBaselineSummary[] Baselines, RestaurantStationConfigurationStatus[] Stations, bool OriginalSourceChanged = false, RestaurantPendingOriginal PendingOriginal = null);

public sealed record RestaurantConfigurationSaveResult(RestaurantConfigurationReceipt Receipt, RestaurantConfigurationReadView Current);
/// <summary>
/// PreviewOnly defaults to true and Saved to false, so a preview built without them reads as
/// unsaved.
/// </summary>
public sealed record RestaurantBaselinePreview(string OriginHash, RestaurantBaselineSummary Source, RestaurantCentralDocument Preview, bool PreviewOnly = true, bool Saved = false);

public interface IRestaurantConfigurationStorage
{
    Task<RestaurantConfigurationStorageView> ReadAsync(string org, string store, CancellationToken ct);

    Task<RestaurantConfigurationOperation> OperationAsync(string org, string store, string operationId, CancellationToken ct);

    Task<RestaurantBaselineObservation> BaselineAsync(string org, string store, RestaurantBaselineReference selected, CancellationToken ct);
    Task<RestaurantConfigurationOperation> PrepareAsync(string org, string store, string originHash, RestaurantDecodedConfiguration decoded, RestaurantBaselineReference baseline, CancellationToken ct);

    Task<RestaurantConfigurationOperation> CommitPreparedAsync(string org, string store, RestaurantConfigurationOperation original, CancellationToken ct);

    /// <summary>
    /// The default body completes at once without doing anything, so implementations that don't
    /// override it ignore conflict reports.
    /// </summary>
    Task PreparedConflictAsync(string org, string store, RestaurantConfigurationOperation original, string code, CancellationToken ct) => Task.CompletedTask;
}
