/*
 * Builds a clock-time payroll report for one store by reading joined CLOCKTIME and EMPLOYEE rows
 * from that store's Firebird database over a date range. ReadAsync opens its own connection and
 * read-only transaction and collects up to MaximumRows source rows. It then adds company header
 * text, the store-setup report printer and language flag, and whether that printer is installed
 * and able to print directly. BuildReport turns the rows into per-employee regular and overtime
 * totals and pay. CreatePdfAsync and PrintAsync both start from ReadAsync and refuse an empty
 * report before rendering or printing.
 */
using System.Data.Common;
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// One joined result row: the clock entry's fields plus the employee's overtime rate, hourly rate
/// and salary.
/// </summary>
public sealed record FirebirdClockReportSourceRow(
    int Id,
    int EmployeeId,
    string EmployeeName,
    DateOnly DateIn,
    string TimeIn,
    DateOnly DateOut,
    string TimeOut,
    int Hours,
    int Minutes,
    int Seconds,
    decimal OvertimeRate,
    decimal HourRate,
    decimal Salary);

public sealed class FirebirdClockReportService
    (
        FirebirdConnectionProfileStore profiles,
        FirebirdStoreSetupService storeSetup,
        FirebirdCompanyService companies,
        WindowsPrinterService windowsPrinters,
        WindowsClockReportPrinter reportPrinter,
        IOptions<EdgeOptions> options
    )
{
    /// <summary>
    /// The query asks for at most this many rows, so reaching it sets the report's truncation flag
    /// because any further rows cannot be told apart from a complete result.
    /// </summary>
    private const int MaximumRows = 20000;
    /// <summary>
    /// Options are read once, when the service is constructed.
    /// </summary>
    private readonly EdgeOptions _options = options.Value;

    public async Task<FirebirdClockReport> ReadAsync(
        string organizationId,
        string storeId,
        DateOnly dateFrom,
        DateOnly dateTo,
        CancellationToken cancellationToken = default)
    {
        FirebirdClockTimeService.ValidateDateRange(dateFrom, dateTo);
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var sourceRows = new List<FirebirdClockReportSourceRow>();
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Concurrency gives a snapshot view, NoWait fails at once on a lock conflict instead of
        // blocking, and Read makes the transaction read-only.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Read
        }, cancellationToken);
        // The expected column names are passed per table so both tables are checked before the
        // SELECT refers to them.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "CLOCKTIME", [
            "ID", "EMPLOYEE", "NAME", "DATEIN", "TIMEIN", "DATEOUT", "TIMEOUT", "HOURS", "MINUTES", "SECONDS"
        ], cancellationToken);
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "EMPLOYEE", [
            "ID", "OVERTIME", "HOURRATE", "SALARY"
        ], cancellationToken);
        // A shift counts only if it clocks in on or after dateFrom and clocks out on or before
        // dateTo, so a shift ending after dateTo is left out. Ordering by employee then ID keeps
        // each employee's rows in ID order after grouping.
        await using (var command = new FbCommand(
            $"""
            SELECT FIRST {MaximumRows} c.ID,c.EMPLOYEE,c.NAME,c.DATEIN,c.TIMEIN,c.DATEOUT,c.TIMEOUT,
              c.HOURS,c.MINUTES,c.SECONDS,e.OVERTIME,e.HOURRATE,e.SALARY
            FROM CLOCKTIME c
            INNER JOIN EMPLOYEE e ON c.EMPLOYEE=e.ID
            WHERE c.DATEIN>=@dateFrom AND c.DATEOUT<=@dateTo
            ORDER BY c.EMPLOYEE,c.ID
            """, connection, transaction))
        {
            // Both bounds are sent as midnight of their day with a DATE type, so only the calendar
            // date is compared.
            command.Parameters.Add(new FbParameter("@dateFrom", FbDbType.Date)
            {
                Value = dateFrom.ToDateTime(TimeOnly.MinValue)
            });
            command.Parameters.Add(new FbParameter("@dateTo", FbDbType.Date)
            {
                Value = dateTo.ToDateTime(TimeOnly.MinValue)
            });
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                sourceRows.Add(ReadSourceRow(reader));
            await transaction.CommitAsync(cancellationToken);
        }
        // Company details are looked up only after the clock query's transaction has been
        // committed.
        var companyRecords = await companies.ReadAsync(
            organizationId,
            storeId,
            cancellationToken);
        // Prefers the first enabled company record and falls back to any record; with none, the
        // name defaults to "OblaRo" and contact fields are blank.
        var company = companyRecords.FirstOrDefault(value => value.Enabled) ?? companyRecords.FirstOrDefault();
        var setup = await storeSetup.ReadAsync(
            organizationId,
            storeId,
            cancellationToken);
        // An empty PRINTERRPT value makes the printer both unavailable and unable to print
        // directly.
        var configuredPrinter = SetupText(setup, "PRINTERRPT");
        var printers = windowsPrinters.Read();
        // The configured name must match an installed printer's name ignoring case.
        var reportPrinterAvailable = configuredPrinter.Length > 0 &&
            printers.Any(value => string.Equals(
                value.Name,
                configuredPrinter,
                StringComparison.OrdinalIgnoreCase));
        var supportsDirectPrint = SupportsDirectPrint(
            configuredPrinter);
        // The Spanish flag is true only when the LANG setting, trimmed, is exactly "1".
        return BuildReport(
            sourceRows,
            dateFrom,
            dateTo,
            company?.Description ?? "OblaRo",
            CompanyAddress(company),
            company?.Telephone ?? "",
            company?.Fax ?? "",
            configuredPrinter,
            reportPrinterAvailable,
            supportsDirectPrint,
            sourceRows.Count >= MaximumRows) with
        {
            Spanish = SetupText(setup, "LANG").Trim() == "1"
        };
    }

    public async Task<ClockReportPdf> CreatePdfAsync(
        string organizationId,
        string storeId,
        DateOnly dateFrom,
        DateOnly dateTo,
        CancellationToken cancellationToken = default)
    {
        var report = await ReadAsync(organizationId, storeId, dateFrom, dateTo, cancellationToken);
        // Empty reports are rejected here so no blank PDF is rendered.
        if (report.RecordCount == 0)
            throw new InvalidOperationException("No clock time was found for the selected date range.");
        return new ClockReportPdf(
            ClockReportRenderer.CreatePdf(report),
            $"OblaRo-ClockTime-{dateFrom:yyyyMMdd}-{dateTo:yyyyMMdd}.pdf");
    }

    public async Task<FirebirdClockReportPrintResult> PrintAsync(
        string organizationId,
        string storeId,
        DateOnly dateFrom,
        DateOnly dateTo,
        CancellationToken cancellationToken = default)
    {
        var report = await ReadAsync(organizationId, storeId, dateFrom, dateTo, cancellationToken);
        if (report.RecordCount == 0)
            throw new InvalidOperationException("No clock time was found for the selected date range.");
        // The checks run from most basic to most specific: no rows, no printer configured, printer
        // not installed, then printer that only writes to a file.
        if (string.IsNullOrWhiteSpace(report.ReportPrinter))
            throw new InvalidOperationException("Choose the Report printer in Management > Store Setup before printing.");
        if (!report.ReportPrinterAvailable)
            throw new InvalidOperationException($"The Store Setup report printer '{report.ReportPrinter}' is not available on this Product Edge computer.");
        if (!report.ReportPrinterSupportsDirectPrint)
            throw new InvalidOperationException($"'{report.ReportPrinter}' is a file-output printer. Use Save PDF, or choose a physical Report printer in Management > Store Setup.");
        // Cancellation is checked one last time because the print call below takes no token.
        cancellationToken.ThrowIfCancellationRequested();
        // The report's already-trimmed printer name is what gets printed to and returned in the
        // result.
        var sent = reportPrinter.Print(report, report.ReportPrinter);
        return new FirebirdClockReportPrintResult(
            report.ReportPrinter,
            sent,
            report.RecordCount,
            DateTimeOffset.Now);
    }

    /// <summary>
    /// Groups source rows by employee ID in ascending order and derives each employee's totals. The
    /// name and rates come from the employee's first row.
    /// </summary>
    internal static FirebirdClockReport BuildReport(
        IReadOnlyList<FirebirdClockReportSourceRow> sourceRows,
        DateOnly dateFrom,
        DateOnly dateTo,
        string companyName,
        string companyAddress,
        string telephone,
        string fax,
        string reportPrinter,
        bool reportPrinterAvailable,
        bool reportPrinterSupportsDirectPrint,
        bool isTruncated)
    {
        var employees = sourceRows
            .GroupBy(row => row.EmployeeId)
            .OrderBy(group => group.Key)
            .Select(group =>
            {
                var first = group.First();
                var rows = group.Select(row =>
                {
                    // Time is summed in long seconds, and a negative total is stored as zero; for
                    // example 8 h 30 m 15 s gives 30615.
                    var seconds = checked(row.Hours * 3600L + row.Minutes * 60L + row.Seconds);
                    return new FirebirdClockReportRow(
                        row.Id,
                        row.DateIn,
                        row.TimeIn,
                        row.DateOut,
                        row.TimeOut,
                        Math.Max(0, seconds),
                        FormatDuration(Math.Max(0, seconds)));
                }).ToArray();
                var worked = rows.Sum(row => row.WorkedSeconds);
                // Time beyond 144000 seconds, which is 40 hours, is overtime. For example, 151200
                // seconds worked gives 7200 overtime and 144000 regular, so regular pay is 40 ×
                // HourRate and overtime pay is 2 × OvertimeRate.
                var overtime = Math.Max(0, worked - 144000L);
                var regular = worked - overtime;
                var regularPay = Money(regular / 3600m * first.HourRate);
                var overtimePay = Money(overtime / 3600m * first.OvertimeRate);
                // Salary is added once per employee, whatever the number of shifts.
                var salary = Money(first.Salary);
                return new FirebirdClockReportEmployee(
                    first.EmployeeId,
                    first.EmployeeName,
                    first.HourRate,
                    first.OvertimeRate,
                    salary,
                    rows,
                    worked,
                    FormatDuration(worked),
                    regular,
                    FormatDuration(regular),
                    overtime,
                    FormatDuration(overtime),
                    regularPay,
                    overtimePay,
                    Money(regularPay + overtimePay + salary));
            })
            .ToArray();
        // RecordCount counts source rows, not employees, and the grand totals are sums of the
        // already rounded employee figures.
        return new FirebirdClockReport(
            companyName.Trim(),
            companyAddress.Trim(),
            telephone.Trim(),
            fax.Trim(),
            dateFrom,
            dateTo,
            DateTimeOffset.Now,
            employees,
            sourceRows.Count,
            employees.Sum(value => value.TotalSeconds),
            FormatDuration(employees.Sum(value => value.TotalSeconds)),
            Money(employees.Sum(value => value.RegularPay)),
            Money(employees.Sum(value => value.OvertimePay)),
            Money(employees.Sum(value => value.Salary)),
            Money(employees.Sum(value => value.TotalPay)),
            reportPrinter.Trim(),
            reportPrinterAvailable,
            reportPrinterSupportsDirectPrint,
            isTruncated,
            "CLOCKTIME + EMPLOYEE");
    }

    /// <summary>
    /// Hours are padded to at least three digits and may run longer, so 30615 gives "008:30:15" and
    /// 151200 gives "042:00:00". A negative input shows as "000:00:00".
    /// </summary>
    internal static string FormatDuration(long seconds)
    {
        var safe = Math.Max(0, seconds);
        return $"{safe / 3600:000}:{safe % 3600 / 60:00}:{safe % 60:00}";
    }

    /// <summary>
    /// Rounds to cents with halves going away from zero, so 12.345 becomes 12.35 and -12.345
    /// becomes -12.35.
    /// </summary>
    private static decimal Money(decimal value) =>
        decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A missing key or a null value yields an empty string, and any other value is converted with
    /// the invariant culture and trimmed.
    /// </summary>
    private static string SetupText(FirebirdStoreSetupDocument setup, string key)
    {
        return setup.Values.TryGetValue(key, out var value)
            ? Convert.ToString(
                    value,
                    CultureInfo.InvariantCulture)?
                .Trim() ?? ""
            : "";
    }

    /// <summary>
    /// Any name containing PDF, XPS, FAX or ONENOTE in any letter case counts as file output, even
    /// mid-word. A blank name also returns false.
    /// </summary>
    internal static bool SupportsDirectPrint(string printerName)
    {
        var cleaned = printerName.Trim();
        return cleaned.Length > 0 &&
            !cleaned.Contains("PDF", StringComparison.OrdinalIgnoreCase) &&
            !cleaned.Contains("XPS", StringComparison.OrdinalIgnoreCase) &&
            !cleaned.Contains("FAX", StringComparison.OrdinalIgnoreCase) &&
            !cleaned.Contains("ONENOTE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins Street, "City, State" and Zip with spaces and drops blank parts. With no city, the
    /// state appears alone without a comma, and with no company the result is empty.
    /// </summary>
    private static string CompanyAddress(FirebirdCompanyRecord? company)
    {
        return company is null
            ? ""
            : string.Join(
                " ",
                new[]
                {
                    company.Street.Trim(),
                    string.Join(
                        ", ",
                        new[]
                        {
                            company.City.Trim(),
                            company.State.Trim()
                        }.Where(value => value.Length > 0)),
                    company.Zip.Trim()
                }.Where(value => value.Length > 0));
    }

    /// <summary>
    /// Pooling is off, so every report opens a fresh physical connection. Database triggers are
    /// skipped on connect. The command timeout is clamped to 5–600 seconds, so a configured 0
    /// becomes 5 and 1000 becomes 600.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile) =>
        new()
        {
            Database = profile.Database,
            DataSource = profile.Host,
            Port = profile.Port,
            UserID = profile.User,
            Password = profile.Password,
            Charset = profile.Charset,
            Dialect = 3,
            Pooling = false,
            NoDatabaseTriggers = true,
            ConnectionTimeout = 15,
            CommandTimeout = Math.Clamp(
                _options.LegacyFirebirdCommandTimeoutSeconds,
                5,
                600),
            ServerType = FbServerType.Default
        };

    /// <summary>
    /// NULL numbers read as zero and NULL text reads as empty. Dates are converted and cut down to
    /// their date part.
    /// </summary>
    private static FirebirdClockReportSourceRow ReadSourceRow(DbDataReader reader) =>
        new(
            Integer(reader, "ID"),
            Integer(reader, "EMPLOYEE"),
            Text(reader, "NAME"),
            DateOnly.FromDateTime(Convert.ToDateTime(reader["DATEIN"], CultureInfo.InvariantCulture)),
            TimeText(reader, "TIMEIN"),
            DateOnly.FromDateTime(Convert.ToDateTime(reader["DATEOUT"], CultureInfo.InvariantCulture)),
            TimeText(reader, "TIMEOUT"),
            Integer(reader, "HOURS"),
            Integer(reader, "MINUTES"),
            Integer(reader, "SECONDS"),
            Decimal(reader, "OVERTIME"),
            Decimal(reader, "HOURRATE"),
            Decimal(reader, "SALARY"));

    /// <summary>
    /// Trailing spaces are removed, which strips the padding that fixed-width CHAR columns return.
    /// </summary>
    private static string Text(DbDataReader reader, string name) =>
        reader.IsDBNull(reader.GetOrdinal(name))
            ? ""
            : Convert.ToString(reader[name], CultureInfo.InvariantCulture)?.TrimEnd() ?? "";

    private static string TimeText(DbDataReader reader, string name)
    {
        var value = Text(reader, name).Trim();
        // Text with no digit becomes empty. Inner spaces become zeros after trimming, so "08:
        // 5:00" becomes "08:05:00".
        return value.Any(char.IsAsciiDigit) ? value.Replace(' ', '0') : "";
    }

    /// <summary>
    /// Uses Convert.ToInt32, so non-integer column types are converted rather than rejected.
    /// </summary>
    private static int Integer(DbDataReader reader, string name) =>
        reader.IsDBNull(reader.GetOrdinal(name))
            ? 0
            : Convert.ToInt32(reader[name], CultureInfo.InvariantCulture);

    private static decimal Decimal(DbDataReader reader, string name) =>
        reader.IsDBNull(reader.GetOrdinal(name))
            ? 0m
            : Convert.ToDecimal(reader[name], CultureInfo.InvariantCulture);
}
