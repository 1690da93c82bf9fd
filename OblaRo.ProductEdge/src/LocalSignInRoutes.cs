using Microsoft.AspNetCore.Http;

namespace OblaRo.ProductEdge;

// Local sign-in, mapped by every program under its own route prefix: an EMPLOYEE's access code, or a
// local administrator's user name and password; the answer's access token is the bearer the program's
// gates read, also while the cloud cannot be reached. No match is 401.
public static class LocalSignInRoutes
{
    public static void MapLocalSignIn(this IEndpointRouteBuilder routes, string prefix)
    {
        routes.MapPost(prefix + "/access-code", async (FirebirdEmployeeLoginRequest input, FirebirdEmployeeAuthenticationService authentication, CancellationToken token) =>
        {
            try { return await authentication.AuthenticateAsync(input, token) is { } session ? Results.Ok(session) : Results.Unauthorized(); }
            catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
        });
        routes.MapPost(prefix + "/administrator", async (LocalAuthRequest input, EdgeDatabase database) =>
            await database.AuthenticateLocalAdministratorAsync(input) is { } session ? Results.Ok(session) : Results.Unauthorized());
        // The store's owner or organization administrator, signed in at the cloud, sets the local administrator login.
        routes.MapPost(prefix + "/administrator/bootstrap", async (HttpRequest request, LocalAdministratorBootstrapRequest input, SupabaseSyncClient cloud, EdgeDatabase database) =>
        {
            SystemNodeConfiguration node = await database.GetSystemNodeConfigurationAsync();
            if (await cloud.ResolveLocalAdministratorAsync(Program.BearerToken(request), node.OrganizationId, request.HttpContext.RequestAborted) is not { } principal) return Results.Unauthorized();
            try { await database.SaveLocalAdministratorAsync(new(principal.PrincipalId, node.OrganizationId, node.StoreId, input.Username, input.Password, principal.FirstName, principal.LastName, principal.Role)); }
            catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
            return Results.NoContent();
        });
    }
}
