using System.Net;

namespace OblaRo.ProductEdge;

/// <summary>The local console's back-office session checks and the answer of a proxied call.</summary>
public static class ProductEdgeEndpoints
{
    /// <summary>
    /// The caller's bearer token must be a live local session of this store (a Store User or the
    /// local administrator): 401 otherwise, or the session's user and store.
    /// </summary>
    public static async Task<IResult> RequireSessionAsync(HttpRequest request, EdgeLocalStore store)
    {
        var session = await store.Database.ValidateLocalSessionAsync(OblaRo.ProductEdge.Program.BearerToken(request));
        return session is null
            ? Results.Unauthorized()
            : Results.Ok(new { session.OrganizationId, session.StoreId, session.StoreName, session.FirstName, session.LastName, session.Occupation });
    }

    /// <summary>Ends the log viewer's session: its token is revoked, so the stream and history refuse it from now on.</summary>
    public static async Task<IResult> FenceLogViewerLogout(HttpRequest request, EdgeLocalStore store)
    {
        var token = OblaRo.ProductEdge.Program.BearerToken(request);
        if (token.Length == 0) return Results.Unauthorized();
        await store.Database.RevokeLocalSessionAsync(token);
        return Results.NoContent();
    }

    /// <summary>The value the call returns, or the status the Product Edge API answered with (502 when it cannot be reached).</summary>
    public static async Task<IResult> Handle<T>(Func<Task<T>> call)
    {
        try
        {
            return Results.Ok(await call());
        }
        catch (HttpRequestException exception)
        {
            return Results.Problem(exception.Message, statusCode: (int)(exception.StatusCode ?? HttpStatusCode.BadGateway));
        }
    }
}
