/*
 * Reads and corrects employee clock entries in a store's Firebird database, and each public call
 * opens its own connection from the store's saved profile. ReadRowsAsync is the one CLOCKTIME
 * query that every read and write check uses, and it stamps each row with a checksum. Saves and
 * creates go through WriteAsync, which holds one no-wait snapshot transaction around the caller's
 * write and a re-read of the written row, so the caller gets the stored row back before the
 * commit. ExecuteAsync checks the stamps and works out the hours, minutes and seconds for both the
 * update and the insert.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Clock-time rules shared by the clock and manager reports, and the correction of an employee's
/// clock entries (CLOCKTIME). A save is refused when the entry changed since it was read.
/// </summary>
public sealed class FirebirdClockTimeService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
{
    /// <summary>
    /// The SELECT in ReadRowsAsync and the INSERT in CreateAsync both use this column order, and
    /// the INSERT's VALUES list follows it one for one, so changing one means changing the other.
    /// </summary>
    private const string Columns = "ID,EMPLOYEE,NAME,DATEIN,TIMEIN,DATEOUT,TIMEOUT,HOURS,MINUTES,SECONDS";

    public static void ValidateDateRange(DateOnly dateFrom, DateOnly dateTo)
    {
        // Equal dates are allowed and give a one-day range.
        if (dateTo < dateFrom)
            throw new InvalidOperationException("Choose a valid date range. The end date cannot be before the start date.");
    }

    public async Task<IReadOnlyList<FirebirdClockEmployee>> ReadEmployeesAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(organizationId, storeId, cancellationToken);
        await using var transaction = await FirebirdCustomerSql.ReadTransactionAsync(connection, cancellationToken);
        // The returned soft-delete condition is spliced into the WHERE clause, so only employees
        // that condition accepts are listed.
        var active = await FirebirdSoftDelete.PredicateAsync(connection, transaction, "EMPLOYEE", "", cancellationToken);
        // Ordered by name, and ID breaks ties between equal names.
        await using var command = new FbCommand($"SELECT ID,DESCRIP FROM EMPLOYEE WHERE {active} ORDER BY DESCRIP,ID", connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        List<FirebirdClockEmployee> employees = [];
        while (await reader.ReadAsync(cancellationToken))
            employees.Add(new(FirebirdCustomerSql.Integer(reader, "ID"), FirebirdCustomerSql.Text(reader, "DESCRIP")));
        return employees;
    }

    /// <summary>One employee's entries whose clock-in ("in") or clock-out ("out") date is in the range.</summary>
    public async Task<IReadOnlyList<FirebirdClockTimeDocument>> ReadAsync(string organizationId, string storeId, int employeeId,
        DateOnly dateFrom, DateOnly dateTo, string dateField, CancellationToken cancellationToken)
    {
        ValidateDateRange(dateFrom, dateTo);
        // Only the two exact words are accepted, and the column name comes from this switch, never
        // from the caller's text; any other value fails before a connection is opened.
        var column = dateField switch { "in" => "DATEIN", "out" => "DATEOUT", _ => throw new InvalidOperationException("Choose the clock-in or clock-out date.") };
        await using var connection = await OpenAsync(organizationId, storeId, cancellationToken);
        await using var transaction = await FirebirdCustomerSql.ReadTransactionAsync(connection, cancellationToken);
        // BETWEEN includes both ends, so a range that starts and ends on the same day returns
        // every entry stamped that day.
        return await ReadRowsAsync(connection, transaction, $"EMPLOYEE=@employee AND {column} BETWEEN @dateFrom AND @dateTo", command =>
        {
            command.Parameters.AddWithValue("@employee", employeeId);
            FirebirdCustomerSql.AddDate(command, "@dateFrom", dateFrom);
            FirebirdCustomerSql.AddDate(command, "@dateTo", dateTo);
        }, cancellationToken);
    }

    public async Task<FirebirdClockTimeDocument> SaveAsync(string organizationId, string storeId, FirebirdClockTimeDocument input, CancellationToken cancellationToken)
    {
        // New entries go through CreateAsync, and a zero or negative id is refused here before any
        // connection is opened.
        if (input.Id <= 0) throw new InvalidOperationException("Select a clock entry.");
        return await WriteAsync(organizationId, storeId, async (connection, transaction) =>
        {
            // The current row is read inside the write transaction, so the checksum comparison
            // sees the same snapshot the update runs in; a row deleted meanwhile counts as
            // changed.
            var current = (await ReadRowsAsync(connection, transaction, "ID=@id", command => command.Parameters.AddWithValue("@id", input.Id), cancellationToken)).SingleOrDefault();
            if (current is null || current.Checksum != input.ExpectedChecksum)
                throw new InvalidOperationException("The clock entry changed. Reload it before saving.");
            // Employee id and name are taken from the stored row rather than the input, so a save
            // can change the stamps but can never move the entry to another employee.
            await ExecuteAsync(connection, transaction, "UPDATE CLOCKTIME SET EMPLOYEE=@employee,NAME=@name,DATEIN=@dateIn,TIMEIN=@timeIn,DATEOUT=@dateOut,TIMEOUT=@timeOut,HOURS=@hours,MINUTES=@minutes,SECONDS=@seconds WHERE ID=@id",
                input with { EmployeeId = current.EmployeeId, EmployeeName = current.EmployeeName }, cancellationToken);
            return input.Id;
        }, cancellationToken);
    }

    public async Task<FirebirdClockTimeDocument> CreateAsync(string organizationId, string storeId, FirebirdClockTimeDocument input, CancellationToken cancellationToken)
    {
        return await WriteAsync(organizationId, storeId, async (connection, transaction) =>
        {
            await using var employee = new FbCommand("SELECT DESCRIP FROM EMPLOYEE WHERE ID=@id", connection, transaction);
            employee.Parameters.AddWithValue("@id", input.EmployeeId);
            var name = await employee.ExecuteScalarAsync(cancellationToken);
            // ExecuteScalar gives null when no EMPLOYEE row has this id.
            if (name is null) throw new InvalidOperationException("Select an employee.");
            // The new id is one above the largest id in CLOCKTIME, or 1 when the table is empty.
            await using var next = new FbCommand("SELECT COALESCE(MAX(ID),0)+1 FROM CLOCKTIME", connection, transaction);
            var id = Convert.ToInt32(await next.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
            // The stored name comes from EMPLOYEE with its trailing spaces removed, not from the
            // input.
            await ExecuteAsync(connection, transaction, $"INSERT INTO CLOCKTIME ({Columns}) VALUES (@id,@employee,@name,@dateIn,@timeIn,@dateOut,@timeOut,@hours,@minutes,@seconds)",
                input with { Id = id, EmployeeName = Convert.ToString(name, CultureInfo.InvariantCulture)!.TrimEnd() }, cancellationToken);
            return id;
        }, cancellationToken);
    }

    private async Task<FirebirdClockTimeDocument> WriteAsync(string organizationId, string storeId,
        Func<FbConnection, FbTransaction, Task<int>> write, CancellationToken cancellationToken)
    {
        await using var connection = await OpenAsync(organizationId, storeId, cancellationToken);
        // A snapshot write transaction that fails at once on a lock conflict instead of waiting;
        // if anything throws before the commit, nothing is committed.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
        }, cancellationToken);
        var id = await write(connection, transaction);
        // The row is read back in the same transaction, so the returned row carries the stored
        // values and a fresh checksum the caller can send as ExpectedChecksum next time. Single
        // throws unless exactly one row matches.
        var saved = (await ReadRowsAsync(connection, transaction, "ID=@id", command => command.Parameters.AddWithValue("@id", id), cancellationToken)).Single();
        await transaction.CommitAsync(cancellationToken);
        return saved;
    }

    /// <summary>
    /// The worked time follows the corrected stamps; an entry that clocks out before it clocks in
    /// is refused.
    /// </summary>
    private static async Task ExecuteAsync(FbConnection connection, FbTransaction transaction, string sql, FirebirdClockTimeDocument value, CancellationToken cancellationToken)
    {
        // Both dates and both times must be present, and the times must parse as TimeOnly with
        // invariant culture, such as 08:30 or 17:05:20.
        if (value.DateIn is not { } dateIn || value.DateOut is not { } dateOut ||
            !TimeOnly.TryParse(value.TimeIn, CultureInfo.InvariantCulture, out var timeIn) ||
            !TimeOnly.TryParse(value.TimeOut, CultureInfo.InvariantCulture, out var timeOut))
            throw new InvalidOperationException("Enter the clock-in and clock-out dates and times.");
        // The worked time spans the dates, so an entry in at 22:30 and out at 06:15 the next day
        // gives 7:45:00.
        var worked = dateOut.ToDateTime(timeOut) - dateIn.ToDateTime(timeIn);
        if (worked < TimeSpan.Zero) throw new InvalidOperationException("The clock-out time cannot be before the clock-in time.");
        await using var command = new FbCommand(sql, connection, transaction);
        command.Parameters.AddWithValue("@id", value.Id);
        command.Parameters.AddWithValue("@employee", value.EmployeeId);
        command.Parameters.AddWithValue("@name", value.EmployeeName);
        FirebirdCustomerSql.AddDate(command, "@dateIn", dateIn);
        // The time text is stored trimmed as typed, not rewritten from the parsed value.
        command.Parameters.AddWithValue("@timeIn", value.TimeIn.Trim());
        FirebirdCustomerSql.AddDate(command, "@dateOut", dateOut);
        command.Parameters.AddWithValue("@timeOut", value.TimeOut.Trim());
        // The hours value truncates the total and can exceed 23, while minutes and seconds are the
        // parts within the hour: 26 hours 5 minutes 10 seconds stores 26, 5 and 10.
        command.Parameters.AddWithValue("@hours", (int)worked.TotalHours);
        command.Parameters.AddWithValue("@minutes", worked.Minutes);
        command.Parameters.AddWithValue("@seconds", worked.Seconds);
        // An update that matches no row, such as one deleted meanwhile, is reported as a changed
        // entry, and WriteAsync then never reaches its commit.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidOperationException("The clock entry changed. Reload it before saving.");
    }

    private static async Task<IReadOnlyList<FirebirdClockTimeDocument>> ReadRowsAsync(FbConnection connection, FbTransaction transaction,
        string predicate, Action<FbCommand> configure, CancellationToken cancellationToken)
    {
        // The predicate text is spliced into the SQL while its values are bound by the configure
        // callback, so callers put parameter names, not values, in the text.
        await using var command = new FbCommand($"SELECT {Columns} FROM CLOCKTIME WHERE {predicate} ORDER BY DATEIN,TIMEIN,ID", connection, transaction);
        configure(command);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        List<FirebirdClockTimeDocument> rows = [];
        while (await reader.ReadAsync(cancellationToken))
        {
            var row = new FirebirdClockTimeDocument
            {
                Id = FirebirdCustomerSql.Integer(reader, "ID"),
                EmployeeId = FirebirdCustomerSql.Integer(reader, "EMPLOYEE"),
                EmployeeName = FirebirdCustomerSql.Text(reader, "NAME"),
                DateIn = FirebirdCustomerSql.Date(reader, "DATEIN"),
                TimeIn = FirebirdCustomerSql.Text(reader, "TIMEIN"),
                DateOut = FirebirdCustomerSql.Date(reader, "DATEOUT"),
                TimeOut = FirebirdCustomerSql.Text(reader, "TIMEOUT"),
                Hours = FirebirdCustomerSql.Integer(reader, "HOURS"),
                Minutes = FirebirdCustomerSql.Integer(reader, "MINUTES"),
                Seconds = FirebirdCustomerSql.Integer(reader, "SECONDS")
            };
            // The checksum is computed over the row as read, before Checksum is assigned, so it
            // can be compared with the ExpectedChecksum a later save sends back.
            rows.Add(row with { Checksum = FirebirdCustomerSql.Checksum(row) });
        }
        return rows;
    }

    private async Task<FbConnection> OpenAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        // The connection is opened here and handed to the caller, which disposes it.
        var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, options.Value).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }
}
