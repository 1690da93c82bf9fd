/*
 * Single-field record carrying an expected checksum string, compared by value.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdTouchListDeleteRequest(string ExpectedChecksum);
