/*
 * Immutable records that carry the settings for inspecting a Firebird database and describe its
 * table columns, primary keys and foreign keys.
 */
namespace OblaRo.ProductEdge;

/// <summary>
/// Only DatabasePath is required; every other setting defaults to null, and RemoteConnection to
/// false, so callers name just the values they need.
/// </summary>
public sealed record LegacyFirebirdInspectionRequest(
    string DatabasePath,
    string? User = null,
    string? Password = null,
    string? DataSource = null,
    string? InspectionDatabasePath = null,
    string? LogServerDatabasePath = null,
    string? InspectionLogServerDatabasePath = null,
    bool RemoteConnection = false,
    int? Port = null,
    string? Charset = null);

/// <summary>
/// Precision and both lengths may be absent, but Scale always holds a value.
/// </summary>
public sealed record LegacyFirebirdColumn(
    string Name,
    int Position,
    string DataType,
    int FieldType,
    int? Length,
    int? CharacterLength,
    int? Precision,
    int Scale,
    bool IsNullable,
    string? DefaultSource,
    string? ComputedSource);

public sealed record LegacyFirebirdPrimaryKey(
    string? Name,
    IReadOnlyList<string> Columns);

public sealed record LegacyFirebirdForeignKey(
    string? Name,
    string ReferencedTable,
    IReadOnlyList<string> Columns,
    IReadOnlyList<string> ReferencedColumns,
    string UpdateRule,
    string DeleteRule);
