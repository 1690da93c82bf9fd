using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Store-issued, revocable bearer authority for one tablet's private read-only
/// menu. The raw token is returned once; only its SHA-256 digest is persisted.
/// </summary>
public sealed class DigitalMenuPlayerAccess
{
    private readonly IOptions<EdgeOptions> dpg;

    private readonly TimeSpan? sessionLifetime;

    public DigitalMenuPlayerAccess(IOptions<EdgeOptions> options) => dpg = options;

    /// <summary>
    /// Grants kept in the local store's folder; a paired player's session lasts sessionLifetime.
    /// </summary>
    public DigitalMenuPlayerAccess(EdgeLocalStore store, string contentRoot, TimeSpan sessionLifetime)
        : this(Options.Create(new EdgeOptions { DataDirectory = store.OperationalPath })) => this.sessionLifetime = sessionLifetime;

    /// <summary>
    /// Same-LAN evidence: both TCP endpoints are private, the Host header is the
    /// server's own literal address, and the request has no proxy/share origin.
    /// </summary>
    internal static bool IsDirectLan(HttpRequest request)
    {
        ConnectionInfo c = request.HttpContext.Connection;
        if (!IsPrivate(c.RemoteIpAddress) || !IsPrivate(c.LocalIpAddress))
            return false;
        // The Host header must be a literal IP equal to the local endpoint, so a name-based Host
        // such as one routed through a tunnel or DNS alias is refused.
        if (!IPAddress.TryParse(request.Host.Host, out IPAddress host) ||
            !host.MapToIPv6().Equals(c.LocalIpAddress.MapToIPv6()))
            return false;
        // Any forwarding, CDN or browser Origin header counts as proxy or cross-site evidence and
        // refuses direct-LAN status, even when the TCP endpoints are private.
        return !request.Headers.Keys.Any(h => h.Equals("Forwarded", StringComparison.OrdinalIgnoreCase) ||
            h.StartsWith("X-Forwarded-", StringComparison.OrdinalIgnoreCase) ||
            h.StartsWith("CF-", StringComparison.OrdinalIgnoreCase) ||
            h.Equals("X-Real-IP", StringComparison.OrdinalIgnoreCase) ||
            h.Equals("Origin", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsPrivate(IPAddress? ip)
    {
        if (ip is null) return false;
        // A genuine IPv4 tablet reaches a dual-stack listener as ::ffff:a.b.c.d.
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        byte[] b = ip.GetAddressBytes();
        // Only 10/8, 172.16/12 and 192.168/16 qualify; loopback and link-local are not private
        // here.
        if (b.Length == 4)
            return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) ||
                   (b[0] == 192 && b[1] == 168);
        return false; // IPv6 requires an explicit decision; never grant by default.
    }

    private string Folder { get { string d = Path.Combine(dpg.Value.DataDirectory, "menu-player-access"); Directory.CreateDirectory(d); return d; } }

    private static string Digest(string value) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value)));

    public async Task<object> Create(string org, string store, CancellationToken ct)
    {
        // 32 random bytes give a 64-character hex token, which is the length Authorize demands.
        string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        // The file name is the token's digest, so the raw token is never stored and the id cannot
        // be turned back into a token.
        string id = Digest(token);
        await File.WriteAllTextAsync(Path.Combine(Folder, id + ".json"),
            System.Text.Json.JsonSerializer.Serialize(new Grant(org, store, DateTime.UtcNow)), ct);
        return new { id, accessToken = token };
    }

    /// <summary>The digest a credential is keyed by, so the raw value never becomes a key.</summary>
    public static string CredentialHash(string value) => Digest(value);

    /// <summary>
    /// A tablet shows a store-issued access token once and gets its own session token and device
    /// code in return; an unknown or revoked token is refused (401).
    /// </summary>
    public async Task<DigitalMenuPairing> Pair(DigitalMenuPairRequest request, CancellationToken ct)
    {
        Grant access = await Authorize("Bearer " + request.AccessToken, ct)
            ?? throw new HttpRequestException("The player access token is not valid.", null, HttpStatusCode.Unauthorized);
        string token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
        Grant grant = new(access.OrganizationId, access.StoreId, DateTime.UtcNow, DateTime.UtcNow + (sessionLifetime ?? TimeSpan.FromMinutes(360)));
        await File.WriteAllTextAsync(Path.Combine(Folder, Digest(token) + ".json"), System.Text.Json.JsonSerializer.Serialize(grant), ct);
        string deviceCode = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));
        return new DigitalMenuPairing(grant, new DigitalMenuPlayer(deviceCode, grant.ExpiresUtc!.Value), token);
    }

    public async Task<object[]> List(string org, string store, CancellationToken ct)
    {
        List<object> rows = [];
        foreach (string f in Directory.EnumerateFiles(Folder, "*.json"))
        {
            Grant? g = System.Text.Json.JsonSerializer.Deserialize<Grant>(await File.ReadAllTextAsync(f, ct));
            if (g?.OrganizationId == org && g.StoreId == store)
                rows.Add(new { id = Path.GetFileNameWithoutExtension(f), createdUtc = g.CreatedUtc });
        }
        return [.. rows];
    }

    public async Task<Grant?> Authorize(string? authorization, CancellationToken ct)
    {
        if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        string token = authorization["Bearer ".Length..];
        // Rejecting anything but 64 hex characters before hashing keeps lookups to well-formed
        // tokens only.
        if (token.Length != 64 || !token.All(Uri.IsHexDigit)) return null;
        string path = Path.Combine(Folder, Digest(token) + ".json");
        if (!File.Exists(path)) return null;
        string text = await File.ReadAllTextAsync(path, ct);
        Grant? grant = System.Text.Json.JsonSerializer.Deserialize<Grant>(text);
        // A paired player's session ends at its expiry; store-issued grants have none.
        return grant?.ExpiresUtc is { } expires && expires <= DateTime.UtcNow ? null : grant;
    }

    /// <summary>
    /// The ticket a player's request carries: its bearer value where that is a grant kept here, else
    /// the ticket query value (a video element sends no header, and an admin route's bearer is the
    /// admin token).
    /// </summary>
    public string? TicketFrom(string? authorization, string? queryTicket)
    {
        string? bearer = authorization?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? authorization["Bearer ".Length..] : null;
        if (bearer is { Length: 64 } && bearer.All(Uri.IsHexDigit) && File.Exists(Path.Combine(Folder, Digest(bearer) + ".json"))) return bearer;
        return string.IsNullOrEmpty(queryTicket) ? null : queryTicket;
    }

    public async Task<bool> Revoke(string org, string store, string id, CancellationToken ct)
    {
        // The id becomes a file name, so only 64 hex characters are accepted; this keeps path
        // separators out of the path.
        if (id.Length != 64 || !id.All(Uri.IsHexDigit)) return false;
        string path = Path.Combine(Folder, id + ".json");
        if (!File.Exists(path)) return false;
        Grant? grant = System.Text.Json.JsonSerializer.Deserialize<Grant>(await File.ReadAllTextAsync(path, ct));
        // A grant is only deleted by the organization and store that own it; a mismatch reports
        // false, the same as a missing id.
        if (grant?.OrganizationId != org || grant.StoreId != store) return false;
        File.Delete(path);
        return true;
    }

    public sealed record Grant(string OrganizationId, string StoreId, DateTime CreatedUtc, DateTime? ExpiresUtc = null);

    /// <summary>
    /// The revision changes whenever any serialized property of the menu changes, including order.
    /// </summary>
    internal static string Revision(DigitalMenu menu) =>
        Digest(System.Text.Json.JsonSerializer.Serialize(menu));

    internal static string[] Images(DigitalMenu menu) =>
        [.. menu.Details.Where(d => d.Active).Select(d => d.HdImagePath)
            .Concat((menu.Layout is null ? [] : new[] { menu.Layout }.Concat(menu.Layout.Pages ?? []))
                .SelectMany(l => l.Blocks).Select(b => b.ImagePath))
            .Append(menu.BackgroundImagePath)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct(StringComparer.Ordinal)];
}

public sealed record DigitalMenuPairRequest
{
    public string AccessToken { get; init; } = "";
}

public sealed record DigitalMenuPlayer(string DeviceCode, DateTime ExpiresUtc);

public sealed record DigitalMenuPairing(DigitalMenuPlayerAccess.Grant Grant, DigitalMenuPlayer Player, string AccessToken);
