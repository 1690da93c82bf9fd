/*
 * Keeps a per-store local copy of the legacy MIXMATCH table and sends its changes to the replica.
 * Each public refresh waits on one shared gate and loads the connection profile. It then takes a
 * saved column mapping, or inspects the schema to find one and saves it. It may flush pending
 * write-backs before reading up to 10000 source rows in a read-only snapshot, and then replaces
 * the local copy with them. Each preview gets a stable record id and a checksum from the
 * write-back service. Comparing that checksum with the stored per-record synchronized checksum
 * decides which rows are upserted to the replica and which write-backs count as verified.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Keeps the local Mix & Match copy in step with the legacy MIXMATCH table, the same way
/// FirebirdDepartmentDiscountService does for DISCBYDAY.
/// </summary>
public sealed class FirebirdMixMatchService(
    FirebirdConnectionProfileStore profiles,
    IFirebirdSchemaAnalyzer analyzer,
    FirebirdMixMatchRepository repository,
    FirebirdMixMatchWriteBackService writeBack,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    /// <summary>
    /// Null start and end dates are left out of the replica JSON instead of being written as null.
    /// The Web defaults' camel-casing leaves the payload's snake_case names unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    private readonly EdgeOptions _options = options.Value;
    /// <summary>
    /// RefreshAsync and FlushRecordAsync both take this gate, so on one instance their read,
    /// compare and replace steps never interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// With scanUpdatedRecords, pending local edits are written back first, then source deletes and
    /// changed rows are queued to the replica; without it only the local copy is replaced.
    /// </summary>
    public async Task<FirebirdMixMatchRefreshResult> RefreshAsync(
        string organizationId,
        string storeId,
        bool scanUpdatedRecords,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            // A stored mapping is reused. Only when none is stored is the Firebird schema
            // inspected, and DetectMappingAsync saves any usable mapping it finds.
            var mapping = await repository.ReadMappingAsync(storeId, cancellationToken)
                ?? await DetectMappingAsync(profile, storeId, cancellationToken);
            // Without a MIXMATCH table that has every required column, nothing is read or queued
            // and the local copy is left as it was.
            if (mapping is null)
                return new FirebirdMixMatchRefreshResult([], 0, 0);
            // The flush runs before the source read, so edits it applies to Firebird are already
            // in the rows read below.
            var written = scanUpdatedRecords
                ? await writeBack.FlushAsync(organizationId, storeId, mapping, null, cancellationToken)
                : new FirebirdMixMatchWriteBackResult(0, 0, 0);
            // The copy as it stood before this refresh; deleted rows can only be found by
            // comparing it with the new source read.
            var previous = await repository.ReadAsync(storeId, cancellationToken);
            var current = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken);
            // The lookup path replaces the copy and returns zero queued; it neither detects
            // deletes nor upserts changed rows.
            if (!scanUpdatedRecords)
                return new FirebirdMixMatchRefreshResult(
                    await repository.ReplaceAsync(storeId, current, cancellationToken), 0, written.Applied);

            // Counts both replica deletes that were saved and upserts.
            var queued = 0;
            // Deletes are found against the copy read before the replace.
            foreach (var record in FirebirdReplicaChangeDetector.FindDeleted(previous, current, value => value.Id))
            {
                // A delete is counted only when the call returns a value. The synchronized
                // checksum is forgotten either way, so a code that later reappears has no checksum
                // and is upserted again.
                if (await database.SaveReplicaDeleteFromFirebirdIfPresentAsync(
                        organizationId, storeId, "mix_matches", record.Id, cancellationToken) is not null)
                    queued++;
                await repository.ForgetSynchronizedAsync(storeId, record.Id, cancellationToken);
            }

            // The list that ReplaceAsync returns is what both checksum loops below walk and what
            // the result carries.
            var persisted = await repository.ReplaceAsync(storeId, current, cancellationToken);
            var checksums = await repository.ReadChecksumsAsync(storeId, cancellationToken);
            // Record ids that still have a pending write-back item; those rows are not marked
            // verified even if their checksums match.
            var queuedRecordIds = (await repository.ReadQueueAsync(storeId, cancellationToken))
                .Select(entry => entry.Item1.RecordId)
                .ToHashSet(StringComparer.Ordinal);
            // A row with nothing queued whose synchronized checksum equals the source has reached
            // Firebird, so its write-back is verified.
            foreach (var record in persisted.Where(value => !queuedRecordIds.Contains(value.Id)
                         && checksums.TryGetValue(value.Id, out var checksum) && checksum == value.SourceChecksum))
                await database.MarkFirebirdWriteBackVerifiedAsync("mix_matches", storeId, record.Id, cancellationToken);
            // Rows with no synchronized checksum, or a different one, go to the replica as
            // upserts. For example, a new code or a changed price gives a mismatch, while an
            // unchanged row is skipped.
            foreach (var record in persisted.Where(value =>
                         !checksums.TryGetValue(value.Id, out var checksum) || checksum != value.SourceChecksum))
            {
                await database.SaveReplicaRecordFromFirebirdAsync(new ReplicaRecordWrite(
                    organizationId,
                    storeId,
                    "mix_matches",
                    "upsert",
                    record.Id,
                    JsonSerializer.Serialize(ToReplicaPayload(record), JsonOptions)));
                // Marked after the replica write, so a failure between the two requeues the row.
                await repository.MarkSynchronizedAsync(storeId, record.Id, record.SourceChecksum, cancellationToken);
                // Only upserts reach this count, never verified rows.
                queued++;
            }
            // Carries the persisted rows, the replica deletes and upserts queued, and the number
            // of write-backs the flush applied.
            return new FirebirdMixMatchRefreshResult(persisted, queued, written.Applied);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the stored copy without opening a Firebird connection here.
    /// </summary>
    public Task<IReadOnlyList<FirebirdMixMatchPreview>> ReadAsync(string storeId, CancellationToken cancellationToken = default)
        => repository.ReadAsync(storeId, cancellationToken);

    /// <summary>The Mix & Match options of the item editor, read fresh from MIXMATCH (nothing queued).</summary>
    public async Task<IReadOnlyList<FirebirdMixMatchPreview>> ReadLookupAsync(string organizationId, string storeId, CancellationToken cancellationToken = default)
        => (await RefreshAsync(organizationId, storeId, false, cancellationToken)).Records;

    /// <summary>
    /// Matches the invariant-culture text of the code, the same form ReadSourceAsync stores as
    /// Code, so 42 matches "42". Every call refreshes the whole table first.
    /// </summary>
    public async Task<FirebirdMixMatchPreview?> ReadLookupAsync(string organizationId, string storeId, int code, CancellationToken cancellationToken = default)
        => (await ReadLookupAsync(organizationId, storeId, cancellationToken)).FirstOrDefault(record => record.Code == code.ToString(CultureInfo.InvariantCulture));

    /// <summary>Writes back one pending record and refreshes the local copy without queuing changes.</summary>
    public async Task<FirebirdMixMatchRefreshResult> FlushRecordAsync(
        string organizationId,
        string storeId,
        string recordId,
        CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            var mapping = await repository.ReadMappingAsync(storeId, cancellationToken)
                ?? await DetectMappingAsync(profile, storeId, cancellationToken);
            if (mapping is null)
                return new FirebirdMixMatchRefreshResult([], 0, 0);
            // Only the given record id is flushed here, not every pending item.
            var written = await writeBack.FlushAsync(organizationId, storeId, mapping, recordId, cancellationToken);
            var previous = await repository.ReadAsync(storeId, cancellationToken);
            // The source is read after the flush, so the replaced copy shows the written record as
            // Firebird now holds it.
            var current = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken);
            // Deletes are queued here too, since the refresh can no longer find them after the replace.
            foreach (var record in FirebirdReplicaChangeDetector.FindDeleted(previous, current, value => value.Id))
            {
                await database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "mix_matches", record.Id, cancellationToken);
                await repository.ForgetSynchronizedAsync(storeId, record.Id, cancellationToken);
            }
            // No upserts are queued and the count is always 0. Changed rows keep their old
            // synchronized checksum, so the next full refresh still sees them as changed and
            // queues them.
            return new FirebirdMixMatchRefreshResult(
                await repository.ReplaceAsync(storeId, current, cancellationToken), 0, written.Applied);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Null unless a MIXMATCH table has every column the write-back names.</summary>
    public static FirebirdMixMatchMapping? CreateMapping(LegacyFirebirdManifest manifest)
    {
        // The table name is compared case-insensitively and the first match wins.
        var table = manifest.Tables.FirstOrDefault(value =>
            value.Name.Equals("MIXMATCH", StringComparison.OrdinalIgnoreCase));
        // These are exactly the columns ReadSourceAsync selects.
        string[] required = ["CODIGO", "NOTE", "PRECIO", "OFFER", "DESCU", "MARGEN", "CANTD", "CICLO", "MINTOTAL", "LOYALTY", "IDATE", "EDATE"];
        // The mapping keeps the table name as the manifest spells it.
        return table is not null && required.All(name => table.Columns.Any(column =>
                column.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            ? new FirebirdMixMatchMapping(table.Name, true)
            : null;
    }

    private async Task<FirebirdMixMatchMapping?> DetectMappingAsync(
        ProtectedFirebirdConnectionProfile profile,
        string storeId,
        CancellationToken cancellationToken)
    {
        var manifest = await analyzer.InspectAsync(new LegacyFirebirdInspectionRequest(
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
        // Only a usable mapping is saved, so a store whose database has no usable MIXMATCH table
        // is inspected again on every call.
        var mapping = CreateMapping(manifest);
        if (mapping is not null)
            await repository.SaveMappingAsync(storeId, mapping, cancellationToken);
        return mapping;
    }

    private async Task<IReadOnlyList<FirebirdMixMatchPreview>> ReadSourceAsync(
        ProtectedFirebirdConnectionProfile profile,
        FirebirdMixMatchMapping mapping,
        string organizationId,
        string storeId,
        CancellationToken cancellationToken)
    {
        var builder = FirebirdCustomerSql.BuildConnection(profile, _options);
        // Asks Firebird not to garbage-collect old record versions while this connection scans the
        // table.
        builder.NoGarbageCollect = true;
        await using var connection = new FbConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // A read-only snapshot that fails at once on a lock conflict instead of waiting.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency,
        }, cancellationToken);
        // Reads at most 10000 rows, skips codes of zero or below, and orders by code.
        await using var command = new FbCommand(
            "SELECT FIRST 10000 CODIGO,NOTE,PRECIO,OFFER,DESCU,MARGEN,CANTD,CICLO,MINTOTAL,LOYALTY,IDATE,EDATE FROM MIXMATCH WHERE CODIGO > 0 ORDER BY CODIGO",
            connection,
            transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<FirebirdMixMatchPreview>();
        // All rows of one read share this timestamp.
        var now = DateTimeOffset.UtcNow;
        while (await reader.ReadAsync(cancellationToken))
        {
            var value = FirebirdMixMatchWriteBackService.ReadPayload(reader);
            // The invariant-culture code text serves as both the source key and the displayed
            // code.
            var sourceKey = value.Code.ToString(CultureInfo.InvariantCulture);
            // A blank description falls back to the code, as for sections and vendors, and the
            // checksum is taken over that substituted description.
            value = value with { Description = string.IsNullOrWhiteSpace(value.Description) ? sourceKey : value.Description };
            // An id already stored for this code is reused. The name-based GUID is offered for a
            // code not seen before, so the same organization, store and code lead to the same id.
            var recordId = await repository.ResolveRecordIdAsync(
                storeId, sourceKey, DeterministicId(organizationId, storeId, sourceKey), cancellationToken);
            // Dates become yyyy-MM-dd text, or empty when null. The checksum is computed over the
            // payload after the description fallback.
            result.Add(new FirebirdMixMatchPreview(
                recordId,
                organizationId,
                storeId,
                mapping.SourceTable,
                sourceKey,
                sourceKey,
                value.Description,
                value.RegularPrice,
                value.OfferPrice,
                value.DiscountAmount,
                value.MarginPercent,
                value.Quantity,
                value.PurchaseLimit,
                value.MinimumPurchase,
                value.Loyalty,
                value.StartDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                value.EndDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                FirebirdMixMatchWriteBackService.ComputeChecksum(value),
                now,
                now,
                "synchronized"));
        }
        // Commits the read-only snapshot once every row has been read.
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Empty date strings become null so that JsonOptions omits them from the payload.
    /// </summary>
    private static object ToReplicaPayload(FirebirdMixMatchPreview value) => new
    {
        code = value.Code,
        description = value.Description,
        regular_price = value.RegularPrice,
        offer_price = value.OfferPrice,
        discount_amount = value.DiscountAmount,
        margin_percent = value.MarginPercent,
        quantity = value.Quantity,
        purchase_limit = value.PurchaseLimit,
        minimum_purchase = value.MinimumPurchase,
        loyalty = value.Loyalty,
        start_date = value.StartDate.Length == 0 ? null : value.StartDate,
        end_date = value.EndDate.Length == 0 ? null : value.EndDate,
    };

    /// <summary>Name-based GUID (version 5 bits) from organization, store and MIXMATCH code.</summary>
    private static string DeterministicId(string organizationId, string storeId, string sourceKey)
    {
        Span<byte> guid = stackalloc byte[16];
        // Hashes organization, store, a fixed MIXMATCH tag and the code joined by |, for example
        // o|s|MIXMATCH|42, and keeps only the first 16 bytes of the SHA-256 digest.
        SHA256.HashData(Encoding.UTF8.GetBytes($"{organizationId}|{storeId}|MIXMATCH|{sourceKey}"))[..16].CopyTo(guid);
        // Keeps the low nibble and sets the high nibble to 5; for example, 0xA3 becomes 0x53.
        guid[6] = (byte)((guid[6] & 0x0F) | 0x50);
        // Keeps the low six bits and sets the top two to binary 10; for example, 0xFF becomes
        // 0xBF.
        guid[8] = (byte)((guid[8] & 0x3F) | 0x80);
        return new Guid(guid).ToString();
    }
}
