/*
 * Data returned after a pairing code is confirmed and the cloud link stored.
 */
namespace OblaRo.ProductEdge;

public sealed record ProductEdgeCloudLinkConfirmationResult(ProductEdgeLocalStoreIdentity Local, ProductEdgeCloudLink Link, string StoredTag, string MaskedToken, string CloudRegistrationStatus = "pending");
