/*
 * Immutable records carry three kinds of data: an activation request with database paths and
 * optional credentials, a per-table cursor watermark with row count and checksum, and the progress
 * of one numbered import batch.
 */
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

/// <summary>
/// Only organization, store and database path are required; every later value defaults to null.
/// </summary>
public sealed record LegacySalesActivationRequest(
    string OrganizationId,
    string StoreId,
    string DatabasePath,
    string? SalesDatabasePath = null,
    string? LogServerDatabasePath = null,
    string? User = null,
    string? Password = null,
    string? DataSource = null);

public sealed record LegacyMaintenanceWatermark(
    string OrganizationId,
    string StoreId,
    string DatabasePath,
    string SourceTable,
    string CursorColumn,
    string CursorValue,
    long SourceRowCount,
    DateTimeOffset CapturedUtc,
    string Checksum);

/// <summary>
/// Cursor bounds and status are plain strings, and nothing here checks their format.
/// </summary>
public sealed record LegacyImportBatchProgress(
    string ImportId,
    string SourceTable,
    long BatchNumber,
    string CursorStart,
    string CursorEnd,
    long RowCount,
    string Checksum,
    string Status,
    string? LastError,
    DateTimeOffset UpdatedUtc);
