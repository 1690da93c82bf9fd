/*
 * Applies queued department edits to the DPTO table on a store's Firebird database, using one
 * Firebird transaction per queue item. FlushAsync and FlushRecordAsync both call FlushCoreAsync,
 * which loads the connection profile and the queued leases and runs ApplyAsync for each lease.
 * After a write commits, it records the resulting checksum, acknowledges the lease and marks the
 * item verified. ApplyAsync parses the JSON payload and reads the current row. It compares SHA-256
 * checksums to detect edits made directly on the server, writes by update, restore, insert or soft
 * delete, and re-reads the row before committing. Conflicts and failures are counted and logged,
 * and they are rethrown only when a record scope is set.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Promotes only the explicitly verified DPTO mapping from the Cloud queue to the store server's Firebird database.
/// </summary>
public sealed class FirebirdDepartmentWriteBackService(
    FirebirdConnectionProfileStore profiles,
    FirebirdDepartmentPreviewRepository repository,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    private readonly FirebirdConnectionProfileStore _profiles = profiles;
    private readonly FirebirdDepartmentPreviewRepository _repository = repository;
    private readonly EdgeDatabase _database = database;
    private readonly EdgeOptions _options = options.Value;
    /// <summary>
    /// Read once, when the service is constructed. An unset or blank variable means no filter. A
    /// value that is not a UUID makes construction throw, because the field initializer calls
    /// NormalizeDiagnosticRecordScope.
    /// </summary>
    private readonly string? _diagnosticRecordScope =
        NormalizeDiagnosticRecordScope(Environment.GetEnvironmentVariable("OBLARO_PRODUCT_EDGE_FIREBIRD_WRITEBACK_RECORD_ID"));

    /// <summary>
    /// Processes the whole queue unless the diagnostic scope is set. In that case it behaves like a
    /// single-record flush and rethrows the first conflict or failure.
    /// </summary>
    public async Task<FirebirdDepartmentWriteBackResult> FlushAsync(
        string organizationId,
        string storeId,
        FirebirdDepartmentMapping mapping,
        CancellationToken cancellationToken = default)
    {
        return await FlushCoreAsync(organizationId, storeId, mapping, _diagnosticRecordScope, cancellationToken);
    }

    public async Task<FirebirdDepartmentWriteBackResult> FlushRecordAsync(
        string organizationId,
        string storeId,
        FirebirdDepartmentMapping mapping,
        string recordId,
        CancellationToken cancellationToken = default)
    {
        // The identifier is only trimmed and length-checked (1 to 200 characters), not parsed as a
        // UUID. The later match against RecordId is ordinal, so letter case must agree.
        var scopedRecordId = recordId.Trim();
        if (scopedRecordId.Length is < 1 or > 200)
            throw new InvalidOperationException("The DPTO write-back record identifier is invalid.");
        return await FlushCoreAsync(organizationId, storeId, mapping, scopedRecordId, cancellationToken);
    }

    private async Task<FirebirdDepartmentWriteBackResult> FlushCoreAsync(
        string organizationId,
        string storeId,
        FirebirdDepartmentMapping mapping,
        string? recordScope,
        CancellationToken cancellationToken)
    {
        // Only the table name is checked, case-insensitively. The soft-delete helper calls always
        // use the literal "DPTO" whatever the mapping's casing.
        if (!string.Equals(mapping.SourceTable, "DPTO", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Department write-back is allowed only for the verified DPTO mapping.");

        var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
        IReadOnlyList<FirebirdDepartmentWriteBackLease> leases =
            await _repository.ReadWriteBackQueueAsync(storeId, cancellationToken);
        if (recordScope is not null)
            leases = [.. leases.Where(lease => string.Equals(lease.Item.RecordId, recordScope, StringComparison.Ordinal))];
        var applied = 0;
        var conflicts = 0;
        var failed = 0;
        foreach (var lease in leases)
        {
            // Cancellation is checked between items. An item already in ApplyAsync sees the same
            // token.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Firebird is committed inside ApplyAsync before any local bookkeeping. If
                // MarkSynchronizedAsync throws afterwards, the item counts as failed even though
                // Firebird already holds the values.
                var checksum = await ApplyAsync(profile, mapping, lease.Item, cancellationToken);
                await _repository.MarkSynchronizedAsync(storeId, lease.Item.RecordId, checksum, cancellationToken);
                // Only an acknowledged lease is counted and marked verified. If acknowledgement
                // returns false, the item is added to none of the three totals.
                if (await _repository.AcknowledgeWriteBackAsync(lease, cancellationToken))
                {
                    applied++;
                    await _database.MarkDepartmentWriteBackVerifiedAsync(storeId, lease.Item.RecordId, cancellationToken);
                }
            }
            catch (FirebirdDepartmentWriteConflictException ex)
            {
                string? refreshedChecksum = null;
                // A conflict is treated as resolved only when three things hold: the exception
                // carries the server row's checksum, the repository reports the queued edit
                // superseded by the current local record, and the lease is acknowledged. The "no
                // longer exists" conflict carries null, so it always counts as a conflict.
                if (ex.CurrentSourceChecksum is not null &&
                    await _repository.IsSupersededByCurrentLocalRecordAsync(lease.Item, ex.CurrentSourceChecksum, cancellationToken) &&
                    await _repository.AcknowledgeWriteBackAsync(lease, cancellationToken))
                {
                    refreshedChecksum = ex.CurrentSourceChecksum;
                }
                if (refreshedChecksum is not null)
                {
                    await _repository.MarkSynchronizedAsync(storeId, lease.Item.RecordId, refreshedChecksum, cancellationToken);
                    await _database.MarkDepartmentWriteBackVerifiedAsync(
                        storeId,
                        lease.Item.RecordId,
                        cancellationToken);
                    await _database.WriteLogAsync(
                        "Information",
                        "Firebird",
                        $"Discarded a superseded DPTO write-back for {lease.Item.RecordId}; the newer local record already matches Firebird.",
                        lease.Item.RecordId);
                    // The discarded item adds to none of the counters.
                    continue;
                }
                conflicts++;
                await _database.WriteLogAsync("Warning", "Firebird", ex.Message, lease.Item.RecordId);
                // With a record scope, the conflict is logged and then rethrown, so the caller
                // gets the exception instead of the totals.
                if (recordScope is not null)
                    throw;
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                failed++;
                await _database.WriteLogAsync(
                    "Error",
                    "Firebird",
                    $"DPTO write-back remains queued for retry: {ex.Message}",
                    lease.Item.RecordId);
                if (recordScope is not null)
                    throw;
            }
        }

        // The summary is logged only when at least one item was applied.
        if (applied > 0)
            await _database.WriteLogAsync("Information", "Firebird", $"Committed and verified {applied} DPTO change(s) on the store server.");
        return new FirebirdDepartmentWriteBackResult(applied, conflicts, failed);
    }

    private async Task<string> ApplyAsync(
        ProtectedFirebirdConnectionProfile profile,
        FirebirdDepartmentMapping mapping,
        FirebirdDepartmentWriteBackItem item,
        CancellationToken cancellationToken)
    {
        var target = ParsePayload(item.PayloadJson);
        var builder = BuildConnection(profile);
        await using var importLease = await SpreadsheetImportConnections.OpenAsync(builder, cancellationToken);
        var connection = importLease.Connection;
        // Concurrency gives the transaction a snapshot view. NoWait makes a lock conflict fail at
        // once instead of blocking. Such an error is not a
        // FirebirdDepartmentWriteConflictException, so the item counts as failed and stays queued.
        await using var transaction = await connection.BeginTransactionAsync(
            new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
            },
            cancellationToken);
        try
        {
            // The row is read inside the write transaction, so the checks below and the write see
            // the same snapshot. A soft-deleted row reads as absent.
            var current = await ReadCurrentAsync(connection, transaction, mapping, target.Code, cancellationToken);
            // Receives the expected checksum as queued, before Resolve replaces it below.
            await SpreadsheetImportSourceCondition.ReserveSequenceFloorAsync(
                item.ExpectedSourceChecksum,
                "DPTO",
                target.Code,
                connection,
                transaction,
                cancellationToken);
            // From here on, the checks use the resolved expected checksum. It depends on whether
            // the row currently exists and on the action.
            item = item with
            {
                ExpectedSourceChecksum = SpreadsheetImportSourceCondition.Resolve(
                    item.ExpectedSourceChecksum,
                    current is not null,
                    item.Action)
            };
            // Actions are compared ordinally, so "Delete" or "UPSERT" fall through to the
            // unsupported-action error.
            if (item.Action == "delete")
            {
                // When the row is already absent or soft-deleted, the delete still commits and
                // reports the deleted-state checksum.
                if (current is not null)
                {
                    var deletedChecksum = ComputeChecksum(current);
                    // A blank expected checksum skips the comparison and allows the delete.
                    if (!string.IsNullOrWhiteSpace(item.ExpectedSourceChecksum) &&
                        !string.Equals(deletedChecksum, item.ExpectedSourceChecksum, StringComparison.Ordinal))
                    {
                        throw new FirebirdDepartmentWriteConflictException(
                            $"DPTO {target.Code} changed on the Firebird server after it was loaded. The delete was preserved and not applied.",
                            deletedChecksum);
                    }
                    await DeleteAsync(connection, transaction, mapping, target.Code, cancellationToken);
                    // The delete is soft, so this re-read must report the row as absent before
                    // committing.
                    var deleted = await ReadCurrentAsync(connection, transaction, mapping, target.Code, cancellationToken);
                    if (deleted is not null)
                        throw new InvalidOperationException("Firebird still returned the DPTO row after deletion.");
                }
                await transaction.CommitAsync(cancellationToken);
                // The checksum of the literal "{}" marks the deleted state. It cannot equal a row
                // checksum, because those hash sixteen pipe-joined fields.
                return ComputeRawChecksum("{}");
            }

            if (item.Action != "upsert")
                throw new InvalidOperationException("The DPTO write-back action is unsupported.");
            var targetChecksum = ComputeChecksum(target);

            if (current is not null)
            {
                var currentChecksum = ComputeChecksum(current);
                // The write proceeds when the server still matches the expected checksum, or when
                // it already holds the target values.
                if (HasSourceConflict(item.ExpectedSourceChecksum, currentChecksum, targetChecksum))
                {
                    // A human may have edited the POS table directly. Preserve the server row and require reconciliation.
                    throw new FirebirdDepartmentWriteConflictException(
                        $"DPTO {target.Code} changed on the Firebird server after it was loaded. The local change was preserved and not overwritten.",
                        currentChecksum);
                }
                await UpdateAsync(connection, transaction, mapping, target, cancellationToken);
            }
            else
            {
                // No row, but an expected checksum: the row vanished after the edit was queued.
                // The conflict carries a null checksum, so FlushCoreAsync always counts it.
                if (!string.IsNullOrWhiteSpace(item.ExpectedSourceChecksum))
                    throw new FirebirdDepartmentWriteConflictException($"DPTO {target.Code} no longer exists on the Firebird server. The local change was preserved for review.", null);
                // A soft-deleted row still holds this code, so it is restored instead of inserted.
                if (await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "DPTO", target.Code, cancellationToken))
                    await UpdateAsync(connection, transaction, mapping, target, cancellationToken, restore: true);
                else
                    await InsertAsync(connection, transaction, mapping, target, cancellationToken);
            }

            // Re-reading in the same transaction compares the normalized server values (trimmed
            // text, parsed flags and integers) with the parsed payload. A value Firebird truncates
            // or converts therefore fails verification and rolls back.
            var saved = await ReadCurrentAsync(connection, transaction, mapping, target.Code, cancellationToken)
                ?? throw new InvalidOperationException("Firebird did not return the DPTO row after write-back.");
            if (!string.Equals(ComputeChecksum(saved), targetChecksum, StringComparison.Ordinal))
                throw new InvalidOperationException("Firebird verification did not match the queued DPTO values.");
            // The commit happens only after verification. The returned target checksum is what
            // FlushCoreAsync stores for the record.
            await transaction.CommitAsync(cancellationToken);
            return targetChecksum;
        }
        catch
        {
            try
            {
                // CancellationToken.None lets the rollback run even when the failure was a
                // cancellation.
                await transaction.RollbackAsync(CancellationToken.None);
            }
            catch
            {
                // Preserve the original failure; the outer loop logs and retries the item.
            }
            throw;
        }
    }

    /// <summary>
    /// Pooling is off, and database triggers are suppressed with NoDatabaseTriggers. The command
    /// timeout is clamped to 5 to 600 seconds: a configured 0 becomes 5 and 1000 becomes 600.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile) =>
        new()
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

    private async Task<DepartmentWritePayload?> ReadCurrentAsync(
        FbConnection connection,
        FbTransaction transaction,
        FirebirdDepartmentMapping mapping,
        int code,
        CancellationToken cancellationToken)
    {
        if (await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "DPTO", code, cancellationToken))
            return null;
        var columns = Columns(mapping);
        var sql = $"SELECT {string.Join(',', columns.Select(Quote))} FROM {Quote(mapping.SourceTable)} WHERE {Quote(mapping.SourceKeyColumn)}=@id";
        await using var command = new FbCommand(sql, connection, transaction)
        {
            CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600)
        };
        command.Parameters.AddWithValue("@id", code);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            return null;
        // Columns are looked up case-insensitively. If two mapping columns share a name,
        // ToDictionary throws and the item counts as failed.
        var ordinal = columns.Select((column, index) => (column, index))
            .ToDictionary(value => value.column, value => value.index, StringComparer.OrdinalIgnoreCase);
        return new DepartmentWritePayload(
            ParseInteger(Read(reader, ordinal[mapping.SourceKeyColumn])),
            Read(reader, ordinal[mapping.DescriptionColumn]),
            ParseFlag(Read(reader, ordinal[mapping.FoodStampColumn])),
            ParseFlag(Read(reader, ordinal[mapping.WicColumn])),
            ParseInteger(Read(reader, ordinal[mapping.TaxTableColumn])),
            ParseFlag(Read(reader, ordinal[mapping.Tax1Column])),
            ParseFlag(Read(reader, ordinal[mapping.Tax2Column])),
            ParseFlag(Read(reader, ordinal[mapping.Tax3Column])),
            ParseFlag(Read(reader, ordinal[mapping.Tax4Column])),
            ParseFlag(Read(reader, ordinal[mapping.Tax5Column])),
            ParseInteger(Read(reader, ordinal[mapping.AgeCheckColumn])),
            ParseInteger(Read(reader, ordinal[mapping.PosColumn])),
            Read(reader, ordinal[mapping.PictureColumn]),
            ParseFlag(Read(reader, ordinal[mapping.ViewPosColumn])),
            ParseFlag(Read(reader, ordinal[mapping.Kitchen1Column])),
            ParseFlag(Read(reader, ordinal[mapping.Kitchen2Column])));
    }

    private async Task UpdateAsync(
        FbConnection connection,
        FbTransaction transaction,
        FirebirdDepartmentMapping mapping,
        DepartmentWritePayload value,
        CancellationToken cancellationToken,
        bool restore = false)
    {
        var assignments = WritableColumns(mapping).Select((column, index) => $"{Quote(column)}=@p{index}");
        var sql = $"UPDATE {Quote(mapping.SourceTable)} SET {string.Join(',', assignments)}{(restore ? ",\"DELETED\"=0" : "")} WHERE {Quote(mapping.SourceKeyColumn)}=@id";
        await ExecuteWriteAsync(connection, transaction, mapping, value, sql, includeIdInValues: false, cancellationToken);
    }

    private async Task InsertAsync(
        FbConnection connection,
        FbTransaction transaction,
        FirebirdDepartmentMapping mapping,
        DepartmentWritePayload value,
        CancellationToken cancellationToken)
    {
        var columns = Columns(mapping);
        var parameters = columns.Select((_, index) => $"@p{index}");
        var sql = $"INSERT INTO {Quote(mapping.SourceTable)} ({string.Join(',', columns.Select(Quote))}) VALUES ({string.Join(',', parameters)})";
        await ExecuteWriteAsync(connection, transaction, mapping, value, sql, includeIdInValues: true, cancellationToken);
    }

    /// <summary>
    /// Deletion only marks the row as deleted. ReadCurrentAsync then treats the row as absent, and
    /// a later upsert restores it.
    /// </summary>
    private async Task DeleteAsync(
        FbConnection connection,
        FbTransaction transaction,
        FirebirdDepartmentMapping mapping,
        int code,
        CancellationToken cancellationToken)
    {
        await FirebirdSoftDelete.MarkAsync(connection, transaction, "DPTO", code, cancellationToken);
    }

    private async Task ExecuteWriteAsync(
        FbConnection connection,
        FbTransaction transaction,
        FirebirdDepartmentMapping mapping,
        DepartmentWritePayload value,
        string sql,
        bool includeIdInValues,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(sql, connection, transaction)
        {
            CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600)
        };
        var values = Values(value);
        // Values starts with Code. For an update, start is 1, so values[1] (Name) binds to @p0,
        // which lines up with the first entry of WritableColumns.
        var start = includeIdInValues ? 0 : 1;
        for (var index = start; index < values.Length; index++)
            command.Parameters.AddWithValue($"@p{index - start}", values[index]);
        if (!includeIdInValues)
            command.Parameters.AddWithValue("@id", value.Code);
        var rows = await command.ExecuteNonQueryAsync(cancellationToken);
        // Zero rows means the key matched nothing. More than one means the key is not unique.
        // Either way, the exception rolls back the transaction.
        if (rows != 1)
            throw new InvalidOperationException($"Firebird did not apply DPTO {value.Code} exactly once.");
    }

    /// <summary>
    /// Applies the same validation as the write path, so an invalid payload throws here too.
    /// </summary>
    public static string ComputePayloadChecksum(string payloadJson) =>
        ComputeChecksum(ParsePayload(payloadJson));

    /// <summary>
    /// Example: expected "a", current "b", target "c" is a conflict. With current "c", there is no
    /// conflict because the server already holds the target. A blank expected checksum never
    /// conflicts.
    /// </summary>
    internal static bool HasSourceConflict(
        string? expectedChecksum,
        string currentChecksum,
        string targetChecksum) =>
        !string.IsNullOrWhiteSpace(expectedChecksum) &&
        !string.Equals(currentChecksum, expectedChecksum, StringComparison.Ordinal) &&
        !string.Equals(currentChecksum, targetChecksum, StringComparison.Ordinal);

    /// <summary>
    /// Lowercase hex of the SHA-256 of the UTF-8 bytes: 64 characters.
    /// </summary>
    private static string ComputeRawChecksum(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// The code may be a JSON number or a numeric string, because its text is parsed: 12 and "12"
    /// both give 12, while 12.5, -1 and null are rejected. The name is trimmed and must be 1 to 30
    /// characters. The picture is optional, and a missing or non-string value becomes "".
    /// </summary>
    private static DepartmentWritePayload ParsePayload(string payloadJson)
    {
        using var document = JsonDocument.Parse(payloadJson);
        var root = document.RootElement;
        var codeText = Required(root, "code").ToString().Trim();
        if (!int.TryParse(codeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code) || code < 0)
            throw new InvalidOperationException("Department ID must be a non-negative integer supported by DPTO.");
        var name = Required(root, "name").GetString()?.Trim() ?? "";
        if (name.Length is < 1 or > 30)
            throw new InvalidOperationException("Department description must contain 1 to 30 characters.");
        var picture = root.TryGetProperty("picture", out var pictureValue) && pictureValue.ValueKind == JsonValueKind.String
            ? pictureValue.GetString()?.Trim() ?? ""
            : "";
        return new DepartmentWritePayload(
            code,
            name,
            RequiredBoolean(root, "food_stamp"),
            RequiredBoolean(root, "wic"),
            RequiredInteger(root, "tax_table"),
            RequiredBoolean(root, "tax1"),
            RequiredBoolean(root, "tax2"),
            RequiredBoolean(root, "tax3"),
            RequiredBoolean(root, "tax4"),
            RequiredBoolean(root, "tax5"),
            RequiredInteger(root, "age_check"),
            RequiredInteger(root, "pos"),
            picture,
            RequiredBoolean(root, "view_pos"),
            RequiredBoolean(root, "kitchen1"),
            RequiredBoolean(root, "kitchen2"));
    }

    private static JsonElement Required(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            throw new InvalidOperationException($"DPTO field '{name}' is required for Firebird write-back.");
        return value;
    }

    /// <summary>
    /// Only JSON true or false pass; 0, 1 and "true" are rejected. A missing field fails with the
    /// required-field message.
    /// </summary>
    private static bool RequiredBoolean(JsonElement root, string name) =>
        Required(root, name).ValueKind is JsonValueKind.True ? true :
        Required(root, name).ValueKind is JsonValueKind.False ? false :
        throw new InvalidOperationException($"DPTO field '{name}' must be true or false.");

    private static int RequiredInteger(JsonElement root, string name)
    {
        var value = Required(root, name);
        // Requires a JSON number that fits Int32 and is not negative. A numeric string such as "3"
        // does not pass.
        if (!value.TryGetInt32(out var result) || result < 0)
            throw new InvalidOperationException($"DPTO field '{name}' must be a non-negative integer.");
        return result;
    }

    /// <summary>
    /// Key first, then the writable columns. Sixteen entries in the same order as Values, which
    /// InsertAsync relies on.
    /// </summary>
    private static string[] Columns(FirebirdDepartmentMapping mapping) =>
    [
        mapping.SourceKeyColumn,
        .. WritableColumns(mapping)
    ];

    private static string[] WritableColumns(FirebirdDepartmentMapping mapping) =>
    [
        mapping.DescriptionColumn,
        mapping.FoodStampColumn,
        mapping.WicColumn,
        mapping.TaxTableColumn,
        mapping.Tax1Column,
        mapping.Tax2Column,
        mapping.Tax3Column,
        mapping.Tax4Column,
        mapping.Tax5Column,
        mapping.AgeCheckColumn,
        mapping.PosColumn,
        mapping.PictureColumn,
        mapping.ViewPosColumn,
        mapping.Kitchen1Column,
        mapping.Kitchen2Column
    ];

    /// <summary>
    /// Booleans are written as 1 or 0, which ParseFlag reads back as true or false.
    /// </summary>
    private static object[] Values(DepartmentWritePayload value) =>
    [
        value.Code,
        value.Name,
        value.FoodStamp ? 1 : 0,
        value.Wic ? 1 : 0,
        value.TaxTable,
        value.Tax1 ? 1 : 0,
        value.Tax2 ? 1 : 0,
        value.Tax3 ? 1 : 0,
        value.Tax4 ? 1 : 0,
        value.Tax5 ? 1 : 0,
        value.AgeCheck,
        value.Pos,
        value.Picture,
        value.ViewPos ? 1 : 0,
        value.Kitchen1 ? 1 : 0,
        value.Kitchen2 ? 1 : 0
    ];

    /// <summary>
    /// Hashes the pipe-joined fields; booleans appear as "True" or "False". Example: code 5 and
    /// name "Dairy" start the input as "5|Dairy|False|...". Both payloads and read-back rows go
    /// through this method, so the checksums can be compared.
    /// </summary>
    private static string ComputeChecksum(DepartmentWritePayload value) =>
        Sha256(string.Join(
            '|',
            value.Code,
            value.Name,
            value.FoodStamp,
            value.Wic,
            value.TaxTable,
            value.Tax1,
            value.Tax2,
            value.Tax3,
            value.Tax4,
            value.Tax5,
            value.AgeCheck,
            value.Pos,
            value.Picture,
            value.ViewPos,
            value.Kitchen1,
            value.Kitchen2));

    /// <summary>
    /// Doubles embedded quotes, so a"b becomes "a""b".
    /// </summary>
    private static string Quote(string value) =>
        "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// NULL becomes "", and other values become trimmed invariant-culture text.
    /// </summary>
    private static string Read(DbDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
            return "";
        return Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? "";
    }

    /// <summary>
    /// Only blank, 0, N, NO, FALSE and F, in any case, are false. Anything else, such as "1", "Y"
    /// or "2", is true.
    /// </summary>
    private static bool ParseFlag(string value) => value.Trim().ToUpperInvariant() is not ("" or "0" or "N" or "NO" or "FALSE" or "F");

    /// <summary>
    /// Unparsable text becomes 0. For example, a value rendered as "3.0" reads as 0.
    /// </summary>
    private static int ParseInteger(string value) =>
        int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;

    private static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    private static string? NormalizeDiagnosticRecordScope(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (!Guid.TryParse(value.Trim(), out var parsed))
            throw new InvalidOperationException("The Firebird diagnostic record scope must be a UUID.");
        // Normalized to the lowercase hyphenated form, since FlushCoreAsync matches RecordId
        // ordinally.
        return parsed.ToString();
    }

    /// <summary>
    /// Holds the normalized department values that the payload parser and the row reader both
    /// produce, so that their checksums can be compared.
    /// </summary>
    private sealed record DepartmentWritePayload(
        int Code,
        string Name,
        bool FoodStamp,
        bool Wic,
        int TaxTable,
        bool Tax1,
        bool Tax2,
        bool Tax3,
        bool Tax4,
        bool Tax5,
        int AgeCheck,
        int Pos,
        string Picture,
        bool ViewPos,
        bool Kitchen1,
        bool Kitchen2);
}
