/*
 * Reads and edits a store's touch-list buttons in Firebird. ReadAsync returns departments from
 * DPTOLIST and buttons from TOITEM. SearchItemsAsync finds candidate rows in ITEMS, AddAsync
 * copies one ITEMS row into TOITEM under a department, and DeleteAsync removes a TOITEM row. Each
 * call resolves the store's connection profile, opens its own connection and transaction, checks
 * the tables it uses, and commits. Writes are serialized by one per-instance semaphore and rolled
 * back on any failure. A SHA-256 checksum of each row lets a delete be refused when the row
 * changed after the caller read it.
 */
namespace OblaRo.ProductEdge;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;

public sealed class FirebirdTouchListItemService {
    /// <summary>
    /// Names of the TOITEM columns. Projection() builds the SELECT column list from this array, and
    /// EnsureSchemaAsync checks the table against it.
    /// </summary>
    private static readonly string[] TouchColumns = ["IDMENU", "DESCRIP", "CMD", "CODMENU", "BTNCOLOR", "IMG", "TYPE"];
    private static readonly string[] DepartmentColumns = ["ID", "DESCRIP"];
    private static readonly string[] ItemColumns = ["ID", "BARCODE", "DESCRIP", "IMAGE_PATH"];
    /// <summary>
    /// Joins the quoted TouchColumns with commas in array order. ReadRecord reads the columns by
    /// name, so their order in the query does not affect mapping.
    /// </summary>
    private static string Projection() => string.Join(',', TouchColumns.Select(FirebirdCustomerSql.Quote));
    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly EdgeOptions _options;
    /// <summary>
    /// Created with count 1 and maximum 1, so only one AddAsync or DeleteAsync runs at a time on
    /// this instance. The read and search methods never take it.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    public FirebirdTouchListItemService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options) {
        _profiles = profiles;
        _options = options.Value;
        _gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Both SELECTs run in one snapshot read transaction, so the departments and buttons come from
    /// the same database state. Each list stops at 10000 rows, and rows beyond that are not
    /// returned. Buttons come back grouped by CODMENU, then sorted by DESCRIP and IDMENU.
    /// </summary>
    public async Task<FirebirdTouchListResult> ReadAsync(string? organizationId, string storeId, CancellationToken cancellationToken = default) {
        ProtectedFirebirdConnectionProfile profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using FbConnection connection = new(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using FbTransaction transaction = await ReadTransactionAsync(connection, cancellationToken);
        // Checks ITEMS as well as the two tables queried here, so a missing column in any of them
        // fails the read.
        await EnsureSchemaAsync(connection, transaction, cancellationToken);
        List<FirebirdTouchListDepartment> departments = [];
        await using (FbCommand command = new("SELECT FIRST 10000 ID,DESCRIP FROM DPTOLIST ORDER BY ID", connection, transaction))
        await using (FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken)) departments.Add(new FirebirdTouchListDepartment(Integer(reader, "ID"), Text(reader, "DESCRIP")));
        List<FirebirdTouchListItemDocument> records = [];
        await using (FbCommand command = new("SELECT FIRST 10000 " + Projection() + " FROM TOITEM ORDER BY CODMENU,DESCRIP,IDMENU", connection, transaction))
        await using (FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken)) records.Add(ReadRecord(reader));
        await transaction.CommitAsync(cancellationToken);
        return new FirebirdTouchListResult(departments, records);
    }

    public async Task<IReadOnlyList<FirebirdTouchListCatalogItem>> SearchItemsAsync(string? organizationId, string storeId, string search, CancellationToken cancellationToken = default) {
        // A null search becomes empty, and surrounding spaces are removed, so "  123 " is searched
        // as "123". A term that is empty after trimming returns an empty list before any profile
        // lookup or connection.
        string term = search?.Trim() ?? "";
        if (term.Length == 0) {
            return [];
        }
        if (term.Length > 60) {
            throw new InvalidOperationException("Item search is too long.");
        }
        ProtectedFirebirdConnectionProfile profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using FbConnection connection = new(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using FbTransaction transaction = await ReadTransactionAsync(connection, cancellationToken);
        // Only ITEMS is checked here, because this search reads no other table.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "ITEMS", ItemColumns, cancellationToken);
        string[] barcodeAlternatives = await FirebirdBarcodePolicy.SearchAlternativesAsync(
            term,
            connection,
            transaction,
            cancellationToken);
        // With no alternatives the filter stays empty and the query omits the IN clause and its
        // ranking CASE. With three alternatives it becomes an IN list of three placeholders, which
        // AddBarcodeParameters later fills in the same order.
        string barcodeFilter = barcodeAlternatives.Length == 0
            ? ""
            : "BARCODE IN (" + FirebirdCatalogSearch.AlternativeParameters(barcodeAlternatives.Length) + ")";
        // Matches the term as a substring of the ID text, BARCODE or DESCRIP, so "123" also finds
        // ID 5123. At most 40 rows are returned. When alternatives exist, an exact barcode match
        // ranks 0, an alternative barcode ranks 1, and everything else ranks 2, then rows sort by
        // DESCRIP and BARCODE.
        await using FbCommand command = new(
            "SELECT FIRST 40 ID,BARCODE,DESCRIP,IMAGE_PATH FROM ITEMS WHERE " +
            "CAST(ID AS VARCHAR(20)) CONTAINING @search OR BARCODE CONTAINING @search OR DESCRIP CONTAINING @search " +
            (barcodeFilter.Length == 0 ? "" : "OR " + barcodeFilter + " ") +
            "ORDER BY " + (barcodeFilter.Length == 0
                ? "" : "CASE WHEN BARCODE=@search THEN 0 WHEN " + barcodeFilter + " THEN 1 ELSE 2 END,") +
            "DESCRIP,BARCODE",
            connection,
            transaction);
        // A single @search parameter serves every place the SQL uses it, including the CASE
        // expression.
        command.Parameters.AddWithValue("@search", term);
        FirebirdCatalogSearch.AddBarcodeParameters(command, barcodeAlternatives);
        List<FirebirdTouchListCatalogItem> records = [];
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken)) {
            records.Add(ReadCatalogItem(reader));
        }
        await transaction.CommitAsync(cancellationToken);
        return records;
    }

    public async Task<FirebirdTouchListItemDocument> AddAsync(string? organizationId, string storeId, FirebirdTouchListAddRequest input, CancellationToken cancellationToken = default) {
        // Ids are validated before the semaphore is taken, so bad input never waits behind another
        // write.
        if (input.DepartmentId <= 0) {
            throw new InvalidOperationException("Choose a valid list department.");
        }
        if (input.ItemId <= 0) {
            throw new InvalidOperationException("Choose a valid item.");
        }
        // If cancellation stops this wait, the exception escapes before the try, so Release is not
        // called for a slot that was never taken.
        await _gate.WaitAsync(cancellationToken);
        try {
            ProtectedFirebirdConnectionProfile profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
            await using FbConnection connection = new(BuildConnection(profile).ConnectionString);
            await connection.OpenAsync(cancellationToken);
            await using FbTransaction transaction = await WriteTransactionAsync(connection, cancellationToken);
            try {
                await EnsureSchemaAsync(connection, transaction, cancellationToken);
                // The department must exist inside this same transaction, so the insert cannot
                // point at a department removed just before.
                await EnsureDepartmentExistsAsync(connection, transaction, input.DepartmentId, cancellationToken);
                // TOITEM holds at most one button per item id. A second add is refused, and the
                // message names the department that already holds the item.
                FirebirdTouchListItemDocument? existing = await ReadOneAsync(connection, transaction, input.ItemId, cancellationToken);
                if (existing is not null) {
                    throw new InvalidOperationException($"This item is already assigned to touch list department {existing.DepartmentId}.");
                }
                FirebirdTouchListCatalogItem source = await ReadCatalogItemAsync(connection, transaction, input.ItemId, cancellationToken) ??
                    throw new InvalidOperationException("The selected ITEMS record no longer exists in Firebird.");
                // Copies the ITEMS values into a new document with trimmed text, button colour 0
                // and type 0. The INSERT below writes the same zeros as literals.
                FirebirdTouchListItemDocument created = CreateFromItem(input.DepartmentId, source);
                // CMD receives the item's barcode and CODMENU receives the department id, matching
                // how ReadRecord maps those columns back.
                await using FbCommand command = new(
                    "INSERT INTO TOITEM (IDMENU,DESCRIP,CMD,CODMENU,BTNCOLOR,IMG,TYPE) VALUES (@itemId,@description,@barcode,@departmentId,0,@image,0)",
                    connection,
                    transaction);
                command.Parameters.AddWithValue("@itemId", created.ItemId);
                command.Parameters.AddWithValue("@description", created.Description);
                command.Parameters.AddWithValue("@barcode", created.Barcode);
                command.Parameters.AddWithValue("@departmentId", created.DepartmentId);
                command.Parameters.AddWithValue("@image", created.Image);
                // Any affected-row count other than 1 is treated as failure, so the catch rolls
                // the insert back.
                if (await command.ExecuteNonQueryAsync(cancellationToken) != 1) {
                    throw new InvalidOperationException("Firebird did not add exactly one TOITEM record.");
                }
                // Reads the row back within the uncommitted transaction, so the returned document
                // and its checksum reflect what Firebird actually stored rather than the values
                // that were sent.
                FirebirdTouchListItemDocument verified = await ReadOneAsync(connection, transaction, input.ItemId, cancellationToken) ??
                    throw new InvalidOperationException("Firebird did not return the TOITEM record after saving.");
                await transaction.CommitAsync(cancellationToken);
                return verified;
            } catch {
                try {
                    await transaction.RollbackAsync(CancellationToken.None);
                } catch {
                }
                throw;
            }
        } finally {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(string? organizationId, string storeId, int itemId, FirebirdTouchListDeleteRequest input, CancellationToken cancellationToken = default) {
        if (itemId <= 0) {
            throw new InvalidOperationException("Choose a valid touch list item.");
        }
        await _gate.WaitAsync(cancellationToken);
        try {
            ProtectedFirebirdConnectionProfile profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
            await using FbConnection connection = new(BuildConnection(profile).ConnectionString);
            await connection.OpenAsync(cancellationToken);
            await using FbTransaction transaction = await WriteTransactionAsync(connection, cancellationToken);
            try {
                await EnsureSchemaAsync(connection, transaction, cancellationToken);
                FirebirdTouchListItemDocument current = await ReadOneAsync(connection, transaction, itemId, cancellationToken) ??
                    throw new InvalidOperationException("The selected TOITEM record no longer exists in Firebird.");
                // If ExpectedChecksum is blank the check is skipped and the row is deleted without
                // any comparison.
                EnsureNotChanged(current, input.ExpectedChecksum);
                await using FbCommand command = new("DELETE FROM TOITEM WHERE IDMENU=@itemId", connection, transaction);
                command.Parameters.AddWithValue("@itemId", itemId);
                // A count other than 1 aborts and rolls back, so a delete never commits silently
                // with no row removed.
                if (await command.ExecuteNonQueryAsync(cancellationToken) != 1) {
                    throw new InvalidOperationException("Firebird did not delete exactly one TOITEM record.");
                }
                await transaction.CommitAsync(cancellationToken);
            } catch {
                try {
                    await transaction.RollbackAsync(CancellationToken.None);
                } catch {
                }
                throw;
            }
        } finally {
            _gate.Release();
        }
    }
    /// <summary>
    /// Repeats the id checks because this internal method can be called without going through
    /// AddAsync. The checksum is computed over the document while its Checksum is still unset.
    /// </summary>
    internal static FirebirdTouchListItemDocument CreateFromItem(int departmentId, FirebirdTouchListCatalogItem item) {
        if (departmentId <= 0) {
            throw new InvalidOperationException("Choose a valid list department.");
        }
        if (item.Id <= 0) {
            throw new InvalidOperationException("Choose a valid item.");
        }
        FirebirdTouchListItemDocument value = new() {
            ItemId = item.Id,
            Description = item.Description.Trim(),
            Barcode = item.Barcode.Trim(),
            DepartmentId = departmentId,
            ButtonColor = 0,
            Image = item.Image.Trim(),
            Type = 0
        };
        return value with { Checksum = ComputeChecksum(value) };
    }

    internal static string ComputeChecksum(FirebirdTouchListItemDocument value) {
        // Checksum and ExpectedChecksum are blanked before serializing, so the hash depends only
        // on the row's data fields. Default serializer options are used, so renaming, adding or
        // reordering record properties changes every checksum.
        string json = JsonSerializer.Serialize(value with { Checksum = "", ExpectedChecksum = "" });
        // Produces 64 lowercase hex characters. EnsureNotChanged compares ordinally, so an
        // uppercase copy of the same hash would not match.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile) =>
        FirebirdCustomerSql.BuildConnection(profile, _options);

    /// <summary>
    /// Concurrency gives a snapshot, Read makes the transaction read-only, and NoWait makes a lock
    /// conflict fail at once instead of blocking.
    /// </summary>
    private static async Task<FbTransaction> ReadTransactionAsync(FbConnection connection, CancellationToken cancellationToken) => await connection.BeginTransactionAsync(new FbTransactionOptions {
        TransactionBehavior = FbTransactionBehavior.Concurrency |
            FbTransactionBehavior.Read |
            FbTransactionBehavior.NoWait
    }, cancellationToken);

    /// <summary>
    /// Same snapshot and NoWait behaviour as the read transaction, but writable. A concurrent
    /// conflicting update raises an error immediately, and the callers' catch blocks then roll
    /// back.
    /// </summary>
    private static async Task<FbTransaction> WriteTransactionAsync(FbConnection connection, CancellationToken cancellationToken) => await connection.BeginTransactionAsync(new FbTransactionOptions {
        TransactionBehavior = FbTransactionBehavior.Concurrency |
            FbTransactionBehavior.Write |
            FbTransactionBehavior.NoWait
    }, cancellationToken);

    /// <summary>
    /// Each call passes a table name and the columns this class reads or writes in that table.
    /// </summary>
    private static async Task EnsureSchemaAsync(FbConnection connection, FbTransaction transaction, CancellationToken cancellationToken) {
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "TOITEM", TouchColumns, cancellationToken);
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "DPTOLIST", DepartmentColumns, cancellationToken);
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "ITEMS", ItemColumns, cancellationToken);
    }

    private static async Task EnsureDepartmentExistsAsync(FbConnection connection, FbTransaction transaction, int departmentId, CancellationToken cancellationToken) {
        await using FbCommand command = new("SELECT FIRST 1 ID FROM DPTOLIST WHERE ID=@id", connection, transaction);
        command.Parameters.AddWithValue("@id", departmentId);
        // ExecuteScalarAsync yields null when no row matches, which is the only case treated as a
        // missing department.
        if (await command.ExecuteScalarAsync(cancellationToken) is null) {
            throw new InvalidOperationException("The selected DPTOLIST record no longer exists in Firebird.");
        }
    }

    private static async Task<FirebirdTouchListCatalogItem?> ReadCatalogItemAsync(
        FbConnection connection,
        FbTransaction transaction,
        int itemId,
        CancellationToken cancellationToken) {
        await using FbCommand command = new(
            "SELECT FIRST 1 ID,BARCODE,DESCRIP,IMAGE_PATH FROM ITEMS WHERE ID=@id",
            connection,
            transaction);
        command.Parameters.AddWithValue("@id", itemId);
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        // Returns null when no ITEMS row has this id. AddAsync turns that null into its error.
        return await reader.ReadAsync(cancellationToken) ? ReadCatalogItem(reader) : null;
    }

    private static async Task<FirebirdTouchListItemDocument?> ReadOneAsync(FbConnection connection, FbTransaction transaction, int itemId, CancellationToken cancellationToken) {
        // If several rows share an IDMENU, only the first one Firebird returns is used.
        await using FbCommand command = new("SELECT FIRST 1 " + Projection() + " FROM TOITEM WHERE IDMENU=@itemId", connection, transaction);
        command.Parameters.AddWithValue("@itemId", itemId);
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        return await reader.ReadAsync(cancellationToken) ? ReadRecord(reader) : null;
    }

    /// <summary>
    /// CMD is read as Barcode and CODMENU as DepartmentId. The checksum is computed the same way
    /// here as in ReadAsync, so a value handed to a client can later be compared in DeleteAsync.
    /// </summary>
    private static FirebirdTouchListItemDocument ReadRecord(System.Data.Common.DbDataReader reader) {
        FirebirdTouchListItemDocument value = new() {
            ItemId = Integer(reader, "IDMENU"),
            Description = Text(reader, "DESCRIP"),
            Barcode = Text(reader, "CMD"),
            DepartmentId = Integer(reader, "CODMENU"),
            ButtonColor = Integer(reader, "BTNCOLOR"),
            Image = Text(reader, "IMG"),
            Type = Integer(reader, "TYPE")
        };
        return value with { Checksum = ComputeChecksum(value) };
    }

    /// <summary>
    /// Values are passed positionally in the order ID, BARCODE, DESCRIP, IMAGE_PATH, which must
    /// match the record's constructor order.
    /// </summary>
    private static FirebirdTouchListCatalogItem ReadCatalogItem(System.Data.Common.DbDataReader reader) => new(
        Integer(reader, "ID"),
        Text(reader, "BARCODE"),
        Text(reader, "DESCRIP"),
        Text(reader, "IMAGE_PATH"));

    private static void EnsureNotChanged(FirebirdTouchListItemDocument current, string? expectedChecksum) {
        // The expected value is trimmed before an ordinal, case-sensitive comparison. A non-blank
        // value that differs from the current row's checksum blocks the write.
        if (!string.IsNullOrWhiteSpace(expectedChecksum) && !string.Equals(current.Checksum, expectedChecksum.Trim(), StringComparison.Ordinal)) {
            throw new InvalidOperationException("The TOITEM record changed in Firebird. Reopen it before continuing.");
        }
    }

    /// <summary>
    /// NULL reads as 0. Other values go through Convert.ToInt32 with the invariant culture, so a
    /// numeric string such as "12" also converts.
    /// </summary>
    private static int Integer(System.Data.Common.DbDataReader reader, string name) => reader.IsDBNull(reader.GetOrdinal(name)) ? 0 : Convert.ToInt32(reader[name], CultureInfo.InvariantCulture);
    /// <summary>
    /// NULL reads as "", and text is trimmed, so trailing CHAR padding never reaches the documents
    /// or their checksums.
    /// </summary>
    private static string Text(System.Data.Common.DbDataReader reader, string name) => reader.IsDBNull(reader.GetOrdinal(name)) ? "" : Convert.ToString(reader[name], CultureInfo.InvariantCulture)?.Trim() ?? "";
}

/// <summary>
/// Result of ReadAsync, holding the department list and the button list, each capped at 10000 rows.
/// </summary>
public sealed record FirebirdTouchListResult(IReadOnlyList<FirebirdTouchListDepartment> Departments, IReadOnlyList<FirebirdTouchListItemDocument> Records);
public sealed record FirebirdTouchListDepartment(int Id, string Description);
