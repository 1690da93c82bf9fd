using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// The administration credential of this computer: a random secret in
/// protected/loopback-administration.json of the data folder, bound to the paired store once
/// there is one. Whoever can read the data folder can administer the host from this computer.
/// </summary>
public sealed record LoopbackAdministrationCredential(string Secret, string? OrganizationId, string? StoreId);

public static class LoopbackAdministrationCredentialStore
{
    internal static string PathFor(string dataDirectory) => Path.Combine(dataDirectory, "protected", "loopback-administration.json");

    /// <summary>
    /// Keeps an existing secret and only rebinds it to the configured store.
    /// </summary>
    public static async Task<LoopbackAdministrationCredential> EnsureAsync(EdgeConfiguration? configuration, string dataDirectory, CancellationToken cancellationToken = default)
    {
        var path = PathFor(dataDirectory);
        LoopbackAdministrationCredential? existing = null;
        if (File.Exists(path))
            existing = JsonSerializer.Deserialize<LoopbackAdministrationCredential>(await File.ReadAllTextAsync(path, cancellationToken), ProductEdgeJson.Options);
        var credential = new LoopbackAdministrationCredential(
            existing?.Secret is { Length: >= 43 } secret ? secret : Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_'),
            configuration?.OrganizationId ?? existing?.OrganizationId,
            configuration?.StoreId ?? existing?.StoreId);
        if (credential == existing)
            return credential;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path + ".tmp", JsonSerializer.Serialize(credential, ProductEdgeJson.Options), cancellationToken);
        File.Move(path + ".tmp", path, true);
        return credential;
    }
}

/// <summary>
/// Reads the credential for each check, so a credential rebound by pairing applies at once; before
/// any pairing it creates an unbound one, so the first pairing can be authorized from here.
/// </summary>
public sealed class LoopbackAdministrationCredentialProvider(string dataDirectory)
{
    public async Task<LoopbackAdministrationCredential> ReadAsync(CancellationToken cancellationToken = default)
        => await LoopbackAdministrationCredentialStore.EnsureAsync(null, dataDirectory, cancellationToken);

    public async Task<LoopbackAdministrationCredential?> MatchAsync(string token, CancellationToken cancellationToken = default)
    {
        var credential = await ReadAsync(cancellationToken);
        return token.Length > 0 && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token), Encoding.UTF8.GetBytes(credential.Secret)) ? credential : null;
    }
}

/// <summary>
/// Signs in a request from this computer that carries the loopback administration credential as
/// its bearer token, in the Administrator role.
/// </summary>
public sealed class LoopbackAdministrationAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    LoopbackAdministrationCredentialProvider credentials) : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "LoopbackAdministration";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var authorization = Request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();
        var remote = Context.Connection.RemoteIpAddress;
        if (remote is null || !System.Net.IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote))
            return AuthenticateResult.NoResult();
        var credential = await credentials.MatchAsync(authorization["Bearer ".Length..].Trim(), Context.RequestAborted);
        if (credential is null)
            return AuthenticateResult.Fail("The administration credential does not match.");
        var claims = new List<Claim> { new(ClaimTypes.Name, "local-administrator"), new(ClaimTypes.Role, "Administrator") };
        if (credential.OrganizationId is not null) claims.Add(new("organization_id", credential.OrganizationId));
        if (credential.StoreId is not null) claims.Add(new("store_id", credential.StoreId));
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName)), SchemeName));
    }
}

public static class LocalCloudUser
{
    /// <summary>
    /// True for a request signed in as an Administrator of this host.
    /// </summary>
    public static bool IsAuthorized(HttpRequest request) => request.HttpContext.User.IsInRole("Administrator");
}
