using System.Net;
using System.Security.Cryptography;

namespace OblaRo.ProductEdge;

public static class ProductEdgeDefaults
{
    public const string MinimumClientVersionKey = "OblaRo:MinimumClientVersion";
    public const string MinimumClientVersionEnvironmentName = "OBLARO_MINIMUM_CLIENT_VERSION";
    public const string DefaultMinimumClientVersion = "1.0.0";
    /// <summary>The header the local console sends its token in (the one the CORS policy lets through).</summary>
    public const string LocalTokenHeader = "X-ProductEdge-Header";

    /// <summary>Where the local console listens: loopback, port 47834 unless OBLARO_LOCAL_CONSOLE_URL names another.</summary>
    public static string LocalBaseUrl => Environment.GetEnvironmentVariable("OBLARO_LOCAL_CONSOLE_URL") is { Length: > 0 } url ? url : "http://127.0.0.1:47834";
}

public static class ProductEdgeRateLimits
{
    public const string FixedPolicy = "fixed";
    public const int FixedPermitLimit = 120;
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
    public const string DigitalMenuPublicPolicy = "digital-menu-public";
    public const string DigitalMenuPlayerPolicy = "digital-menu-player";
    public const string LogViewerStreamPolicy = "log-viewer-stream";
    public const string LogViewerControlPolicy = "log-viewer-control";
}

/// <summary>
/// The secret the local console sends with every request: 32 random bytes (Base64) kept in
/// local-console.token beside the local store, made on first use and read by the console from there.
/// </summary>
public static class EdgeLocalConsole
{
    public static string Token => token.Value;

    private static readonly Lazy<string> token = new(() =>
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "OblaRo", "ProductEdge", "local-console.token");
        if (File.Exists(path)) return File.ReadAllText(path).Trim();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var value = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        File.WriteAllText(path, value);
        return value;
    });
}

/// <summary>Browser origins allowed to call the local console: loopback ones (see ProductEdgeOriginPolicy) and the back office on port 8521.</summary>
public static class LocalOriginPolicy
{
    private static readonly HashSet<string> Allowed = new(ProductEdgeOriginPolicy.BuildAllowedOrigins(
        ["http://127.0.0.1:8521", "http://localhost:8521"], ProductEdgeDefaults.LocalBaseUrl, localOnlyMode: true), StringComparer.OrdinalIgnoreCase);

    public static bool IsAllowed(string origin) => Allowed.Contains(origin.TrimEnd('/'));
}

public static class ConstantTimeCredentialMatcher
{
    /// <summary>
    /// The rate-limit bucket of a caller: its IPv4 address, or the /64 network of an IPv6 one, so
    /// rotating addresses inside one network gains nothing.
    /// </summary>
    public static string AddressBucket(string? address)
    {
        if (!IPAddress.TryParse(address, out var ip)) return "unknown";
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        return ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6
            ? Convert.ToHexString(ip.GetAddressBytes(), 0, 8) + "/64"
            : ip.ToString();
    }

    /// <summary>Both values decoded from Base64 and compared in constant time; a value that does not decode never matches.</summary>
    public static bool MatchesBase64(string? presented, string expected)
    {
        var left = new byte[64];
        var right = new byte[64];
        return Convert.TryFromBase64String(presented ?? "", left, out var leftLength)
            && Convert.TryFromBase64String(expected, right, out var rightLength)
            && leftLength > 0
            && CryptographicOperations.FixedTimeEquals(left.AsSpan(0, leftLength), right.AsSpan(0, rightLength));
    }
}
