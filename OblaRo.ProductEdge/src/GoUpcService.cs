/*
 * Looks up a barcode at the Go-UPC API and turns the reply into product records, then combines
 * that lookup with a backup barcode provider and a PLU service to find product data or a usable
 * photo. GoUpcService checks the barcode, uses either the managed gateway or the store's own key,
 * spaces requests through a static gate shared by every instance, and reads a size-capped body.
 * HTTP, JSON and timeout failures become InvalidOperationException messages. CombinedUpcService
 * routes by code shape: PLU-style codes go to the PLU service, and valid barcodes go to Go-UPC
 * first and the backup second. Photo lookup walks the same providers and downloads candidate
 * images until one validates.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class GoUpcService(HttpClient http, GoUpcKeys keys, UpcPhotos photos, IOptions<EdgeOptions> options, ManagedProviderGateway? managed = null)
{
    /// <summary>
    /// Static, so the 550 ms spacing in LookupAsync holds across every instance and store, not per
    /// client.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);

    private static DateTimeOffset nextRequest;

    public async Task<UpcProduct[]> LookupAsync(string org, string store, string upc, CancellationToken ct)
    {
        upc = (upc ?? "").Trim();
        // Accepts only 8 digits or 12 to 14 digits; for example, a 10-digit code fails here before
        // any key is read or request sent.
        if (!Regex.IsMatch(upc, "^(?:[0-9]{8}|[0-9]{12,14})$"))
            throw new InvalidOperationException("Enter an 8, 12, 13 or 14 digit barcode.");
        // When the managed gateway grants access, no store key is read and the request later goes
        // through the gateway instead of the HttpClient.
        var shared = managed is not null && await managed.HasAccessAsync(ct);
        string? key = shared ? null : await keys.ReadAsync(org, store, ct);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One 20-second budget covers waiting for the gate, the spacing delay, sending and reading
        // the body.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            await Gate.WaitAsync(timeout.Token);
            try
            {
                // Each caller reserves the next slot 550 ms after its own start. If two calls
                // arrive together, the second sees about 550 ms left and sleeps that long. The
                // gate is released before sending, so only the spacing is serialized.
                var wait = nextRequest - DateTimeOffset.UtcNow;
                if (wait > TimeSpan.Zero) await Task.Delay(wait, timeout.Token);
                nextRequest = DateTimeOffset.UtcNow.AddMilliseconds(550);
            }
            finally { Gate.Release(); }
            // The shared gateway relays only requests addressed to the provider itself.
            using var request = new HttpRequestMessage(HttpMethod.Get, (shared ? new EdgeOptions() : options.Value).GoUpcUrl.TrimEnd('/') + "/api/v1/code/" + upc);
            if (key is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            request.Headers.Accept.ParseAdd("application/json");
            using var response = shared
                ? await managed!.SendAsync(request, timeout.Token)
                : await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // An unknown barcode is not an error, so callers get an empty array and can fall back
            // to another provider.
            if (response.StatusCode == HttpStatusCode.NotFound) return [];
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new InvalidOperationException("Go-UPC rejected the API key. Check your account and key.");
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new InvalidOperationException("Go-UPC quota or request limit reached.");
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Go-UPC is unavailable. Try later.");
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var output = new MemoryStream();
            var buffer = new byte[8192]; int read;
            while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                // The cap is checked before writing. With 995,000 bytes buffered, a further
                // 8,192-byte read would reach 1,003,192 and throw.
                if (output.Length + read > 1_000_000)
                    throw new InvalidOperationException("Go-UPC response exceeds the allowed size.");
                await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
            }
            using var json = JsonDocument.Parse(output.ToArray());
            // Every image URL in the parsed result is passed through photos.Issue for this org and
            // store before it is returned.
            return Parse(json.RootElement, upc)
                .Select(item => item with { Images = [.. item.Images.Select(url => photos.Issue(org, store, url))] })
                .ToArray();
        }
        catch (HttpRequestException) { throw new InvalidOperationException("Cannot reach Go-UPC. Check the server internet connection."); }
        catch (JsonException) { throw new InvalidOperationException("Go-UPC returned an invalid response."); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new InvalidOperationException("Go-UPC lookup timed out."); }
    }

    /// <summary>
    /// Always yields exactly one product for a valid reply; a missing or non-object "product"
    /// throws instead. The barcode comes from the caller, not the JSON.
    /// </summary>
    internal static UpcProduct[] Parse(JsonElement root, string upc)
    {
        // Missing or non-string fields become "", and strings are cut to their first 2000
        // characters.
        static string Text(JsonElement p, string key) => p.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String
            ? (e.GetString() ?? "")[..Math.Min(e.GetString()!.Length, 2000)] : "";
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("product", out var product) || product.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Go-UPC returned an invalid product response.");
        var image = Text(product, "imageUrl");
        // The image is kept only if it is an absolute https URL on port 443 with no user info, so
        // a URL on port 8443 yields no images.
        string[] images = Uri.TryCreate(image, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Port == 443 && uri.UserInfo.Length == 0 ? [image] : [];
        return [new(Text(product, "name"), Text(product, "brand"), Text(product, "description"), "", upc, images)];
    }
}

/// <summary>
/// Holds one photo outcome: downloaded bytes, a local image path with no bytes, or a warning with
/// neither.
/// </summary>
public sealed record UpcAutomaticPhoto(byte[]? Bytes, string LocalImage = "", string? Warning = null);

public sealed class CombinedUpcService(GoUpcKeys goKeys, UpcItemDbKeys backupKeys, GoUpcService go, UpcItemDbService backup, OpenAiPluService plu) // GO-UPC first, paid UPCitemdb fallback second
{
    /// <summary>
    /// A non-blank existing image is returned as is, with no lookup made.
    /// </summary>
    public async Task<UpcAutomaticPhoto?> LookupPhotoAsync(string org, string store, string upc, string? existingImage, Func<string, CancellationToken, Task<byte[]>> downloadAndValidate, CancellationToken ct, string? description = null)
    {
        if (!string.IsNullOrWhiteSpace(existingImage)) return new UpcAutomaticPhoto(null, existingImage);
        upc = (upc ?? "").Trim();
        // PLU-style codes, and 4 or 5 digit codes that come with a description, go through
        // LookupAsync. A warning or local image there wins before any download is tried.
        if (OpenAiPluService.IsPluCandidate(upc) || (Regex.IsMatch(upc, "^[0-9]{4,5}$") && !string.IsNullOrWhiteSpace(description)))
        {
            var pluProducts = await LookupAsync(org, store, upc, ct, description);
            var pluProduct = pluProducts.FirstOrDefault();
            if (pluProduct is null) return null;
            if (!string.IsNullOrWhiteSpace(pluProduct.Warning)) return new UpcAutomaticPhoto(null, "", pluProduct.Warning);
            if (!string.IsNullOrWhiteSpace(pluProduct.LocalImage)) return new UpcAutomaticPhoto(null, pluProduct.LocalImage);
            // The PLU product is the only source here; the empty secondary keeps
            // FirstUsablePhotoAsync from calling a barcode provider.
            return await FirstUsablePhotoAsync("", _ => Task.FromResult(new[] { pluProduct }), _ => Task.FromResult(Array.Empty<UpcProduct>()), downloadAndValidate, ct);
        }
        if (!Regex.IsMatch(upc, "^(?:[0-9]{8}|[0-9]{12,14})$")) return null;
        // A provider without configured keys contributes an empty list instead of being called.
        return await FirstUsablePhotoAsync(existingImage, async token =>
            await goKeys.ConfiguredAsync(org, store, token) ? await go.LookupAsync(org, store, upc, token) : [],
            async token => await backupKeys.ConfiguredAsync(org, store, token) ? await backup.LookupAsync(org, store, upc, token) : [],
            downloadAndValidate, ct);
    }

    /// <summary>
    /// Tries primary, then secondary, and downloads each distinct image of products without a
    /// warning. It returns the first non-empty download. If nothing usable is found, it throws when
    /// any lookup or download failed recoverably, and otherwise returns null. For example, primary
    /// throws and secondary has no images, so it throws.
    /// </summary>
    internal static async Task<UpcAutomaticPhoto?> FirstUsablePhotoAsync(
        string? existingImage,
        Func<CancellationToken, Task<UpcProduct[]>> primary,
        Func<CancellationToken, Task<UpcProduct[]>> secondary,
        Func<string, CancellationToken, Task<byte[]>> downloadAndValidate,
        CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(existingImage)) return new(null, existingImage);
        var unavailable = false;
        foreach (var lookup in new[] { primary, secondary })
        {
            ct.ThrowIfCancellationRequested();
            UpcProduct[] products;
            try { products = await lookup(ct); }
            catch (Exception ex) when (RecoverablePhotoFailure(ex, ct)) { unavailable = true; continue; }
            foreach (var url in products.Where(p => string.IsNullOrWhiteSpace(p.Warning)).SelectMany(p => p.Images).Distinct(StringComparer.Ordinal))
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    var bytes = await downloadAndValidate(url, ct);
                    if (bytes.Length > 0) return new(bytes);
                    // An empty download counts as a failure, so the final result becomes an
                    // exception rather than null.
                    unavailable = true;
                }
                catch (Exception ex) when (RecoverablePhotoFailure(ex, ct)) { unavailable = true; }
            }
        }
        if (unavailable) throw new InvalidOperationException("The product photo providers are unavailable. Existing item pictures were preserved.");
        return null;
    }

    /// <summary>
    /// Cancellation by the caller is not recoverable and propagates. A cancellation from a
    /// provider's own timeout is treated as a provider failure.
    /// </summary>
    private static bool RecoverablePhotoFailure(Exception error, CancellationToken ct) =>
        error is InvalidOperationException or HttpRequestException or IOException ||
        error is OperationCanceledException && !ct.IsCancellationRequested;

    public async Task<UpcProduct[]> LookupAsync(string org, string store, string upc, CancellationToken ct, string? description = null)
    {
        upc = (upc ?? "").Trim();
        if (OpenAiPluService.IsPluCandidate(upc)) return await plu.LookupAsync(org, store, upc, ct, description);
        // Non-PLU 4 or 5 digit codes get a warning product only when a description is given;
        // otherwise they get an empty result.
        if (Regex.IsMatch(upc, "^[0-9]{4,5}$")) return string.IsNullOrWhiteSpace(description) ? [] : OpenAiPluService.WarningProduct(upc, description);
        if (!Regex.IsMatch(upc, "^(?:[0-9]{8}|[0-9]{12,14})$"))
            return [];
        var primary = Array.Empty<UpcProduct>(); InvalidOperationException? primaryError = null;
        if (await goKeys.ConfiguredAsync(org, store, ct))
        {
            try { primary = await go.LookupAsync(org, store, upc, ct); }
            catch (InvalidOperationException ex) { primaryError = ex; }
            // A product with an image is complete: do not spend paid-provider quota.
            if (primary.Any(p => p.Images.Length > 0 && !string.IsNullOrWhiteSpace(p.Title))) return primary;
        }
        // If Go-UPC failed but the backup is configured, the backup result is returned, even when
        // it is empty.
        if (await backupKeys.ConfiguredAsync(org, store, ct))
        {
            try
            {
                var secondary = await backup.LookupAsync(org, store, upc, ct);
                // Go-UPC products without images borrow up to three backup images. For example, a
                // titled product with no image, plus two backup products with two images each,
                // takes the first three.
                return primary.Length == 0 ? secondary : primary.Select(p => p with
                {
                    Images = p.Images.Length > 0 ? p.Images : [.. secondary.SelectMany(s => s.Images).Take(3)]
                }).ToArray();
            }
            catch (InvalidOperationException) when (primary.Length > 0) { return primary; }
        }
        else if (primaryError is not null)
        {
            // With no backup configured, a Go-UPC failure reaches the caller rather than being
            // returned as an empty result.
            throw primaryError;
        }
        return primary;
    }
}
