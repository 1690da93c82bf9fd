/*
 * Mirrors the legacy Firebird FAMILY table into a local group replica and queues replica changes
 * for it. RefreshAsync and FlushRecordAsync follow the same steps. Each resolves the connection
 * profile and loads or detects the column mapping. Each then flushes pending write-backs, reads
 * the source rows and replaces the stored replica. Deletions are found by comparing the stored
 * replica with the fresh read before the replacement. Only RefreshAsync with queueChanges set also
 * queues upserts, for rows whose checksum differs from the last synchronized one.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class FirebirdGroupService(
    IFirebirdSchemaAnalyzer analyzer,
    FirebirdConnectionProfileStore profiles,
    FirebirdGroupRepository repository,
    FirebirdGroupWriteBackService writeBack,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly EdgeOptions _options = options.Value;
    /// <summary>
    /// Has a count of one, so only one RefreshAsync or FlushRecordAsync runs at a time on this
    /// instance and their read-compare-replace sequences cannot interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public Task<IReadOnlyList<FirebirdGroupPreview>> ReadAsync(string storeId, CancellationToken cancellationToken = default) => repository.ReadAsync(storeId, cancellationToken);

    public async Task<FirebirdGroupRefreshResult> RefreshAsync(string organizationId, string storeId, bool queueChanges, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            // A stored mapping wins. Schema detection runs only when none is stored, and it saves
            // its result so later calls skip it.
            var mapping = await repository.ReadMappingAsync(storeId, cancellationToken) ?? await DetectMappingAsync(profile, storeId, cancellationToken);
            // With no usable FAMILY table the replica is left untouched and an empty result is
            // returned.
            if (mapping is null) return new FirebirdGroupRefreshResult([], 0, 0);
            // The write-back flush runs before the source read, so local edits reach Firebird
            // first and the read reflects them. Without queueChanges nothing is flushed and
            // Applied is 0.
            var written = queueChanges ? await writeBack.FlushAsync(organizationId, storeId, mapping, null, cancellationToken) : new FirebirdGroupWriteBackResult(0, 0, 0);
            // Must be read before ReplaceAsync overwrites the replica, or FindDeleted would find
            // no removals.
            var previous = await repository.ReadAsync(storeId, cancellationToken);
            var current = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken);
            if (!queueChanges)
            {
                // In this mode the replica is replaced and no upserts or deletes are queued, so
                // the queued count is 0.
                var preserved = await repository.ReplaceAsync(storeId, current, cancellationToken);
                return new FirebirdGroupRefreshResult(preserved, 0, written.Applied);
            }
            var queued = 0;
            // Each id that is in the stored replica but missing from the fresh read counts as
            // queued only when the delete save returns a value. Its synchronization record is
            // forgotten either way.
            foreach (var removed in FirebirdReplicaChangeDetector.FindDeleted(previous, current, record => record.Id))
            {
                if (await database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "groups", removed.Id, cancellationToken) is not null) queued++;
                await repository.ForgetSynchronizedAsync(storeId, removed.Id, cancellationToken);
            }
            var persisted = await repository.ReplaceAsync(storeId, current, cancellationToken);
            // A record is queued when it has no stored checksum or a different one. For example,
            // last synced "a" and now "b" queues an upsert and stores "b", so an unchanged next
            // refresh skips it.
            var checksums = await repository.ReadChecksumsAsync(storeId, cancellationToken);
            foreach (var record in persisted.Where(item => !checksums.TryGetValue(item.Id, out var existing) || existing != item.SourceChecksum))
            {
                // The payload carries only code and name, serialized with web defaults (camelCase
                // names).
                await database.SaveReplicaRecordFromFirebirdAsync(new(organizationId, storeId, "groups", "upsert", record.Id, JsonSerializer.Serialize(ToReplicaPayload(record), JsonOptions), false, false));
                await repository.MarkSynchronizedAsync(storeId, record.Id, record.SourceChecksum, cancellationToken);
                queued++;
            }
            return new FirebirdGroupRefreshResult(persisted, queued, written.Applied);
        }
        finally { _gate.Release(); }
    }

    public async Task<FirebirdGroupRefreshResult> FlushRecordAsync(string organizationId, string storeId, string recordId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            var mapping = await repository.ReadMappingAsync(storeId, cancellationToken) ?? await DetectMappingAsync(profile, storeId, cancellationToken);
            if (mapping is null) return new FirebirdGroupRefreshResult([], 0, 0);
            // Flushes only the signalled record, then runs the same delete detection and
            // replacement as RefreshAsync. It queues no upserts, leaves delete saves uncounted and
            // always reports 0 queued.
            var result = await writeBack.FlushAsync(organizationId, storeId, mapping, recordId, cancellationToken);
            var previous = await repository.ReadAsync(storeId, cancellationToken);
            var current = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken);
            // Deletes are queued here too, since the refresh can no longer find them once the replica is replaced.
            foreach (var removed in FirebirdReplicaChangeDetector.FindDeleted(previous, current, record => record.Id)) { await database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "groups", removed.Id, cancellationToken); await repository.ForgetSynchronizedAsync(storeId, removed.Id, cancellationToken); }
            var persisted = await repository.ReplaceAsync(storeId, current, cancellationToken);
            return new FirebirdGroupRefreshResult(persisted, 0, result.Applied);
        }
        finally { _gate.Release(); }
    }

    private async Task<FirebirdGroupMapping?> DetectMappingAsync(ProtectedFirebirdConnectionProfile profile, string storeId, CancellationToken cancellationToken)
    {
        // Server mode is set only when the profile's Mode is exactly "server".
        var manifest = await analyzer.InspectAsync(new(profile.Database, profile.User, profile.Password, profile.Host, profile.Database, null, null, profile.Mode == "server", profile.Port, profile.Charset), cancellationToken);
        var mapping = CreateMapping(manifest);
        if (mapping is not null) await repository.SaveMappingAsync(storeId, mapping, cancellationToken);
        return mapping;
    }

    /// <summary>
    /// Requires a table named FAMILY with ID and DESCRIP columns, matched case-insensitively, and
    /// keeps the names as spelled in the manifest. It returns null if any of them is missing or
    /// blank.
    /// </summary>
    public static FirebirdGroupMapping? CreateMapping(LegacyFirebirdManifest manifest)
    {
        var table = manifest.Tables.FirstOrDefault(table => table.Name.Equals("FAMILY", StringComparison.OrdinalIgnoreCase));
        if (table is null) return null;
        static string? Column(string name, ref LegacyFirebirdTable table) => table.Columns.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Name;
        var key = Column("ID", ref table);
        var name = Column("DESCRIP", ref table);
        return string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(name) ? null : new(table.Name, key, name, true);
    }

    private async Task<IReadOnlyList<FirebirdGroupPreview>> ReadSourceAsync(ProtectedFirebirdConnectionProfile profile, FirebirdGroupMapping mapping, string organizationId, string storeId, CancellationToken cancellationToken)
    {
        // Opens an unpooled connection that skips garbage collection and database triggers. The
        // command timeout is clamped to 5..600 seconds, so 1000 becomes 600 and 2 becomes 5.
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
        // A read-only concurrency transaction with NoWait, committed once all rows are read.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Read }, cancellationToken);
        var key = FirebirdGroupWriteBackService.Quote(mapping.SourceKeyColumn);
        var name = FirebirdGroupWriteBackService.Quote(mapping.DescriptionColumn);
        var table = FirebirdGroupWriteBackService.Quote(mapping.SourceTable);
        // The soft-delete filter becomes the WHERE clause, so rows it excludes are absent from the
        // fresh read and count as deleted against the replica.
        var soft = await FirebirdSoftDelete.PredicateAsync(connection, transaction, "FAMILY", "", cancellationToken);
        // Reads at most 10000 rows, ordered by the key column.
        await using var command = new FbCommand($"SELECT FIRST 10000 {key},{name} FROM {table} WHERE {soft} ORDER BY {FirebirdGroupWriteBackService.Quote(mapping.SourceKeyColumn)}", connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var results = new List<FirebirdGroupPreview>();
        var now = DateTimeOffset.UtcNow;
        while (await reader.ReadAsync(cancellationToken))
        {
            var payload = FirebirdGroupWriteBackService.ReadPayload(reader);
            // Codes below 1 are skipped.
            if (payload.Code < 1) continue;
            var sourceKey = payload.Code.ToString(CultureInfo.InvariantCulture);
            // Offers the repository a deterministic candidate id built from organization, store
            // and code for this source key.
            var recordId = await repository.ResolveRecordIdAsync(storeId, sourceKey, DeterministicId(organizationId, storeId, sourceKey), cancellationToken);
            // A blank name falls back to the code, so code 7 with an empty DESCRIP is labelled
            // "7". The checksum covers the code and this label.
            var label = string.IsNullOrWhiteSpace(payload.Name) ? sourceKey : payload.Name;
            results.Add(new(recordId, organizationId, storeId, mapping.SourceTable, sourceKey, sourceKey, label, FirebirdGroupWriteBackService.ComputeChecksum(new(payload.Code, label)), now, now, "synchronized"));
        }
        await transaction.CommitAsync(cancellationToken);
        return results;
    }

    private static object ToReplicaPayload(FirebirdGroupPreview value) => new { code = value.Code, name = value.Name };

    /// <summary>
    /// Takes the first 16 bytes of SHA-256 over "org|store|FAMILY|code". It then sets the high
    /// nibble of byte 6 to 5 and the top two bits of byte 8 to binary 10, so the same inputs always
    /// yield the same Guid string.
    /// </summary>
    private static string DeterministicId(string organizationId, string storeId, string sourceKey)
    {
        var input = Encoding.UTF8.GetBytes($"{organizationId}|{storeId}|FAMILY|{sourceKey}");
        var bytes = SHA256.HashData(input)[..16];
        Span<byte> span = stackalloc byte[16];
        bytes.AsSpan(0, 16).CopyTo(span);
        span[6] = (byte)((span[6] & 0x0f) | 0x50);
        span[8] = (byte)((span[8] & 0x3f) | 0x80);
        return new Guid(span).ToString();
    }
}
