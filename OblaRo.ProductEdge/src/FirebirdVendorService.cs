/*
 * Keeps a local snapshot of the Firebird VENDOR table and queues the changes for the replica.
 * RefreshAsync and FlushRecordAsync share one gate. Each resolves the connection profile and a
 * column mapping, which is either stored or detected from the live schema. Each then pushes
 * pending local writes back to Firebird, re-reads the active source rows, and compares them with
 * the previous snapshot. RefreshAsync can also queue upserts for rows whose checksum changed since
 * the last synchronization. FirebirdVendorSyncWorker drains record signals from
 * FirebirdVendorWriteBackSignal into FlushRecordAsync, runs periodic refreshes on a primary node,
 * and then sleeps until a new signal arrives or a delay passes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Derives from InvalidOperationException, so any handler that catches that base type also catches
/// this one.
/// </summary>
public sealed class FirebirdVendorWriteConflictException : InvalidOperationException
{
    public FirebirdVendorWriteConflictException(string message) : base(message) { }
}

public sealed class FirebirdVendorService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IFirebirdSchemaAnalyzer _analyzer;
    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly EdgeOptions _options;
    private readonly FirebirdVendorRepository _repository;
    private readonly FirebirdVendorWriteBackService _writeBack;
    private readonly EdgeDatabase _database;
    /// <summary>
    /// Single-slot semaphore that serializes RefreshAsync and FlushRecordAsync on this instance.
    /// Without it, two runs could read the same previous snapshot and queue the same deletions
    /// twice, or overwrite each other's ReplaceAsync.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FirebirdVendorService(IFirebirdSchemaAnalyzer analyzer, FirebirdConnectionProfileStore profiles, FirebirdVendorRepository repository, FirebirdVendorWriteBackService writeBack, EdgeDatabase database, IOptions<EdgeOptions> options)
    {
        _analyzer = analyzer;
        _profiles = profiles;
        _repository = repository;
        _writeBack = writeBack;
        _database = database;
        _options = options.Value;
    }

    /// <summary>
    /// Returns the stored snapshot only and never opens a Firebird connection.
    /// </summary>
    public Task<IReadOnlyList<FirebirdVendorPreview>> ReadAsync(string storeId, CancellationToken cancellationToken = default) =>
        _repository.ReadAsync(storeId, cancellationToken);

    /// <summary>
    /// With queueChanges false, the write-back flush is skipped, the snapshot is replaced with the
    /// fresh source rows, and the queued count is 0. With true, local writes are flushed first and
    /// then deletions and changed rows are queued for the replica.
    /// </summary>
    public async Task<FirebirdVendorRefreshResult> RefreshAsync(string organizationId, string storeId, bool queueChanges, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
            // A stored mapping takes priority. Otherwise the schema is inspected, and a successful
            // detection is saved, so later calls skip the analyzer.
            var mapping = await _repository.ReadMappingAsync(storeId, cancellationToken) ?? await DetectMappingAsync(profile, storeId, cancellationToken);
            // The mapping is null when no VENDOR table or required column was found. In that case
            // the existing snapshot is left untouched and an empty result is returned.
            if (mapping is null)
            {
                return new FirebirdVendorRefreshResult(Array.Empty<FirebirdVendorPreview>(), 0, 0);
            }

            // The flush runs before the source is read, so rows written back by this flush already
            // show up in the snapshot taken below.
            var written = queueChanges
                ? await _writeBack.FlushAsync(organizationId, storeId, mapping, null, cancellationToken)
                : new FirebirdVendorWriteBackResult(0, 0, 0);
            // The old snapshot must be captured before ReplaceAsync overwrites it. Otherwise the
            // deletion comparison would have nothing to compare against.
            var previous = await _repository.ReadAsync(storeId, cancellationToken);
            var current = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken);
            if (!queueChanges)
            {
                var inspectOnly = await _repository.ReplaceAsync(storeId, current, cancellationToken);
                return new FirebirdVendorRefreshResult(inspectOnly, 0, written.Applied);
            }
            var queued = 0;
            FirebirdVendorPreview record;
            // A deletion is counted only when the database call returns a non-null entry. The
            // synchronized marker is cleared either way, so a key that later returns with the same
            // checksum is queued again.
            foreach (var deleted in FirebirdReplicaChangeDetector.FindDeleted(previous, current, item => item.Id))
            {
                record = deleted;
                var enqueued = await _database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "vendors", record.Id, cancellationToken);
                if (enqueued is not null) queued++;
                await _repository.ForgetSynchronizedAsync(storeId, record.Id, cancellationToken);
            }

            var persisted = await _repository.ReplaceAsync(storeId, current, cancellationToken);
            // Checksums are read after ReplaceAsync. A row is queued when no checksum is recorded
            // for its id or the recorded one differs. For example, stored X with current X is
            // skipped, while current Y is queued once and then marked Y, so the next refresh skips
            // it.
            var checksums = await _repository.ReadChecksumsAsync(storeId, cancellationToken);
            foreach (var changed in persisted.Where(item => !checksums.TryGetValue(item.Id, out var checksum) || checksum != item.SourceChecksum))
            {
                record = changed;
                await _database.SaveReplicaRecordFromFirebirdAsync(new ReplicaRecordWrite(
                    organizationId,
                    storeId,
                    "vendors",
                    "upsert",
                    record.Id,
                    JsonSerializer.Serialize(ToReplicaPayload(record), JsonOptions)));
                await _repository.MarkSynchronizedAsync(storeId, record.Id, record.SourceChecksum, cancellationToken);
                queued++;
            }

            // The queued count covers deletions plus upserts. The applied count comes from the
            // write-back flush.
            return new FirebirdVendorRefreshResult(persisted, queued, written.Applied);
        }
        finally
        {
            // Released in finally so a failing call never leaves the gate held and blocks every
            // later refresh or flush.
            _gate.Release();
        }
    }

    /// <summary>
    /// Pushes a single record to Firebird and then rebuilds the whole snapshot. Unlike
    /// RefreshAsync, it queues only deletions and records no checksums, so changed rows are left
    /// for the next refresh to queue.
    /// </summary>
    public async Task<FirebirdVendorRefreshResult> FlushRecordAsync(string organizationId, string storeId, string recordId, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
            var mapping = await _repository.ReadMappingAsync(storeId, cancellationToken) ?? await DetectMappingAsync(profile, storeId, cancellationToken);
            if (mapping is null)
            {
                return new FirebirdVendorRefreshResult(Array.Empty<FirebirdVendorPreview>(), 0, 0);
            }

            var result = await _writeBack.FlushAsync(organizationId, storeId, mapping, recordId, cancellationToken);
            // After a single-record flush the whole source is re-read so the local snapshot
            // reflects what the legacy database now holds. Only deletions are queued for the replica here.
            var previous = await _repository.ReadAsync(storeId, cancellationToken);
            var current = await ReadSourceAsync(profile, mapping, organizationId, storeId, cancellationToken);
            var queued = 0;
            foreach (var deleted in FirebirdReplicaChangeDetector.FindDeleted(previous, current, item => item.Id))
            {
                var enqueued = await _database.SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, "vendors", deleted.Id, cancellationToken);
                if (enqueued is not null) queued++;
                await _repository.ForgetSynchronizedAsync(storeId, deleted.Id, cancellationToken);
            }
            var snapshot = await _repository.ReplaceAsync(storeId, current, cancellationToken);
            return new FirebirdVendorRefreshResult(snapshot, queued, result.Applied);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The inspection request is built from the stored profile. The boolean is true only when Mode
    /// equals "server" exactly, compared case-sensitively.
    /// </summary>
    private async Task<FirebirdVendorMapping?> DetectMappingAsync(ProtectedFirebirdConnectionProfile profile, string storeId, CancellationToken cancellationToken)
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
            profile.Charset), cancellationToken);
        var mapping = CreateMapping(manifest);
        if (mapping is not null)
        {
            await _repository.SaveMappingAsync(storeId, mapping, cancellationToken);
        }
        return mapping;
    }

    /// <summary>
    /// Pure function over the manifest. The table and each column are matched case-insensitively,
    /// and a result is produced only when the VENDOR table has all nineteen columns.
    /// </summary>
    public static FirebirdVendorMapping? CreateMapping(LegacyFirebirdManifest manifest)
    {
        var table = manifest.Tables.FirstOrDefault(table => table.Name.Equals("VENDOR", StringComparison.OrdinalIgnoreCase));
        if (table is null)
        {
            return null;
        }
        // Returns the column name as the manifest spells it, so the later quoted identifiers use
        // the schema's own casing rather than the search text.
        string? Find(string name) => table.Columns.FirstOrDefault(column => column.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Name;
        var id = Find("ID");
        var description = Find("DESCRIP");
        var street = Find("STREET");
        var city = Find("CITY");
        var state = Find("STATE");
        var zip = Find("ZIP");
        var country = Find("COUNTRY");
        var telephone = Find("TELEPHONE");
        var fax = Find("FAX");
        var contact = Find("CONTACT");
        var contactPhone = Find("PHONE_CONTACT");
        var dateCreated = Find("DATECREATED");
        var vendorType = Find("TYPE_VENDOR");
        var status = Find("STATUS");
        var terms = Find("TERMS");
        var account = Find("ACCOUNT");
        var interfaceId = Find("ID_INTERFACE");
        var email = Find("EMAIL");
        var creditLimit = Find("CREDITLIMIT");
        // A single missing or blank column yields null, so no partial mapping is ever created.
        if (new[] { id, description, street, city, state, zip, country, telephone, fax, contact, contactPhone, dateCreated, vendorType, status, terms, account, interfaceId, email, creditLimit }.Any(string.IsNullOrWhiteSpace))
        {
            return null;
        }
        return new FirebirdVendorMapping(
            table.Name,
            id!,
            description!,
            street!,
            city!,
            state!,
            zip!,
            country!,
            telephone!,
            fax!,
            contact!,
            contactPhone!,
            dateCreated!,
            vendorType!,
            status!,
            terms!,
            account!,
            interfaceId!,
            email!,
            creditLimit!,
            true);
    }

    private async Task<IReadOnlyList<FirebirdVendorPreview>> ReadSourceAsync(
        ProtectedFirebirdConnectionProfile profile,
        FirebirdVendorMapping mapping,
        string organizationId,
        string storeId,
        CancellationToken cancellationToken)
    {
        // Pooling is off, so each read opens its own connection. The command timeout is clamped,
        // so a configured 0 becomes 5 and 900 becomes 600.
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
        // A read-only concurrency transaction gives one consistent view of all rows during the
        // scan. NoWait makes a lock conflict fail at once instead of blocking.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait,
        }, cancellationToken);
        // Gives the order of the SELECT list. FirebirdVendorWriteBackService.ReadPayload then
        // decodes each row from this reader.
        var columns = new[]
        {
            mapping.SourceKeyColumn, mapping.DescriptionColumn, mapping.StreetColumn, mapping.CityColumn,
            mapping.StateColumn, mapping.ZipColumn, mapping.CountryColumn, mapping.TelephoneColumn,
            mapping.FaxColumn, mapping.ContactColumn, mapping.ContactPhoneColumn, mapping.DateCreatedColumn,
            mapping.VendorTypeColumn, mapping.StatusColumn, mapping.TermsColumn, mapping.AccountColumn,
            mapping.InterfaceIdColumn, mapping.EmailColumn, mapping.CreditLimitColumn,
        };
        var list = string.Join(",", columns.Select(FirebirdVendorWriteBackService.Quote));
        var table = FirebirdVendorWriteBackService.Quote(mapping.SourceTable);
        // The predicate returned here is placed in the WHERE clause, so only rows it accepts enter
        // the snapshot. Rows it excludes are later reported as deleted.
        var activePredicate = await FirebirdSoftDelete.PredicateAsync(
            connection, transaction, "VENDOR", string.Empty, cancellationToken);
        // All active rows are read, ordered by key, so no existing row is treated as deleted by
        // RefreshAsync.
        await using var command = new FbCommand($"SELECT {list} FROM {table} WHERE {activePredicate} ORDER BY {FirebirdVendorWriteBackService.Quote(mapping.SourceKeyColumn)}", connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var result = new List<FirebirdVendorPreview>();
        // Captured once, so every row of one read shares the same timestamps.
        var now = DateTimeOffset.UtcNow;
        while (await reader.ReadAsync(cancellationToken))
        {
            var value = FirebirdVendorWriteBackService.ReadPayload(reader);
            // Rows with a code of 0 or below are skipped. A row whose code drops below 1 therefore
            // disappears from the snapshot and is handled as deleted.
            if (value.Code < 1) continue;
            var sourceKey = value.Code.ToString(CultureInfo.InvariantCulture);
            // An already known record id for this source key is reused when one exists. Otherwise
            // the deterministic id is passed as the fallback, so the same key keeps its id across
            // stores of the snapshot.
            var recordId = await _repository.ResolveRecordIdAsync(
                storeId,
                sourceKey,
                DeterministicId(organizationId, storeId, sourceKey),
                cancellationToken);
            // A blank name falls back to the source key, so code 42 with an empty name becomes
            // "42". The checksum is computed on this substituted value, so the fallback does not
            // cause a change on every refresh.
            var name = string.IsNullOrWhiteSpace(value.Name) ? sourceKey : value.Name;
            var canonical = value with { Name = name };
            result.Add(new FirebirdVendorPreview(
                recordId,
                organizationId,
                storeId,
                mapping.SourceTable,
                sourceKey,
                value.Code.ToString(CultureInfo.InvariantCulture),
                name,
                value.Street,
                value.City,
                value.State,
                value.Zip,
                value.Country,
                value.Telephone,
                value.Fax,
                value.ContactName,
                value.ContactPhone,
                value.DateCreated?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                value.VendorType.ToString(CultureInfo.InvariantCulture),
                value.Status.ToString(CultureInfo.InvariantCulture),
                value.Terms.ToString(CultureInfo.InvariantCulture),
                value.AccountNumber,
                value.InterfaceId,
                value.Email,
                value.CreditLimit,
                FirebirdVendorWriteBackService.ComputeChecksum(canonical),
                now,
                now,
                "synchronized"));
        }
        // The read-only transaction is committed only after the reader has been fully consumed.
        await transaction.CommitAsync(cancellationToken);
        return result;
    }

    /// <summary>
    /// Because JsonOptions uses the Web defaults, the unrenamed members are written in camelCase,
    /// such as code and name. The explicitly named members already start lowercase and stay in
    /// snake_case, such as contact_name.
    /// </summary>
    private static object ToReplicaPayload(FirebirdVendorPreview value) => new
    {
        value.Code,
        value.Name,
        value.Street,
        value.City,
        value.State,
        value.Zip,
        value.Country,
        value.Telephone,
        value.Fax,
        contact_name = value.ContactName,
        contact_phone = value.ContactPhone,
        date_created = value.DateCreated,
        vendor_type = value.VendorType,
        value.Status,
        value.Terms,
        account_number = value.AccountNumber,
        interface_id = value.InterfaceId,
        value.Email,
        credit_limit = value.CreditLimit,
    };

    /// <summary>
    /// The same organization, store and key always hash to the same 16 bytes, so the fallback id is
    /// stable across restarts. Bytes 6 and 8 get fixed high bits before the Guid is built.
    /// </summary>
    private static string DeterministicId(string organizationId, string storeId, string sourceKey)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{organizationId}|{storeId}|VENDOR|{sourceKey}"));
        Span<byte> guid = stackalloc byte[16];
        hash.AsSpan(0, 16).CopyTo(guid);
        guid[6] = (byte)((guid[6] & 0x0f) | 0x50);
        guid[8] = (byte)((guid[8] & 0x3f) | 0x80);
        return new Guid(guid).ToString();
    }
}

public sealed record FirebirdVendorWriteBackSignalItem(string OrganizationId, string StoreId, string RecordId);

/// <summary>
/// A queue paired with a counting semaphore. Each Enqueue adds one count, which wakes WaitAsync
/// early.
/// </summary>
public sealed class FirebirdVendorWriteBackSignal
{
    private readonly System.Collections.Concurrent.ConcurrentQueue<FirebirdVendorWriteBackSignalItem> _queue = new();
    private readonly SemaphoreSlim _available = new(0);

    public void Enqueue(string organizationId, string storeId, string recordId)
    {
        _queue.Enqueue(new FirebirdVendorWriteBackSignalItem(organizationId, storeId, recordId));
        _available.Release();
    }

    public bool TryDequeue(out FirebirdVendorWriteBackSignalItem? item)
    {
        if (!_queue.TryDequeue(out item)) return false;
        // Takes one count without blocking if any is available. This keeps the semaphore count
        // from growing beyond the items still queued.
        _available.Wait(0);
        return true;
    }

    /// <summary>
    /// Completes when a count is available, consuming it, or when the delay passes. A cancelled
    /// token throws instead.
    /// </summary>
    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) => _available.WaitAsync(delay, cancellationToken);
}

public sealed class FirebirdVendorSyncWorker : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly FirebirdVendorService _vendors;
    private readonly FirebirdVendorWriteBackSignal _signals;
    private readonly EdgeDatabase _database;
    private readonly EdgeOptions _options;
    private readonly Microsoft.Extensions.Logging.ILogger<FirebirdVendorSyncWorker> _logger;

    public FirebirdVendorSyncWorker(FirebirdVendorService vendors, FirebirdVendorWriteBackSignal signals, EdgeDatabase database, IOptions<EdgeOptions> options, Microsoft.Extensions.Logging.ILogger<FirebirdVendorSyncWorker> logger)
    {
        _vendors = vendors;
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
                // All pending record signals are drained first, each as its own single-record
                // flush, before any full scan.
                while (_signals.TryDequeue(out var signal) && signal is not null)
                {
                    await _vendors.FlushRecordAsync(signal.OrganizationId, signal.StoreId, signal.RecordId, stoppingToken);
                }

                // A full refresh runs only when the policy allows scanning, initial setup has
                // completed, and this node is the primary with an organization id and store id
                // that both parse as GUIDs.
                if (FirebirdBackgroundRefreshPolicy.ShouldScanFirebird(_options) && await _database.IsInitialSystemSetupCompletedAsync() is { } setupCompleted && setupCompleted)
                {
                    var node = await _database.GetSystemNodeConfigurationAsync();
                    if (node.Role == "primary" && Guid.TryParse(node.OrganizationId, out _) && Guid.TryParse(node.StoreId, out _))
                    {
                        await _vendors.RefreshAsync(node.OrganizationId, node.StoreId, true, stoppingToken);
                    }
                }
                // Cleared after a successful pass, so an error that recurs after a success is
                // logged again.
                previousError = null;
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // Consecutive failures with the same message are logged only once. A new message
                // is logged and becomes the one to suppress.
                if (previousError != ex.Message)
                {
                    _logger.LogWarning(ex, "Firebird VENDOR synchronization will retry in the background.");
                    previousError = ex.Message;
                }
            }
            // The fallback poll interval is clamped to 3 through 60 seconds, so 1 becomes 3 and
            // 120 becomes 60. A new signal ends the wait early. Cancellation throws here and ends
            // the loop.
            await _signals.WaitAsync(
                FirebirdBackgroundRefreshPolicy.WaitDelay(
                    _options,
                    TimeSpan.FromSeconds(Math.Clamp(_options.PollSeconds, 3, 60))),
                stoppingToken);
        }
    }
}
