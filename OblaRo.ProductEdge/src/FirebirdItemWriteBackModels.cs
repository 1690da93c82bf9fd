/*
 * Immutable records carrying queued item and vendor write-back entries, each with a JSON payload
 * and an expected source checksum, plus count results for write-back and refresh runs; as records
 * they compare by value.
 */
using System;

namespace OblaRo.ProductEdge;

public sealed record FirebirdItemWriteBackItem(
    string QueueKey,
    string OrganizationId,
    string StoreId,
    string Action,
    string RecordId,
    string PayloadJson,
    string ExpectedSourceChecksum,
    DateTimeOffset QueuedUtc);

public sealed record FirebirdItemWriteBackResult(int Applied, int Conflicts, int Failed);

/// <summary>
/// WrittenBack defaults to zero when a caller omits it.
/// </summary>
public sealed record FirebirdItemRefreshResult(int Records, int QueuedChanges, int WrittenBack = 0);

/// <summary>
/// WriteBackApproved is true unless explicitly set false.
/// </summary>
public sealed record FirebirdItemMapping(string SourceTable, bool WriteBackApproved = true);

public sealed record FirebirdVendorWriteBackItem(
    string QueueKey,
    string OrganizationId,
    string StoreId,
    string Action,
    string RecordId,
    string PayloadJson,
    string ExpectedSourceChecksum,
    DateTimeOffset QueuedUtc);

public sealed record FirebirdVendorWriteBackResult(int Applied, int Conflicts, int Failed);
