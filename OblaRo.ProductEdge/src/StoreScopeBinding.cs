using Microsoft.AspNetCore.Http;

namespace OblaRo.ProductEdge;

/// <summary>
/// The organization of a store-scoped admin route, bound from the request's organizationId query
/// value; a request without one is refused (400) before the handler runs.
/// </summary>
public sealed record OrganizationId(string Value)
{
    public static ValueTask<OrganizationId?> BindAsync(HttpContext context) =>
        ValueTask.FromResult(context.Request.Query["organizationId"].ToString().Trim() is { Length: > 0 } value ? new OrganizationId(value) : null);
}

/// <summary>
/// The store of a store-scoped admin route, bound from the request's storeId query value.
/// </summary>
public sealed record StoreId(string Value)
{
    public static ValueTask<StoreId?> BindAsync(HttpContext context) =>
        ValueTask.FromResult(context.Request.Query["storeId"].ToString().Trim() is { Length: > 0 } value ? new StoreId(value) : null);
}
