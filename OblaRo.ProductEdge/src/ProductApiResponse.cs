namespace OblaRo.ProductEdge;

public enum ProductApiStatus { Ok, InvalidRequest }

/// <summary>
/// The envelope of the local product API (/api/v1): a status, the data on success, a message on
/// failure.
/// </summary>
public sealed record ProductApiResponse<T>(ProductApiStatus Status, T? Data, string? Message = null);

public static class ProductApiResponse
{
    public static ProductApiResponse<T> Ok<T>(T data) => new(ProductApiStatus.Ok, data);

    public static ProductApiResponse<T> Failure<T>(ProductApiStatus status, string message) => new(status, default, message);
}

public static class ProductApiRoutes
{
    public const string IntegratedCaptures = "/api/v1/integrated-captures";
}

public sealed record PingResponse(bool Running, string Message, string Version, int ApiLevel);

public static class ProductEdgeVersion
{
    public static string Version => ProductEdgeResources.Version;

    public const int ApiLevel = 1;
}
