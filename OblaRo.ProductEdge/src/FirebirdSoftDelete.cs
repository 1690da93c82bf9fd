/*
 * Soft-deletes rows in a fixed set of Firebird tables by setting a DELETED flag instead of
 * removing them. ArchiveAsync is the entry point: it opens its own connection and transaction,
 * returns early if the row is already flagged, compares a checksum read by the caller's delegate
 * with the expected one, and adds an extra guard for EMPLOYEE. It then calls MarkAsync, which
 * flags the row and records it in GP_SOFT_DELETE before the single commit. Table names are checked
 * against the values of Entities before being spliced into SQL, and a table without a DELETED
 * column is treated as never deleted.
 */
namespace OblaRo.ProductEdge;
using FirebirdSql.Data.FirebirdClient;

internal static class FirebirdSoftDelete
{
    /// <summary>
    /// Table names are concatenated into SQL text elsewhere, so only the exact upper-case values of
    /// Entities, such as "ITEMS", pass; the lower-case keys such as "items" are rejected.
    /// </summary>
    internal static void ValidateTable(string table)
    {
        if (!Entities.Values.Contains(table, StringComparer.Ordinal)) throw new InvalidOperationException("This maintenance is outside the approved archive scope.");
    }
    internal static string UpdateSql(string table)
    {
        ValidateTable(table);
        // The COALESCE condition makes a second run on an already flagged row affect zero rows,
        // which MarkAsync reports as a changed record.
        return "UPDATE \"" + table + "\" SET \"DELETED\"=1 WHERE ID=@id AND COALESCE(\"DELETED\",0)=0";
    }
    internal static async Task<bool> HasColumnAsync(FbConnection db, FbTransaction tx, string table, CancellationToken ct)
    {
        ValidateTable(table);
        await using var command = new FbCommand("SELECT COUNT(*) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME=@table AND RDB$FIELD_NAME='DELETED'", db, tx);
        command.Parameters.AddWithValue("@table", table);
        object? v = await command.ExecuteScalarAsync(ct);
        // Only a count of exactly one counts as present; zero means the table has no DELETED
        // column.
        return Convert.ToInt32(v) == 1;
    }
    internal static async Task<bool> IsDeletedAsync(FbConnection db, FbTransaction tx, string table, int id, CancellationToken ct)
    {
        // The table check runs inside HasColumnAsync before the name is concatenated into the
        // query below.
        if (!await HasColumnAsync(db, tx, table, ct)) return false;
        await using var command = new FbCommand("SELECT \"DELETED\" FROM \"" + table + "\" WHERE ID=@id", db, tx);
        command.Parameters.AddWithValue("@id", id);
        object? v = await command.ExecuteScalarAsync(ct);
        // A missing row and a NULL flag both read as not deleted.
        return v is not null && v is not DBNull && Convert.ToInt32(v) == 1;
    }
    internal static async Task MarkAsync(FbConnection db, FbTransaction tx, string table, int id, CancellationToken ct)
    {
        ValidateTable(table);
        if (id <= 0) throw new InvalidOperationException("Invalid archive identity.");
        if (!await HasColumnAsync(db, tx, table, ct)) throw new InvalidOperationException("Archive support must be installed on the server and POS before removing this record. Nothing was deleted.");
        await using var update = new FbCommand(UpdateSql(table), db, tx);
        update.Parameters.AddWithValue("@id", id);
        int rows = await update.ExecuteNonQueryAsync(ct);
        // Zero rows means the record is gone or was already flagged by another transaction.
        if (rows != 1) throw new InvalidOperationException("The selected record changed. Reopen it before removing it.");
        // The log row shares the transaction with the flag, so both commit together or neither
        // does. A record restored after an earlier delete reuses its log row.
        await using var pending = new FbCommand("UPDATE OR INSERT INTO GP_SOFT_DELETE (SOURCE, RECORD_ID, LOGGED) VALUES (@source,@id,0) MATCHING (SOURCE, RECORD_ID)", db, tx);
        pending.Parameters.AddWithValue("@source", table);
        pending.Parameters.AddWithValue("@id", id);
        await pending.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Keys are outward-facing names; ValidateTable checks only the values.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string,string> Entities = new Dictionary<string,string>(StringComparer.Ordinal) { ["items"]="ITEMS", ["departments"]="DPTO", ["sections"]="SECTION", ["categories"]="CATEGORY", ["groups"]="FAMILY", ["divisions"]="SELECTION", ["vendors"]="VENDOR", ["stations"]="STATION", ["employees"]="EMPLOYEE" };
    internal static async Task<string> PredicateAsync(FbConnection db, FbTransaction tx, string table, string alias, CancellationToken ct)
    {
        // An empty alias yields an unqualified column; for alias "i" the result is
        // COALESCE(i."DELETED",0)=0.
        if (alias.Length > 0 && alias.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '_')) throw new ArgumentException("Invalid alias.");
        bool hasFlag = await HasColumnAsync(db, tx, table, ct);
        // "1=1" keeps the clause valid to AND into a query when the table has no flag column.
        return hasFlag ? "COALESCE(" + (alias.Length == 0 ? "" : alias + ".") + "\"DELETED\",0)=0" : "1=1";
    }
    internal static async Task ArchiveAsync(ProtectedFirebirdConnectionProfile profile, string table, int id, string expectedChecksum, Func<FbConnection, FbTransaction, Task<string?>> readChecksum, CancellationToken ct)
    {
        ValidateTable(table);
        if (id <= 0 || string.IsNullOrWhiteSpace(expectedChecksum)) throw new InvalidOperationException("Reopen the record before removing it.");
        // Database triggers are disabled and pooling is off for this connection, with a 5-second
        // connect and 10-second command timeout.
        await using var db = new FbConnection(new FbConnectionStringBuilder { Database = profile.Database, DataSource = profile.Host, Port = profile.Port, UserID = profile.User, Password = profile.Password, Charset = profile.Charset, NoDatabaseTriggers = true, Pooling = false, ConnectionTimeout = 5, CommandTimeout = 10 }.ToString());
        await db.OpenAsync(ct);
        // Concurrency gives the transaction a snapshot of the data, and NoWait makes a lock
        // conflict fail at once rather than block.
        await using var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait });
        // An already archived record counts as success; the method returns without committing.
        if (await IsDeletedAsync(db, tx, table, id, ct)) return;
        // The delegate reads inside the same transaction, so the checksum comparison and the
        // update see the same snapshot.
        string? current = await readChecksum(db, tx);
        if (current is null || current != expectedChecksum) throw new InvalidOperationException("The record changed. Reopen it before removing it.");
        if (table == "EMPLOYEE")
        {
            string predicate = await PredicateAsync(db, tx, table, "", ct);
            // Excludes the target and rows already flagged; if no other employee with both
            // BACKOFFICE and MAN07 set to 1 remains, the delete is refused.
            await using var guard = new FbCommand("SELECT COUNT(*) FROM EMPLOYEE WHERE ID<>@id AND BACKOFFICE=1 AND MAN07=1 AND " + predicate, db, tx);
            guard.Parameters.AddWithValue("@id", id);
            object? count = await guard.ExecuteScalarAsync(ct);
            if (Convert.ToInt32(count) == 0) throw new InvalidOperationException("Keep at least one active employee who can manage employees.");
        }
        await MarkAsync(db, tx, table, id, ct);
        await tx.CommitAsync(ct);
    }
}
/// <summary>
/// Carries the id and checksum that ArchiveAsync requires; ArchiveAsync rejects an id of zero or
/// less and a blank checksum.
/// </summary>
public sealed record FirebirdArchiveRequest(int Id, string ExpectedChecksum);
