/*
 * Immutable records carry a manager report's header details, date range, columns, rows, sections
 * and totals; a finished PDF as bytes with a file name; and positioned, styled text elements.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdManagerReport(
    string Key,
    string Title,
    string Subtitle,
    string Layout,
    string CompanyName,
    string CompanyAddress,
    string Telephone,
    string Fax,
    DateOnly DateFrom,
    DateOnly DateTo,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<FirebirdManagerReportColumn> Columns,
    IReadOnlyList<FirebirdManagerReportRow> Rows,
    IReadOnlyList<FirebirdManagerReportSection> Sections,
    IReadOnlyList<FirebirdManagerReportMetric> Totals,
    int SourceRecordCount,
    bool IsTruncated,
    string Source = "Firebird")
{
    /// <summary>
    /// Sits outside the positional parameters, so callers set it with an object initializer; it
    /// stays false otherwise.
    /// </summary>
    public bool Spanish { get; init; }
}

public sealed record ManagerReportPdf(byte[] Content, string FileName);

/// <summary>
/// Colour is held as three separate bytes, each from 0 to 255.
/// </summary>
internal sealed record ManagerReportElement(
    ManagerReportElementKind Kind,
    float X,
    float Y,
    float Width,
    float Height,
    string Text,
    float FontSize,
    bool Bold,
    byte Red,
    byte Green,
    byte Blue);
