/*
 * Creates cloud scanner sessions by posting to a remote relay service, and checks the origin the
 * scanner will be served to. ReceiverOrigin is a static helper that picks an origin from its
 * inputs. CreateAsync needs Enabled, meaning a relay secret is configured. It sends that secret as
 * a bearer token and returns the relay's JSON reply.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace OblaRo.ProductEdge;

public sealed class CloudScanRelay(HttpClient client, IConfiguration config)
{
    public static string? ReceiverOrigin(string? browserOrigin, string? requestOrigin, string fallback)
    {
        var origin = browserOrigin ??
            (string.IsNullOrWhiteSpace(requestOrigin) ? fallback : requestOrigin);
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) || uri.Scheme is not ("https" or "http") ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.Equals(origin, uri.GetLeftPart(UriPartial.Authority), StringComparison.Ordinal))
            return null;
        return origin;
    }

    public bool Enabled => !string.IsNullOrWhiteSpace(config["CloudScan:RelaySecret"]);
    public async Task<object> CreateAsync(string org, string store, string origin, string licenseKey,
        bool validate, CancellationToken ct)
    {
        if (!Enabled) throw new InvalidOperationException("Cloud scanner is not configured on this server.");
        using var request = new HttpRequestMessage(
            HttpMethod.Post, (config["CloudScan:RelayUrl"] ?? "https://scan.relay.example").TrimEnd('/') + "/api/sessions");
        request.Headers.Authorization = new(
            "Bearer", config["CloudScan:RelaySecret"]);
        request.Content = JsonContent.Create(new
        {
            org,
            store,
            origin,
            licenseKey,
            validate
        });
        using var response = await client.SendAsync(request, ct);
        // Any non-success status becomes the same generic message, and the relay's response body
        // is discarded.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                "The cloud scanner is unavailable. Please try again.");
        return await response.Content.ReadFromJsonAsync<JsonElement>(ct);
    }
}
