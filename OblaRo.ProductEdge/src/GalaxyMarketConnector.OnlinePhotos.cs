/*
 * Prepares online photos for catalog items and carries a few print-job helpers. A photo is taken
 * from a barcode provider or a local image file, then stored encrypted on disk under its SHA-256.
 * It is then published through the photo publisher, the returned URL is written back to the item
 * store, and the write is read back to confirm it. Each step is recorded in an OnlinePhotoAttempt
 * kept in persisted state, so a later run resumes from the stored bytes instead of resolving the
 * photo again. Batch runs are keyed by a request GUID in edge_state. PrepareItemPhotoAsync runs
 * one item under an operation id that can be replayed.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OblaRo.KitchenHub;
using OblaRo.PrinterDiscovery;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.DataProtection;
using FirebirdSql.Data.FirebirdClient;
using SQLitePCL;
namespace OblaRo.ProductEdge;

public sealed partial class GalaxyMarketConnector : BackgroundService
{
    public async Task PrepareItemPhotoAsync(string org, string store, int itemId, Guid operationId,
        CancellationToken ct)
    {
        // Input is checked before the gate is taken, so bad calls never wait on or hold the lock.
        if (itemId <= 0) throw new InvalidOperationException("galaxy_market_photo_item_invalid");
        if (operationId == Guid.Empty) throw new InvalidOperationException("galaxy_market_photo_operation_required");
        // The "D" form of the operation id is the key in ItemPhotoRequests and also the request id
        // for the one-item batch below.
        var identity = operationId.ToString("D");
        // The gate serializes the read-modify-write of state; it is released in the finally block
        // on every path.
        await gate.WaitAsync(ct);
        try
        {
            var state = await ReadState(org, store, ct);
            // Replaying an operation id is allowed only for the same item. For example, an id
            // first used for item 5 and replayed with item 6 throws
            // galaxy_market_photo_operation_conflict.
            var original = state.ItemPhotoRequests.TryGetValue(identity, out var existingRequest) ? existingRequest : null;
            if (original != null && original.ItemId != itemId)
                throw new InvalidOperationException("galaxy_market_photo_operation_conflict");
            // A missing photo store is reported as a missing schema, the same code as an
            // unavailable item schema.
            if (onlinePhotoStore == null) throw new InvalidOperationException("galaxy_market_photo_schema_required");
            var source = await onlinePhotoStore.ReadOnlineSourceAsync(org, store, itemId, ct)
                ?? throw new InvalidOperationException("galaxy_market_photo_item_not_found");
            if (!source.PublishOnline) throw new InvalidOperationException("galaxy_market_photo_publication_disabled");
            if (!source.SchemaAvailable)
                throw new InvalidOperationException("galaxy_market_photo_schema_required");
            // The hash covers Url as well, so it changes once a URL has been saved for the item.
            var sourceHash = OnlineSourceHash(source);
            if (original == null)
            {
                // The request record is saved before any publishing work. A retry with the same id
                // then compares against the first-seen source hash, not a later one.
                original = new(itemId, sourceHash, null);
                state.ItemPhotoRequests.Add(identity, original);
                await SaveState(org, store, state, ct);
            }
            // If the item already has a URL, it is passed through PhotoUrl (its return value is
            // unused here) and recorded as the result, with no upload.
            if (!string.IsNullOrWhiteSpace(source.Url))
            {
                PhotoUrl(source.Url, org, store);
                state.ItemPhotoRequests[identity] = original with { ResultUrl = source.Url };
                await SaveState(org, store, state, ct);
                return;
            }
            // The source has no URL at this point. A changed hash, or a result recorded earlier
            // whose URL has since vanished, means the item no longer matches the request.
            if (sourceHash != original.SourceHash || original.ResultUrl != null)
                throw new InvalidOperationException("galaxy_market_photo_source_changed");
            if (photoPublisher?.IsConfigured(org, store) != true)
                throw new InvalidOperationException("galaxy_market_photo_host_not_configured");

            // Runs the batch routine on a one-element batch built from the item id and barcode.
            // Passing false keeps it from deleting the batch request token in edge_state.
            await PrepareOnlinePhotos(org, store, state, [new(itemId.ToString(CultureInfo.InvariantCulture),
                source.Barcode, "", null, "", 0, null, null, null, true, null, null, null, null, null)],
                identity, ct, false);
            // The item is read again, because the batch routine logs and records failures instead
            // of throwing them.
            var current = await onlinePhotoStore.ReadOnlineSourceAsync(org, store, itemId, ct)
                ?? throw new InvalidOperationException("galaxy_market_photo_item_not_found");
            if (!current.PublishOnline)
                throw new InvalidOperationException("galaxy_market_photo_publication_disabled");
            if (string.IsNullOrWhiteSpace(current.Url))
            {
                // With no URL saved, the code of the latest attempt for this source hash is
                // surfaced, so the caller sees why the batch step failed.
                var attempt = state.OnlinePhotos.LastOrDefault(p => p.SourceHash == sourceHash);
                throw new InvalidOperationException(attempt?.Code
                    ?? "galaxy_market_photo_unconfirmed");
            }

            PhotoUrl(current.Url, org, store);
            state.ItemPhotoRequests[identity] = original with { ResultUrl = current.Url };
            await SaveState(org, store, state, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception error)
        {
            // Every other error becomes a galaxy_market_ code, and the original is kept as the
            // inner exception. A failure while logging is swallowed so that it cannot replace that
            // code.
            var code = OnlinePhotoFailureCode(error);
            try
            {
                await database.WriteLogAsync("Warning", "GalaxyMarketPhoto",
                    $"item={itemId}; action=prepare-one; outcome={code}", identity);
            }
            catch { }
            throw new InvalidOperationException(code, error);
        }
        finally { gate.Release(); }
    }

    private static string PhotoRequestKey(string org, string store) =>
        "galaxy_market_photo_request:" + Scope(org, store);
    /// <summary>
    /// Each call upserts a fresh GUID, so a newer request replaces a pending one for the same
    /// scope.
    /// </summary>
    private async Task RequestOnlinePhotos(string org, string store, CancellationToken ct)
    {
        await using var db = await Open(ct);
        await using var command = db.CreateCommand();
        command.CommandText = "INSERT INTO edge_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        command.Parameters.AddWithValue("$key", PhotoRequestKey(org, store));
        command.Parameters.AddWithValue("$value", Guid.NewGuid().ToString("D"));
        await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Returns null when no request row exists for the scope.
    /// </summary>
    private async Task<string?> ReadOnlinePhotoRequest(string org, string store, CancellationToken ct)
    {
        await using var db = await Open(ct);
        await using var command = db.CreateCommand();
        command.CommandText = "SELECT value FROM edge_state WHERE key=$key";
        command.Parameters.AddWithValue("$key", PhotoRequestKey(org, store));
        return await command.ExecuteScalarAsync(ct) as string;
    }
    /// <summary>
    /// The delete matches both key and value. For example, if request A is running and request B is
    /// written meanwhile, completing A removes nothing and B stays pending.
    /// </summary>
    private async Task CompleteOnlinePhotoRequest(string org, string store, string request, CancellationToken ct)
    {
        await using var db = await Open(ct);
        await using var command = db.CreateCommand();
        command.CommandText = "DELETE FROM edge_state WHERE key=$key AND value=$value";
        command.Parameters.AddWithValue("$key", PhotoRequestKey(org, store));
        command.Parameters.AddWithValue("$value", request);
        await command.ExecuteNonQueryAsync(ct);
    }
    private async Task PrepareOnlinePhotos(string org, string store, State state, MarketProduct[] products,
        string request, CancellationToken ct, bool completeBatchRequest = true)
    {
        // Without a store or a configured publisher, nothing changes and the request is not
        // completed, so it stays pending for a later run.
        if (onlinePhotoStore == null || photoPublisher == null || !photoPublisher.IsConfigured(org, store))
        {
            await database.WriteLogAsync("Warning", "GalaxyMarketPhoto",
                "Online photo hosting is not configured; existing photos and URLs preserved.", request);
            return;
        }
        var complete = true;
        var preparedCount = 0;
        // The linked source gives the whole batch a 90-second budget while still honoring the
        // caller's token. The budget is checked before each product.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(TimeSpan.FromSeconds(90));
        foreach (var product in products.Where(p => p.Active))
        {
            if (budget.IsCancellationRequested) { complete = false; break; }
            OnlinePhotoAttempt? attempt = null;
            try
            {
                // NumberStyles.None rejects signs and whitespace, so "-3" or " 7" are skipped;
                // "007" parses to 7.
                if (!int.TryParse(product.Id, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                    || id <= 0) continue;
                var source = await onlinePhotoStore.ReadOnlineSourceAsync(org, store, id, budget.Token);
                if (source == null || !source.PublishOnline) continue;
                if (!source.SchemaAvailable)
                    throw new InvalidOperationException("galaxy_market_photo_schema_required");
                // An item that already has a URL needs no upload. Only the latest matching attempt
                // may still need to be marked Confirmed.
                if (!string.IsNullOrWhiteSpace(source.Url))
                {
                    PhotoUrl(source.Url, org, store);
                    // Looks for the latest attempt that produced this exact URL for an item with
                    // the same identity fields.
                    var confirmedPublicUrl = state.OnlinePhotos.LastOrDefault(p => p.Url == source.Url
                        && CurrentOnlineIdentity(source, p.Source));
                    if (confirmedPublicUrl != null && !DestinationConfirmed(source, confirmedPublicUrl))
                        throw new InvalidOperationException("galaxy_market_photo_image_url_requires_review");
                    if (confirmedPublicUrl != null && confirmedPublicUrl.Outcome != "Confirmed")
                    {
                        confirmedPublicUrl.Outcome = "Confirmed";
                        confirmedPublicUrl.Code = null;
                        confirmedPublicUrl.UpdatedUtc = DateTimeOffset.UtcNow;
                        await SaveState(org, store, state, budget.Token);
                    }
                    continue;
                }
                var sourceHash = OnlineSourceHash(source);
                // The latest attempt for this hash is reused. A NotFound left by another request
                // is ignored so a new request retries the lookup, while a NotFound from this
                // request skips the item.
                attempt = state.OnlinePhotos.LastOrDefault(p => p.SourceHash == sourceHash
                    && (p.Outcome != "NotFound" || p.RequestId == request));
                if (attempt?.Outcome == "NotFound") continue;
                // At most 20 products are worked per run. The 21st ends the loop with complete
                // false, so the request stays pending for the next run.
                if (++preparedCount > 20)
                {
                    complete = false;
                    break;
                }
                if (attempt == null)
                {
                    attempt = new OnlinePhotoAttempt
                    {
                        RequestId = request,
                        Source = source,
                        SourceHash = sourceHash
                    };
                    state.OnlinePhotos.Add(attempt);
                }
                // A null Sha256 means the photo was never stored, so it has to be resolved first.
                if (attempt.Sha256 == null)
                {
                    // Freeze before hosted upload; the upload then retries the same bytes and stable operation.
                    var resolved = await ResolveOnlinePhoto(org, store, source, budget.Token);
                    // No photo found is not a failure: the attempt is marked NotFound and complete
                    // stays true.
                    if (resolved == null)
                    {
                        attempt.Outcome = "NotFound";
                        attempt.Code = "galaxy_market_photo_not_found";
                        attempt.UpdatedUtc = DateTimeOffset.UtcNow;
                        await SaveState(org, store, state, budget.Token);
                        await database.WriteLogAsync("Warning", "GalaxyMarketPhoto",
                            $"item={id}; outcome=not_found; original image preserved", attempt.OperationId);
                        continue;
                    }
                    var photo = resolved.Photo;
                    try
                    {
                        // The configured destination owns the public URL.
                        var destinationUrl = photoPublisher.UrlFor(org, store, photo);
                        // Local photos go to both URL columns, so the fallback destination is
                        // checked before any bytes are stored.
                        if (resolved.Destination == "both-urls")
                            FirebirdOnlineItemPhotoUrlStore.RequireFallbackDestination(source, destinationUrl);
                        // Storage happens before Sha256 is recorded. If saving state then fails, a
                        // rerun resolves the photo again, and FreezeOnlinePhoto accepts identical
                        // bytes already on disk.
                        await FreezeOnlinePhoto(org, store, photo, budget.Token);
                        attempt.Sha256 = photo.Sha256;
                        attempt.ContentType = photo.ContentType;
                        attempt.Url = destinationUrl;
                        attempt.SourceKind = resolved.SourceKind;
                        attempt.Destination = resolved.Destination;
                        attempt.Outcome = "Prepared";
                        attempt.Code = null;
                        attempt.UpdatedUtc = DateTimeOffset.UtcNow;
                        await SaveState(org, store, state, budget.Token);
                    }
                    finally { CryptographicOperations.ZeroMemory(photo.Bytes); }
                }
                // Re-reading catches a URL already saved by an earlier run that stopped before
                // recording Confirmed, so the upload is not repeated.
                var current = await onlinePhotoStore.ReadOnlineSourceAsync(org, store, id, budget.Token);
                if (current != null && DestinationConfirmed(current, attempt))
                {
                    attempt.Outcome = "Confirmed";
                    attempt.Code = null;
                    await SaveState(org, store, state, budget.Token);
                    continue;
                }
                // A missing item, or a hash different from the frozen one, means the source was
                // edited since the photo was stored, so the upload is refused.
                if (current == null || OnlineSourceHash(current) != attempt.SourceHash)
                    throw new InvalidOperationException("galaxy_market_photo_source_changed");
                if (EffectivePhotoDestination(attempt.Destination) == "both-urls")
                {
                    FirebirdOnlineItemPhotoUrlStore.RequireFallbackDestination(current, attempt.Url!);
                    // For both-urls, ImageUrl must either still match the frozen source (ignoring
                    // surrounding spaces) or already equal the target URL from an earlier partial
                    // save.
                    var currentImageUrl = current.ImageUrl?.Trim() ?? "";
                    var frozenSourceImageUrl = attempt.Source.ImageUrl?.Trim() ?? "";
                    if (currentImageUrl != frozenSourceImageUrl && current.ImageUrl != attempt.Url)
                        throw new InvalidOperationException("galaxy_market_photo_source_changed");
                }
                var frozen = await ReadFrozenOnlinePhoto(org, store, attempt, budget.Token);
                try
                {
                    // Publishing is saved before the upload call, so an interrupted run leaves a
                    // visible in-flight state.
                    attempt.Outcome = "Publishing";
                    attempt.UpdatedUtc = DateTimeOffset.UtcNow;
                    await SaveState(org, store, state, budget.Token);
                    var destinationUrl = await photoPublisher.PublishAsync(org, store, frozen, budget.Token);
                    // The publisher must return the URL that UrlFor computed when the photo was
                    // stored. Any other URL is treated as unconfirmed.
                    if (destinationUrl != attempt.Url) throw new InvalidOperationException("galaxy_market_photo_readback_unconfirmed");
                    attempt.Outcome = "Published";
                    await SaveState(org, store, state, budget.Token);
                    if (EffectivePhotoDestination(attempt.Destination) == "both-urls")
                        await onlinePhotoStore.SaveLocalFallbackUrlsAsync(org, store, attempt.Source, attempt.Sha256!,
                            destinationUrl, budget.Token);
                    else
                        await onlinePhotoStore.SaveOnlineUrlAsync(org, store, attempt.Source, destinationUrl, budget.Token);
                    // The write-back is confirmed only by reading the item again and comparing it
                    // with the attempt.
                    var saved = await onlinePhotoStore.ReadOnlineSourceAsync(org, store, id, budget.Token);
                    if (saved == null || !DestinationConfirmed(saved, attempt))
                        throw new InvalidOperationException("galaxy_market_photo_save_unconfirmed");
                    attempt.Outcome = "Confirmed";
                    attempt.Code = null;
                    attempt.UpdatedUtc = DateTimeOffset.UtcNow;
                    await SaveState(org, store, state, budget.Token);
                    await database.WriteLogAsync("Information", "GalaxyMarketPhoto",
                        $"item={id}; outcome=confirmed; destination={EffectivePhotoDestination(attempt.Destination)}",
                        attempt.OperationId);
                }
                finally { CryptographicOperations.ZeroMemory(frozen.Bytes); }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception error)
            {
                complete = false;
                var state2 = OnlinePhotoFailureCode(error);
                if (attempt != null)
                {
                    attempt.Code = state2;
                    attempt.Outcome = "Unconfirmed";
                    attempt.UpdatedUtc = DateTimeOffset.UtcNow;
                    await SaveState(org, store, state, ct);
                }
                await database.WriteLogAsync("Warning", "GalaxyMarketPhoto",
                    $"item={product.Id}; outcome={state2}; original image and URLs preserved",
                    attempt?.OperationId ?? request);
                // Once the budget has run out, no further products are tried.
                if (budget.IsCancellationRequested) break;
            }
        }
        // The request token is cleared only when no product failed, none was cut off by the budget
        // or the 20-item limit, and the caller asked for completion.
        if (complete && completeBatchRequest) await CompleteOnlinePhotoRequest(org, store, request, ct);
    }
    /// <summary>
    /// Url and ImageUrl are not compared, so writing a URL does not change identity. Only current
    /// has to be schema-available and set to publish online.
    /// </summary>
    internal static bool CurrentOnlineIdentity(OnlineItemPhotoSource current, OnlineItemPhotoSource expected)
        => current.ItemId == expected.ItemId && current.SchemaAvailable && current.PublishOnline &&
           current.Barcode == expected.Barcode &&
           current.ImagePath == expected.ImagePath && current.ImageRoot == expected.ImageRoot;

    /// <summary>
    /// The hash is lowercase hex SHA-256 over the JSON of these seven fields. ImageUrl and
    /// ImageUrlSchemaAvailable are left out, so they never change it.
    /// </summary>
    internal static string OnlineSourceHash(OnlineItemPhotoSource source)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            source.ItemId,
            source.Barcode,
            source.Url,
            source.ImagePath,
            source.ImageRoot,
            source.SchemaAvailable,
            source.PublishOnline
        });
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// A null or empty destination counts as items-url. Any unknown value throws rather than
    /// guessing.
    /// </summary>
    internal static string EffectivePhotoDestination(string? destination) => destination switch
    {
        "" or null or "items-url" => "items-url",
        "both-urls" => "both-urls",
        _ => throw new InvalidOperationException("galaxy_market_photo_destination_invalid")
    };

    /// <summary>
    /// galaxy_market_ codes pass through unchanged, and known store codes are renamed into that
    /// prefix. Anything else becomes galaxy_market_photo_unconfirmed.
    /// </summary>
    private static string OnlinePhotoFailureCode(Exception error)
        => error is InvalidOperationException && error.Message.StartsWith("galaxy_market_", StringComparison.Ordinal)
            ? error.Message
            : error is InvalidDataException invalidData
                ? invalidData.Message switch
                {
                    "online_photo_image_url_requires_review" => "galaxy_market_photo_image_url_requires_review",
                    "online_photo_image_url_schema_required" => "galaxy_market_photo_image_url_schema_required",
                    "online_photo_image_url_schema_incompatible" => "galaxy_market_photo_image_url_schema_incompatible",
                    "online_photo_source_changed" => "galaxy_market_photo_source_changed",
                    "online_photo_save_unconfirmed" => "galaxy_market_photo_save_unconfirmed",
                    _ => "galaxy_market_photo_unconfirmed"
                }
            : "galaxy_market_photo_unconfirmed";
    /// <summary>
    /// Confirmed means same identity and same Url. For both-urls it also needs a present ImageUrl
    /// column holding that same URL.
    /// </summary>
    private static bool DestinationConfirmed(OnlineItemPhotoSource current, OnlinePhotoAttempt attempt)
        => CurrentOnlineIdentity(current, attempt.Source) &&
           current.Url == attempt.Url &&
           (EffectivePhotoDestination(attempt.Destination) != "both-urls" ||
            (current.ImageUrlSchemaAvailable && current.ImageUrl == attempt.Url));
    private async Task<ResolvedOnlinePhoto?> ResolveOnlinePhoto(string org, string store,
        OnlineItemPhotoSource source, CancellationToken ct)
    {
        // Bridge provider failures may still be eligible for the local-file fallback below.
        // Cancellation is not: it must terminate the one budgeted request immediately.
        if (Regex.IsMatch(source.Barcode, "^(?:[0-9]{8}|[0-9]{12,14})$")
            && (OnlinePhotoLookupForTests != null || (lookup != null && upcPhotos != null)))
        {
            // A test hook, when set, replaces the lookup and download pipeline.
            try
            {
                var automaticPhoto = OnlinePhotoLookupForTests == null
                    ? await lookup!.LookupPhotoAsync(org, store, source.Barcode, "", async (ticket, token) =>
                    {
                        var raw = await upcPhotos!.DownloadAsync(org, store, ticket, token);
                        try
                        {
                            // Downloaded bytes are reprocessed, and the raw download is zeroed
                            // once it has been processed.
                            var prepared = await ItemPresentationImage.PrepareAsync(raw, token);
                            return prepared.Bytes;
                        }
                        finally { CryptographicOperations.ZeroMemory(raw); }
                    }, ct)
                    : await OnlinePhotoLookupForTests(org, store, source.Barcode, ct);
                // Empty or missing provider bytes fall through to the local file.
                if (automaticPhoto?.Bytes is { Length: > 0 } automaticBytes)
                    return new(OnlineBytes(source.ItemId, automaticBytes), "provider", "items-url");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception error)
                when (error is InvalidOperationException or IOException or HttpRequestException)
            {
                // Provider errors fall back to the local file only when an ImagePath exists;
                // otherwise they are rethrown.
                if (string.IsNullOrWhiteSpace(source.ImagePath)) throw;
            }
        }

        // A local file is published to both URL columns, while a provider photo uses items-url.
        return string.IsNullOrWhiteSpace(source.ImagePath)
            ? null
            : new(await MenuPhotoFiles.ReadAsync(new(source.ItemId, source.ImageRoot, source.ImagePath), ct),
                "local", "both-urls");
    }
    /// <summary>
    /// Accepts bytes only if they start with the fixed eight-byte png signature or the three-byte
    /// jpeg check, and are at most 1,999,999 bytes long. The content type, extension and lowercase
    /// hex SHA-256 are derived from them.
    /// </summary>
    private static MenuPhotoBytes OnlineBytes(int id, byte[] bytes)
    {
        var png = bytes.AsSpan().StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var jpeg = bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
        if ((!png && !jpeg) || bytes.Length > 1_999_999)
            throw new InvalidOperationException("galaxy_market_photo_invalid");
        return new(id, bytes, png ? "image/png" : "image/jpeg", png ? ".png" : ".jpg",
            Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
    }
    private string OnlinePhotoPath(string org, string store, string hash)
    {
        // Requiring 64 lowercase hex characters keeps the hash from adding separators or other
        // path parts to the file name.
        if (!Regex.IsMatch(hash, "^[a-f0-9]{64}$")) throw new InvalidOperationException("galaxy_market_photo_invalid");
        var directory = Path.Combine(options.Value.DataDirectory, "protected", "galaxy-market-photos", Scope(org, store));
        Directory.CreateDirectory(directory);
        // A reparse point on either the directory or an existing file is rejected, so photos are
        // read and written only at the real scoped location.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("galaxy_market_photo_storage_invalid");
        var path = Path.Combine(directory, hash + ".protected");
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("galaxy_market_photo_storage_invalid");
        return path;
    }
    /// <summary>
    /// The purpose chain includes org, store and hash, so data protected for one scope or hash
    /// cannot be unprotected under another.
    /// </summary>
    private IDataProtector OnlineProtector(string org, string store, string hash)
        => protection.CreateProtector("OblaRo.GalaxyMarket.Photo.v1", org, store, hash);
    private async Task FreezeOnlinePhoto(string org, string store, MenuPhotoBytes photo, CancellationToken ct)
    {
        var path = OnlinePhotoPath(org, store, photo.Sha256);
        // An existing file must decrypt to exactly these bytes. A mismatch is reported as invalid
        // storage, never overwritten.
        if (File.Exists(path))
        {
            var existing = OnlineProtector(org, store, photo.Sha256)
                .Unprotect(await File.ReadAllBytesAsync(path, ct));
            try
            {
                if (!existing.AsSpan().SequenceEqual(photo.Bytes))
                    throw new InvalidOperationException("galaxy_market_photo_storage_invalid");
            }
            finally { CryptographicOperations.ZeroMemory(existing); }
            return;
        }
        var ciphertext = OnlineProtector(org, store, photo.Sha256).Protect(photo.Bytes);
        // The write goes to a unique temporary file created with CreateNew. It is flushed through
        // to disk before being moved into place.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                await file.WriteAsync(ciphertext, ct);
                file.Flush(true);
            }
            // The move never overwrites, so if another writer placed the file first, this call
            // throws instead of replacing it.
            File.Move(temporary, path, false);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(ciphertext);
            // The temporary file is deleted only if the move did not happen.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
    private async Task<MenuPhotoBytes> ReadFrozenOnlinePhoto(string org, string store, OnlinePhotoAttempt attempt, CancellationToken ct)
    {
        var protector = OnlineProtector(org, store, attempt.Sha256!);
        // Decrypting with the hash-bound protector and re-running OnlineBytes rechecks the format,
        // size and hash of the stored bytes.
        var bytes = protector.Unprotect(await File.ReadAllBytesAsync(OnlinePhotoPath(org, store, attempt.Sha256!), ct));
        var photo = OnlineBytes(attempt.Source.ItemId, bytes);
        // The stored bytes must match the hash and content type recorded in the attempt. Otherwise
        // they are zeroed and rejected.
        if (photo.Sha256 != attempt.Sha256 || photo.ContentType != attempt.ContentType)
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw new InvalidOperationException("galaxy_market_photo_storage_invalid");
        }
        return photo;
    }
    /// <summary>
    /// Posts the body as JSON with a bearer token and throws on any non-success status. The root
    /// element is cloned because the parsed document is disposed on return.
    /// </summary>
    private async Task<JsonElement> PrintSend(string token, object body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, PrintEndpoint);
        request.Headers.Authorization = new("Bearer", token);
        request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        using var response = await clients.CreateClient("GalaxyMarket").SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        return document.RootElement.Clone();
    }
    private async Task AcknowledgePrint(string token, string device, string id, string state, string reason, CancellationToken ct)
    {
        // The acknowledgement counts only if the response echoes the same id and state. Otherwise
        // print_ack_unconfirmed is thrown.
        var confirmed = await PrintSend(token, new { type = "ack", deviceSecret = device, id, state, reason }, ct);
        if (confirmed.GetProperty("id").GetString() != id
            || confirmed.GetProperty("state").GetString() != state)
            throw new InvalidOperationException("print_ack_unconfirmed");
    }
    /// <summary>
    /// Timestamps use the round-trip "O" format, and a missing retry time is stored as an empty
    /// string. An update that touches anything other than exactly one row throws
    /// print_durable_state_missing.
    /// </summary>
    private static async Task SetPrintState(SqliteConnection db, string id, string state, string reason,
        CancellationToken ct, DateTimeOffset? retry = null)
    {
        await using var update = db.CreateCommand();
        update.CommandText = "UPDATE market_print_jobs SET state=$state,reason=$reason,retry_at=$retry,updated_at=$now WHERE id=$id";
        update.Parameters.AddWithValue("$state", state);
        update.Parameters.AddWithValue("$reason", reason);
        update.Parameters.AddWithValue("$retry", retry?.ToString("O") ?? "");
        update.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        update.Parameters.AddWithValue("$id", id);
        if (await update.ExecuteNonQueryAsync(ct) != 1)
            throw new IOException("print_durable_state_missing");
    }
}
