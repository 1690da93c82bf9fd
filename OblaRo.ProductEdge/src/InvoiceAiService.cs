/*
 * Reads invoice images through a central HTTP service after choosing and verifying an access
 * credential. Credentials are tried in this order: a per-store key saved encrypted through
 * InvoiceSetup, then a legacy key from InvoiceAiKeyStore, then a device or Mobile Gateway
 * credential that InvoiceInstallationAccess finds in the Edge options or the gateway settings
 * file. Each candidate is probed with a status POST to the same endpoint before it is used, and
 * the scan then sends the validated image data URL with that credential's headers. A process-wide
 * semaphore lets only one scan run at a time, and both response reads are size-capped before
 * parsing. Failures surface as InvalidOperationException messages written for the cashier.
 */
namespace OblaRo.ProductEdge;

using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using SkiaSharp;

public sealed partial class InvoiceAiService
{
    private readonly HttpClient http;
    /// <summary>
    /// Source of the legacy key, consulted only when no saved per-store key applies and the
    /// preferred kind is null or "legacy".
    /// </summary>
    private readonly InvoiceAiKeyStore keys;
    /// <summary>
    /// Optional; when null, device and gateway credentials are never discovered, so without a
    /// legacy key every request ends in the missing-access error.
    /// </summary>
    private readonly InvoiceInstallationAccess? installations;
    /// <summary>
    /// Optional; when null, or when org or store is not given, the saved per-store key step is
    /// skipped.
    /// </summary>
    private readonly InvoiceSetup? setup;
    /// <summary>
    /// Trailing slashes are trimmed from the configured URL, so a base ending in "/" or "//" gets
    /// exactly one slash before the function path.
    /// </summary>
    private readonly string Endpoint;

    public const string DefaultModel = "gpt-5.4-mini";
    private const string MissingAccess =
        "Invoice scanning requires a registered OblaRo server or Mobile Gateway. " +
        "Complete the normal server connection, then try again.";

    /// <summary>
    /// Web defaults match property names case-insensitively, so the reply's "invoices" field binds
    /// to InvoiceAiResult.Invoices.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Static, so one scan slot is shared by every instance in the process; initial and maximum
    /// count 1 means at most one holder.
    /// </summary>
    private static readonly SemaphoreSlim ActiveScan = new(1, 1);

    public InvoiceAiService(HttpClient http, InvoiceAiKeyStore keys, IOptions<EdgeOptions> options, InvoiceInstallationAccess? installations = null,
        InvoiceSetup? setup = null)
    { this.http = http; this.keys = keys; this.installations = installations; this.setup = setup; Endpoint = options.Value.InvoiceCloudUrl.TrimEnd('/') + "/functions/v1/invoice-ai"; }

    /// <summary>
    /// Returns success with the kind of the credential that passed the probe; it never reports no
    /// access as a value, because every failure surfaces as an exception. The 25-second limit
    /// covers the whole resolution chain, including storage reads and up to two probes.
    /// </summary>
    public async Task<InvoiceCloudAccessStatus> CheckAccessAsync(
        CancellationToken ct, string? preferredKind = null, string? org = null, string? store = null)
    {
        // Installation enrollment is an Edge Function call. Fail locally (instead
        // of holding the cashier's Settings page open indefinitely) when this PC
        // cannot reach the central service.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        try
        {
            var credential = await AuthorizedCredentialAsync(
                timeout.Token, preferredKind, org, store);
            return new(true, credential.Kind);
        }
        catch (HttpRequestException)
        {
            // A network failure during any probe becomes a single connectivity message.
            throw new InvalidOperationException(
                "Invoice service could not be reached. Check this server's internet connection.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter routes only this method's own timeout here; cancellation from the
            // caller's token propagates unchanged, and InvalidOperationException from the probes
            // passes through as is.
            throw new InvalidOperationException(
                "Invoice access verification timed out. Try again when the connection is available.");
        }
    }

    private async Task<InvoiceInstallationCredential> AuthorizedCredentialAsync(
        CancellationToken ct, string? preferredKind = null, string? org = null,
        string? store = null)
    {
        // The current legacy profile key remains the highest priority so existing
        // stores keep working exactly as before. New device/gateway credentials
        // are discovered only when no legacy credential is stored or when the
        // cashier chooses the specific registered installation to use.
        if (setup is not null && org is not null && store is not null &&
            await setup.ReadAsync(org, store, ct) is { } profileKey)
        {
            // A rejected saved key throws instead of falling back, so a store with a saved key
            // never uses legacy or installation credentials, whatever preferredKind says.
            var profileCredential = new InvoiceInstallationCredential("legacy", profileKey);
            return await CheckCredentialAsync(profileCredential, ct)
                ? profileCredential
                : throw new InvalidOperationException("The saved OblaRo Invoice access key was rejected.");
        }

        if (preferredKind is null or "legacy")
        {
            string? legacyKey = await keys.ReadAsync(ct);
            if (!string.IsNullOrWhiteSpace(legacyKey))
            {
                // Only a 401 or 403 makes the probe return false and fall through; a
                // disabled-access code, a server error or an unconfigured service throws from
                // CheckCredentialAsync and stops discovery here.
                var legacy = new InvoiceInstallationCredential("legacy", legacyKey);
                // A forgotten/invalid old key must not prevent a registered managed
                // installation from being discoverable.
                if (await CheckCredentialAsync(legacy, ct)) return legacy;
            }
            // An explicit legacy choice never falls through to installation credentials.
            if (preferredKind is "legacy")
                throw new InvalidOperationException(MissingAccess);
        }

        var machine = installations is null ? null : await installations.ResolveAsync(ct);
        // A preferredKind that differs from the resolved kind ("device" or "gateway") is reported
        // as missing access, not as a rejection.
        if (machine is null || (preferredKind is not null && machine.Kind != preferredKind))
            throw new InvalidOperationException(MissingAccess);
        return await CheckCredentialAsync(machine, ct)
            ? machine
            : throw new InvalidOperationException(
                "This OblaRo installation is not authorized for invoice scanning. Check its existing server or Mobile Gateway registration.");
    }

    private static void Authenticate(HttpRequestMessage request,
        InvoiceInstallationCredential credential)
    {
        // Legacy keys go in one token header; other kinds send their kind and their token in two
        // separate headers.
        if (credential.Kind == "legacy")
            request.Headers.Add("X-OblaRo-Invoice-Token", credential.Token);
        else
        {
            request.Headers.Add("X-OblaRo-Installation-Type", credential.Kind);
            request.Headers.Add("X-OblaRo-Installation-Token", credential.Token);
        }
    }

    /// <summary>
    /// Returns true only for a 2xx reply whose JSON object has "configured": true, and false only
    /// for 401 or 403 without the disabled code. Everything else throws, so callers can read false
    /// as "this credential was refused".
    /// </summary>
    private async Task<bool> CheckCredentialAsync(
        InvoiceInstallationCredential credential, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        Authenticate(request, credential);
        request.Content = JsonContent.Create(new { action = "status" });
        using var response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, ct);
        using var buffer = new MemoryStream();
        await using (var stream = await response.Content.ReadAsStreamAsync(ct))
        {
            var chunk = new byte[2048];
            int length;
            while ((length = await stream.ReadAsync(chunk, ct)) > 0)
            {
                // The status probe never needs a model result. Bound the read
                // before parsing so a misbehaving or intercepted endpoint cannot
                // make power-on machine recovery allocate an unbounded response.
                if (buffer.Length + length > 16 * 1024)
                    throw new InvalidOperationException(
                        "Invoice access verification returned an invalid response.");
                // A body of exactly 16,384 bytes is accepted; one byte more throws before it is
                // buffered.
                buffer.Write(chunk, 0, length);
            }
        }
        JsonDocument? document = null;
        // An unparsable body leaves document null instead of throwing, so a 401 or 403 still
        // returns false and a 2xx still reaches the not-configured error.
        try { document = JsonDocument.Parse(buffer.ToArray()); }
        catch (JsonException) { }
        // A using block on a null reference is allowed and disposes nothing.
        using (document)
        {
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // Only this code turns an auth failure into an exception, which halts the fallback
                // chain so a disabled installation is reported rather than masked by trying
                // another credential.
                if (document?.RootElement is { ValueKind: JsonValueKind.Object } root
                    && root.TryGetProperty("code", out var code)
                    && code.ValueKind == JsonValueKind.String
                    && code.GetString() == "invoice_access_disabled")
                    throw new InvalidOperationException(
                        "Invoice scanning has been disabled for this installation. Contact your administrator.");
                return false;
            }
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(
                    "Invoice access could not be verified. The central service may be temporarily unavailable.");
            // A missing property, a non-object body or any value other than JSON true counts as
            // unconfigured, even on a 2xx.
            if (document?.RootElement is { ValueKind: JsonValueKind.Object } status
                && status.TryGetProperty("configured", out var configured)
                && configured.ValueKind == JsonValueKind.True)
                return true;
            throw new InvalidOperationException(
                "The central invoice reading service is not configured. Contact your administrator.");
        }
    }

    /// <summary>
    /// The string match is case-sensitive, so any other kind or casing yields null.
    /// </summary>
    public static string? Permission(string kind) => kind switch
    {
        "purchase" => "purchasing.purchase_orders",
        "receiving" => "purchasing.manual_receiving",
        "return" => "purchasing.return_to_vendor",
        _ => null
    };

    public async Task<InvoiceAiResult> AnalyzeAsync(
        InvoiceAiRequest input, CancellationToken ct,
        string? org = null, string? store = null)
    {
        // Validation runs before the slot is taken, so a malformed image never occupies it.
        ValidateImage(input.ImageDataUrl);
        // Product Edge can have several pages, API instances, maintenance or
        // integration calls in one process. An unbounded in-process reservation
        // still allowed a stalled OpenAI attempt per instance, so gateway
        // rejection happened after the work had already been done.
        if (!await ActiveScan.WaitAsync(TimeSpan.Zero, ct))
            throw new InvalidOperationException(
                "Another invoice is being read. Please wait for it to finish.");
        // The slot check sits before the try, so a caller that did not get the slot never reaches
        // the finally that releases it. The 155-second limit spans credential resolution, the
        // upload and reading the reply.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(155));
        try
        {
            // Credentials are resolved again for every scan, so each scan makes at least one
            // status probe before the image is sent.
            var credential = await AuthorizedCredentialAsync(timeout.Token, org: org, store: store);
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                Endpoint);
            Authenticate(request, credential);
            // Each call gets a fresh request_id, and the image data URL is sent exactly as
            // validated.
            request.Content = JsonContent.Create(new
            {
                request_id = Guid.NewGuid(),
                image_data_url = input.ImageDataUrl
            });
            using var response = await http.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            // Error statuses are mapped to messages before the body is touched, so error bodies
            // are never read.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(response.StatusCode switch
                {
                    HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
                    "This Product Edge server is not authorized for invoice scanning. Contact your administrator.",
                    HttpStatusCode.ServiceUnavailable =>
                        "Invoice AI is unavailable. Check the central OpenAI API key, model access and API billing.",
                    HttpStatusCode.TooManyRequests =>
                        "OpenAI quota or rate limit reached. Check API billing and limits before trying again.",
                    _ =>
                        "OpenAI could not read this invoice. No document was changed. Please try again later."
                });
            // This protective limit avoids an unbounded read from an unexpected
            // endpoint or intercepting proxy.
            using var buffer = new MemoryStream();
            await using (var stream = await response.Content.ReadAsStreamAsync(timeout.Token))
            {
                var chunk = new byte[8192];
                int length;
                while ((length = await stream.ReadAsync(chunk, timeout.Token)) > 0)
                {
                    // Same pattern as the status probe with a larger cap: a body of 2,000,000
                    // bytes passes, and the next byte throws.
                    if (buffer.Length + length > 2_000_000)
                        throw new InvalidOperationException(
                            "The invoice response is too large. Try one invoice page.");
                    buffer.Write(chunk, 0, length);
                }
            }
            // Decoding only after the whole body is buffered means a multi-byte character split
            // across two reads is not garbled.
            return ParseResponse(Encoding.UTF8.GetString(buffer.ToArray()));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new InvalidOperationException(
            "Invoice reading timed out. No document was changed. Try one clear invoice page."); }
        catch (HttpRequestException)
        { throw new InvalidOperationException(
              "Could not reach OpenAI. Check the Product Edge server's internet connection."); }
        finally { ActiveScan.Release(); }
    }

    /// <summary>
    /// The reply must be an object with an invoices array; anything else is refused, so no
    /// document is filled from a partial or foreign answer.
    /// </summary>
    private static InvoiceAiResult ParseResponse(string json)
    {
        try
        {
            // A literal null body deserializes to null and is refused like a missing invoices
            // array; an empty array passes. A field of the wrong JSON type raises JsonException,
            // which maps to the unreadable message.
            var result = JsonSerializer.Deserialize<InvoiceAiResult>(json, JsonOptions);
            return result?.Invoices is null
                ? throw new InvalidOperationException("OpenAI returned no invoice. No document was changed. Try one clear invoice page.")
                : result;
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("OpenAI returned an unreadable invoice. No document was changed. Please try again later.");
        }
    }

    // Protective limits applied before upload so POS/Edge memory cannot be
    // consumed by an unexpectedly large browser or desktop submission.
    public static void ValidateImage(string? dataUrl)
    {
        // The string length is checked before decoding, so an oversized submission is rejected
        // without allocating the decoded bytes.
        if (dataUrl is null || dataUrl.Length > 4_900_000)
            throw new InvalidOperationException(
                "Choose an invoice image smaller than 3.5 MB after resizing.");
        // Only these two exact lowercase prefixes are accepted; any other type, extra parameter or
        // casing fails.
        string? prefix = dataUrl.StartsWith("data:image/jpeg;base64,") ? "data:image/jpeg;base64,"
            : dataUrl.StartsWith("data:image/png;base64,") ? "data:image/png;base64," : null;
        if (prefix is null) throw new InvalidOperationException("Use a JPEG or PNG invoice photo.");
        byte[] bytes;
        // The payload after the prefix must decode as base64, or a friendly error replaces the
        // FormatException.
        try { bytes = Convert.FromBase64String(dataUrl[prefix.Length..]); }
        catch (FormatException) { throw new InvalidOperationException("The invoice image is invalid."); }
        // At least 8 bytes keeps the signature reads in range. The leading bytes must then match
        // the fixed signature for the declared prefix, so a PNG sent under the JPEG prefix is
        // refused.
        if (bytes.Length is < 8 or > 3_600_000 || (prefix.Contains("jpeg")
            ? bytes[0] != 0xff || bytes[1] != 0xd8 || bytes[2] != 0xff
            : !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })))
            throw new InvalidOperationException("The invoice image is invalid or too large.");
    }

}

/// <summary>
/// ToString is overridden so logging or interpolating a credential shows only its kind, never the
/// token that the record's generated ToString would print.
/// </summary>
public sealed record InvoiceInstallationCredential(string Kind, string Token)
{ public override string ToString() => $"{Kind} credential (redacted)"; }

/// <summary>
/// Finds a device or Mobile Gateway credential for this machine from local configuration.
/// </summary>
public sealed class InvoiceInstallationAccess
{
    private readonly IOptions<EdgeOptions> edgeOptions;

    public InvoiceInstallationAccess(IOptions<EdgeOptions> options,
        string? gatewayConfigPath = null)
    {
        edgeOptions = options;
        // A null path falls back to the gateway settings file under the machine-wide application
        // data folder.
        gatewayPath = gatewayConfigPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "OblaRo","MobileGateway","appsettings.Production.json");
    }

    /// <summary>
    /// The Edge's own device token wins when its cloud URL matches; otherwise the gateway file is
    /// consulted. Returns null when nothing qualifies, and throws only when the file exists but
    /// cannot be read or understood.
    /// </summary>
    public async Task<InvoiceInstallationCredential?> ResolveAsync(CancellationToken ct = default)
    {
        var current = edgeOptions.Value;
        if (SameCloud(current.SupabaseUrl) && ValidToken(current.DeviceToken))
            return new InvoiceInstallationCredential("device", current.DeviceToken.Trim());
        try
        {
            string json = await File.ReadAllTextAsync(gatewayPath, ct);
            // Fail closed on a malformed or unusually large file instead of
            // spending unbounded memory on discovery.
            if (json.Length > 128_000)
                throw new InvalidOperationException("Gateway settings are too large to validate invoice access.");
            using var document = JsonDocument.Parse(json);
            // TryGetProperty throws InvalidOperationException on a non-object root or section; the
            // catch below turns that into the settings error rather than null.
            if (!document.RootElement.TryGetProperty("DeviceAccess", out var device) ||
                !document.RootElement.TryGetProperty("Gateway", out var gateway))
                return null;
            // The gateway must be enabled with JSON true (not the string "true") and registered
            // against the same cloud as this Edge.
            if (!device.TryGetProperty("Enabled", out var enabled) || enabled.ValueKind != JsonValueKind.True ||
                !SameCloud(Text(device, "SupabaseUrl"))) return null;
            string token = Text(device, "GatewaySecret");
            // The gateway secret is used only if its ProductEdgeUrl points back at this service
            // over loopback, which ties the file to this installation.
            return ValidToken(token) &&
                   SameLocalService(Text(gateway, "ProductEdgeUrl"), current.ListenUrl)
                ? new InvoiceInstallationCredential("gateway", token.Trim()) : null;
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        // Corrupt or unreadable local registration state must not be treated
        // as a valid installation.
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or JsonException or InvalidOperationException)
        { throw new InvalidOperationException("Gateway settings could not be read safely. " +
              "Check the Product Edge service account and Gateway configuration."); }
    }

    /// <summary>
    /// A missing or non-string property reads as empty text, which ValidToken rejects and
    /// Uri.TryCreate cannot parse.
    /// </summary>
    private static string Text(JsonElement parent, string name) =>
        parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? "" : "";
    /// <summary>
    /// Surrounding spaces, trailing slashes and case are ignored, so a URL with a trailing slash
    /// and different casing still matches; null never matches.
    /// </summary>
    private bool SameCloud(string? value) =>
        string.Equals(value?.Trim().TrimEnd('/'), edgeOptions.Value.InvoiceCloudUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    private static bool ValidToken(string? value)
    {
        var token = value?.Trim();
        // Between 32 and 512 characters after trimming, each a printable ASCII character other
        // than space; this is the same rule InvoiceSetup.SaveAsync enforces.
        return token is { Length: >= 32 and <= 512 } && token.All(c => c is >= '!' and <= '~');
    }
    private static bool SameLocalService(string? address, string listenUrl)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var gatewayTarget) ||
            !Uri.TryCreate(listenUrl, UriKind.Absolute, out var serviceUrl)) return false;
        // For a listen URL on port 5080, a loopback http or https target on port 5080 with an
        // empty or "/" path passes. Port 5081, a non-loopback host, or any credentials, path,
        // query or fragment fails.
        return gatewayTarget.Scheme is "http" or "https" && gatewayTarget.IsLoopback &&
            gatewayTarget.Port == serviceUrl.Port && gatewayTarget.UserInfo.Length == 0 &&
            gatewayTarget.AbsolutePath == "/" && gatewayTarget.Query.Length == 0 &&
            gatewayTarget.Fragment.Length == 0;
    }
    internal const string CentralCloud = "https://invoice-cloud.example";
    /// <summary>
    /// Set once in the constructor, from the argument or the default path.
    /// </summary>
    private readonly string gatewayPath;
}

/// <summary>
/// SaveAsync receives the already-encrypted hex text, so implementations never see the plain key.
/// </summary>
public interface IInvoiceCredentialStorage
{
    Task<string?> ReadAsync(string org, string store, CancellationToken ct);
    Task SaveAsync(string org, string store, string encrypted, CancellationToken ct);
}

/// <summary>
/// Supplies INVOICE_CLOUD_KEY as the Column that the base settings class works with.
/// </summary>
public sealed class FirebirdInvoiceSettings : FirebirdUpcSettings, IInvoiceCredentialStorage
{
    public FirebirdInvoiceSettings(FirebirdConnectionProfileStore profiles,
        IOptions<EdgeOptions> options)
        : base(profiles, options)
    { }

    protected override string Column => "INVOICE_CLOUD_KEY";
}

/// <summary>
/// Saves and reads the per-store access key, encrypted with Data Protection and hex-encoded for
/// storage.
/// </summary>
public sealed class InvoiceSetup
{
    private readonly IInvoiceCredentialStorage storage;
    private readonly Microsoft.AspNetCore.DataProtection.IDataProtector protector;

    public InvoiceSetup(IInvoiceCredentialStorage storage,
        Microsoft.AspNetCore.DataProtection.IDataProtectionProvider protection)
    {
        this.storage = storage;
        // The purpose string isolates these payloads; changing it makes every saved key fail to
        // unprotect.
        protector = protection.CreateProtector("OblaRo.ProductEdge.InvoiceCloud.v1");
    }

    /// <summary>
    /// Only checks that something is stored and does not decrypt, so a key that can no longer be
    /// unprotected still counts as configured.
    /// </summary>
    public async Task<bool> ConfiguredAsync(string org, string store, CancellationToken ct)
        => !string.IsNullOrWhiteSpace(await storage.ReadAsync(org, store, ct));

    public async Task SaveAsync(string org, string store, string token, CancellationToken ct)
    {
        token = token.Trim();
        if (token.Length is < 32 or > 512 || token.Any(c => c is < '!' or > '~'))
            throw new InvalidOperationException("Enter a valid OblaRo Invoice access key.");
        // Protect yields text, which is UTF-8 encoded and then hex-encoded, so the stored value is
        // plain hex.
        await storage.SaveAsync(org, store,Convert.ToHexString(
            Encoding.UTF8.GetBytes(protector.Protect(token))), ct);
    }

    public async Task<string?> ReadAsync(string org, string store, CancellationToken ct)
    {
        if (await storage.ReadAsync(org, store, ct) is not { } saved || string.IsNullOrWhiteSpace(saved)) return null;
        // Reverses the save steps. Bad hex or a key ring that cannot unprotect becomes one
        // recovery message, while blank storage returns null.
        try { return protector.Unprotect(Encoding.UTF8.GetString(Convert.FromHexString(saved))); }
        catch (Exception e) when (e is FormatException or System.Security.Cryptography.CryptographicException)
        { throw new InvalidOperationException("Invoice access cannot be opened on this server. Restore its encryption keys or save the access key again."); }
    }
}
