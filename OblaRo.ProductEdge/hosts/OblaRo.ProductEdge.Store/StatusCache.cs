/*
 * A background service that rebuilds the store host's StatusSnapshot from the edge configuration
 * and the database status. Each refresh replaces Snapshot with a new object, and readers just take
 * whatever reference is current. A failed read keeps the previous values and only updates the time
 * and the error text. Information builds a description of the running host: service name, version,
 * machine, data directory, base URL and start time.
 */
using System.Reflection;

namespace OblaRo.ProductEdge;

/// <summary>
/// Error is null after a successful refresh. It holds "Starting." until the first refresh and the
/// exception message after a failed one.
/// </summary>
public sealed record StatusSnapshot(DateTimeOffset UpdatedUtc, bool Paired, bool Revoked, string? OrganizationId, string? StoreId, EdgeStatus? Sync, string? Error);

/// <summary>
/// Refreshes the store host's status every 15 seconds, so /api/status and the portal sessions
/// answer from memory.
/// </summary>
public sealed class StatusCache(EdgeDatabase database, EdgeConfigurationProvider edgeConfiguration, ILogger<StatusCache> logger) : BackgroundService
{
    /// <summary>
    /// Captured when the service is constructed, and reported by Information as startedUtc.
    /// </summary>
    private readonly DateTimeOffset _startedUtc = DateTimeOffset.UtcNow;

    /// <summary>
    /// Readers see this placeholder, unpaired and with no sync status, until the first refresh
    /// finishes.
    /// </summary>
    public StatusSnapshot Snapshot { get; private set; } = new(DateTimeOffset.UtcNow, false, false, null, null, null, "Starting.");

    /// <summary>
    /// The version drops everything from the first '+', so "1.2.3+meta" is shown as "1.2.3". It
    /// falls back to "0.0.0" when the assembly carries no informational version.
    /// </summary>
    public object Information(RuntimeOptions runtime) => new
    {
        product = "Galaxy Market",
        service = ProductEdgeServiceManager.ServiceName,
        version = typeof(StatusCache).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0",
        machineName = Environment.MachineName,
        dataDirectory = runtime.DataDirectory,
        galaxyMarketBaseUrl = edgeConfiguration.GalaxyMarketBaseUrl,
        startedUtc = _startedUtc
    };

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            var configuration = edgeConfiguration.Configuration;
            try
            {
                // A new object is assigned even when nothing changed, so PortalSocket, which
                // compares by reference, sends a status message after every refresh.
                Snapshot = new(DateTimeOffset.UtcNow, configuration is not null, configuration?.Revoked == true, configuration?.OrganizationId, configuration?.StoreId, await database.GetStatusAsync(), null);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(exception, "The store host status could not be read.");
                // The failure keeps the last paired and sync values, so callers see the last good
                // status next to the error.
                Snapshot = Snapshot with { UpdatedUtc = DateTimeOffset.UtcNow, Error = exception.Message };
            }
            // Cancelling during the delay throws and ends ExecuteAsync. The first refresh runs as
            // soon as the service starts.
            await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken);
        }
    }
}
