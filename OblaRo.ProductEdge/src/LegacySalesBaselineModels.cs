/*
 * Immutable records describing a baseline of legacy sales tables: per-table row counts, cursor
 * columns, timestamps and checksums, grouped into a capture with manifest and baseline checksums,
 * and an activation tying those checksums and tables to an organization and store.
 */
namespace OblaRo.ProductEdge;

/// <summary>
/// Reason is optional and defaults to null when omitted.
/// </summary>
public sealed record LegacySalesTableBaseline(
    string SourceDatabasePath,
    string SourceTable,
    long RowCount,
    IReadOnlyList<LegacySalesBaselineColumn> Cursor,
    string TimestampColumn,
    string TimestampValue,
    string Checksum,
    string Status,
    string? Reason = null);

public sealed record LegacySalesBaselineCapture(
    string SalesDatabasePath,
    string ProviderVersion,
    string FirebirdVersion,
    DateTimeOffset CapturedUtc,
    string ManifestChecksum,
    string BaselineChecksum,
    IReadOnlyList<LegacySalesTableBaseline> Tables);

public sealed record LegacySalesActivation(
    string OrganizationId,
    string StoreId,
    string SalesDatabasePath,
    DateTimeOffset SalesActivationUtc,
    string ManifestChecksum,
    string BaselineChecksum,
    string Status,
    DateTimeOffset CreatedUtc,
    DateTimeOffset UpdatedUtc,
    IReadOnlyList<LegacySalesTableBaseline> Tables);
