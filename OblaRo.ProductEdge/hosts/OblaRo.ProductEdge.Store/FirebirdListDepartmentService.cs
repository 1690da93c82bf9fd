/*
 * Reads, inserts, updates and deletes DPTOLIST rows in one store's Firebird database. Each call
 * opens its own connection from the store's profile and does all its work in a single transaction.
 * Every record read gets a checksum computed from its ID and description. Updates and deletes
 * re-read the row inside their write transaction and compare its checksum with the one the caller
 * supplies before they write anything.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Maintains the touch-screen list departments (DPTOLIST). Saves and deletes must carry the
/// checksum the caller read; one save or delete runs at a time.
/// </summary>
public sealed class FirebirdListDepartmentService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
{
    /// <summary>
    /// The columns EnsureSchemaAsync is asked to check on DPTOLIST before a read or save.
    /// </summary>
    private static readonly string[] Columns = ["ID", "DESCRIP"];
    /// <summary>
    /// A single-permit semaphore taken by SaveAsync and DeleteAsync but not by ReadAsync. As an
    /// instance field, it only orders calls made through this one instance.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Returns every row ordered by ID, each with its checksum, from inside a read transaction that
    /// is committed once the rows are in memory.
    /// </summary>
    public async Task<IReadOnlyList<FirebirdListDepartmentDocument>> ReadAsync(string organizationId, string storeId, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(organizationId, storeId, cancellationToken);
        await using var transaction = await FirebirdCustomerSql.ReadTransactionAsync(connection, cancellationToken);
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "DPTOLIST", Columns, cancellationToken);
        var records = await ReadRecordsAsync(connection, transaction, null, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return records;
    }

    public async Task<FirebirdListDepartmentDocument> SaveAsync(string organizationId, string storeId, FirebirdListDepartmentDocument input, CancellationToken cancellationToken = default)
    {
        // The description is checked against a limit of 100 before the gate is taken, so bad input
        // is refused without waiting or opening a connection.
        var description = FirebirdCustomerSql.Description(input.Description, 100, true, "The list department description");
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(organizationId, storeId, cancellationToken);
            await using var transaction = await FirebirdCustomerSql.WriteTransactionAsync(connection, cancellationToken);
            await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "DPTOLIST", Columns, cancellationToken);
            // Only an ID with a value above zero means update. For example, Id 7 updates row 7,
            // while a null, 0 or negative Id inserts a row under the ID returned by NextIdAsync.
            var update = input.Id is > 0;
            var id = update ? input.Id!.Value : await FirebirdCustomerSql.NextIdAsync(connection, transaction, "DPTOLIST", cancellationToken);
            // The row is read inside the write transaction, so the checksum check and the write
            // that follows see the same data.
            var current = (await ReadRecordsAsync(connection, transaction, id, cancellationToken)).SingleOrDefault();
            // An update needs an existing row with a matching checksum. An insert needs the newly
            // assigned ID to be unused.
            if (update)
                RequireCurrent(current, input.ExpectedChecksum);
            else if (current is not null)
                throw new InvalidOperationException("The assigned list department ID already exists. Refresh and try again.");
            await using (var command = new FbCommand(update ? "UPDATE DPTOLIST SET DESCRIP=@description WHERE ID=@id" : "INSERT INTO DPTOLIST (ID,DESCRIP) VALUES (@id,@description)", connection, transaction))
            {
                command.Parameters.AddWithValue("@id", id);
                command.Parameters.AddWithValue("@description", description);
                // Anything other than one affected row throws before CommitAsync, so the
                // transaction is never committed.
                if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
                    throw new InvalidOperationException("Firebird did not save exactly one list department.");
            }
            // The row is read again so the caller gets the stored values and a fresh checksum for
            // its next change. Single is used because the row must now exist.
            var saved = (await ReadRecordsAsync(connection, transaction, id, cancellationToken)).Single();
            await transaction.CommitAsync(cancellationToken);
            return saved;
        }
        finally
        {
            // Released in finally so that a failed or cancelled save does not block later saves
            // and deletes.
            _gate.Release();
        }
    }

    /// <summary>
    /// The id comes from the caller separately from the request, which only supplies the expected
    /// checksum. Unlike a save, a delete does not call EnsureSchemaAsync.
    /// </summary>
    public async Task DeleteAsync(string organizationId, string storeId, int id, FirebirdListDepartmentDeleteRequest input, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await using var connection = await OpenAsync(organizationId, storeId, cancellationToken);
            await using var transaction = await FirebirdCustomerSql.WriteTransactionAsync(connection, cancellationToken);
            // A missing row, a blank checksum or a checksum mismatch throws here, before anything
            // is deleted.
            RequireCurrent((await ReadRecordsAsync(connection, transaction, id, cancellationToken)).SingleOrDefault(), input.ExpectedChecksum);
            await FirebirdCustomerSql.DeleteAsync(connection, transaction, "DPTOLIST", id, cancellationToken);
            await transaction.CommitAsync(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Looks up the store's connection profile, builds the connection string from it and the edge
    /// options, and returns an opened connection that the caller must dispose.
    /// </summary>
    private async Task<FbConnection> OpenAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, options.Value).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        return connection;
    }

    /// <summary>
    /// A null or blank expected checksum is refused, so no update or delete skips the check.
    /// </summary>
    private static void RequireCurrent(FirebirdListDepartmentDocument? current, string? expectedChecksum)
    {
        // The row was deleted, or never existed, between the caller's read and this call.
        if (current is null)
            throw new InvalidOperationException("The list department no longer exists. Refresh the list.");
        if (string.IsNullOrWhiteSpace(expectedChecksum))
            throw new InvalidOperationException("Reopen the list department before changing it.");
        FirebirdCustomerSql.EnsureNotChanged(current.Checksum, expectedChecksum, "DPTOLIST");
    }

    /// <summary>
    /// A null id reads the whole table; otherwise the query gets a parameterised WHERE on that ID.
    /// Either way the results come back ordered by ID, so a single-ID read yields zero or one
    /// record.
    /// </summary>
    private static async Task<List<FirebirdListDepartmentDocument>> ReadRecordsAsync(FbConnection connection, FbTransaction transaction, int? id, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand("SELECT ID,DESCRIP FROM DPTOLIST" + (id is null ? "" : " WHERE ID=@id") + " ORDER BY ID", connection, transaction);
        if (id is not null)
            command.Parameters.AddWithValue("@id", id.Value);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        List<FirebirdListDepartmentDocument> records = [];
        while (await reader.ReadAsync(cancellationToken))
        {
            var record = new FirebirdListDepartmentDocument { Id = FirebirdCustomerSql.Integer(reader, "ID"), Description = FirebirdCustomerSql.Text(reader, "DESCRIP") };
            // The checksum is computed by Checksum from an object holding only the ID and
            // description. It is attached to a copy of the record made with `with`.
            records.Add(record with { Checksum = FirebirdCustomerSql.Checksum(new { record.Id, record.Description }) });
        }
        return records;
    }
}
