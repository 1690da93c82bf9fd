namespace OblaRo.ProductEdge;

/// <summary>
/// Result of one preview run. <c>Groups</c> is the full extract; <c>QueuedChanges</c>
/// is the number of change records that were queued, and <c>WrittenBack</c> the number
/// of changes written back.
/// </summary>
public sealed record FirebirdGroupRefreshResult(
    IReadOnlyList<FirebirdGroupPreview> Groups,
    int QueuedChanges,
    int WrittenBack = 0);

/// <summary>
/// One pending product group change, together with the source checksum captured
/// when the change was queued.
/// </summary>
public sealed record FirebirdGroupWriteBackItem(
    string QueueKey,
    string OrganizationId,
    string StoreId,
    string Action,
    string RecordId,
    string PayloadJson,
    string ExpectedSourceChecksum,
    DateTimeOffset QueuedUtc);

/// <summary>
/// Outcome counts of one write-back run.
/// </summary>
public sealed record FirebirdGroupWriteBackResult(
    int Applied,
    int Conflicts,
    int Failed);
