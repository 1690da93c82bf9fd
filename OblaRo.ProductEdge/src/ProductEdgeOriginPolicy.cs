namespace OblaRo.ProductEdge;

/// <summary>
/// Builds the CORS allowlist and checks request origins against it; origins compare
/// case-insensitively and without a trailing slash.
/// </summary>
public static class ProductEdgeOriginPolicy
{
    /// <summary>
    /// The configuration key that records that this origin policy is in force.
    /// </summary>
    public const string ConfigurationPath = "ProductEdge:OriginPolicy:Enforced";

    /// <summary>
    /// The default allowlist for a service on the given loopback port.
    /// </summary>
    public static (string[] Origins, IReadOnlySet<string> OriginSet) DefaultsFor(int port)
        => WithSet(BuildAllowedOrigins(null, $"http://127.0.0.1:{port}"));

    /// <summary>
    /// A configured list used as is, in place of the defaults; an entry that is not an http or
    /// https origin stops the start.
    /// </summary>
    public static (string[] Origins, IReadOnlySet<string> OriginSet) ValidateNormalized(IEnumerable<string> configuredOrigins)
        => WithSet(configuredOrigins.Select(value => TryNormalizeHttpOrigin(value, out var normalized)
            ? normalized
            : throw new InvalidOperationException($"The allowed origin '{value}' is not an http or https origin."))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray());

    private static (string[], IReadOnlySet<string>) WithSet(string[] origins)
        => (origins, new HashSet<string>(origins, StringComparer.OrdinalIgnoreCase));

    public static string[] BuildAllowedOrigins(
        IEnumerable<string>? configuredOrigins, string listenUrl, bool localOnlyMode = false)
    {
        var origins = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "http://127.0.0.1:5173",
            "http://localhost:5173"
        };
        // In local-only mode the hosted back-office origin is left out, and configured origins
        // must be loopback.
        if (!localOnlyMode) origins.Add("https://backoffice.pos-vendor.example");
        foreach (var value in configuredOrigins ?? [])
            if (TryNormalizeHttpOrigin(value, out var normalized)
                && (!localOnlyMode || new Uri(normalized).IsLoopback)) origins.Add(normalized);
        if (Uri.TryCreate(listenUrl, UriKind.Absolute, out var listenUri)
            && listenUri.Scheme is "http" or "https" && listenUri.IsLoopback)
        {
            origins.Add(listenUri.GetLeftPart(UriPartial.Authority).TrimEnd('/'));
            var portSuffix = listenUri.IsDefaultPort ? "" : $":{listenUri.Port}";
            origins.Add($"{listenUri.Scheme}://127.0.0.1{portSuffix}");
            origins.Add($"{listenUri.Scheme}://localhost{portSuffix}");
        }
        return origins.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static bool IsAllowedRequestOrigin(string? origin, string requestOrigin,
        IReadOnlySet<string> allowedOrigins)
    {
        var normalized = origin?.Trim().TrimEnd('/') ?? "";
        // A request with no Origin header is not a cross-origin browser call, so it is allowed.
        if (string.IsNullOrWhiteSpace(normalized)) return true;
        // An HTTPS Mission app hosts the API directly. It must not need an
        // allowlist change merely because its configured public URL differs
        // from the origin through which an operator opened the app.
        return string.Equals(normalized, requestOrigin.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
            || allowedOrigins.Contains(normalized);
    }

    private static bool TryNormalizeHttpOrigin(string? value, out string normalized)
    {
        normalized = "";
        // Keeps only scheme, host and port, so a path or query in configuration is dropped;
        // non-HTTP schemes are rejected.
        return Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https" && (normalized = uri.GetLeftPart(UriPartial.Authority).TrimEnd('/')).Length > 0;
    }
}
