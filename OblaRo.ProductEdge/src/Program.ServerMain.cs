/*
 * Builds and runs the Product Edge web host on loopback. It loads EdgeOptions, creates the data
 * folders, and registers the Firebird-backed POS catalog services, the sync workers and the
 * authorization services, then sets Kestrel limits, CORS and a per-caller rate limit. A request
 * passes, in order, the private-network header step, CORS, the origin gate that adds security
 * headers, the exception mapper and the rate limiter before it reaches an endpoint. Setup
 * endpoints stack a local-administrator check, the primary-role gate and, once initial setup is
 * complete, a check that the route's store matches this node's assignment. The helper functions at
 * the end return null to let a request through, or an IResult that answers it instead.
 */
using System.ComponentModel.DataAnnotations;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.RateLimiting;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.ProductEdge;
using OblaRo.PrinterDiscovery;
using OblaRo.KitchenHub;
using ExcelDataReader;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.AspNetCore.DataProtection;
using System.IO.Compression;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Options;
using SkiaSharp;

// The data, outbox and photos folders are created before any service is constructed, so later
// writes can assume they exist.
var options = EdgeOptions.Load();
var directory = Path.GetDirectoryName(options.DatabasePath)!;
// CreateDirectory does nothing when the folder already exists, so restarts reuse the same folders
// and keep their files.
Directory.CreateDirectory(directory);
Directory.CreateDirectory(Path.Combine(directory, "outbox"));
Directory.CreateDirectory(Path.Combine(directory, "photos"));

// The variable is read only once, here, so a changed value takes effect only after a restart.
var allowedPairings = EdgePairingPolicy.Parse(
    Environment.GetEnvironmentVariable("PRODUCTEDGE_KITCHENHUB_ALLOWED_PAIRINGS"));
// The content root is the executable's folder rather than the working directory, which for a
// Windows service is usually the system folder, so relative content paths resolve next to the
// installed files.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ApplicationName = typeof(Program).Assembly.GetName().Name,
    ContentRootPath = AppContext.BaseDirectory,
});
// When the process is not started by the Windows service manager, UseWindowsService leaves the
// host running as a console app, so the same build also runs interactively.
builder.Host.UseWindowsService(configure: service =>
{
    service.ServiceName = ProductInformation.WindowsServiceName;
});
// Drops build metadata after '+', so "1.4.2+a1b2c3" becomes "1.4.2". If no informational version
// is present, the assembly version is used, then "0.0.0".
var appVersion = typeof(Program).Assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
    .OfType<AssemblyInformationalVersionAttribute>()
    .Select(attribute => attribute.InformationalVersion.Split('+')[0])
    .FirstOrDefault(version => version.Length > 0)
    ?? typeof(Program).Assembly.GetName().Version?.ToString()
    ?? "0.0.0";
// Registers IHttpClientFactory, which the NmiSetup factory below uses to create its named client.
builder.Services.AddHttpClient();
// The same EdgeOptions object is also exposed as IOptions<EdgeOptions> on the next line, so both
// forms see one instance.
builder.Services.AddSingleton(options);
// Every service that takes IOptions<EdgeOptions> gets these loaded options.
builder.Services.AddSingleton(Options.Create(options));
// P1's key ring, which every program shares.
builder.Services.AddProductEdgeKeyRing();
builder.Services.AddHttpClient<SupabaseSyncClient>();
// NmiSetup serializes its saves with one gate, so its typed client is kept as one instance.
builder.Services.AddHttpClient<NmiSetup>();
// The container resolves the last registration of a type, so this singleton replaces the transient
// NmiSetup that AddHttpClient<NmiSetup> adds. The client name nameof(NmiSetup) is the type name
// that the typed registration uses, so its client settings still apply. ActivatorUtilities fills
// NmiSetup's other constructor parameters from the container.
builder.Services.AddSingleton(services => ActivatorUtilities.CreateInstance<NmiSetup>(
    services, services.GetRequiredService<IHttpClientFactory>().CreateClient(nameof(NmiSetup))));
builder.Services.AddSingleton<ManagementAuthorizationService>();
// One EdgeDatabase instance serves both the endpoints below, through the database variable, and
// every service that injects it.
builder.Services.AddSingleton<EdgeDatabase>();
// Left out: the HUD, status stream and POS-bridge session store; nothing in P5 uses them.
// builder.Services.AddSingleton<NovelViziHudController>();
// builder.Services.AddSingleton<StatusStreamService>();
// builder.Services.AddSingleton<IEdgeStatusPublisher, StatusStreamPublisher>();
// The bridge token is normalized before the session store takes ownership of it.
// builder.Services.AddSingleton(new CookieSessionStore(
//     NormalizeSecret(Environment.GetEnvironmentVariable("POS_BRIDGE_TOKEN")),
//     options.DatabasePath,
//     Path.Combine(directory, options.SessionFileName)));
builder.Services.AddSingleton(new KitchenHubLinkPolicy(
    options.KitchenHubAllowedOrigins,
    ["manager.kitchenhub.app", "api.kitchenhub.app"]));
builder.Services.AddSingleton<IParentPhotoPublisher, CloudflareProductPhotos>();
builder.Services.AddSingleton<FirebirdConnectionProfileStore>();
builder.Services.AddSingleton<IFirebirdEmployeeGateway, FirebirdEmployeeGateway>();
// The resolver is created directly so that the endpoints use this variable, while the container
// hands the very same instance to any service that injects it.
var legacyPathResolver = new LegacyFirebirdPathResolver();
builder.Services.AddSingleton(legacyPathResolver);
builder.Services.AddSingleton<LocalFirebirdServerSetupService>();
builder.Services.AddSingleton<FirebirdEmployeeAuthenticationService>();
builder.Services.AddSingleton<FirebirdDepartmentPreviewService>();
builder.Services.AddSingleton<IItemPhotoUrlStore, FirebirdItemPhotoUrlStore>();
builder.Services.AddSingleton<IKitchenHubItemPhotoUrlStore, FirebirdKitchenHubPhotoUrlStore>();
builder.Services.AddSingleton<IKitchenHubMenuSource, ProductEdgeKitchenHubMenuSource>();
builder.Services.AddSingleton<IOnlineItemPhotoUrlStore, FirebirdOnlineItemPhotoUrlStore>();
builder.Services.AddSingleton<LocalPelravelDatFileBrowser>();
builder.Services.AddSingleton<LegacyPelravelDatParser>();
builder.Services.AddSingleton<LegacyLogServerWriter>();
builder.Services.AddSingleton<IFirebirdSchemaAnalyzer, FirebirdSchemaAnalyzer>();
builder.Services.AddSingleton<VerifiedFirebirdSnapshotService>();
builder.Services.AddSingleton<FirebirdDepartmentPreviewRepository>();
builder.Services.AddSingleton<FirebirdDepartmentWriteBackService>();

// A non-empty AllowedOrigins section replaces the defaults entirely. The same array drives the
// CORS policy, the origin gate and the KitchenHub link policy.
var (allowedOrigins, allowedOriginSet) = builder.Configuration
    .GetSection("AllowedOrigins")
    .Get<string[]>() is { Length: > 0 } configuredOrigins
    ? ProductEdgeOriginPolicy.ValidateNormalized(configuredOrigins)
    : ProductEdgeOriginPolicy.DefaultsFor(options.Port);
// KitchenHubService gets its own link policy built from allowedOrigins, not the
// KitchenHubLinkPolicy singleton registered above with options.KitchenHubAllowedOrigins.
builder.Services.AddSingleton<KitchenHubService>(services => new KitchenHubService(
    services.GetRequiredService<IOptions<EdgeOptions>>(),
    services.GetRequiredService<IDataProtectionProvider>(),
    linkPolicy: new KitchenHubLinkPolicy(
        allowedOrigins,
        ["manager.kitchenhub.app", "api.kitchenhub.app"]),
    menuSource: services.GetRequiredService<IKitchenHubMenuSource>(),
    photoPublisher: services.GetRequiredService<IParentPhotoPublisher>(),
    itemPhotoUrlSource: services.GetRequiredService<IItemPhotoUrlStore>(),
    photoUrlStore: services.GetRequiredService<IKitchenHubItemPhotoUrlStore>()));

// The POS catalog services behind the look-ups, the replica workers and the spreadsheet import,
// with the write-back signals and key allocators the local store hands queued edits to.
foreach (var catalogService in new[]
{
    typeof(FirebirdSectionRepository), typeof(FirebirdSectionWriteBackService), typeof(FirebirdSectionService), typeof(FirebirdSectionWriteBackSignal),
    typeof(FirebirdCategoryRepository), typeof(FirebirdCategoryWriteBackService), typeof(FirebirdCategoryService), typeof(FirebirdCategoryWriteBackSignal),
    typeof(FirebirdGroupRepository), typeof(FirebirdGroupWriteBackService), typeof(FirebirdGroupService), typeof(FirebirdGroupWriteBackSignal),
    typeof(FirebirdDivisionRepository), typeof(FirebirdDivisionWriteBackService), typeof(FirebirdDivisionService), typeof(FirebirdDivisionWriteBackSignal),
    typeof(FirebirdVendorRepository), typeof(FirebirdVendorWriteBackService), typeof(FirebirdVendorService), typeof(FirebirdVendorWriteBackSignal),
    typeof(FirebirdMixMatchRepository), typeof(FirebirdMixMatchWriteBackService), typeof(FirebirdMixMatchService), typeof(FirebirdMixMatchWriteBackSignal),
    typeof(FirebirdSimpleMaintenanceRepository), typeof(FirebirdSimpleMaintenanceWriteBackService), typeof(FirebirdSimpleMaintenanceService), typeof(FirebirdSimpleMaintenanceWriteBackSignal),
    typeof(FirebirdTaxTableRepository), typeof(FirebirdTaxTableWriteBackService), typeof(FirebirdTaxTableService), typeof(FirebirdTaxTableWriteBackSignal),
    typeof(FirebirdDepartmentDiscountRepository), typeof(FirebirdDepartmentDiscountWriteBackService), typeof(FirebirdDepartmentDiscountService), typeof(FirebirdDepartmentDiscountWriteBackSignal),
    typeof(FirebirdItemRepository), typeof(FirebirdItemWriteBackService), typeof(FirebirdItemService), typeof(FirebirdItemWriteBackSignal),
    typeof(FirebirdInventoryAdjustmentService), typeof(FirebirdInventoryAdjustmentWriteBackSignal),
    typeof(FirebirdDepartmentWriteBackSignal), typeof(FirebirdDirectReplicaWriteService), typeof(CloudSyncSignal),
})
    builder.Services.AddSingleton(catalogService);
// The loop above registers concrete types only. These lines map each allocator interface to one
// singleton implementation for the consumers that inject the interface.
builder.Services.AddSingleton<IFirebirdSectionSequenceAllocator, FirebirdSectionSequenceAllocator>();
builder.Services.AddSingleton<IFirebirdCategorySequenceAllocator, FirebirdCategorySequenceAllocator>();
builder.Services.AddSingleton<IFirebirdDepartmentSequenceAllocator, FirebirdDepartmentSequenceAllocator>();
builder.Services.AddSingleton<IFirebirdDivisionSequenceAllocator, FirebirdDivisionSequenceAllocator>();
builder.Services.AddSingleton<IFirebirdGroupSequenceAllocator, FirebirdGroupSequenceAllocator>();
builder.Services.AddSingleton<IFirebirdVendorSequenceAllocator, FirebirdVendorSequenceAllocator>();
builder.Services.AddSingleton<IFirebirdItemSequenceAllocator, FirebirdItemSequenceAllocator>();
builder.Services.AddSingleton<IFirebirdSimpleMaintenanceSequenceAllocator, FirebirdSimpleMaintenanceSequenceAllocator>();
// Hosted services start in registration order when app.Run starts the host, and that happens only
// after database.InitializeAsync below has completed.
builder.Services.AddHostedService<SyncWorker>();
builder.Services.AddHostedService<FirebirdGroupSyncWorker>();
builder.Services.AddHostedService<FirebirdDepartmentDiscountSyncWorker>();
builder.Services.AddHostedService<FirebirdCategorySyncWorker>();
builder.Services.AddHostedService<FirebirdDivisionSyncWorker>();
builder.Services.AddHostedService<FirebirdSectionSyncWorker>();
builder.Services.AddHostedService<FirebirdVendorSyncWorker>();
builder.Services.AddHostedService<FirebirdTaxTableSyncWorker>();
builder.Services.AddHostedService<FirebirdMixMatchSyncWorker>();
builder.Services.AddHostedService<FirebirdSimpleMaintenanceSyncWorker>();
builder.Services.AddHostedService<FirebirdInventoryAdjustmentSyncWorker>();
builder.Services.AddSingleton<ProductEdgePairingService>();
builder.Services.AddSingleton<ProductEdgeCloudLinkRepository>();
builder.Services.AddSingleton<LegacyPelravelDatLinkWriter>();
builder.Services.AddSingleton<ProductEdgeCloudLinkCoordinator>();
builder.Services.AddHostedService<ProductEdgePelravelTokenMonitor>();
builder.Services.AddHostedService<FirebirdSoftDeleteOutbox>();

// The services the /v1/system route groups inject.
builder.Services.AddSingleton<ISpreadsheetImportTarget, SpreadsheetImportTarget>();
builder.Services.AddSingleton<SpreadsheetImportStore>();
builder.Services.AddSingleton<SpreadsheetImportJobs>();
builder.Services.AddHostedService<SpreadsheetImportJobWorker>();
builder.Services.AddSingleton<INmiSetupStorage, FirebirdNmiSettings>();
builder.Services.AddSingleton<INmiSetupLog, NmiSetupLog>();
builder.Services.AddSingleton<NmiBridgeOrigin>();
// Resolving the interface through the NmiBridgeOrigin registration makes both lookups return one
// shared instance. A plain interface-to-type registration would build a second one.
builder.Services.AddSingleton<INmiBridgeSource>(services => services.GetRequiredService<NmiBridgeOrigin>());
builder.Services.AddSingleton<NmiBridgeClient>();
builder.Services.AddSingleton<NmiSchemaPreparation>();
builder.Services.AddHostedService<NmiSetupSyncWorker>();
builder.Services.AddSingleton<IRestaurantConfigurationConnections, FirebirdRestaurantConfigurationConnections>();
builder.Services.AddSingleton<IRestaurantConfigurationDiagnostics, RestaurantConfigurationDiagnostics>();
builder.Services.AddSingleton<IRestaurantConfigurationOrigin, RestaurantConfigurationOrigin>();
builder.Services.AddSingleton<FirebirdRestaurantConfigurationStore>();
// Both storage interfaces forward to the single FirebirdRestaurantConfigurationStore, so
// configuration storage and publication storage share one store object.
builder.Services.AddSingleton<IRestaurantConfigurationStorage>(services => services.GetRequiredService<FirebirdRestaurantConfigurationStore>());
builder.Services.AddSingleton<IRestaurantConfigurationPublicationStorage>(services => services.GetRequiredService<FirebirdRestaurantConfigurationStore>());
builder.Services.AddSingleton<IRestaurantConfigurationDelivery, FirebirdRestaurantConfigurationDelivery>();
builder.Services.AddSingleton<RestaurantConfigurationService>();
builder.Services.AddSingleton<RestaurantConfigurationPublisher>();
builder.Services.AddHostedService<RestaurantConfigurationPublicationWorker>();
builder.Services.AddSingleton<FirebirdRestaurantQrStore>();
builder.Services.AddSingleton<IRestaurantQrStorage>(services => services.GetRequiredService<FirebirdRestaurantQrStore>());
// The QR registry is the NmiBridgeClient singleton itself, the same client instance registered
// above.
builder.Services.AddSingleton<IRestaurantQrRegistry>(services => services.GetRequiredService<NmiBridgeClient>());
builder.Services.AddSingleton<RestaurantQrPrivateJobs>();
builder.Services.AddSingleton<RestaurantQrService>();
builder.Services.AddSingleton<RestaurantQrPublisher>();
builder.Services.AddHostedService<RestaurantQrPublicationWorker>();
builder.Services.AddSingleton<FirebirdItemPublication>();
builder.Services.AddSingleton<GalaxyMarketConnector>();
// Registering the hosted service through the singleton keeps a single GalaxyMarketConnector: the
// instance the host starts is the same object that other services receive.
builder.Services.AddHostedService(services => services.GetRequiredService<GalaxyMarketConnector>());
builder.Services.AddSingleton<FirebirdStationService>();
builder.Services.AddSingleton<FirebirdPaymentServerService>();
// A missing AndroidProvisioning section binds to null and falls back to default options. The same
// object feeds both the service registration and MapAndroidProvisioning below.
var androidProvisioning = builder.Configuration.GetSection("AndroidProvisioning").Get<AndroidProvisioningOptions>()
    ?? new AndroidProvisioningOptions();
builder.Services.AddAndroidProvisioning(androidProvisioning);
// The /v1/system routes that read or write the POS share one limit per caller and token.
builder.Services.AddRateLimiter(limiter =>
{
    // Rejected requests get 429 Too Many Requests here instead of the limiter's default 503.
    limiter.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // The partition key is the remote IP, or "local" when there is none, plus the hash of the
    // whole Authorization header, so two tokens from one address are limited separately. The
    // 20-second window slides in 4 segments of 5 seconds and holds 30 permits. With QueueLimit 0,
    // the 31st request inside any 20-second span is rejected at once instead of waiting. String
    // hashes differ between process runs, but the counters live in memory and start over on a
    // restart anyway.
    limiter.AddPolicy("firebird-refresh", context => RateLimitPartition.GetSlidingWindowLimiter(
        (context.Connection.RemoteIpAddress?.ToString() ?? "local") + ":" + context.Request.Headers.Authorization.ToString().GetHashCode(StringComparison.Ordinal),
        _ => new SlidingWindowRateLimiterOptions
        {
            Window = TimeSpan.FromSeconds(20),
            SegmentsPerWindow = 4,
            PermitLimit = 30,
            QueueLimit = 0
        }));
});

// Only the configured origins may call cross-origin, using the five listed methods and only the
// content-type and authorization headers. Browsers may cache a preflight answer for one hour.
// Credentials are not allowed, so cross-origin callers authenticate through the Authorization
// header.
builder.Services.AddCors(policyOptions => policyOptions.AddDefaultPolicy(policy =>
    policy
        .WithOrigins(allowedOrigins)
        .WithHeaders("content-type", "authorization")
        .WithMethods("GET", "POST", "PUT", "DELETE", "OPTIONS")
        .SetPreflightMaxAge(TimeSpan.FromHours(1))));
// 12 MiB = 12,582,912 bytes. It is the server-wide body cap, so no request body of any kind can
// exceed the photo upload size.
const long PhotoUploadBytes = 12L * 1024L * 1024L;
// 2 MiB = 2,097,152 bytes.
const long JsonRequestBytes = 2L * 1024L * 1024L;
builder.WebHost.ConfigureKestrel(kestrelOptions =>
{
    kestrelOptions.AddServerHeader = false;
    // ListenLocalhost binds only the IPv4 and IPv6 loopback addresses, so no other machine can
    // connect to this port directly.
    kestrelOptions.ListenLocalhost(options.Port);
    kestrelOptions.Limits.MaxRequestBodySize = PhotoUploadBytes;
    // All headers together are capped at 32 KiB (32,768 bytes) and the request line at 8 KiB
    // (8,192 bytes). Beyond 128 open connections, or 8 upgraded ones such as WebSockets, Kestrel
    // accepts no further ones.
    kestrelOptions.Limits.MaxRequestHeadersTotalSize = 32 * 1024;
    kestrelOptions.Limits.MaxRequestLineSize = 8 * 1024;
    kestrelOptions.Limits.MaxConcurrentConnections = 128;
    kestrelOptions.Limits.MaxConcurrentUpgradedConnections = 8;
});
// In-memory sources added here come after earlier configuration sources, so this value takes
// precedence for that key.
builder.WebHost.ConfigureAppConfiguration((_, configuration) =>
{
    // The in-memory source is added after the settings files, environment variables and
    // command-line arguments, so none of those can give ProductEdgeOriginPolicy.ConfigurationPath
    // a value other than "true".
    configuration.AddInMemoryCollection(
        new Dictionary<string, string?> { [ProductEdgeOriginPolicy.ConfigurationPath] = "true" });
});

// After Build the service list is fixed, and everything below resolves from app.Services.
var app = builder.Build();
var database = app.Services.GetRequiredService<EdgeDatabase>();
// This is awaited before any middleware or endpoint is added and before app.Run, so no request and
// no hosted service reaches the local store before it is initialized.
await database.InitializeAsync();
// The endpoint lambdas and helper functions below capture these singletons, which are the same
// instances the container gives to other services.
var firebirdGateway = app.Services.GetRequiredService<IFirebirdEmployeeGateway>();
var managementAuthorization = app.Services.GetRequiredService<ManagementAuthorizationService>();
var firebirdProfiles = app.Services.GetRequiredService<FirebirdConnectionProfileStore>();
var localFirebirdServerSetup = app.Services.GetRequiredService<LocalFirebirdServerSetupService>();
var firebirdPreview = app.Services.GetRequiredService<FirebirdDepartmentPreviewService>();
// Runs before UseCors because the CORS middleware ends preflight requests itself. Registering
// through OnStarting lets the private-network header still reach that preflight response, and only
// when the origin also passes the policy.
app.Use(async (context, next) =>
{
    var origin = context.Request.Headers.Origin.ToString().TrimEnd('/');
    var serviceOrigin = $"{context.Request.Scheme}://{context.Request.Host}".TrimEnd('/');
    var allowed = ProductEdgeOriginPolicy.IsAllowedRequestOrigin(
        origin,
        serviceOrigin,
        allowedOriginSet);
    // Browsers that apply Private Network Access send this request header on preflights to
    // loopback or private addresses. The value is compared without regard to letter case.
    var privateNetwork = string.Equals(
        context.Request.Headers["Access-Control-Request-Private-Network"].ToString(),
        "true",
        StringComparison.OrdinalIgnoreCase);
    // If either check fails, the response simply lacks the allow header and the browser itself
    // blocks the call. The request still continues down the pipeline either way.
    if (privateNetwork && allowed)
        context.Response.OnStarting(() =>
        {
            context.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
            return Task.CompletedTask;
        });
    await next();
});
app.UseCors();
// Placed after UseCors, so preflights answered by CORS never reach this gate. Every other request
// with a disallowed origin is stopped here with 403, and the security headers are only added to
// requests that pass.
app.Use(async (context, next) =>
{
    var serviceOrigin = $"{context.Request.Scheme}://{context.Request.Host}".TrimEnd('/');
    var origin = context.Request.Headers.Origin.ToString().TrimEnd('/');
    if (!ProductEdgeOriginPolicy.IsAllowedRequestOrigin(origin, serviceOrigin, allowedOriginSet))
    {
        context.Response.StatusCode = StatusCodes.Status403Forbidden;
        // The handler returns without calling next, so no endpoint runs. The body holds a single
        // message property, camel-cased as "message" under the default web JSON settings.
        await context.Response.WriteAsJsonAsync(new { Message = "This application origin is not authorized." });
        return;
    }

    // no-store keeps browsers and proxies from caching any response, and nosniff makes browsers
    // honor the declared content type. no-referrer keeps URLs out of Referer headers, and DENY
    // stops these responses from being shown in frames.
    context.Response.Headers.CacheControl = "no-store";
    context.Response.Headers.XContentTypeOptions = "nosniff";
    context.Response.Headers.Append("Referrer-Policy", "no-referrer");
    context.Response.Headers.Append("X-Frame-Options", "DENY");
    await next();
});
// Registered after the origin gate, so 403 origin rejections are written directly and never go
// through this mapping. An InvalidOperationException message is returned to the client as a 400.
// Any other exception is logged, and the client gets only a generic 500 text.
app.Use(async (context, next) =>
{
    // This wraps every endpoint, so exceptions thrown by handlers and by the helper functions
    // below land here. For example, an InvalidOperationException from a setup service reaches the
    // client as 400 with a body like {"message": "..."}.
    try { await next(); }
    catch (InvalidOperationException invalid)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        await context.Response.WriteAsJsonAsync(new { invalid.Message });
    }
    catch (Exception exception)
    {
        // The full exception, stack included, goes only to the log and never into the response.
        app.Logger.LogError(exception, "Unhandled Product Edge request failure.");
        context.Response.StatusCode = StatusCodes.Status500InternalServerError;
        await context.Response.WriteAsJsonAsync(new { Message = "Product Edge could not complete the request." });
    }
});
// The limiter sits after the exception mapper. No global limiter is set, so it throttles only
// endpoints that name a policy such as "firebird-refresh".
app.UseRateLimiter();

// Needs no token. Callers can recognize this service both by the plain-text product name and by
// the X-POS-Bridge header.
app.MapGet("/health", (HttpRequest request) =>
{
    request.HttpContext.Response.Headers["X-POS-Bridge"] = "ProductEdge.v1";
    return Results.Text(ProductInformation.Name, "text/plain");
});
app.MapGet("/status", async () => Results.Ok(await database.GetStatusAsync()));
app.MapGet("/terminal-identity", async (HttpRequest request) =>
{
    // Without both an organization and a store id there is nothing to check, so the answer is 200
    // with "not_configured" and Firebird is never contacted.
    var configuration = await database.GetSystemNodeConfigurationAsync();
    if (string.IsNullOrWhiteSpace(configuration.OrganizationId) ||
        string.IsNullOrWhiteSpace(configuration.StoreId))
    {
        return Results.Ok(new { status = "not_configured", available = false, checkedAt = DateTimeOffset.UtcNow });
    }

    // The 4-second budget is linked to the request's abort token, so it covers both the profile
    // lookup and the ping. Each catch below fires only when the client is still connected. A
    // timeout or failure then becomes a 200 with status "unavailable", while a client abort
    // propagates.
    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(request.HttpContext.RequestAborted);
    timeout.CancelAfter(TimeSpan.FromSeconds(4));
    try
    {
        // Any exception from the lookup or the ping becomes "unavailable" through the catches
        // below. Both calls share the same token, so if the lookup takes 3 seconds, the ping has
        // only the remaining 1 second.
        var profile = await firebirdProfiles.RequireAsync(
            configuration.OrganizationId,
            configuration.StoreId,
            timeout.Token);
        await firebirdGateway.PingAsync(profile, timeout.Token);
        return Results.Ok(new { status = "ready", available = true, checkedAt = DateTimeOffset.UtcNow });
    }
    catch (OperationCanceledException) when (!request.HttpContext.RequestAborted.IsCancellationRequested)
    {
        return Results.Ok(new { status = "unavailable", available = false, checkedAt = DateTimeOffset.UtcNow });
    }
    catch (Exception) when (!request.HttpContext.RequestAborted.IsCancellationRequested)
    {
        return Results.Ok(new { status = "unavailable", available = false, checkedAt = DateTimeOffset.UtcNow });
    }
});
// Any role other than "primary" is reported as "client" mode.
app.MapGet("/system/setup-status", async () =>
{
    var completed = await database.IsInitialSystemSetupCompletedAsync();
    var configuration = await database.GetSystemNodeConfigurationAsync();
    var mode = configuration.Role == "primary" ? "server" : "client";
    // The response puts the full node configuration next to the derived mode and the completion
    // flag.
    return Results.Ok(new
    {
        setupCompleted = completed,
        mode,
        configuration = await database.GetSystemNodeConfigurationAsync(),
    });
});
// Local sign-in (LocalSignInRoutes): the answer's access token is the bearer the /v1/system gates read.
app.MapLocalSignIn("/system/local-auth");
// databasePath is an optional query value. When it is absent, null is passed to DiscoverAsync.
app.MapGet("/system/legacy-firebird", async (
    string? databasePath,
    HttpRequest request) =>
{
    // A non-null result is a ready-made rejection and is returned unchanged. The same pattern
    // repeats for every gate below.
    var forbidden = OblaRo.ProductEdge.Program.LocalEdgeAdministratorRequired(request);
    if (forbidden is not null)
        return forbidden;

    // Discovery of legacy databases is available only until initial setup completes; afterwards it
    // answers 409.
    if (await database.IsInitialSystemSetupCompletedAsync())
    {
        return Results.Conflict(new
        {
            Message = "Initial Product Edge setup is already complete.",
        });
    }

    // The request's abort token is passed so that discovery stops when the caller disconnects.
    var discovery = await legacyPathResolver.DiscoverAsync(databasePath, request.HttpContext.RequestAborted);
    return Results.Ok(discovery);
});
// Each setup endpoint checks that the caller is local before the role gate, so remote callers get
// the loopback rejection even on non-primary nodes.
app.MapGet("/system/local-pelravel-dat/browse", async (
    HttpRequest request,
    string? directory,
    LocalPelravelDatFileBrowser fileBrowser) =>
{
    var forbidden = OblaRo.ProductEdge.Program.LocalEdgeAdministratorRequired(request);
    if (forbidden is not null)
        return forbidden;

    // This is the role gate: on any node whose role is not "primary", it answers 409 before the
    // browser runs.
    var setup = await AllowLocalFirebirdSetupAsync();
    if (setup is not null)
        return setup;

    try
    {
        // A missing directory or an invalid browse request becomes a 400 with its message; other
        // failures fall through to the shared error mapping.
        return Results.Ok(fileBrowser.Browse(directory));
    }
    catch (Exception exception) when (exception is DirectoryNotFoundException or InvalidOperationException)
    {
        return Results.BadRequest(new { exception.Message });
    }
});
app.MapPost("/system/legacy-firebird/oblaro-configuration", async (
    HttpRequest request,
    LegacyPelravelDiscoveryRequest input) =>
{
    var forbidden = OblaRo.ProductEdge.Program.LocalEdgeAdministratorRequired(request);
    if (forbidden is not null)
        return forbidden;

    var setup = await AllowLocalFirebirdSetupAsync();
    if (setup is not null)
        return setup;

    // The path comes from the JSON body, and the detection result is returned as-is with 200.
    var detection = await legacyPathResolver.DetectOblaRoConfigurationAsync(
        input.PelravelDatPath,
        null,
        request.HttpContext.RequestAborted);
    return Results.Ok(detection);
});
// Setup and repair take the same body and the same gates. Neither checks whether initial setup is
// complete, so both can run on the primary node before and after it.
app.MapPost("/system/local-firebird/setup", async (
    HttpRequest request,
    LocalServerSetupCompleteRequest input) =>
{
    var forbidden = OblaRo.ProductEdge.Program.LocalEdgeAdministratorRequired(request);
    if (forbidden is not null)
        return forbidden;

    var gate = await AllowLocalFirebirdSetupAsync();
    if (gate is not null)
        return gate;

    var result = await localFirebirdServerSetup.CompleteAsync(input, request.HttpContext.RequestAborted);
    return Results.Ok(result);
});
app.MapPost("/system/local-firebird/repair", async (
    HttpRequest request,
    LocalServerSetupCompleteRequest input) =>
{
    var forbidden = OblaRo.ProductEdge.Program.LocalEdgeAdministratorRequired(request);
    if (forbidden is not null)
        return forbidden;

    var gate = await AllowLocalFirebirdSetupAsync();
    if (gate is not null)
        return gate;

    var result = await localFirebirdServerSetup.RepairAsync(input, request.HttpContext.RequestAborted);
    return Results.Ok(result);
});
// Like setup and repair, this has no completed-setup check. It returns the refreshed node
// configuration.
app.MapPost("/system/local-firebird/refresh-identity", async (
    HttpRequest request) =>
{
    var forbidden = OblaRo.ProductEdge.Program.LocalEdgeAdministratorRequired(request);
    if (forbidden is not null) return forbidden;
    var unavailable = await AllowLocalFirebirdSetupAsync();
    if (unavailable is not null) return unavailable;
    var configuration = await localFirebirdServerSetup.RefreshStoreIdentityAsync(
        request.HttpContext.RequestAborted);
    return Results.Ok(configuration);
});
app.MapPost("/system/store/{organizationId}/{storeId}/pelravel-dat/unlink", async (
    HttpRequest request,
    string organizationId,
    string storeId) =>
{
    var forbidden = OblaRo.ProductEdge.Program.LocalEdgeAdministratorRequired(request);
    if (forbidden is not null)
        return forbidden;
    // Unlinking also needs a system administrator bearer token for the store in the route. The
    // role gate runs only after authorization succeeds.
    var administrator = await AuthorizeSystemAdministratorAsync(
        request,
        organizationId,
        storeId);
    if (administrator is not null)
        return administrator;
    var unavailable = await AllowLocalFirebirdSetupAsync();
    if (unavailable is not null)
        return unavailable;

    // The route's organization and store ids serve only the authorization above. The unlink itself
    // acts on this node's configuration.
    var configuration = await localFirebirdServerSetup.UnlinkPelravelDatAsync(request.HttpContext.RequestAborted);
    return Results.Ok(configuration);
});
app.MapPut("/system/store/{organizationId}/{storeId}/firebird", async (
    HttpRequest request,
    string organizationId,
    string storeId,
    FirebirdConnectionProfileWrite input) =>
{
    var forbidden = OblaRo.ProductEdge.Program.LocalEdgeAdministratorRequired(request);
    if (forbidden is not null)
        return forbidden;

    var setup = await AllowLocalFirebirdSetupAsync();
    if (setup is not null)
        return setup;

    // Before setup completes, any organization and store pair may be saved. After setup, the route
    // ids must match the assigned store exactly under ordinal (case-sensitive) comparison.
    if (await database.IsInitialSystemSetupCompletedAsync())
    {
        var configuration = await database.GetSystemNodeConfigurationAsync();
        // Example: with StoreId "abc" assigned, a route with "ABC" gets 403.
        // AuthorizePrinterStoreAsync, by contrast, compares parsed GUIDs and would ignore the
        // case.
        if (!string.Equals(
                configuration.OrganizationId,
                organizationId,
                StringComparison.Ordinal) ||
            !string.Equals(configuration.StoreId, storeId, StringComparison.Ordinal))
        {
            return Results.Json(
                new { Message = "The requested store does not match this Product Edge Server assignment." },
                statusCode: StatusCodes.Status403Forbidden);
        }
    }

    // Returns the saved profile's view. Cancellation follows the client's connection.
    var view = await firebirdProfiles.SaveAsync(
        organizationId,
        storeId,
        input,
        request.HttpContext.RequestAborted);
    return Results.Ok(view);
});
// Department photo analysis belongs to initial setup only. After completion it answers 409, so it
// needs no store-match check and accepts any organization and store pair until then.
app.MapPost("/system/store/{organizationId}/{storeId}/department-photos/analyze", async (
    HttpRequest request,
    string organizationId,
    string storeId) =>
{
    var forbidden = OblaRo.ProductEdge.Program.LocalEdgeAdministratorRequired(request);
    if (forbidden is not null)
        return forbidden;

    var setup = await AllowLocalFirebirdSetupAsync();
    if (setup is not null)
        return setup;
    if (await database.IsInitialSystemSetupCompletedAsync())
        return Results.Conflict(new { Message = "Initial Product Edge setup is already complete. Use Store Setup for later changes." });

    var analysis = await firebirdPreview.AnalyzeAsync(
        organizationId,
        storeId,
        request.HttpContext.RequestAborted);
    return Results.Ok(analysis);
});
// No route parameters exist here, so organizationId and storeId are bound from the query string.
app.MapPost("/system/department-photos/analyze", async (
    HttpRequest request,
    string organizationId,
    string storeId) =>
{
    // The organization and store parameters are non-nullable strings, so a request missing either
    // query value gets 400 before this handler runs. Past that point it behaves like the route
    // form above.
    var forbidden = OblaRo.ProductEdge.Program.LocalEdgeAdministratorRequired(request);
    if (forbidden is not null)
        return forbidden;
    var setup = await AllowLocalFirebirdSetupAsync();
    if (setup is not null)
        return setup;
    if (await database.IsInitialSystemSetupCompletedAsync())
        return Results.Conflict(new { Message = "Initial Product Edge setup is already complete. Use Store Setup for later changes." });
    var analysis = await firebirdPreview.AnalyzeAsync(organizationId, storeId, request.HttpContext.RequestAborted);
    return Results.Ok(analysis);
});
// Unlike department photo analysis, this analysis stays available after setup, limited to the
// assigned store.
app.MapPost("/system/store/{organizationId}/{storeId}/firebird/analyze", async (
    HttpRequest request,
    string organizationId,
    string storeId) =>
{
    var forbidden = OblaRo.ProductEdge.Program.LocalEdgeAdministratorRequired(request);
    if (forbidden is not null)
        return forbidden;

    var setup = await AllowLocalFirebirdSetupAsync();
    if (setup is not null)
        return setup;
    if (await database.IsInitialSystemSetupCompletedAsync())
    {
        var configuration = await database.GetSystemNodeConfigurationAsync();
        if (!string.Equals(
                configuration.OrganizationId,
                organizationId,
                StringComparison.Ordinal) ||
            !string.Equals(configuration.StoreId, storeId, StringComparison.Ordinal))
        {
            return Results.Json(
                new { Message = "The requested store does not match this Product Edge Server assignment." },
                statusCode: StatusCodes.Status403Forbidden);
        }
    }

    var analysis = await firebirdPreview.AnalyzeAsync(
        organizationId,
        storeId,
        request.HttpContext.RequestAborted);
    return Results.Ok(analysis);
});
app.MapPost("/system/store/{organizationId}/{storeId}/department-photos/refresh", async (
    HttpRequest request,
    string organizationId,
    string storeId) =>
{
    var forbidden = OblaRo.ProductEdge.Program.LocalEdgeAdministratorRequired(request);
    if (forbidden is not null)
        return forbidden;

    var setup = await AllowLocalFirebirdSetupAsync();
    if (setup is not null)
        return setup;
    // Also unlike department photo analysis, this refresh stays available after setup for the
    // assigned store only.
    if (await database.IsInitialSystemSetupCompletedAsync())
    {
        var configuration = await database.GetSystemNodeConfigurationAsync();
        if (!string.Equals(
                configuration.OrganizationId,
                organizationId,
                StringComparison.Ordinal) ||
            !string.Equals(configuration.StoreId, storeId, StringComparison.Ordinal))
        {
            return Results.Json(
                new { Message = "The requested store does not match this Product Edge Server assignment." },
                statusCode: StatusCodes.Status403Forbidden);
        }
    }

    // Refreshes without queueing changes and returns only the department list.
    var result = await firebirdPreview.RefreshAsync(
        organizationId,
        storeId,
        queueChanges: false,
        request.HttpContext.RequestAborted);
    return Results.Ok(result.Departments);
});

// The /v1/system route groups: each checks the caller first, then that this node is the primary.
app.MapKitchenHub(AuthorizeReplicaEntityAsync, AllowLocalFirebirdSetupAsync);
// Spreadsheet import, KitchenHub and item publication take the replica-entity check, and each
// mapper supplies its own permission name. The NMI, restaurant configuration and QR groups take
// the system administrator check instead.
app.MapSpreadsheetImport(AuthorizeReplicaEntityAsync, AllowLocalFirebirdSetupAsync);
app.MapNmiSetupRoutes(AuthorizeSystemAdministratorAsync, AllowLocalFirebirdSetupAsync);
app.MapRestaurantConfiguration(AuthorizeSystemAdministratorAsync, AllowLocalFirebirdSetupAsync);
app.MapItemPublication(AuthorizeReplicaEntityAsync, AllowLocalFirebirdSetupAsync);
// Android provisioning receives only its options and none of the authorization helpers defined
// here.
app.MapAndroidProvisioning(androidProvisioning);
app.MapRestaurantQr(AuthorizeSystemAdministratorAsync, AllowLocalFirebirdSetupAsync);
// app.Services is the root provider. Each lookup below resolves its catalog service from it on
// every call, which always returns the same singleton.
var catalogs = app.Services;
// Every lookup uses the one permission "inventory.items". Each dictionary key names a lookup that
// refreshes with queueChanges false and returns only the matching list. tareWeights and
// containerDeposits share FirebirdSimpleMaintenanceService and differ only in the string key
// passed first.
app.MapItemLookupRoutes(
    (request, organizationId, storeId) => AuthorizeReplicaEntityAsync(request, organizationId, storeId, "inventory.items"),
    AllowLocalFirebirdSetupAsync,
    database,
    new Dictionary<string, Func<string, string, CancellationToken, Task<object>>>
    {
        ["departments"] = async (org, store, ct) => (await firebirdPreview.RefreshAsync(org, store, false, ct)).Departments,
        ["sections"] = async (org, store, ct) => (await catalogs.GetRequiredService<FirebirdSectionService>().RefreshAsync(org, store, false, ct)).Sections,
        ["categories"] = async (org, store, ct) => (await catalogs.GetRequiredService<FirebirdCategoryService>().RefreshAsync(org, store, false, ct)).Categories,
        ["groups"] = async (org, store, ct) => (await catalogs.GetRequiredService<FirebirdGroupService>().RefreshAsync(org, store, false, ct)).Groups,
        ["divisions"] = async (org, store, ct) => (await catalogs.GetRequiredService<FirebirdDivisionService>().RefreshAsync(org, store, false, ct)).Divisions,
        ["vendors"] = async (org, store, ct) => (await catalogs.GetRequiredService<FirebirdVendorService>().RefreshAsync(org, store, false, ct)).Vendors,
        ["mixMatches"] = async (org, store, ct) => (await catalogs.GetRequiredService<FirebirdMixMatchService>().RefreshAsync(org, store, false, ct)).Records,
        ["tareWeights"] = async (org, store, ct) => (await catalogs.GetRequiredService<FirebirdSimpleMaintenanceService>().RefreshAsync("tare_weights", org, store, false, ct)).Records,
        ["containerDeposits"] = async (org, store, ct) => (await catalogs.GetRequiredService<FirebirdSimpleMaintenanceService>().RefreshAsync("container_deposits", org, store, false, ct)).Records,
    });

// app.Run blocks until the host stops. The helpers below are local functions of the top-level
// statements, so the lambdas above can call them even though they appear later.
app.Run();

// Each authorize helper returns null when access is granted. Otherwise it returns 401 for a
// missing token, 403 for a refusal, and 503 when online authorization cannot be reached or is not
// configured.
async Task<IResult?> AuthorizeEmployeeManagerAsync(HttpRequest request, string organizationId, string storeId)
{
    // Only the bearer value is used. An empty or whitespace token gets 401 without contacting the
    // authorization service.
    var token = OblaRo.ProductEdge.Program.BearerToken(request);
    if (string.IsNullOrWhiteSpace(token))
    {
        return Results.Json(
            new { Message = "Product Edge authentication is required." },
            statusCode: StatusCodes.Status401Unauthorized);
    }

    try
    {
        // Catching InvalidOperationException here yields 503 instead of the 400 that the exception
        // middleware would give. JsonException is caught only in this helper; in the others it
        // reaches the middleware as a 500, as do all other exception types here.
        var allowed = await managementAuthorization.CanManageEmployeesAsync(
            token,
            organizationId,
            storeId,
            request.HttpContext.RequestAborted);
        return allowed
            ? null
            : Results.Json(
                new { Message = "Employee maintenance access is not allowed." },
                statusCode: StatusCodes.Status403Forbidden);
    }
    catch (HttpRequestException)
    {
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
    catch (JsonException)
    {
        return Results.Json(
            new { Message = "Online authorization returned an invalid response." },
            statusCode: StatusCodes.Status503ServiceUnavailable);
    }
}

// Same flow as the employee check, but only HttpRequestException and InvalidOperationException are
// caught, and the offline message leaves out the local Store User hint.
async Task<IResult?> AuthorizeSystemAdministratorAsync(HttpRequest request, string organizationId, string storeId)
{
    var token = OblaRo.ProductEdge.Program.BearerToken(request);
    if (string.IsNullOrWhiteSpace(token))
    {
        return Results.Json(
            new { Message = "Product Edge authentication is required." },
            statusCode: StatusCodes.Status401Unauthorized);
    }

    try
    {
        var allowed = await managementAuthorization.CanConfigureSystemAsync(
            token,
            organizationId,
            storeId,
            request.HttpContext.RequestAborted);
        return allowed
            ? null
            : Results.Json(
                new { Message = "System administration access is required." },
                statusCode: StatusCodes.Status403Forbidden);
    }
    catch (HttpRequestException)
    {
        return Results.Json(
            new { Message = "Online authorization is temporarily unavailable." },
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
async Task<IResult?> AllowLocalFirebirdSetupAsync()
{
    // The comparison is exact and case-sensitive, so a role of "Primary" or " primary" is refused
    // with 409.
    var configuration = await database.GetSystemNodeConfigurationAsync();
    return configuration.Role == "primary"
        ? null
        : Results.Json(
            new { Message = "Firebird setup is allowed only on the Product Edge Server installation." },
            statusCode: StatusCodes.Status409Conflict);
}

// Ids are compared as parsed GUIDs, so formatting differences such as letter case still match. Any
// id that does not parse, on either side, denies access.
async Task<IResult?> AuthorizePrinterStoreAsync(string organizationId, string storeId)
{
    // The role gate runs first, so a non-primary node answers 409 before any ids are compared.
    // Example: "8c2e5f10-3a4b-4c6d-9e7f-0123456789ab" in the route matches
    // "8C2E5F10-3A4B-4C6D-9E7F-0123456789AB" in the configuration, and so does the same value
    // wrapped in braces.
    var setup = await AllowLocalFirebirdSetupAsync();
    if (setup is not null)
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

async Task<IResult?> AuthorizeReplicaEntityAsync(
    HttpRequest request,
    string organizationId,
    string storeId,
    string permission)
{
    var token = OblaRo.ProductEdge.Program.BearerToken(request);
    if (string.IsNullOrWhiteSpace(token))
    {
        return Results.Json(
            new { Message = "Product Edge authentication is required." },
            statusCode: StatusCodes.Status401Unauthorized);
    }

    try
    {
        // The permission names the entity being maintained, for example "inventory.items" from the
        // item lookups. A false answer becomes 403.
        var allowed = await managementAuthorization.CanAccessReplicaEntityAsync(
            token,
            organizationId,
            storeId,
            permission,
            request.HttpContext.RequestAborted);
        return allowed
            ? null
            : Results.Json(
                new { Message = "This store maintenance permission is not allowed." },
                statusCode: StatusCodes.Status403Forbidden);
    }
    catch (HttpRequestException exception)
    {
        // A network failure is written to the local log under "authorization" before the 503, so
        // offline authorization leaves a trace. The InvalidOperationException path writes nothing.
        await database.WriteLogAsync("error", "authorization", exception.Message, null);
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

async Task<IResult?> AuthorizeReplicaEntitiesAsync(
    HttpRequest request,
    string organizationId,
    string storeId,
    IReadOnlyCollection<string> permissions)
{
    var token = OblaRo.ProductEdge.Program.BearerToken(request);
    if (string.IsNullOrWhiteSpace(token))
    {
        return Results.Json(
            new { Message = "Product Edge authentication is required." },
            statusCode: StatusCodes.Status401Unauthorized);
    }

    try
    {
        // The whole permission collection goes to the authorization service in one call, and a
        // single false answer rejects the request with 403. Failures are logged and mapped the
        // same way as in AuthorizeReplicaEntityAsync.
        var allowed = await managementAuthorization.CanAccessReplicaEntitiesAsync(
            token,
            organizationId,
            storeId,
            permissions,
            request.HttpContext.RequestAborted);
        return allowed
            ? null
            : Results.Json(
                new { Message = "One or more dashboard permissions are not allowed." },
                statusCode: StatusCodes.Status403Forbidden);
    }
    catch (HttpRequestException exception)
    {
        await database.WriteLogAsync("error", "authorization", exception.Message, null);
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

// P1's Program.BearerToken and Program.LocalEdgeAdministratorRequired, which stand in P1's own
// entry file and so are not in this program.
public partial class Program
{
}
