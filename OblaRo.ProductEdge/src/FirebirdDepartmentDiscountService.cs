/*
 * Mirrors the DISCBYDAY department discount table of a store's Firebird database into the local
 * repository and feeds its changes into the replica queue. RefreshAsync and FlushRecordAsync
 * follow one path under a single-permit gate. They load the connection profile, then take the
 * stored table mapping or detect and save one from the live schema. Next they optionally push
 * pending local edits back through the write-back service, read the source rows and replace the
 * local copy. RefreshAsync with queueChanges also queues deletes and changed rows as replica
 * records, using stored per-record checksums to tell new, changed and already confirmed rows
 * apart.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class FirebirdDepartmentDiscountService
{
    private FirebirdConnectionProfileStore profileStore;
    private IFirebirdSchemaAnalyzer schemaAnalyzer;
    private FirebirdDepartmentDiscountRepository repository;
    private FirebirdDepartmentDiscountWriteBackService writeBackService;
    private EdgeDatabase database;
    private readonly EdgeOptions _options;
    /// <summary>
    /// One permit for the whole instance, so a refresh and a record flush never overlap; each one
    /// compares the copy read before ReplaceAsync with the new snapshot, and overlapping runs would
    /// mix two snapshots.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    public FirebirdDepartmentDiscountService(
        FirebirdConnectionProfileStore profiles,
        IFirebirdSchemaAnalyzer analyzer,
        FirebirdDepartmentDiscountRepository repository,
        FirebirdDepartmentDiscountWriteBackService writeBack,
        EdgeDatabase database,
        IOptions<EdgeOptions> options)
    {
        profileStore = profiles;
        schemaAnalyzer = analyzer;
        this.repository = repository;
        writeBackService = writeBack;
        this.database = database;
        _options = options.Value;
        _gate = new SemaphoreSlim(1, 1);
    }

    public Task<IReadOnlyList<FirebirdDepartmentDiscountPreview>> ReadAsync(
        string storeId,
        CancellationToken cancellationToken = default) =>
        repository.ReadAsync(storeId, cancellationToken);

    /// <summary>
    /// With queueChanges false, no pending edits are flushed and nothing is queued, so both counts
    /// come back zero and only the replaced rows are returned.
    /// </summary>
    public async Task<FirebirdDepartmentDiscountRefreshResult> RefreshAsync(
        string organizationId,
        string storeId,
        bool queueChanges,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profileStore.RequireAsync(organizationId, storeId, cancellationToken);
            // A saved mapping wins, and the schema is inspected only when none is stored; a null
            // mapping ends the call with an empty result before Firebird is read.
            var mapping = await repository.ReadMappingAsync(storeId, cancellationToken) ?? await DetectMappingAsync(
                profile,
                storeId,
                cancellationToken);
            if (mapping == null)
                return new FirebirdDepartmentDiscountRefreshResult([], 0, 0);
            // Pending local edits are written back before the source is read, so the snapshot
            // taken next already reflects them.
            var written = queueChanges
                ? await writeBackService.FlushAsync(organizationId, storeId, mapping, null, cancellationToken)
                : new FirebirdDepartmentDiscountWriteBackResult(0, 0, 0);
            // previous has to be read before ReplaceAsync; after the replace it would equal
            // current and no deletions could be found.
            var previous = await repository.ReadAsync(storeId, cancellationToken);
            var current = await ReadSourceAsync(
                profile,
                mapping,
                organizationId,
                storeId,
                cancellationToken);
            if (!queueChanges)
            {
                var replaced = await repository.ReplaceAsync(storeId, current, cancellationToken);
                return new FirebirdDepartmentDiscountRefreshResult(replaced, 0, written.Applied);
            }

            var queued = 0;
            // A record in previous but absent from current was removed in Firebird. It is counted
            // only when the delete call returns non-null, and its sync checksum is dropped either
            // way, so a row that reappears later counts as new.
            foreach (var record in FirebirdReplicaChangeDetector.FindDeleted(previous, current, value => value.Id))
            {
                if (await database.SaveReplicaDeleteFromFirebirdIfPresentAsync(
                    organizationId,
                    storeId,
                    "department_discounts",
                    record.Id,
                    cancellationToken) is not null)
                    queued++;
                await repository.ForgetSynchronizedAsync(storeId, record.Id, cancellationToken);
            }

            var persisted = await repository.ReplaceAsync(storeId, current, cancellationToken);
            // Read once here, so both loops below compare against the same checksums from earlier
            // runs.
            var checksums = await repository.ReadChecksumsAsync(storeId, cancellationToken);
            var queuedRecordIds = new HashSet<string>(
                (await repository.ReadQueueAsync(storeId, cancellationToken)).Select(entry => entry.Item1.RecordId),
                StringComparer.Ordinal);
            // A row with no pending queue entry whose source checksum equals the last synchronized
            // checksum marks its write-back as verified; rows still queued are skipped.
            foreach (var record in persisted)
            {
                if (!queuedRecordIds.Contains(record.Id)
                    && checksums.TryGetValue(record.Id, out var localChecksum)
                    && string.Equals(localChecksum, record.SourceChecksum, StringComparison.Ordinal))
                    await database.MarkFirebirdWriteBackVerifiedAsync(
                        "department_discounts",
                        storeId,
                        record.Id,
                        cancellationToken);
            }

            // Rows with no recorded checksum (first sight, or forgotten after a delete) or a
            // different one become replica upserts, then their checksum is stored. Example: stored
            // A against source B queues one upsert and records B, so the next refresh skips the
            // row while Firebird stays unchanged.
            foreach (var record in persisted.Where(value =>
                         !checksums.TryGetValue(value.Id, out var localChecksum)
                         || localChecksum != value.SourceChecksum))
            {
                await database.SaveReplicaRecordFromFirebirdAsync(new ReplicaRecordWrite(
                    organizationId,
                    storeId,
                    "department_discounts",
                    "upsert",
                    record.Id,
                    JsonSerializer.Serialize(ToReplicaPayload(record), JsonOptions),
                    false,
                    false,
                    null));
                await repository.MarkSynchronizedAsync(storeId, record.Id, record.SourceChecksum, cancellationToken);
                queued++;
            }
            return new FirebirdDepartmentDiscountRefreshResult(persisted, queued, written.Applied);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Flushes only the signalled record (recordId where RefreshAsync passes null), then re-reads
    /// the source and replaces the local copy without queueing upserts; changed rows are picked up
    /// by the next RefreshAsync through the checksum comparison.
    /// </summary>
    public async Task<FirebirdDepartmentDiscountRefreshResult> FlushRecordAsync(
        string organizationId,
        string storeId,
        string recordId,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profileStore.RequireAsync(organizationId, storeId, cancellationToken);
            var mapping = await repository.ReadMappingAsync(storeId, cancellationToken) ?? await DetectMappingAsync(
                profile,
                storeId,
                cancellationToken);
            if (mapping == null)
                return new FirebirdDepartmentDiscountRefreshResult([], 0, 0);
            var written = await writeBackService.FlushAsync(
                organizationId,
                storeId,
                mapping,
                recordId,
                cancellationToken);
            var previous = await repository.ReadAsync(storeId, cancellationToken);
            var current = await ReadSourceAsync(
                profile,
                mapping,
                organizationId,
                storeId,
                cancellationToken);
            // Deletes are queued here too, since the refresh can no longer find them after the
            // replace.
            foreach (var record in FirebirdReplicaChangeDetector.FindDeleted(previous, current, value => value.Id))
            {
                await database.SaveReplicaDeleteFromFirebirdIfPresentAsync(
                    organizationId,
                    storeId,
                    "department_discounts",
                    record.Id,
                    cancellationToken);
                await repository.ForgetSynchronizedAsync(storeId, record.Id, cancellationToken);
            }
            var persisted = await repository.ReplaceAsync(storeId, current, cancellationToken);
            return new FirebirdDepartmentDiscountRefreshResult(persisted, 0, written.Applied);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Accepts the manifest only when it has a table named DISCBYDAY, compared without case, with
    /// all five columns the source query selects; any one missing returns null. The name is kept as
    /// the manifest spells it.
    /// </summary>
    public static FirebirdDepartmentDiscountMapping? CreateMapping(LegacyFirebirdManifest manifest)
    {
        var table = manifest.Tables.FirstOrDefault(value =>
            value.Name.Equals("DISCBYDAY", StringComparison.OrdinalIgnoreCase));
        if (table is null)
            return null;
        string[] required = ["DPTO", "NDAY", "DISCOUNT", "STARTH", "ENDH"];
        if (!required.All(name => table.Columns.Any(column =>
                column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))))
            return null;
        return new FirebirdDepartmentDiscountMapping(table.Name, true);
    }

    /// <summary>
    /// Server mode is set only for the exact string "server". A mapping is saved only when found,
    /// so a store without the table is inspected again on every call.
    /// </summary>
    private async Task<FirebirdDepartmentDiscountMapping?> DetectMappingAsync(
        ProtectedFirebirdConnectionProfile profile,
        string storeId,
        CancellationToken cancellationToken)
    {
        var manifest = await schemaAnalyzer.InspectAsync(new LegacyFirebirdInspectionRequest(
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
            await repository.SaveMappingAsync(storeId, mapping, cancellationToken);
        return mapping;
    }

    private async Task<IReadOnlyList<FirebirdDepartmentDiscountPreview>> ReadSourceAsync(
        ProtectedFirebirdConnectionProfile profile,
        FirebirdDepartmentDiscountMapping mapping,
        string organizationId,
        string storeId,
        CancellationToken cancellationToken)
    {
        // Pooling is off, so each read opens its own connection, which is disposed at the end. The
        // command timeout is clamped: a configured 2 becomes 5, and 900 becomes 600.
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
            ServerType = FbServerType.Default,
        };
        await using var connection = new FbConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // A read-only snapshot transaction, so every row comes from one consistent view; NoWait
        // fails at once on a lock conflict instead of waiting.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Concurrency
                | FbTransactionBehavior.NoWait
                | FbTransactionBehavior.Read,
        }, cancellationToken);
        // At most 10000 rows are read, ordered by department and then day; rows with DPTO at zero
        // or below are left out.
        await using var command = new FbCommand(
            "SELECT FIRST 10000 DPTO,NDAY,DISCOUNT,STARTH,ENDH FROM DISCBYDAY WHERE DPTO > 0 ORDER BY DPTO,NDAY",
            connection,
            transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<FirebirdDepartmentDiscountPreview>();
        var now = DateTimeOffset.UtcNow;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        while (await reader.ReadAsync(cancellationToken))
        {
            var value = FirebirdDepartmentDiscountWriteBackService.ReadPayload(reader);
            // These checks throw before ReplaceAsync is reached, so a bad table leaves the local
            // copy as it was.
            if (value.Weekday is < 1 or > 7)
                throw new InvalidOperationException(
                    $"DISCBYDAY contains invalid day {value.Weekday} for department {value.Department}.");
            var departmentKey = value.Department.ToString(CultureInfo.InvariantCulture);
            // For example, DPTO 12 and NDAY 3 give "12:3"; a second row with the same pair aborts
            // the read.
            var sourceKey = $"{departmentKey}:{value.Weekday}";
            if (!seen.Add(sourceKey))
                throw new InvalidOperationException(
                    $"DISCBYDAY contains duplicate DPTO {departmentKey} / day {value.Weekday}; synchronization stopped without changing data.");
            var recordId = await repository.ResolveRecordIdAsync(
                storeId,
                departmentKey,
                value.Weekday,
                DeterministicId(organizationId, storeId, sourceKey),
                cancellationToken);
            result.Add(new FirebirdDepartmentDiscountPreview(
                recordId,
                organizationId,
                storeId,
                mapping.SourceTable,
                sourceKey,
                departmentKey,
                value.Weekday,
                value.DiscountPercent,
                value.StartTime,
                value.EndTime,
                FirebirdDepartmentDiscountWriteBackService.ComputeChecksum(value),
                now,
                now,
                "synchronized"));
        }
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static object ToReplicaPayload(FirebirdDepartmentDiscountPreview value) => new
    {
        department_key = value.DepartmentKey,
        weekday = value.Weekday,
        discount_percent = value.DiscountPercent,
        start_time = value.StartTime,
        end_time = value.EndTime,
    };

    /// <summary>
    /// The seed, such as "org|store|DISCBYDAY|12:3", is hashed with SHA-256, and its first 16 bytes
    /// become the Guid. Byte 6 keeps its low four bits and takes 5 in the high four; byte 8 keeps
    /// its low six bits and takes 10 in the top two. The same inputs always yield the same id.
    /// </summary>
    private static string DeterministicId(string organizationId, string storeId, string sourceKey)
    {
        var seed = $"{organizationId}|{storeId}|DISCBYDAY|{sourceKey}";
        Span<byte> guid = stackalloc byte[16];
        SHA256.HashData(Encoding.UTF8.GetBytes(seed))[..16].CopyTo(guid);
        guid[6] = (byte)((guid[6] & 0x0F) | 0x50);
        guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
        return new Guid(guid).ToString();
    }
}
