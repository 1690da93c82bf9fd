/*
 * Mirrors the ID and DESCRIP columns of a Firebird SELECTION table into a local division cache and
 * queues replica deletes and upserts for rows that changed. RefreshAsync and FlushRecordAsync
 * share one semaphore. Each resolves the connection profile and the stored or detected column
 * mapping, optionally writes local edits back, reads a bounded source snapshot and replaces the
 * cache. FirebirdDivisionWriteBackSignal pairs a concurrent queue with a counting semaphore so
 * callers can wake the worker early. FirebirdDivisionSyncWorker drains those signals and then runs
 * a queued refresh when this node is the primary.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>Read-only, synchronized Firebird SELECTION cache: exactly two columns, 10000 rows max.</summary>
public sealed class FirebirdDivisionService
{
    /// <summary>
    /// Web defaults give camelCase, case-insensitive JSON for the replica payloads built by
    /// ToReplicaPayload.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IFirebirdSchemaAnalyzer _analyzer;
    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly FirebirdDivisionRepository _repository;
    private readonly FirebirdDivisionWriteBackService _writeBack;
    private readonly EdgeDatabase _database;
    private readonly EdgeOptions _options;
    /// <summary>
    /// Both RefreshAsync and FlushRecordAsync take this gate, so on one service instance
    /// write-back, snapshot read and cache replacement never interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    public FirebirdDivisionService(IFirebirdSchemaAnalyzer analyzer, FirebirdConnectionProfileStore profiles, FirebirdDivisionRepository repository, FirebirdDivisionWriteBackService writeBack, EdgeDatabase database, Microsoft.Extensions.Options.IOptions<EdgeOptions> options)
    { _analyzer = analyzer; _profiles = profiles; _repository = repository; _writeBack = writeBack; _database = database; _options = options.Value; }
    /// <summary>
    /// Does not take the gate; it returns whatever the last ReplaceAsync stored.
    /// </summary>
    public Task<IReadOnlyList<FirebirdDivisionPreview>> ReadAsync(string storeId, CancellationToken cancellationToken = default) => _repository.ReadAsync(storeId, cancellationToken);
    /// <summary>
    /// With queueChanges false, the cache is only replaced and nothing is written back or queued,
    /// so the returned queued and applied counts are both 0.
    /// </summary>
    public async Task<FirebirdDivisionRefreshResult> RefreshAsync(string organizationId, string storeId, bool queueChanges, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
            // A saved mapping wins. Detection runs only when none is stored and saves its result
            // on success, so the schema is normally inspected once per store.
            var mapping = await _repository.ReadMappingAsync(storeId, cancellationToken) ?? (await DetectMappingAsync(profile, storeId, cancellationToken));
            // With no usable SELECTION table, an empty result is returned and the existing cache
            // is left untouched.
            if (mapping is null) return new(Array.Empty<FirebirdDivisionPreview>(), 0, 0);
            // Write-back runs before the snapshot is read, so rows just written to Firebird appear
            // in the cache; a null record id flushes every pending edit.
            var written = queueChanges ? await _writeBack.FlushAsync(organizationId, storeId, mapping, null, cancellationToken) : new FirebirdDivisionWriteBackResult(0, 0, 0);
            // The previous cache must be read before ReplaceAsync overwrites it, because deletions
            // are found by comparing the two lists by Id.
            var previous = await _repository.ReadAsync(storeId, cancellationToken);
            var current = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken);
            if (!queueChanges) return new(await _repository.ReplaceAsync(storeId, current, cancellationToken), 0, written.Applied);
            var queued = 0;
            foreach (var record in FirebirdReplicaChangeDetector.FindDeleted(previous, current, item => item.Id))
            {
                // A delete counts as queued only when the call returns non-null. Forgetting the
                // stored checksum means a row that later reappears has no checksum and is queued
                // as an upsert again.
                var deleted = await _database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "divisions", record.Id, cancellationToken);
                if (deleted is not null) queued++;
                await _repository.ForgetSynchronizedAsync(storeId, record.Id, cancellationToken);
            }
            var persisted = await _repository.ReplaceAsync(storeId, current, cancellationToken);
            // An upsert is queued when a row has no stored checksum or a different one. For
            // example, stored B against current A is queued; equal checksums are skipped.
            var checksums = await _repository.ReadChecksumsAsync(storeId, cancellationToken);
            foreach (var record in persisted.Where(item => !checksums.TryGetValue(item.Id, out var remote) || remote != item.SourceChecksum))
            {
                await _database.SaveReplicaRecordFromFirebirdAsync(new(organizationId, storeId, "divisions", "upsert", record.Id, JsonSerializer.Serialize(ToReplicaPayload(record), JsonOptions), false, false, null));
                // The checksum is recorded only after the replica record is saved, so the next
                // refresh skips the row until its source data changes.
                await _repository.MarkSynchronizedAsync(storeId, record.Id, record.SourceChecksum, cancellationToken);
                queued++;
            }
            return new(persisted, queued, written.Applied);
        }
        finally { _gate.Release(); }
    }
    /// <summary>Immediately flushes one staged local division and refreshes the bounded cache in the same foreground operation.</summary>
    public async Task<FirebirdDivisionRefreshResult> FlushRecordAsync(string organizationId, string storeId, string recordId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
            var mapping = await _repository.ReadMappingAsync(storeId, cancellationToken) ?? (await DetectMappingAsync(profile, storeId, cancellationToken));
            if (mapping is null) return new(Array.Empty<FirebirdDivisionPreview>(), 0, 0);
            // Only the named record is written back, unlike the full flush in RefreshAsync.
            var result = await _writeBack.FlushAsync(organizationId, storeId, mapping, recordId, cancellationToken);
            var previous = await _repository.ReadAsync(storeId, cancellationToken);
            var current = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken);
            // A single-record flush still replaces the whole cache but queues only deletions, which
            // the periodic refresh could no longer find; the rest is left to that refresh.
            foreach (var record in FirebirdReplicaChangeDetector.FindDeleted(previous, current, item => item.Id)) { await _database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "divisions", record.Id, cancellationToken); await _repository.ForgetSynchronizedAsync(storeId, record.Id, cancellationToken); }
            // The queued count is always 0 here; upserts for changed rows wait for the next queued
            // refresh.
            return new(await _repository.ReplaceAsync(storeId, current, cancellationToken), 0, result.Applied);
        }
        finally { _gate.Release(); }
    }
    private async Task<FirebirdDivisionMapping?> DetectMappingAsync(ProtectedFirebirdConnectionProfile profile, string storeId, CancellationToken cancellationToken)
    {
        // Server mode is a plain string comparison with "server", so any other Mode value is
        // passed as false.
        var manifest = await _analyzer.InspectAsync(new(profile.Database, profile.User, profile.Password, profile.Host, profile.Database, null, null, profile.Mode == "server", profile.Port, profile.Charset), cancellationToken);
        var mapping = CreateMapping(manifest);
        if (mapping is not null) await _repository.SaveMappingAsync(storeId, mapping, cancellationToken);
        return mapping;
    }

    /// <summary>
    /// Table and column lookups ignore case but keep the names as spelled in the manifest, which
    /// ReadSourceAsync later quotes. Returns null if the table or either column is missing.
    /// </summary>
    public static FirebirdDivisionMapping? CreateMapping(LegacyFirebirdManifest manifest)
    {
        var table = manifest.Tables.FirstOrDefault(table => table.Name.Equals("SELECTION", StringComparison.OrdinalIgnoreCase));
        if (table is null) return null;
        string? find(string name) => table.Columns.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Name;
        var key = find("ID"); var description = find("DESCRIP");
        return !string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(description) ? new(table.Name, key, description, true) : null;
    }
    /// <summary>
    /// Reads a deterministic visibility-filtered SELECTION snapshot in key order,
    /// bounded at 10000 rows, inside one read-only transaction.
    /// </summary>
    private async Task<IReadOnlyList<FirebirdDivisionPreview>> ReadSourceAsync(ProtectedFirebirdConnectionProfile profile, FirebirdDivisionMapping mapping, string organizationId, string storeId, CancellationToken cancellationToken)
    {
        // Pooling is off, so each read opens a fresh connection. The command timeout is clamped,
        // so 0 becomes 5 seconds and 900 becomes 600.
        var builder = new FbConnectionStringBuilder { Database = profile.Database, DataSource = profile.Host, Port = profile.Port, UserID = profile.User, Password = profile.Password, Charset = profile.Charset, Dialect = 3, Pooling = false, NoGarbageCollect = true, NoDatabaseTriggers = true, ConnectionTimeout = 15, CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600), ServerType = FbServerType.Default };
        await using var connection = new FbConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // A read-only Concurrency transaction reads a single snapshot, and NoWait makes lock
        // conflicts fail at once instead of blocking the refresh.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait }, cancellationToken);
        var key = FirebirdDivisionWriteBackService.Quote(mapping.SourceKeyColumn); var name = FirebirdDivisionWriteBackService.Quote(mapping.DescriptionColumn); var table = FirebirdDivisionWriteBackService.Quote(mapping.SourceTable);
        // The predicate is built on the same connection and transaction and is inserted verbatim
        // into the WHERE clause.
        var visibility = await FirebirdSoftDelete.PredicateAsync(connection, transaction, "SELECTION", "", cancellationToken);
        // ORDER BY on the key makes the FIRST 10000 cap pick the same rows on every run while the
        // data is unchanged.
        await using var command = new FbCommand($"SELECT FIRST 10000 {key},{name} FROM {table} WHERE {visibility} ORDER BY {FirebirdDivisionWriteBackService.Quote(mapping.SourceKeyColumn)}", connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<FirebirdDivisionPreview>(); var now = DateTimeOffset.UtcNow;
        while (await reader.ReadAsync(cancellationToken))
        {
            var value = FirebirdDivisionWriteBackService.ReadPayload(reader);
            // Rows whose code is 0 or negative never enter the cache.
            if (value.Code < 1) continue;
            // Invariant culture keeps the key a plain digit string such as "42" on every host
            // locale.
            var sourceKey = value.Code.ToString(CultureInfo.InvariantCulture);
            // The repository gets both the source key and a deterministic fallback id and returns
            // the id to use, so an existing mapping for this key can keep its id.
            var id = await _repository.ResolveRecordIdAsync(storeId, sourceKey, DeterministicId(organizationId, storeId, sourceKey), cancellationToken);
            // A blank description falls back to the key; code 7 with an empty DESCRIP is shown as
            // "7", and the checksum is computed over that shown name.
            var displayName = string.IsNullOrWhiteSpace(value.Name) ? sourceKey : value.Name;
            result.Add(new(id, organizationId, storeId, mapping.SourceTable, sourceKey, sourceKey, displayName, FirebirdDivisionWriteBackService.ComputeChecksum(new(value.Code, displayName)), now, now, "synchronized"));
        }
        // Committing ends the read-only snapshot before the connection is disposed.
        await transaction.CommitAsync(cancellationToken);
        return result;
    }
    /// <summary>
    /// Only code and name go into the replica payload; ids and timestamps are carried by the
    /// replica record itself.
    /// </summary>
    private static object ToReplicaPayload(FirebirdDivisionPreview value) => new { code = value.Code, name = value.Name };
    /// <summary>UUID v5-shaped deterministic identifier: name-based SHA-256, version 5 and RFC 4122 variant.</summary>
    private static string DeterministicId(string organizationId, string storeId, string sourceKey)
    {
        // Organization, store, table and key are joined with '|', so the same SELECTION key in
        // another store yields a different id.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{organizationId}|{storeId}|SELECTION|{sourceKey}"));
        // Only the first 16 of the 32 SHA-256 bytes are kept.
        Span<byte> id = stackalloc byte[16]; bytes.AsSpan(0, 16).CopyTo(id);
        // The high nibble of byte 6 becomes 5 and the top two bits of byte 8 become 10; for
        // example 0xA3 becomes 0x53 and 0xFF becomes 0xBF.
        id[6] = (byte)((id[6] & 0x0f) | 0x50); id[8] = (byte)((id[8] & 0x3f) | 0x80);
        return new Guid(id).ToString();
    }
}

/// <summary>In-memory keys for flushing a local edit without waiting for the periodic pull interval.</summary>
public sealed record FirebirdDivisionWriteBackSignalItem(string OrganizationId, string StoreId, string RecordId);
public sealed class FirebirdDivisionWriteBackSignal
{
    /// <summary>
    /// The semaphore count follows the number of queued items, so WaitAsync returns at once while
    /// work is pending.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<FirebirdDivisionWriteBackSignalItem> _queue = new();
    private readonly SemaphoreSlim _available = new(0);
    /// <summary>
    /// Release comes after Enqueue, so a woken waiter always finds the item.
    /// </summary>
    public void Enqueue(string organizationId, string storeId, string recordId) { _queue.Enqueue(new(organizationId, storeId, recordId)); _available.Release(); }
    /// <summary>
    /// Wait(0) lowers the count without blocking, keeping it in step after an item is taken.
    /// </summary>
    public bool TryDequeue(out FirebirdDivisionWriteBackSignalItem? item) { if (!_queue.TryDequeue(out item)) return false; _available.Wait(0); return true; }
    /// <summary>
    /// Completes when a signal arrives or the delay elapses; the worker ignores which one happened.
    /// </summary>
    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) => _available.WaitAsync(delay, cancellationToken);
}
/// <summary>Background worker that flushes signalled division edits and refreshes the Firebird SELECTION cache.</summary>
public sealed class FirebirdDivisionSyncWorker : BackgroundService
{
    private readonly FirebirdDivisionService _divisions;
    private readonly FirebirdDivisionWriteBackSignal _signals;
    private readonly EdgeDatabase _database;
    private readonly ILogger<FirebirdDivisionSyncWorker> _logger;
    private readonly EdgeOptions _options;
    public FirebirdDivisionSyncWorker(FirebirdDivisionService divisions, FirebirdDivisionWriteBackSignal signals, EdgeDatabase database, Microsoft.Extensions.Options.IOptions<EdgeOptions> options, ILogger<FirebirdDivisionSyncWorker> logger) { _divisions = divisions; _signals = signals; _database = database; _logger = logger; _options = options.Value; }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Holds the last logged message, so a repeating failure is logged once instead of on every
        // poll.
        string? previousError = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                while (_signals.TryDequeue(out var item) && item is not null) await _divisions.FlushRecordAsync(item.OrganizationId, item.StoreId, item.RecordId, stoppingToken);
                var scanFirebird = FirebirdBackgroundRefreshPolicy.ShouldScanFirebird(_options);
                // Background refresh runs only when the policy allows scanning and initial setup
                // is finished.
                if (scanFirebird && await _database.IsInitialSystemSetupCompletedAsync())
                {
                    var node = await _database.GetSystemNodeConfigurationAsync();
                    // Only a primary node whose organization and store ids parse as GUIDs
                    // refreshes, and it always queues changes.
                    if (node.Role == "primary" && Guid.TryParse(node.OrganizationId, out _) && Guid.TryParse(node.StoreId, out _))
                        await _divisions.RefreshAsync(node.OrganizationId, node.StoreId, true, stoppingToken);
                }
                // Cleared after a successful pass, so an error that comes back after recovery is
                // logged again.
                previousError = null;
            }
            catch (Exception error) when (!stoppingToken.IsCancellationRequested) { if (previousError != error.Message) { _logger.LogWarning(error, "Firebird SELECTION synchronization will retry in the background."); previousError = error.Message; } }
            // The poll interval is clamped to 3–60 seconds (1 becomes 3, 120 becomes 60) before
            // the policy adjusts it. A new signal ends the wait early, and cancellation ends the
            // loop by throwing out of ExecuteAsync.
            await _signals.WaitAsync(FirebirdBackgroundRefreshPolicy.WaitDelay(_options, TimeSpan.FromSeconds(Math.Clamp(_options.PollSeconds, 3, 60))), stoppingToken);
        }
    }
}
