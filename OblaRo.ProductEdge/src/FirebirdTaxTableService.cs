/*
 * Mirrors the lowest-keyed row of a legacy Firebird TAXTABLE into the local repository and replica
 * stream, and pushes queued local edits back to Firebird. FirebirdTaxTableService uses one gate so
 * that refreshes and single-record flushes never overlap. Each call resolves a column mapping,
 * which is either stored or detected from the schema and then saved, lets the write-back service
 * flush pending changes, rereads the source and replaces the stored rows.
 * FirebirdTaxTableWriteBackSignal pairs a queue with a semaphore count that wakes
 * FirebirdTaxTableSyncWorker early. The worker handles signalled records before any periodic full
 * refresh, then sleeps until the next signal or the poll delay.
 */
namespace OblaRo.ProductEdge;

using System.Text.Json;

public sealed class FirebirdTaxTableService(IFirebirdSchemaAnalyzer analyzer, FirebirdConnectionProfileStore profiles, FirebirdTaxTableRepository repository, FirebirdTaxTableWriteBackService writeBack, EdgeDatabase database, Microsoft.Extensions.Options.IOptions<EdgeOptions> options)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly EdgeOptions _options = options.Value;
    /// <summary>
    /// A single permit makes RefreshAsync and FlushRecordAsync run one at a time on this instance;
    /// both release it in finally, so a throwing call cannot leave the gate held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<FirebirdTaxTableRefreshResult> RefreshAsync(string organizationId, string storeId, bool queueChanges, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            // A saved mapping wins; only when none is stored is the schema inspected, and a
            // successful detection is persisted for later calls.
            var mapping = await repository.ReadMappingAsync(storeId, cancellationToken) ??
                await DetectMappingAsync(profile, storeId, cancellationToken);
            if (mapping is null)
            {
                // With no usable TAXTABLE layout there is nothing to read, so the result is empty
                // with zero queued and zero applied.
                return new FirebirdTaxTableRefreshResult([], 0, 0);
            }

            // The flush runs before the source read, so values just written to Firebird appear in
            // the reread; a null record id asks the write-back service for every pending record.
            var written = queueChanges ? await writeBack.FlushAsync(organizationId, storeId, mapping, null, cancellationToken) : new FirebirdTaxTableWriteBackResult(0, 0, 0);
            var source = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken);
            // The stored rows are replaced with the fresh read, and the returned list is what both
            // loops below compare against.
            var persisted = await repository.ReplaceAsync(storeId, source, cancellationToken);
            if (!queueChanges)
            {
                return new FirebirdTaxTableRefreshResult(persisted, 0, written.Applied);
            }

            // Record ids that still have queue entries are collected so that their pending
            // write-backs are not marked verified.
            var checksums = await repository.ReadChecksumsAsync(storeId, cancellationToken);
            var queuedRecordIds = (await repository.ReadQueueAsync(storeId, cancellationToken)).Select(entry => entry.Item1.RecordId).ToHashSet(StringComparer.Ordinal);
            foreach (var record in persisted)
            {
                // A record counts as verified only when nothing is queued for it and its stored
                // checksum equals the freshly computed one, ordinal and case-sensitive.
                if (!queuedRecordIds.Contains(record.Id) && checksums.TryGetValue(record.Id, out var checksum) && string.Equals(checksum, record.SourceChecksum, StringComparison.Ordinal))
                {
                    await database.MarkFirebirdWriteBackVerifiedAsync("tax_rates", storeId, record.Id, cancellationToken);
                }
            }

            var queued = 0;
            // A missing or different checksum means the source changed since the last sync: the
            // row is emitted as a tax_rates upsert and its checksum is recorded, so an unchanged
            // row is not queued again on the next refresh.
            foreach (var record in persisted.Where(record => !checksums.TryGetValue(record.Id, out var checksum) || checksum != record.SourceChecksum))
            {
                await database.SaveReplicaRecordFromFirebirdAsync(new ReplicaRecordWrite(
                    organizationId, storeId, "tax_rates", "upsert", record.Id,
                    JsonSerializer.Serialize(ToReplicaPayload(record), JsonOptions), false, false));
                await repository.MarkSynchronizedAsync(storeId, record.Id, record.SourceChecksum, cancellationToken);
                queued++;
            }

            return new FirebirdTaxTableRefreshResult(persisted, queued, written.Applied);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Pushes one record's pending change to Firebird, then rereads and replaces the stored rows
    /// like RefreshAsync, but never queues replica records, so the queued count is always 0.
    /// </summary>
    public async Task<FirebirdTaxTableRefreshResult> FlushRecordAsync(string organizationId, string storeId, string recordId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            var mapping = await repository.ReadMappingAsync(storeId, cancellationToken) ?? await DetectMappingAsync(profile, storeId, cancellationToken);
            if (mapping is null)
            {
                return new FirebirdTaxTableRefreshResult([], 0, 0);
            }

            var written = await writeBack.FlushAsync(organizationId, storeId, mapping, recordId, cancellationToken);
            var source = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken);
            var persisted = await repository.ReplaceAsync(storeId, source, cancellationToken);
            return new FirebirdTaxTableRefreshResult(persisted, 0, written.Applied);
        }
        finally
        {
            _gate.Release();
        }
    }

    public static FirebirdTaxTableMapping? CreateMapping(LegacyFirebirdManifest manifest)
    {
        // The table is matched by name ignoring case, but the mapping keeps the manifest's own
        // spelling for later quoting.
        var table = manifest.Tables.FirstOrDefault(candidate => candidate.Name.Equals("TAXTABLE", StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            return null;
        }

        var sourceKey = table.Columns.FirstOrDefault(column => column.Name.Equals("ID", StringComparison.OrdinalIgnoreCase))?.Name;
        // Both arrays always have five slots, one per suffix 1 to 5; a column that is absent
        // leaves null in its slot.
        var names = Enumerable.Range(1, 5).Select(index => table.Columns.FirstOrDefault(column => column.Name.Equals($"NAMETAX{index}", StringComparison.OrdinalIgnoreCase))?.Name).ToArray();
        var values = Enumerable.Range(1, 5).Select(index => table.Columns.FirstOrDefault(column => column.Name.Equals($"VALUETAX{index}", StringComparison.OrdinalIgnoreCase))?.Name).ToArray();
        // The mapping is all or nothing: without ID or any of the ten NAMETAXn/VALUETAXn columns,
        // no mapping is returned and the caller falls back to an empty result.
        if (string.IsNullOrWhiteSpace(sourceKey) || names.Any(string.IsNullOrWhiteSpace) || values.Any(string.IsNullOrWhiteSpace))
        {
            return null;
        }

        return new FirebirdTaxTableMapping(table.Name, sourceKey, names.Select(value => value!).ToArray(), values.Select(value => value!).ToArray(), true);
    }

    private async Task<FirebirdTaxTableMapping?> DetectMappingAsync(ProtectedFirebirdConnectionProfile profile, string storeId, CancellationToken cancellationToken)
    {
        // The database path is passed twice, and server mode is on only when the profile mode is
        // exactly "server".
        var manifest = await analyzer.InspectAsync(new LegacyFirebirdInspectionRequest(
            profile.Database, profile.User, profile.Password, profile.Host, profile.Database, null, null,
            profile.Mode == "server", profile.Port, profile.Charset), cancellationToken);
        var mapping = CreateMapping(manifest);
        if (mapping is not null)
        {
            // Only a found mapping is saved, so a database without TAXTABLE is inspected again on
            // every call.
            await repository.SaveMappingAsync(storeId, mapping, cancellationToken);
        }

        return mapping;
    }

    private async Task<IReadOnlyList<FirebirdTaxTablePreview>> ReadSourceAsync(ProtectedFirebirdConnectionProfile profile, FirebirdTaxTableMapping mapping, string organizationId, string storeId, CancellationToken cancellationToken)
    {
        // Pooling is off, so each read opens a fresh connection; the command timeout is clamped
        // into 5 to 600 seconds, so a setting of 2 becomes 5 and 900 becomes 600.
        var builder = new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder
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
            ServerType = FirebirdSql.Data.FirebirdClient.FbServerType.Default
        };
        await using var connection = new FirebirdSql.Data.FirebirdClient.FbConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // A read-only concurrency transaction gives one consistent snapshot, and NoWait fails at
        // once on a lock conflict instead of blocking.
        await using var transaction = await connection.BeginTransactionAsync(new FirebirdSql.Data.FirebirdClient.FbTransactionOptions
        {
            TransactionBehavior = FirebirdSql.Data.FirebirdClient.FbTransactionBehavior.Read | FirebirdSql.Data.FirebirdClient.FbTransactionBehavior.NoWait | FirebirdSql.Data.FirebirdClient.FbTransactionBehavior.Concurrency
        }, cancellationToken);
        // Column order is key, then name and value pairs for taxes 1 to 5, eleven columns in all;
        // ReadPayload reads the row in this order.
        var columns = new[] { mapping.SourceKeyColumn }
            .Concat(Enumerable.Range(0, 5).SelectMany(index => new[] { mapping.NameColumns[index], mapping.ValueColumns[index] }));
        // FIRST 1 with ORDER BY key returns only the row with the smallest key, so the result list
        // holds zero or one record.
        await using var command = new FirebirdSql.Data.FirebirdClient.FbCommand(
            $"SELECT FIRST 1 {string.Join(',', columns.Select(FirebirdTaxTableWriteBackService.Quote))} FROM {FirebirdTaxTableWriteBackService.Quote(mapping.SourceTable)} ORDER BY {FirebirdTaxTableWriteBackService.Quote(mapping.SourceKeyColumn)}",
            connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<FirebirdTaxTablePreview>();
        if (await reader.ReadAsync(cancellationToken))
        {
            var payload = FirebirdTaxTableWriteBackService.ReadPayload(reader);
            var sourceKey = payload.Code.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The repository can return an id it already has for this source key; the hash-based
            // id is only the fallback.
            var id = await repository.ResolveRecordIdAsync(storeId, sourceKey, DeterministicId(organizationId, storeId, sourceKey), cancellationToken);
            var now = DateTimeOffset.UtcNow;
            result.Add(new FirebirdTaxTablePreview(id, organizationId, storeId, mapping.SourceTable, sourceKey, sourceKey, payload.Names, payload.Values, FirebirdTaxTableWriteBackService.ComputeChecksum(payload), now, now, "synchronized"));
        }

        // The transaction is committed only after the single row has been read.
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// The property names are written in snake_case; indexes 0 to 4 assume exactly five names and
    /// values, which the mapping guarantees.
    /// </summary>
    private static object ToReplicaPayload(FirebirdTaxTablePreview record) => new
    {
        code = record.Code,
        name_tax1 = record.Names[0], value_tax1 = record.Values[0],
        name_tax2 = record.Names[1], value_tax2 = record.Values[1],
        name_tax3 = record.Names[2], value_tax3 = record.Values[2],
        name_tax4 = record.Names[3], value_tax4 = record.Values[3],
        name_tax5 = record.Names[4], value_tax5 = record.Values[4]
    };

    /// <summary>
    /// The same organization, store and key always give the same id, because the id is built from a
    /// SHA-256 hash of the string "org|store|TAXTABLE|key" cut to 16 bytes.
    /// </summary>
    private static string DeterministicId(string organizationId, string storeId, string sourceKey)
    {
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{organizationId}|{storeId}|TAXTABLE|{sourceKey}"));
        Span<byte> value = stackalloc byte[16];
        bytes.AsSpan(0, 16).CopyTo(value);
        // The high nibble of byte 6 is forced to 5 and the top two bits of byte 8 to binary 10,
        // for example 0xA3 becomes 0x53 and 0xFF becomes 0xBF.
        value[6] = (byte)((value[6] & 0x0F) | 0x50);
        value[8] = (byte)((value[8] & 0x3F) | 0x80);
        return new Guid(value).ToString();
    }
}

public sealed record FirebirdTaxTableWriteBackSignalItem(string OrganizationId, string StoreId, string RecordId);

public sealed class FirebirdTaxTableWriteBackSignal
{
    /// <summary>
    /// Each queued item has a matching semaphore count, so waiters wake when work arrives.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<FirebirdTaxTableWriteBackSignalItem> _queue = new();
    private readonly SemaphoreSlim _available = new(0);

    public void Enqueue(string organizationId, string storeId, string recordId)
    {
        _queue.Enqueue(new FirebirdTaxTableWriteBackSignalItem(organizationId, storeId, recordId));
        // The release comes after the enqueue, so a woken waiter can already dequeue the item.
        _available.Release();
    }

    public bool TryDequeue(out FirebirdTaxTableWriteBackSignalItem? item)
    {
        if (!_queue.TryDequeue(out item))
        {
            return false;
        }

        // A zero-timeout wait takes one count without blocking, keeping the count close to the
        // queue length.
        _available.Wait(0);
        return true;
    }

    /// <summary>
    /// Completes when a count is available, consuming it, or when the delay passes; the caller does
    /// not learn which of the two happened.
    /// </summary>
    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) => _available.WaitAsync(delay, cancellationToken);
}

public sealed class FirebirdTaxTableSyncWorker(
    FirebirdTaxTableService taxTable,
    FirebirdTaxTableWriteBackSignal signals,
    EdgeDatabase database,
    Microsoft.Extensions.Options.IOptions<EdgeOptions> options,
    Microsoft.Extensions.Logging.ILogger<FirebirdTaxTableSyncWorker> logger)
    : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly EdgeOptions _options = options.Value;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // This holds the last logged error message, so a failure that repeats every cycle is
        // logged only once.
        string? previousError = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Signalled single-record flushes run before the periodic scan, so edits reach
                // Firebird without waiting for a full refresh.
                while (signals.TryDequeue(out var signal) && signal is not null)
                {
                    await taxTable.FlushRecordAsync(signal.OrganizationId, signal.StoreId, signal.RecordId, stoppingToken);
                }

                // A full refresh needs the scan policy to allow it and initial setup to be
                // finished.
                if (FirebirdBackgroundRefreshPolicy.ShouldScanFirebird(_options) && await database.IsInitialSystemSetupCompletedAsync())
                {
                    var node = await database.GetSystemNodeConfigurationAsync();
                    // Only a primary node whose organization and store ids both parse as GUIDs
                    // refreshes; the checks also make the null-forgiving uses below valid.
                    if (node.Role == "primary" && Guid.TryParse(node.OrganizationId, out _) && Guid.TryParse(node.StoreId, out _))
                    {
                        await taxTable.RefreshAsync(node.OrganizationId!, node.StoreId!, true, stoppingToken);
                    }
                }

                // A clean pass clears the last message, so the same error is logged again if it
                // comes back later.
                previousError = null;
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // The filter lets exceptions through while stopping; other failures are swallowed
                // and retried on the next cycle.
                if (previousError != ex.Message)
                {
                    logger.LogWarning(ex, "Firebird TAXTABLE synchronization will retry in the background.");
                    previousError = ex.Message;
                }
            }

            // The fallback delay is PollSeconds clamped into 3 to 60 seconds, so 1 becomes 3; a
            // new signal ends the wait early, and cancellation ends the loop.
            await signals.WaitAsync(FirebirdBackgroundRefreshPolicy.WaitDelay(_options, TimeSpan.FromSeconds(Math.Clamp(_options.PollSeconds, 3, 60))), stoppingToken);
        }
    }
}
