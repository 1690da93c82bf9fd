/*
 * Per-operation status for one station; hashes and error code may be null.
 */
namespace OblaRo.ProductEdge;

public sealed record RestaurantQrOperationStatus(
    string OperationId,
    int Station,
    string Revision,
    string? PayloadHash,
    string State,
    string? ErrorCode,
    string? OriginHash);
