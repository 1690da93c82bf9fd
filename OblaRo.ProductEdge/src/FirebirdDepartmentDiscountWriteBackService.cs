/*
 * Pushes queued department-by-weekday discount changes from the edge store into the Firebird
 * DISCBYDAY table, where a row is keyed by department and weekday. FlushAsync reads the store's
 * queue and hands each item to ApplyAsync, which opens its own connection and snapshot
 * transaction, checks the current row against the checksum the item expected, and then deletes,
 * inserts or updates, rereading the row before it commits. The returned checksum is recorded as
 * synchronized, and then the item is acknowledged with its token. An item counts as applied and is
 * marked verified only when that acknowledgement succeeds. Checksums hash a normalized,
 * pipe-joined form of the row, so values parsed from JSON and values read back from Firebird
 * compare equal when they mean the same thing.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class FirebirdDepartmentDiscountWriteBackService(
    FirebirdConnectionProfileStore profiles,
    FirebirdDepartmentDiscountRepository repository,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    private readonly FirebirdConnectionProfileStore _profiles = profiles;
    private readonly FirebirdDepartmentDiscountRepository _repository = repository;
    private readonly EdgeDatabase _database = database;
    private readonly EdgeOptions _options = options.Value;

    public async Task<FirebirdDepartmentDiscountWriteBackResult> FlushAsync(
        string organizationId,
        string storeId,
        FirebirdDepartmentDiscountMapping mapping,
        string? recordId = null,
        CancellationToken cancellationToken = default)
    {
        // The SQL below is hard-coded against DISCBYDAY, so any other mapping is rejected before
        // the queue is read.
        if (!mapping.SourceTable.Equals("DISCBYDAY", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Department discount write-back requires the verified DISCBYDAY mapping.");

        IReadOnlyList<(FirebirdDepartmentDiscountWriteBackItem Item, string Token)> queue =
            await _repository.ReadQueueAsync(storeId, cancellationToken);
        // An id that is not in the queue leaves an empty list, so nothing is applied and all three
        // counts are zero, though the profile is still required below.
        if (!string.IsNullOrWhiteSpace(recordId))
            queue = [.. queue.Where(value => value.Item.RecordId == recordId)];

        ProtectedFirebirdConnectionProfile profile = await _profiles.RequireAsync(
            organizationId,
            storeId,
            cancellationToken);
        int applied = 0;
        int conflicts = 0;
        int failed = 0;

        foreach ((FirebirdDepartmentDiscountWriteBackItem item, string token) in queue)
        {
            try
            {
                // Order matters: the Firebird transaction commits inside ApplyAsync, then the sync
                // state is recorded, then the item is acknowledged. If acknowledgement returns
                // false, the item is left out of all three counts.
                string sourceChecksum = await ApplyAsync(profile, item, cancellationToken);
                await _repository.MarkSynchronizedAsync(storeId, item.RecordId, sourceChecksum, cancellationToken);
                if (await _repository.AcknowledgeAsync(item, token, cancellationToken))
                {
                    applied++;
                    await _database.MarkFirebirdWriteBackVerifiedAsync(
                        "department_discounts",
                        storeId,
                        item.RecordId,
                        cancellationToken);
                }
            }
            catch (FirebirdDepartmentDiscountWriteConflictException exception)
            {
                // Conflicts come from EnsureExpected or from duplicate rows in ReadCurrentAsync.
                // They are logged as warnings, and the item is not acknowledged here.
                conflicts++;
                await _database.WriteLogAsync(
                    "Warning",
                    "Firebird",
                    exception.Message,
                    item.RecordId);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter on this clause lets exceptions raised after cancellation escape
                // FlushAsync instead of being counted. Errors from MarkSynchronizedAsync or
                // AcknowledgeAsync also land here, even though Firebird has already committed by
                // then.
                failed++;
                await _database.WriteLogAsync(
                    "Error",
                    "Firebird",
                    $"DISCBYDAY write-back remains queued: {error.Message}",
                    item.RecordId);
            }
        }

        return new FirebirdDepartmentDiscountWriteBackResult(applied, conflicts, failed);
    }

    /// <summary>
    /// Returns the checksum to record as the source's new state: the row checksum after an upsert,
    /// or a deletion marker after a delete.
    /// </summary>
    private async Task<string> ApplyAsync(
        ProtectedFirebirdConnectionProfile profile,
        FirebirdDepartmentDiscountWriteBackItem item,
        CancellationToken cancellationToken)
    {
        // Parsing before connecting means a malformed payload fails without opening a database
        // connection.
        DepartmentDiscountPayload payload = ParsePayload(item.PayloadJson);
        await using FbConnection connection = new(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Concurrency gives a snapshot view for the whole read-check-write-verify sequence. NoWait
        // makes a lock held by another transaction fail at once instead of blocking, and that
        // error is counted as failed by FlushAsync.
        await using FbTransaction transaction = await connection.BeginTransactionAsync(
            new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Write
                    | FbTransactionBehavior.NoWait
                    | FbTransactionBehavior.Concurrency
            },
            cancellationToken);

        try
        {
            (DepartmentDiscountPayload Payload, string Checksum)? current = await ReadCurrentAsync(
                connection,
                transaction,
                payload.Department,
                payload.Weekday,
                cancellationToken);

            // The comparison is exact and case-sensitive, so any other action value takes the
            // insert or update path.
            if (item.Action == "delete")
            {
                // A row that is already absent counts as deleted: the transaction commits and the
                // marker is returned without checking the expected checksum.
                if (current is not null)
                {
                    EnsureExpected(
                        item.ExpectedSourceChecksum,
                        current.Value.Checksum,
                        "DISCBYDAY changed before this delete.");
                    await using FbCommand delete = new(
                        """
                            DELETE FROM DISCBYDAY
                            WHERE DPTO=@department AND NDAY=@weekday
                            """,
                        connection,
                        transaction);
                    delete.Parameters.AddWithValue("@department", payload.Department);
                    delete.Parameters.AddWithValue("@weekday", payload.Weekday);
                    await delete.ExecuteNonQueryAsync(cancellationToken);
                    // The reread happens in the same transaction, so it sees this delete before it
                    // is committed.
                    if (await ReadCurrentAsync(
                        connection,
                        transaction,
                        payload.Department,
                        payload.Weekday,
                        cancellationToken) is not null)
                    {
                        throw new InvalidOperationException("Firebird still returned the DISCBYDAY row after deletion.");
                    }
                }
                await transaction.CommitAsync(cancellationToken);
                // For department 3 on weekday 5 this hashes "deleted|3|5". That text starts with
                // letters, so it cannot equal a row string, which starts with digits.
                return Sha256($"deleted|{payload.Department}|{payload.Weekday}");
            }

            string targetChecksum = ComputeChecksum(payload);
            // If the row already holds the requested values, nothing is written and the expected
            // checksum is not checked, so replaying an applied item succeeds.
            if (current is not null && current.Value.Checksum == targetChecksum)
            {
                await transaction.CommitAsync(cancellationToken);
                return targetChecksum;
            }
            // Only an existing row is checked; an insert proceeds whatever checksum the item
            // expected.
            if (current is not null)
            {
                EnsureExpected(
                    item.ExpectedSourceChecksum,
                    current.Value.Checksum,
                    "DISCBYDAY changed before this update.");
            }

            if (current is null)
            {
                await using FbCommand insert = new(
                    """
                        INSERT INTO DISCBYDAY(DPTO,NDAY,DISCOUNT,STARTH,ENDH)
                        VALUES(@department,@weekday,@discount,@start,@end)
                        """,
                    connection,
                    transaction);
                AddParameters(insert, payload);
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            else
            {
                await using FbCommand update = new(
                    """
                        UPDATE DISCBYDAY
                        SET DISCOUNT=@discount,STARTH=@start,ENDH=@end
                        WHERE DPTO=@department AND NDAY=@weekday
                        """,
                    connection,
                    transaction);
                AddParameters(update, payload);
                int rows = await update.ExecuteNonQueryAsync(cancellationToken);
                // Duplicates were already rejected when reading, so this ensures the update
                // changed exactly the row that was checked.
                if (rows != 1)
                    throw new InvalidOperationException("DISCBYDAY update did not affect exactly one row.");
            }

            (DepartmentDiscountPayload Payload, string Checksum)? saved =
                await ReadCurrentAsync(
                    connection,
                    transaction,
                    payload.Department,
                    payload.Weekday,
                    cancellationToken)
                ?? throw new InvalidOperationException("DISCBYDAY verification did not return the saved row.");
            // The comparison uses the normalized checksum. If the stored row reads back with
            // different values, for example a rounded discount, the write is rolled back rather
            // than committed.
            if (saved.Value.Checksum != targetChecksum)
                throw new InvalidOperationException("DISCBYDAY verification did not match the requested values.");

            await transaction.CommitAsync(cancellationToken);
            return targetChecksum;
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when cancellation caused the
            // failure. A rollback error is swallowed so that the original exception is the one
            // rethrown.
            try { await transaction.RollbackAsync(CancellationToken.None); }
            catch { /* Preserve original failure */ }
            throw;
        }
    }

    /// <summary>
    /// Returns null when no row exists. More than one row for the key raises a conflict, so callers
    /// never act on an ambiguous key.
    /// </summary>
    internal static async Task<(DepartmentDiscountPayload Payload, string Checksum)?> ReadCurrentAsync(
        FbConnection connection,
        FbTransaction transaction,
        int department,
        int weekday,
        CancellationToken cancellationToken)
    {
        await using FbCommand command = new(
            """
                SELECT DPTO,NDAY,DISCOUNT,STARTH,ENDH
                FROM DISCBYDAY
                WHERE DPTO=@department AND NDAY=@weekday
                """,
            connection,
            transaction);
        command.Parameters.AddWithValue("@department", department);
        command.Parameters.AddWithValue("@weekday", weekday);
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;

        DepartmentDiscountPayload payload = ReadPayload(reader);
        if (await reader.ReadAsync(cancellationToken))
        {
            throw new FirebirdDepartmentDiscountWriteConflictException(
                $"DISCBYDAY contains duplicate DPTO {department} / day {weekday}; no row was changed.");
        }
        return (payload, ComputeChecksum(payload));
    }

    /// <summary>
    /// Ordinals follow the SELECT column order. Null numbers become 0, and null times become
    /// "00:00:00" through Text.
    /// </summary>
    internal static DepartmentDiscountPayload ReadPayload(DbDataReader reader) => new(
        Integer(reader, 0),
        Integer(reader, 1),
        Decimal(reader, 2),
        Text(reader, 3),
        Text(reader, 4));

    /// <summary>
    /// A missing field throws. Limits are department_key 1 or more, weekday 1 to 7 and discount 0
    /// to 100, with both times normalized.
    /// </summary>
    internal static DepartmentDiscountPayload ParsePayload(string json)
    {
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement;
        return new DepartmentDiscountPayload(
            ReadInteger(root, "department_key", 1, int.MaxValue),
            ReadInteger(root, "weekday", 1, 7),
            ReadDecimal(root, "discount_percent", 0m, 100m),
            ReadTime(root, "start_time"),
            ReadTime(root, "end_time"));
    }

    /// <summary>
    /// Example: department 12, weekday 3, discount 15.5000 and times 08:00 to 20:00 hash
    /// "12|3|15.5|08:00:00|20:00:00". The "0.####" format drops trailing zeros, so 15.5 from JSON
    /// and 15.5000 from Firebird match.
    /// </summary>
    internal static string ComputeChecksum(DepartmentDiscountPayload value) => Sha256(string.Join('|',
        value.Department.ToString(CultureInfo.InvariantCulture),
        value.Weekday.ToString(CultureInfo.InvariantCulture),
        value.DiscountPercent.ToString("0.####", CultureInfo.InvariantCulture),
        value.StartTime,
        value.EndTime));

    /// <summary>
    /// The times are sent as the normalized "hh:mm:ss" strings. The update statement uses all five
    /// parameter names.
    /// </summary>
    private static void AddParameters(FbCommand command, DepartmentDiscountPayload value)
    {
        command.Parameters.AddWithValue("@department", value.Department);
        command.Parameters.AddWithValue("@weekday", value.Weekday);
        command.Parameters.AddWithValue("@discount", value.DiscountPercent);
        command.Parameters.AddWithValue("@start", value.StartTime);
        command.Parameters.AddWithValue("@end", value.EndTime);
    }

    private static int Integer(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal)
        ? 0
        : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    private static decimal Decimal(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal)
        ? 0m
        : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);

    /// <summary>
    /// An unparseable time in the table throws InvalidOperationException, not a conflict, so
    /// FlushAsync counts it as failed.
    /// </summary>
    private static string Text(DbDataReader reader, int ordinal)
    {
        string value = reader.IsDBNull(ordinal)
            ? string.Empty
            : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture) ?? string.Empty;
        return NormalizeTime(value);
    }

    /// <summary>
    /// An empty value means midnight. "8:05" becomes "08:05:00" and "8:05:30" becomes "08:05:30",
    /// so equivalent spellings give the same checksum.
    /// </summary>
    private static string NormalizeTime(string value)
    {
        string trimmed = value.Trim();
        if (trimmed.Length == 0) return "00:00:00";
        string[] formats = ["h\\:mm", "hh\\:mm", "h\\:mm\\:ss", "hh\\:mm\\:ss"];
        if (TimeSpan.TryParseExact(trimmed, formats, CultureInfo.InvariantCulture, out TimeSpan time)
            && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1))
        {
            return time.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);
        }
        throw new InvalidOperationException($"DISCBYDAY contains invalid time '{trimmed}'.");
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string, so weekday 7 and "7" are both valid. Values such
    /// as 3.5, "abc" or 8 for weekday are rejected.
    /// </summary>
    private static int ReadInteger(JsonElement root, string name, int minimum, int maximum)
    {
        if (!root.TryGetProperty(name, out JsonElement element))
            throw new InvalidOperationException($"Field {name} is required.");
        int numeric = 0;
        bool valid = element.ValueKind == JsonValueKind.Number
            ? element.TryGetInt32(out numeric)
            : element.ValueKind == JsonValueKind.String
                && int.TryParse(
                    element.GetString(),
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out numeric);
        if (!valid || numeric < minimum || numeric > maximum)
            throw new InvalidOperationException($"Field {name} must be a valid whole number.");
        return numeric;
    }

    private static decimal ReadDecimal(JsonElement root, string name, decimal minimum, decimal maximum)
    {
        if (!root.TryGetProperty(name, out JsonElement element))
            throw new InvalidOperationException($"Field {name} is required.");
        decimal numeric = 0m;
        bool valid = element.ValueKind == JsonValueKind.Number
            ? element.TryGetDecimal(out numeric)
            : element.ValueKind == JsonValueKind.String
                && decimal.TryParse(
                    element.GetString(),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out numeric);
        if (!valid || numeric < minimum || numeric > maximum)
            throw new InvalidOperationException($"Field {name} has an invalid value.");
        // The range check runs before rounding, so 100.00001 is rejected. Values are then rounded
        // to four places, so 12.34565 becomes 12.3457, matching the four decimals kept in the
        // checksum.
        return decimal.Round(numeric, 4, MidpointRounding.AwayFromZero);
    }

    private static string ReadTime(JsonElement root, string name)
    {
        // Times must be JSON strings; a numeric value is reported as missing.
        if (!root.TryGetProperty(name, out JsonElement element) || element.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException($"Field {name} is required.");
        return NormalizeTime(element.GetString() ?? string.Empty);
    }

    /// <summary>
    /// A blank expected checksum skips the check, so the write overwrites whatever the row
    /// currently holds.
    /// </summary>
    private static void EnsureExpected(string expected, string current, string message)
    {
        if (!string.IsNullOrWhiteSpace(expected) && expected != current)
            throw new FirebirdDepartmentDiscountWriteConflictException(message);
    }

    /// <summary>
    /// Produces 64 lowercase hex characters over the UTF-8 bytes.
    /// </summary>
    internal static string Sha256(string value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Pooling is off, so every item opens a new physical connection. NoDatabaseTriggers stops
    /// connection-level database triggers from firing. The command timeout option is clamped, so 0
    /// becomes 5 and 1000 becomes 600 seconds.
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
    /// Times are held as normalized strings, so equality and checksums compare text.
    /// </summary>
    internal sealed record DepartmentDiscountPayload(
        int Department,
        int Weekday,
        decimal DiscountPercent,
        string StartTime,
        string EndTime);
}
