/*
 * Reads, creates, updates and archives EMPLOYEE rows in one store's Firebird database, using the
 * connection profile that FirebirdConnectionProfileStore holds for the organization and store.
 * Every path opens its own connection and transaction. Every row is read through ReadRecordsAsync,
 * which first ensures the columns and then attaches a checksum computed from the row's values.
 * SaveAsync uses that checksum for optimistic concurrency: an update must send back the checksum
 * last read, and the saved row is re-read in the same transaction so the returned checksum matches
 * what was written. Saves run one at a time through a semaphore, and archiving is handed to
 * FirebirdSoftDelete with a callback that re-reads the row.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// One EMPLOYEE row. Permissions holds the POS permission flags by column name (MAN00, INV03,
/// ...); a flag left out is stored as off.
/// </summary>
public sealed record FirebirdEmployeeDocument
{
    public int? Id { get; init; }
    public string Description { get; init; } = "";
    public bool BackOffice { get; init; }
    public decimal HourRate { get; init; }
    public decimal Overtime { get; init; }
    public decimal Salary { get; init; }
    public IReadOnlyDictionary<string, bool> Permissions { get; init; } = new Dictionary<string, bool>();
    public string Checksum { get; init; } = "";
    public string ExpectedChecksum { get; init; } = "";
}

/// <summary>
/// Lists, saves and archives employees. Archived employees (DELETED=1, where the column is
/// installed) are not listed; archiving goes through FirebirdSoftDelete, which keeps at least one
/// employee able to manage employees.
/// </summary>
public sealed class FirebirdEmployeeService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
{
    /// <summary>
    /// The 53 flag columns in a fixed order. The SELECT list, the INSERT/UPDATE parameters and the
    /// permission dictionary are all built from this array, and SaveAsync rejects any permission
    /// key that is not in it.
    /// </summary>
    private static readonly string[] Flags =
    [
        "DAS00", .. Enumerable.Range(0, 16).Select(index => $"MAN{index:00}"), "CUS00", "CUS01",
        .. Enumerable.Range(0, 16).Select(index => $"INV{index:00}"), .. Enumerable.Range(0, 5).Select(index => $"PUR{index:00}"),
        .. Enumerable.Range(0, 4).Select(index => $"CLO{index:00}"), .. Enumerable.Range(0, 4).Select(index => $"POS{index:00}"),
        "REP00", "REP01", "REP02", "REP03", "REP05"
    ];
    /// <summary>
    /// ID must stay first, because SaveAsync skips the first entry to build the UPDATE SET list and
    /// keeps ID only in the WHERE clause.
    /// </summary>
    private static readonly string[] Columns = ["ID", "DESCRIP", "BACKOFFICE", "HOURRATE", "OVERTIME", "SALARY", .. Flags];
    /// <summary>
    /// Lets only one SaveAsync of this instance run at a time, so picking a new ID, checking it and
    /// inserting it are never interleaved between two of its saves.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<IReadOnlyList<FirebirdEmployeeDocument>> ReadAsync(string organizationId, string storeId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(organizationId, storeId, cancellationToken);
        await using var transaction = await FirebirdCustomerSql.ReadTransactionAsync(connection, cancellationToken);
        // Yields the SQL condition that hides archived rows. With an empty alias the columns are
        // unqualified, which matches the unaliased SELECT in ReadRecordsAsync.
        var active = await FirebirdSoftDelete.PredicateAsync(connection, transaction, "EMPLOYEE", "", cancellationToken);
        var records = await ReadRecordsAsync(connection, transaction, null, active, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return records;
    }

    public async Task<FirebirdEmployeeDocument> SaveAsync(string organizationId, string storeId, FirebirdEmployeeDocument input, CancellationToken cancellationToken = default)
    {
        // Input is checked before the gate is taken and before any connection is opened, so
        // invalid input fails without touching the database.
        var description = FirebirdCustomerSql.Description(input.Description, 100, true, "The employee name");
        // Keys are compared ordinally, so a lower-case "man00" is rejected as unknown. A null
        // Permissions counts as empty, and every flag is then saved as off.
        var unknown = (input.Permissions ?? new Dictionary<string, bool>()).Keys.Except(Flags, StringComparer.Ordinal).ToArray();
        if (unknown.Length > 0)
            throw new InvalidOperationException($"Unknown employee permissions: {string.Join(", ", unknown)}.");
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(organizationId, storeId, cancellationToken);
            await using var transaction = await FirebirdCustomerSql.WriteTransactionAsync(connection, cancellationToken);
            // An Id that is null, zero or negative means create, and the new ID comes from
            // NextIdAsync. Any positive Id means update.
            var update = input.Id is > 0;
            var id = update ? input.Id!.Value : await FirebirdCustomerSql.NextIdAsync(connection, transaction, "EMPLOYEE", cancellationToken);
            // Read with "1=1" instead of the active predicate, so an archived row is still found.
            // It can therefore be updated, and a new ID that collides with an archived row is
            // refused.
            var current = (await ReadRecordsAsync(connection, transaction, id, "1=1", cancellationToken)).SingleOrDefault();
            if (update)
            {
                if (current is null)
                    throw new InvalidOperationException("The employee no longer exists. Refresh the list.");
                if (string.IsNullOrWhiteSpace(input.ExpectedChecksum))
                    throw new InvalidOperationException("Reopen the employee before changing it.");
                // Hands EnsureNotChanged the checksum of the row as it stands now and the one the
                // caller read earlier, so an edit made from a stale copy stops before the write.
                FirebirdCustomerSql.EnsureNotChanged(current.Checksum, input.ExpectedChecksum, "EMPLOYEE");
            }
            else if (current is not null)
                throw new InvalidOperationException("The assigned employee ID already exists. Refresh and try again.");
            var values = Columns.Skip(1).ToArray();
            var sql = update
                ? $"UPDATE EMPLOYEE SET {string.Join(',', values.Select(column => $"{column}=@{column}"))} WHERE ID=@ID"
                : $"INSERT INTO EMPLOYEE ({string.Join(',', Columns)}) VALUES ({string.Join(',', Columns.Select(column => "@" + column))})";
            await using (var command = new FbCommand(sql, connection, transaction))
            {
                command.Parameters.AddWithValue("@ID", id);
                command.Parameters.AddWithValue("@DESCRIP", description);
                // BACKOFFICE and every flag are stored as short 1 or 0. A flag that is missing
                // from Permissions and one set to false both give 0.
                command.Parameters.AddWithValue("@BACKOFFICE", input.BackOffice ? (short)1 : (short)0);
                command.Parameters.AddWithValue("@HOURRATE", FirebirdCustomerSql.Money(input.HourRate, "The hour rate"));
                command.Parameters.AddWithValue("@OVERTIME", FirebirdCustomerSql.Money(input.Overtime, "The overtime rate"));
                command.Parameters.AddWithValue("@SALARY", FirebirdCustomerSql.Money(input.Salary, "The salary"));
                foreach (var flag in Flags)
                    command.Parameters.AddWithValue("@" + flag, input.Permissions?.GetValueOrDefault(flag) == true ? (short)1 : (short)0);
                // Any affected-row count other than one throws before the commit, so the write is
                // not committed.
                if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                    throw new InvalidOperationException("Firebird did not save exactly one employee.");
            }
            // Re-read inside the same transaction before the commit, so the returned document and
            // its checksum carry the values as the database stored them.
            var saved = (await ReadRecordsAsync(connection, transaction, id, "1=1", cancellationToken)).Single();
            await transaction.CommitAsync(cancellationToken);
            return saved;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task ArchiveAsync(string organizationId, string storeId, FirebirdArchiveRequest input, CancellationToken cancellationToken = default)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        // The callback reads the row with archived rows included and yields its current checksum,
        // or null when the row is gone. It is passed to FirebirdSoftDelete together with
        // input.ExpectedChecksum.
        await FirebirdSoftDelete.ArchiveAsync(profile, "EMPLOYEE", input.Id, input.ExpectedChecksum,
            async (connection, transaction) => (await ReadRecordsAsync(connection, transaction, input.Id, "1=1", cancellationToken)).SingleOrDefault()?.Checksum,
            cancellationToken);
    }

    /// <summary>
    /// Returns a connection that is already open; the caller owns it and disposes it.
    /// </summary>
    private async Task<FbConnection> OpenAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, options.Value).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// activePredicate is pasted into the SQL text as it is; the callers here pass either
    /// FirebirdSoftDelete's predicate or "1=1". A null id lists every matching row ordered by ID,
    /// and a given id returns at most one row.
    /// </summary>
    private static async Task<List<FirebirdEmployeeDocument>> ReadRecordsAsync(FbConnection connection, FbTransaction transaction, int? id, string activePredicate, CancellationToken cancellationToken)
    {
        // Runs before the SELECT, which names every column in Columns.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "EMPLOYEE", Columns, cancellationToken);
        await using var command = new FbCommand($"SELECT {string.Join(',', Columns)} FROM EMPLOYEE WHERE {activePredicate}" + (id is null ? "" : " AND ID=@id") + " ORDER BY ID", connection, transaction);
        if (id is not null)
            command.Parameters.AddWithValue("@id", id.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        List<FirebirdEmployeeDocument> records = [];
        while (await reader.ReadAsync(cancellationToken))
        {
            var record = new FirebirdEmployeeDocument
            {
                Id = FirebirdCustomerSql.Integer(reader, "ID"),
                Description = FirebirdCustomerSql.Text(reader, "DESCRIP"),
                BackOffice = FirebirdCustomerSql.Short(reader, "BACKOFFICE") == 1,
                HourRate = FirebirdCustomerSql.Decimal(reader, "HOURRATE"),
                Overtime = FirebirdCustomerSql.Decimal(reader, "OVERTIME"),
                Salary = FirebirdCustomerSql.Decimal(reader, "SALARY"),
                Permissions = Flags.ToDictionary(flag => flag, flag => FirebirdCustomerSql.Short(reader, flag) == 1, StringComparer.Ordinal)
            };
            // The checksum is computed while Checksum and ExpectedChecksum are still empty, then
            // attached to a copy made with `with`.
            records.Add(record with { Checksum = FirebirdCustomerSql.Checksum(record) });
        }
        return records;
    }
}
