/*
 * Keeps a stored copy of a Firebird CATEGORY table in step with the edge database and queues
 * changed rows for replication. FirebirdCategoryService loads a connection profile and a column
 * mapping, which is either already stored or detected from the schema and then saved. It can flush
 * pending write-backs to Firebird, then reads the source rows in a read-only snapshot, replaces
 * the stored list and queues deletes and upserts. One semaphore makes both public sync methods run
 * one at a time, so their read-compare-replace steps never interleave. FirebirdCategorySyncWorker
 * drains per-record signals, runs a full refresh on a primary node, then sleeps until the poll
 * delay passes or a new signal arrives.
 */
using System.Data;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging;

namespace OblaRo.ProductEdge;

public sealed class FirebirdCategoryService
{
    /// <summary>
    /// Web defaults give camelCase property names in the replica payload JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Single-slot gate shared by RefreshAsync and FlushRecordAsync; a second caller waits until
    /// the first releases it in its finally block, so two passes never read the same previous list
    /// and queue the same deletes twice.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly EdgeOptions _options;
    private readonly IFirebirdSchemaAnalyzer _analyzer;
    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly FirebirdCategoryRepository _repository;
    private readonly FirebirdCategoryWriteBackService _writeBack;
    private readonly EdgeDatabase _database;

    public FirebirdCategoryService(
        IFirebirdSchemaAnalyzer analyzer,
        FirebirdConnectionProfileStore profiles,
        FirebirdCategoryRepository repository,
        FirebirdCategoryWriteBackService writeBack,
        EdgeDatabase database,
        Microsoft.Extensions.Options.IOptions<EdgeOptions> options)
    {
        _analyzer = analyzer;
        _profiles = profiles;
        _repository = repository;
        _writeBack = writeBack;
        _database = database;
        _options = options.Value;
    }

    /// <summary>
    /// Reads only the stored list; it neither takes the gate nor contacts Firebird.
    /// </summary>
    public Task<IReadOnlyList<FirebirdCategoryPreview>> ReadAsync(string storeId, CancellationToken cancellationToken = default) =>
        _repository.ReadAsync(storeId, cancellationToken);

    /// <summary>
    /// Returns the persisted rows, the number of replica changes queued and the number of
    /// write-backs applied. With queueChanges false nothing is flushed or queued, and the source is
    /// only read and stored.
    /// </summary>
    public async Task<FirebirdCategoryRefreshResult> RefreshAsync(
        string organizationId,
        string storeId,
        bool queueChanges,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
            // Detection runs only when no mapping is stored; a null mapping ends the call with an
            // empty list and zero counts.
            var mapping = await _repository.ReadMappingAsync(storeId, cancellationToken)
                ?? await DetectMappingAsync(profile, storeId, cancellationToken);
            if (mapping is null)
            {
                return new FirebirdCategoryRefreshResult([], 0, 0);
            }

            // Pending local edits for all records (null record id) go to Firebird before the
            // source read, so the rows read back already hold them.
            var written = queueChanges
                ? await _writeBack.FlushAsync(organizationId, storeId, mapping, null, cancellationToken)
                : new FirebirdCategoryWriteBackResult(0, 0, 0);
            // Must be read before ReplaceAsync overwrites it, or FindDeleted would compare the new
            // list with itself and find nothing.
            var previous = await _repository.ReadAsync(storeId, cancellationToken);
            var current = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken);
            if (!queueChanges)
            {
                var stored = await _repository.ReplaceAsync(storeId, current, cancellationToken);
                return new FirebirdCategoryRefreshResult(stored, 0, written.Applied);
            }

            int queued = 0;
            // A row stored before but missing from the source now is counted only when the delete
            // save returns a value. Its synchronized checksum is dropped, so the row is no longer
            // matched against an old checksum.
            foreach (var deleted in FirebirdReplicaChangeDetector.FindDeleted(previous, current, row => row.Id))
            {
                var queuedDelete = await _database.SaveReplicaDeleteFromFirebirdIfPresentAsync(
                    organizationId, storeId, "categories", deleted.Id, cancellationToken);
                if (queuedDelete is not null) queued++;
                await _repository.ForgetSynchronizedAsync(storeId, deleted.Id, cancellationToken);
            }
            var persisted = await _repository.ReplaceAsync(storeId, current, cancellationToken);
            var checksums = await _repository.ReadChecksumsAsync(storeId, cancellationToken);
            // A row is queued when it has no synchronized checksum or a different one, e.g. a new
            // category, or one renamed from "Drinks" to "Beverages". An unchanged row whose
            // checksum matches is skipped, and MarkSynchronized records the new checksum so the
            // next pass skips it too.
            foreach (var record in persisted.Where(row =>
                !checksums.TryGetValue(row.Id, out var checksum) || checksum != row.SourceChecksum))
            {
                // The payload carries only the code and name, serialized as camelCase JSON.
                await _database.SaveReplicaRecordFromFirebirdAsync(new ReplicaRecordWrite(
                    organizationId,
                    storeId,
                    "categories",
                    "upsert",
                    record.Id,
                    JsonSerializer.Serialize(ToReplicaPayload(record), JsonOptions)));
                await _repository.MarkSynchronizedAsync(storeId, record.Id, record.SourceChecksum, cancellationToken);
                queued++;
            }
            return new FirebirdCategoryRefreshResult(persisted, queued, written.Applied);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Flushes one record's pending change, then re-reads and replaces the stored list. It queues
    /// deletes but no upserts and reports zero queued; upserts are left to a later queued
    /// RefreshAsync, which compares against the synchronized checksums.
    /// </summary>
    public async Task<FirebirdCategoryRefreshResult> FlushRecordAsync(
        string organizationId,
        string storeId,
        string recordId,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
            var mapping = await _repository.ReadMappingAsync(storeId, cancellationToken)
                ?? await DetectMappingAsync(profile, storeId, cancellationToken);
            if (mapping is null)
            {
                return new FirebirdCategoryRefreshResult([], 0, 0);
            }
            // Unlike RefreshAsync, the flush is limited to recordId and runs whatever the caller
            // wants queued.
            var written = await _writeBack.FlushAsync(organizationId, storeId, mapping, recordId, cancellationToken);
            var previous = await _repository.ReadAsync(storeId, cancellationToken);
            var current = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken);
            // Deletes are queued here too, since the refresh can no longer find them once the
            // stored list is replaced.
            foreach (var deleted in FirebirdReplicaChangeDetector.FindDeleted(previous, current, row => row.Id))
            {
                await _database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "categories", deleted.Id, cancellationToken);
                await _repository.ForgetSynchronizedAsync(storeId, deleted.Id, cancellationToken);
            }
            var persisted = await _repository.ReplaceAsync(storeId, current, cancellationToken);
            return new FirebirdCategoryRefreshResult(persisted, 0, written.Applied);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<FirebirdCategoryMapping?> DetectMappingAsync(
        ProtectedFirebirdConnectionProfile profile,
        string storeId,
        CancellationToken cancellationToken)
    {
        // Inspects the live schema with the stored profile; the server flag is true only for a
        // Mode of exactly "server", since string == compares ordinally and with case.
        var manifest = await _analyzer.InspectAsync(new LegacyFirebirdInspectionRequest(
            profile.Database,
            profile.User,
            profile.Password,
            profile.Host,
            profile.Database,
            null,
            null,
            profile.Mode == "server",
            profile.Port,
            profile.Charset), cancellationToken);
        var mapping = CreateMapping(manifest);
        if (mapping is not null)
        {
            // Only a successful detection is saved, so a database without a usable CATEGORY table
            // is inspected again on every call.
            await _repository.SaveMappingAsync(storeId, mapping, cancellationToken);
        }
        return mapping;
    }

    /// <summary>
    /// Table and columns are matched without regard to case, but the names come back as the schema
    /// spells them, so later quoting uses the exact identifiers. Both ID and DESCRIP must exist; a
    /// CATEGORY table with ID but no DESCRIP yields null. If several tables match, the first wins.
    /// </summary>
    public static FirebirdCategoryMapping? CreateMapping(LegacyFirebirdManifest manifest)
    {
        var table = manifest.Tables.FirstOrDefault(table => table.Name.Equals("CATEGORY", StringComparison.OrdinalIgnoreCase));
        if (table is null) return null;
        string? Column(string name) => table.Columns.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Name;
        var id = Column("ID");
        var name = Column("DESCRIP");
        return !string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(name)
            ? new FirebirdCategoryMapping(table.Name, id, name, true)
            : null;
    }

    private async Task<IReadOnlyList<FirebirdCategoryPreview>> ReadSourceAsync(
        ProtectedFirebirdConnectionProfile profile,
        FirebirdCategoryMapping mapping,
        string organizationId,
        string storeId,
        CancellationToken cancellationToken)
    {
        // Pooling is off, so each read opens a fresh connection. The command timeout is clamped,
        // e.g. 0 becomes 5 and 3600 becomes 600 seconds.
        var builder = new FbConnectionStringBuilder
        {
            Database = profile.Database,
            DataSource = profile.Host,
            Port = profile.Port,
            UserID = profile.User,
            Password = profile.Password,
            Charset = profile.Charset,
            Dialect = 3,
            Pooling = false,
            NoGarbageCollect = true,
            NoDatabaseTriggers = true,
            ConnectionTimeout = 15,
            CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600),
            ServerType = FbServerType.Default
        };
        await using var connection = new FbConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Read plus Concurrency gives a read-only snapshot, so every row comes from one consistent
        // point; NoWait makes a lock conflict fail at once instead of blocking.
        await using var transaction = (FbTransaction)await connection.BeginTransactionAsync(
            new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency
            },
            cancellationToken);
        var keyColumn = FirebirdCategoryWriteBackService.Quote(mapping.SourceKeyColumn);
        var name = FirebirdCategoryWriteBackService.Quote(mapping.DescriptionColumn);
        var table = FirebirdCategoryWriteBackService.Quote(mapping.SourceTable);
        // The active-row filter is inserted as the whole WHERE clause, so rows it excludes are
        // absent from the result and callers treat them as deleted.
        var active = await FirebirdSoftDelete.PredicateAsync(connection, transaction, "CATEGORY", "", cancellationToken);
        // FIRST 10000 caps the read, and ORDER BY the key makes the cap keep the lowest keys; rows
        // beyond the cap are absent too.
        await using var command = new FbCommand(
            $"SELECT FIRST 10000 {keyColumn},{name} FROM {table} WHERE {active} ORDER BY {FirebirdCategoryWriteBackService.Quote(mapping.SourceKeyColumn)}",
            connection,
            transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<FirebirdCategoryPreview>();
        var now = DateTimeOffset.UtcNow;
        while (await reader.ReadAsync(cancellationToken))
        {
            var value = FirebirdCategoryWriteBackService.ReadPayload(reader);
            // Codes below 1 are skipped, so such rows never appear and, if stored before, count as
            // deleted.
            if (value.Code < 1) continue;
            // Invariant culture keeps the key a plain digit string such as "42".
            var sourceKey = value.Code.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // A record id already linked to this source key wins; the deterministic id is the
            // fallback for a key seen for the first time.
            var recordId = await _repository.ResolveRecordIdAsync(
                storeId,
                sourceKey,
                DeterministicId(organizationId, storeId, sourceKey),
                cancellationToken);
            // A blank name falls back to the key, e.g. code 42 with an empty name shows "42". The
            // checksum uses this fallback name, so a real name added later changes it.
            var displayName = string.IsNullOrWhiteSpace(value.Name) ? sourceKey : value.Name;
            result.Add(new FirebirdCategoryPreview(
                recordId,
                organizationId,
                storeId,
                mapping.SourceTable,
                sourceKey,
                sourceKey,
                displayName,
                FirebirdCategoryWriteBackService.ComputeChecksum(new FirebirdCategoryWriteBackService.CategoryPayload(value.Code, displayName)),
                now,
                now,
                "synchronized"));
        }
        // Commits the read-only transaction; nothing was written.
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    private static object ToReplicaPayload(FirebirdCategoryPreview value) =>
        new { value.Code, value.Name };

    /// <summary>
    /// SHA-256 of "org|store|CATEGORY|key" is cut to 16 bytes, and bits in bytes 6 and 8 are set so
    /// the id is a version-5, RFC 4122 variant GUID. E.g. byte 6 of 0xA7 becomes 0x57 and byte 8 of
    /// 0xFF becomes 0xBF. The same inputs always give the same id.
    /// </summary>
    private static string DeterministicId(string organizationId, string storeId, string sourceKey)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{organizationId}|{storeId}|CATEGORY|{sourceKey}"));
        var bytes = hash[..16];
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new Guid(bytes).ToString();
    }
}

/// <summary>
/// Background loop that flushes signalled records first, then refreshes the whole table with
/// queuing, and logs a repeated failure once.
/// </summary>
public sealed class FirebirdCategorySyncWorker : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly FirebirdCategoryService _categories;
    private readonly FirebirdCategoryWriteBackSignal _signals;
    private readonly EdgeDatabase _database;
    private readonly EdgeOptions _options;
    private readonly ILogger<FirebirdCategorySyncWorker> _logger;

    public FirebirdCategorySyncWorker(
        FirebirdCategoryService categories,
        FirebirdCategoryWriteBackSignal signals,
        EdgeDatabase database,
        Microsoft.Extensions.Options.IOptions<EdgeOptions> options,
        ILogger<FirebirdCategorySyncWorker> logger)
    {
        _categories = categories;
        _signals = signals;
        _database = database;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        string? previousError = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Each dequeued signal is flushed in turn; an exception ends this drain, and any
                // signals not yet dequeued stay for the next pass.
                while (_signals.TryDequeue(out var signal) && signal is not null)
                {
                    await _categories.FlushRecordAsync(
                        signal.OrganizationId,
                        signal.StoreId,
                        signal.RecordId,
                        stoppingToken);
                }
                // A full scan needs the policy to allow it, a completed setup, the role exactly
                // "primary" and both ids to parse as GUIDs.
                if (FirebirdBackgroundRefreshPolicy.ShouldScanFirebird(_options)
                    && await _database.IsInitialSystemSetupCompletedAsync())
                {
                    var system = await _database.GetSystemNodeConfigurationAsync();
                    if (system.Role == "primary"
                        && Guid.TryParse(system.OrganizationId, out _)
                        && Guid.TryParse(system.StoreId, out _))
                    {
                        await _categories.RefreshAsync(
                            system.OrganizationId!, system.StoreId!, true, stoppingToken);
                    }
                }
                // Reset after a good pass, so a failure that comes back later is logged again.
                previousError = null;
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                // A failure with the same message as the last one is not logged again; exceptions
                // raised once shutdown has begun are not caught here.
                if (previousError != exception.Message)
                {
                    _logger.LogWarning(exception, "Firebird CATEGORY synchronization will retry in the background.");
                    previousError = exception.Message;
                }
            }

            // Returns early when a signal has released a count, otherwise after the delay.
            // PollSeconds is clamped first, e.g. 1 becomes 3 and 120 becomes 60, before WaitDelay
            // applies the policy.
            await _signals.WaitAsync(
                FirebirdBackgroundRefreshPolicy.WaitDelay(
                    _options, TimeSpan.FromSeconds(Math.Clamp(_options.PollSeconds, 3, 60))),
                stoppingToken);
        }
    }
}

/// <summary>
/// No de-duplication: the same record enqueued twice is flushed twice.
/// </summary>
public sealed record FirebirdCategoryWriteBackSignalItem(string OrganizationId, string StoreId, string RecordId);

/// <summary>
/// A queue paired with a counting semaphore whose count only wakes the worker; TryDequeue relies on
/// the queue, not on the count.
/// </summary>
public sealed class FirebirdCategoryWriteBackSignal
{
    private readonly ConcurrentQueue<FirebirdCategoryWriteBackSignalItem> _queue = new();
    private readonly SemaphoreSlim _available = new(0);

    public void Enqueue(string organizationId, string storeId, string recordId)
    {
        _queue.Enqueue(new FirebirdCategoryWriteBackSignalItem(organizationId, storeId, recordId));
        // Release comes after Enqueue, so a woken waiter finds the item already queued.
        _available.Release();
    }

    public bool TryDequeue(out FirebirdCategoryWriteBackSignalItem? item)
    {
        if (!_queue.TryDequeue(out item)) return false;
        // Takes one count without blocking, so the worker is not woken again for items already
        // drained; if WaitAsync already took that count, this returns false and the dequeue still
        // succeeds.
        _available.Wait(0);
        return true;
    }

    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        _available.WaitAsync(delay, cancellationToken);
}
