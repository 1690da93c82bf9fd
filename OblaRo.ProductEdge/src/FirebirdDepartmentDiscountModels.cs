/*
 * Immutable records for department discount rows tied to a source table and key, the result of
 * refreshing those rows, queued write-back items, and counts from applying such items.
 */
using System.Security.Cryptography;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public sealed record FirebirdMixMatchWriteBackResult(int Applied, int Conflicts, int Failed);

/// <summary>
/// Write-back counts as approved unless a caller passes false.
/// </summary>
public sealed record FirebirdDepartmentDiscountMapping(
    string SourceTable,
    bool WriteBackApproved = true
);

/// <summary>
/// SyncState is "synchronized" unless a value is given.
/// </summary>
public sealed record FirebirdDepartmentDiscountPreview(
    string Id,
    string OrganizationId,
    string StoreId,
    string SourceTable,
    string SourceKey,
    string DepartmentKey,
    int Weekday,
    decimal DiscountPercent,
    string StartTime,
    string EndTime,
    string SourceChecksum,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    string SyncState = "synchronized"
);

/// <summary>
/// WrittenBack defaults to zero when only records and the queued count are supplied.
/// </summary>
public sealed record FirebirdDepartmentDiscountRefreshResult(
    IReadOnlyList<FirebirdDepartmentDiscountPreview> Records,
    int QueuedChanges,
    int WrittenBack = 0
);

public sealed record FirebirdDepartmentDiscountWriteBackItem(
    string QueueKey,
    string OrganizationId,
    string StoreId,
    string Action,
    string RecordId,
    string PayloadJson,
    string ExpectedSourceChecksum,
    DateTimeOffset QueuedUtc
);
