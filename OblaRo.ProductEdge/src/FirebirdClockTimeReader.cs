/*
 * Immutable records hold one clock-in/out entry, with its employee, dates, text times, duration
 * split into hours, minutes and seconds, and two checksums, plus an employee id and description.
 */
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed record FirebirdClockTimeDocument
{
    public int Id { get; init; }
    public int EmployeeId { get; init; }
    public string EmployeeName { get; init; } = "";
    /// <summary>
    /// Dates are nullable, so an entry may lack one, while the text times default to empty rather
    /// than null.
    /// </summary>
    public DateOnly? DateIn { get; init; }
    public string TimeIn { get; init; } = "";
    public DateOnly? DateOut { get; init; }
    public string TimeOut { get; init; } = "";
    public int Hours { get; init; }
    public int Minutes { get; init; }
    public int Seconds { get; init; }
    public string Checksum { get; init; } = "";
    public string ExpectedChecksum { get; init; } = "";
}

public sealed record FirebirdClockEmployee(int Id, string Description);
