/*
 * Looks up barcodes with UPCitemdb and keeps provider picture addresses on the server behind
 * short-lived tickets, while GoUpcKeys holds a per-store provider key encrypted at rest.
 * UpcItemDbService validates the barcode, posts the lookup with a 20-second limit, turns failures
 * into user-facing InvalidOperationException messages, and swaps each kept image address for a
 * ticket from UpcPhotos.Issue. The browser later hands that ticket to UpcPhotos.DownloadAsync,
 * which fetches the bytes only for a live ticket of the same org and store. Tickets live only in
 * the memory of one UpcPhotos instance.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Stores the Go-UPC key encrypted with Data Protection, per org and store. When a managed
/// gateway grants access, it takes over the configured check.
/// </summary>
public sealed class GoUpcKeys(IDataProtectionProvider provider, FirebirdGoUpcSettings storage, ManagedProviderGateway? managed = null)
{
    // The purpose string isolates these ciphertexts. Changing it makes every saved key fail to
    // unprotect.
    private readonly IDataProtector protector = provider.CreateProtector("OblaRo.GoUPC.v1");

    /// <summary>
    /// When the gateway grants access, the answer comes from the gateway alone, so a stored key is
    /// neither read nor needed. Otherwise any non-blank saved value counts, without checking that
    /// it still unprotects.
    /// </summary>
    public async Task<bool> ConfiguredAsync(string org, string store, CancellationToken ct)
        => managed is not null && await managed.HasAccessAsync(ct)
            ? await managed.ConfiguredAsync("go-upc", ct)
            : !string.IsNullOrWhiteSpace(await storage.ReadAsync(org, store, ct));

    public async Task SaveAsync(string org, string store, string key, CancellationToken ct)
    {
        // Null becomes empty and surrounding whitespace is removed before the checks, so a key
        // pasted with a trailing newline is stored without it, and a blank key fails the length
        // rule.
        key = (key ?? "").Trim();
        if (key.Length is < 8 or > 512 || key.Any(char.IsControl))
            throw new InvalidOperationException("Enter a valid Go-UPC API key.");
        await storage.SaveAsync(org, store, protector.Protect(key), ct);
    }

    public async Task<string> ReadAsync(string org, string store, CancellationToken ct)
    {
        var protectedKey = await storage.ReadAsync(org, store, ct);
        if (string.IsNullOrWhiteSpace(protectedKey)) throw new InvalidOperationException("Configure Go-UPC in Store Setup first.");
        // A value protected under other Data Protection keys throws CryptographicException. That
        // exception becomes a message asking the user to save the key again.
        try { return protector.Unprotect(protectedKey); }
        catch (CryptographicException) { throw new InvalidOperationException("Go-UPC key cannot be opened on this server. Save it again in Store Setup."); }
    }
}

/// <summary>
/// The paid UPCitemdb lookup, the fallback after Go-UPC. Its pictures are handed out as UpcPhotos
/// tickets, like Go-UPC's.
/// </summary>
public sealed class UpcItemDbService(HttpClient http, UpcItemDbKeys keys, UpcPhotos photos, IOptions<EdgeOptions> options, ManagedProviderGateway? managed = null)
{
    public async Task<UpcProduct[]> LookupAsync(string org, string store, string barcode, CancellationToken ct)
    {
        barcode = (barcode ?? "").Trim();
        // After trimming, only exactly 8 digits or 12 to 14 digits pass. A nine-digit 123456789 is
        // rejected before any network call.
        if (!Regex.IsMatch(barcode, "^(?:[0-9]{8}|[0-9]{12,14})$"))
            throw new InvalidOperationException("Enter an 8, 12, 13 or 14 digit barcode.");
        // With gateway access no store key is read, and the request goes through the gateway to
        // the default EdgeOptions address instead of the configured one. Without that access,
        // keys.ReadAsync supplies the key that becomes the user_key header.
        var shared = managed is not null && await managed.HasAccessAsync(ct);
        string? key = shared ? null : await keys.ReadAsync(org, store, ct);
        // The linked source cancels after 20 seconds or when the caller cancels. The catch below
        // tells the two apart by ct, so only the timeout becomes the timed-out message and a
        // caller's cancellation propagates unchanged.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, (shared ? new EdgeOptions() : options.Value).UpcItemDbUrl.TrimEnd('/') + "/prod/v1/lookup")
            {
                Content = JsonContent.Create(new { upc = barcode })
            };
            if (key is not null) { request.Headers.Add("user_key", key); request.Headers.Add("key_type", "3scale"); }
            request.Headers.Accept.ParseAdd("application/json");
            using var response = shared
                ? await managed!.SendAsync(request, timeout.Token)
                : await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (response.StatusCode == HttpStatusCode.NotFound) return [];
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new InvalidOperationException("UPCitemDB rejected the API key. Check your account and key.");
            if (response.StatusCode == HttpStatusCode.TooManyRequests)
                throw new InvalidOperationException("UPCitemDB quota or request limit reached.");
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("UPCitemDB is unavailable. Try later.");
            var body = await response.Content.ReadAsByteArrayAsync(timeout.Token);
            if (body.Length > 1_000_000) throw new InvalidOperationException("UPCitemDB response exceeds the allowed size.");
            using var json = JsonDocument.Parse(body);
            // Each image address is replaced by a ticket scoped to this org and store, so the
            // returned products carry tickets, not provider addresses.
            return Parse(json.RootElement, barcode)
                .Select(item => item with { Images = [.. item.Images.Select(url => photos.Issue(org, store, url))] })
                .ToArray();
        }
        catch (HttpRequestException) { throw new InvalidOperationException("Cannot reach UPCitemDB. Check the server internet connection."); }
        catch (JsonException) { throw new InvalidOperationException("UPCitemDB returned an invalid response."); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new InvalidOperationException("UPCitemDB lookup timed out."); }
    }

    /// <summary>
    /// Reads the items array; like Go-UPC, only absolute https pictures on port 443 are kept, at
    /// most three per item.
    /// </summary>
    internal static UpcProduct[] Parse(JsonElement root, string barcode)
    {
        // Text returns an empty string for a missing or non-string property and cuts longer
        // strings to 2000 characters, so a 2500-character title keeps its first 2000.
        static string Text(JsonElement p, string key) => p.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.String
            ? (e.GetString() ?? "")[..Math.Min(e.GetString()!.Length, 2000)] : "";
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
            throw new InvalidOperationException("UPCitemDB returned an invalid product response.");
        // Items that are not objects are skipped, and every field is optional. Image entries that
        // are not strings, are relative or not https, use a port other than 443, or carry user
        // info are dropped before the first three are taken, so a fourth valid address is
        // discarded.
        return [.. items.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Object).Select(item => new UpcProduct(
            Text(item, "title"), Text(item, "brand"), Text(item, "description"), Text(item, "size"), barcode,
            item.TryGetProperty("images", out var images) && images.ValueKind == JsonValueKind.Array
                ? [.. images.EnumerateArray().Select(image => image.ValueKind == JsonValueKind.String ? image.GetString() ?? "" : "")
                    .Where(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.Port == 443 && uri.UserInfo.Length == 0)
                    .Take(3)]
                : []))];
    }
}

/// <summary>
/// Provider pictures reach the browser only as tickets: a ticket stands for one https address a
/// lookup returned, for one org and store, for 30 minutes. A download takes a ticket, never an
/// address, so the server fetches only pictures a provider offered.
/// </summary>
public sealed class UpcPhotos(HttpClient http, TimeProvider? clock = null)
{
    private readonly ConcurrentDictionary<string, (string Scope, string Url, DateTimeOffset Expires)> tickets = new();
    private DateTimeOffset Now => (clock ?? TimeProvider.System).GetUtcNow();

    public string Issue(string org, string store, string url)
    {
        // Expired tickets are swept only here, on each issue, so the map shrinks only when new
        // tickets are handed out.
        foreach (var expired in tickets.Where(t => t.Value.Expires <= Now).Select(t => t.Key).ToArray()) tickets.TryRemove(expired, out _);
        var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        tickets[ticket] = (org + "/" + store, url, Now.AddMinutes(30));
        return ticket;
    }

    public async Task<byte[]> DownloadAsync(string org, string store, string ticket, CancellationToken ct)
    {
        // A download does not consume the ticket, so the same picture can be fetched again until
        // its 30 minutes run out. An unknown, foreign-scope or expired ticket all give the same
        // expired message.
        if (!tickets.TryGetValue(ticket ?? "", out var entry) || entry.Scope != org + "/" + store || entry.Expires <= Now)
            throw new InvalidOperationException("This product picture has expired. Look the product up again.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        try
        {
            using var response = await http.GetAsync(entry.Url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("The product picture could not be downloaded.");
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var output = new MemoryStream();
            var buffer = new byte[8192]; int read;
            while ((read = await stream.ReadAsync(buffer, timeout.Token)) > 0)
            {
                // The running total is checked before each write, so a picture that would pass
                // DigitalMenuPhotos.MaximumBytes is abandoned as soon as the chunk that crosses
                // the limit arrives.
                if (output.Length + read > DigitalMenuPhotos.MaximumBytes) throw new InvalidOperationException("The product picture is larger than 12 MB.");
                await output.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
            }
            return output.ToArray();
        }
        catch (HttpRequestException) { throw new InvalidOperationException("The product picture could not be downloaded."); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new InvalidOperationException("The product picture download timed out."); }
    }
}
