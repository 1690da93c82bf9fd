/*
 * Result returned when a pairing code is issued: the plaintext code, its expiry, the target remote
 * store and the current link.
 */
namespace OblaRo.ProductEdge;

public sealed record ProductEdgeCloudLinkPairingResult(
    string PairingId,
    string PairingCode,
    DateTimeOffset ExpiresUtc,
    ProductEdgeLocalStoreIdentity Local,
    string OrganizationId,
    string StoreId,
    string RemoteStoreName,
    string RemoteStoreCode,
    bool ReplacementRequired,
    ProductEdgeCloudLink CurrentLink,
    string AdapterMode = "local_development");
