/*
 * Hosts the local console's HTTP API on ProductEdgeDefaults.LocalBaseUrl. Startup builds the
 * shared local store and digital-menu access objects, registers services, CORS and named
 * rate-limit policies, then runs the schema initialisation before any route is served. Every
 * request passes CORS, a console-token gate (skipped only under /api/digital-menu/player), the
 * rate limiter and a nosniff header, in that order. Routes then either serve the menu player,
 * forward to DigitalProductEdgeApi, expose the diagnostic log, or run Firebird-backed store
 * services; most of the latter check a store permission, then Firebird readiness, then call the
 * service and map InvalidOperationException to 400.
 */
using System.Text;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Http.HttpResults;
using OblaRo.ProductEdge;

var builder = WebApplication.CreateBuilder(args);
var minimumClientVersion = builder.Configuration[ProductEdgeDefaults.MinimumClientVersionKey]
    ?? Environment.GetEnvironmentVariable(ProductEdgeDefaults.MinimumClientVersionEnvironmentName)
    ?? ProductEdgeDefaults.DefaultMinimumClientVersion;
// SpecialFolderOption.Create makes the local application data folder if it is missing, so the
// edge.db path below points into a folder that exists.
var localAppData = Environment.GetFolderPath(
    Environment.SpecialFolder.LocalApplicationData,
    Environment.SpecialFolderOption.Create);
var receiptPrinterSession = new ReceiptPrinterSession();
var cashDrawerSession = new CashDrawerSession();
var receiptPhysicalQueueStore = new ReceiptPhysicalQueueStore();
var receiptBackupStore = new ReceiptBackupStore();
var receiptRecallSessions = new ReceiptRecallSessions();
var reportPhysicalQueueStore = new ReportPhysicalQueueStore();
var rawHardwareSession = new RawHardwareSession();
var printTemplateStore = new PrintTemplateStore(builder.Environment.ContentRootPath);
var printerService = new WindowsPrinterService();
// The local store's SQLite-style file lives per Windows user under the local application data
// folder; its OperationalPath later feeds EdgeDatabase, so both share one store location.
var localStore = new EdgeLocalStore(
    Path.Combine(localAppData, "OblaRo", "ProductEdge", "edge.db"),
    builder.Environment.ContentRootPath);
// Public player sessions last for the configured number of minutes, defaulting to 360 (six hours)
// when OblaRo:DigitalMenu:PublicSessionMinutes is absent.
var digitalMenuPlayerAccess = new DigitalMenuPlayerAccess(
    localStore,
    builder.Environment.ContentRootPath,
    TimeSpan.FromMinutes(builder.Configuration.GetValue(
        "OblaRo:DigitalMenu:PublicSessionMinutes", 360)));
// Redirects are refused so a fetched icon URL cannot bounce the request to another host; the 8
// second connect timeout bounds a dead host, and the 5 minute pooled lifetime recycles connections
// so DNS changes are picked up.
var menuBuilderIconHttp = new HttpClient(new SocketsHttpHandler
{
    AllowAutoRedirect = false,
    ConnectTimeout = TimeSpan.FromSeconds(8),
    PooledConnectionLifetime = TimeSpan.FromMinutes(5)
});
menuBuilderIconHttp.DefaultRequestHeaders.UserAgent.ParseAdd("OblaRo-MenuBuilder/1.0");
// Registered as a singleton so every consumer shares this one client and its connection pool.
builder.Services.AddSingleton(menuBuilderIconHttp);
builder.Services.Configure<RouteOptions>(options => options.LowercaseUrls = true);
// Origins are decided per request by LocalOriginPolicy.IsAllowed; only the listed headers and
// verbs pass preflight. The CORS middleware answers preflight OPTIONS requests itself, so they
// never reach the token check below.
builder.Services.AddCors(options => options.AddDefaultPolicy(policy =>
    policy.SetIsOriginAllowed(LocalOriginPolicy.IsAllowed)
        .WithHeaders("Authorization", "Content-Type", "X-ProductEdge-Header")
        .WithMethods("GET", "POST", "PUT", "DELETE")));
// When the test switch is exactly "1", the hardware-backed session and printer service are
// replaced with versions whose delegate throws. This must run before AddLocalConsoleServices,
// because printerService is handed to it by value on the next line.
if (Environment.GetEnvironmentVariable("OBLARO_EDGE_TEST_SERVICES") == "1")
{
    Action unavailable = () => throw new InvalidOperationException(
        "Production hardware service was not replaced by the test host.");
    receiptPrinterSession = new ReceiptPrinterSession(_ => unavailable());
    printerService = new WindowsPrinterService(_ => unavailable());
}
AddLocalConsoleServices(builder.Services, localStore, digitalMenuPlayerAccess, printerService);

// Rejected requests get 429; queue limits of zero in each policy mean a request over budget is
// refused at once rather than waiting.
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.OnRejected = static (context, cancellation) =>
    {
        // The Retry-After value is a fixed 60 seconds whatever policy rejected the request.
        context.HttpContext.Response.Headers.RetryAfter = "60";
        return ValueTask.CompletedTask;
    };
    options.AddPolicy(ProductEdgeRateLimits.FixedPolicy, context =>
    {
        // The partition key joins the caller's address bucket and the request path, so each path
        // has its own budget per address; a null remote address is passed to AddressBucket as null
        // and an empty path becomes "-".
        string key = string.Concat(
            ConstantTimeCredentialMatcher.AddressBucket(
                context.Connection.RemoteIpAddress?.ToString()),
            ":path:",
            context.Request.Path.Value ?? "-");
        return RateLimitPartition.GetFixedWindowLimiter(key, _ =>
            new FixedWindowRateLimiterOptions
            {
                PermitLimit = ProductEdgeRateLimits.FixedPermitLimit,
                Window = ProductEdgeRateLimits.Window,
                AutoReplenishment = true,
                QueueLimit = 0,
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst
            });
    });
    options.AddPolicy(ProductEdgeRateLimits.DigitalMenuPublicPolicy, context =>
    {
        // Keyed by address bucket plus a hash of the token query value, so the raw token never
        // appears in the key; a missing token hashes the empty string, putting all token-less
        // callers from one bucket in a shared partition. Each partition gets one permit per 60
        // seconds.
        string key = string.Concat(
            "digital-menu:",
            ConstantTimeCredentialMatcher.AddressBucket(
                context.Connection.RemoteIpAddress?.ToString()),
            ":token:",
            DigitalMenuPlayerAccess.CredentialHash(
                context.Request.Query["token"].FirstOrDefault() ?? ""));
        return RateLimitPartition.GetFixedWindowLimiter(key, _ =>
            new FixedWindowRateLimiterOptions
            {
                PermitLimit = 1,
                Window = TimeSpan.FromSeconds(60),
                AutoReplenishment = true,
                QueueLimit = 0,
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst
            });
    });
    options.AddPolicy(ProductEdgeRateLimits.DigitalMenuPlayerPolicy, context =>
    {
        string key = string.Concat("digital-menu-player:",
            ConstantTimeCredentialMatcher.AddressBucket(
                context.Connection.RemoteIpAddress?.ToString()),
            ":path:", context.Request.Path.Value ?? "-");
        // Sliding window of 100 permits per 60 seconds split into 4 segments of 15 seconds, so
        // permits used in one segment return 60 seconds later instead of all at once at a window
        // edge.
        return RateLimitPartition.GetSlidingWindowLimiter(key, _ => new SlidingWindowRateLimiterOptions
        {
            PermitLimit = 100,
            Window = TimeSpan.FromSeconds(60),
            SegmentsPerWindow = 4,
            AutoReplenishment = true,
            QueueLimit = 0,
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst
        });
    });
    options.AddPolicy(ProductEdgeRateLimits.LogViewerStreamPolicy, context =>
    {
        string key = string.Concat(
            ConstantTimeCredentialMatcher.AddressBucket(
                context.Connection.RemoteIpAddress?.ToString()),
            ":path:",
            context.Request.Path.Value ?? "-");
        // Twelve permits per ProductEdgeRateLimits.Window per address and path, a tighter budget
        // than the 60 allowed for the log viewer's control routes.
        return RateLimitPartition.GetFixedWindowLimiter(key, _ =>
            new FixedWindowRateLimiterOptions
            {
                PermitLimit = 12,
                Window = ProductEdgeRateLimits.Window,
                AutoReplenishment = true,
                QueueLimit = 0,
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst
            });
    });
    options.AddPolicy(ProductEdgeRateLimits.LogViewerControlPolicy, context =>
    {
        string key = string.Concat(
            ConstantTimeCredentialMatcher.AddressBucket(
                context.Connection.RemoteIpAddress?.ToString()),
            ":path:",
            context.Request.Path.Value ?? "-");
        return RateLimitPartition.GetFixedWindowLimiter(key, _ =>
            new FixedWindowRateLimiterOptions
            {
                PermitLimit = 60,
                Window = ProductEdgeRateLimits.Window,
                AutoReplenishment = true,
                QueueLimit = 0,
                QueueProcessingOrder = QueueProcessingOrder.OldestFirst
            });
    });
});

var app = builder.Build();
// The schema is created before app.Run, so no route can touch the local store before its tables
// exist.
await localStore.InitializeSchemaAsync();
var firebirdSnapshots = new FirebirdSnapshotService(localStore);
// Used by Authorize below to read the node's organization and store for direct LAN player
// requests.
var database = new EdgeDatabase(localStore.OperationalPath);

app.UseCors();
app.Use(async (context, next) =>
{
    // constant-time comparison prevents timing-based token guessing; the menu player's routes are
    // public (a display device has no console token) and check its grant or a session themselves
    if (!context.Request.Path.StartsWithSegments("/api/digital-menu/player") &&
        !ConstantTimeCredentialMatcher.MatchesBase64(context.Request.Headers[ProductEdgeDefaults.LocalTokenHeader], EdgeLocalConsole.Token))
    {
        // The 401 is written here and next is not called, so the rate limiter and every route
        // after this point see only token-bearing or player requests.
        await WriteProblem(context, Results.Unauthorized());
        return;
    }
    await next();
});
// Placed after the token gate, so unauthenticated requests are refused before they consume any
// rate-limit permit.
app.UseRateLimiter();

app.Use(async (context, next) =>
{
    // Set before the route runs so every response that reaches this point carries it; 401 and 429
    // responses produced earlier do not.
    context.Response.Headers["X-Content-Type-Options"] = "nosniff";
    await next();
});

app.MapGet("/api/digital-menu/player/c/{deviceCode}", async context =>
{
    // The three headers stop browsers and proxies from caching the player page.
    context.Response.Headers.CacheControl = "no-store, max-age=0";
    context.Response.Headers.Pragma = "no-cache";
    context.Response.Headers.Expires = "0";
    await context.Response.SendFileAsync(Path.Combine(
        AppContext.BaseDirectory, "public-digital-menu-player.html"));
}).RequireRateLimiting(ProductEdgeRateLimits.DigitalMenuPublicPolicy);
// Readiness is checked before the grant, so a not-ready Firebird answers the same way whether or
// not the caller has access.
app.MapGet("/api/digital-menu/player/api/content", async (
    HttpRequest request, DigitalMenuPlayerAccess access,
    FirebirdDigitalMenuService service) =>
{
    IResult? readiness = await RequireFirebirdReady();
    if (readiness is not null) return readiness;
    var ct = request.HttpContext.RequestAborted;
    var grant = await Authorize(request, access);
    if (grant is null) return Results.Unauthorized();
    var menus = await service.ReadAsync(grant.OrganizationId, grant.StoreId, ct);
    // Only active, undeleted menus are listed, and only their id, description and orientation
    // leave the server.
    return Results.Ok(menus
        .Where(m => m.Active && !m.Deleted)
        .Select(m => new { m.Id, m.Description, m.Orientation }));
}).RequireRateLimiting(ProductEdgeRateLimits.DigitalMenuPlayerPolicy);
app.MapGet("/api/digital-menu/player/api/content/{id}", async (
    string id, HttpRequest request, DigitalMenuPlayerAccess access,
    FirebirdDigitalMenuService service) =>
{
    _ = await ProductEdgeEndpoints.RequireSessionAsync(request, localStore);
    var grant = await Authorize(request, access);
    if (grant is null) return Results.Unauthorized();
    var content = await service.ReadPublishedAsync(
        grant.OrganizationId, grant.StoreId, id, request.HttpContext.RequestAborted);
    // A null from ReadPublishedAsync means no published content for that id in the grant's store
    // and becomes 404.
    return content is null ? Results.NotFound() : Results.Ok(content);
}).RequireRateLimiting(ProductEdgeRateLimits.DigitalMenuPlayerPolicy);
app.MapGet("/api/digital-menu/player/media/{mediaId}", async (
    string mediaId, HttpRequest request, DigitalMenuPlayerAccess access,
    DigitalMediaStore media) =>
{
    _ = await ProductEdgeEndpoints.RequireSessionAsync(request, localStore);
    var grant = await Authorize(request, access);
    if (grant is null) return Results.Unauthorized();
    // TryResolve maps the id to a file path; an id it cannot resolve gives 404 before any file is
    // opened.
    if (!media.TryResolve(mediaId, out var path)) return Results.NotFound();
    // The content type comes from the resolved file's extension through MediaContentType, not from
    // the request.
    return Results.File(path, MediaContentType(Path.GetExtension(path)));
}).RequireRateLimiting(ProductEdgeRateLimits.DigitalMenuPlayerPolicy);
app.MapGet("/api/digital-menu/player/preview", (HttpRequest request) =>
    ProductEdgeEndpoints.RequireSessionAsync(request, localStore))
.RequireRateLimiting(ProductEdgeRateLimits.LogViewerStreamPolicy);
app.MapGet("/api/digital-menu/player/api/preview/{menuId}",
    async (string menuId, HttpRequest request, FirebirdDigitalMenuService service) =>
{
    _ = await ProductEdgeEndpoints.RequireSessionAsync(request, localStore);
    // Organization and store come from the request here, unlike the player routes, which take them
    // from a grant.
    var organizationId = OrganizationId(request);
    var storeId = StoreId(request);
    IResult? authorization = await RequireStorePermission(
        request, organizationId, storeId, "inventory.items");
    if (authorization is not null) return authorization;
    // Reads the draft version of the menu, so the preview can show unpublished content.
    var content = await service.ReadDraftAsync(organizationId, storeId, menuId, request.HttpContext.RequestAborted);
    return content is null ? Results.NotFound() : Results.Ok(content);
});
// ContinueWith runs once the session check finishes; an unauthorized result returns that same
// completed task, otherwise a grant is issued for the menu, and Unwrap turns the nested
// Task<Task<IResult>> into a single task.
app.MapPost("/api/digital-menu/player/preview/{menuId}", (
    string menuId, HttpRequest request, DigitalMenuPlayerAccess access) =>
    ProductEdgeEndpoints.RequireSessionAsync(request, localStore).ContinueWith(session =>
        session.Result is UnauthorizedHttpResult ? session : IssueAdministrativeGrant(request, access, menuId)).Unwrap());
app.MapGet("/api/digital-menu/player", async (HttpContext context) =>
    {
        context.Response.Headers.CacheControl = "no-store, max-age=0";
        context.Response.Headers.Pragma = "no-cache";
        context.Response.Headers.Expires = "0";
        context.Response.Headers.XContentTypeOptions = "nosniff";
        context.Response.Headers.XFrameOptions = "DENY";
        // The policy limits page resources to this origin plus inline script and style, allows
        // data: images, forbids framing and form posts, and leaves connections open to any http,
        // https, ws or wss address.
        context.Response.Headers.ContentSecurityPolicy =
            "default-src 'self'; script-src 'unsafe-inline' 'unsafe-eval'; style-src 'unsafe-inline'; " +
            "img-src 'self' data:; media-src 'self'; font-src 'self'; " +
            "connect-src 'self' ws: wss: http: https:; manifest-src 'self'; " +
            "worker-src 'self'; frame-ancestors 'none'; base-uri 'none'; " +
            "form-action 'none'";
        // The HTML is read from disk on each request, so replacing the file changes the page
        // without a restart.
        return Results.Text(
            await File.ReadAllTextAsync(Path.Combine(
                AppContext.BaseDirectory, "public-digital-menu-player.html"),
                Encoding.UTF8),
            "text/html;charset=utf-8",
            Encoding.UTF8,
            StatusCodes.Status200OK);
    })
    .RequireRateLimiting(ProductEdgeRateLimits.FixedPolicy);
string? DigitalMenuMediaUrl(HttpRequest request, string value)
{
    string? id = DigitalMediaStore.ParseMediaUrl(value);
    if (!string.IsNullOrWhiteSpace(id))
        return $"{request.Scheme}://{request.Host}/api/digital-menu/player/media/{Uri.EscapeDataString(id)}?token={Uri.EscapeDataString(request.Query["token"].ToString())}";
    return BackofficeMediaUrl(request, value);
}
static string? BackofficeMediaUrl(HttpRequest request, string value)
{
    if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
        !uri.IsLoopback || uri.Port != 8521 ||
        !uri.AbsolutePath.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase))
        return null;
    var name = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
    if (!Regex.IsMatch(name, "^[a-f0-9]{32}\\.[a-z0-9]{2,5}$"))
        return null;
    return $"{request.Scheme}://{request.Host}/api/digital-menu/player/media/bo-{Path.GetFileNameWithoutExtension(name)}?token={Uri.EscapeDataString(request.Query["token"].ToString())}";
}
app.MapPost("/api/digital-menu/player/pair", async (
    HttpRequest request,
    DigitalMenuPlayerAccess access,
    DigitalProductEdgeApi bridge) =>
{
    try
    {
        // Web defaults make property matching case-insensitive and camelCase; an empty JSON null
        // body yields null and is replaced by a default request.
        var body = await JsonSerializer.DeserializeAsync<DigitalMenuPairRequest>(
            request.Body,
            new JsonSerializerOptions(JsonSerializerDefaults.Web),
            request.HttpContext.RequestAborted);
        var paired = await access.Pair(body ?? new DigitalMenuPairRequest(),
            request.HttpContext.RequestAborted);
        // After pairing, the store's player data is fetched from the bridge and saved locally with
        // the grant and device code, so the paired display has content on hand; a bridge failure
        // surfaces as HttpRequestException after the pair has already been recorded.
        byte[] payload = await bridge.GetBytes(
            "/api/digital-menu/player/replicate",
            paired.Grant.OrganizationId, paired.Grant.StoreId,
            request.HttpContext.RequestAborted);
        using var document = JsonDocument.Parse(payload);
        DigitalMenuPlayerReplicationStore.Save(
            document.RootElement, paired.Grant, paired.Player.DeviceCode);
        return Results.Ok(paired);
    }
    catch (HttpRequestException ex)
    {
        // The bridge's HTTP status is passed through when known, otherwise 502 Bad Gateway.
        return Results.Problem(ex.Message,
            statusCode: (int)(ex.StatusCode ?? HttpStatusCode.BadGateway));
    }
}).RequireRateLimiting(ProductEdgeRateLimits.DigitalMenuPublicPolicy);
// The request body is forwarded unchanged to the bridge's icon search path and its JSON reply is
// returned through ProductEdgeEndpoints.Handle.
app.MapPost("/api/products/menu-builder-icon-search",
    (DigitalProductEdgeApi bridge) => ProductEdgeEndpoints.Handle<JsonElement>(
        async () => await bridge.Forward(
            HttpMethod.Post,
            "/api/products/menu-builder-icon-search")));
app.MapGet("/api/side-kitchens", (DigitalProductEdgeApi bridge) =>
    bridge.GetJson("/api/side-kitchens"));
app.MapGet("/api/side-kitchens/{id}", (DigitalProductEdgeApi bridge, string id) =>
    bridge.GetJson($"/api/side-kitchens/{Uri.EscapeDataString(id)}"));
app.MapPost("/api/side-kitchens", (DigitalProductEdgeApi bridge) =>
    bridge.ForwardJson(HttpMethod.Post, "/api/side-kitchens"));
app.MapPut("/api/side-kitchens/{id}", (DigitalProductEdgeApi bridge, string id) =>
    bridge.ForwardJson(HttpMethod.Put,
        $"/api/side-kitchens/{Uri.EscapeDataString(id)}"));
app.MapDelete("/api/side-kitchens/{id}", (DigitalProductEdgeApi bridge, string id) =>
    bridge.ForwardJson(HttpMethod.Delete,
        $"/api/side-kitchens/{Uri.EscapeDataString(id)}"));
// The browser resends the last received event id as Last-Event-ID when an event stream reconnects;
// a numeric value becomes the cursor handed to StreamAsync, and a missing or non-numeric header
// passes null.
app.MapGet("/api/observable/log-viewer/stream",
    (HttpRequest request, DiagnosticLog log, CancellationToken ct) =>
        ProductEdgeEndpoints.RequireSessionAsync(request, localStore).ContinueWith(session =>
        session.Result is UnauthorizedHttpResult ? session.Result : Results.Stream(writer => log.StreamAsync(
            request.Headers.TryGetValue("Last-Event-ID", out var header)
                && int.TryParse(header, out var cursor) ? cursor : null,
                writer, ct), "text/event-stream")))
    .RequireRateLimiting(ProductEdgeRateLimits.LogViewerStreamPolicy);
app.MapGet("/api/observable/log-viewer/history",
    (HttpRequest request, DiagnosticLog log) =>
        ProductEdgeEndpoints.RequireSessionAsync(request, localStore).ContinueWith(session =>
            session.Result is UnauthorizedHttpResult ? session.Result : Results.Json(
                log.History(request.Query["from"].FirstOrDefault(),
                    request.Query["type"].FirstOrDefault(),
                    request.Query["minimumLevel"].FirstOrDefault()),
                AppJsonContext.Default.LogHistoryResult)))
    .RequireRateLimiting(ProductEdgeRateLimits.LogViewerControlPolicy);
app.MapGet("/api/observable/log-viewer/diagnostics",
    (HttpRequest request, DiagnosticPerformanceLog performance,
     EventForwarder forwarder, RealtimeBridge radar) =>
        ProductEdgeEndpoints.RequireSessionAsync(request, localStore).ContinueWith(session =>
            session.Result is UnauthorizedHttpResult ? session.Result : Results.Json(
                LogViewerDiagnosticsReport.Create(performance, forwarder, radar),
                AppJsonContext.Default.LogViewerDiagnosticsReport)))
    .RequireRateLimiting(ProductEdgeRateLimits.LogViewerControlPolicy);
// Local sign-in to this console's store (LocalSignInRoutes).
app.MapLocalSignIn("/api/local-auth");
app.MapPost("/api/observable/log-viewer/logout", (HttpRequest request) =>
    ProductEdgeEndpoints.FenceLogViewerLogout(request, localStore));
// Resolved once at startup; GetRequiredService throws here if the writer is not registered, so a
// missing registration stops the host before it serves requests.
var legacyLogServer = app.Services.GetRequiredService<LegacyLogServerWriter>();
app.MapDelete("/api/firebird/stock-documents/{kind}/{documentNumber:int}",
    async (HttpRequest request, string organizationId, string storeId,
           string kind, int documentNumber,
           [Microsoft.AspNetCore.Mvc.FromBody] FirebirdStockDocumentDeleteRequest input,
           FirebirdStockDocumentService service) =>
    {
        // The route kind picks the permission: "receiving_return" needs
        // purchasing.return_to_vendor and "receiving" needs purchasing.manual_receiving; any other
        // kind is rejected with 400 before permissions or Firebird are checked.
        var code = kind == "receiving_return"
            ? "purchasing.return_to_vendor"
            : kind == "receiving"
                ? "purchasing.manual_receiving"
                : null;
        if (code is null)
            return Results.BadRequest(
                new { error = "Choose receiving or return stock document type." });
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, code);
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        await service.DeleteAsync(organizationId, storeId, kind,
            documentNumber, input, request.HttpContext.RequestAborted);
        return Results.NoContent();
    });
// Shared by the four clock-time routes below, so reading employees, reading rows, editing and
// creating all need the same permission.
const string ClockEditPermission = "timeclock.edit_clock_time";
app.MapGet("/api/firebird/clock-times/employees",
    async (HttpRequest request, string organizationId, string storeId,
           FirebirdClockTimeService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, ClockEditPermission);
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        var employees = await service.ReadEmployeesAsync(
            organizationId, storeId, request.HttpContext.RequestAborted);
        return Results.Ok(employees);
    });
app.MapGet("/api/firebird/clock-times",
    async (HttpRequest request, string organizationId, string storeId,
           int employeeId, DateOnly dateFrom, DateOnly dateTo,
           string dateField, FirebirdClockTimeService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, ClockEditPermission);
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        var rows = await service.ReadAsync(organizationId, storeId, employeeId,
            dateFrom, dateTo, dateField, request.HttpContext.RequestAborted);
        return Results.Ok(rows);
    });
// PUT saves an existing clock record and POST below creates one; both use the same document shape
// and permission.
app.MapPut("/api/firebird/clock-times",
    async (HttpRequest request, string organizationId, string storeId,
           FirebirdClockTimeDocument input, FirebirdClockTimeService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, ClockEditPermission);
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        var saved = await service.SaveAsync(organizationId, storeId, input,
            request.HttpContext.RequestAborted);
        return Results.Ok(saved);
    });
app.MapPost("/api/firebird/clock-times",
    async (HttpRequest request, string organizationId, string storeId,
           FirebirdClockTimeDocument input, FirebirdClockTimeService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, ClockEditPermission);
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        var saved = await service.CreateAsync(organizationId, storeId, input,
            request.HttpContext.RequestAborted);
        return Results.Ok(saved);
    });
app.MapGet("/api/firebird/clock-reports",
    async (HttpRequest request, string organizationId, string storeId,
           DateOnly dateFrom, DateOnly dateTo,
           FirebirdClockReportService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, "timeclock.report_clock_in_out");
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        var report = await service.ReadAsync(organizationId, storeId,
            dateFrom, dateTo, request.HttpContext.RequestAborted);
        return Results.Ok(report);
    });
app.MapGet("/api/firebird/clock-reports/pdf",
    async (HttpRequest request, string organizationId, string storeId,
           DateOnly dateFrom, DateOnly dateTo,
           FirebirdClockReportService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, "timeclock.report_clock_in_out");
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        try
        {
            var pdf = await service.CreatePdfAsync(organizationId, storeId,
                dateFrom, dateTo, request.HttpContext.RequestAborted);
            return Results.File(pdf.Content, "application/pdf", pdf.FileName);
        }
        catch (InvalidOperationException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
    });
app.MapPost("/api/firebird/clock-reports/print",
    async (HttpRequest request, string organizationId, string storeId,
           FirebirdClockReportPrintRequest input,
           FirebirdClockReportService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, "timeclock.report_clock_in_out");
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        try
        {
            var result = await service.PrintAsync(organizationId, storeId,
                input.DateFrom, input.DateTo, request.HttpContext.RequestAborted);
            return Results.Ok(result);
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
    });
app.MapGet("/api/firebird/custom-reports/fields",
    async (HttpRequest request, string organizationId, string storeId,
           string source, FirebirdCustomReportService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, "reports.custom");
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        try
        {
            var fields = await service.FieldsAsync(
                organizationId, storeId, source,
                request.HttpContext.RequestAborted);
            return Results.Ok(fields);
        }
        catch (Exception ex)
        {
            // CustomReportFailure keeps InvalidOperationException messages as 400 and hides every
            // other failure behind a generic 500.
            return CustomReportFailure(ex);
        }
    });
app.MapGet("/api/firebird/custom-reports",
    async (HttpRequest request, string organizationId, string storeId,
           FirebirdCustomReportService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, "reports.custom");
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        try
        {
            var reports = await service.ListAsync(organizationId, storeId,
                request.HttpContext.RequestAborted);
            return Results.Ok(reports);
        }
        catch (Exception ex)
        {
            return CustomReportFailure(ex);
        }
    });
app.MapPost("/api/firebird/custom-reports",
    async (HttpRequest request, string organizationId, string storeId,
           CustomReportDefinition input,
           FirebirdCustomReportService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, "reports.custom");
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        try
        {
            var saved = await service.SaveAsync(organizationId, storeId,
                input, request.HttpContext.RequestAborted);
            return Results.Ok(saved);
        }
        catch (Exception ex)
        {
            return CustomReportFailure(ex);
        }
    });
app.MapPost("/api/firebird/custom-reports/preview",
    async (HttpRequest request, string organizationId, string storeId,
           CustomReportDefinition input,
           FirebirdCustomReportService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, "reports.custom");
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        try
        {
            var result = await service.PreviewAsync(
                organizationId, storeId, input,
                request.HttpContext.RequestAborted);
            return Results.Ok(result);
        }
        catch (Exception ex)
        {
            return CustomReportFailure(ex);
        }
    });
app.MapGet("/api/firebird/reports/{reportKey}/filters",
    async (HttpRequest request, string organizationId, string storeId,
           string reportKey, FirebirdManagerReportService service) =>
    {
        // ManagerReportPermission maps the report key to the permission code needed for it.
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, ManagerReportPermission(reportKey ?? ""));
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        try
        {
            var filters = await service.ReadFiltersAsync(
                organizationId, storeId, reportKey ?? "",
                request.HttpContext.RequestAborted);
            return Results.Ok(filters);
        }
        catch (InvalidOperationException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
    });
app.MapGet("/api/firebird/reports/{reportKey}/references",
    async (HttpRequest request, string organizationId, string storeId,
           string reportKey, string kind, string query, int? limit,
           FirebirdManagerReportService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, ManagerReportPermission(reportKey));
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        try
        {
            // The result count is clamped to 1 through 50: no limit gives 30, 0 gives 1, and 200
            // gives 50.
            var rows = await service.SearchReferencesAsync(
                organizationId, storeId, reportKey, kind, query,
                Math.Clamp(limit ?? 30, 1, 50),
                request.HttpContext.RequestAborted);
            return Results.Ok(rows);
        }
        catch (InvalidOperationException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
    });
app.MapGet("/api/firebird/administrative-dashboard",
    async (HttpRequest request, string organizationId, string storeId,
           DateOnly dateFrom, DateOnly dateTo, string widgets,
           FirebirdManagerReportService service,
           FirebirdStoreSetupService storeSetup) =>
    {
        // Readiness is checked before permissions here, because the required permissions come from
        // the selected widgets and those are parsed inside the try block.
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        try
        {
            // Each normalized widget maps to its own permission through
            // DashboardWidgetPermissions, and RequireStorePermissions checks the whole set for the
            // store.
            var selected = FirebirdManagerReportService.NormalizeDashboardWidgets(widgets);
            string[] required = selected
                .Select(widget => FirebirdManagerReportService.DashboardWidgetPermissions[widget])
                .ToArray();
            IResult? authorizationFailure = await RequireStorePermissions(
                request, organizationId, storeId, required);
            if (authorizationFailure is not null) return authorizationFailure;
            FirebirdStoreSetupDocument setup = await storeSetup.ReadAsync(
                organizationId, storeId, request.HttpContext.RequestAborted);
            // A DISABLEDAC store setting that converts to any nonzero number blocks the dashboard
            // with 403; a value of 0 or a missing key lets it through. For example "1" converts to
            // 1 and blocks.
            if (setup.Values.TryGetValue("DISABLEDAC", out object? disabled) &&
                Convert.ToDecimal(disabled, CultureInfo.InvariantCulture) != 0)
                return Results.Json(new { error = "Dashboard access is disabled in Store Setup." },
                    statusCode: StatusCodes.Status403Forbidden);
            var dashboard = await service.ReadAdministrativeDashboardAsync(
                organizationId, storeId, dateFrom, dateTo, selected,
                request.HttpContext.RequestAborted);
            return Results.Ok(dashboard);
        }
        catch (InvalidOperationException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
    });
app.MapGet("/api/firebird/reports/{reportKey}",
    async (HttpRequest request, string organizationId, string storeId,
           string reportKey, DateOnly dateFrom, DateOnly dateTo,
           int? cashierId, int? vendorId, int? station, string? variant,
           int? customerId, int? receiptNumber, int? departmentId,
           int? sectionId, int? categoryId, int? divisionId, int? itemId,
           bool? inStockOnly, int? maximumRecords, int? adjustmentAccount,
           FirebirdManagerReportService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, ManagerReportPermission(reportKey));
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        try
        {
            // The boolean after maximumRecords is false here and in the PDF path, and true only in
            // the xlsx path below.
            var report = await service.ReadAsync(
                organizationId, storeId, reportKey,
                new FirebirdManagerReportCriteria(
                    dateFrom, dateTo, cashierId, vendorId, station, variant, customerId,
                    receiptNumber, departmentId, sectionId, categoryId, divisionId,
                    itemId, inStockOnly ?? false, maximumRecords, false,
                    adjustmentAccount),
                request.HttpContext.RequestAborted);
            return Results.Ok(report);
        }
        catch (InvalidOperationException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
    });
app.MapGet("/api/firebird/reports/{reportKey}/pdf",
    async (HttpRequest request, string organizationId, string storeId,
           string reportKey, string? fileFormat,
           DateOnly dateFrom, DateOnly dateTo,
           int? cashierId, int? vendorId, int? station, string? variant,
           int? customerId, int? receiptNumber, int? departmentId,
           int? sectionId, int? categoryId, int? divisionId, int? itemId,
           bool? inStockOnly, int? maximumRecords, int? adjustmentAccount,
           FirebirdManagerReportService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, ManagerReportPermission(reportKey));
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        try
        {
            // The match is exact and case-sensitive, so only "xlsx" returns a workbook; null,
            // "XLSX" or any other value falls through to the PDF.
            if (fileFormat == "xlsx")
            {
                var report = await service.ReadAsync(
                    organizationId, storeId, reportKey,
                    new FirebirdManagerReportCriteria(
                        dateFrom, dateTo, cashierId, vendorId, station, variant, customerId,
                        receiptNumber, departmentId, sectionId, categoryId, divisionId,
                        itemId, inStockOnly ?? false, maximumRecords, true,
                        adjustmentAccount),
                    request.HttpContext.RequestAborted);
                var workbook = ManagerReportExcel.Create(report);
                // The file name uses the key returned in the report and both dates formatted as
                // yyyyMMdd, for example OblaRo-{key}-{from}-{to}.xlsx.
                return Results.File(workbook,
                    "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
                    $"OblaRo-{report.Key}-{dateFrom:yyyyMMdd}-{dateTo:yyyyMMdd}.xlsx");
            }
            var pdf = await service.CreatePdfAsync(
                organizationId, storeId, reportKey,
                new FirebirdManagerReportCriteria(
                    dateFrom, dateTo, cashierId, vendorId, station, variant, customerId,
                    receiptNumber, departmentId, sectionId, categoryId, divisionId,
                    itemId, inStockOnly ?? false, maximumRecords, false,
                    adjustmentAccount),
                request.HttpContext.RequestAborted);
            return Results.File(pdf.Content, "application/pdf", pdf.FileName);
        }
        catch (InvalidOperationException ex)
        {
            return Results.BadRequest(new { error = ex.Message });
        }
    });
app.MapGet("/api/firebird/stations",
    async (HttpRequest request, string organizationId, string storeId,
           FirebirdStationService service) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, "management.stations");
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        return Results.Ok(await service.ReadAsync(organizationId, storeId,
            request.HttpContext.RequestAborted));
    });
app.MapPost("/api/firebird/archive",
    async (HttpRequest request, string organizationId, string storeId,
           FirebirdArchiveRequest input, FirebirdStationService service,
           FirebirdSoftDeleteOutbox outbox) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, "management.stations");
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        // Log server availability is awaited before archiving, so if it throws, nothing is
        // archived.
        await legacyLogServer.RequireAvailableAsync(
            organizationId, storeId, request.HttpContext.RequestAborted);
        await service.ArchiveAsync(organizationId, storeId, input,
            request.HttpContext.RequestAborted);
        // After the archive, queued soft-delete entries for the store are flushed; the result is
        // returned as logSynchronized so the caller can see whether the log caught up.
        var logSynchronized = await outbox.FlushAsync(organizationId, storeId,
            request.HttpContext.RequestAborted);
        return Results.Ok(new { archived = true, logSynchronized });
    });
app.MapPost("/api/firebird/digital-menu/player-access",
    async (HttpRequest request, string organizationId, string storeId,
           DigitalMenuPlayerAccess access) =>
    {
        // Issuing player access needs inventory.items and a ready Firebird; listing and revoking
        // below check the same permission but not readiness.
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, "inventory.items");
        if (authorization is not null) return authorization;
        IResult? readiness = await RequireFirebirdReady();
        if (readiness is not null) return readiness;
        var issued = await access.Create(organizationId, storeId,
            request.HttpContext.RequestAborted);
        return Results.Ok(issued);
    });
app.MapGet("/api/firebird/digital-menu/player-access",
    async (HttpRequest request, string organizationId, string storeId,
           DigitalMenuPlayerAccess access) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, "inventory.items");
        if (authorization is not null) return authorization;
        var devices = await access.List(organizationId, storeId,
            request.HttpContext.RequestAborted);
        return Results.Ok(devices);
    });
app.MapDelete("/api/firebird/digital-menu/player-access/{id}",
    async (HttpRequest request, string organizationId, string storeId,
           string id, DigitalMenuPlayerAccess access) =>
    {
        IResult? authorization = await RequireStorePermission(
            request, organizationId, storeId, "inventory.items");
        if (authorization is not null) return authorization;
        var revoked = await access.Revoke(organizationId, storeId, id,
            request.HttpContext.RequestAborted);
        // Revoke returns false when no matching device exists for that store, which becomes 404.
        return revoked ? Results.NoContent() : Results.NotFound();
    });
// A request carrying an Authorization header is decided only by access.Authorize and never falls
// back to the LAN path. Without the header, only requests that IsDirectLan accepts get a grant,
// built from the node's configured organization and store and stamped with the current UTC time; a
// blank organization or store id gives null, which callers turn into 401.
async Task<DigitalMenuPlayerAccess.Grant?> Authorize(
    HttpRequest request, DigitalMenuPlayerAccess access)
{
    if (request.Headers.ContainsKey("Authorization"))
        return await access.Authorize(request.Headers.Authorization.ToString(),
            request.HttpContext.RequestAborted);
    if (!DigitalMenuPlayerAccess.IsDirectLan(request)) return null;
    var node = await database.GetSystemNodeConfigurationAsync();
    if (string.IsNullOrWhiteSpace(node.OrganizationId) ||
        string.IsNullOrWhiteSpace(node.StoreId)) return null;
    return new DigitalMenuPlayerAccess.Grant(node.OrganizationId, node.StoreId, DateTime.UtcNow);
}

// An InvalidOperationException keeps its message in a 400; any other exception returns a fixed 500
// message so query details are not sent to the client.
static IResult CustomReportFailure(Exception ex)
{
    if (ex is InvalidOperationException)
        return Results.BadRequest(new { error = ex.Message });
    return Results.Json(new { error = "Report query failed without changing Firebird data." },
        statusCode: StatusCodes.Status500InternalServerError);
}
// Blocks until the host shuts down, listening only on the configured local base URL.
app.Run(ProductEdgeDefaults.LocalBaseUrl);
