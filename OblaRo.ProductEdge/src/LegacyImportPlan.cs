/*
 * Immutable records describe a legacy database import: the request that starts it, and a plan that
 * holds per-table entries with row counts, a cursor, a checksum and a status.
 */
namespace OblaRo.ProductEdge;

/// <summary>
/// BatchSize defaults to 500, and the credentials, data source and both extra database paths
/// default to null.
/// </summary>
public sealed record LegacyImportPlanRequest(
    string OrganizationId,
    string StoreId,
    string DatabasePath,
    int BatchSize = 500,
    string? User = null,
    string? Password = null,
    string? DataSource = null,
    string? SalesDatabasePath = null,
    string? LogServerDatabasePath = null);

public sealed record LegacyImportTablePlan(
    string SourceTable,
    string TargetEntity,
    long RowCount,
    long ProcessedRows,
    int BatchSize,
    string CursorJson,
    string Checksum,
    string Status,
    string? LastError = null);

public sealed record LegacyImportPlan(
    string ImportId,
    string SourceId,
    string OrganizationId,
    string StoreId,
    string DatabasePath,
    string ManifestChecksum,
    string InitialLogSqlWatermark,
    int BatchSize,
    string Status,
    string Checksum,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    IReadOnlyList<LegacyImportTablePlan> Tables);
