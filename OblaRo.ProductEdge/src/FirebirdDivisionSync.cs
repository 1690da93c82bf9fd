/*
 * Immutable records that describe where division rows are read from and what each read row holds.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdDivisionMapping(
    string SourceTable,
    string SourceKeyColumn,
    string DescriptionColumn,
    bool WriteBackApproved = true);

/// <summary>
/// SyncState defaults to "synchronized" when a caller omits it.
/// </summary>
public sealed record FirebirdDivisionPreview(
    string Id,
    string OrganizationId,
    string StoreId,
    string SourceTable,
    string SourceKey,
    string? Code,
    string Name,
    string? SourceChecksum,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    string SyncState = "synchronized");
