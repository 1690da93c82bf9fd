using Microsoft.Extensions.Configuration;

namespace OblaRo.ProductEdge;

public partial class Program
{
    // The local store of the running start; the guards below read the node configuration from it.
    static EdgeDatabase database = null!;
    // The running start's LocalOnly switch, log-server writer and section service, read by RouteHandlers.
    static bool localOnlyMode;
    static LegacyLogServerWriter legacyLogServer = null!;
    static FirebirdSectionService firebirdSections = null!;

    // Each guard returns null when access is granted. Otherwise it returns 401 for a missing token,
    // 403 for a refusal, and 503 when online authorization cannot be reached or is not configured.
    internal static Task<IResult?> RequireReadAccessAsync(HttpRequest request, string organizationId, string storeId, string permission)
        => AuthorizeAsync(request, "This store maintenance permission is not allowed.", (authorization, token, cancellationToken) =>
            authorization.CanAccessReplicaEntityAsync(token, organizationId, storeId, permission, cancellationToken));

    static Task<IResult?> RequireSetupAccessAsync(HttpRequest request, string organizationId, string storeId)
        => AuthorizeAsync(request, "System administration access is required.", (authorization, token, cancellationToken) =>
            authorization.CanConfigureSystemAsync(token, organizationId, storeId, cancellationToken));

    static Task<IResult?> RequirePermissionAsync(HttpRequest request, string organizationId, string storeId, string permission)
        => RequireReadAccessAsync(request, organizationId, storeId, permission);

    static Task<IResult?> Authorize(HttpRequest request, string organizationId, string storeId) => RequireSetupAccessAsync(request, organizationId, storeId);

    static Task<IResult?> Authorize(HttpRequest request, string organizationId, string storeId, string permission)
        => RequireReadAccessAsync(request, organizationId, storeId, permission);

    // Setup writes are taken only from this computer.
    static IResult? RejectRemoteWriteRequest(HttpRequest request) => LocalEdgeAdministratorRequired(request);

    // The bootstrap-only setup steps close once initial setup is complete.
    static async Task<IResult?> RejectCompletedSetupBootstrapAsync() => await database.IsInitialSystemSetupCompletedAsync()
        ? Results.Conflict(new { error = "Initial Product Edge setup is already complete." })
        : null;

    static async Task<IResult?> AuthorizeAsync(
        HttpRequest request,
        string refusal,
        Func<ManagementAuthorizationService, string, CancellationToken, Task<bool>> allowed)
    {
        var token = BearerToken(request);
        if (string.IsNullOrWhiteSpace(token))
        {
            return Results.Json(
                new { Message = "Product Edge authentication is required." },
                statusCode: StatusCodes.Status401Unauthorized);
        }

        try
        {
            return await allowed(
                request.HttpContext.RequestServices.GetRequiredService<ManagementAuthorizationService>(),
                token,
                request.HttpContext.RequestAborted)
                ? null
                : Results.Json(new { Message = refusal }, statusCode: StatusCodes.Status403Forbidden);
        }
        catch (HttpRequestException exception)
        {
            await request.HttpContext.RequestServices.GetRequiredService<EdgeDatabase>().WriteLogAsync("error", "authorization", exception.Message, null);
            return Results.Json(
                new { Message = "Online authorization is temporarily unavailable. Use an authorized local Store User while offline." },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (InvalidOperationException)
        {
            return Results.Json(
                new { Message = "Product Edge authorization is not configured." },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    // Only a node whose role is exactly "primary" may run Firebird setup; all other roles get 409.
    static async Task<IResult?> RequireFirebirdSetupAsync()
    {
        var configuration = await database.GetSystemNodeConfigurationAsync();
        return configuration.Role == "primary"
            ? null
            : Results.Json(
                new { Message = "Firebird setup is allowed only on the Product Edge Server installation." },
                statusCode: StatusCodes.Status409Conflict);
    }

    static Task<IResult?> RequireDatabaseAsync() => RequireFirebirdSetupAsync();

    // Ids are compared as parsed GUIDs, so formatting differences such as letter case still match.
    static async Task<IResult?> OperationalBusinessGate(string organizationId, string storeId)
    {
        if (await RequireFirebirdSetupAsync() is { } setup)
            return setup;

        var configuration = await database.GetSystemNodeConfigurationAsync();
        return Guid.TryParse(organizationId, out var requestedOrganization) &&
            Guid.TryParse(storeId, out var requestedStore) &&
            Guid.TryParse(configuration.OrganizationId, out var configuredOrganization) &&
            Guid.TryParse(configuration.StoreId, out var configuredStore) &&
            requestedOrganization == configuredOrganization &&
            requestedStore == configuredStore
            ? null
            : Results.Json(
                new { Message = "Printer access is limited to the store configured on this Windows server." },
                statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Argument and state errors are shown as they are; any other failure gets a fixed text so its
    /// details stay out of the response.
    /// </summary>
    static string SafeArchiveError(Exception error) => error is ArgumentException or InvalidOperationException
        ? error.Message
        : "The Firebird database could not be opened. Check the server, path, user and password.";

    // A WorkstationName setting names this computer in place of the saved name.
    static SystemNodeConfiguration PreferConfiguredWorkstationName(SystemNodeConfiguration configuration, IConfiguration settings)
        => settings["WorkstationName"] is { Length: > 0 } name ? configuration with { WorkstationName = name } : configuration;

    static string ArcherProfileString(HttpContext context, string key) => context.Request.Query[key].ToString().Trim();

    static object UnavailableResult() => new { ready = false, error = "This data source is not available on this Product Edge Server." };
}
