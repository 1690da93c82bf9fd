using System.Text.Json;

namespace OblaRo.ProductEdge;

/// <summary>
/// The store this host is paired with in Galaxy Market. Revoked is set when the cloud withdraws
/// the device's pairing; the store's maintenance routes refuse from then on.
/// </summary>
public sealed record EdgeConfiguration(Uri GalaxyMarketBaseUrl, string OrganizationId, string StoreId, DateTimeOffset PairedUtc, bool Revoked = false);

/// <summary>
/// Error is null exactly when Configuration was read.
/// </summary>
public sealed record EdgeConfigurationLoadResult(EdgeConfiguration? Configuration, string? Error);

/// <summary>
/// Reads and writes edge-configuration.json in the data folder: OBLARO_PRODUCTEDGE_DATA when set,
/// else %ProgramData%\OblaRo\ProductEdge.
/// </summary>
public static class EdgeConfigurationStore
{
    public static string DataDirectory { get; } = Environment.GetEnvironmentVariable("OBLARO_PRODUCTEDGE_DATA") is { Length: > 0 } configured
        ? Path.GetFullPath(configured)
        : new EdgeOptions().DataDirectory;

    private static string FilePath => Path.Combine(DataDirectory, "edge-configuration.json");

    public static async Task<EdgeConfigurationLoadResult> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(FilePath))
            return new(null, "This Product Edge is not paired with a Galaxy Market store yet.");
        try
        {
            await using var stream = File.OpenRead(FilePath);
            var configuration = await JsonSerializer.DeserializeAsync<EdgeConfiguration>(stream, ProductEdgeJson.Options, cancellationToken);
            return configuration is { OrganizationId.Length: > 0, StoreId.Length: > 0, GalaxyMarketBaseUrl.IsAbsoluteUri: true }
                ? new(configuration, null)
                : new(null, "The edge configuration is incomplete. Pair this Product Edge again.");
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return new(null, "The edge configuration could not be read: " + exception.Message);
        }
    }

    /// <summary>
    /// Written to a temporary file first and then moved over the old one, so a crash never leaves
    /// half a configuration.
    /// </summary>
    public static async Task SaveAsync(EdgeConfiguration configuration, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(DataDirectory);
        var temporary = FilePath + ".tmp";
        await using (var stream = File.Create(temporary))
            await JsonSerializer.SerializeAsync(stream, configuration, ProductEdgeJson.Options, cancellationToken);
        File.Move(temporary, FilePath, true);
    }
}

/// <summary>
/// The configuration the running host works with: the paired store once there is one, else only
/// the Galaxy Market address from the command line.
/// </summary>
public sealed class EdgeConfigurationProvider
{
    private readonly Uri _defaultBaseUrl;

    public EdgeConfigurationProvider(EdgeConfiguration configuration)
    {
        Configuration = configuration;
        _defaultBaseUrl = configuration.GalaxyMarketBaseUrl;
    }

    public EdgeConfigurationProvider(RuntimeOptions runtime) => _defaultBaseUrl = runtime.GalaxyMarketBaseUrl;

    public EdgeConfiguration? Configuration { get; private set; }

    public Uri GalaxyMarketBaseUrl => Configuration?.GalaxyMarketBaseUrl ?? _defaultBaseUrl;

    public async Task UpdateAsync(EdgeConfiguration configuration, CancellationToken cancellationToken = default)
    {
        await EdgeConfigurationStore.SaveAsync(configuration, cancellationToken);
        Configuration = configuration;
    }
}
