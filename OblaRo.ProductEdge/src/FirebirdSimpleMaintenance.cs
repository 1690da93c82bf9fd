/*
 * Plain immutable records with value equality: a column mapping for one source table, a preview
 * row with a checksum and timestamps, and results made only of counts.
 */
using System.Data.Common;
using System.Text.Json;

namespace OblaRo.ProductEdge;

/// <summary>
/// WriteBackApproved defaults to true, so a mapping built without that argument counts as approved.
/// </summary>
public sealed record FirebirdSimpleMaintenanceMapping(
    string Entity,
    string SourceTable,
    string SourceKeyColumn,
    string DescriptionColumn,
    string ValueColumn,
    string UnitColumn,
    bool WriteBackApproved = true);

public sealed record FirebirdSimpleMaintenancePreview(
    string Id,
    string OrganizationId,
    string StoreId,
    string Entity,
    string SourceTable,
    string SourceKey,
    string Code,
    string Name,
    decimal Value,
    int? Unit,
    string SourceChecksum,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    string SyncState = "synchronized");

/// <summary>
/// WrittenBack defaults to zero when only the records and the queued-change count are passed.
/// </summary>
public sealed record FirebirdSimpleMaintenanceRefreshResult(IReadOnlyList<FirebirdSimpleMaintenancePreview> Records, int QueuedChanges, int WrittenBack = 0);
public sealed record FirebirdCategoryWriteBackResult(int Applied, int Conflicts, int Failed);
