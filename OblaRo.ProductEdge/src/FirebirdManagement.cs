/*
 * Immutable positional records with value-based equality describe queued write-back items,
 * write-back counts, refresh results, and mappings and previews of source group rows.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdDivisionWriteBackItem(
    string QueueKey,
    string OrganizationId,
    string StoreId,
    string Action,
    string RecordId,
    string PayloadJson,
    string? ExpectedSourceChecksum,
    DateTimeOffset QueuedUtc);

public sealed record FirebirdDivisionWriteBackResult(int Applied, int Conflicts, int Failed);

/// <summary>
/// WrittenBack defaults to 0, so callers reporting only a refresh can omit it.
/// </summary>
public sealed record FirebirdDivisionRefreshResult(
    IReadOnlyList<FirebirdDivisionPreview> Divisions,
    int QueuedChanges,
    int WrittenBack = 0);

/// <summary>
/// WriteBackApproved defaults to true, so a mapping counts as approved unless false is passed.
/// </summary>
public sealed record FirebirdGroupMapping(
    string SourceTable,
    string SourceKeyColumn,
    string DescriptionColumn,
    bool WriteBackApproved = true);

/// <summary>
/// SyncState is "synchronized" when the caller omits it.
/// </summary>
public sealed record FirebirdGroupPreview(
    string Id,
    string OrganizationId,
    string StoreId,
    string SourceTable,
    string SourceKey,
    string Code,
    string Name,
    string SourceChecksum,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    string SyncState = "synchronized");
