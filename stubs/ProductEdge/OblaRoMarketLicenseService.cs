namespace OblaRo.ProductEdge;

/// <summary>
/// Stand-in for the OblaRo market licence client: no licence service is reachable from this build,
/// so it refuses every licence and any check made through it stays in force.
/// </summary>
public class OblaRoMarketLicenseService
{
    public Task<bool> IsLicensedAsync(string organizationId, string storeId, CancellationToken cancellationToken) => Task.FromResult(false);
}
