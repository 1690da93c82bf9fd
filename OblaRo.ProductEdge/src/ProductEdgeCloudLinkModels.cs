using System.Text.Json.Serialization;

namespace OblaRo.ProductEdge;

/// <summary>
/// Saved link between the local store identity and a cloud organization and store. TokenHash and
/// BackupPath carry JsonIgnore, so they never appear in serialized output, and reading JSON leaves
/// them unset.
/// </summary>
public sealed record ProductEdgeCloudLink(
    string LocalIdentityId,
    string OrganizationId,
    string StoreId,
    string DatabasePath,
    string DatabaseChecksum,
    string PelravelDatPath,
    string PelravelDatChecksum,
    string IdPartnet,
    string Station,
    string LocalStoreName,
    string LocalStoreCode,
    string RemoteStoreName,
    string RemoteStoreCode,
    string TokenTag,
    [property: JsonIgnore] string TokenHash,
    [property: JsonIgnore] string BackupPath,
    DateTimeOffset LinkedUtc,
    DateTimeOffset UpdatedUtc);

/// <summary>
/// This station's store identity as detected from the configured Firebird database and its
/// PELRAVEL.DAT. LocalIdentityId is derived from the node, the database path, IDPARTNET and
/// STATION; the checksums show whether either file changed since detection.
/// </summary>
public sealed record ProductEdgeLocalStoreIdentity(
    string LocalIdentityId,
    string NodeId,
    string DatabasePath,
    string DatabaseChecksum,
    string PelravelDatPath,
    string PelravelDatChecksum,
    string IdPartnet,
    string Station,
    string LocalStoreName,
    string LocalStoreCode);

/// <summary>
/// CurrentLink is null when no link is saved; status defaults to "pending".
/// </summary>
public sealed record ProductEdgeCloudLinkIdentityResult(
    ProductEdgeLocalStoreIdentity Identity,
    ProductEdgeCloudLink? CurrentLink,
    string CloudRegistrationStatus = "pending");

/// <summary>
/// ReplaceExisting defaults to false, so overwriting a link must be asked for.
/// </summary>
public sealed record ProductEdgeCloudLinkPairingRequest(
    string OrganizationId,
    string StoreId,
    string RemoteStoreName,
    string RemoteStoreCode,
    bool ReplaceExisting = false);

public sealed record ProductEdgeCloudLinkConfirmationRequest(
    string PairingId,
    string PairingCode,
    string OrganizationId,
    string StoreId,
    bool Confirmed,
    bool ReplaceExisting = false);
