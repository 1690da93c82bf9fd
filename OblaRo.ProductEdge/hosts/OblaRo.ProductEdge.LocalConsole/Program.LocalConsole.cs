/*
 * Registers the local console host's services around one EdgeLocalStore, and provides the guards
 * that routes await before doing their work. AddLocalConsoleServices has to run first. It stores
 * the store in a static field that the authorization logging and the Firebird readiness check
 * read, and it registers the ManagementAuthorizationService that the permission guards resolve on
 * each request. Every guard returns null to let the route continue, or returns an IResult (401,
 * 403, 409 or 503) that the route sends back instead. Small helpers read the organizationId and
 * storeId query values, and IssueAdministrativeGrant issues a player grant only once the item
 * permission has passed.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using OblaRo.ProductEdge;

public partial class Program
{
    // The local store of the running start; the guards below read it.
    private static EdgeLocalStore localConsoleStore = null!;

    /// <summary>
    /// The services the routes inject, on the local store's data folder (the other settings load
    /// as EdgeOptions.Load reads them).
    /// </summary>
    private static void AddLocalConsoleServices(IServiceCollection services, EdgeLocalStore store,
        DigitalMenuPlayerAccess playerAccess, WindowsPrinterService printers)
    {
        // The static field is set here and read later by AuthorizeAsync and RequireFirebirdReady,
        // so a guard called before this method runs meets a null reference.
        localConsoleStore = store;
        var options = EdgeOptions.Load();
        // This overrides whatever data folder EdgeOptions.Load found, so every service built from
        // these options works in the store's operational path.
        options.DataDirectory = store.OperationalPath;
        // One instance is registered both directly and wrapped in IOptions, so consumers of either
        // form see the same settings, including the data folder override.
        services.AddSingleton(options);
        services.AddSingleton(Options.Create(options));
        services.AddProductEdgeKeyRing();
        services.AddHttpClient();
        services.AddHttpClient<SupabaseSyncClient>();
        services.AddHttpContextAccessor();
        // The store's existing database object is registered as the singleton, so services share
        // the instance that the guards use through localConsoleStore.
        services.AddSingleton(store.Database);
        services.AddSingleton(playerAccess);
        services.AddSingleton(printers);
        services.AddSingleton<ManagementAuthorizationService>();
        services.AddSingleton<LegacyFirebirdPathResolver>();
        services.AddSingleton<LegacyPelravelDatParser>();
        services.AddSingleton<FirebirdConnectionProfileStore>();
        services.AddSingleton<IFirebirdEmployeeGateway, FirebirdEmployeeGateway>();
        services.AddSingleton<FirebirdEmployeeAuthenticationService>();
        services.AddSingleton<LegacyLogServerWriter>();
        services.AddSingleton<FirebirdDigitalMenuService>();
        services.AddSingleton<DigitalMediaStore>();
        services.AddSingleton<RealtimeBridge>();
        services.AddSingleton<DigitalProductEdgeApi>();
        services.AddSingleton<EventForwarder>();
        services.AddSingleton<DiagnosticLog>();
        // The logger provider resolves the DiagnosticLog singleton instead of building a second
        // one, so log output and injected users share a single log.
        services.AddSingleton<ILoggerProvider>(provider => provider.GetRequiredService<DiagnosticLog>());
        services.AddSingleton<DiagnosticPerformanceLog>();
        services.AddSingleton<FirebirdStockDocumentService>();
        services.AddSingleton<FirebirdClockTimeService>();
        services.AddSingleton<FirebirdCompanyService>();
        services.AddSingleton<FirebirdStoreSetupService>();
        services.AddSingleton<WindowsClockReportPrinter>();
        services.AddSingleton<FirebirdClockReportService>();
        services.AddSingleton<FirebirdCustomReportService>();
        services.AddSingleton<FirebirdPurchaseService>();
        services.AddSingleton<FirebirdManagerReportService>();
        services.AddSingleton<FirebirdStationService>();
        services.AddSingleton<FirebirdSoftDeleteOutbox>();
        // The hosted service resolves the same outbox singleton, so the background run and the
        // services that inject it work on one instance.
        services.AddHostedService(provider => provider.GetRequiredService<FirebirdSoftDeleteOutbox>());
    }

    /// <summary>
    /// The caller's bearer token must carry the permission for exactly this store: a local Store
    /// User session, or online the cloud's answer (see ManagementAuthorizationService).
    /// </summary>
    private static Task<IResult?> RequireStorePermission(HttpRequest request, string organizationId, string storeId, string permission)
        => AuthorizeAsync(request, "This store maintenance permission is not allowed.", (authorization, token, cancellationToken) =>
            authorization.CanAccessReplicaEntityAsync(token, organizationId, storeId, permission, cancellationToken));

    /// <summary>
    /// Works like RequireStorePermission but asks about a whole set of permissions; one refusal
    /// message covers the entire set.
    /// </summary>
    private static Task<IResult?> RequireStorePermissions(HttpRequest request, string organizationId, string storeId, IReadOnlyCollection<string> permissions)
        => AuthorizeAsync(request, "One or more dashboard permissions are not allowed.", (authorization, token, cancellationToken) =>
            authorization.CanAccessReplicaEntitiesAsync(token, organizationId, storeId, permissions, cancellationToken));

    /// <summary>
    /// A null result means allowed. The token check comes first, so a request without a token gets
    /// 401 before any service is resolved or any online call is made.
    /// </summary>
    private static async Task<IResult?> AuthorizeAsync(HttpRequest request, string refusal,
        Func<ManagementAuthorizationService, string, CancellationToken, Task<bool>> allowed)
    {
        var token = OblaRo.ProductEdge.Program.BearerToken(request);
        if (token.Length == 0)
            return Results.Json(new { Message = "Product Edge authentication is required." }, statusCode: StatusCodes.Status401Unauthorized);
        try
        {
            // The authorization service comes from the request's own services, and RequestAborted
            // cancels the check if the client goes away.
            return await allowed(request.HttpContext.RequestServices.GetRequiredService<ManagementAuthorizationService>(), token, request.HttpContext.RequestAborted)
                ? null
                : Results.Json(new { Message = refusal }, statusCode: StatusCodes.Status403Forbidden);
        }
        catch (HttpRequestException exception)
        {
            // An HttpRequestException means the online check failed. It is logged to the local
            // store and answered with 503, pointing the user to a local Store User. Any other
            // exception type propagates.
            await localConsoleStore.Database.WriteLogAsync("error", "authorization", exception.Message, null);
            return Results.Json(new { Message = "Online authorization is temporarily unavailable. Use an authorized local Store User while offline." },
                statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (InvalidOperationException)
        {
            // GetRequiredService throws InvalidOperationException when the authorization service
            // is not registered; that case, and any InvalidOperationException from the check
            // itself, becomes 503 without a log entry.
            return Results.Json(new { Message = "Product Edge authorization is not configured." }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>The Firebird routes wait until this Product Edge's system setup (its store and Firebird link) is completed.</summary>
    private static async Task<IResult?> RequireFirebirdReady()
        => await localConsoleStore.Database.IsInitialSystemSetupCompletedAsync()
            ? null
            : Results.Json(new { Message = "Complete the Product Edge system setup before using Firebird." }, statusCode: StatusCodes.Status409Conflict);

    /// <summary>Customer, inventory or manager report permission: P1's twin decides.</summary>
    private static string ManagerReportPermission(string reportKey) => OblaRo.ProductEdge.Program.AccountingReportActionForKey(reportKey);

    /// <summary>
    /// A missing query value gives an empty string here, not null, so the permission check receives
    /// an empty id.
    /// </summary>
    private static string OrganizationId(HttpRequest request) => request.Query["organizationId"].ToString();

    private static string StoreId(HttpRequest request) => request.Query["storeId"].ToString();

    /// <summary>
    /// A back-office user allowed to edit items gets a player grant for the store, with which the
    /// player previews the menu before it is published.
    /// </summary>
    private static async Task<IResult> IssueAdministrativeGrant(HttpRequest request, DigitalMenuPlayerAccess access, string menuId)
    {
        var organizationId = OrganizationId(request);
        var storeId = StoreId(request);
        // The permission is checked against the query's organization and store, and a non-null
        // guard result is returned unchanged.
        if (await RequireStorePermission(request, organizationId, storeId, "inventory.items") is { } refused) return refused;
        // The grant is created only after the permission passes; the response echoes menuId beside
        // the grant.
        return Results.Ok(new { menuId, grant = await access.Create(organizationId, storeId, request.HttpContext.RequestAborted) });
    }

    /// <summary>As DigitalMenuPhotos names the picture types: ".jpg" is image/jpeg, the others image/&lt;extension&gt;.</summary>
    private static string MediaContentType(string extension)
        => extension.ToLowerInvariant() switch { ".jpg" or ".jpeg" => "image/jpeg", ".png" or ".webp" => "image/" + extension[1..].ToLowerInvariant(), _ => "application/octet-stream" };

    /// <summary>
    /// Executes a guard's IResult directly on the context, for code paths that write a response
    /// instead of returning one.
    /// </summary>
    private static Task WriteProblem(HttpContext context, IResult result) => result.ExecuteAsync(context);
}
