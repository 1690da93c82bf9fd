/*
 * Mirrors the legacy Firebird SECTION table into the edge repository and the replica queue.
 * FirebirdSectionService runs refreshes and single-record flushes one at a time behind one
 * semaphore. Each run resolves the connection profile and loads or detects a column mapping. It
 * can push local changes back through the write-back service, then reads the source rows in one
 * read-only snapshot transaction and replaces the repository contents.
 * FirebirdSectionWriteBackSignal carries per-record flush requests to FirebirdSectionSyncWorker.
 * The worker drains those requests, refreshes on primary nodes when the policy allows, then sleeps
 * until a new signal arrives or the poll delay ends.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class FirebirdSectionWriteConflictException : InvalidOperationException
{
    public FirebirdSectionWriteConflictException(string message) : base(message)
    {
    }
}

public sealed class FirebirdSectionService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IFirebirdSchemaAnalyzer _analyzer;
    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly FirebirdSectionRepository _repository;
    private readonly FirebirdSectionWriteBackService _writeBack;
    private readonly EdgeDatabase _database;
    private readonly EdgeOptions _options;
    /// <summary>
    /// One-permit semaphore shared by RefreshAsync and FlushRecordAsync, so within one service
    /// instance only one run reads the source and rewrites the repository at a time. Without it,
    /// two runs could interleave their ReplaceAsync and checksum updates.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    public FirebirdSectionService(
        IFirebirdSchemaAnalyzer analyzer,
        FirebirdConnectionProfileStore profiles,
        FirebirdSectionRepository repository,
        FirebirdSectionWriteBackService writeBack,
        EdgeDatabase database,
        IOptions<EdgeOptions> options)
    {
        _analyzer = analyzer;
        _profiles = profiles;
        _repository = repository;
        _writeBack = writeBack;
        _database = database;
        _options = options.Value;
        _gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Returns the repository's stored previews directly. It does not take the gate, so it can run
    /// while a refresh is replacing them.
    /// </summary>
    public Task<IReadOnlyList<FirebirdSectionPreview>> ReadAsync(string storeId, CancellationToken cancellationToken = default)
    {
        return _repository.ReadAsync(storeId, cancellationToken);
    }

    /// <summary>
    /// A queued refresh writes back first, then reads the source. Records reported as deleted
    /// become replica deletes. Records whose checksum differs from the last synchronized one become
    /// replica upserts. An unqueued refresh only replaces the stored previews.
    /// </summary>
    public async Task<FirebirdSectionRefreshResult> RefreshAsync(string organizationId, string storeId, bool queueChanges, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken).ConfigureAwait(false);
            // A stored mapping is reused. Detection, which also saves its result, runs only when
            // none is stored. If neither yields a mapping, the run returns an empty result with
            // zero counts.
            var mapping = await _repository.ReadMappingAsync(storeId, cancellationToken).ConfigureAwait(false)
                ?? await DetectMappingAsync(profile, storeId, cancellationToken).ConfigureAwait(false);
            if (mapping is null)
            {
                return new FirebirdSectionRefreshResult(Array.Empty<FirebirdSectionPreview>(), 0, 0);
            }

            // Pending local changes go back to Firebird before the source is read, so the snapshot
            // read next already includes them. Here the record id is null, while FlushRecordAsync
            // passes a specific one.
            var writeResult = queueChanges
                ? await _writeBack.FlushAsync(organizationId, storeId, mapping, null, cancellationToken).ConfigureAwait(false)
                : new FirebirdSectionWriteBackResult(0, 0, 0);
            // The stored previews must be read before ReplaceAsync overwrites them, because they
            // are the baseline for finding deleted records.
            var previous = await _repository.ReadAsync(storeId, cancellationToken).ConfigureAwait(false);
            var current = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken).ConfigureAwait(false);
            if (!queueChanges)
            {
                // Nothing is queued on this path, and writeResult is the zero result, so both
                // counts in the result are 0.
                var unqueued = await _repository.ReplaceAsync(storeId, current, cancellationToken).ConfigureAwait(false);
                return new FirebirdSectionRefreshResult(unqueued, 0, writeResult.Applied);
            }

            var queued = 0;
            var deleted = FirebirdReplicaChangeDetector.FindDeleted(previous, current, value => value.Id);
            foreach (var record in deleted)
            {
                // The queued count rises only when the delete call returns a non-null result. The
                // synchronized checksum is forgotten either way, so it does not linger for a
                // vanished record.
                var result = await _database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "sections", record.Id, cancellationToken).ConfigureAwait(false);
                if (result is not null)
                {
                    queued++;
                }

                await _repository.ForgetSynchronizedAsync(storeId, record.Id, cancellationToken).ConfigureAwait(false);
            }

            var persisted = await _repository.ReplaceAsync(storeId, current, cancellationToken).ConfigureAwait(false);
            // Checksums are read after the replace. A record is upserted when its id has no stored
            // checksum or a different one. For example, a newly seen section has no entry and is
            // queued, while an unchanged section matches and is skipped.
            var checksums = await _repository.ReadChecksumsAsync(storeId, cancellationToken).ConfigureAwait(false);
            foreach (var record in persisted.Where(value => !checksums.TryGetValue(value.Id, out var checksum) || checksum != value.SourceChecksum))
            {
                await _database.SaveReplicaRecordFromFirebirdAsync(new ReplicaRecordWrite(
                    organizationId,
                    storeId,
                    "sections",
                    "upsert",
                    record.Id,
                    JsonSerializer.Serialize(ToReplicaPayload(record), JsonOptions))).ConfigureAwait(false);
                // The checksum is marked only after the replica save returns. If the save throws,
                // the old checksum stays and the record is upserted again on the next refresh.
                await _repository.MarkSynchronizedAsync(storeId, record.Id, record.SourceChecksum, cancellationToken).ConfigureAwait(false);
                queued++;
            }

            return new FirebirdSectionRefreshResult(persisted, queued, writeResult.Applied);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes back the single record given by recordId, then re-reads the source and replaces the
    /// stored previews. Deletes are queued but not counted and no upserts are queued, so the queued
    /// count it returns is always 0.
    /// </summary>
    public async Task<FirebirdSectionRefreshResult> FlushRecordAsync(string organizationId, string storeId, string recordId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken).ConfigureAwait(false);
            var mapping = await _repository.ReadMappingAsync(storeId, cancellationToken).ConfigureAwait(false)
                ?? await DetectMappingAsync(profile, storeId, cancellationToken).ConfigureAwait(false);
            if (mapping is null)
            {
                return new FirebirdSectionRefreshResult(Array.Empty<FirebirdSectionPreview>(), 0, 0);
            }

            var result = await _writeBack.FlushAsync(organizationId, storeId, mapping, recordId, cancellationToken).ConfigureAwait(false);
            var previous = await _repository.ReadAsync(storeId, cancellationToken).ConfigureAwait(false);
            var source = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken).ConfigureAwait(false);
            foreach (var record in FirebirdReplicaChangeDetector.FindDeleted(previous, source, value => value.Id))
            {
                await _database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "sections", record.Id, cancellationToken).ConfigureAwait(false);
                await _repository.ForgetSynchronizedAsync(storeId, record.Id, cancellationToken).ConfigureAwait(false);
            }

            var persisted = await _repository.ReplaceAsync(storeId, source, cancellationToken).ConfigureAwait(false);
            return new FirebirdSectionRefreshResult(persisted, 0, result.Applied);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Inspects the live database through the analyzer. A usable mapping is saved for later runs;
    /// when no usable mapping is found, nothing is saved and null is returned.
    /// </summary>
    private async Task<FirebirdSectionMapping?> DetectMappingAsync(ProtectedFirebirdConnectionProfile profile, string storeId, CancellationToken cancellationToken)
    {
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
            profile.Charset), cancellationToken).ConfigureAwait(false);
        var mapping = CreateMapping(manifest);
        if (mapping is not null)
        {
            await _repository.SaveMappingAsync(storeId, mapping, cancellationToken).ConfigureAwait(false);
        }

        return mapping;
    }

    public static FirebirdSectionMapping? CreateMapping(LegacyFirebirdManifest manifest)
    {
        // Takes the first table named SECTION, ignoring case. Without one there is no mapping.
        var table = manifest.Tables.FirstOrDefault(value => value.Name.Equals("SECTION", StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            return null;
        }

        // Maps each of the fourteen expected column names to the name as the manifest spells it,
        // ignoring case. A column that is not found maps to null.
        var composite = new[]
        {
            "ID", "DESCRIP", "DPTO", "VIEW_POS", "PICTURE", "MARKUPDEF", "NOPOINT",
            "CHARGEHOUR", "PERCENT", "HOURINI", "HOURINI1", "HOUREND", "HOUREND1", "POS"
        }.ToDictionary(
            name => name,
            name => table.Columns.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Name,
            StringComparer.Ordinal);
        // All fourteen columns must exist. A single missing one rejects the whole mapping.
        if (composite.Values.Any(string.IsNullOrWhiteSpace))
        {
            return null;
        }

        return new FirebirdSectionMapping(
            table.Name,
            composite["ID"]!,
            composite["DESCRIP"]!,
            composite["DPTO"]!,
            composite["VIEW_POS"]!,
            composite["PICTURE"]!,
            composite["MARKUPDEF"]!,
            composite["NOPOINT"]!,
            composite["CHARGEHOUR"]!,
            composite["PERCENT"]!,
            composite["HOURINI"]!,
            composite["HOURINI1"]!,
            composite["HOUREND"]!,
            composite["HOUREND1"]!,
            composite["POS"]!);
    }

    private async Task<IReadOnlyList<FirebirdSectionPreview>> ReadSourceAsync(ProtectedFirebirdConnectionProfile profile, FirebirdSectionMapping mapping, string organizationId, string storeId, CancellationToken cancellationToken)
    {
        // Pooling is off, so each read opens its own connection. The command timeout is clamped to
        // 5 through 600 seconds; for example, a setting of 1 becomes 5 and 900 becomes 600.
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
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // A read-only, no-wait concurrency transaction gives the whole read one consistent
        // snapshot and does not block on locks held by other writers.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency
        }, cancellationToken).ConfigureAwait(false);
        // The SELECT list follows this array's order, which is the column order ReadPayload
        // receives from the reader.
        var columns = new[] { mapping.SourceKeyColumn, mapping.DescriptionColumn, mapping.DepartmentColumn, mapping.ViewPosColumn, mapping.PictureColumn, mapping.MarkupDefaultColumn, mapping.NoPointColumn, mapping.ChargeHourColumn, mapping.PercentColumn, mapping.HourStartColumn, mapping.HourStart2Column, mapping.HourEndColumn, mapping.HourEnd2Column, mapping.PosColumn };
        var columnList = string.Join(',', columns.Select(FirebirdSectionWriteBackService.Quote));
        var table = FirebirdSectionWriteBackService.Quote(mapping.SourceTable);
        // The soft-delete predicate for SECTION is spliced into the WHERE clause so the read
        // covers only rows that predicate selects.
        var activeOnly = await FirebirdSoftDelete.PredicateAsync(connection, transaction, "SECTION", "", cancellationToken).ConfigureAwait(false);
        // At most 10000 rows are read, in ascending key order.
        await using var command = new FbCommand("SELECT FIRST 10000 " + columnList + " FROM " + table + " WHERE " + activeOnly + " ORDER BY " + FirebirdSectionWriteBackService.Quote(mapping.SourceKeyColumn), connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<FirebirdSectionPreview>();
        var now = DateTimeOffset.UtcNow;
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            var value = FirebirdSectionWriteBackService.ReadPayload(reader);
            // Rows whose code is below 1 are skipped and produce no preview.
            if (value.Code < 1)
            {
                continue;
            }

            var sourceKey = value.Code.ToString(CultureInfo.InvariantCulture);
            // The fallback id depends only on the organization, store and source key. The
            // repository is asked for the record id to use for that key and is given this
            // fallback.
            var fallback = DeterministicId(organizationId, storeId, sourceKey);
            var id = await _repository.ResolveRecordIdAsync(storeId, sourceKey, fallback, cancellationToken).ConfigureAwait(false);
            result.Add(new FirebirdSectionPreview(
                id,
                organizationId,
                storeId,
                mapping.SourceTable,
                sourceKey,
                sourceKey,
                string.IsNullOrWhiteSpace(value.Name) ? sourceKey : value.Name,
                value.DepartmentKey.ToString(CultureInfo.InvariantCulture),
                value.ViewPos,
                value.Picture,
                value.MarkupDefault,
                value.NoPoint,
                value.ChargeHour,
                value.Percent,
                value.HourStart,
                value.HourStart2,
                value.HourEnd,
                value.HourEnd2,
                value.Pos,
                FirebirdSectionWriteBackService.ComputeChecksum(value),
                now,
                now,
                "synchronized"));
        }

        // The transaction is committed only after every row has been read. An exception before
        // this point leaves it to be disposed uncommitted.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// The property names are already lowercase snake_case, so the web naming policy in JsonOptions
    /// leaves them unchanged.
    /// </summary>
    private static object ToReplicaPayload(FirebirdSectionPreview value)
    {
        return new
        {
            code = value.Code,
            name = value.Name,
            department_key = value.DepartmentKey,
            view_pos = value.ViewPos,
            picture = value.Picture,
            markup_default = value.MarkupDefault,
            no_point = value.NoPoint,
            charge_hour = value.ChargeHour,
            percent = value.Percent,
            hour_start = value.HourStart,
            hour_start_2 = value.HourStart2,
            hour_end = value.HourEnd,
            hour_end_2 = value.HourEnd2,
            pos = value.Pos
        };
    }

    /// <summary>
    /// Hashes "org|store|SECTION|key" with SHA-256 and keeps the first 16 bytes, so the same inputs
    /// always give the same id. Byte 6 gets its high nibble set to 0101 and byte 8 gets its top two
    /// bits set to 10 before the Guid is built.
    /// </summary>
    private static string DeterministicId(string organizationId, string storeId, string sourceKey)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes($"{organizationId}|{storeId}|SECTION|{sourceKey}"));
        Span<byte> id = stackalloc byte[16];
        bytes.AsSpan(0, 16).CopyTo(id);
        id[6] = (byte)((id[6] & 0x0F) | 0x50);
        id[8] = (byte)((id[8] & 0x3F) | 0x80);
        return new Guid(id).ToString();
    }
}

public sealed record FirebirdSectionWriteBackSignalItem(string OrganizationId, string StoreId, string RecordId);

/// <summary>
/// Pairs a queue with a counting semaphore. Each Enqueue adds one item and one permit, so a pending
/// WaitAsync ends early when a request arrives.
/// </summary>
public sealed class FirebirdSectionWriteBackSignal
{
    private readonly ConcurrentQueue<FirebirdSectionWriteBackSignalItem> _queue = new();
    private readonly SemaphoreSlim _available = new(0);

    public void Enqueue(string organizationId, string storeId, string recordId)
    {
        _queue.Enqueue(new FirebirdSectionWriteBackSignalItem(organizationId, storeId, recordId));
        _available.Release();
    }

    public bool TryDequeue(out FirebirdSectionWriteBackSignalItem? item)
    {
        if (!_queue.TryDequeue(out item))
        {
            return false;
        }

        // Takes back, without blocking, the permit that matches the dequeued item. This stops an
        // already-drained item from leaving a permit that would end the next wait at once.
        _available.Wait(0);
        return true;
    }

    /// <summary>
    /// Completes when a permit is available or the delay passes. The bool result is discarded, so
    /// callers cannot tell which happened.
    /// </summary>
    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        _available.WaitAsync(delay, cancellationToken);
}

/// <summary>
/// Hosted loop that serves per-record flush requests first, then the periodic full refresh.
/// </summary>
public sealed class FirebirdSectionSyncWorker : BackgroundService
{
    private readonly FirebirdSectionService _sections;
    private readonly FirebirdSectionWriteBackSignal _signals;
    private readonly EdgeDatabase _database;
    private readonly EdgeOptions _options;
    private readonly ILogger<FirebirdSectionSyncWorker> _logger;

    public FirebirdSectionSyncWorker(
        FirebirdSectionService sections,
        FirebirdSectionWriteBackSignal signals,
        EdgeDatabase database,
        IOptions<EdgeOptions> options,
        ILogger<FirebirdSectionSyncWorker> logger)
    {
        _sections = sections;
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
                // All pending flush requests are drained before any periodic refresh runs. An
                // exception from one flush abandons the remaining requests in this pass.
                while (_signals.TryDequeue(out var signal))
                {
                    if (signal is null)
                    {
                        break;
                    }

                    await _sections.FlushRecordAsync(signal.OrganizationId, signal.StoreId, signal.RecordId, stoppingToken).ConfigureAwait(false);
                }

                // The full refresh runs only when the policy allows Firebird scans, initial setup
                // is complete, and the node is primary with organization and store ids that parse
                // as Guids.
                if (FirebirdBackgroundRefreshPolicy.ShouldScanFirebird(_options)
                    && await _database.IsInitialSystemSetupCompletedAsync().ConfigureAwait(false))
                {
                    var node = await _database.GetSystemNodeConfigurationAsync().ConfigureAwait(false);
                    if (node.Role == "primary" && Guid.TryParse(node.OrganizationId, out _) && Guid.TryParse(node.StoreId, out _))
                    {
                        await _sections.RefreshAsync(node.OrganizationId, node.StoreId, queueChanges: true, stoppingToken).ConfigureAwait(false);
                    }
                }

                // Cleared after a clean pass so the same error is logged again if it comes back
                // later.
                previousError = null;
            }
            catch (Exception error) when (!stoppingToken.IsCancellationRequested)
            {
                // A failure that repeats with the same message is logged only once. Errors raised
                // once shutdown is requested skip this handler and end the loop.
                if (previousError != error.Message)
                {
                    _logger.LogWarning(error, "Firebird SECTION synchronization will retry in the background.");
                    previousError = error.Message;
                }
            }

            // The poll interval is clamped to 3 through 60 seconds before the policy sees it; for
            // example, PollSeconds 0 becomes 3. A new signal ends the wait sooner, and
            // cancellation throws out of ExecuteAsync.
            await _signals.WaitAsync(FirebirdBackgroundRefreshPolicy.WaitDelay(
                    _options,
                    TimeSpan.FromSeconds(Math.Clamp(_options.PollSeconds, 3, 60))),
                stoppingToken).ConfigureAwait(false);
        }
    }
}
