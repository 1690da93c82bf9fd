/*
 * Immutable records describe a scanned Firebird database: each table with its row count, columns,
 * keys and indexes; a starting watermark for one table column; and a manifest that bundles these
 * with file paths, versions, a checksum and warnings.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Security;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.KitchenHub;
using Microsoft.Win32;

namespace OblaRo.ProductEdge;

/// <summary>
/// ExpressionSource is optional and defaults to null when not given.
/// </summary>
public sealed record LegacyFirebirdIndex(
    string Name,
    bool IsUnique,
    bool IsDescending,
    bool IsInactive,
    IReadOnlyList<string> Columns,
    string? ExpressionSource = null);

public sealed record LegacyFirebirdTable(
    string Name,
    long RowCount,
    IReadOnlyList<LegacyFirebirdColumn> Columns,
    LegacyFirebirdPrimaryKey? PrimaryKey,
    IReadOnlyList<LegacyFirebirdForeignKey> ForeignKeys,
    IReadOnlyList<LegacyFirebirdIndex> Indexes);

/// <summary>
/// Value is kept as a string whatever the column type; DatabasePath defaults to null and RowCount
/// to zero.
/// </summary>
public sealed record LegacyLogSqlWatermark(
    string Table,
    string Column,
    string Value,
    DateTimeOffset CapturedUtc,
    string? DatabasePath = null,
    long RowCount = 0);

/// <summary>
/// DatabaseDialect defaults to "3" and CharacterSet to "NONE" when callers omit them;
/// InitialLogSqlWatermark may be null.
/// </summary>
public sealed record LegacyFirebirdManifest(
    string DatabasePath,
    string PelravelDatPath,
    LegacyPelravelConfiguration Configuration,
    string ProviderVersion,
    string FirebirdVersion,
    DateTimeOffset GeneratedUtc,
    IReadOnlyList<LegacyFirebirdTable> Tables,
    LegacyLogSqlWatermark? InitialLogSqlWatermark,
    string Checksum,
    IReadOnlyList<string> Warnings,
    string DatabaseDialect = "3",
    string CharacterSet = "NONE");
