/*
 * Reads and toggles two per-item publication flags in a Firebird ITEMS table, and keeps an
 * idempotency receipt for each write in a local SQLite edge_state table. Every Firebird call opens
 * a fresh unpooled connection and reads the system catalog to see which optional columns exist;
 * missing flag columns read as defaults (online off, kitchen hub on). Each state carries a
 * Revision, a SHA-256 over store identity, item id, both flags and schema availability, and a
 * write must present the revision it last saw. WriteAsync runs one write at a time per
 * organization/store pair, saves a pending receipt before updating, and confirms the change by
 * readback before and after commit. A replay with the same operation id either returns the
 * recorded outcome or settles an uncertain one by comparing revisions.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// The profiles store supplies Firebird connection details per organization and store, database is
/// used only for fallback error logging, and options supplies the directory of the local receipt
/// database.
/// </summary>
public sealed class FirebirdItemPublication(FirebirdConnectionProfileStore profiles, EdgeDatabase database, IOptions<EdgeOptions> options)
{
    internal const string OnlineColumn = "PUBLISH_ONLINE";
    internal const string KitchenHubColumn = "PUBLISH_KITCHENHUB";
    /// <summary>
    /// Defaults match the fallbacks in ReadStateAsync and State: 0 for online and 1 for kitchen
    /// hub, so adding a column does not change what existing rows read as.
    /// </summary>
    internal const string AddOnlineColumnSql = "ALTER TABLE ITEMS ADD PUBLISH_ONLINE SMALLINT DEFAULT 0 NOT NULL";
    internal const string AddKitchenHubColumnSql = "ALTER TABLE ITEMS ADD PUBLISH_KITCHENHUB SMALLINT DEFAULT 1 NOT NULL";
    /// <summary>
    /// Keyed by the scope hash and static, so all instances in the process share one gate per
    /// organization/store pair, while writes for other pairs run in parallel.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.Ordinal);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads for the stored receipt
    /// JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Rebuilt on each access; pooling is off, so each receipt read or save opens and closes its
    /// own connection to the file.
    /// </summary>
    private string LocalConnectionString => new SqliteConnectionStringBuilder
    {
        DataSource = Path.Combine(options.Value.DataDirectory, "product-edge.db"),
        Mode = SqliteOpenMode.ReadWriteCreate,
        Pooling = false
    }.ToString();

    /// <summary>
    /// Only Firebird driver errors become a 503; not-found and schema or value errors raised while
    /// reading pass through with their own codes. WriteAsync also calls this on replay, so it opens
    /// its own connection.
    /// </summary>
    public async Task<ItemPublicationState> ReadAsync(
        string organizationId, string storeId, int itemId, CancellationToken ct = default)
    {
        RequireItem(itemId);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, ct);
            await using var db = await ConnectAsync(profile, ct);
            // A snapshot transaction with NoWait raises a lock conflict at once instead of
            // blocking.
            await using var tx = db.BeginTransaction(ReadTransaction());
            return await ReadStateAsync(db, tx, organizationId, storeId, itemId, false, ct);
        }
        catch (FbException error)
        {
            throw new ItemPublicationException("item_publication_read_unavailable", 503, null, error);
        }
    }

    /// <summary>
    /// Returns the link values together with whether each column exists, so a caller can tell an
    /// absent column from an empty value. An absent image column yields null and an absent items
    /// column yields an empty string.
    /// </summary>
    public async Task<ItemPhotoLinks> ReadPhotoLinksAsync(
        string organizationId, string storeId, int itemId, CancellationToken ct = default)
    {
        RequireItem(itemId);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, ct);
            await using var db = await ConnectAsync(profile, ct);
            await using var tx = db.BeginTransaction(ReadTransaction());

            // Checks only that the column exists, unlike HasColumnAsync, which also checks its
            // type and throws on a mismatch.
            async Task<bool> ColumnAsync(string column)
            {
                await using var field = new FbCommand(
                    "SELECT COUNT(*) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='ITEMS' AND RDB$FIELD_NAME=@column",
                    db, tx);
                field.Parameters.AddWithValue("@column", column);
                return Convert.ToInt32(await field.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) > 0;
            }

            var image = await ColumnAsync("IMAGE_URL");
            var items = await ColumnAsync("ITEMS_URL");
            // When the soft-delete column exists, a deleted item is reported as not found.
            var softDelete = await FirebirdSoftDelete.HasColumnAsync(db, tx, "ITEMS", ct);
            await using var query = new FbCommand(PhotoLinksSql(image, items, softDelete), db, tx);
            query.Parameters.AddWithValue("@id", itemId);
            await using var row = await query.ExecuteReaderAsync(ct);
            if (!await row.ReadAsync(ct))
                throw new ItemPublicationException("item_publication_item_not_found", 404);
            return new ItemPhotoLinks(
                itemId,
                row.IsDBNull(0) ? null : row.GetString(0),
                row.IsDBNull(1) ? "" : row.GetString(1),
                image,
                items);
        }
        catch (FbException error)
        {
            throw new ItemPublicationException("item_photo_links_read_unavailable", 503, null, error);
        }
    }

    internal static string PhotoLinksSql(bool image, bool items, bool active = false) =>
        "SELECT " + (image ? "IMAGE_URL" : "NULL") + ',' + (items ? "COALESCE(ITEMS_URL,'')" : "''")
        + " FROM ITEMS WHERE ID=@id" + (active ? " AND COALESCE(DELETED,0)=0" : "");

    public async Task<ItemPublicationResult> WriteAsync(
        string organizationId, string storeId, int itemId, ItemPublicationWrite input,
        CancellationToken ct = default)
    {
        RequireItem(itemId);
        // Normalizing before hashing makes different spellings of the same GUID or revision
        // produce the same receipt key and request hash.
        input = Normalize(input);
        // Serializing the pair as a JSON array keeps the boundary between the two ids, so
        // ("a:b","c") and ("a","b:c") give different scopes.
        var scope = Hash(JsonSerializer.Serialize(new[] { organizationId, storeId }));
        // The key includes the scope, so one operation id reused in two stores yields two separate
        // receipts.
        var key = ReceiptKey(scope, input.OperationId);
        var requestHash = RequestHash(organizationId, storeId, itemId, input);
        var gate = Gates.GetOrAdd(scope, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        // Both are read in the catch block to decide how the receipt is closed.
        ItemPublicationReceipt? receipt = null;
        var commitStarted = false;
        try
        {
            receipt = await ReadReceiptAsync(key, ct);
            if (receipt is not null)
            {
                // Reusing an operation id with any different field is rejected with 409 before the
                // current state is read.
                EnsureSameRequest(requestHash, receipt);
                var current = await ReadAsync(organizationId, storeId, itemId, ct);
                if (receipt.Outcome == "confirmed")
                    return new ItemPublicationResult(input.OperationId, current, Replayed: true);
                if (receipt.Outcome == "conflict")
                    throw new ItemPublicationException("item_publication_changed", 409, current);
                // A pending or unconfirmed receipt is settled by readback: if the live revision
                // equals the predicted after-revision, the earlier write landed; otherwise the
                // caller gets 503 and may replay later.
                var matchesAfterState = receipt.After.Revision == current.Revision;
                if (!matchesAfterState)
                    throw new ItemPublicationException("item_publication_write_unconfirmed", 503, current);
                receipt = receipt with { Outcome = "confirmed" };
                // Uses CancellationToken.None so a cancelled request still records the
                // confirmation once it is known.
                await SaveReceiptAsync(key, receipt, "Information", "selection_confirmed_by_readback", CancellationToken.None);
                return new ItemPublicationResult(input.OperationId, current, Replayed: true);
            }

            var profile = await profiles.RequireAsync(organizationId, storeId, ct);
            await using var db = await ConnectAsync(profile, ct);
            // A NoWait write transaction fails at once on a lock conflict; that FbException
            // reaches the catch and maps to write_unavailable, because commit has not started.
            await using var tx = db.BeginTransaction(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait
                                      | FbTransactionBehavior.Write
            });
            // WITH LOCK holds the row from this read until commit, so no other writer can change
            // it between the revision check and the update.
            var before = await ReadStateAsync(db, tx, organizationId, storeId, itemId, true, ct);
            // Writes need both columns; this method never adds them, and EnsureSchemaAsync must
            // run first.
            if (!before.SchemaAvailable)
                throw new ItemPublicationException("item_publication_schema_required", 409, before);
            // A stale revision is stored as a final conflict receipt, so replaying the same
            // operation id keeps returning 409 and the caller needs a new id to retry.
            if (!string.Equals(before.Revision, input.ExpectedRevision, StringComparison.Ordinal))
            {
                receipt = new ItemPublicationReceipt(
                    input.OperationId, requestHash, itemId, input.Channel, input.Enabled, before, before, "conflict");
                await SaveReceiptAsync(key, receipt, "Warning", "selection_rejected_stale_revision", ct);
                throw new ItemPublicationException("item_publication_changed", 409, before);
            }
            // Predicts the post-write revision in memory so both readbacks can be compared with
            // it.
            var after = ApplySelection(organizationId, storeId, before, input.Channel, input.Enabled);
            receipt = new ItemPublicationReceipt(
                input.OperationId, requestHash, itemId, input.Channel, input.Enabled, before, after, "pending");
            // The pending receipt is written before Firebird is touched, so a crash after commit
            // leaves a record that a replay can settle by readback.
            await SaveReceiptAsync(key, receipt, "Information", "selection_requested", ct);
            await using (var update = new FbCommand(UpdateSql(input.Channel), db, tx))
            {
                update.Parameters.AddWithValue("@id", itemId);
                update.Parameters.AddWithValue("@enabled", input.Enabled ? 1 : 0);
                // The update matches on the previous values of both flags, so if the row changed,
                // zero rows are updated and the write is reported as a 409 conflict.
                update.Parameters.AddWithValue("@online", before.OnlineStore ? 1 : 0);
                update.Parameters.AddWithValue("@kitchenhub", before.KitchenHub ? 1 : 0);
                if (await update.ExecuteNonQueryAsync(ct) != 1)
                    throw new ItemPublicationException("item_publication_changed", 409, before);
            }
            // The first readback inside the same transaction checks the update before committing.
            var confirmed = await ReadStateAsync(db, tx, organizationId, storeId, itemId, false, ct);
            if (confirmed.Revision != after.Revision)
                throw new ItemPublicationException("item_publication_write_unconfirmed", 503, confirmed);
            // Set before CommitAsync because a commit that throws may still have been applied; the
            // catch then marks the receipt unconfirmed instead of conflict.
            commitStarted = true;
            await tx.CommitAsync(ct);
            // A new snapshot after commit confirms that the change is visible outside the write
            // transaction.
            await using var check = db.BeginTransaction(ReadTransaction());
            var persisted = await ReadStateAsync(db, check, organizationId, storeId, itemId, false, ct);
            if (persisted.Revision != after.Revision)
                throw new ItemPublicationException("item_publication_write_unconfirmed", 503, persisted);
            receipt = receipt with { Outcome = "confirmed" };
            await SaveReceiptAsync(key, receipt, "Information", "selection_saved", CancellationToken.None);
            return new ItemPublicationResult(input.OperationId, persisted, Replayed: false);
        }
        catch (Exception error)
        {
            // Error codes from ItemPublicationException are kept; any other error is classed by
            // whether commit had started.
            var code = error is ItemPublicationException publication
                ? publication.Code
                : commitStarted ? "item_publication_write_unconfirmed" : "item_publication_write_unavailable";
            // Failures while logging or saving the receipt are swallowed so the original error is
            // the one that surfaces.
            try
            {
                // Confirmed and conflict receipts are final and are never rewritten here; a
                // receipt whose commit had not started is closed as a conflict, since nothing was
                // written, and any other receipt is marked unconfirmed so a replay with the same
                // operation id settles it by readback.
                if (receipt is not null && receipt.Outcome is not "confirmed" and not "conflict")
                    await SaveReceiptAsync(
                        key, receipt with { Outcome = commitStarted ? "unconfirmed" : "conflict" }, "Error", code, CancellationToken.None);
                else
                    await database.WriteLogAsync("Error", "ItemPublication",
                        $"item={itemId}; channel={input.Channel}; outcome={code}", input.OperationId);
            }
            catch
            {
            }
            if (error is ItemPublicationException or OperationCanceledException)
                throw;
            // Any remaining non-cancellation error is wrapped as a 503 carrying the chosen code.
            throw new ItemPublicationException(code, 503, null, error);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Static, and runs on a caller-supplied open connection. verifiedBackup is the caller's own
    /// assertion, and nothing here checks it. Missing columns are added in one transaction, then
    /// checked again in a fresh snapshot.
    /// </summary>
    public static async Task EnsureSchemaAsync(
        FbConnection db, bool verifiedBackup, CancellationToken ct = default)
    {
        if (!verifiedBackup)
            throw new ItemPublicationException("item_publication_backup_required", 409);
        await using (var tx = db.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait
                                  | FbTransactionBehavior.Write
        }))
        {
            await using (var identity = new FbCommand(
                "SELECT f.RDB$FIELD_TYPE FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE WHERE r.RDB$RELATION_NAME='ITEMS' AND r.RDB$FIELD_NAME='ID'",
                db, tx))
            {
                var type = await identity.ExecuteScalarAsync(ct);
                // The ID column's catalog type code must equal 8, or the method refuses before any
                // DDL runs.
                if (type is null or DBNull || Convert.ToInt32(type, CultureInfo.InvariantCulture) != 8)
                    throw new ItemPublicationException("item_publication_identity_incompatible", 409);
            }
            foreach (var (column, sql) in new[]
                     {
                         (OnlineColumn, AddOnlineColumnSql),
                         (KitchenHubColumn, AddKitchenHubColumnSql)
                     })
            {
                // An existing column with the wrong shape throws here, and the transaction is
                // disposed without commit, so no column is added.
                if (await HasColumnAsync(db, tx, column, ct))
                    continue;
                await using (var add = new FbCommand(sql, db, tx))
                    await add.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
        }
        // The check runs after commit in a separate transaction, so it sees what was actually
        // committed.
        await using var verify = db.BeginTransaction(ReadTransaction());
        if (!await HasColumnAsync(db, verify, OnlineColumn, ct)
            || !await HasColumnAsync(db, verify, KitchenHubColumn, ct))
        {
            throw new ItemPublicationException("item_publication_schema_unconfirmed", 503);
        }
    }

    /// <summary>
    /// Only the two known column names are accepted. Returns false when the column is absent and
    /// true only when the type code is 7, the scale is null or 0, the column is not computed and
    /// the null flag is 1; any other shape throws 409 instead of counting as absent.
    /// </summary>
    internal static async Task<bool> HasColumnAsync(
        FbConnection db, FbTransaction tx, string column, CancellationToken ct)
    {
        if (column is not (OnlineColumn or KitchenHubColumn))
            throw new ArgumentOutOfRangeException(nameof(column));
        await using var command = new FbCommand(
            """
            SELECT f.RDB$FIELD_TYPE,f.RDB$FIELD_SCALE,f.RDB$COMPUTED_BLR,r.RDB$NULL_FLAG
            FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE
            WHERE r.RDB$RELATION_NAME='ITEMS' AND r.RDB$FIELD_NAME=@column
            """, db, tx);
        command.Parameters.AddWithValue("@column", column);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            return false;
        if (Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture) != 7
            || !reader.IsDBNull(1) && Convert.ToInt32(reader.GetValue(1), CultureInfo.InvariantCulture) != 0
            || !reader.IsDBNull(2) || reader.IsDBNull(3)
            || Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture) != 1)
        {
            throw new ItemPublicationException("item_publication_schema_incompatible", 409);
        }
        return true;
    }

    private static async Task<ItemPublicationState> ReadStateAsync(
        FbConnection db, FbTransaction tx, string org, string store, int itemId, bool withLock,
        CancellationToken ct)
    {
        var online = await HasColumnAsync(db, tx, OnlineColumn, ct);
        var kitchenHub = await HasColumnAsync(db, tx, KitchenHubColumn, ct);
        var activeOnly = await FirebirdSoftDelete.HasColumnAsync(db, tx, "ITEMS", ct) ? " AND COALESCE(DELETED,0)=0" : "";
        // The interpolated parts are only the class constants and fixed fragments; the item id
        // goes through @id.
        await using var item = new FbCommand(
            $"SELECT {(online ? OnlineColumn : "CAST(0 AS SMALLINT)")},{(kitchenHub ? KitchenHubColumn : "CAST(1 AS SMALLINT)")} FROM ITEMS WHERE ID=@id{activeOnly}{(withLock ? " WITH LOCK" : "")}", db, tx);
        item.Parameters.AddWithValue("@id", itemId);
        await using var reader = await item.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            throw new ItemPublicationException("item_publication_item_not_found", 404);
        return State(
            org, store, itemId,
            ReadFlag(reader.GetValue(0)),
            ReadFlag(reader.GetValue(1)),
            online && kitchenHub);
    }

    /// <summary>
    /// Accepts only 0 or 1; a stored 2, or a null, throws 409 instead of being treated as a
    /// boolean.
    /// </summary>
    internal static bool ReadFlag(object? value) => value is not null and not DBNull
        ? Convert.ToInt32(value, CultureInfo.InvariantCulture) switch
        { 0 => false, 1 => true, _ => throw new ItemPublicationException("item_publication_value_incompatible", 409) }
        : throw new ItemPublicationException("item_publication_value_incompatible", 409);

    /// <summary>
    /// The hash includes a version tag and the availability flag, so adding the schema changes the
    /// revision even when both flags keep their default values.
    /// </summary>
    internal static ItemPublicationState State(
        string org, string store, int id, bool online = false, bool kitchenHub = true,
        bool available = false) =>
        new(
            id, online, kitchenHub, available,
            Hash(JsonSerializer.Serialize(new object[]
                { "item-publication-v1", org, store, id, online, kitchenHub, available })));

    /// <summary>
    /// Only the chosen channel changes. Example: online false and kitchen hub true, with
    /// onlineStore enabled, becomes State(..., true, true, available).
    /// </summary>
    internal static ItemPublicationState ApplySelection(
        string org, string store, ItemPublicationState state, string channel, bool enabled) =>
        channel switch
        {
            "onlineStore" => State(
                org, store, state.ItemId, enabled, state.KitchenHub, state.SchemaAvailable),
            "kitchenHub" => State(
                org, store, state.ItemId, state.OnlineStore, enabled, state.SchemaAvailable),
            _ => throw new ItemPublicationException("item_publication_channel_invalid", 400)
        };

    /// <summary>
    /// Reformats the GUID in "D" form (lowercase and hyphenated) and rejects the empty GUID. The
    /// revision must be 64 hex digits, the length of Hash output, and is lowercased to match it.
    /// </summary>
    internal static ItemPublicationWrite Normalize(ItemPublicationWrite input)
    {
        if (!Guid.TryParse(input.OperationId, out var operation) || operation == Guid.Empty)
            throw new ItemPublicationException("item_publication_operation_invalid", 400);
        if (input.Channel is not ("onlineStore" or "kitchenHub"))
            throw new ItemPublicationException("item_publication_channel_invalid", 400);
        if (input.ExpectedRevision is null or { Length: not 64 }
            || !input.ExpectedRevision.All(Uri.IsHexDigit))
        {
            throw new ItemPublicationException("item_publication_revision_invalid", 400);
        }
        return input with
        {
            OperationId = operation.ToString("D"),
            ExpectedRevision = input.ExpectedRevision.ToLowerInvariant()
        };
    }

    /// <summary>
    /// Both branches compare both flags against their previous values, making the update a
    /// compare-and-set.
    /// </summary>
    internal static string UpdateSql(string channel) => channel switch
    {
        "onlineStore" => "UPDATE ITEMS SET " + OnlineColumn
            + "=@enabled WHERE ID=@id AND PUBLISH_ONLINE=@online AND PUBLISH_KITCHENHUB=@kitchenhub",
        "kitchenHub" => "UPDATE ITEMS SET " + KitchenHubColumn
            + "=@enabled WHERE ID=@id AND PUBLISH_ONLINE=@online AND PUBLISH_KITCHENHUB=@kitchenhub",
        _ => throw new ItemPublicationException("item_publication_channel_invalid", 400)
    };

    /// <summary>
    /// Produces 64 lowercase hex characters, which is the format Normalize requires for revisions.
    /// </summary>
    private static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    internal static string ReceiptKey(string scope, string operationId) =>
        "item_publication:operation:v1:" + scope + ":" + operationId;

    /// <summary>
    /// Covers identity and every input field, so any change to a request replayed under the same
    /// operation id is detected.
    /// </summary>
    internal static string RequestHash(
        string org, string store, int itemId, ItemPublicationWrite input) =>
        Hash(JsonSerializer.Serialize(new object[]
            { org, store, itemId, input.OperationId, input.Channel, input.Enabled, input.ExpectedRevision }));

    internal static void EnsureSameRequest(string requestHash, ItemPublicationReceipt receipt)
    {
        if (!string.Equals(requestHash, receipt.RequestHash, StringComparison.Ordinal))
            throw new ItemPublicationException("item_publication_operation_reused", 409);
    }

    /// <summary>
    /// Rejects zero and negative ids with 400 before any connection is opened.
    /// </summary>
    private static void RequireItem(int id)
    {
        if (id <= 0)
            throw new ItemPublicationException("item_publication_item_invalid", 400);
    }

    private static FbTransactionOptions ReadTransaction() => new()
    {
        TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait
                              | FbTransactionBehavior.Read
    };

    /// <summary>
    /// Builds an unpooled dialect-3 connection with timeouts in seconds; if opening fails, the
    /// connection is disposed before the error is rethrown.
    /// </summary>
    private static async Task<FbConnection> ConnectAsync(
        ProtectedFirebirdConnectionProfile profile, CancellationToken ct)
    {
        var db = new FbConnection(new FbConnectionStringBuilder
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
            CommandTimeout = 20
        }.ConnectionString);
        try
        {
            await db.OpenAsync(ct);
            return db;
        }
        catch
        {
            await db.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns null when no row exists or the value is not a string; JSON that deserializes to null
    /// throws 503.
    /// </summary>
    internal async Task<ItemPublicationReceipt?> ReadReceiptAsync(string key, CancellationToken ct)
    {
        await using var db = new SqliteConnection(LocalConnectionString);
        await db.OpenAsync(ct);
        await using var query = db.CreateCommand();
        query.CommandText = "SELECT value FROM edge_state WHERE key=$key";
        query.Parameters.AddWithValue("$key", key);
        return await query.ExecuteScalarAsync(ct) is string json
            ? JsonSerializer.Deserialize<ItemPublicationReceipt>(json, JsonOptions)
              ?? throw new ItemPublicationException("item_publication_receipt_unreadable", 503)
            : null;
    }

    /// <summary>
    /// Reads, checks and writes within one SQLite transaction, so the receipt and its log line are
    /// stored together or not at all.
    /// </summary>
    internal async Task SaveReceiptAsync(
        string key, ItemPublicationReceipt receipt, string level, string outcome, CancellationToken ct)
    {
        await using var db = new SqliteConnection(LocalConnectionString);
        await db.OpenAsync(ct);
        await using var tx = db.BeginTransaction();
        await using (var existing = db.CreateCommand())
        {
            existing.Transaction = tx;
            existing.CommandText = "SELECT value FROM edge_state WHERE key=$key";
            existing.Parameters.AddWithValue("$key", key);
            if (await existing.ExecuteScalarAsync(ct) is string json)
            {
                var current = JsonSerializer.Deserialize<ItemPublicationReceipt>(json, JsonOptions)
                              ?? throw new ItemPublicationException("item_publication_receipt_unreadable", 503);
                // A different request under the same key throws 409, and the stored receipt stays
                // as it is.
                EnsureSameRequest(receipt.RequestHash, current);
                // A pending receipt may only create a key, never overwrite an existing one.
                if (receipt.Outcome == "pending")
                    throw new ItemPublicationException("item_publication_write_unconfirmed", 503);
                // A confirmed receipt is never downgraded; in that case the method returns without
                // writing the receipt or a log line.
                if (current.Outcome == "confirmed" && receipt.Outcome != "confirmed")
                    return;
            }
        }
        await using var command = db.CreateCommand();
        command.Transaction = tx;
        // Upserts the receipt and appends a log row in a single command inside the transaction.
        command.CommandText =
            """
            INSERT INTO edge_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value;
            INSERT INTO sync_log(timestamp_utc,level,phase,message,operation_id)
            VALUES($time,$level,'ItemPublication',$message,$operation);
            """;
        command.Parameters.AddWithValue("$key", key);
        command.Parameters.AddWithValue("$value", JsonSerializer.Serialize(receipt, JsonOptions));
        // The "O" format stores a round-trippable UTC timestamp.
        command.Parameters.AddWithValue("$time", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$level", level);
        command.Parameters.AddWithValue("$message",
            $"item={receipt.ItemId}; channel={receipt.Channel}; enabled={receipt.Enabled}; outcome={outcome}");
        command.Parameters.AddWithValue("$operation", receipt.OperationId);
        await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}
