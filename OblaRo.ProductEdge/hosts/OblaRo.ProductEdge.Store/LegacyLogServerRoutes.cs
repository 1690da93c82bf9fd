namespace OblaRo.ProductEdge;

public static class LegacyLogServerRoutes
{
    /// <summary>
    /// GET /api/logserver/status tells whether the store's LOGSERVER takes changes now, the check
    /// every logged save runs before it writes.
    /// </summary>
    public static void RouteMappings(this LegacyLogServerWriter writer, IEndpointRouteBuilder app)
        => app.MapGet("/api/logserver/status", async (HttpRequest request, string organizationId, string storeId) =>
        {
            try
            {
                await writer.RequireAvailableAsync(organizationId, storeId, request.HttpContext.RequestAborted);
                return Microsoft.AspNetCore.Http.Results.Ok(new { available = true });
            }
            catch (Exception exception) when (exception is InvalidOperationException or FirebirdSql.Data.FirebirdClient.FbException or IOException)
            {
                return Microsoft.AspNetCore.Http.Results.Ok(new { available = false, detail = exception.Message });
            }
        });
}
