using System.Collections.Concurrent;

namespace OblaRo.ProductEdge;

public enum ProductEdgeServiceMode
{
    Run,
    Install,
    Uninstall
}

/// <summary>
/// The store host's command line: "install" or "uninstall" as the first argument, and the Galaxy
/// Market settings (--galaxy-market-url, --galaxy-market-cloud-url, --pairing-code). Other
/// arguments belong to the web host (--urls and the like) and are left to it. The data folder is
/// the one EdgeConfigurationStore reads (OBLARO_PRODUCTEDGE_DATA, else the ProgramData folder).
/// </summary>
public sealed class RuntimeOptions
{
    public ProductEdgeServiceMode ServiceMode { get; init; }

    public string DataDirectory { get; init; } = EdgeConfigurationStore.DataDirectory;

    public Uri GalaxyMarketBaseUrl { get; init; } = new("https://catalog-api.example/");

    public Uri GalaxyMarketCloudBaseUrl { get; init; } = new("https://catalog-api.example/functions/v1/");

    public string? GalaxyMarketPairingCode { get; init; }

    public StoreConnectionStatus StoreConnections { get; } = new();

    /// <summary>
    /// The arguments given to the installed service are these same options, so a service runs
    /// with what it was installed with.
    /// </summary>
    public IReadOnlyList<string> ServiceArguments { get; init; } = [];

    public static RuntimeOptions Parse(string[] args)
    {
        var mode = ProductEdgeServiceMode.Run;
        var start = 0;
        if (args.Length > 0 && args[0] is "install" or "uninstall")
        {
            mode = args[0] == "install" ? ProductEdgeServiceMode.Install : ProductEdgeServiceMode.Uninstall;
            start = 1;
        }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var serviceArguments = new List<string>();
        for (var index = start; index < args.Length; index++)
        {
            var name = args[index];
            if (name is not ("--galaxy-market-url" or "--galaxy-market-cloud-url" or "--pairing-code"))
                continue;
            if (index + 1 >= args.Length || string.IsNullOrWhiteSpace(args[index + 1]))
                throw new ArgumentException($"{name} needs a value.");
            values[name] = args[++index].Trim();
            serviceArguments.Add(name);
            serviceArguments.Add(values[name]);
        }
        var defaults = new RuntimeOptions();
        return new RuntimeOptions
        {
            ServiceMode = mode,
            GalaxyMarketBaseUrl = values.TryGetValue("--galaxy-market-url", out var baseUrl) ? AbsoluteUrl(baseUrl, "--galaxy-market-url") : defaults.GalaxyMarketBaseUrl,
            GalaxyMarketCloudBaseUrl = values.TryGetValue("--galaxy-market-cloud-url", out var cloudUrl) ? AbsoluteUrl(cloudUrl, "--galaxy-market-cloud-url") : defaults.GalaxyMarketCloudBaseUrl,
            GalaxyMarketPairingCode = values.GetValueOrDefault("--pairing-code"),
            ServiceArguments = serviceArguments
        };
    }

    private static Uri AbsoluteUrl(string value, string name)
        => Uri.TryCreate(value.EndsWith('/') ? value : value + "/", UriKind.Absolute, out var url) && url.Scheme is "http" or "https"
            ? url
            : throw new ArgumentException($"{name} must be an absolute http or https address.");
}

public sealed record StoreConnectionState(string OrganizationId, string StoreId, bool Connected, string Message, DateTimeOffset CheckedUtc);

/// <summary>
/// The outcome of the last Firebird connection test per store, kept in memory so a store can be
/// described without opening Firebird again.
/// </summary>
public sealed class StoreConnectionStatus
{
    private readonly ConcurrentDictionary<(string, string), StoreConnectionState> _states = new();

    public StoreConnectionState? Find(string organizationId, string storeId) => _states.GetValueOrDefault((organizationId, storeId));

    public void Record(StoreConnectionState state) => _states[(state.OrganizationId, state.StoreId)] = state;
}
