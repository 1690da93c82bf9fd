/*
 * Mirrors items from a legacy Firebird ITEMS table into the local store and also queries that
 * table live. Each Firebird read here opens an unpooled connection and a read-only snapshot
 * transaction. It filters out soft-deleted rows with a generated predicate, attaches barcodes from
 * the optional ITEMS_AUX table, and checksums each payload. SearchAsync serves paged or filtered
 * lookups and marks matching unchanged rows synchronized, while RefreshAsync flushes queued local
 * edits first and then diffs the whole source against stored item and balance checksums. The _gate
 * semaphore serializes search, refresh and single-record flush, and because it is not reentrant
 * none of them may call another while holding it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;

namespace OblaRo.ProductEdge;

public sealed class FirebirdItemService
{
    /// <summary>
    /// _gate admits one caller at a time. Holding it while already inside SearchAsync, RefreshAsync
    /// or FlushRecordAsync and then calling one of them would deadlock.
    /// </summary>
    private FirebirdConnectionProfileStore _profiles; private FirebirdItemRepository _repository; private FirebirdItemWriteBackService _writeBack; private EdgeDatabase _database; private readonly EdgeOptions _options; private readonly SemaphoreSlim _gate;

    /// <summary>
    /// The options are read once here, so later option changes do not reach this instance.
    /// </summary>
    public FirebirdItemService(FirebirdConnectionProfileStore profiles, FirebirdItemRepository repository, FirebirdItemWriteBackService writeBack, EdgeDatabase database, IOptions<EdgeOptions> options) { _profiles = profiles; _repository = repository; _writeBack = writeBack; _database = database; _options = options.Value; _gate = new SemaphoreSlim(1, 1); }

    /// <summary>
    /// Returns at most 100 rows, plus one extra when lookAhead is set. Search hits that are not
    /// pending and whose checksum matches the stored one are marked synchronized as a side effect.
    /// </summary>
    public async Task<IReadOnlyList<FirebirdItemActiveRecord>> SearchAsync(string organizationId, string storeId, string query, string searchBy, int limit = 100, CancellationToken cancellationToken = default, int offset = 0, bool lookAhead = false)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
            // A null or blank query becomes "", which selects the unfiltered initial-load listing
            // instead of a search.
            var normalized = query?.Trim().ToUpperInvariant() ?? "";
            var mode = NormalizeSearchMode(searchBy);
            var words = FirebirdCatalogSearch.Words(normalized);
            // Out-of-range limits are clamped, so limit 0 becomes 1 and limit 500 becomes 100.
            int take = Math.Clamp(limit, 1, 100);
            // Pooling is off, so each call opens and closes its own connection. The command
            // timeout is clamped to 5–600 seconds, so a configured 1000 becomes 600.
            var builder = new FbConnectionStringBuilder { Database = profile.Database, DataSource = profile.Host, Port = profile.Port, UserID = profile.User, Password = profile.Password, Charset = profile.Charset, Dialect = 3, Pooling = false, NoGarbageCollect = true, NoDatabaseTriggers = true, ConnectionTimeout = 15, CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600), ServerType = FbServerType.Default };
            await using var connection = new FbConnection(builder.ConnectionString); await connection.OpenAsync(cancellationToken);
            // Concurrency isolation gives one consistent snapshot for the alternatives,
            // soft-delete, item and ITEMS_AUX queries. NoWait makes a lock conflict fail at once
            // instead of blocking while _gate is held.
            await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency }, cancellationToken);
            // Barcode alternatives are only looked up in barcode mode. Their count changes the
            // generated SQL, so it must match the parameters added below.
            var initialLoad = normalized.Length == 0; var alternatives = mode == "barcode" ? await FirebirdBarcodePolicy.SearchAlternativesAsync(normalized, connection, transaction, cancellationToken) : Array.Empty<string>();
            // The predicate is SQL text for alias "i" and is spliced into either query; when
            // nothing is deleted the builders default to "1=1".
            string active = await FirebirdSoftDelete.PredicateAsync(connection, transaction, "ITEMS", "i", cancellationToken);
            await using var command = new FbCommand(initialLoad ? BuildInitialLoadSql(take, offset, lookAhead, active) : BuildActiveSearchSql(take, mode, words.Length, offset, lookAhead, active, alternatives.Length), connection, transaction);
            // The initial-load SQL has no placeholders, so parameters are only bound for an actual
            // search.
            if (!initialLoad) FirebirdCatalogSearch.AddParameters(command, normalized, mode, words, alternatives);
            // Rows whose payload code is not an integer of at least 1 are dropped. A NULL balance
            // reads as 0, although the SQL already coalesces it.
            var rows = new List<(int code, string sourceKey, JsonObject payload)>(); await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
            { while (await reader.ReadAsync(cancellationToken)) { var payload = FirebirdItemWriteBackService.ReadPayload(reader); var sourceKey = payload["code"]?.ToString() ?? "0"; if (int.TryParse(sourceKey, NumberStyles.Integer, CultureInfo.InvariantCulture, out int itemId) && itemId >= 1) { decimal balance = reader.IsDBNull(reader.GetOrdinal("EDGE_BALANCE")) ? 0m : Convert.ToDecimal(reader.GetValue(reader.GetOrdinal("EDGE_BALANCE")), CultureInfo.InvariantCulture); payload["balance"] = balance; rows.Add((itemId, sourceKey, payload)); } } }
            // ReadAuxiliaryUpcsAsync queries only the first 100 distinct codes passed in.
            var auxiliaryUpcs = await ReadAuxiliaryUpcsAsync(connection, transaction, rows.Select(value => value.code), cancellationToken);
            // States are resolved by the raw code, but the loop below looks them up by its
            // normalized form.
            var existingStates = await _repository.ResolveRecordStatesAsync(storeId, rows.Select(value => value.sourceKey), cancellationToken);
            // Items with a pending local edit keep their stored id and version and are not
            // overwritten. Only non-pending rows get their checksum and verified projection
            // refreshed, so an unconfirmed write-back is not shadowed by the older legacy state.
            // Rows that are new or changed since the last refresh are left for refresh to queue.
            var checksums = await _repository.ReadChecksumsAsync(storeId, cancellationToken);
            // Codes are normalized before lookup, so " 007" and "7" share one state and one
            // deterministic id. The checksum is computed after the auxiliary barcodes are
            // attached, so barcode changes count as changes. Committing a read-only transaction
            // only ends the snapshot.
            var result = new List<FirebirdItemActiveRecord>(rows.Count); foreach (var row in rows) { AttachAuxiliaryUpcs(row.payload, auxiliaryUpcs.TryGetValue(row.code, out var barcodes) ? barcodes : []); var sourceKey = NormalizeCode(row.sourceKey); var existingState = existingStates.GetValueOrDefault(sourceKey); var recordId = existingState?.RecordId ?? DeterministicId(organizationId, storeId, sourceKey); result.Add(new FirebirdItemActiveRecord(recordId, existingState?.RecordVersion ?? 0L, row.payload, existingState?.Pending == true)); var checksum = ComputeSourceChecksum(row.payload); if (existingState?.Pending != true && checksums.TryGetValue(recordId, out var known) && known == checksum) { await _repository.MarkSynchronizedAsync(storeId, recordId, checksum, cancellationToken); await _database.RefreshVerifiedItemProjectionAsync(storeId, recordId, row.payload.ToJsonString(), cancellationToken); } } await transaction.CommitAsync(cancellationToken); return result;
        }
        finally { _gate.Release(); }
    }

    /// <summary>The store's items as last read from Firebird (the local items projection).</summary>
    public async Task<JsonArray> ReadAsync(string storeId, CancellationToken cancellationToken = default) => JsonNode.Parse(await _database.ReadLocalRecordsJsonAsync("items", storeId))!.AsArray();

    /// <summary>
    /// With queueChanges false nothing is flushed or queued, but checksums are still advanced.
    /// Differences seen in that run will therefore not be queued by a later refresh.
    /// </summary>
    public async Task<FirebirdItemRefreshResult> RefreshAsync(string organizationId, string storeId, bool queueChanges, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The flush runs before the source read, so records just written back are compared in
            // their written state. A missing mapping defaults to ITEMS and is persisted by
            // SaveMappingAsync.
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken); var mapping = await _repository.ReadMappingAsync(storeId, cancellationToken) ?? new FirebirdItemMapping("ITEMS", true); var written = queueChanges ? await _writeBack.FlushAsync(organizationId, storeId, mapping, null, cancellationToken) : new FirebirdItemWriteBackResult(0, 0, 0); var source = await ReadSourceAsync(profile, organizationId, storeId, cancellationToken); await _repository.SaveMappingAsync(storeId, mapping, cancellationToken); var checksums = await _repository.ReadChecksumsAsync(storeId, cancellationToken); var balanceChecksums = await _repository.ReadBalanceChecksumsAsync(storeId, cancellationToken); var currentIds = source.Select(value => value.RecordId).ToHashSet(StringComparer.Ordinal); var currentBalanceIds = source.Select(value => value.Code).ToHashSet(StringComparer.Ordinal); int queued = 0;
            // A record with a stored checksum but no current source row is treated as deleted. It
            // counts as queued only when a delete was actually saved, and its checksum is
            // forgotten either way.
            foreach (var stale in checksums.Keys.Where(recordId => !currentIds.Contains(recordId)).ToArray()) { if (queueChanges && await _database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "items", stale, cancellationToken: cancellationToken) is not null) queued++; await _repository.ForgetSynchronizedAsync(storeId, stale, cancellationToken); }
            // The checksums dictionary was read before this loop. Items marked here therefore do
            // not also fall into the unchanged pass below.
            foreach (var item in source.Where(p => !checksums.TryGetValue(p.RecordId, out var old) || old != p.Checksum)) { if (queueChanges) { await _database.SaveReplicaRecordFromFirebirdAsync(new ReplicaRecordWrite(organizationId, storeId, "items", "upsert", item.RecordId, item.Payload.ToJsonString(), false, false)); queued++; } await _repository.MarkSynchronizedAsync(storeId, item.RecordId, item.Checksum, cancellationToken); }
            // Unchanged items only get their verified projection refreshed, so nothing is queued
            // for them.
            foreach (var item in source.Where(x => checksums.TryGetValue(x.RecordId, out var current) && current == x.Checksum)) await _database.RefreshVerifiedItemProjectionAsync(storeId, item.RecordId, item.Payload.ToJsonString(), cancellationToken);
            // Balances are tracked by item code rather than record id, with their own checksum set
            // but the same stale-then-changed order.
            foreach (var stale in balanceChecksums.Keys.Where(recordId => !currentBalanceIds.Contains(recordId)).ToArray()) { if (queueChanges && await _database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "inventory_balances", stale, cancellationToken: cancellationToken) is not null) queued++; await _repository.ForgetBalanceSynchronizedAsync(storeId, stale, cancellationToken); }
            // The balance checksum is the SHA-256 of the serialized balance JSON, so a change to
            // the balance value or the record id re-queues it.
            foreach (var item in source.Where(by => !balanceChecksums.TryGetValue(by.Code, out var current) || current != by.BalanceChecksum)) { if (queueChanges) { await _database.SaveReplicaRecordFromFirebirdAsync(new ReplicaRecordWrite(organizationId, storeId, "inventory_balances", "upsert", item.Code, item.BalancePayload, false, false)); queued++; } await _repository.MarkBalanceSynchronizedAsync(storeId, item.Code, item.BalanceChecksum, cancellationToken); }
            // Returns the source row count, the number of upserts and deletes queued, and the rows
            // applied by the flush (0 when queueChanges is false).
            return new FirebirdItemRefreshResult(source.Count, queued, written.Applied);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Flushes only the given record's queued write-back, taking the gate like RefreshAsync; the
    /// read and queued counts are always 0.
    /// </summary>
    public async Task<FirebirdItemRefreshResult> FlushRecordAsync(string organizationId, string storeId, string recordId, CancellationToken cancellationToken = default) { await _gate.WaitAsync(cancellationToken); try { var mapping = await _repository.ReadMappingAsync(storeId, cancellationToken) ?? new FirebirdItemMapping("ITEMS", true); var written = await _writeBack.FlushAsync(organizationId, storeId, mapping, recordId, cancellationToken); return new FirebirdItemRefreshResult(0, 0, written.Applied); } finally { _gate.Release(); } }

    /// <summary>
    /// The queue is read without the gate; only the SearchAsync call below takes it, so this method
    /// must not run while the gate is held.
    /// </summary>
    public async Task<bool> ExpireRecordAsync(string organizationId, string storeId, string recordId, TimeSpan minimumAge, CancellationToken cancellationToken = default)
    {
        var queued = (await _repository.ReadQueueAsync(storeId, cancellationToken)).FirstOrDefault(value => value.Item1.RecordId == recordId);
        // A record younger than minimumAge is kept. For example, with a 10-minute minimum an entry
        // queued 4 minutes ago has QueuedUtc after now minus 10 minutes, so the method returns
        // false.
        if (queued.Item1 is null || queued.Item1.QueuedUtc > DateTimeOffset.UtcNow.Subtract(minimumAge)) return false;
        var payload = FirebirdItemWriteBackService.NormalizePayload(queued.Item1.PayloadJson); var code = payload["code"]?.ToString() ?? "";
        // The search can return near matches, so only a row whose code equals the queued code
        // exactly (ordinal) is taken as the current source state.
        var sourceState = (await SearchAsync(organizationId, storeId, code, "barcode", 50, cancellationToken)).FirstOrDefault(value => string.Equals(value.Payload["code"]?.ToString(), code, StringComparison.Ordinal));
        // The source payload is normalized the same way as the queued one before it is
        // checksummed.
        var sourcePayload = sourceState?.Payload is null ? null : FirebirdItemWriteBackService.NormalizePayload(sourceState.Payload.ToJsonString());
        // When no exact match exists, null payload and checksum are passed, leaving the handling
        // of a vanished source row to ExpireItemWriteBackAsync.
        return await _database.ExpireItemWriteBackAsync(storeId, recordId, sourcePayload?.ToJsonString(), sourcePayload is null ? null : ComputeSourceChecksum(sourcePayload), minimumAge, cancellationToken);
    }

    /// <summary>
    /// One active ITEMS row, with its item payload and checksum plus the serialized balance record
    /// and its own checksum.
    /// </summary>
    private sealed record SourceItem(string RecordId, string Code, JsonObject Payload, string Checksum, string BalancePayload, string BalanceChecksum);
    /// <summary>
    /// Reads every active item (capped at 100000 by RefreshSql) in one snapshot transaction with
    /// the same connection settings as SearchAsync.
    /// </summary>
    private async Task<IReadOnlyList<SourceItem>> ReadSourceAsync(ProtectedFirebirdConnectionProfile profile, string organizationId, string storeId, CancellationToken cancellationToken)
    {
        var builder = new FbConnectionStringBuilder { Database = profile.Database, DataSource = profile.Host, Port = profile.Port, UserID = profile.User, Password = profile.Password, Charset = profile.Charset, Dialect = 3, Pooling = false, NoGarbageCollect = true, NoDatabaseTriggers = true, ConnectionTimeout = 15, CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600), ServerType = FbServerType.Default };
        await using var connection = new FbConnection(builder.ConnectionString); await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency }, cancellationToken);
        // With no id filter, all ITEMS_AUX barcodes are loaded, so this path has no 100-item
        // bound.
        var auxiliaryUpcs = await ReadAuxiliaryUpcsAsync(connection, transaction, cancellationToken);
        // The soft-delete filter is injected by replacing the literal "ORDER BY i.ID" in
        // RefreshSql. If that text changes, the replace silently does nothing and deleted rows are
        // included.
        string active = await FirebirdSoftDelete.PredicateAsync(connection, transaction, "ITEMS", "i", cancellationToken); await using var command = new FbCommand(RefreshSql.Replace("ORDER BY i.ID", $"WHERE {active} ORDER BY i.ID", StringComparison.Ordinal), connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken); var result = new List<SourceItem>();
        // The record id comes from the repository, with the deterministic id as fallback. The
        // balance JSON uses web serializer defaults, and its keys item_key, item_code and balance
        // are unaffected by camel-casing.
        while (await reader.ReadAsync(cancellationToken)) { var payload = FirebirdItemWriteBackService.ReadPayload(reader); var code = payload["code"]?.ToString() ?? "0"; if (int.TryParse(code, out var itemId) && itemId >= 1) { AttachAuxiliaryUpcs(payload, auxiliaryUpcs.TryGetValue(itemId, out var barcodes) ? barcodes : []); var recordId = await _repository.ResolveRecordIdAsync(storeId, code, DeterministicId(organizationId, storeId, code), cancellationToken); var balance = reader.IsDBNull(reader.GetOrdinal("EDGE_BALANCE")) ? 0m : Convert.ToDecimal(reader.GetValue(reader.GetOrdinal("EDGE_BALANCE")), CultureInfo.InvariantCulture); var balancePayload = JsonSerializer.Serialize(new { item_key = recordId, item_code = code, balance }, new JsonSerializerOptions(JsonSerializerDefaults.Web)); result.Add(new(recordId, code, payload, ComputeSourceChecksum(payload), balancePayload, Sha256(balancePayload))); } }
        await transaction.CommitAsync(cancellationToken); return result;
    }
    /// <summary>
    /// Trims, drops blanks, de-duplicates and sorts case-insensitively, replacing any earlier
    /// value. For example, [" 12 ", "", "ab", "AB"] becomes ["12", "ab"], so the same set always
    /// yields the same payload and checksum.
    /// </summary>
    internal static void AttachAuxiliaryUpcs(JsonObject payload, IEnumerable<string> barcodes) => payload["auxiliary_upcs"] = new JsonArray(barcodes.Select(value => value.Trim()).Where(value => value.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(value => value, StringComparer.OrdinalIgnoreCase).Select(value => (JsonNode?)JsonValue.Create(value)).ToArray());
    internal static string ComputeSourceChecksum(JsonObject payload) => FirebirdItemWriteBackService.ComputeChecksum(payload);

    /// <summary>
    /// Passes null ids, which makes the overload below read every item's barcodes.
    /// </summary>
    private static async Task<IReadOnlyDictionary<int, string[]>> ReadAuxiliaryUpcsAsync(FbConnection connection, FbTransaction transaction, CancellationToken cancellationToken) => await ReadAuxiliaryUpcsAsync(connection, transaction, null, cancellationToken);

    /// <summary>
    /// Returns an empty map when the ITEMS_AUX user table does not exist or the id list is empty.
    /// Otherwise it returns each item's case-insensitively distinct, sorted barcodes.
    /// </summary>
    private static async Task<IReadOnlyDictionary<int, string[]>> ReadAuxiliaryUpcsAsync(FbConnection connection, FbTransaction transaction, IEnumerable<int>? itemIds, CancellationToken cancellationToken)
    {
        // The lookup in RDB$RELATIONS ignores system tables, so the item query below is never
        // issued on databases without the table.
        await using var exists = new FbCommand("SELECT COUNT(*) FROM RDB$RELATIONS\nWHERE TRIM(RDB$RELATION_NAME)='ITEMS_AUX'\n  AND COALESCE(RDB$SYSTEM_FLAG,0)=0", connection, transaction);
        if (Convert.ToInt32(await exists.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture) == 0) return new Dictionary<int, string[]>();
        // An empty id list returns before any query is built, since "IN ()" would be invalid SQL;
        // ids past the first 100 distinct are not looked up.
        var boundedItemIds = itemIds?.Distinct().Take(100).ToArray(); if (boundedItemIds is { Length: 0 }) return new Dictionary<int, string[]>();
        // Each id gets its own @idN placeholder, so ids are bound as integers rather than
        // concatenated into the SQL.
        var itemFilter = boundedItemIds is null ? "" : " AND ID IN (" + string.Join(',', boundedItemIds.Select((_, index) => $"@id{index}")) + ")";
        var grouped = new Dictionary<int, List<string>>(); await using var command = new FbCommand($"SELECT ID,BARCODE FROM ITEMS_AUX WHERE BARCODE IS NOT NULL{itemFilter} ORDER BY ID,BARCODE", connection, transaction);
        if (boundedItemIds is not null) for (int index = 0; index < boundedItemIds.Length; index++) command.Parameters.Add($"@id{index}", FbDbType.Integer).Value = boundedItemIds[index];
        // Rows with an id below 1 or a blank trimmed barcode are skipped. A repeat that differs
        // only in case keeps the first spelling read.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken); while (await reader.ReadAsync(cancellationToken)) { var itemId = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture); var barcode = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture)?.Trim() ?? ""; if (itemId >= 1 && barcode.Length > 0) { if (!grouped.TryGetValue(itemId, out var values)) grouped[itemId] = values = []; if (!values.Contains(barcode, StringComparer.OrdinalIgnoreCase)) values.Add(barcode); } }
        // Sorting again here keeps the case-insensitive order independent of the database
        // collation used by ORDER BY.
        return grouped.ToDictionary(pair => pair.Key, pair => pair.Value.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Hashes "org|store|ITEMS|key", keeps the first 16 bytes, and sets byte 6's high nibble to 5
    /// and byte 8's top bits to 10. Identical inputs therefore always give the same GUID string.
    /// </summary>
    private static string DeterministicId(string organizationId, string storeId, string sourceKey) { var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{organizationId}|{storeId}|ITEMS|{sourceKey}")); Span<byte> bytes = stackalloc byte[16]; hash.AsSpan(0, 16).CopyTo(bytes); bytes[6] = (byte)((bytes[6] & 0x0f) | 0x50); bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80); return new Guid(bytes).ToString(); }
    /// <summary>
    /// Caps the refresh at 100000 rows and defaults a missing ITEMS_BAL row to balance 0.
    /// </summary>
    internal static string RefreshSql => $"SELECT FIRST 100000 {FirebirdItemWriteBackService.SelectColumnsFor("i")},\n       COALESCE(b.BALANCE,0) AS EDGE_BALANCE\nFROM ITEMS i\nLEFT JOIN ITEMS_BAL b ON b.ID=i.ID\nORDER BY i.ID";
    /// <summary>
    /// The inner query pages IDs by BARCODE then ID, and the outer join fetches full columns only
    /// for those IDs. For example, limit 250, lookAhead true and offset -5 gives FIRST 101 SKIP 0.
    /// </summary>
    internal static string BuildInitialLoadSql(int limit, int offset = 0, bool lookAhead = false, string active = "1=1") => $"SELECT FIRST {Math.Clamp(limit, 1, 100) + (lookAhead ? 1 : 0)} {FirebirdItemWriteBackService.SelectColumnsFor("i")},\n       COALESCE(b.BALANCE,0) AS EDGE_BALANCE\nFROM (SELECT FIRST {Math.Clamp(limit, 1, 100) + (lookAhead ? 1 : 0)} SKIP {Math.Max(0, offset)} i.ID FROM ITEMS i WHERE {active} ORDER BY i.BARCODE,i.ID) matched\nJOIN ITEMS i ON i.ID=matched.ID\nLEFT JOIN ITEMS_BAL b ON b.ID=i.ID\nORDER BY i.BARCODE,i.ID";
    /// <summary>
    /// Builds the page query for a non-empty search; the where clause expects the word and
    /// alternative counts used when binding parameters.
    /// </summary>
    internal static string BuildActiveSearchSql(int limit, string searchBy = "barcode", int wordCount = 1, int offset = 0, bool lookAhead = false, string active = "1=1", int alternativeCount = 0)
    {
        var mode = NormalizeSearchMode(searchBy);
        var where = FirebirdCatalogSearch.Where(mode, wordCount, true, false, alternativeCount);
        var order = FirebirdCatalogSearch.Order(mode, true, false, alternativeCount);
        // Section searches page the matching IDs in a derived table and then join back, like the
        // initial load.
        if (mode == "section") return $"SELECT FIRST {Math.Clamp(limit, 1, 100) + (lookAhead ? 1 : 0)} {FirebirdItemWriteBackService.SelectColumnsFor("i")},\n       COALESCE(b.BALANCE,0) AS EDGE_BALANCE\nFROM (SELECT FIRST {Math.Clamp(limit, 1, 100) + (lookAhead ? 1 : 0)} SKIP {Math.Max(0, offset)} i.ID FROM ITEMS i\n      WHERE ({where}) AND {active} ORDER BY {order}) matched\nJOIN ITEMS i ON i.ID=matched.ID\nLEFT JOIN ITEMS_BAL b ON b.ID=i.ID\nORDER BY {order}";
        // Other modes apply FIRST and SKIP directly to the joined, filtered query.
        return $"SELECT FIRST {Math.Clamp(limit, 1, 100) + (lookAhead ? 1 : 0)} SKIP {Math.Max(0, offset)} {FirebirdItemWriteBackService.SelectColumnsFor("i")},\n       COALESCE(b.BALANCE,0) AS EDGE_BALANCE\nFROM ITEMS i\nLEFT JOIN ITEMS_BAL b ON b.ID=i.ID\nWHERE ({where}) AND {active}\nORDER BY {order}";
    }
    internal static string NormalizeSearchMode(string? value) => FirebirdCatalogSearch.NormalizeMode(value);

    /// <summary>
    /// NormalizeCode turns numeric codes into their canonical integer text, for example " 0042 " to
    /// "42", and uppercases others, for example "ab-1" to "AB-1". Sha256 returns lowercase hex.
    /// </summary>
    private static string NormalizeCode(string value) => long.TryParse(value.Trim(), out var number) ? number.ToString(CultureInfo.InvariantCulture) : value.Trim().ToUpperInvariant(); private static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}
