/*
 * Pushes queued category edits from the edge store back into a Firebird CATEGORY table and counts
 * how many were applied, hit a conflict or failed. FlushAsync reads the store's queue, can narrow
 * it to one record, and passes each item to ApplyAsync. ApplyAsync opens its own connection and
 * NOWAIT concurrency transaction, checks the row's current checksum against the item's expected
 * one, then inserts, restores, updates or soft-deletes the row and rereads it before committing.
 * An item is marked synchronized and acknowledged only after that commit succeeds. Checksums are
 * SHA-256 hashes of the code and the trimmed, upper-cased name, so JSON payloads and database rows
 * are compared in the same form.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Marks a stale expected checksum, which FlushAsync counts as a conflict instead of a failure.
/// </summary>
public sealed class FirebirdCategoryWriteConflictException : InvalidOperationException
{
    public FirebirdCategoryWriteConflictException(string message) : base(message) { }
}

public sealed class FirebirdCategoryWriteBackService
{
    private FirebirdConnectionProfileStore _profiles;
    private FirebirdCategoryRepository _repository;
    private EdgeDatabase _database;
    private readonly EdgeOptions _options;
    public FirebirdCategoryWriteBackService(FirebirdConnectionProfileStore profiles, FirebirdCategoryRepository repository,
        EdgeDatabase database,
        IOptions<EdgeOptions> options)
    {
        _profiles = profiles; _repository = repository; _database = database; _options = options.Value;
    }
    /// <summary>
    /// Items run one at a time in queue order; a throw from one item is caught and logged, and the
    /// loop moves on to the next item.
    /// </summary>
    public async Task<FirebirdCategoryWriteBackResult> FlushAsync(string organizationId, string storeId,
        FirebirdCategoryMapping mapping, string? recordId = null, CancellationToken cancellationToken = default)
    {
        // The mapping's table name is checked here, case-insensitively, before any profile or
        // queue work is done.
        if (!string.Equals(mapping.SourceTable, "CATEGORY", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Category write-back requires the verified CATEGORY mapping.");
        var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var items = await _repository.ReadQueueAsync(storeId, cancellationToken);
        if (!string.IsNullOrWhiteSpace(recordId))
            items = items.Where(item => item.Item1.RecordId == recordId).ToArray();
        int applied = 0, conflicts = 0, failed = 0;
        foreach (var item in items)
        {
            try
            {
                string checksum = await ApplyAsync(profile, mapping, item.Item1, cancellationToken);
                await _repository.MarkSynchronizedAsync(storeId, item.Item1.RecordId, checksum, cancellationToken);
                // Item2 from the queue tuple is handed back for acknowledgement; if that returns
                // false the item is counted nowhere and its write-back is not marked verified.
                if (await _repository.AcknowledgeAsync(item.Item1, item.Item2, cancellationToken))
                {
                    applied++;
                    await _database.MarkFirebirdWriteBackVerifiedAsync("categories", storeId, item.Item1.RecordId, cancellationToken);
                }
            }
            catch (FirebirdCategoryWriteConflictException error)
            {
                conflicts++;
                await _database.WriteLogAsync("Warning", "Firebird", error.Message, item.Item1.RecordId);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                failed++;
                await _database.WriteLogAsync("Error", "Firebird", "CATEGORY write-back remains queued: " + error.Message, item.Item1.RecordId);
            }
        }
        return new FirebirdCategoryWriteBackResult(applied, conflicts, failed);
    }
    private async Task<string> ApplyAsync(ProtectedFirebirdConnectionProfile profile,
        FirebirdCategoryMapping mapping, FirebirdCategoryWriteBackItem item, CancellationToken cancellationToken)
    {
        // The payload is parsed before the connection opens, so malformed JSON fails without
        // touching Firebird.
        var payload = ParsePayload(item.PayloadJson);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // CONCURRENCY WRITE NOWAIT transaction: the unique-description validation
        // and the row write share one snapshot.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.Write | FbTransactionBehavior.NoWait }, cancellationToken);
        try
        {
            var current = await ReadCurrentAsync(connection, transaction, mapping, payload.Code, cancellationToken);
            // A delete whose row is already missing or soft-deleted still commits and reports the
            // deleted checksum, so repeating it is harmless.
            if (item.Action == "delete")
            {
                if (current != null)
                {
                    EnsureExpected(item.ExpectedSourceChecksum, current.Value.Item2, "CATEGORY changed locally before this delete.");
                    // Removal is a soft delete; the row itself stays.
                    await FirebirdSoftDelete.MarkAsync(connection, transaction, "CATEGORY",
                        payload.Code, cancellationToken);
                    // Rereading confirms the soft delete, since ReadCurrentAsync treats a deleted
                    // row as absent.
                    if (await ReadCurrentAsync(connection, transaction, mapping, payload.Code, cancellationToken) != null)
                        throw new InvalidOperationException("Firebird still returned the CATEGORY row after deletion.");
                }
                await transaction.CommitAsync(cancellationToken);
                return Sha256($"deleted|{payload.Code}");
            }

            // Example: {"code":7,"name":" drinks "} gives Code 7, Name "DRINKS", so the hash is of
            // "7|DRINKS". A row holding "Drinks" hashes "7|Drinks", which differs, so the row is
            // rewritten with upper-case text.
            string targetChecksum = ComputeChecksum(payload);
            if (current != null && current.Value.Item2 == targetChecksum)
            {
                // Already correct: no UPDATE.
                await transaction.CommitAsync(cancellationToken);
                return targetChecksum;
            }
            // The conflict check runs only against an existing row; a new or restored row has no
            // prior state to compare.
            if (current != null)
                EnsureExpected(item.ExpectedSourceChecksum, current.Value.Item2,
                    "CATEGORY changed locally before this update.");
            // Uniqueness is checked after the no-change shortcut, so an unchanged row is never
            // rejected by it.
            await EnsureUniqueAsync(connection, transaction, payload, cancellationToken);
            if (current == null)
                await ExecuteAsync(connection, transaction,
                    // A soft-deleted row still holds this code, so it is restored instead of inserted.
                    await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "CATEGORY", payload.Code, cancellationToken)
                        ? $"UPDATE {Quote(mapping.SourceTable)} SET {Quote(mapping.DescriptionColumn)}=@name,\"DELETED\"=0 WHERE {Quote(mapping.SourceKeyColumn)}=@id"
                        : $"INSERT INTO {Quote(mapping.SourceTable)} ({Quote(mapping.SourceKeyColumn)},{Quote(mapping.DescriptionColumn)}) VALUES (@id,@name)",
                    new (string, object)[] { ("@id", payload.Code), ("@name", payload.Name) }, cancellationToken);
            else
                await ExecuteAsync(connection, transaction,
                    $"UPDATE {Quote(mapping.SourceTable)} SET {Quote(mapping.DescriptionColumn)}=@name WHERE {Quote(mapping.SourceKeyColumn)}=@id",
                    new (string, object)[] { ("@name", payload.Name), ("@id", payload.Code) }, cancellationToken);
            // The reread happens inside the same transaction, so a mismatch throws and the catch
            // rolls back the write.
            var saved = await ReadCurrentAsync(connection, transaction, mapping, payload.Code, cancellationToken)
                ?? throw new InvalidOperationException("CATEGORY verification did not return the saved row.");
            if (saved.Item2 != targetChecksum)
                throw new InvalidOperationException("CATEGORY verification did not match the requested values.");
            await transaction.CommitAsync(cancellationToken);
            return targetChecksum;
        }
        catch
        {
            // Rollback ignores the caller's token so a cancelled request still releases the
            // transaction; rollback errors are swallowed so the first exception is the one
            // rethrown.
            try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }
    /// <summary>
    /// Ignores the mapping and queries fixed CATEGORY, ID and DESCRIP names, comparing descriptions
    /// trimmed and case-insensitively. The row's own ID is skipped, so renaming a row to its
    /// current text passes.
    /// </summary>
    private static async Task EnsureUniqueAsync(FbConnection connection, FbTransaction transaction,
        CategoryPayload payload, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(
            "SELECT FIRST 1 ID FROM CATEGORY WHERE UPPER(TRIM(DESCRIP))=UPPER(TRIM(@name)) AND ID<>@id",
            connection, transaction);
        command.Parameters.AddWithValue("@name", payload.Name);
        command.Parameters.AddWithValue("@id", payload.Code);
        if (await command.ExecuteScalarAsync(cancellationToken) != null)
            throw new InvalidOperationException("This category description already exists.");
    }
    /// <summary>
    /// A blank expected checksum skips the check, so that item writes over whatever the row holds.
    /// </summary>
    private static void EnsureExpected(string? expected, string current, string message)
    {
        if (!string.IsNullOrWhiteSpace(expected) && expected != current)
            throw new FirebirdCategoryWriteConflictException(message);
    }
    /// <summary>
    /// Returns the row as a payload plus its checksum, or null when the row is missing or
    /// soft-deleted.
    /// </summary>
    private static async Task<(CategoryPayload, string)?> ReadCurrentAsync(FbConnection connection,
        FbTransaction transaction, FirebirdCategoryMapping mapping, int id, CancellationToken cancellationToken)
    {
        // A soft-deleted row is absent: a (re)upsert recreates the category
        // instead of updating a deleted row.
        if (await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "CATEGORY", id, cancellationToken))
            return null;
        await using var command = new FbCommand(
            $"SELECT {Quote(mapping.SourceKeyColumn)},{Quote(mapping.DescriptionColumn)} FROM {Quote(mapping.SourceTable)} WHERE {Quote(mapping.SourceKeyColumn)}=@id",
            connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Only the first row is read; the key column is expected to match at most one row.
        if (!await reader.ReadAsync(cancellationToken)) return null;
        var payload = ReadPayload(reader);
        return (payload, ComputeChecksum(payload));
    }
    private static async Task ExecuteAsync(FbConnection connection, FbTransaction transaction, string sql,
        IReadOnlyList<(string Name, object Value)> values, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(sql, connection, transaction);
        foreach (var value in values) command.Parameters.AddWithValue(value.Name, value.Value);
        // Any count other than one, such as an UPDATE that matched no row, throws so the
        // transaction is rolled back.
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidOperationException("CATEGORY write-back did not affect exactly one row.");
    }
    /// <summary>
    /// Pooling is off, so each applied item opens and closes its own physical connection.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile) => new()
    {
        Database = profile.Database, DataSource = profile.Host, Port = profile.Port, UserID = profile.User,
        Password = profile.Password, Charset = profile.Charset, Dialect = 3, Pooling = false,
        // Database triggers must not fire for write-back connections.
        NoDatabaseTriggers = true, ConnectionTimeout = 15,
        CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600), ServerType = FbServerType.Default
    };
    /// <summary>
    /// Applies the same parsing and normalization as ApplyAsync, so a checksum taken from queued
    /// JSON can be compared with one taken from a row.
    /// </summary>
    public static string ComputePayloadChecksum(string payloadJson) => ComputeChecksum(ParsePayload(payloadJson));
    internal static string ComputeChecksum(CategoryPayload value) => Sha256($"{value.Code}|{value.Name}");
    internal static CategoryPayload ParsePayload(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // The name is trimmed and length-checked first, then upper-cased, so the 25-character
        // limit applies to the trimmed text.
        return new(
            ReadInteger(root,
            "code"),
            ReadText(root,
            "name",
            25).ToUpperInvariant());
    }
    internal static CategoryPayload ReadPayload(DbDataReader reader)
    {
        // The key value is converted with the invariant culture; a value that cannot become an
        // Int32 throws here.
        var code = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
        // A NULL description reads as an empty string, and values are trimmed but not upper-cased,
        // unlike parsed payloads.
        string? name = !reader.IsDBNull(
            1) ? Convert.ToString(reader.GetValue(
            1), CultureInfo.InvariantCulture)?.Trim() : string.Empty;
        return new(code,
            name ?? "");
    }
    private static int ReadInteger(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            throw new InvalidOperationException($"Category field {name} is required.");
        // A JSON number must fit in Int32 with no fraction; 4.5 or 3000000000 falls through to the
        // error.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int parsed)) return parsed;
        // Numeric strings such as "42" are also accepted, read with the invariant culture.
        if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)) return parsed;
        throw new InvalidOperationException($"Category field {name} must be a whole number.");
    }
    private static string ReadText(JsonElement root, string name, int maximumLength)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException($"Category field {name} is required.");
        // The length limit is checked after trimming, so surrounding spaces do not count toward
        // it.
        string text = value.GetString()?.Trim() ?? "";
        if (text.Length == 0)
            throw new InvalidOperationException("Category description is required.");
        if (text.Length > maximumLength)
            throw new InvalidOperationException($"Category field {name} is too long.");
        return text;
    }
    /// <summary>
    /// Wraps an identifier in double quotes and doubles any embedded quote, so A"B becomes "A""B".
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    /// <summary>
    /// Produces 64 lowercase hex characters from the UTF-8 bytes of the text.
    /// </summary>
    private static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    internal sealed record CategoryPayload(
        int Code,
        string Name);
}
