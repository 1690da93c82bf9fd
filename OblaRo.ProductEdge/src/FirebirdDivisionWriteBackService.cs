/*
 * Pushes queued division edits into the Firebird SELECTION table, using one Firebird transaction
 * for each queued item. FlushAsync reads the queue, can narrow it to one record, and hands each
 * lease to ApplyAsync. It then stores the returned checksum, acknowledges the lease and marks the
 * write-back verified. ApplyAsync reads the current row and checks its checksum against the one
 * the item expected. It then deletes, restores, inserts or updates the row and reads it back
 * before committing. Conflicts and other errors are counted and logged, so the remaining items are
 * still processed.
 */
using System.Data.Common;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class FirebirdDivisionWriteBackService(
    FirebirdConnectionProfileStore profiles,
    FirebirdDivisionRepository repository,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    private readonly FirebirdConnectionProfileStore _profiles = profiles;
    private readonly FirebirdDivisionRepository _repository = repository;
    private readonly EdgeDatabase _database = database;
    /// <summary>
    /// The options value is read once, at construction.
    /// </summary>
    private readonly EdgeOptions _options = options.Value;

    /// <summary>
    /// Returns counts of applied, conflicting and failed items. Failed items are left in the queue,
    /// so a later call retries them.
    /// </summary>
    public async Task<FirebirdDivisionWriteBackResult> FlushAsync(
        string organizationId,
        string storeId,
        FirebirdDivisionMapping mapping,
        string? recordId = null,
        CancellationToken cancellationToken = default)
    {
        // Several statements name SELECTION, ID and DESCRIP directly rather than using the
        // mapping, so any other mapping would update a different table from the one it reads.
        if (!string.Equals(mapping.SourceTable, "SELECTION", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Division write-back requires the verified SELECTION mapping.");
        // Without approval the mapping only mirrors: queued edits stay queued and nothing is written.
        if (!mapping.WriteBackApproved) return new(0, 0, 0);
        var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var queue = await _repository.ReadQueueAsync(storeId, cancellationToken);
        // Narrowing happens after the full queue is read. An unknown recordId simply gives an
        // empty loop and a (0, 0, 0) result.
        if (!string.IsNullOrWhiteSpace(recordId))
            queue = [.. queue.Where(item => item.Item1.RecordId == recordId)];
        var applied = 0;
        var conflicts = 0;
        var failed = 0;
        foreach (var lease in queue)
        {
            try
            {
                var balanceChecksum = await ApplyAsync(profile, mapping, lease.Item1, cancellationToken);
                // The checksum is stored before the acknowledgement. When AcknowledgeAsync returns
                // false, the item is neither counted as applied nor marked verified.
                await _repository.MarkSynchronizedAsync(storeId, lease.Item1.RecordId, balanceChecksum, cancellationToken);
                if (await _repository.AcknowledgeAsync(lease.Item1, lease.Item2, cancellationToken))
                {
                    applied++;
                    await _database.MarkFirebirdWriteBackVerifiedAsync("divisions", storeId, lease.Item1.RecordId, cancellationToken);
                }
            }
            catch (FirebirdDivisionWriteConflictException conflict)
            {
                conflicts++;
                await _database.WriteLogAsync("Warning", "Firebird", conflict.Message, lease.Item1.RecordId);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                failed++;
                await _database.WriteLogAsync("Error", "Firebird", "SELECTION write-back remains queued: " + error.Message, lease.Item1.RecordId);
            }
        }
        return new FirebirdDivisionWriteBackResult(applied, conflicts, failed);
    }

    /// <summary>
    /// Returns the checksum that FlushAsync stores for the record after the transaction commits.
    /// </summary>
    private async Task<string> ApplyAsync(
        ProtectedFirebirdConnectionProfile profile,
        FirebirdDivisionMapping mapping,
        FirebirdDivisionWriteBackItem item,
        CancellationToken cancellationToken)
    {
        var payload = ParsePayload(item.PayloadJson);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Concurrency gives the transaction a snapshot view. NoWait makes a lock conflict raise at
        // once instead of blocking, and that error is then counted as failed rather than as a
        // conflict.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait
        }, cancellationToken);
        try
        {
            var current = await ReadCurrentAsync(connection, transaction, mapping, payload.Code, cancellationToken);
            // A delete of a row that is already missing or soft-deleted still commits and
            // succeeds, so repeating it is harmless.
            if (item.Action == "delete")
            {
                if (current is not null)
                {
                    EnsureExpected(item.ExpectedSourceChecksum, current.Value.Checksum, "SELECTION changed locally before this delete.");
                    await FirebirdSoftDelete.MarkAsync(connection, transaction, "SELECTION", payload.Code, cancellationToken);
                    var deleted = await ReadCurrentAsync(connection, transaction, mapping, payload.Code, cancellationToken);
                    if (deleted is not null)
                        throw new InvalidOperationException("Firebird still returned the SELECTION row after deletion.");
                }
                await transaction.CommitAsync(cancellationToken);
                // The returned checksum depends only on the code: for code 7 it hashes
                // "deleted|7".
                return Sha256($"deleted|{payload.Code}");
            }
            var targetChecksum = ComputeChecksum(payload);
            // A row that already matches is accepted before the expected checksum is checked, so a
            // retried update that landed earlier still succeeds.
            if (current?.Checksum == targetChecksum)
            {
                await transaction.CommitAsync(cancellationToken);
                return targetChecksum;
            }
            if (current is not null)
                EnsureExpected(item.ExpectedSourceChecksum, current.Value.Checksum, "SELECTION changed locally before this update.");
            // Runs inside the same transaction. It rejects any other ID whose description matches
            // after trimming and upper-casing.
            await EnsureUniqueAsync(connection, transaction, payload, cancellationToken);
            if (current is null)
            {
                await ExecuteAsync(
                    connection,
                    transaction,
                    // A soft-deleted row still holds this code, so it is restored instead of inserted.
                    await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "SELECTION", payload.Code, cancellationToken)
                        ? $"UPDATE {Quote(mapping.SourceTable)} SET {Quote(mapping.DescriptionColumn)}=@name,\"DELETED\"=0 WHERE {Quote(mapping.SourceKeyColumn)}=@id"
                        : $"INSERT INTO {Quote(mapping.SourceTable)} ({Quote(mapping.SourceKeyColumn)},{Quote(mapping.DescriptionColumn)}) VALUES (@id,@name)",
                    [("@id", payload.Code), ("@name", payload.Name)],
                    cancellationToken);
            }
            else
            {
                await ExecuteAsync(
                    connection,
                    transaction,
                    $"UPDATE {Quote(mapping.SourceTable)} SET {Quote(mapping.DescriptionColumn)}=@name WHERE {Quote(mapping.SourceKeyColumn)}=@id",
                    [("@name", payload.Name), ("@id", payload.Code)],
                    cancellationToken);
            }
            // The row is read back in the same transaction and compared with the target checksum.
            // This catches a write that stored different values than were sent.
            var verified = await ReadCurrentAsync(connection, transaction, mapping, payload.Code, cancellationToken)
                ?? throw new InvalidOperationException("SELECTION verification did not return the saved row.");
            if (verified.Checksum != targetChecksum)
                throw new InvalidOperationException("SELECTION verification did not match the requested values.");
            await transaction.CommitAsync(cancellationToken);
            return targetChecksum;
        }
        catch
        {
            // CancellationToken.None lets the rollback run even after the caller's token fired. A
            // rollback error is swallowed so that the original exception is the one rethrown.
            try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    private static async Task EnsureUniqueAsync(
        FbConnection connection, FbTransaction transaction, DivisionPayload payload, CancellationToken cancellationToken)
    {
        // The table and column names here are fixed and do not come from the mapping.
        await using var command = new FbCommand(
            "SELECT FIRST 1 ID FROM SELECTION WHERE UPPER(TRIM(DESCRIP))=UPPER(TRIM(@name)) AND ID<>@id", connection, transaction);
        command.Parameters.AddWithValue("@name", payload.Name);
        command.Parameters.AddWithValue("@id", payload.Code);
        if (await command.ExecuteScalarAsync(cancellationToken) is not null)
            throw new InvalidOperationException("This division description already exists.");
    }

    private static void EnsureExpected(string expected, string current, string message)
    {
        // A blank expected checksum turns the conflict check off. Any other mismatch raises the
        // conflict exception, which FlushAsync counts separately.
        if (!string.IsNullOrWhiteSpace(expected) && expected != current)
            throw new FirebirdDivisionWriteConflictException(message);
    }

    /// <summary>
    /// Returns null both when no row has the ID and when the row is soft-deleted. The soft-delete
    /// check runs first, so a deleted row is never read.
    /// </summary>
    private static async Task<(DivisionPayload Payload, string Checksum)?> ReadCurrentAsync(
        FbConnection connection,
        FbTransaction transaction,
        FirebirdDivisionMapping mapping,
        int id,
        CancellationToken cancellationToken)
    {
        if (await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "SELECTION", id, cancellationToken))
            return null;
        await using var command = new FbCommand(
            $"SELECT {Quote(mapping.SourceKeyColumn)},{Quote(mapping.DescriptionColumn)} FROM {Quote(mapping.SourceTable)} WHERE {Quote(mapping.SourceKeyColumn)}=@id",
            connection,
            transaction);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        var payload = ReadPayload(reader);
        return (payload, ComputeChecksum(payload));
    }

    private static async Task ExecuteAsync(
        FbConnection connection,
        FbTransaction transaction,
        string sql,
        IReadOnlyList<(string Name, object Value)> values,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(sql, connection, transaction);
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        // Zero rows (for example, a key that vanished) and several rows (a non-unique key) both
        // throw, and the surrounding catch then rolls back.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidOperationException("SELECTION write-back did not affect exactly one row.");
    }

    /// <summary>
    /// Pooling is off, so each ApplyAsync call opens and closes a fresh physical connection.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile) => new()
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
        CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600),
        ServerType = FbServerType.Default
    };

    /// <summary>
    /// Gives callers the same checksum that ApplyAsync returns for an insert or update of this
    /// JSON, because it uses the same parsing and normalisation.
    /// </summary>
    public static string ComputePayloadChecksum(string payloadJson)
        => ComputeChecksum(ParsePayload(payloadJson));

    /// <summary>
    /// For code 12 and name "NORTH", this hashes the text "12|NORTH".
    /// </summary>
    internal static string ComputeChecksum(DivisionPayload value)
        => Sha256($"{value.Code}|{value.Name}");

    /// <summary>
    /// Invalid JSON makes JsonDocument.Parse throw. The name is trimmed, limited to 25 characters
    /// and upper-cased with the invariant culture.
    /// </summary>
    internal static DivisionPayload ParsePayload(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var code = ReadInteger(root, "code");
        var name = ReadText(root, "name", 25);
        return new DivisionPayload(code, name.ToUpperInvariant());
    }

    /// <summary>
    /// Column 0 must hold the key and column 1 the description. A null description becomes an empty
    /// string, and the text is trimmed but not upper-cased.
    /// </summary>
    internal static DivisionPayload ReadPayload(DbDataReader reader)
    {
        var code = Convert.ToInt32(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
        var name = reader.IsDBNull(1) ? "" :
            Convert.ToString(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
        return new DivisionPayload(code, name);
    }

    /// <summary>
    /// Accepts a JSON integer or a string holding one, so 5 and "5" both give 5. Anything outside
    /// the Int32 range is rejected.
    /// </summary>
    private static int ReadInteger(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            throw new InvalidOperationException($"Division field {name} is required.");
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            return number;
        if (value.ValueKind == JsonValueKind.String && int.TryParse(
            value.GetString(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out number))
            return number;
        throw new InvalidOperationException($"Division field {name} must be a whole number.");
    }

    private static string ReadText(JsonElement root, string name, int maximumLength)
    {
        // A missing property and a non-string value both produce the "required" message.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException($"Division field {name} is required.");
        var text = value.GetString()?.Trim() ?? "";
        // Whitespace-only text trims to nothing and gets the description message, whichever field
        // was asked for.
        if (text.Length == 0) throw new InvalidOperationException("Division description is required.");
        // The length is measured after trimming, so 26 visible characters are rejected even if the
        // raw value had spaces around them.
        if (text.Length > maximumLength)
            throw new InvalidOperationException($"Division field {name} is too long.");
        return text;
    }

    /// <summary>
    /// Embedded double quotes are doubled: a"b becomes "a""b". A quoted identifier in Firebird
    /// matches case exactly.
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    /// <summary>
    /// Produces 64 lowercase hexadecimal characters from the UTF-8 bytes of the text.
    /// </summary>
    private static string Sha256(string value)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    internal sealed record DivisionPayload(int Code, string Name);
}

/// <summary>
/// Raised only when the expected checksum differs from the current row. FlushAsync logs it as a
/// Warning instead of an Error.
/// </summary>
public sealed class FirebirdDivisionWriteConflictException(string message) : InvalidOperationException(message);
