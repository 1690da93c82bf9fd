using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace OblaRo.ProductEdge;

/// <summary>
/// The bridge to the Product Edge API (setting OblaRo:ProductEdgeApiUrl, by default P1 on
/// http://127.0.0.1:47831): the current request's body and Authorization header are passed on.
/// </summary>
public sealed class DigitalProductEdgeApi(IHttpClientFactory clients, IHttpContextAccessor context, IConfiguration configuration, RealtimeBridge bridge)
{
    private Uri BaseAddress => new(configuration["OblaRo:ProductEdgeApiUrl"] is { Length: > 0 } url ? url : "http://127.0.0.1:47831");

    /// <summary>The API's JSON answer; a refusal throws with the API's status.</summary>
    public async Task<JsonElement> Forward(HttpMethod method, string path)
    {
        using var response = await SendAsync(method, path, true);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public Task<IResult> GetJson(string path) => ForwardJson(HttpMethod.Get, path);

    /// <summary>The API's answer passed back as it came: status and JSON body.</summary>
    public async Task<IResult> ForwardJson(HttpMethod method, string path)
    {
        try
        {
            using var response = await SendAsync(method, path, method != HttpMethod.Get && method != HttpMethod.Delete);
            var body = await response.Content.ReadAsStringAsync();
            return Results.Content(body, "application/json", System.Text.Encoding.UTF8, (int)response.StatusCode);
        }
        catch (HttpRequestException exception)
        {
            return Results.Problem(exception.Message, statusCode: StatusCodes.Status502BadGateway);
        }
    }

    public async Task<byte[]> GetBytes(string path, string organizationId, string storeId, CancellationToken cancellationToken)
    {
        using var response = await SendAsync(HttpMethod.Get,
            $"{path}?organizationId={Uri.EscapeDataString(organizationId)}&storeId={Uri.EscapeDataString(storeId)}", false, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(cancellationToken);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, bool withBody, CancellationToken cancellationToken = default)
    {
        var request = context.HttpContext?.Request;
        using var message = new HttpRequestMessage(method, new Uri(BaseAddress, path));
        if (request is not null && AuthenticationHeaderValue.TryParse(request.Headers.Authorization, out var authorization))
            message.Headers.Authorization = authorization;
        if (withBody && request is not null)
        {
            using var body = new MemoryStream();
            await request.Body.CopyToAsync(body, cancellationToken);
            message.Content = new ByteArrayContent(body.ToArray());
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }
        try
        {
            var response = await clients.CreateClient(nameof(DigitalProductEdgeApi)).SendAsync(message, cancellationToken);
            bridge.Record(response.StatusCode);
            return response;
        }
        catch (HttpRequestException exception)
        {
            bridge.Record(exception.StatusCode ?? HttpStatusCode.BadGateway);
            throw;
        }
    }
}

/// <summary>The menu a paired player replicated, kept per device beside the local store.</summary>
public static class DigitalMenuPlayerReplicationStore
{
    public static void Save(JsonElement menu, DigitalMenuPlayerAccess.Grant grant, string deviceCode)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "OblaRo", "ProductEdge", "menu-player-replica");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, Convert.ToHexString(System.Text.Encoding.UTF8.GetBytes(deviceCode)) + ".json"),
            JsonSerializer.Serialize(new { grant.OrganizationId, grant.StoreId, savedUtc = DateTime.UtcNow, menu }));
    }
}

/// <summary>
/// The menu pictures the player may fetch: the files DigitalMenuPhotos saved (a 32-hex name and a
/// picture extension) under the data folder.
/// </summary>
public sealed class DigitalMediaStore(Microsoft.Extensions.Options.IOptions<EdgeOptions> options)
{
    private static readonly System.Text.RegularExpressions.Regex MediaId = new("^[a-f0-9]{32}\\.(jpg|png|webp)$");

    public bool TryResolve(string mediaId, out string path)
    {
        path = "";
        var folder = Path.Combine(options.Value.DataDirectory, "digital-menu-images");
        if (!MediaId.IsMatch(mediaId) || !Directory.Exists(folder)) return false;
        path = Directory.EnumerateFiles(folder, mediaId, SearchOption.AllDirectories).FirstOrDefault() ?? "";
        return path.Length > 0;
    }

    /// <summary>The media id of a player media address (…/api/digital-menu/player/media/{id}), else null.</summary>
    public static string? ParseMediaUrl(string value)
    {
        const string marker = "/api/digital-menu/player/media/";
        if (!Uri.TryCreate(value.Trim(), UriKind.RelativeOrAbsolute, out var uri)) return null;
        var path = uri.IsAbsoluteUri ? uri.AbsolutePath : value.Trim().Split('?')[0];
        var id = path.StartsWith(marker, StringComparison.Ordinal) ? Uri.UnescapeDataString(path[marker.Length..]) : "";
        return MediaId.IsMatch(id) ? id : null;
    }
}
