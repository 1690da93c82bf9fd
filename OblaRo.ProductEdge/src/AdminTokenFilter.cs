using System.Security.Cryptography;
using System.Text;

namespace OblaRo.ProductEdge;

/// <summary>
/// Lets an admin API call through only with the runtime configuration's SecureToken as its bearer
/// token.
/// </summary>
public sealed class AdminTokenFilter(ProductEdgeRuntimeConfiguration configuration) : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
        => CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(Program.BearerToken(context.HttpContext.Request)),
            Encoding.UTF8.GetBytes(configuration.SecureToken))
            ? await next(context)
            : Results.Unauthorized();
}

/// <summary>
/// Records each admin API call (method, path and status) in the local log.
/// </summary>
public sealed class AdminAccessLogFilter(EdgeDatabase database) : IEndpointFilter
{
    public async ValueTask<object?> InvokeAsync(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        var result = await next(context);
        var request = context.HttpContext.Request;
        var status = (result as IStatusCodeHttpResult)?.StatusCode ?? context.HttpContext.Response.StatusCode;
        await database.WriteLogAsync("Information", "AdminApi", $"{request.Method} {request.Path} {status}", context.HttpContext.TraceIdentifier);
        return result;
    }
}
