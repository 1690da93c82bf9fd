/*
 * Keeps a local preview of simple maintenance tables from a legacy Firebird database in step with
 * the edge database, and pushes local edits back. Refreshes and per-record flushes share one gate.
 * Each resolves the connection profile and reuses a stored column mapping, or detects one from a
 * schema inspection and saves it. It then writes pending edits back, reads the source rows and
 * replaces the stored preview. In queueing mode a refresh also records deletions, plus upserts for
 * rows whose checksum changed. A background worker drains per-record flush signals, then refreshes
 * every defined entity on a configured primary node, and waits on a signal or a poll delay.
 */
using System.Globalization;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class FirebirdSimpleMaintenanceService(
    IFirebirdSchemaAnalyzer analyzer,
    FirebirdConnectionProfileStore profiles,
    FirebirdSimpleMaintenanceRepository repository,
    FirebirdSimpleMaintenanceWriteBackService writeBack,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    /// <summary>
    /// Shared by all calls; web defaults give camel-case names and case-insensitive reading for the
    /// serialized replica payloads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly EdgeOptions _options = options.Value;
    /// <summary>
    /// Single-slot gate, so RefreshAsync and FlushRecordAsync on this instance never overlap while
    /// they read, write back and replace the same stored rows.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Returns only the stored preview rows and does not contact Firebird.
    /// </summary>
    public Task<IReadOnlyList<FirebirdSimpleMaintenancePreview>> ReadAsync(string entity, string storeId, CancellationToken cancellationToken = default)
        => repository.ReadAsync(entity, storeId, cancellationToken);

    public async Task<FirebirdSimpleMaintenanceRefreshResult> RefreshAsync(string entity, string organizationId, string storeId, bool queueChanges, CancellationToken cancellationToken = default)
    {
        var definition = FirebirdSimpleMaintenanceDefinitions.Require(entity);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            // A saved mapping is used first; schema detection runs only when none is stored, and
            // it saves a successful result so later calls skip the inspection.
            var mapping = await repository.ReadMappingAsync(entity, storeId, cancellationToken)
                ?? await DetectMappingAsync(definition, profile, storeId, cancellationToken);
            // The source lacks the table or a required column, so there is nothing to read and all
            // counts are zero.
            if (mapping is null)
                return new(Array.Empty<FirebirdSimpleMaintenancePreview>(), 0, 0);
            // Local edits go to Firebird before the source is read, so the fresh rows already
            // include them; without queueing nothing is written back and Applied is 0.
            var written = queueChanges
                ? await writeBack.FlushAsync(entity, organizationId, storeId, mapping, null, cancellationToken)
                : new FirebirdSimpleMaintenanceWriteBackResult(0, 0, 0);
            // Stored rows as they were before this refresh, kept as the baseline for spotting keys
            // that vanished from the source.
            var previous = await repository.ReadAsync(entity, storeId, cancellationToken);
            var current = await ReadSourceAsync(definition, profile, mapping, organizationId, storeId, cancellationToken);
            // Plain refresh: the stored rows are replaced and no deletions or upserts are
            // recorded, so the queued count is 0.
            if (!queueChanges)
                return new(await repository.ReplaceAsync(entity, storeId, current, cancellationToken), 0, written.Applied);

            var queued = 0;
            foreach (var record in FirebirdReplicaChangeDetector.FindDeleted(previous, current, static value => value.Id))
            {
                // A deletion is counted only when the save returns a result, but the synchronized
                // checksum is dropped either way.
                var deleted = await database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, entity, record.Id, cancellationToken);
                if (deleted is not null) queued++;
                await repository.ForgetSynchronizedAsync(entity, storeId, record.Id, cancellationToken);
            }

            // The rows compared and queued below are the ones ReplaceAsync returns, not the
            // freshly read list.
            var persisted = await repository.ReplaceAsync(entity, storeId, current, cancellationToken);
            var checksums = await repository.ReadChecksumsAsync(entity, storeId, cancellationToken);
            // A row is queued when it has no recorded checksum or its checksum differs; for
            // example a row whose price changed gets a new checksum and is sent again, while an
            // unchanged row is skipped.
            foreach (var record in persisted.Where(value => !checksums.TryGetValue(value.Id, out var checksum) || checksum != value.SourceChecksum))
            {
                await database.SaveReplicaRecordFromFirebirdAsync(new(
                    organizationId, storeId, entity, "upsert", record.Id,
                    JsonSerializer.Serialize(ToReplicaPayload(definition, record), JsonOptions)));
                // The checksum is recorded only after the replica save, so a failure in between
                // leaves the row unmarked and the next refresh queues it again.
                await repository.MarkSynchronizedAsync(entity, storeId, record.Id, record.SourceChecksum, cancellationToken);
                queued++;
            }
            // The queued count covers both deletions and upserts.
            return new(persisted, queued, written.Applied);
        }
        finally
        {
            // Released in finally so an exception or cancellation cannot leave the gate held and
            // block every later refresh or flush.
            _gate.Release();
        }
    }

    /// <summary>
    /// Writes back one record and re-reads the source; unlike RefreshAsync it records deletions but
    /// queues no upserts before replacing the stored rows.
    /// </summary>
    public async Task<FirebirdSimpleMaintenanceRefreshResult> FlushRecordAsync(string entity, string organizationId, string storeId, string recordId, CancellationToken cancellationToken = default)
    {
        var definition = FirebirdSimpleMaintenanceDefinitions.Require(entity);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            var mapping = await repository.ReadMappingAsync(entity, storeId, cancellationToken)
                ?? await DetectMappingAsync(definition, profile, storeId, cancellationToken);
            if (mapping is null)
                return new(Array.Empty<FirebirdSimpleMaintenancePreview>(), 0, 0);
            // The record id narrows the write-back to one record, where RefreshAsync passes null.
            var result = await writeBack.FlushAsync(entity, organizationId, storeId, mapping, recordId, cancellationToken);
            var previous = await repository.ReadAsync(entity, storeId, cancellationToken);
            var current = await ReadSourceAsync(definition, profile, mapping, organizationId, storeId, cancellationToken);
            var queued = 0;
            foreach (var record in FirebirdReplicaChangeDetector.FindDeleted(previous, current, static value => value.Id))
            {
                var deleted = await database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, entity, record.Id, cancellationToken);
                if (deleted is not null) queued++;
                await repository.ForgetSynchronizedAsync(entity, storeId, record.Id, cancellationToken);
            }
            return new(await repository.ReplaceAsync(entity, storeId, current, cancellationToken), queued, result.Applied);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<FirebirdSimpleMaintenanceMapping?> DetectMappingAsync(
        FirebirdSimpleMaintenanceDefinition definition,
        ProtectedFirebirdConnectionProfile profile,
        string storeId,
        CancellationToken cancellationToken)
    {
        // The database path fills two argument positions, and server mode is chosen only when Mode
        // is exactly "server".
        var manifest = await analyzer.InspectAsync(new(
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
        // Only a complete mapping is saved; a null result is not stored, so the next call inspects
        // the schema again.
        var mapping = CreateMapping(definition.Entity, manifest);
        if (mapping is not null)
            await repository.SaveMappingAsync(definition.Entity, storeId, mapping, cancellationToken);
        return mapping;
    }

    public static FirebirdSimpleMaintenanceMapping? CreateMapping(string entity, LegacyFirebirdManifest manifest)
    {
        var definition = FirebirdSimpleMaintenanceDefinitions.Require(entity);
        // Table and column matching ignores case, but the mapping keeps the names as the manifest
        // spells them, since they are later quoted in SQL.
        var table = manifest.Tables.FirstOrDefault(value => value.Name.Equals(definition.Table, StringComparison.OrdinalIgnoreCase));
        if (table is null) return null;
        string? Column(string name) => table.Columns.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Name;
        var idColumn = Column("ID");
        var nameColumn = Column("DESCRIP");
        var valueColumn = Column(definition.ValueColumn);
        var unitColumn = definition.UnitColumn is null ? null : Column(definition.UnitColumn);
        // ID, DESCRIP and the value column are always required; the unit column is required only
        // when the definition names one, so a definition without UnitColumn yields a mapping whose
        // unit is null.
        return !string.IsNullOrWhiteSpace(idColumn) && !string.IsNullOrWhiteSpace(nameColumn) && !string.IsNullOrWhiteSpace(valueColumn) && (definition.UnitColumn is null || !string.IsNullOrWhiteSpace(unitColumn))
            ? new(definition.Entity, table.Name, idColumn, nameColumn, valueColumn, unitColumn, true)
            : null;
    }

    private async Task<IReadOnlyList<FirebirdSimpleMaintenancePreview>> ReadSourceAsync(
        FirebirdSimpleMaintenanceDefinition definition,
        ProtectedFirebirdConnectionProfile profile,
        FirebirdSimpleMaintenanceMapping mapping,
        string organizationId,
        string storeId,
        CancellationToken cancellationToken)
    {
        // A fresh unpooled connection is used per read; the command timeout is clamped, so a
        // configured 2 becomes 5 and 900 becomes 600.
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
        // A read-only concurrency transaction with NoWait reads one consistent snapshot and fails
        // at once on a lock conflict instead of waiting.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait
        }, cancellationToken);
        // Columns go in the order key, description, value, then unit only when mapped; ReadPayload
        // is told whether the unit column is present.
        var columns = new List<string> { FirebirdSimpleMaintenanceWriteBackService.Quote(mapping.SourceKeyColumn), FirebirdSimpleMaintenanceWriteBackService.Quote(mapping.DescriptionColumn), FirebirdSimpleMaintenanceWriteBackService.Quote(mapping.ValueColumn) };
        if (mapping.UnitColumn is not null) columns.Add(FirebirdSimpleMaintenanceWriteBackService.Quote(mapping.UnitColumn));
        // Identifiers pass through Quote, and rows are ordered by the key column with at most
        // 10000 returned.
        await using var command = new FbCommand(
            $"SELECT FIRST 10000 {string.Join(',', columns)} FROM {FirebirdSimpleMaintenanceWriteBackService.Quote(mapping.SourceTable)} ORDER BY {FirebirdSimpleMaintenanceWriteBackService.Quote(mapping.SourceKeyColumn)}",
            connection,
            transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<FirebirdSimpleMaintenancePreview>();
        var now = DateTimeOffset.UtcNow;
        while (await reader.ReadAsync(cancellationToken))
        {
            var value = FirebirdSimpleMaintenanceWriteBackService.ReadPayload(reader, mapping.UnitColumn is not null);
            // Invariant culture keeps the source key text independent of the server's locale.
            var sourceKey = value.Code.ToString(CultureInfo.InvariantCulture);
            // An id already stored for this source key is resolved; the deterministic id is passed
            // as the fallback for the key.
            var recordId = await repository.ResolveRecordIdAsync(
                definition.Entity,
                storeId,
                sourceKey,
                DeterministicId(organizationId, storeId, definition.Table, sourceKey),
                cancellationToken);
            // A blank description falls back to the source key, and the checksum covers the
            // payload with that substituted name.
            var name = string.IsNullOrWhiteSpace(value.Name) ? sourceKey : value.Name;
            var payload = value with { Name = name };
            result.Add(new(recordId, organizationId, storeId, definition.Entity, mapping.SourceTable, sourceKey, sourceKey, name, value.Value, value.Unit, FirebirdSimpleMaintenanceWriteBackService.ComputeChecksum(payload), now, now, "synchronized"));
        }
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// tare_weights sends its value as tare; every other entity sends it as price plus unit, with a
    /// missing unit sent as 0.
    /// </summary>
    private static object ToReplicaPayload(FirebirdSimpleMaintenanceDefinition definition, FirebirdSimpleMaintenancePreview value)
        => definition.Entity == "tare_weights"
            ? new { code = value.Code, name = value.Name, tare = value.Value }
            : new { code = value.Code, name = value.Name, price = value.Value, unit = value.Unit ?? 0 };

    /// <summary>
    /// The same organization, store, table and key always give the same id, because the id is
    /// derived only from these four strings.
    /// </summary>
    private static string DeterministicId(string organizationId, string storeId, string table, string sourceKey)
    {
        // Hashes the pipe-joined fields with SHA-256 and keeps the first 16 bytes.
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{organizationId}|{storeId}|{table}|{sourceKey}"));
        Span<byte> bytes = stackalloc byte[16];
        hash.AsSpan(0, 16).CopyTo(bytes);
        // Forces the high nibble of byte 6 to 5 and the top two bits of byte 8 to 10; for example
        // 0xAB becomes 0x5B and 0xFF becomes 0xBF.
        bytes[6] = (byte)((bytes[6] & 0x0f) | 0x50);
        bytes[8] = (byte)((bytes[8] & 0x3f) | 0x80);
        return new Guid(bytes).ToString();
    }
}

public sealed record FirebirdSimpleMaintenanceWriteBackSignalItem(string OrganizationId, string StoreId, string Entity, string RecordId);

/// <summary>
/// Pairs a concurrent queue with a counting semaphore; each Enqueue adds one item and releases one
/// permit, so waiters wake when work arrives.
/// </summary>
public sealed class FirebirdSimpleMaintenanceWriteBackSignal
{
    private readonly System.Collections.Concurrent.ConcurrentQueue<FirebirdSimpleMaintenanceWriteBackSignalItem> _queue = new();
    private readonly SemaphoreSlim _available = new(0);

    public void Enqueue(string organizationId, string storeId, string entity, string recordId)
    {
        _queue.Enqueue(new(organizationId, storeId, entity, recordId));
        _available.Release();
    }

    public bool TryDequeue(out FirebirdSimpleMaintenanceWriteBackSignalItem? item)
    {
        if (!_queue.TryDequeue(out item)) return false;
        // Takes back the permit for the item just removed without blocking, keeping the count
        // close to the queue length so WaitAsync does not wake for work already taken.
        _available.Wait(0);
        return true;
    }

    /// <summary>
    /// Completes early when a signal is released, otherwise after the delay; whether it was
    /// signalled is not reported to the caller.
    /// </summary>
    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) => _available.WaitAsync(delay, cancellationToken);
}

public sealed class FirebirdSimpleMaintenanceSyncWorker(
    FirebirdSimpleMaintenanceService service,
    FirebirdSimpleMaintenanceWriteBackSignal signals,
    EdgeDatabase database,
    IOptions<EdgeOptions> options,
    ILogger<FirebirdSimpleMaintenanceSyncWorker> logger) : BackgroundService
{
    private readonly EdgeOptions _options = options.Value;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Last logged error message, so an identical failure repeating on every pass is logged
        // once until a pass succeeds.
        string? previousError = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // All pending per-record flushes are drained before any full refresh in the same
                // pass.
                while (signals.TryDequeue(out var signal) && signal is not null)
                    await service.FlushRecordAsync(signal.Entity, signal.OrganizationId, signal.StoreId, signal.RecordId, stoppingToken);

                // A full scan needs the policy to allow it, setup to be completed, the primary
                // role, and organization and store ids that both parse as GUIDs.
                if (FirebirdBackgroundRefreshPolicy.ShouldScanFirebird(_options)
                    && await database.IsInitialSystemSetupCompletedAsync())
                {
                    var node = await database.GetSystemNodeConfigurationAsync();
                    if (node.Role == "primary"
                        && Guid.TryParse(node.OrganizationId, out _)
                        && Guid.TryParse(node.StoreId, out _))
                    {
                        foreach (var definition in FirebirdSimpleMaintenanceDefinitions.All)
                            await service.RefreshAsync(definition.Entity, node.OrganizationId!, node.StoreId!, true, stoppingToken);
                    }
                }
                // Cleared after a successful pass so a recurring error is logged again.
                previousError = null;
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                if (previousError != exception.Message)
                {
                    logger.LogWarning(exception, "Firebird simple maintenance synchronization will retry in the background.");
                    previousError = exception.Message;
                }
            }
            // Poll seconds are clamped to 3 to 60, so 0 becomes 3 and 120 becomes 60, and passed
            // to WaitDelay; the wait sits outside the try, so cancellation here ends the worker.
            await signals.WaitAsync(FirebirdBackgroundRefreshPolicy.WaitDelay(_options, TimeSpan.FromSeconds(Math.Clamp(_options.PollSeconds, 3, 60))), stoppingToken);
        }
    }
}
