/*
 * Reads the DPTO department table from a configured Firebird source into a stored preview, and
 * turns source changes into replica upsert and delete records. AnalyzeAsync, RefreshAsync,
 * FlushRecordAsync and ExpireRecordAsync all take the same single-slot gate, so none of them
 * interleave. AnalyzeCoreAsync runs inside the gate and is reused by refresh and flush when no
 * column mapping is stored yet. For "file" profiles each read goes through a snapshot copy that is
 * disposed afterwards; other modes use profile.Database directly. Rows are read in a transaction
 * that is rolled back in every case, given a stable id and fingerprinted by a SHA-256 checksum
 * that drives change detection.
 */
using System.Data.Common;
using System.Globalization;
using System.Buffers.Text;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

// Thrown when the outbound write came from a record that is not the current
// Firebird state. It carries the source's current checksum when known.
public sealed class FirebirdDepartmentWriteConflictException(string message, string? currentSourceChecksum = null) : InvalidOperationException(message)
{
    /// <summary>
    /// Null when the thrower did not supply the source's current checksum.
    /// </summary>
    public string? CurrentSourceChecksum { get; } = currentSourceChecksum;
}

/// <summary>
/// Every gated method releases the gate in a finally block, so an exception inside one call does
/// not block later calls.
/// </summary>
public sealed class FirebirdDepartmentPreviewService(
    IFirebirdSchemaAnalyzer analyzer,
    VerifiedFirebirdSnapshotService snapshots,
    FirebirdConnectionProfileStore profiles,
    FirebirdDepartmentPreviewRepository repository,
    FirebirdDepartmentWriteBackService writeBack,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    /// <summary>
    /// Web defaults apply a camel-case naming policy, but the payload members are already
    /// lower-case snake_case, so they are written out unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Options are read once here; the clamped command timeout used for every source query comes
    /// from this copy.
    /// </summary>
    private readonly EdgeOptions _options = options.Value;
    // A cached re-read may compare one snapshot with rows mutated during reconciliation. Serialize
    // refresh/write so matching checksums prove a stable department record.
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public async Task<FirebirdAnalysisPreview> AnalyzeAsync(string organizationId, string storeId, CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancelled wait never releases a slot it did not
        // acquire.
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            return await AnalyzeCoreAsync(organizationId, storeId, cancellationToken);
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Assumes the caller already holds the gate; it is called only from AnalyzeAsync, RefreshAsync
    /// and FlushRecordAsync.
    /// </summary>
    private async Task<FirebirdAnalysisPreview> AnalyzeCoreAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        VerifiedFirebirdSnapshot? snapshot = null;
        try
        {
            // Only the exact mode string "file" triggers a snapshot; any other mode reads the
            // configured database in place.
            if (profile.Mode == "file")
                snapshot = await snapshots.CreateAsync(profile.Database, Path.GetFileName(profile.Database), cancellationToken);
            var connectionDatabase = snapshot?.Path ?? profile.Database;
            // The analyzer receives both the configured path and the path actually opened (the
            // snapshot in file mode), and the boolean is true only for "server" mode.
            var manifest = await analyzer.InspectAsync(new(profile.Database, profile.User, profile.Password, profile.Host, connectionDatabase, null, null, profile.Mode == "server", profile.Port, profile.Charset), cancellationToken);
            // A null mapping means DPTO or one of its sixteen required columns was not found; in
            // that case no mapping is saved here.
            var mapping = CreateMapping(manifest);
            if (mapping is not null)
                await repository.SaveMappingAsync(storeId, mapping, cancellationToken);
            // With no mapping the department list is empty, and the ReplaceAsync below then
            // replaces the stored preview with an empty set.
            var departments = mapping is null
                ? []
                : await ReadDepartmentsAsync(connectionDatabase, profile, mapping, organizationId, storeId, cancellationToken);
            var persisted = await repository.ReplaceAsync(storeId, departments, cancellationToken);
            await database.WriteLogAsync("Information", "Firebird", $"Read-only Firebird preview mapped {persisted.Count} DPTO row(s) to Departments. HEADDPTO remained excluded.");
            return new(ToView(profile), manifest, mapping, persisted, true, "read_only_preview");
        }
        finally
        {
            // Disposed in finally so the snapshot is released even when inspection or reading
            // throws.
            if (snapshot is not null) await snapshot.DisposeAsync();
        }
    }

    // Identity is the stable source key; checksum changes indicate an external upsert/update.
    public async Task<FirebirdDepartmentRefreshResult> RefreshAsync(string organizationId, string storeId, bool queueChanges, CancellationToken cancellationToken = default)
    {
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            // A stored mapping skips schema inspection; only the first refresh for a store, or one
            // after no mapping was saved, pays for AnalyzeCoreAsync.
            var mapping = await repository.ReadMappingAsync(storeId, cancellationToken);
            if (mapping is null)
            {
                var preview = await AnalyzeCoreAsync(organizationId, storeId, cancellationToken);
                mapping = preview.DepartmentMapping;
                // When analysis still finds no mapping, its (empty) preview is returned with zero
                // counts, because there are no columns to read.
                if (mapping is null) return new(preview.Departments, 0, 0);
            }
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            // Outbound changes are flushed before the source is read, so the following read
            // already contains them; without queueing nothing is written back and Applied is 0.
            var writtenBack = queueChanges
                ? await writeBack.FlushAsync(organizationId, storeId, mapping, cancellationToken)
                : new FirebirdDepartmentWriteBackResult(0, 0, 0);
            VerifiedFirebirdSnapshot? snapshot = null;
            try
            {
                if (profile.Mode == "file") snapshot = await snapshots.CreateAsync(profile.Database, Path.GetFileName(profile.Database), cancellationToken);
                // The previous preview must be read before ReplaceAsync overwrites it, otherwise
                // deletions could not be detected.
                var previous = await repository.ReadAsync(storeId, cancellationToken);
                var records = await ReadDepartmentsAsync(snapshot?.Path ?? profile.Database, profile, mapping, organizationId, storeId, cancellationToken);
                // Monitor-only path: the preview is replaced but no synchronized checksums are
                // marked, so a later queued refresh still treats these rows as changed.
                if (!queueChanges)
                {
                    var monitored = await repository.ReplaceAsync(storeId, records, cancellationToken);
                    return new(monitored, 0, 0);
                }
                var queued = 0;
                // The detector compares the stored and fresh lists by Id.
                foreach (var deleted in FirebirdReplicaChangeDetector.FindDeleted(previous, records, record => record.Id))
                {
                    var delete = await database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "departments", deleted.Id, cancellationToken);
                    // Only deletes that the database actually saved (non-null result) are counted.
                    if (delete is not null) queued++;
                    // Dropping the synchronized checksum means a key that reappears later has no
                    // entry and is selected as changed again.
                    await repository.ForgetSynchronizedAsync(storeId, deleted.Id, cancellationToken);
                }
                var persisted = await repository.ReplaceAsync(storeId, records, cancellationToken);
                var synchronizedChecksums = await repository.ReadSynchronizedChecksumsAsync(storeId, cancellationToken);
                // For example, with synchronized {A:"x"}, a fresh A with checksum "x" is skipped,
                // A with "y" is queued, and a new B with no entry is queued.
                foreach (var record in SelectChangedRecords(persisted, synchronizedChecksums))
                {
                    // The payload carries only department fields; the record id travels separately
                    // in the replica record.
                    var payload = JsonSerializer.Serialize(new
                    {
                        code = record.Code,
                        name = record.Name,
                        food_stamp = record.FoodStamp,
                        wic = record.Wic,
                        tax_table = record.TaxTable,
                        tax1 = record.Tax1,
                        tax2 = record.Tax2,
                        tax3 = record.Tax3,
                        tax4 = record.Tax4,
                        tax5 = record.Tax5,
                        age_check = record.AgeCheck,
                        pos = record.Pos,
                        picture = record.Picture,
                        view_pos = record.ViewPos,
                        kitchen1 = record.Kitchen1,
                        kitchen2 = record.Kitchen2
                    }, JsonOptions);
                    await database.SaveReplicaRecordFromFirebirdAsync(new(organizationId, storeId, "departments", "upsert", record.Id, payload, false, false, null));
                    // Marking comes after the save, so if the save throws, the row keeps its old
                    // checksum and is selected again on the next refresh.
                    await repository.MarkSynchronizedAsync(storeId, record.Id, record.SourceChecksum, cancellationToken);
                    queued++;
                }
                if (queued > 0) await database.WriteLogAsync("Information", "Firebird", $"Detected and queued {queued} external DPTO upsert/delete change(s). Firebird remained read-only.");
                // The result reports the stored rows, the number of queued upserts and deletes,
                // and how many outbound writes the flush applied.
                return new(persisted, queued, writtenBack.Applied);
            }
            finally
            {
                if (snapshot is not null) await snapshot.DisposeAsync();
            }
        }
        finally { _refreshGate.Release(); }
    }

    /// <summary>
    /// Like RefreshAsync, but pushes a single record and then re-reads the whole department table
    /// without queueing upserts.
    /// </summary>
    public async Task<FirebirdDepartmentRefreshResult> FlushRecordAsync(string organizationId, string storeId, string recordId, CancellationToken cancellationToken = default)
    {
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            var mapping = await repository.ReadMappingAsync(storeId, cancellationToken);
            if (mapping is null)
            {
                var analyzed = await AnalyzeCoreAsync(organizationId, storeId, cancellationToken);
                mapping = analyzed.DepartmentMapping;
                if (mapping is null) return new(analyzed.Departments, 0, 0);
            }
            // Only the one record is pushed; of the external changes only deletions are queued
            // here, and they are not counted, so the queued count in the result is 0.
            var writtenBack = await writeBack.FlushRecordAsync(organizationId, storeId, mapping, recordId, cancellationToken);
            // Re-read the source after the write so the preview reflects its current state.
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            VerifiedFirebirdSnapshot? snapshot = null;
            try
            {
                if (profile.Mode == "file") snapshot = await snapshots.CreateAsync(profile.Database, Path.GetFileName(profile.Database), cancellationToken);
                var previous = await repository.ReadAsync(storeId, cancellationToken);
                var records = await ReadDepartmentsAsync(snapshot?.Path ?? profile.Database, profile, mapping, organizationId, storeId, cancellationToken);
                // Deletes are queued here too, since the refresh can no longer find them after the
                // replace.
                foreach (var deleted in FirebirdReplicaChangeDetector.FindDeleted(previous, records, record => record.Id))
                {
                    // The return value is ignored here, so these deletes do not add to any count.
                    await database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "departments", deleted.Id, cancellationToken);
                    await repository.ForgetSynchronizedAsync(storeId, deleted.Id, cancellationToken);
                }
                var persisted = await repository.ReplaceAsync(storeId, records, cancellationToken);
                // Upserts are not queued, and synchronized checksums stay as they were, so the
                // next queued refresh decides which rows changed.
                return new(persisted, 0, writtenBack.Applied);
            }
            finally { if (snapshot is not null) await snapshot.DisposeAsync(); }
        }
        finally { _refreshGate.Release(); }
    }

    // Skip rows whose checksum matches the last synchronized checksum for the same record.
    public static IReadOnlyList<FirebirdDepartmentPreview> SelectChangedRecords(IReadOnlyList<FirebirdDepartmentPreview> records, IReadOnlyDictionary<string, string> synchronizedChecksums)
        => records.Where(record => !synchronizedChecksums.TryGetValue(record.Id, out var checksum) || !string.Equals(checksum, record.SourceChecksum, StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// Rebuilds the same payload shape that refresh queues, from the stored preview rather than the
    /// source. When the record is absent, both payload and checksum are null. The outcome and the
    /// use of minimumAge are left to ExpireDepartmentWriteBackAsync.
    /// </summary>
    public async Task<bool> ExpireRecordAsync(string storeId, string recordId, TimeSpan minimumAge, CancellationToken cancellationToken = default)
    {
        await _refreshGate.WaitAsync(cancellationToken);
        try
        {
            var records = await repository.ReadAsync(storeId, cancellationToken);
            var record = records.FirstOrDefault(record => string.Equals(record.Id, recordId, StringComparison.Ordinal));
            var payload = record is null ? null : JsonSerializer.Serialize(new
            {
                code = record.Code,
                name = record.Name,
                food_stamp = record.FoodStamp,
                wic = record.Wic,
                tax_table = record.TaxTable,
                tax1 = record.Tax1,
                tax2 = record.Tax2,
                tax3 = record.Tax3,
                tax4 = record.Tax4,
                tax5 = record.Tax5,
                age_check = record.AgeCheck,
                pos = record.Pos,
                picture = record.Picture,
                view_pos = record.ViewPos,
                kitchen1 = record.Kitchen1,
                kitchen2 = record.Kitchen2
            }, JsonOptions);
            return await database.ExpireDepartmentWriteBackAsync(storeId, recordId, payload, record?.SourceChecksum, minimumAge, cancellationToken);
        }
        finally { _refreshGate.Release(); }
    }

    public Task<IReadOnlyList<FirebirdDepartmentPreview>> ReadAsync(string storeId, CancellationToken cancellationToken = default)
        => repository.ReadAsync(storeId, cancellationToken);

    /// <summary>
    /// The table name matches case-insensitively, and columns match on letters and digits only. For
    /// example, a source column "Food_Stamp" normalizes to FOODSTAMP and maps to the FOODSTAMP slot
    /// under its real name.
    /// </summary>
    public static FirebirdDepartmentMapping? CreateMapping(LegacyFirebirdManifest manifest)
    {
        var table = manifest.Tables.FirstOrDefault(a => string.Equals(a.Name, "DPTO", StringComparison.OrdinalIgnoreCase));
        if (table is null || table.Columns.Count == 0) return null;
        var columns = new[]
        {
            "ID",
            "DESCRIP",
            "FOODSTAMP",
            "WIC",
            "TAX_TABLE",
            "TAX1",
            "TAX2",
            "TAX3",
            "TAX4",
            "TAX5",
            "AGECHECK",
            "POS",
            "PICTURE",
            "VIEWPOS",
            "KITCHEN1",
            "KITCHEN2"
        }.ToDictionary(static name => name, name => FindColumn(table, name)?.Name, StringComparer.Ordinal);
        // All sixteen columns are required; a single missing column yields no mapping, and the
        // preview becomes empty.
        if (columns.Values.Any(string.IsNullOrWhiteSpace)) return null;
        return new(table.Name, columns["ID"]!, columns["DESCRIP"]!, columns["FOODSTAMP"]!, columns["WIC"]!, columns["TAX_TABLE"]!, columns["TAX1"]!, columns["TAX2"]!, columns["TAX3"]!, columns["TAX4"]!, columns["TAX5"]!, columns["AGECHECK"]!, columns["POS"]!, columns["PICTURE"]!, columns["VIEWPOS"]!, columns["KITCHEN1"]!, columns["KITCHEN2"]!, false);
    }

    private async Task<IReadOnlyList<FirebirdDepartmentPreview>> ReadDepartmentsAsync(string database, ProtectedFirebirdConnectionProfile profile, FirebirdDepartmentMapping mapping, string organizationId, string storeId, CancellationToken cancellationToken)
    {
        // Pooling is off, so each call opens a fresh connection. Dialect 3 treats the
        // double-quoted identifiers built below as names. The timeout is clamped, so a setting of
        // 2 becomes 5 seconds and 900 becomes 600.
        var builder = new FbConnectionStringBuilder { Database = database, DataSource = profile.Host, Port = profile.Port, UserID = profile.User, Password = profile.Password, Charset = profile.Charset, Dialect = 3, Pooling = false, NoGarbageCollect = true, NoDatabaseTriggers = true, ConnectionTimeout = 15, CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600), ServerType = FbServerType.Default };
        await using var connection = new FbConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Read plus Concurrency gives a read-only transaction with one consistent view of the
        // data; NoWait makes a lock conflict fail at once instead of blocking.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait }, cancellationToken);
        try
        {
            // Deduplicated case-insensitively, so a column mapped to two fields is selected only
            // once, and both fields look up the same ordinal.
            var columns = new[] { mapping.SourceKeyColumn, mapping.DescriptionColumn, mapping.FoodStampColumn, mapping.WicColumn, mapping.TaxTableColumn, mapping.Tax1Column, mapping.Tax2Column, mapping.Tax3Column, mapping.Tax4Column, mapping.Tax5Column, mapping.AgeCheckColumn, mapping.PosColumn, mapping.PictureColumn, mapping.ViewPosColumn, mapping.Kitchen1Column, mapping.Kitchen2Column }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var columnList = string.Join(',', columns.Select(Quote));
            var tableName = Quote(mapping.SourceTable);
            // At most 10000 rows are read; ordering by the key makes both the returned order and
            // the set of rows kept under that cap deterministic. The WHERE clause comes from
            // FirebirdSoftDelete.PredicateAsync.
            string sql = "SELECT FIRST 10000 " + columnList + " FROM " + tableName + " WHERE " + (await FirebirdSoftDelete.PredicateAsync(connection, transaction, "DPTO", "", cancellationToken)) + " ORDER BY " + Quote(mapping.SourceKeyColumn);
            await using var command = new FbCommand(sql, connection, transaction) { CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600) };
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            // Each name maps to its position in the select list, so the case-insensitive lookups
            // below find the right reader column.
            var ordinals = columns.Select((column, index) => (column, index)).ToDictionary(static value => value.column, static value => value.index, StringComparer.OrdinalIgnoreCase);
            // One timestamp is shared by every row read in this call.
            var now = DateTimeOffset.UtcNow;
            var result = new List<FirebirdDepartmentPreview>();
            while (await reader.ReadAsync(cancellationToken))
            {
                var sourceKey = Read(reader, ordinals[mapping.SourceKeyColumn]);
                // Rows with a blank key have no identity and are skipped.
                if (string.IsNullOrWhiteSpace(sourceKey)) continue;
                var name = Read(reader, ordinals[mapping.DescriptionColumn]);
                var foodStamp = ParseFlag(Read(reader, ordinals[mapping.FoodStampColumn]));
                var wic = ParseFlag(Read(reader, ordinals[mapping.WicColumn]));
                var taxTable = ParseInteger(Read(reader, ordinals[mapping.TaxTableColumn]));
                var tax1 = ParseFlag(Read(reader, ordinals[mapping.Tax1Column]));
                var tax2 = ParseFlag(Read(reader, ordinals[mapping.Tax2Column]));
                var tax3 = ParseFlag(Read(reader, ordinals[mapping.Tax3Column]));
                var tax4 = ParseFlag(Read(reader, ordinals[mapping.Tax4Column]));
                var tax5 = ParseFlag(Read(reader, ordinals[mapping.Tax5Column]));
                var ageCheck = ParseInteger(Read(reader, ordinals[mapping.AgeCheckColumn]));
                var pos = ParseInteger(Read(reader, ordinals[mapping.PosColumn]));
                var picture = Read(reader, ordinals[mapping.PictureColumn]);
                var viewPos = ParseFlag(Read(reader, ordinals[mapping.ViewPosColumn]));
                var kitchen1 = ParseFlag(Read(reader, ordinals[mapping.Kitchen1Column]));
                var kitchen2 = ParseFlag(Read(reader, ordinals[mapping.Kitchen2Column]));
                // The hash covers parsed values, not raw text: "Y" and "1" both yield True and
                // hash the same, while "1" versus "0" changes the checksum. Adding or reordering
                // fields changes every checksum, so every row would look changed on the next
                // refresh.
                var checksum = Sha256(string.Join("|", sourceKey, name, foodStamp, wic, taxTable, tax1, tax2, tax3, tax4, tax5, ageCheck, pos, picture, viewPos, kitchen1, kitchen2));
                // The repository may return an id already stored for this key; the deterministic
                // id is passed alongside it.
                var id = await repository.ResolveRecordIdAsync(storeId, sourceKey, DeterministicId(organizationId, storeId, sourceKey), cancellationToken);
                // A blank description falls back to the source key, so every preview row has a
                // non-empty name.
                result.Add(new(id, organizationId, storeId, mapping.SourceTable, sourceKey, sourceKey, string.IsNullOrWhiteSpace(name) ? sourceKey : name, foodStamp, wic, taxTable, tax1, tax2, tax3, tax4, tax5, ageCheck, pos, picture, viewPos, kitchen1, kitchen2, checksum, now, now, "preview_read_only"));
            }
            // The rollback in finally runs after this return value is computed; the source is
            // never written to.
            return result;
        }
        finally { await transaction.RollbackAsync(cancellationToken); }
    }

    /// <summary>
    /// Returns the first candidate that has a matching column; CreateMapping passes one candidate
    /// per field.
    /// </summary>
    private static LegacyFirebirdColumn? FindColumn(LegacyFirebirdTable table, params string[] candidates) => candidates
        .Select(candidate => table.Columns.FirstOrDefault(column => Normalize(column.Name) == Normalize(candidate)))
        .FirstOrDefault(static column => column is not null);
    /// <summary>
    /// For example, "tax_table" and "TaxTable" both normalize to TAXTABLE.
    /// </summary>
    private static string Normalize(string value) => new([.. value.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant)]);
    /// <summary>
    /// Embedded quotes are doubled, so A"B becomes "A""B".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    /// <summary>
    /// A database NULL and an empty value both read as "", and values are formatted with the
    /// invariant culture and trimmed.
    /// </summary>
    private static string Read(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? "" : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? "";
    /// <summary>
    /// Only the listed values are false; anything else, such as "Y", "2" or "-1", is true.
    /// </summary>
    private static bool ParseFlag(string value) => value.Trim().ToUpperInvariant() is not ("" or "0" or "N" or "NO" or "FALSE" or "F");
    /// <summary>
    /// Text that is not an integer, such as "", "1.5" or "abc", parses as 0.
    /// </summary>
    private static int ParseInteger(string value) => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? number : 0;
    /// <summary>
    /// Produces 64 lower-case hex characters.
    /// </summary>
    private static string Sha256(string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    // Include organization, store and source table so equal Firebird keys in different
    // databases cannot collide in OblaRo.
    internal static string DeterministicId(string organizationId, string storeId, string sourceKey) { var bytes = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"{organizationId}|{storeId}|DPTO|{sourceKey}")); return new Guid(bytes.AsSpan(0, 16)).ToString(); }
    /// <summary>
    /// The password is not copied into the view.
    /// </summary>
    private static FirebirdConnectionProfileView ToView(ProtectedFirebirdConnectionProfile profile) => new(profile.Mode, profile.Database, profile.Host, profile.Port, profile.User, profile.Charset, true, false, profile.OrganizationId, profile.StoreId, profile.UpdatedUtc);
}
