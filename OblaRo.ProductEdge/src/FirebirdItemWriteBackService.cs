/*
 * Pushes queued item edits from the edge store back into the Firebird ITEMS table. FlushAsync
 * reads the store's queue, or one record of it, and hands each entry to ApplyAsync. ApplyAsync
 * opens a connection, starts a no-wait concurrency transaction and compares the live row with the
 * requested payload. It checks the expected source checksum and UPC uniqueness, then inserts,
 * restores, updates or soft-deletes the row and re-reads it before committing. Payloads are
 * normalized to the fixed Fields list, whose order drives the SELECT columns, reader indexes, SQL
 * parameter names and the SHA-256 checksum text, so stored rows and requested payloads compare in
 * the same shape.
 */
using System.Data.Common;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Options;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>
/// Needs the connection profile store, the queue repository, the local edge database for logs and
/// verification marks, and options used only to size the Firebird command timeout.
/// </summary>
public sealed class FirebirdItemWriteBackService(
    FirebirdConnectionProfileStore profiles,
    FirebirdItemRepository repository,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    private readonly EdgeOptions _options = options.Value;

    /// <summary>
    /// Returns counts of applied, conflicting and failed entries. With a recordId, any conflict or
    /// failure is rethrown after it is counted and logged, so the caller sees the error. Without
    /// one, failed entries are only logged and stay queued. A throw from the profile lookup or the
    /// queue read escapes before any counting.
    /// </summary>
    public async Task<FirebirdItemWriteBackResult> FlushAsync(
        string organizationId,
        string storeId,
        FirebirdItemMapping mapping,
        string? recordId = null,
        CancellationToken cancellationToken = default)
    {
        // Fields, and every SQL statement built here, target ITEMS, so any other mapping is
        // refused before the database is touched.
        if (!string.Equals(mapping.SourceTable, "ITEMS", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Item write-back requires the verified ITEMS mapping.");
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        // An exact import reads only the queued import entry for recordId. Otherwise the whole
        // store queue is read, and filtered by recordId if one was given.
        var exactImport = SpreadsheetImportConnections.IsActive && !string.IsNullOrWhiteSpace(recordId);
        var queue = exactImport
            ? await repository.ReadQueuedImportRecordAsync(storeId, recordId!, cancellationToken)
            : await repository.ReadQueueAsync(storeId, cancellationToken);
        if (!exactImport && !string.IsNullOrWhiteSpace(recordId))
            queue = [.. queue.Where(value => value.Item1.RecordId == recordId)];
        var applied = 0;
        var conflicts = 0;
        var failed = 0;
        // Each lease pairs the queued item (Item1) with a value (Item2) that AcknowledgeAsync
        // checks before the entry counts as applied.
        foreach (var lease in queue)
        {
            try
            {
                var checksum = await ApplyAsync(profile, lease.Item1, cancellationToken);
                // The checksum returned by ApplyAsync comes from the committed row, or from the
                // deleted marker, and is stored before the acknowledgement.
                await repository.MarkSynchronizedAsync(storeId, lease.Item1.RecordId, checksum, cancellationToken);
                // An entry counts as applied, and is marked verified, only when the
                // acknowledgement returns true. Otherwise it counts nowhere.
                if (await repository.AcknowledgeAsync(lease.Item1, lease.Item2, cancellationToken))
                {
                    applied++;
                    await database.MarkFirebirdWriteBackVerifiedAsync("items", storeId, lease.Item1.RecordId, cancellationToken);
                }
            }
            catch (FirebirdItemWriteConflictException exception)
            {
                conflicts++;
                await database.WriteLogAsync("Warning", "Firebird", exception.Message, lease.Item1.RecordId);
                if (!string.IsNullOrWhiteSpace(recordId))
                    throw;
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                failed++;
                await database.WriteLogAsync("Error", "Firebird", $"ITEMS write-back remains queued: {exception.Message}", lease.Item1.RecordId);
                if (!string.IsNullOrWhiteSpace(recordId))
                    throw;
            }
        }
        return new FirebirdItemWriteBackResult(applied, conflicts, failed);
    }

    /// <summary>
    /// Does all reads and writes for one queued item in one transaction and returns the checksum to
    /// record as synchronized. Any exception rolls the transaction back and is rethrown to
    /// FlushAsync.
    /// </summary>
    private async Task<string> ApplyAsync(ProtectedFirebirdConnectionProfile profile, FirebirdItemWriteBackItem item, CancellationToken cancellationToken)
    {
        // NormalizePayload validates every field up front, so a malformed payload fails before a
        // connection is opened.
        var requested = NormalizePayload(item.PayloadJson);
        var id = ReadInteger(requested, "code");
        await using var lease = await SpreadsheetImportConnections.OpenAsync(BuildConnection(profile), cancellationToken);
        var connection = lease.Connection;
        // Write plus Concurrency plus NoWait gives a snapshot transaction that fails at once on a
        // lock conflict instead of waiting for it.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait
        }, cancellationToken);
        try
        {
            var current = await ReadCurrentAsync(connection, transaction, id, cancellationToken);
            // The expected checksum is replaced by what SpreadsheetImportSourceCondition.Resolve
            // returns for whether the row exists and for the action. Every later
            // EnsureExpectedAsync call uses this resolved value.
            item = item with { ExpectedSourceChecksum = SpreadsheetImportSourceCondition.Resolve(item.ExpectedSourceChecksum, current is not null, item.Action) };
            // The raw payload is parsed again because the normalized one always carries
            // fprice1..fprice5 (defaulted to 0). Only the raw JSON shows which of them the sender
            // actually gave.
            var explicitFields = System.Text.Json.Nodes.JsonNode.Parse(item.PayloadJson)?.AsObject();
            if (current is not null)
            {
                // For an existing row, a price level the payload omits keeps its stored value. For
                // example, with no fprice3 in the JSON, requested.fprice3 becomes the row's
                // FPRICE3 instead of 0. A new row keeps the 0 default.
                for (var level = 1; level <= 5; level++)
                {
                    var name = $"fprice{level}";
                    if (explicitFields?.ContainsKey(name) != true)
                        requested[name] = current.Value.Payload[name]?.DeepClone();
                }
            }
            // Deleting a row that is absent, or already soft-deleted, makes no change and still
            // commits as a success.
            if (item.Action == "delete")
            {
                if (current is not null)
                {
                    await EnsureExpectedAsync(connection, transaction, id, item.ExpectedSourceChecksum, current.Value.Payload, current.Value.Checksum, "ITEMS changed locally before this delete.", cancellationToken);
                    await FirebirdSoftDelete.MarkAsync(connection, transaction, "ITEMS", id, cancellationToken);
                    // ReadCurrentAsync filters out soft-deleted rows, so a non-null result means
                    // the delete mark did not take effect.
                    var afterDelete = await ReadCurrentAsync(connection, transaction, id, cancellationToken);
                    if (afterDelete is not null) throw new InvalidOperationException("Firebird still returned the ITEMS row after deletion.");
                }
                await transaction.CommitAsync(cancellationToken);
                // For example, id 42 yields the SHA-256 of "deleted|42". This is the value
                // FlushAsync stores for the deleted record.
                return Sha256($"deleted|{id}");
            }
            // The UPC check runs before the no-change shortcut, and only for a new row or when the
            // trimmed UPC differs from the stored one.
            if (RequiresUpcUniquenessCheck(current?.Payload, requested))
                await EnsureUniqueUpcAsync(connection, transaction, id, ReadText(requested, "upc"), cancellationToken);
            var targetChecksum = ComputeChecksum(requested);
            // When the stored row already produces the requested checksum, nothing is written. The
            // commit only ends the read transaction. The checksum compares exact JSON text, so
            // equal decimals with a different scale still lead to a write.
            if (current?.Checksum == targetChecksum)
            {
                await transaction.CommitAsync(cancellationToken);
                return targetChecksum;
            }
            // A new row has no prior state to conflict with, so only an existing row is checked
            // against the expected checksum.
            if (current is not null)
                await EnsureExpectedAsync(connection, transaction, id, item.ExpectedSourceChecksum, current.Value.Payload, current.Value.Checksum, "ITEMS changed locally before this update.", cancellationToken);
            var values = ToFirebirdValues(requested);
            // The flag comes from SchemaFlagAsync under the key items:writable-url, with the
            // metadata query as its value source. It decides whether ITEMS_URL appears in the
            // generated INSERT or UPDATE.
            var hasItemsUrl = await SpreadsheetImportConnections.SchemaFlagAsync(connection, "items:writable-url", () => HasWritableItemsUrlAsync(connection, transaction, cancellationToken));
            // A missing live row may be either absent or soft-deleted, and the two cases use
            // different statements.
            if (current is null)
            {
                // A row soft-deleted earlier still holds this ID, so it is rewritten and restored
                // instead of inserted.
                if (await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "ITEMS", id, cancellationToken))
                    await ExecuteOneAsync(connection, transaction, BuildUpdateSql(hasItemsUrl).Replace(" WHERE ID=@code", ",DELETED=0 WHERE ID=@code", StringComparison.Ordinal), [.. values.Where(value => value.Name != "@code"), new("@code", id)], cancellationToken);
                else
                    await ExecuteOneAsync(connection, transaction, BuildInsertSql(hasItemsUrl), values, cancellationToken);
            }
            else if (OnlyPrimaryUpcChanged(current.Value.Payload, requested))
            {
                // When the UPC is the only change, only BARCODE is written, plus the ITEMS_URL
                // coalesce when that column is writable.
                await ExecuteOneAsync(connection, transaction, BuildUpdateSql(hasItemsUrl, onlyPrimaryUpc: true),
                    [new("@upc", ReadText(requested, "upc")), new("@code", id)], cancellationToken);
            }
            else
            {
                await ExecuteOneAsync(connection, transaction, BuildUpdateSql(hasItemsUrl), [.. values.Where(value => value.Name != "@code"), new("@code", id)], cancellationToken);
            }
            // The re-read in the same transaction sees this transaction's own write. It checks
            // that the row holds what was requested before anything is committed.
            var saved = await ReadCurrentAsync(connection, transaction, id, cancellationToken) ?? throw new InvalidOperationException("ITEMS verification did not return the saved row.");
            var verificationDifferences = FindVerificationDifferences(requested, saved.Payload);
            if (verificationDifferences.Length != 0)
                throw new InvalidOperationException("ITEMS verification did not match the requested values: " + string.Join(", ", verificationDifferences) + ".");
            await transaction.CommitAsync(cancellationToken);
            return saved.Checksum;
        }
        catch
        {
            // The rollback uses CancellationToken.None so a cancelled token cannot skip it.
            // Rollback errors are swallowed so the original exception is the one rethrown.
            try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Looks for a user table by name. Relation names are trimmed before comparison, and system
    /// relations are excluded through RDB$SYSTEM_FLAG.
    /// </summary>
    private static async Task<bool> TableExistsAsync(FbConnection connection, FbTransaction transaction, string table, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand("SELECT FIRST 1 1 FROM RDB$RELATIONS WHERE TRIM(RDB$RELATION_NAME)=@name AND COALESCE(RDB$SYSTEM_FLAG,0)=0", connection, transaction);
        command.Parameters.AddWithValue("@name", table);
        return await command.ExecuteScalarAsync(cancellationToken) is not null;
    }

    internal static string BuildInsertSql(bool hasItemsUrl)
    {
        var columns = string.Join(',', Fields.Select(static field => Quote(field.Column)));
        var parameters = string.Join(',', Fields.Select(static field => "@" + field.Json));
        return $"INSERT INTO ITEMS ({columns}{(hasItemsUrl ? ",\"ITEMS_URL\"" : "")}) VALUES ({parameters}{(hasItemsUrl ? ",''" : "")})";
    }

    internal static string BuildUpdateSql(bool hasItemsUrl, bool onlyPrimaryUpc = false)
    {
        var assignments = onlyPrimaryUpc ? "BARCODE=@upc" : string.Join(',', Fields.Where(static field => field.Column != "ID").Select(static field => $"{Quote(field.Column)}=@{field.Json}"));
        return $"UPDATE ITEMS SET {assignments}{(hasItemsUrl ? ",\"ITEMS_URL\"=COALESCE(\"ITEMS_URL\",'')" : "")} WHERE ID=@code";
    }

    /// <summary>
    /// Counts an ITEMS_URL column on ITEMS that is not computed, since a computed column cannot be
    /// assigned.
    /// </summary>
    private static async Task<bool> HasWritableItemsUrlAsync(FbConnection connection, FbTransaction transaction, CancellationToken ct)
    {
        await using var command = new FbCommand("""
            SELECT COUNT(*) FROM RDB$RELATION_FIELDS R JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME=R.RDB$FIELD_SOURCE
            WHERE R.RDB$RELATION_NAME='ITEMS' AND R.RDB$FIELD_NAME='ITEMS_URL' AND F.RDB$COMPUTED_BLR IS NULL
            """, connection, transaction);
        var value = await command.ExecuteScalarAsync(ct);
        return Convert.ToInt32(value, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// Compares the trimmed UPC values ordinally, so "abc" and "ABC" count as different and trigger
    /// the check.
    /// </summary>
    internal static bool RequiresUpcUniquenessCheck(System.Text.Json.Nodes.JsonObject? current, System.Text.Json.Nodes.JsonObject requested) =>
        current is null || !string.Equals(ReadText(current, "upc").Trim(), ReadText(requested, "upc").Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Checks ITEMS first. ITEMS_AUX is checked only when that table exists, as reported by the
    /// schema flag items:aux-table.
    /// </summary>
    private static async Task EnsureUniqueUpcAsync(FbConnection connection, FbTransaction transaction, int id, string upc, CancellationToken cancellationToken)
    {
        if (await HasDuplicateBarcodeAsync(connection, transaction, "ITEMS", id, upc, cancellationToken))
            throw new InvalidOperationException("This UPC / Barcode already exists.");
        if (!await SpreadsheetImportConnections.SchemaFlagAsync(connection, "items:aux-table", () => TableExistsAsync(connection, transaction, "ITEMS_AUX", cancellationToken)))
            return;
        if (await HasDuplicateBarcodeAsync(connection, transaction, "ITEMS_AUX", id, upc, cancellationToken))
            throw new InvalidOperationException("This UPC / Barcode is already assigned as an auxiliary code.");
    }

    /// <summary>
    /// Returns the character length of BARCODE in the given table, or 0. A width is returned only
    /// when the column has one of the two listed type codes, the default collation, one of the
    /// listed character sets, and an active index whose first segment is BARCODE.
    /// </summary>
    internal static async Task<int> IndexedBarcodeWidthAsync(FbConnection connection, FbTransaction transaction, string table, CancellationToken ct)
    {
        using var query = new FbCommand("""
            SELECT F.RDB$CHARACTER_LENGTH
            FROM RDB$RELATION_FIELDS R JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME=R.RDB$FIELD_SOURCE
            JOIN RDB$CHARACTER_SETS C ON C.RDB$CHARACTER_SET_ID=F.RDB$CHARACTER_SET_ID
            WHERE R.RDB$RELATION_NAME=@table AND R.RDB$FIELD_NAME='BARCODE'
              AND F.RDB$FIELD_TYPE IN (14,37) AND COALESCE(R.RDB$COLLATION_ID,F.RDB$COLLATION_ID,0)=0
              AND TRIM(C.RDB$CHARACTER_SET_NAME) IN ('ASCII','NONE','WIN1251','UTF8')
              AND EXISTS (SELECT 1 FROM RDB$INDICES I JOIN RDB$INDEX_SEGMENTS S ON S.RDB$INDEX_NAME=I.RDB$INDEX_NAME
                          WHERE I.RDB$RELATION_NAME=R.RDB$RELATION_NAME AND COALESCE(I.RDB$INDEX_INACTIVE,0)=0
                            AND S.RDB$FIELD_NAME=R.RDB$FIELD_NAME AND S.RDB$FIELD_POSITION=0)
            """, connection, transaction);
        query.Parameters.AddWithValue("@table", table);
        var width = await query.ExecuteScalarAsync(ct);
        return width is null or DBNull
            ? 0
            : Convert.ToInt32(width, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds left-padded variants of the UPC for the BARCODE IN list. For example, "AB" with width
    /// 4 gives "AB", " AB" and "  AB". The result is empty for a width outside 1..64, an empty UPC,
    /// a UPC longer than the width, or any character outside printable ASCII. The cap of 64 keeps
    /// the count within DuplicateBarcodeSql's limit.
    /// </summary>
    internal static string[] IndexedBarcodeCandidates(string upc, int width)
    {
        var trimmed = upc.Trim(' ');
        return width is < 1 or > 64 || trimmed.Length == 0 || trimmed.Length > width || trimmed.Any(c => c < ' ' || c > '~')
            ? []
            : [.. Enumerable.Range(0, width - trimmed.Length + 1).Select(n => new string(' ', n) + trimmed)];
    }

    internal static string DuplicateBarcodeSql(string table, int keys)
    {
        if (table is not ("ITEMS" or "ITEMS_AUX") || keys is < 0 or > 64)
            throw new ArgumentOutOfRangeException(nameof(keys));
        var indexed = keys == 0 ? "" : "BARCODE IN (" + string.Join(',', Enumerable.Range(0, keys).Select(n => "@key" + n)) + ") AND ";
        return $"SELECT FIRST 1 ID FROM {table} WHERE {indexed}TRIM(BARCODE)=TRIM(@upc) AND ID<>@id";
    }

    internal static async Task<bool> HasDuplicateBarcodeAsync(FbConnection connection, FbTransaction transaction, string table, int id, string upc, CancellationToken ct)
    {
        var width = SpreadsheetImportConnections.IsActive
            ? await SpreadsheetImportConnections.SchemaValueAsync(connection, table + ":duplicate-barcode-width", () => IndexedBarcodeWidthAsync(connection, transaction, table, ct))
            : 0;
        var indexed = IndexedBarcodeCandidates(upc, width);
        await using var check = new FbCommand(DuplicateBarcodeSql(table, indexed.Length), connection, transaction);
        check.Parameters.AddWithValue("@upc", upc); check.Parameters.AddWithValue("@id", id);
        for (var i = 0; i < indexed.Length; i++)
            check.Parameters.AddWithValue("@key" + i, indexed[i]);
        return await check.ExecuteScalarAsync(ct) is not null;
    }

    /// <summary>
    /// A soft-deleted row reads as absent. With import connections active, this is a DELETED filter
    /// added to the SELECT when ITEMS has that column. Otherwise FirebirdSoftDelete.IsDeletedAsync
    /// is asked first.
    /// </summary>
    private static async Task<(System.Text.Json.Nodes.JsonObject Payload, string Checksum)?> ReadCurrentAsync(FbConnection connection, FbTransaction transaction, int id, CancellationToken cancellationToken)
    {
        var deleteCondition = SpreadsheetImportConnections.IsActive
            && await SpreadsheetImportConnections.SchemaFlagAsync(connection, "items:soft-delete", () => FirebirdSoftDelete.HasColumnAsync(connection, transaction, "ITEMS", cancellationToken))
            ? " AND COALESCE(DELETED,0)<>1"
            : "";
        if (!SpreadsheetImportConnections.IsActive && await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "ITEMS", id, cancellationToken))
            return null;
        await using var command = new FbCommand($"SELECT {SelectColumns} FROM ITEMS WHERE ID=@id{deleteCondition}", connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        var payload = ReadPayload(reader);
        return (payload, ComputeChecksum(payload));
    }

    /// <summary>
    /// Any row count other than 1 throws, which makes ApplyAsync roll back the whole item.
    /// </summary>
    private static async Task ExecuteOneAsync(FbConnection connection, FbTransaction transaction, string sql, IReadOnlyList<(string Name, object Value)> values, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(sql, connection, transaction);
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidOperationException("ITEMS write-back did not affect exactly one row.");
    }

    /// <summary>
    /// Pooling is off and database triggers are skipped for this connection. The command timeout is
    /// clamped to 5..600 seconds, so 0 becomes 5 and 1000 becomes 600.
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
    /// Reader column i must be Fields[i], which holds because ReadCurrentAsync selects
    /// SelectColumns. Text is trimmed, flags become true or false, and dates become yyyy-MM-dd.
    /// code and the *_key fields become strings, matching NormalizePayload so that checksums agree.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject ReadPayload(DbDataReader reader)
    {
        var payload = new System.Text.Json.Nodes.JsonObject();
        for (var i = 0; i < Fields.Length; i++)
        {
            var field = Fields[i];
            // NULL is mapped to "", false or 0 (an integer column is read as a present 0, so a key is "0"), so a
            // NULL column and an empty value produce the same checksum.
            if (reader.IsDBNull(i) && field.Kind != ItemFieldKind.Integer) { payload[field.Json] = field.Kind == ItemFieldKind.Text ? "" : field.Kind == ItemFieldKind.Boolean ? false : 0; continue; }
            var value = reader.IsDBNull(i) ? 0 : reader.GetValue(i);
            payload[field.Json] = field.Kind switch
            {
                ItemFieldKind.Text => Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? "",
                ItemFieldKind.Boolean => Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0,
                ItemFieldKind.Decimal => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
                ItemFieldKind.Date => Convert.ToDateTime(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                _ when field.Json == "code" => Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
                _ when field.Json.EndsWith("_key", StringComparison.Ordinal) => Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
                _ => Convert.ToInt32(value, CultureInfo.InvariantCulture)
            };
        }
        return payload;
    }

    /// <summary>
    /// Builds a payload holding exactly the Fields keys in Fields order and drops any other key.
    /// Every field is required except fprice*, which defaults to 0. Input that is not a JSON object
    /// throws.
    /// </summary>
    internal static System.Text.Json.Nodes.JsonObject NormalizePayload(string json)
    {
        var source = System.Text.Json.Nodes.JsonNode.Parse(json)?.AsObject() ?? throw new InvalidOperationException("Item data must be a JSON object.");
        var payload = new System.Text.Json.Nodes.JsonObject();
        foreach (var field in Fields)
        {
            var value = source[field.Json];
            if (value is null && field.Json.StartsWith("fprice", StringComparison.Ordinal))
                value = System.Text.Json.Nodes.JsonValue.Create(0m);
            if (value is null) throw new InvalidOperationException($"Item field {field.Json} is required.");
            payload[field.Json] = field.Kind switch
            {
                ItemFieldKind.Text => NormalizeText(field.Json, value.ToString()),
                ItemFieldKind.Date => NormalizeDate(value.ToString(), field.Json),
                ItemFieldKind.Boolean => ReadBoolean(value, field.Json),
                ItemFieldKind.Decimal => ReadDecimal(value, field.Json),
                _ when field.Json is "code" or "department_key" or "section_key" or "category_key" or "group_key" or "division_key" or "vendor_key" => ReadIntegerNode(value, field.Json).ToString(CultureInfo.InvariantCulture),
                _ => ReadIntegerNode(value, field.Json)
            };
        }
        var upc = ReadText(payload, "upc");
        // These limits apply after NormalizeText. For example, " ab 12 " becomes "AB12", which has
        // 4 characters.
        if (upc.Length is < 1 or > 16) throw new InvalidOperationException("UPC / Barcode must contain 1 to 16 characters.");
        var description = ReadText(payload, "description");
        if (description.Length is < 1 or > 50) throw new InvalidOperationException("Item description must contain 1 to 50 characters.");
        return payload;
    }

    /// <summary>
    /// Gives the same checksum as ComputeChecksum on a read row with identical values, so a queued
    /// payload can be compared with stored state.
    /// </summary>
    public static string ComputePayloadChecksum(string json) => ComputeChecksum(NormalizePayload(json));

    /// <summary>
    /// Returns the column names whose requested and saved values differ. Decimals are compared by
    /// value, so 1.5 requested and 1.50 read back do not count as a difference. A field missing on
    /// either side always counts.
    /// </summary>
    internal static string[] FindVerificationDifferences(
        System.Text.Json.Nodes.JsonObject requested,
        System.Text.Json.Nodes.JsonObject actual) =>
        Fields.Where(field => requested[field.Json] is null || actual[field.Json] is null
                || (field.Kind == ItemFieldKind.Decimal
                    ? ReadDecimal(requested[field.Json]!, field.Json) != ReadDecimal(actual[field.Json]!, field.Json)
                    : !System.Text.Json.Nodes.JsonNode.DeepEquals(
                        requested[field.Json],
                        actual[field.Json])))
            .Select(static field => field.Column).ToArray();

    /// <summary>
    /// Returns false when the trimmed UPC is unchanged. Otherwise it returns true only if every
    /// other field is deep-equal.
    /// </summary>
    internal static bool OnlyPrimaryUpcChanged(
        System.Text.Json.Nodes.JsonObject current,
        System.Text.Json.Nodes.JsonObject requested)
    {
        if (ReadText(current, "upc") == ReadText(requested, "upc")) return false;
        return Fields.Where(static field => field.Json != "upc")
            .All(field => System.Text.Json.Nodes.JsonNode.DeepEquals(current[field.Json], requested[field.Json]));
    }

    /// <summary>
    /// Joins each field's JSON text in Fields order with '|', using "null" for a missing key, and
    /// hashes the result. A text value "ABC" contributes "\"ABC\"". Reordering Fields therefore
    /// changes every checksum.
    /// </summary>
    internal static string ComputeChecksum(System.Text.Json.Nodes.JsonObject payload)
    {
        var canonical = string.Join('|', Fields.Select(field =>
            payload[field.Json]?.ToJsonString() ?? "null"));
        return Sha256(canonical);
    }

    /// <summary>
    /// Parameter names are "@" plus the JSON key, matching the placeholders in BuildInsertSql and
    /// BuildUpdateSql. Flags become 1 or 0, and code and the *_key strings are parsed back to int.
    /// </summary>
    private static IReadOnlyList<(string Name, object Value)> ToFirebirdValues(System.Text.Json.Nodes.JsonObject payload) => Fields.Select(field =>
    {
        var value = payload[field.Json] ?? throw new InvalidOperationException($"Item field {field.Json} is required.");
        object typed = field.Kind switch
        {
            ItemFieldKind.Text => NormalizeText(field.Json, value.ToString()),
            ItemFieldKind.Boolean => ReadBoolean(value, field.Json) ? 1 : 0,
            ItemFieldKind.Decimal => ReadDecimal(value, field.Json),
            ItemFieldKind.Date => DateTime.ParseExact(value.ToString(), "yyyy-MM-dd", CultureInfo.InvariantCulture),
            _ => ReadIntegerNode(value, field.Json)
        };
        return ("@" + field.Json, typed);
    }).ToArray();

    /// <summary>
    /// Returns when no expected checksum is given or it equals the current one. Otherwise it
    /// recomputes the older checksum form, which includes the item's auxiliary barcodes (trimmed,
    /// ordered by BARCODE), and throws a conflict only if that does not match either.
    /// </summary>
    private static async Task EnsureExpectedAsync(
        FbConnection connection,
        FbTransaction transaction,
        int itemId,
        string? expected,
        System.Text.Json.Nodes.JsonObject currentPayload,
        string currentChecksum,
        string message,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(expected) || expected == currentChecksum) return;
        var auxiliaryUpcs = new List<string>();
        if (await TableExistsAsync(connection, transaction, "ITEMS_AUX", cancellationToken))
        {
            await using var command = new FbCommand("SELECT BARCODE FROM ITEMS_AUX WHERE ID=@id AND BARCODE IS NOT NULL ORDER BY BARCODE", connection, transaction);
            command.Parameters.AddWithValue("@id", itemId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
                auxiliaryUpcs.Add(Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture)?.Trim() ?? "");
        }
        if (expected == ComputeLegacySourceChecksum(currentPayload, auxiliaryUpcs))
            return;
        throw new FirebirdItemWriteConflictException(message);
    }

    /// <summary>
    /// Hashes a clone of the payload with the auxiliary UPCs attached by
    /// FirebirdItemService.AttachAuxiliaryUpcs. This uses the whole JSON text, not the '|'-joined
    /// field form.
    /// </summary>
    internal static string ComputeLegacySourceChecksum(
        System.Text.Json.Nodes.JsonObject payload,
        IEnumerable<string> auxiliaryUpcs)
    {
        var legacy = payload.DeepClone().AsObject();
        FirebirdItemService.AttachAuxiliaryUpcs(legacy, auxiliaryUpcs);
        return Sha256(legacy.ToJsonString());
    }

    private static int ReadInteger(System.Text.Json.Nodes.JsonObject payload, string name) => ReadIntegerNode(payload[name] ?? throw new InvalidOperationException($"Item field {name} is required."), name);
    /// <summary>
    /// Only plain integers are accepted, so "12" parses and "12.0" throws.
    /// </summary>
    private static int ReadIntegerNode(System.Text.Json.Nodes.JsonNode value, string name) => int.TryParse(value.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : throw new InvalidOperationException($"Item field {name} must be a whole number.");
    /// <summary>
    /// NumberStyles.Number allows a decimal point and thousands separators but no exponent, so
    /// "1,234.5" reads as 1234.5.
    /// </summary>
    private static decimal ReadDecimal(System.Text.Json.Nodes.JsonNode value, string name) => decimal.TryParse(value.ToString().Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : throw new InvalidOperationException($"Item field {name} must be a number.");
    /// <summary>
    /// Accepts true or false in any letter case, or any integer, where a nonzero value is true.
    /// </summary>
    private static bool ReadBoolean(System.Text.Json.Nodes.JsonNode value, string name) => bool.TryParse(value.ToString(), out var parsed) ? parsed : int.TryParse(value.ToString(), out var numeric) ? numeric != 0 : throw new InvalidOperationException($"Item field {name} must be true or false.");
    private static string ReadText(System.Text.Json.Nodes.JsonObject payload, string name) => payload[name]?.ToString().Trim() ?? "";
    /// <summary>
    /// The UPC loses all whitespace and is uppercased. The description loses the Forbidden
    /// characters, has its whitespace runs collapsed to single spaces, and is uppercased, so "it's
    /// (big)  box" becomes "ITS BIG BOX". Other text is only trimmed.
    /// </summary>
    public static string NormalizeText(string name, string value)
    {
        var trimmed = value.Trim();
        if (name == "upc") return new string(trimmed.Where(character => !char.IsWhiteSpace(character)).ToArray()).ToUpperInvariant();
        if (name != "description") return trimmed;
        const string Forbidden = "\"'()[]{}`%^><,!~";
        return string.Join(' ', new string(trimmed.Where(character => !Forbidden.Contains(character)).ToArray()).Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    }
    /// <summary>
    /// The output keeps the date only, so a parsed time of day is dropped.
    /// </summary>
    private static string NormalizeDate(string value, string name) => DateTime.TryParse(value.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var result) ? result.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : throw new InvalidOperationException($"Item field {name} must be a valid date.");
    /// <summary>
    /// Double-quotes an identifier and doubles any embedded quote, so a"b becomes "a""b".
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    private static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// The position of each entry fixes the SELECT column order, the reader index, the INSERT
    /// column order and the checksum text. Json is the payload key and Column is the ITEMS column.
    /// </summary>
    internal static readonly ItemField[] Fields =
    [
        new("code", "ID", ItemFieldKind.Integer), new("upc", "BARCODE", ItemFieldKind.Text), new("description", "DESCRIP", ItemFieldKind.Text),
        new("department_key", "DPTO", ItemFieldKind.Integer), new("section_key", "SECTION", ItemFieldKind.Integer), new("category_key", "CATEGORY", ItemFieldKind.Integer),
        new("group_key", "FAMILY", ItemFieldKind.Integer), new("division_key", "SELECTION", ItemFieldKind.Integer), new("vendor_key", "VENDOR", ItemFieldKind.Integer),
        new("reference", "REFERENCE", ItemFieldKind.Text), new("location", "LOCATION", ItemFieldKind.Text), new("wildcard", "WILDCARD", ItemFieldKind.Text),
        new("tax_table", "TAX_TABLE", ItemFieldKind.Integer), new("cost", "COST", ItemFieldKind.Decimal), new("price1", "PRICE1", ItemFieldKind.Decimal),
        new("vprice1", "VPRICE1", ItemFieldKind.Decimal), new("price2", "PRICE2", ItemFieldKind.Decimal), new("vprice2", "VPRICE2", ItemFieldKind.Decimal),
        new("point_bonus", "POINT_BONUS", ItemFieldKind.Integer), new("mix", "MIX", ItemFieldKind.Integer), new("deli", "DELI", ItemFieldKind.Boolean),
        new("wic", "WIC", ItemFieldKind.Boolean), new("food_stamp", "FOODSTAMP", ItemFieldKind.Boolean), new("max_on_hand", "MAXONHAND", ItemFieldKind.Decimal),
        new("order_point", "ORDER_POINT", ItemFieldKind.Decimal), new("min_on_hand", "MINONHAND", ItemFieldKind.Decimal), new("date_created", "DATECREATED", ItemFieldKind.Date),
        new("measure", "MEASURE", ItemFieldKind.Integer), new("case_qty", "CASEQTY", ItemFieldKind.Decimal), new("kit", "KIT", ItemFieldKind.Boolean),
        new("serial", "SERIAL", ItemFieldKind.Integer), new("image_path", "IMAGE_PATH", ItemFieldKind.Text), new("not_discount", "NOTDISCOUNT", ItemFieldKind.Boolean),
        new("controlled", "CONTROLLED", ItemFieldKind.Boolean), new("qty_ask", "QTY_ASK", ItemFieldKind.Boolean), new("price_ask", "PRICE_ASK", ItemFieldKind.Boolean),
        new("users", "USERS", ItemFieldKind.Integer), new("date_updated", "DATEUP", ItemFieldKind.Date), new("add_plus_tax", "ADDPLUSTAX", ItemFieldKind.Integer),
        new("kitchen", "KITCHEN", ItemFieldKind.Integer), new("volume", "VOLUMEN", ItemFieldKind.Decimal), new("unit_price", "UNITPRICE", ItemFieldKind.Decimal),
        new("unit_symbol", "UNITSYMBOL", ItemFieldKind.Text), new("unit", "UNIT", ItemFieldKind.Integer), new("bar", "BAR", ItemFieldKind.Integer),
        new("case_cost", "CASECOST", ItemFieldKind.Decimal), new("kds", "KDS", ItemFieldKind.Integer), new("kds_description", "KDSDESCRIP", ItemFieldKind.Text),
        new("unit_sale1", "UNITSALE1", ItemFieldKind.Integer), new("unit_sale2", "UNITSALE2", ItemFieldKind.Integer), new("unit_sale3", "UNITSALE3", ItemFieldKind.Integer),
        new("unit_sale4", "UNITSALE4", ItemFieldKind.Integer), new("unit_sale5", "UNITSALE5", ItemFieldKind.Integer), new("unit_name1", "UNITNAME1", ItemFieldKind.Text),
        new("unit_name2", "UNITNAME2", ItemFieldKind.Text), new("unit_name3", "UNITNAME3", ItemFieldKind.Text), new("unit_name4", "UNITNAME4", ItemFieldKind.Text),
        new("unit_name5", "UNITNAME5", ItemFieldKind.Text), new("price3", "PRICE3", ItemFieldKind.Decimal), new("price4", "PRICE4", ItemFieldKind.Decimal),
        new("price5", "PRICE5", ItemFieldKind.Decimal), new("vprice3", "VPRICE3", ItemFieldKind.Decimal), new("vprice4", "VPRICE4", ItemFieldKind.Decimal),
        new("vprice5", "VPRICE5", ItemFieldKind.Decimal), new("tax1", "TAX1", ItemFieldKind.Boolean), new("tax2", "TAX2", ItemFieldKind.Boolean),
        new("tax3", "TAX3", ItemFieldKind.Boolean), new("tax4", "TAX4", ItemFieldKind.Boolean), new("tax5", "TAX5", ItemFieldKind.Boolean),
        new("num_stock1", "NUMSTOCK1", ItemFieldKind.Text), new("num_stock2", "NUMSTOCK2", ItemFieldKind.Text), new("num_stock3", "NUMSTOCK3", ItemFieldKind.Text),
        new("markup_default", "MARKUPDEF", ItemFieldKind.Decimal), new("apl_no", "APLNO", ItemFieldKind.Text), new("x_sort", "XSORT", ItemFieldKind.Integer),
        new("fprice1", "FPRICE1", ItemFieldKind.Decimal), new("fprice2", "FPRICE2", ItemFieldKind.Decimal), new("fprice3", "FPRICE3", ItemFieldKind.Decimal),
        new("fprice4", "FPRICE4", ItemFieldKind.Decimal), new("fprice5", "FPRICE5", ItemFieldKind.Decimal)
    ];

    internal sealed record ItemField(string Json, string Column, ItemFieldKind Kind);
    internal enum ItemFieldKind { Text, Integer, Decimal, Boolean, Date }
    internal static string SelectColumns => SelectColumnsFor(null);
    /// <summary>
    /// Without an alias this gives "ID","BARCODE",... and with alias i it gives
    /// i."ID",i."BARCODE",..., always in Fields order.
    /// </summary>
    internal static string SelectColumnsFor(string? alias)
    {
        return string.Join(',', Fields.Select(field => string.IsNullOrWhiteSpace(alias) ? Quote(field.Column) : alias + "." + Quote(field.Column)));
    }
}
