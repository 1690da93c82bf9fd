/*
 * Pushes a store's queued group changes into the Firebird FAMILY table and reports how many were
 * applied, hit a conflict or failed. FlushAsync loads the store's connection profile and leased
 * queue items, and calls ApplyAsync for each item in its own transaction. ApplyAsync reads the
 * current row and compares its checksum with the item's expected one to catch conflicting edits.
 * It then inserts, restores, updates or soft-deletes the row and re-reads it to confirm the write.
 * Checksums are SHA-256 over code and name, so payloads and rows compare by those two values
 * alone.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge;
public sealed class FirebirdGroupWriteBackService
{
    private FirebirdConnectionProfileStore profiles;

    private FirebirdGroupRepository repository;

    private EdgeDatabase database;

    private readonly EdgeOptions _options;

    public FirebirdGroupWriteBackService(FirebirdConnectionProfileStore profiles, FirebirdGroupRepository repository, EdgeDatabase database, IOptions<EdgeOptions> options)
    {
        this.profiles = profiles;
        this.repository = repository;
        this.database = database;
        _options = options.Value;
    }

    /// <summary>
    /// Only a mapping whose source table is FAMILY is accepted. When recordId is given, the whole
    /// queue is still read and then narrowed to matching items.
    /// </summary>
    public async Task<FirebirdGroupWriteBackResult> FlushAsync(string organizationId, string storeId, FirebirdGroupMapping mapping, string? recordId = null, CancellationToken cancellationToken = default)
    {
        if (!string.Equals(mapping.SourceTable, "FAMILY", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Group write-back requires the verified FAMILY mapping.");
        }

        ProtectedFirebirdConnectionProfile profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        // Each item comes with the lease token that AcknowledgeAsync needs later to remove it from
        // the queue.
        IReadOnlyList<(FirebirdGroupWriteBackItem Item, string LeaseToken)> leases = await repository.ReadQueueAsync(storeId, cancellationToken);
        if (!string.IsNullOrWhiteSpace(recordId))
        {
            leases = [.. leases.Where(item => item.Item.RecordId == recordId)];
        }

        int applied = 0;
        int conflicts = 0;
        int failed = 0;
        foreach ((FirebirdGroupWriteBackItem item, string leaseToken) in leases)
        {
            try
            {
                string checksum = await ApplyAsync(profile, mapping, item, cancellationToken);
                await repository.MarkSynchronizedAsync(storeId, item.RecordId, checksum, cancellationToken);
                // If acknowledgement returns false, the item counts toward none of the three
                // totals and is not marked verified, even though the synchronized checksum was
                // already stored.
                if (await repository.AcknowledgeAsync(item, leaseToken, cancellationToken))
                {
                    applied++;
                    await database.MarkFirebirdWriteBackVerifiedAsync("groups", storeId, item.RecordId, cancellationToken);
                }
            }
            catch (FirebirdGroupWriteConflictException error)
            {
                conflicts++;
                await database.WriteLogAsync("Warning", "Firebird", error.Message, item.RecordId);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                failed++;
                await database.WriteLogAsync("Error", "Firebird", $"FAMILY write-back remains queued: {error.Message}", item.RecordId);
            }
        }

        return new FirebirdGroupWriteBackResult(applied, conflicts, failed);
    }

    private async Task<string> ApplyAsync(ProtectedFirebirdConnectionProfile profile, FirebirdGroupMapping mapping, FirebirdGroupWriteBackItem item, CancellationToken cancellationToken)
    {
        GroupPayload payload = ParsePayload(item.PayloadJson);
        await using FbConnection connection = new(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // NoWait makes a Firebird lock conflict raise an error at once rather than block. That
        // error reaches FlushAsync's general catch and counts as a failure.
        await using FbTransaction transaction = await connection.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write }, cancellationToken);
        try
        {
            (GroupPayload Payload, string Checksum)? current = await ReadCurrentAsync(connection, transaction, mapping, payload.Code, cancellationToken);
            // A delete of a row that is absent or already soft-deleted skips the conflict check
            // and just commits. Either way the returned checksum is Sha256 of "deleted|code", e.g.
            // "deleted|7".
            if (item.Action == "delete")
            {
                if (current is not null)
                {
                    EnsureExpected(item.ExpectedSourceChecksum, current.Value.Checksum, "FAMILY changed locally before this delete.");
                    await FirebirdSoftDelete.MarkAsync(connection, transaction, "FAMILY", payload.Code, cancellationToken);
                    (GroupPayload Payload, string Checksum)? afterDelete = await ReadCurrentAsync(connection, transaction, mapping, payload.Code, cancellationToken);
                    if (afterDelete is not null)
                    {
                        throw new InvalidOperationException("Firebird still returned the FAMILY row after deletion.");
                    }
                }

                await transaction.CommitAsync(cancellationToken);
                return Sha256($"deleted|{payload.Code}");
            }

            string targetChecksum = ComputeChecksum(payload);
            // When the row already holds the requested values, nothing is written and the
            // expected-checksum check is skipped. If there is no current row, the null checksum
            // never matches, so the method goes on.
            if (current?.Checksum == targetChecksum)
            {
                await transaction.CommitAsync(cancellationToken);
                return targetChecksum;
            }

            // The conflict check applies only to an existing row; the insert and restore paths
            // have no expected state to compare.
            if (current is not null)
            {
                EnsureExpected(item.ExpectedSourceChecksum, current.Value.Checksum, "FAMILY changed locally before this update.");
            }

            // This runs before any write, so a duplicate description aborts the item with nothing
            // changed.
            await EnsureUniqueAsync(connection, transaction, payload, cancellationToken);
            if (current is null)
            {
                // A soft-deleted row still holds this code, so it is restored instead of inserted.
                await ExecuteAsync(connection, transaction, await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "FAMILY", payload.Code, cancellationToken) ? $"UPDATE {Quote(mapping.SourceTable)} SET {Quote(mapping.DescriptionColumn)}=@name,\"DELETED\"=0 WHERE {Quote(mapping.SourceKeyColumn)}=@id" : $"INSERT INTO {Quote(mapping.SourceTable)} ({Quote(mapping.SourceKeyColumn)},{Quote(mapping.DescriptionColumn)}) VALUES (@id,@name)", [("@id", payload.Code), ("@name", payload.Name)], cancellationToken);
            }
            else
            {
                await ExecuteAsync(connection, transaction, $"UPDATE {Quote(mapping.SourceTable)} SET {Quote(mapping.DescriptionColumn)}=@name WHERE {Quote(mapping.SourceKeyColumn)}=@id", [("@name", payload.Name), ("@id", payload.Code)], cancellationToken);
            }

            (GroupPayload Payload, string Checksum) saved = await ReadCurrentAsync(connection, transaction, mapping, payload.Code, cancellationToken) ?? throw new InvalidOperationException("FAMILY verification did not return the saved row.");
            // The saved name is read back trimmed but not upper-cased, while the target uses the
            // upper-cased payload name. Any difference in how the database stores the text fails
            // verification and rolls back.
            if (saved.Checksum != targetChecksum)
            {
                throw new InvalidOperationException("FAMILY verification did not match the requested values.");
            }

            await transaction.CommitAsync(cancellationToken);
            return targetChecksum;
        }
        catch
        {
            // Rollback uses CancellationToken.None so a cancelled token cannot stop it. Rollback
            // errors are swallowed so the original exception is rethrown.
            try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    private static async Task EnsureUniqueAsync(FbConnection connection, FbTransaction transaction, GroupPayload payload, CancellationToken cancellationToken)
    {
        // Descriptions are compared trimmed and case-insensitively, and the row with the same ID
        // is excluded. ExecuteScalarAsync yields null when no other row matches.
        await using FbCommand command = new("SELECT FIRST 1 ID FROM FAMILY WHERE UPPER(TRIM(DESCRIP))=UPPER(TRIM(@name)) AND ID<>@id", connection, transaction);
        command.Parameters.AddWithValue("@name", payload.Name);
        command.Parameters.AddWithValue("@id", payload.Code);
        if (await command.ExecuteScalarAsync(cancellationToken) is not null)
        {
            throw new InvalidOperationException("This group description already exists.");
        }
    }

    /// <summary>
    /// A blank expected checksum disables conflict detection, so the write overwrites whatever is
    /// current.
    /// </summary>
    private static void EnsureExpected(string expected, string current, string message)
    {
        if (!string.IsNullOrWhiteSpace(expected) && expected != current)
        {
            throw new FirebirdGroupWriteConflictException(message);
        }
    }

    /// <summary>
    /// Returns null for a soft-deleted row as well as a missing one. Callers therefore treat
    /// soft-deleted codes as absent, which is why the write path checks IsDeletedAsync again to
    /// decide between restoring and inserting.
    /// </summary>
    private static async Task<(GroupPayload Payload, string Checksum)?> ReadCurrentAsync(FbConnection connection, FbTransaction transaction, FirebirdGroupMapping mapping, int id, CancellationToken cancellationToken)
    {
        if (await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "FAMILY", id, cancellationToken))
        {
            return null;
        }

        await using FbCommand command = new($"SELECT {Quote(mapping.SourceKeyColumn)},{Quote(mapping.DescriptionColumn)} FROM {Quote(mapping.SourceTable)} WHERE {Quote(mapping.SourceKeyColumn)}=@id", connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        GroupPayload payload = ReadPayload(reader);
        // The checksum is computed from the trimmed stored values that ReadPayload returns.
        return (payload, ComputeChecksum(payload));
    }

    /// <summary>
    /// Exactly one affected row is required. Zero, for a row removed in the meantime, or more than
    /// one throws, and ApplyAsync then rolls the transaction back.
    /// </summary>
    private static async Task ExecuteAsync(FbConnection connection, FbTransaction transaction, string sql, IReadOnlyList<(string Name, object Value)> values, CancellationToken cancellationToken)
    {
        await using FbCommand command = new(sql, connection, transaction);
        foreach ((string name, object value) in values) command.Parameters.AddWithValue(name, value);
        int affected = await command.ExecuteNonQueryAsync(cancellationToken);
        if (affected != 1)
        {
            throw new InvalidOperationException("FAMILY write-back did not affect exactly one row.");
        }
    }

    /// <summary>
    /// Pooling is off, so each item opens and closes its own physical connection.
    /// NoDatabaseTriggers suppresses database-level triggers for the session. The command timeout
    /// is clamped to 5–600 seconds: 0 becomes 5 and 1000 becomes 600.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile)
    {
        return new FbConnectionStringBuilder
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
    }

    /// <summary>
    /// Lets callers compute, from raw queue JSON, the same checksum that ApplyAsync writes and
    /// verifies against.
    /// </summary>
    public static string ComputePayloadChecksum(string payloadJson)
    {
        return ComputeChecksum(ParsePayload(payloadJson));
    }

    internal static string ComputeChecksum(GroupPayload value)
    {
        // Code 12 with name "TOOLS" hashes the string "12|TOOLS".
        return Sha256($"{value.Code}|{value.Name}");
    }

    internal static GroupPayload ParsePayload(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        // The name is trimmed and checked against the 25-character limit before upper-casing.
        // Payload checksums therefore always use the upper-case form.
        return new GroupPayload(ReadInteger(root, "code"), ReadText(root, "name", 25).ToUpperInvariant());
    }

    internal static GroupPayload ReadPayload(System.Data.Common.DbDataReader reader)
    {
        // A database NULL in the description column becomes an empty name rather than an error.
        int code = Convert.ToInt32(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
        string name = reader.IsDBNull(1)
            ? ""
            : Convert.ToString(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
        return new GroupPayload(code, name);
    }

    private static int ReadInteger(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement element)) throw new InvalidOperationException($"Group field {name} is required.");
        // Both 42 and "42" are accepted. Values such as 4.5, "abc" or numbers beyond Int32 range
        // fall through to the error.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out int value)) return value;
        if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out value)) return value;
        throw new InvalidOperationException($"Group field {name} must be a whole number.");
    }

    private static string ReadText(JsonElement root, string name, int maximumLength)
    {
        // A missing property or a non-string value such as a number or null gets the "required"
        // error. A whitespace-only string is caught separately below.
        if (!root.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.String) throw new InvalidOperationException($"Group field {name} is required.");
        string value = element.GetString()?.Trim() ?? "";
        if (value.Length == 0)
        {
            throw new InvalidOperationException("Group description is required.");
        }

        // The limit counts characters after trimming, so a 26-character name is rejected while
        // padded shorter names pass.
        if (value.Length > maximumLength)
        {
            throw new InvalidOperationException($"Group field {name} is too long.");
        }

        return value;
    }
    /// <summary>
    /// Embedded double quotes are doubled, so ab"c becomes "ab""c", which keeps mapped names as
    /// single identifiers in the generated SQL.
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    /// <summary>
    /// Produces 64 lowercase hex characters over the UTF-8 bytes.
    /// </summary>
    private static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    internal sealed record GroupPayload(int Code, string Name);
}

/// <summary>
/// A dedicated subtype lets FlushAsync count a checksum mismatch as a conflict and log it as a
/// warning, separate from other InvalidOperationException failures.
/// </summary>
public sealed class FirebirdGroupWriteConflictException(string message) : InvalidOperationException(message);
