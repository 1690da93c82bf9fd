/*
 * Declares the contracts ProductEdge code calls for Android provisioning, Firebird access and
 * sequence allocation, item photo URL storage and publishing, KitchenHub menus, NMI setup, and
 * restaurant configuration publication and QR registration, plus one report element enum. Only
 * signatures are given, so behavior, call order and shared state belong to the implementations.
 * The links visible here are that the KitchenHub and online photo stores extend
 * IItemPhotoUrlStore, and that eight sequence allocator interfaces share one AssignAsync shape
 * that takes a ReplicaRecordWrite and returns one.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.KitchenHub;

namespace OblaRo.ProductEdge;

internal enum ClockReportElementKind
{
    Text = 0,
    Line = 1,
    Rectangle = 2,
}

public interface IAndroidProvisioningSource
{
    /// <summary>
    /// ValidateScopeAsync returns a plain Task with no value, so a rejected scope can only reach
    /// the caller as an exception.
    /// </summary>
    Task ValidateScopeAsync(Guid organizationId, Guid storeId, CancellationToken ct);
    Task<AndroidConfigurationSnapshot> ReadAsync(AndroidEnrollmentApproval approval, CancellationToken ct);
}

/// <summary>
/// The same AssignAsync signature repeats across eight distinct interfaces (category, department,
/// division, group, item, section, simple maintenance, vendor), so each is a separate type that can
/// be registered and substituted on its own while callers treat them alike.
/// </summary>
public interface IFirebirdCategorySequenceAllocator
{
    Task<ReplicaRecordWrite> AssignAsync(ReplicaRecordWrite input, CancellationToken cancellationToken = default);
}

public interface IFirebirdDepartmentSequenceAllocator
{
    Task<ReplicaRecordWrite> AssignAsync(ReplicaRecordWrite input, CancellationToken cancellationToken = default);
}

public interface IFirebirdDivisionSequenceAllocator
{
    Task<ReplicaRecordWrite> AssignAsync(ReplicaRecordWrite input, CancellationToken cancellationToken = default);
}

/// <summary>
/// Internal, unlike the other interfaces in this file, so only code with internal access to this
/// assembly can implement or call it.
/// </summary>
internal interface IFirebirdEmployeeGateway
{
    Task PingAsync(ProtectedFirebirdConnectionProfile profile, CancellationToken cancellationToken = default);
    /// <summary>
    /// ValidateAsync is overloaded on the profile type, with one overload for
    /// FirebirdConnectionProfileWrite and one for ProtectedFirebirdConnectionProfile, while
    /// PingAsync and AuthenticateAsync accept only the protected form.
    /// </summary>
    Task<LocalFirebirdServerValidation> ValidateAsync(FirebirdConnectionProfileWrite profile, CancellationToken cancellationToken = default);
    Task<LocalFirebirdServerValidation> ValidateAsync(ProtectedFirebirdConnectionProfile profile, CancellationToken cancellationToken = default);
    /// <summary>
    /// The sales and log-server checks accept only the write form of the profile.
    /// </summary>
    Task<LocalFirebirdSalesValidation> ValidateSalesAsync(FirebirdConnectionProfileWrite profile, CancellationToken cancellationToken = default);
    Task<LocalFirebirdLogServerValidation> ValidateLogServerAsync(FirebirdConnectionProfileWrite profile, CancellationToken cancellationToken = default);
    Task<FirebirdEmployeePrincipal> AuthenticateAsync(ProtectedFirebirdConnectionProfile profile, string accessCode, CancellationToken cancellationToken = default);
}

public interface IFirebirdGroupSequenceAllocator
{
    Task<ReplicaRecordWrite> AssignAsync(ReplicaRecordWrite input, CancellationToken cancellationToken = default);
}

public interface IFirebirdItemSequenceAllocator
{
    Task<ReplicaRecordWrite> AssignAsync(ReplicaRecordWrite input, CancellationToken cancellationToken = default);
}

public interface IFirebirdSalesBaselineAnalyzer
{
    /// <summary>
    /// user, password and dataSource default to null, so a caller can pass just the two database
    /// paths, the expected file name and the table filter flag.
    /// </summary>
    Task<LegacySalesBaselineCapture> CaptureAsync(string sourceDatabasePath, string inspectionDatabasePath, string expectedDatabaseFileName, bool transactionalTablesOnly, string? user = null, string? password = null, string? dataSource = null, CancellationToken cancellationToken = default);
}

public interface IFirebirdSchemaAnalyzer
{
    Task<LegacyFirebirdManifest> InspectAsync(LegacyFirebirdInspectionRequest request, CancellationToken cancellationToken = default);
}

public interface IFirebirdSectionSequenceAllocator
{
    Task<ReplicaRecordWrite> AssignAsync(ReplicaRecordWrite input, CancellationToken cancellationToken = default);
}

public interface IFirebirdSimpleMaintenanceSequenceAllocator
{
    Task<ReplicaRecordWrite> AssignAsync(ReplicaRecordWrite input, CancellationToken cancellationToken = default);
}

public interface IFirebirdVendorSequenceAllocator
{
    Task<ReplicaRecordWrite> AssignAsync(ReplicaRecordWrite input, CancellationToken cancellationToken = default);
}

public interface IItemPhotoUrlStore
{
    /// <summary>
    /// ReadPhotoAsync returns a MenuPhotoReference, the same type SaveAsync takes as its source, so
    /// a value read here can be handed back when saving a sha256 and url.
    /// </summary>
    Task<MenuPhotoReference> ReadPhotoAsync(string org, string store, int itemId, CancellationToken ct);
    Task SaveAsync(string org, string store, MenuPhotoReference source, string sha256, string url, CancellationToken ct);
    Task ClearAsync(string org, string store, int itemId, string expectedUrl, CancellationToken ct);
    /// <summary>
    /// Availability is reported separately from the URL, which is nullable in the returned pair.
    /// </summary>
    Task<(bool Available, string? Url)> ReadAsync(string org, string store, int itemId, CancellationToken ct);
}

/// <summary>
/// The KitchenHub photo URL destination: the same store calls as IItemPhotoUrlStore, registered
/// apart so KitchenHub writes only its own locked column.
/// </summary>
public interface IKitchenHubItemPhotoUrlStore : IItemPhotoUrlStore
{
}

/// <summary>
/// Listing IItemPhotoUrlStore beside IKitchenHubItemPhotoUrlStore adds no members, because the
/// latter already extends it; implementers supply the base four calls plus the two below.
/// </summary>
public interface IKitchenHubItemPhotoPreparationStore : IKitchenHubItemPhotoUrlStore, IItemPhotoUrlStore
{
    Task<KitchenHubItemPhotoSource> ReadPreparationSourceAsync(string org, string store, int itemId, CancellationToken ct);
    /// <summary>
    /// Takes back a KitchenHubItemPhotoSource, the type ReadPreparationSourceAsync returns, as its
    /// expected value.
    /// </summary>
    Task SavePreparedUrlAsync(string org, string store, KitchenHubItemPhotoSource expected, string sha256, string url, CancellationToken ct);
}

public interface IKitchenHubMenuSource
{
    /// <summary>
    /// stationId and priceLevel are plain ints, passed alongside the string organization, store and
    /// catalog IDs.
    /// </summary>
    Task<PreparedMenu> ReadAsync(string organizationId, string storeId, string catalogId, int stationId, int priceLevel, CancellationToken ct);
}

public interface INmiBridgeSource
{
    Task<NmiBridgeOriginView> ReadAsync(string org, string store, CancellationToken ct);
}

public interface INmiSetupLog
{
    /// <summary>
    /// Unlike the storage calls below, RecordAsync takes no CancellationToken and returns a bool.
    /// </summary>
    Task<bool> RecordAsync(string org, string store, NmiStored value);
}

public interface INmiSetupStorage
{
    Task<NmiStored> ReadAsync(string org, string store, CancellationToken ct);
    /// <summary>
    /// SaveAsync takes an expectedRevision, and MarkLoggedAsync takes a revision, in addition to
    /// org and store.
    /// </summary>
    Task<NmiStored> SaveAsync(string org, string store, NmiStored value, string expectedRevision, CancellationToken ct);
    Task MarkLoggedAsync(string org, string store, string revision, CancellationToken ct);
}

public interface IOnlineItemPhotoUrlStore : IItemPhotoUrlStore
{
    /// <summary>
    /// Each of the three added calls takes an OnlineItemPhotoSource; only
    /// SaveLocalFallbackUrlsAsync also takes a sha256.
    /// </summary>
    Task<OnlineItemPhotoSource> ReadOnlineSourceAsync(string org, string store, int itemId, CancellationToken ct);
    Task SaveOnlineUrlAsync(string org, string store, OnlineItemPhotoSource expected, string url, CancellationToken ct);
    Task SaveLocalFallbackUrlsAsync(string org, string store, OnlineItemPhotoSource expected, string sha256, string url, CancellationToken ct);
}

public interface IParentPhotoPublisher
{
    bool IsConfigured(string org, string store);
    /// <summary>
    /// UrlFor is synchronous and takes the same arguments as PublishAsync, so a URL can be obtained
    /// without awaiting a publish.
    /// </summary>
    string UrlFor(string org, string store, MenuPhotoBytes photo);
    Task<string> PublishAsync(string org, string store, MenuPhotoBytes photo, CancellationToken ct);
}

public interface IPluGeneratedImages
{
    Task<string> SaveAsync(string org, string store, byte[] bytes, CancellationToken ct);
}

public interface IRestaurantConfigurationConnections
{
    /// <summary>
    /// Both openers return a Firebird FbConnection, which is why this file imports
    /// FirebirdSql.Data.FirebirdClient.
    /// </summary>
    Task<FbConnection> OpenMainAsync(string org, string store, string originalOrigin, CancellationToken ct);
    Task<FbConnection> OpenLogAsync(string org, string store, string originalOrigin, CancellationToken ct);
}

public interface IRestaurantConfigurationDelivery
{
    /// <summary>
    /// Returns an operation of the same type as the original it receives.
    /// </summary>
    Task<RestaurantConfigurationOperation> DeliverAsync(string org, string store, RestaurantConfigurationOperation original, CancellationToken ct);
}

public interface IRestaurantConfigurationDiagnostics
{
    Task RecordAsync(string level, string code, string componentType, string operationId);
}

public interface IRestaurantConfigurationOrigin
{
    Task<string> ReadAsync(string org, string store, CancellationToken ct);
}

public interface IRestaurantConfigurationPublicationStorage
{
    Task<string> NextPendingAsync(string org, string store, CancellationToken ct);
    /// <summary>
    /// PreparedLogIdAsync and PublishedAsync each take the original operation and return one of the
    /// same type; FailureAsync returns nothing and carries an error code and a review flag.
    /// </summary>
    Task<RestaurantConfigurationOperation> PreparedLogIdAsync(string org, string store, RestaurantConfigurationOperation original, long id, CancellationToken ct);
    Task<RestaurantConfigurationOperation> PublishedAsync(string org, string store, RestaurantConfigurationOperation original, CancellationToken ct);
    Task FailureAsync(string org, string store, RestaurantConfigurationOperation original, string code, bool review, CancellationToken ct);
}

public interface IRestaurantQrRegistry
{
    Task<NmiBridgeGrant> GrantAsync(string org, string store, CancellationToken ct);
    /// <summary>
    /// RestaurantQrStationDelivery is written fully qualified because no using in this file imports
    /// OblaRo.Core.
    /// </summary>
    Task ConfirmAsync(string org, string store, OblaRo.Core.RestaurantQrStationDelivery original, string registerHex, string registerHash, CancellationToken ct);
}
