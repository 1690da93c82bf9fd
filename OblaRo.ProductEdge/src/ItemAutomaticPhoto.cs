/*
 * Queues automatic photo jobs per organization, store and item, and a background loop looks up a
 * picture by the item's barcode, saves it, and links it to the Firebird ITEMS row, publishing
 * progress through an in-memory status map that Enqueue and Status read. The loop handles one job
 * at a time. RemoveAsync clears an item's picture and writes a per-job marker file that blocks
 * later automatic photos for that item. The changes semaphore keeps the final recheck, save and
 * link step from interleaving with RemoveAsync. ItemLookupRequests separately shares one bounded,
 * time-limited read among identical concurrent callers.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// State is one of the plain strings set below: pending, busy, idle, removed, ready, review,
/// not-found, unchanged, sync-warning or unavailable.
/// </summary>
public sealed record AutomaticPhotoStatus(string State, string? FileName = null, string? Warning = null);

public sealed record RemoveItemPhoto(string ExpectedFileName);

public sealed class ItemAutomaticPhoto(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options,
    CombinedUpcService lookup, UpcPhotos photos, FirebirdItemImageService images,
    LegacyLogServerWriter logs, EdgeDatabase? audit = null) : BackgroundService
{
    private readonly FirebirdConnectionProfileStore profiles = profiles;
    private readonly IOptions<EdgeOptions> options = options;
    private readonly CombinedUpcService lookup = lookup;
    private readonly UpcPhotos photos = photos;
    private readonly FirebirdItemImageService images = images;
    private readonly LegacyLogServerWriter logs = logs;
    private readonly EdgeDatabase? audit = audit;
    /// <summary>
    /// Holds at most 100 waiting jobs; when it is full, TryWrite fails and Enqueue answers busy
    /// instead of waiting.
    /// </summary>
    private readonly Channel<Job> queue = Channel.CreateBounded<Job>(100);
    /// <summary>
    /// Keyed by the Job record's value equality, so every call for the same organization, store and
    /// item hits one entry.
    /// </summary>
    private readonly ConcurrentDictionary<Job, AutomaticPhotoStatus> states = new();
    /// <summary>
    /// Single slot held by the worker's final write step and by RemoveAsync.
    /// </summary>
    private readonly SemaphoreSlim changes = new(1);

    /// <summary>
    /// Hashing the serialized job gives one fixed marker name per organization, store and item,
    /// without raw store text in the path.
    /// </summary>
    private string Suppression(Job job) => Path.Combine(options.Value.DataDirectory, "upc-photo-exclusions",
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(job)))) + ".blocked");

    public AutomaticPhotoStatus Enqueue(string org, string store, long item)
    {
        if (item <= 0) throw new InvalidOperationException("Save the item first.");
        var job = new Job(org, store, item);
        // A marker means the user removed the picture, so no job is queued at all.
        if (File.Exists(Suppression(job))) return new AutomaticPhotoStatus("removed");
        if (states.TryGetValue(job, out var existing))
        {
            // A queued job is not queued twice; a finished state is dropped so the item runs
            // again.
            if (existing.State == "pending") return existing;
            states.TryRemove(job, out _);
        }
        // Pending entries are never evicted because their job is still in the channel; with 950
        // pending of 1000, only 50 go and the map stays above the limit.
        if (states.Count >= 1000)
            foreach (var old in states.Where(e => e.Value.State != "pending").Take(200)) states.TryRemove(old.Key, out _);
        var status = new AutomaticPhotoStatus("pending");
        // Another caller added this job between the check and here, so their status is returned.
        if (!states.TryAdd(job, status)) return states[job];
        if (!queue.Writer.TryWrite(job))
        {
            // Without this the entry would stay pending forever, and later calls would return it
            // without ever queuing.
            states.TryRemove(job, out _);
            return new AutomaticPhotoStatus("busy");
        }
        return status;
    }

    /// <summary>
    /// Unknown or evicted jobs report idle.
    /// </summary>
    public AutomaticPhotoStatus Status(string org, string store, long item) =>
        states.GetValueOrDefault(new Job(org, store, item)) ?? new AutomaticPhotoStatus("idle");

    private async Task RecordFailure(Job job, string operation, string phase, string outcome, Exception? error = null)
    {
        // Without an audit database, failures are not recorded anywhere.
        if (audit is null) return;
        try
        {
            await audit.WriteLogAsync("Warning", nameof(ItemAutomaticPhoto),
                $"org={job.Org}; store={job.Store}; item={job.Item}; phase={phase}; outcome={outcome}; reason={error?.GetType().Name ?? "NoUsablePhoto"}",
                operation);
        }
        catch { /* Diagnostics cannot change the cashier-facing status. */ }
    }

    /// <summary>
    /// Each call opens a new unpooled connection; the caller disposes it, and a failed open is
    /// disposed here before rethrowing.
    /// </summary>
    private async Task<FbConnection> Open(Job job, CancellationToken ct)
    {
        var profile = await profiles.RequireAsync(job.Org, job.Store, ct);
        var connection = new FbConnection(new FbConnectionStringBuilder
        {
            Database = profile.Database, DataSource = profile.Host, Port = profile.Port,
            UserID = profile.User, Password = profile.Password, Charset = profile.Charset, Dialect = 3,
            Pooling = false, NoDatabaseTriggers = true,
            ConnectionTimeout = 15, CommandTimeout = 30
        }.ConnectionString);
        try { await connection.OpenAsync(ct); return connection; }
        catch { await connection.DisposeAsync(); throw; }
    }

    private async Task<(string Barcode, string Existing, string Name)> Read(Job job, CancellationToken ct)
    {
        await using var connection = await Open(job, ct);
        await using var cmd = new FbCommand(
            "SELECT BARCODE,IMAGE_PATH,DESCRIP FROM ITEMS WHERE ID=@id", connection);
        cmd.Parameters.AddWithValue("@id", job.Item);
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw new InvalidOperationException("Item not found.");
        // NULL columns become empty strings and values are trimmed, so callers compare plain text.
        return (reader.IsDBNull(0) ? "" : reader.GetString(0).Trim(), reader.IsDBNull(1) ? "" : reader.GetString(1).Trim(),
            reader.IsDBNull(2) ? "" : reader.GetString(2).Trim());
    }

    /// <summary>
    /// The update only lands while the barcode still matches and the image is still empty, so it
    /// returns false instead of overwriting a picture set meanwhile.
    /// </summary>
    private async Task<bool> Link(Job job, string barcode, string name, CancellationToken ct)
    {
        await using var connection = await Open(job, ct);
        await using var cmd = new FbCommand(
            "UPDATE ITEMS SET IMAGE_PATH=@image WHERE ID=@id AND TRIM(BARCODE)=@barcode AND (IMAGE_PATH IS NULL OR TRIM(IMAGE_PATH)='')", connection);
        cmd.Parameters.AddWithValue("@id", job.Item);
        cmd.Parameters.AddWithValue("@image", name);
        cmd.Parameters.AddWithValue("@barcode", barcode);
        return await cmd.ExecuteNonQueryAsync(ct) == 1;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await foreach (var job in queue.Reader.ReadAllAsync(stoppingToken))
        {
            // One id ties together all audit entries written for this run of the job.
            var operation = Guid.NewGuid().ToString("D");
            var phase = "source-read";
            try
            {
                // The item may have been removed after it was queued.
                if (File.Exists(Suppression(job))) { states[job] = new AutomaticPhotoStatus("removed"); continue; }
                var current = await Read(job, stoppingToken);
                // An item that already has a picture is reported ready with its current file and
                // no lookup is made.
                if (current.Existing.Length > 0) { states[job] = new AutomaticPhotoStatus("ready", current.Existing); continue; }
                phase = "provider-lookup";
                // Each candidate the lookup offers is downloaded and checked by preparing it; a
                // rejected candidate is logged and rethrown so the lookup sees the failure. The
                // lambda writes the shared phase variable, so a later failure reports the last
                // step reached.
                var result = await lookup.LookupPhotoAsync(
                    job.Org, job.Store, current.Barcode, current.Existing,
                    async (ticket, token) =>
                    {
                        try
                        {
                            phase = "candidate-download";
                            var downloaded = await photos.DownloadAsync(job.Org, job.Store, ticket, token);
                            phase = "candidate-validation";
                            _ = await ItemPresentationImage.PrepareAsync(downloaded, token);
                            return downloaded;
                        }
                        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                        catch (Exception error)
                        {
                            await RecordFailure(job, operation, phase, "candidate_rejected", error);
                            throw;
                        }
                    }, stoppingToken, current.Name);
                // A warning means a person must review the photo, so nothing is saved.
                if (result?.Warning is { Length: > 0 } warning)
                {
                    states[job] = new AutomaticPhotoStatus("review", Warning: warning);
                    await RecordFailure(job, operation, phase, "review_required");
                    continue;
                }
                var localImage = result?.LocalImage ?? "";
                // A result counts only if it carries bytes or names an existing local image.
                if (result is null || (result.Bytes is null && localImage.Length == 0))
                {
                    states[job] = new AutomaticPhotoStatus("not-found");
                    await RecordFailure(job, operation, phase, "not_found");
                    continue;
                }
                var bytes = result.Bytes ?? [];

                // Taken only after the slow lookup, so network work never holds up a removal.
                await changes.WaitAsync(stoppingToken);
                try
                {
                    // A removal may have finished while the lookup ran.
                    if (File.Exists(Suppression(job))) { states[job] = new AutomaticPhotoStatus("removed"); continue; }
                    phase = "source-recheck";
                    var latest = await Read(job, stoppingToken);
                    // If the picture, barcode or name changed since the first read, the found
                    // photo is dropped because it may no longer match the item.
                    if (latest.Existing.Length > 0 || latest.Barcode != current.Barcode || latest.Name != current.Name)
                    { states[job] = new AutomaticPhotoStatus("unchanged"); continue; }
                    // An existing local image is linked as is; nothing new is written, so its sync
                    // counts as logged.
                    var fileName = localImage;
                    var imageLogged = true;
                    if (fileName.Length == 0)
                    {
                        phase = "save-image";
                        using var stream = new MemoryStream(bytes);
                        var saved = await images.UploadAsync(job.Org, job.Store, "upc.jpg", stream, bytes.Length, stoppingToken, 25);
                        fileName = saved.FileName;
                        // The log row's action follows whether the upload inserted a new row or
                        // updated one.
                        imageLogged = await logs.TryRecordRowAsync(job.Org, job.Store, "ITEM_IMAGE",
                            saved.Inserted ? "INSERT" : "UPDATE", "NAMEFILE", saved.FileName);
                    }
                    phase = "link-image";
                    if (await Link(job, current.Barcode, fileName, stoppingToken))
                    {
                        var syncLogged = await logs.TryRecordRowAsync(job.Org, job.Store,
                            "ITEMS", "UPDATE", "ID", job.Item);
                        // Both the image row and the item update must be logged for ready;
                        // otherwise the link stays but reports sync-warning.
                        states[job] = new AutomaticPhotoStatus(imageLogged && syncLogged ? "ready" : "sync-warning", fileName);
                        if (!imageLogged || !syncLogged)
                            await RecordFailure(job, operation, "pos-sync", "sync_unconfirmed");
                    }
                    else states[job] = new AutomaticPhotoStatus("unchanged");
                }
                finally { changes.Release(); }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception error) { states[job] = new AutomaticPhotoStatus("unavailable");
                // Any other failure ends only this job; the loop continues with the next one, and
                // only cancellation of the service stops it.
                await RecordFailure(job, operation, phase, "unavailable", error); }
        }
    }

    /// <summary>
    /// Clears the item's picture only if it still equals the trimmed name the caller saw, and
    /// blocks future automatic photos for that item.
    /// </summary>
    public async Task<AutomaticPhotoStatus> RemoveAsync(string org, string store, long item, string expected, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(expected)) throw new InvalidOperationException("Select a picture first.");
        var job = new Job(org, store, item);
        await changes.WaitAsync(ct);
        try
        {
            var current = await Read(job, ct);
            // Reading under the semaphore means no automatic link can slip in between this check
            // and the update.
            if (current.Existing != expected) throw new InvalidOperationException("The picture changed. Reopen the item before removing it.");
            var marker = Suppression(job);
            Directory.CreateDirectory(Path.GetDirectoryName(marker)!);
            // The marker is written before the row is cleared, so the worker's marker checks
            // already see it; it stays even if the update below throws.
            await File.WriteAllTextAsync(marker, "User removed the item picture.", ct);
            await using var connection = await Open(job, ct);
            // The trimmed comparison matches how Read trims IMAGE_PATH.
            await using var cmd = new FbCommand("UPDATE ITEMS SET IMAGE_PATH='' WHERE ID=@id AND TRIM(IMAGE_PATH)=@expected", connection);
            cmd.Parameters.AddWithValue("@id", item);
            cmd.Parameters.AddWithValue("@expected", expected);
            if (await cmd.ExecuteNonQueryAsync(ct) != 1) throw new InvalidOperationException("The picture changed. Reopen the item.");
            var synced = await logs.TryRecordRowAsync(org, store, "ITEMS", "UPDATE", "ID", item);
            // The empty file name marks that no picture is linked now.
            var status = new AutomaticPhotoStatus(synced ? "removed" : "sync-warning", "");
            states[job] = status;
            return status;
        }
        finally { changes.Release(); }
    }

    /// <summary>
    /// Record value equality makes this usable as the status key and gives stable JSON for the
    /// marker hash.
    /// </summary>
    private sealed record Job(string Org, string Store, long Item);
}

/// <summary>
/// Concurrent lookups for the same organization, store, and catalog value share
/// one task, so a single catalog read serves every identical caller while each
/// caller keeps its own cancellation.
///
/// The loader owns the shared read: it takes a capacity slot, runs the read under
/// a fixed deadline, and removes the key once the read has finished.
/// </summary>
public sealed class ItemLookupRequests(TimeSpan? timeout = null)
{
    /// <summary>
    /// Fifteen seconds unless the constructor gets another limit.
    /// </summary>
    private readonly TimeSpan _timeout = timeout ?? TimeSpan.FromSeconds(15);

    /// <summary>
    /// At most three shared reads run at once, across all keys.
    /// </summary>
    private readonly SemaphoreSlim _capacity = new(3, 3);

    /// <summary>
    /// Lazy lets racing GetOrAdd calls build extra wrappers, but only the stored one is ever
    /// evaluated, so LoadAsync starts once per key.
    /// </summary>
    private readonly ConcurrentDictionary<(string Organization, string Store, string Catalog),
        Lazy<Task<object?>>> _reads = new();

    public async Task<object?> ReadAsync(
        string organization, string store, string catalog,
        Func<CancellationToken, Task<object?>> read,
        CancellationToken cancellationToken)
    {
        var key = (organization, store, catalog);
        var shared = _reads.GetOrAdd(key, _ => new Lazy<Task<object?>>(() => LoadAsync(key, read)));
        // WaitAsync cancels only this caller's wait; the shared read keeps running for the others.
        return await shared.Value.WaitAsync(cancellationToken);
    }

    private async Task<object?> LoadAsync(
        (string Organization, string Store, string Catalog) key,
        Func<CancellationToken, Task<object?>> read)
    {
        // One deadline covers both the slot wait and the read: after ten seconds waiting for a
        // slot, the read has five seconds left.
        using var deadline = new CancellationTokenSource(_timeout);
        var entered = false;
        try
        {
            await _capacity.WaitAsync(deadline.Token);
            entered = true;
            return await read(deadline.Token);
        }
        finally
        {
            // A wait that timed out never took a slot, so releasing it would raise the count above
            // three.
            if (entered) _capacity.Release();
            // The key is removed whether the read succeeded or failed, so results and errors are
            // not cached and the next call starts a fresh read.
            _reads.TryRemove(key, out _);
        }
    }
}
