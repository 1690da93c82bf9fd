/*
 * Immutable records for section rows read from a Firebird table and for a refresh result that
 * returns those rows with counts of queued and written-back changes.
 */
namespace OblaRo.ProductEdge;

/// <summary>
/// SyncState is "synchronized" unless the caller passes another value.
/// </summary>
public sealed record FirebirdSectionPreview(
    string Id,
    string OrganizationId,
    string StoreId,
    string SourceTable,
    string SourceKey,
    string Code,
    string Name,
    string DepartmentKey,
    bool ViewPos,
    string Picture,
    decimal MarkupDefault,
    bool NoPoint,
    decimal ChargeHour,
    bool Percent,
    string HourStart,
    string HourStart2,
    string HourEnd,
    string HourEnd2,
    int Pos,
    string SourceChecksum,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    string SyncState = "synchronized");

/// <summary>
/// WrittenBack defaults to zero when the caller omits it.
/// </summary>
public sealed record FirebirdSectionRefreshResult(
    IReadOnlyList<FirebirdSectionPreview> Sections,
    int QueuedChanges,
    int WrittenBack = 0);
