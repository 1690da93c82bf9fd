/*
 * Publishes menu photo bytes to a content-addressed photo host under a per-store path,
 * authenticating with a per-store bearer token kept on disk in protected form. Provision, or
 * IsConfigured on its first call, must create the token file before PublishAsync, because Read
 * throws when the file is absent. The token file is sealed with a protector bound to both
 * organization and store. Publishing first checks whether the exact bytes are already readable at
 * the target URL, sends a PUT only when the host answers 404, then reads the object back and
 * compares it byte for byte.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using OblaRo.KitchenHub;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed record KitchenHubItemPhotoSource(int ItemId, string ImageRoot, string ImagePath, string Url, bool SchemaAvailable, bool PublishKitchenHub);

/// <summary>Store-namespaced Cloudflare photo publisher with protected token storage and byte-exact read-back.</summary>
public sealed class CloudflareProductPhotos : IDisposable, IParentPhotoPublisher
{
    public const string Origin = "https://photos.pos-vendor.example";
    private readonly string root;
    private readonly string origin;
    private readonly IDataProtectionProvider protection;
    private readonly HttpClient http;
    private readonly bool ownsHttp;
    public CloudflareProductPhotos(IOptions<EdgeOptions> options, IDataProtectionProvider protection, HttpClient? http = null)
    {
        this.root = Path.Combine(options.Value.DataDirectory, "protected", "product-photo-hosting");
        // Trailing slashes are trimmed so UrlFor can append "/p/" without producing a doubled
        // slash.
        this.origin = options.Value.PhotoHostUrl.TrimEnd('/');
        this.protection = protection;
        // Redirects are disabled so that the bearer token on PUT and the read-back GET only ever
        // reach the URL built from the photo host setting.
        this.http = http ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(25) };
        // Dispose releases only a client created here; a client passed in stays the caller's to
        // dispose.
        this.ownsHttp = http is null;
    }
    public void Dispose() { if (ownsHttp) http.Dispose(); }
    /// <summary>
    /// Namespace is the lowercase hex SHA-256 of both GUIDs in canonical "D" form joined by "/",
    /// cut to 32 characters (128 bits). Parsing first makes differently cased or braced spellings
    /// of the same GUIDs map to one namespace; non-GUID input throws FormatException.
    /// </summary>
    public static string NamespaceFor(string org, string store) => Convert.ToHexString(
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{Guid.Parse(org):D}/{Guid.Parse(store):D}"))).ToLowerInvariant()[..32];
    private string FileFor(string org, string store) => Path.Combine(root, NamespaceFor(org, store) + ".protected");
    /// <summary>
    /// Both GUIDs are protector purposes, so a token file copied under another store's name cannot
    /// be unprotected by that store's protector.
    /// </summary>
    private IDataProtector Protector(string org, string store) => protection.CreateProtector("OblaRo.ProductEdge.ProductPhotos.v1", Guid.Parse(org).ToString("D"), Guid.Parse(store).ToString("D"));
    private Configuration Read(string org, string store)
    {
        string path = FileFor(org, store);
        // A reparse point such as a symbolic link at the token path is refused rather than
        // followed.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("photo_configuration_invalid");
        byte[] plain = Protector(org, store).Unprotect(File.ReadAllBytes(path));
        // The decrypted JSON buffer is zeroed whether deserialization succeeds or throws.
        try
        {
            var c = JsonSerializer.Deserialize<Configuration>(plain) ?? throw new InvalidDataException("photo_configuration_invalid");
            // GUIDs are compared parsed, so case differences pass; the token must match the 64
            // lowercase hex characters Provision writes.
            if (Guid.Parse(c.OrganizationId) != Guid.Parse(org) || Guid.Parse(c.StoreId) != Guid.Parse(store)
                || !Regex.IsMatch(c.Token, @"^[a-f0-9]{64}$")) throw new InvalidDataException("photo_configuration_invalid");
            return c;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }
    /// <summary>Creates exactly one host-only 256-bit token on first use; every call returns only its hash.</summary>
    public (string Namespace, string TokenHash) Provision(string org, string store)
    {
        Directory.CreateDirectory(root);
        // The root is checked after creation so a pre-existing linked directory is refused.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("photo_configuration_invalid");
        string path = FileFor(org, store);
        if (!File.Exists(path))
        {
            var c = new Configuration(org, store, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(c);
            try
            {
                byte[] sealedBytes = Protector(org, store).Protect(json);
                // A uniquely named temp file in the same directory lets the final Move act as a
                // rename, so a partly written token file is never seen at the real path.
                string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                    {
                        output.Write(sealedBytes); output.Flush(true);
                    }
                    // With overwrite false, a file created meanwhile by another caller makes Move
                    // throw; the finally deletes the temp file and the existing token stays.
                    File.Move(temp, path, overwrite: false);
                }
                finally { if (File.Exists(temp)) File.Delete(temp); CryptographicOperations.ZeroMemory(sealedBytes); }
            }
            finally { CryptographicOperations.ZeroMemory(json); }
        }
        // The hash comes from the token read back from disk, so first and later calls report the
        // stored token, and the raw token never leaves the class.
        return (NamespaceFor(org, store), Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Read(org, store).Token))).ToLowerInvariant());
    }
    /// <summary>
    /// Asked before every publication, so the store's token is provisioned here, on first use.
    /// </summary>
    public bool IsConfigured(string org, string store)
    {
        if (!File.Exists(FileFor(org, store))) Provision(org, store);
        // Errors from Provision propagate instead of returning false.
        return File.Exists(FileFor(org, store));
    }
    public string UrlFor(string org, string store, MenuPhotoBytes photo)
    {
        // The object name is the content hash, so identical bytes always map to the same URL
        // within a store.
        if (!Regex.IsMatch(photo.Sha256, @"^[a-f0-9]{64}$") || photo.ContentType is not ("image/png" or "image/jpeg")) throw new InvalidDataException("photo_content_invalid");
        return $"{origin}/p/{NamespaceFor(org, store)}/{photo.Sha256}.{(photo.ContentType == "image/png" ? "png" : "jpg")}";
    }
    private async Task<bool> VerifyAsync(string url, MenuPhotoBytes photo, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        // No-cache asks intermediaries to revalidate so a stale copy is not taken as proof of
        // upload.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Only 404 means "not uploaded yet"; every other non-200 outcome throws.
        if (response.StatusCode == HttpStatusCode.NotFound) return false;
        if (response.StatusCode != HttpStatusCode.OK || response.Content.Headers.ContentType?.MediaType != photo.ContentType
            || response.Content.Headers.ContentLength > 1_999_999) throw new InvalidDataException("photo_public_readback_failed");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024]; int read;
        while ((read = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // The running cap also covers a missing Content-Length; for example 1,966,080 buffered
            // bytes plus a 65,536-byte read gives 2,031,616 and throws before writing.
            if (output.Length + read > 1_999_999) throw new InvalidDataException("photo_public_readback_failed");
            output.Write(buffer, 0, read);
        }
        // GetBuffer can be longer than the stream, so only the first Length bytes are compared.
        if (!output.GetBuffer().AsSpan(0, checked((int)output.Length)).SequenceEqual(photo.Bytes)) throw new InvalidDataException("photo_public_readback_failed");
        return true;
    }
    public async Task<string> PublishAsync(string org, string store, MenuPhotoBytes photo, CancellationToken ct)
    {
        string url = UrlFor(org, store, photo);
        // The hash is recomputed so the URL, built from the claimed hash, really names these
        // bytes.
        if (photo.Bytes.Length is < 8 or > 1_999_999 || Convert.ToHexString(SHA256.HashData(photo.Bytes)).ToLowerInvariant() != photo.Sha256)
            throw new InvalidDataException("photo_snapshot_invalid");
        // The token is read before any network call, so a missing or invalid configuration fails
        // without contacting the host.
        var config = Read(org, store);
        if (await VerifyAsync(url, photo, ct)) return url;
        using var request = new HttpRequestMessage(HttpMethod.Put, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);
        request.Content = new ByteArrayContent(photo.Bytes);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue(photo.ContentType);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode) throw new InvalidDataException("photo_host_http_" + (int)response.StatusCode);
        // After a successful PUT, a 404 on read-back counts as failure rather than "not uploaded".
        if (!await VerifyAsync(url, photo, ct)) throw new InvalidDataException("photo_public_readback_failed");
        return url;
    }
    private sealed record Configuration(string OrganizationId, string StoreId, string Token);
}
