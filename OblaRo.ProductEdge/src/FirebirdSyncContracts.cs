/*
 * Records for a queued tax-table write-back item, with its JSON payload and optional expected
 * checksum, and for counts of outcomes.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdTaxTableWriteBackItem(
    string QueueKey,
    string OrganizationId,
    string StoreId,
    string Action,
    string RecordId,
    string PayloadJson,
    string? ExpectedSourceChecksum,
    DateTimeOffset QueuedUtc);

public sealed record FirebirdTaxTableWriteBackResult(
    int Applied,
    int Conflicts,
    int Failed);
