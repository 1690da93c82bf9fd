/*
 * Applies queued section edits to a Firebird SECTION table and reports how many were applied,
 * conflicted or failed. FlushAsync reads the store's queue and hands each item to ApplyAsync.
 * ApplyAsync opens its own connection and transaction, reads the current row, checks the expected
 * checksum, then inserts, updates, restores or soft-deletes the row, rereads it to verify, and
 * commits. The returned checksum is recorded as synchronized before the lease is acknowledged.
 * Payloads parsed from JSON and rows read from the database are built into the same SectionPayload
 * shape, so ComputeChecksum hashes both the same way.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

// Applies queued section edits directly to Firebird.
public sealed class FirebirdSectionWriteBackService(
    FirebirdConnectionProfileStore profiles,
    FirebirdSectionRepository repository,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    /// <summary>
    /// Read once at construction; it is used only to bound the command timeout in BuildConnection.
    /// </summary>
    private readonly EdgeOptions _options = options.Value;

    /// <summary>
    /// Processes the queue one item at a time and returns the applied, conflict and failure counts.
    /// An item that writes successfully but whose acknowledgement returns false is counted in none
    /// of the three.
    /// </summary>
    public async Task<FirebirdSectionWriteBackResult> FlushAsync(
        string organizationId,
        string storeId,
        FirebirdSectionMapping mapping,
        string? recordId = null,
        CancellationToken cancellationToken = default)
    {
        // Only a mapping whose source table is SECTION (any case) is accepted, because the SQL
        // below also names SECTION, DPTO and DELETED directly.
        if (!string.Equals(mapping.SourceTable, "SECTION", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Section write-back requires the verified SECTION mapping.");
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var queue = await repository.ReadQueueAsync(storeId, cancellationToken);
        // Item1 of each queue entry is the write-back item; Item2 is only passed back to
        // AcknowledgeAsync.
        if (!string.IsNullOrWhiteSpace(recordId))
            queue = queue.Where(item => item.Item1.RecordId == recordId).ToArray();
        var applied = 0;
        var conflicts = 0;
        var failed = 0;
        foreach (var lease in queue)
        {
            try
            {
                var checksum = await ApplyAsync(profile, mapping, lease.Item1, cancellationToken);
                // The Firebird change is already committed here. The verified mark is written only
                // when AcknowledgeAsync returns true.
                await repository.MarkSynchronizedAsync(storeId, lease.Item1.RecordId, checksum, cancellationToken);
                if (await repository.AcknowledgeAsync(lease.Item1, lease.Item2, cancellationToken))
                {
                    applied++;
                    await database.MarkFirebirdWriteBackVerifiedAsync("sections", storeId, lease.Item1.RecordId, cancellationToken);
                }
            }
            catch (FirebirdSectionWriteConflictException error)
            {
                // A checksum conflict is logged as a warning and the loop continues with the next
                // item.
                conflicts++;
                await database.WriteLogAsync("Warning", "Firebird", error.Message, lease.Item1.RecordId);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                failed++;
                await database.WriteLogAsync("Error", "Firebird", "SECTION write-back remains queued: " + error.Message, lease.Item1.RecordId);
            }
        }
        return new FirebirdSectionWriteBackResult(applied, conflicts, failed);
    }

    /// <summary>
    /// Returns the checksum of the row as committed, or the deleted marker for a delete. Any
    /// exception rolls back the transaction and is rethrown to FlushAsync.
    /// </summary>
    private async Task<string> ApplyAsync(
        ProtectedFirebirdConnectionProfile profile,
        FirebirdSectionMapping mapping,
        FirebirdSectionWriteBackItem item,
        CancellationToken cancellationToken)
    {
        var payload = ParsePayload(item.PayloadJson);
        var connectionBuilder = BuildConnection(profile);
        await using var importLease = await SpreadsheetImportConnections.OpenAsync(connectionBuilder, cancellationToken);
        var connection = importLease.Connection;
        // Concurrency gives the transaction a snapshot view, and NoWait makes a lock conflict fail
        // at once instead of blocking. That failure reaches FlushAsync's general catch.
        await using var transaction = await connection.BeginTransactionAsync(
            new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.Write | FbTransactionBehavior.NoWait },
            cancellationToken);
        try
        {
            var current = await ReadCurrentAsync(connection, transaction, mapping, payload.Code, cancellationToken);
            await SpreadsheetImportSourceCondition.ReserveSequenceFloorAsync(
                item.ExpectedSourceChecksum,
                "SECTION",
                payload.Code,
                connection,
                transaction,
                cancellationToken);
            // The expected checksum used by every later EnsureExpected call is the one Resolve
            // returns for this action and for whether the row currently exists.
            item = item with
            {
                ExpectedSourceChecksum = SpreadsheetImportSourceCondition.Resolve(
                    item.ExpectedSourceChecksum,
                    current is not null,
                    item.Action)
            };
            // A delete of a row that is absent or already soft-deleted still commits and returns
            // the deleted marker, so repeating a delete succeeds.
            if (item.Action == "delete")
            {
                if (current is not null)
                {
                    EnsureExpected(item.ExpectedSourceChecksum, current.Value.Checksum, "SECTION changed locally before this delete.");
                    await FirebirdSoftDelete.MarkAsync(connection, transaction, "SECTION", payload.Code, cancellationToken);
                    // ReadCurrentAsync returns null for soft-deleted rows, so a non-null result
                    // means the mark did not take effect.
                    var deleted = await ReadCurrentAsync(connection, transaction, mapping, payload.Code, cancellationToken);
                    if (deleted is not null)
                        throw new InvalidOperationException("Firebird still returned the SECTION row after deletion.");
                }
                await transaction.CommitAsync(cancellationToken);
                return DeletedChecksum(payload.Code);
            }
            var targetChecksum = ComputeChecksum(payload);
            // If the row already holds exactly the requested values, nothing is written and the
            // expected checksum is not checked.
            if (current is not null && current.Value.Checksum == targetChecksum)
            {
                await transaction.CommitAsync(cancellationToken);
                return targetChecksum;
            }
            if (current is not null)
                EnsureExpected(item.ExpectedSourceChecksum, current.Value.Checksum, "SECTION changed locally before this update.");
            // A soft-deleted row still holds this code, so it is restored by the update instead of
            // inserted.
            var restore = current is null && await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "SECTION", payload.Code, cancellationToken);
            // The department must exist in DPTO even when only other fields changed.
            await EnsureDepartmentExistsAsync(connection, transaction, payload.DepartmentKey, cancellationToken);
            // For an update or restore, the row's own code is excluded from the duplicate search;
            // for an insert, -1 is used so any existing row matches.
            await EnsureUniqueAsync(connection, transaction, payload, current is not null || restore, cancellationToken);
            var columns = Columns(mapping);
            var values = Values(payload);
            // Insert path: placeholders @p0 to @p13 bind the fourteen values in the same order as
            // Columns.
            if (current is null && !restore)
            {
                var parameters = columns.Select((_, index) => $"@p{index}").ToArray();
                await ExecuteAsync(
                    connection,
                    transaction,
                    $"INSERT INTO {Quote(mapping.SourceTable)} ({string.Join(',', columns.Select(Quote))}) VALUES ({string.Join(',', parameters)})",
                    parameters.Select((name, index) => (name, values[index])).ToArray(),
                    cancellationToken);
            }
            else
            {
                // Update path: the key column at index 0 is skipped. @p0 to @p12 bind values[1] to
                // values[13], and the key is bound separately as @id from values[0].
                var changed = columns.Skip(1).ToArray();
                var parameters = changed.Select((_, index) => $"@p{index}").ToArray();
                await ExecuteAsync(
                    connection,
                    transaction,
                    $"UPDATE {Quote(mapping.SourceTable)} SET {string.Join(',', changed.Select((column, index) => Quote(column) + "=" + parameters[index]))}{(restore ? ",\"DELETED\"=0" : "")} WHERE {Quote(mapping.SourceKeyColumn)}=@id",
                    parameters.Select((name, index) => (name, values[index + 1])).Append(("@id", values[0])).ToArray(),
                    cancellationToken);
            }
            // The row is reread in the same transaction, and its checksum must equal the target. A
            // mismatch, such as a value the column stores differently, throws and rolls back.
            var verified = await ReadCurrentAsync(connection, transaction, mapping, payload.Code, cancellationToken)
                           ?? throw new InvalidOperationException("SECTION verification did not return the saved row.");
            if (verified.Checksum != targetChecksum)
                throw new InvalidOperationException("SECTION verification did not match the requested values.");
            await transaction.CommitAsync(cancellationToken);
            return targetChecksum;
        }
        catch
        {
            // CancellationToken.None lets the rollback run even after cancellation. A rollback
            // error is swallowed so the original exception is what propagates.
            try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Throws unless DPTO has a row whose ID equals the given department key.
    /// </summary>
    private async Task EnsureDepartmentExistsAsync(FbConnection connection, FbTransaction transaction, int department, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand("SELECT FIRST 1 ID FROM DPTO WHERE ID=@id", connection, transaction);
        command.Parameters.AddWithValue("@id", department);
        if (await command.ExecuteScalarAsync(cancellationToken) is null)
            throw new InvalidOperationException($"Department {department} does not exist in DPTO.");
    }

    /// <summary>
    /// Name comparison ignores case and surrounding spaces, so " bakery " in a department matches
    /// an existing "BAKERY" there and is rejected.
    /// </summary>
    private async Task EnsureUniqueAsync(FbConnection connection, FbTransaction transaction, SectionPayload payload, bool editing, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand("SELECT FIRST 1 ID FROM SECTION WHERE UPPER(TRIM(DESCRIP))=UPPER(TRIM(@name)) AND DPTO=@department AND ID<>@id", connection, transaction);
        command.Parameters.AddWithValue("@name", payload.Name);
        command.Parameters.AddWithValue("@department", payload.DepartmentKey);
        command.Parameters.AddWithValue("@id", editing ? payload.Code : -1);
        if (await command.ExecuteScalarAsync(cancellationToken) is not null)
            throw new InvalidOperationException("This section already exists in the selected department.");
    }

    /// <summary>
    /// A blank expected checksum skips the check; otherwise any difference from the current
    /// checksum is reported as a conflict.
    /// </summary>
    private static void EnsureExpected(string? expected, string current, string message)
    {
        if (!string.IsNullOrWhiteSpace(expected) && expected != current)
            throw new FirebirdSectionWriteConflictException(message);
    }

    /// <summary>
    /// Returns null when the code is soft-deleted or absent. The SELECT list comes from Columns,
    /// whose order must match the ordinals ReadPayload uses.
    /// </summary>
    private async Task<(SectionPayload Payload, string Checksum)?> ReadCurrentAsync(
        FbConnection connection,
        FbTransaction transaction,
        FirebirdSectionMapping mapping,
        int id,
        CancellationToken cancellationToken)
    {
        if (await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "SECTION", id, cancellationToken))
            return null;
        var columns = Columns(mapping);
        await using var command = new FbCommand($"SELECT {string.Join(',', columns.Select(Quote))} FROM {Quote(mapping.SourceTable)} WHERE {Quote(mapping.SourceKeyColumn)}=@id", connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        var payload = ReadPayload(reader);
        return (payload, ComputeChecksum(payload));
    }

    /// <summary>
    /// Any affected-row count other than one throws, for example an UPDATE whose key matches no
    /// row.
    /// </summary>
    private static async Task ExecuteAsync(FbConnection connection, FbTransaction transaction, string sql, IReadOnlyList<(string Name, object Value)> values, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(sql, connection, transaction);
        foreach (var value in values) command.Parameters.AddWithValue(value.Name, value.Value);
        var affected = await command.ExecuteNonQueryAsync(cancellationToken);
        if (affected != 1) throw new InvalidOperationException("SECTION write-back did not affect exactly one row.");
    }

    /// <summary>
    /// Pooling is off, so each apply opens and closes its own connection. NoDatabaseTriggers keeps
    /// Firebird's connection-level database triggers from firing.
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
    /// Gives callers the same checksum that ApplyAsync returns after a successful insert or update
    /// of this JSON payload.
    /// </summary>
    public static string ComputePayloadChecksum(string payloadJson) => ComputeChecksum(ParsePayload(payloadJson));

    /// <summary>
    /// Joins every field with '|' in record order and hashes the result. Both decimals are
    /// normalized first so that equal values with different scales produce the same text.
    /// </summary>
    internal static string ComputeChecksum(SectionPayload value) => Sha256(string.Join("|",
        value.Code, value.Name, value.DepartmentKey,
        value.ViewPos, value.Picture, NormalizeDecimal(value.MarkupDefault),
        value.NoPoint, NormalizeDecimal(value.ChargeHour), value.Percent,
        value.HourStart, value.HourStart2, value.HourEnd, value.HourEnd2, value.Pos));

    /// <summary>
    /// Dividing by a decimal one with many zero decimals strips trailing zeros from the scale, so
    /// 12.50m becomes 12.5. The value read back from the database then hashes like the JSON value.
    /// </summary>
    private static decimal NormalizeDecimal(decimal value) => value / 1.000000000000000000000000000000000m;

    /// <summary>
    /// Code 42 hashes the text "deleted|42", so the marker never collides with a row checksum built
    /// from fourteen pipe-separated fields.
    /// </summary>
    private static string DeletedChecksum(int id) => Sha256($"deleted|{id}");

    /// <summary>
    /// Every field is required. Name (25 characters) and picture (20 characters) are length-checked
    /// after trimming and then upper-cased. Blank hour fields become "00:00:00".
    /// </summary>
    internal static SectionPayload ParsePayload(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        return new SectionPayload(
            ReadInteger(root, "code"),
            ReadText(root, "name", 25).ToUpperInvariant(),
            ReadInteger(root, "department_key"),
            ReadBoolean(root, "view_pos"),
            ReadText(root, "picture", 20).ToUpperInvariant(),
            ReadDecimal(root, "markup_default"),
            ReadBoolean(root, "no_point"),
            ReadDecimal(root, "charge_hour"),
            ReadBoolean(root, "percent"),
            ReadTime(root, "hour_start", 20),
            ReadTime(root, "hour_start_2", 10),
            ReadTime(root, "hour_end", 20),
            ReadTime(root, "hour_end_2", 20),
            ReadInteger(root, "pos"));
    }

    /// <summary>
    /// Reads the columns by ordinal in Columns order. Unparsable numbers become 0, and text is
    /// trimmed but not upper-cased, so a lower-case stored name hashes differently from any parsed
    /// payload.
    /// </summary>
    internal static SectionPayload ReadPayload(DbDataReader reader)
    {
        return new SectionPayload(
            ParseInteger(Read(reader, 0)),
            Read(reader, 1),
            ParseInteger(Read(reader, 2)),
            ParseFlag(Read(reader, 3)),
            Read(reader, 4),
            ParseDecimal(Read(reader, 5)),
            ParseFlag(Read(reader, 6)),
            ParseDecimal(Read(reader, 7)),
            ParseFlag(Read(reader, 8)),
            NormalizeTime(Read(reader, 9)),
            NormalizeTime(Read(reader, 10)),
            NormalizeTime(Read(reader, 11)),
            NormalizeTime(Read(reader, 12)),
            ParseInteger(Read(reader, 13)));
    }

    private static string[] Columns(FirebirdSectionMapping mapping) =>
    [
        mapping.SourceKeyColumn,
        mapping.DescriptionColumn,
        mapping.DepartmentColumn,
        mapping.ViewPosColumn,
        mapping.PictureColumn,
        mapping.MarkupDefaultColumn,
        mapping.NoPointColumn,
        mapping.ChargeHourColumn,
        mapping.PercentColumn,
        mapping.HourStartColumn,
        mapping.HourStart2Column,
        mapping.HourEndColumn,
        mapping.HourEnd2Column,
        mapping.PosColumn
    ];

    /// <summary>
    /// Booleans are written as 1 or 0, which ParseFlag reads back as true and false so the
    /// verification checksum matches.
    /// </summary>
    private static object[] Values(SectionPayload value) =>
    [
        value.Code, value.Name, value.DepartmentKey,
        value.ViewPos ? 1 : 0, value.Picture, value.MarkupDefault,
        value.NoPoint ? 1 : 0, value.ChargeHour, value.Percent ? 1 : 0,
        value.HourStart, value.HourStart2, value.HourEnd, value.HourEnd2, value.Pos
    ];

    /// <summary>
    /// The property must be a JSON string; null, a number or a missing property is reported as
    /// required.
    /// </summary>
    private static string ReadText(JsonElement root, string name, int maximumLength)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException($"Section field {name} is required.");
        var value = element.GetString()?.Trim() ?? "";
        if (value.Length > maximumLength)
            throw new InvalidOperationException($"Section field {name} is too long.");
        return value;
    }

    private static string ReadTime(JsonElement root, string name, int maximumLength)
    {
        return NormalizeTime(ReadText(root, name, maximumLength));
    }

    /// <summary>
    /// Blank or null becomes "00:00:00"; anything else is only trimmed, not validated as a time.
    /// </summary>
    internal static string NormalizeTime(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "00:00:00" : value.Trim();
    }

    /// <summary>
    /// Accepts 7 or "7". A value such as 7.5, "abc" or a number beyond the int range is rejected.
    /// </summary>
    private static int ReadInteger(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element))
            throw new InvalidOperationException($"Section field {name} is required.");
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out var value)) return value;
        if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) return value;
        throw new InvalidOperationException($"Section field {name} must be a whole number.");
    }

    /// <summary>
    /// Only JSON numbers are read. A missing property, or a number too large for decimal, gets the
    /// "must be numeric" error.
    /// </summary>
    private static decimal ReadDecimal(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || !element.TryGetDecimal(out var value))
            throw new InvalidOperationException($"Section field {name} must be numeric.");
        return value;
    }

    /// <summary>
    /// Only the JSON literals true and false are accepted; "true" as a string or 1 is rejected.
    /// </summary>
    private static bool ReadBoolean(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw new InvalidOperationException($"Section field {name} must be true or false.");
        return element.GetBoolean();
    }

    /// <summary>
    /// A NULL column reads as an empty string. Other values are converted with invariant culture
    /// and trimmed.
    /// </summary>
    private static string Read(DbDataReader reader, int ordinal)
    {
        return reader.IsDBNull(ordinal)
            ? ""
            : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? "";
    }

    /// <summary>
    /// Empty or non-numeric text yields 0 rather than an error.
    /// </summary>
    private static int ParseInteger(string value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// NumberStyles.Number allows thousands separators and a sign; unparsable text yields 0.
    /// </summary>
    private static decimal ParseDecimal(string value)
    {
        return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : 0;
    }

    /// <summary>
    /// Any text outside the listed false forms counts as true, so "1", "S" or "Y" give true while
    /// "", "n" or " 0 " give false.
    /// </summary>
    private static bool ParseFlag(string value)
    {
        return value.Trim().ToUpperInvariant() is not ("" or "0" or "N" or "NO" or "FALSE" or "F");
    }

    /// <summary>
    /// Wraps a name in double quotes and doubles any embedded quote, so a"b becomes "a""b".
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    /// <summary>
    /// Lower-case hex of the SHA-256 hash of the UTF-8 bytes, 64 characters long.
    /// </summary>
    private static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Field order matches Columns, Values and the checksum text, so all four must change together.
    /// </summary>
    internal sealed record SectionPayload(
        int Code,
        string Name,
        int DepartmentKey,
        bool ViewPos,
        string Picture,
        decimal MarkupDefault,
        bool NoPoint,
        decimal ChargeHour,
        bool Percent,
        string HourStart,
        string HourStart2,
        string HourEnd,
        string HourEnd2,
        int Pos);
}
