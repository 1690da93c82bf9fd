/*
 * Holds clock report data as immutable records: one per clock-in/clock-out entry, and one per
 * employee that groups those entries with their durations and pay.
 */
namespace OblaRo.ProductEdge;

/// <summary>
/// One clock-in/clock-out entry, with each duration kept both as seconds and as text.
/// </summary>
public sealed record FirebirdClockReportRow(
    int Id,
    DateOnly DateIn,
    string TimeIn,
    DateOnly DateOut,
    string TimeOut,
    long WorkedSeconds,
    string Worked);

/// <summary>
/// Per-employee summary: rates, salary, rows, and total, regular and overtime durations and pay.
/// </summary>
public sealed record FirebirdClockReportEmployee(
    int EmployeeId,
    string EmployeeName,
    decimal HourRate,
    decimal OvertimeRate,
    decimal Salary,
    IReadOnlyList<FirebirdClockReportRow> Rows,
    long TotalSeconds,
    string TotalHours,
    long RegularSeconds,
    string RegularHours,
    long OvertimeSeconds,
    string OvertimeHours,
    decimal RegularPay,
    decimal OvertimePay,
    decimal TotalPay);
