/*
 * Immutable record types holding a report's shape and data: column definitions, grouped rows of
 * named values, titled sections of count-and-amount lines, and single formatted metrics, with no
 * behavior of their own.
 */
using FirebirdSql.Data.FirebirdClient;

using System.Text.Json;
using System.Text.Json.Nodes;

using IOPath = System.IO.Path;

namespace OblaRo.ProductEdge;

public sealed record FirebirdManagerReportColumn(
    string Key,
    string Label,
    string Format,
    string Align,
    decimal Weight = 1m);

public sealed record FirebirdManagerReportRow(
    string Group,
    string GroupLabel,
    IReadOnlyDictionary<string, object?> Values);

/// <summary>
/// Count is nullable, so a line can carry an amount with no count, while Amount is always required.
/// </summary>
public sealed record FirebirdManagerReportLine(
    string Label,
    decimal? Count,
    decimal Amount);

public sealed record FirebirdManagerReportSection(
    string Key,
    string Title,
    IReadOnlyList<FirebirdManagerReportLine> Lines);

public sealed record FirebirdManagerReportMetric(
    string Key,
    string Label,
    object? Value,
    string Format);
