/*
 * Pending pairing state kept in memory; CodeHash holds the code's hash, and Redeeming marks a
 * confirmation in progress.
 */
namespace OblaRo.ProductEdge;

internal sealed record ProductEdgePairingChallenge(
    string PairingId,
    string CodeHash,
    DateTimeOffset ExpiresUtc,
    ProductEdgeLocalStoreIdentity Identity,
    string OrganizationId,
    string StoreId,
    string RemoteStoreName,
    string RemoteStoreCode,
    bool ReplaceExisting,
    bool Redeeming = false);
