namespace OblaRo.ProductEdge;

/// <summary>One queued Mix & Match write-back request.</summary>
public sealed record FirebirdMixMatchWriteBackItem(
    string QueueKey,
    string OrganizationId,
    string StoreId,
    string Action,
    string RecordId,
    string? PayloadJson,
    string ExpectedSourceChecksum,
    DateTimeOffset QueuedUtc);
