/*
 * Immutable records hold a clock report's header, dates, employees, hour and pay totals and
 * printer status, the request and result of printing it, and a PDF's bytes and file name.
 */
using System.Text.Json.Serialization;

namespace OblaRo.ProductEdge;

public sealed record FirebirdClockReport(
    string CompanyName,
    string CompanyAddress,
    string Telephone,
    string Fax,
    DateOnly DateFrom,
    DateOnly DateTo,
    DateTimeOffset GeneratedAt,
    IReadOnlyList<FirebirdClockReportEmployee> Employees,
    int RecordCount,
    long TotalSeconds,
    string TotalHours,
    decimal RegularPay,
    decimal OvertimePay,
    decimal Salary,
    decimal TotalPay,
    string ReportPrinter,
    bool ReportPrinterAvailable,
    bool ReportPrinterSupportsDirectPrint,
    bool IsTruncated,
    string Source)
{
    /// <summary>
    /// System.Text.Json skips Spanish both ways, so JSON never sets or shows it.
    /// </summary>
    [JsonIgnore]
    public bool Spanish { get; init; }
}

public sealed record FirebirdClockReportPrintRequest(
    DateOnly DateFrom,
    DateOnly DateTo);

public sealed record FirebirdClockReportPrintResult(
    string Printer,
    int Pages,
    int RecordCount,
    DateTimeOffset SubmittedAt);

/// <summary>
/// Record equality compares Content by array reference, not by bytes.
/// </summary>
public sealed record ClockReportPdf(byte[] Content, string FileName);
