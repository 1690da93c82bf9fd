namespace OblaRo.ProductEdge;

/// <summary>
/// Stand-in for the Linux POS's Postgres store (LinuxDatabase) and the request helpers that open it
/// (PosRequest). That store is not part of this project and none is configured here, so opening it
/// fails as an unreachable store does, and a station-scoped route answers that it is unavailable.
/// </summary>
public static class PosRequest
{
    public static LinuxDatabase OpenClaimed(HttpRequest request) => throw new PosStoreUnavailableException();

    public static bool IsPostgresError(Exception ex) => ex is PosStoreUnavailableException;

    public static IResult ClaimedPermissionRequired()
        => Results.Json(new { error = "This station is claimed; its permissions must be granted on the POS first." }, statusCode: StatusCodes.Status403Forbidden);

    public static object PostgresUnavailableResult() => new { ready = false, error = "The POS store is not available on this Product Edge Server." };
}

public sealed class PosStoreUnavailableException() : Exception("No POS store is configured on this Product Edge Server.");

public sealed record StationClaim(bool ScopeKnown);

/// <summary>Never opened here (see PosRequest): each read fails as the absent store does.</summary>
public sealed class LinuxDatabase : IAsyncDisposable
{
    private LinuxDatabase() { }

    public Task<StationClaim> ClaimedStationScope(string token, string permissionKey, string? stationId, CancellationToken ct)
        => throw new PosStoreUnavailableException();

    public Task<StationBinding?> ReadStationBindingAsync(string token) => throw new PosStoreUnavailableException();

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
