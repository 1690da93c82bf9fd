/*
 * Routes barcode lookups and OpenAI calls through one shared gateway function, authenticated by
 * this installation's credential, instead of calling those providers directly. Callers build an
 * ordinary provider request. SendAsync resolves the credential, EnvelopeAsync checks that the
 * target is an allowed provider endpoint and repacks it as a JSON envelope, and the envelope is
 * posted to the gateway. ConfiguredAsync asks the same gateway which providers are enabled and
 * caches the answer for two minutes behind a one-slot semaphore.
 */
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class ManagedProviderGateway
{
    private readonly string Endpoint;
    private readonly HttpClient _http;
    private readonly InvoiceInstallationAccess _installations;
    private readonly SemaphoreSlim statusGate = new(1);
    /// <summary>
    /// Expiry plus an enabled flag for each known provider; null until the first valid status
    /// response, and replaced only by another valid response.
    /// </summary>
    private (DateTimeOffset Expires, Dictionary<string, bool> Providers)? status;

    public ManagedProviderGateway(HttpClient http, InvoiceInstallationAccess installations, IOptions<EdgeOptions> options)
    {
        // Trailing slashes on the configured base are removed so the appended path never gets a
        // double slash.
        Endpoint = options.Value.ProviderGatewayUrl.TrimEnd('/') + "/functions/v1/shared-providers";
        _http = http;
        _installations = installations;
    }

    /// <summary>
    /// Only checks that a credential resolves; the gateway is not contacted.
    /// </summary>
    public async Task<bool> HasAccessAsync(CancellationToken ct) =>
        await _installations.ResolveAsync(ct) is not null;

    private static void Authenticate(HttpRequestMessage request, InvoiceInstallationCredential credential)
    {
        request.Headers.Add("X-OblaRo-Installation-Type", credential.Kind);
        request.Headers.Add("X-OblaRo-Installation-Token", credential.Token);
    }

    public async Task<bool> ConfiguredAsync(string provider, CancellationToken ct)
    {
        if (!await HasAccessAsync(ct)) return false;
        // The semaphore is held across the cache check and the network call, so only one status
        // request runs at a time and callers that were waiting then read the fresh cache.
        await statusGate.WaitAsync(ct);
        try
        {
            if (status is { } cached && cached.Expires > DateTimeOffset.UtcNow)
                return cached.Providers.GetValueOrDefault(provider);
            // Resolved again inside the lock because the headers need the credential; a null here
            // throws instead of returning false.
            var credential = await _installations.ResolveAsync(ct)
                ?? throw new InvalidOperationException("Register this installation before using shared provider access.");

            using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = JsonContent.Create(new { action = "status" })
            };
            Authenticate(request, credential);
            // The 15-second limit covers the headers and the body read together, and the caller's
            // token can still cancel sooner.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Shared provider access is not confirmed. Check the existing installation registration; no API key needs to be copied.");
            await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var reader = new StreamReader(stream);
            // The buffer is one char over the 16 KiB limit: if ReadBlockAsync fills that slot, the
            // body has at least 16,385 characters and is refused without being read further.
            var buffer = new char[16 * 1024 + 1];
            var count = await reader.ReadBlockAsync(buffer, timeout.Token);
            if (count > 16 * 1024) throw new InvalidOperationException("Invalid shared provider status.");
            using var document = System.Text.Json.JsonDocument.Parse(new string(buffer, 0, count));
            if (!document.RootElement.TryGetProperty("providers", out var providers) || providers.ValueKind != System.Text.Json.JsonValueKind.Object)
                throw new InvalidOperationException("Invalid shared provider status.");
            // Only the three known names are kept, each true only for a literal JSON true; a
            // missing entry, "true" or 1 counts as off, and an unknown provider reads as false.
            var parsed = new[] { "openai", "go-upc", "upcitemdb" }.ToDictionary(p => p, p => providers.TryGetProperty(p, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.True);
            status = (DateTimeOffset.UtcNow.AddMinutes(2), parsed);
            return parsed.GetValueOrDefault(provider);
        }
        finally
        {
            statusGate.Release();
        }
    }

    /// <summary>
    /// The original message is only read, not sent, and its headers are not forwarded; the caller
    /// owns the returned response.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage original, CancellationToken ct)
    {
        var credential = await _installations.ResolveAsync(ct)
            ?? throw new InvalidOperationException("Register this installation before using shared providers.");
        object envelope = await EnvelopeAsync(original, ct);
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint) { Content = JsonContent.Create(envelope) };
        Authenticate(request, credential);
        return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
    }

    internal static async Task<object> EnvelopeAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var uri = request.RequestUri ?? throw new InvalidOperationException("Missing provider request.");
        // Only HTTPS on port 443 with no user info, query or fragment is accepted, so only the
        // host, method and path are left to check.
        if (uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.Query.Length != 0)
            throw new InvalidOperationException("Unsupported shared provider target.");

        string upc = "";
        string body = "";
        string provider, operation;
        // Barcodes must be 8 digits or 12 to 14 digits, so /api/v1/code/012345678905 gives upc
        // 012345678905, while an 11-digit code falls through to the final throw.
        if (uri.Host == "go-upc.com" && request.Method == HttpMethod.Get && Regex.IsMatch(uri.AbsolutePath, @"^/api/v1/code/(?:[0-9]{8}|[0-9]{12,14})$"))
        {
            provider = "go-upc";
            operation = "lookup";
            upc = uri.Segments[^1];
        }
        else if (uri.Host == "api.upcitemdb.com" && request.Method == HttpMethod.Post && uri.AbsolutePath == "/prod/v1/lookup")
        {
            provider = "upcitemdb";
            operation = "lookup";
            // The body must be JSON with a string upc property; GetProperty throws if the property
            // is absent.
            using var document = System.Text.Json.JsonDocument.Parse(await request.Content!.ReadAsStringAsync(ct));
            upc = document.RootElement.GetProperty("upc").GetString() ?? "";
            if (!Regex.IsMatch(upc, @"^(?:[0-9]{8}|[0-9]{12,14})$")) throw new InvalidOperationException("Unsupported barcode.");
        }
        else if (uri.Host == "api.openai.com" && request.Method == HttpMethod.Post && uri.AbsolutePath is "/v1/responses" or "/v1/images/generations")
        {
            provider = "openai";
            operation = uri.AbsolutePath == "/v1/responses" ? "responses" : "image";
            body = await request.Content!.ReadAsStringAsync(ct);
            // Only OpenAI envelopes carry a body, capped at 40,000 characters.
            if (body.Length > 40_000) throw new InvalidOperationException("Shared provider request is too large.");
        }
        else throw new InvalidOperationException("Unsupported shared provider target.");

        var requestKey = new HttpRequestOptionsKey<string>("OblaRo.ManagedProvider.RequestId");
        // The id is written back to the request, so an envelope rebuilt from the same message
        // reuses it.
        if (!request.Options.TryGetValue(requestKey, out var requestId))
        {
            requestId = Guid.NewGuid().ToString("D");
            request.Options.Set(requestKey, requestId);
        }

        // Fields a branch does not use stay empty strings, so every envelope has the same six
        // properties.
        return new
        {
            action = "request",
            provider,
            operation,
            upc,
            body,
            requestId
        };
    }
}
