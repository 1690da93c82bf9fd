/*
 * Starts the Product Edge store host, or runs a one-shot printer or picture command and exits.
 * Arguments are parsed first, and Windows service install or uninstall returns before any web host
 * is built. Otherwise it loads the stored edge configuration, registers Firebird, SQLite, sync and
 * Galaxy Market services, and opens the local database. It then maps the portal, lifecycle,
 * printer, replica and store-editing endpoints, which share two gates defined at the end: the
 * paired-store bootstrap check and the revoked-pairing check. Store-editing writes are also
 * recorded through the legacy log server writer.
 */
using OblaRo.ProductEdge;
using System.Text.Json;
using OblaRo.PrinterDiscovery;
using OblaRo.KitchenHub;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.FileProviders;
using System.ServiceProcess;
using System.Reflection;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.DataProtection;
// Upload ceiling applied to IIS request bodies and multipart forms below; the value equals
// int.MaxValue.
const long MaximumWanUploadBytes = 2147483647;
// Each helper command needs an exact argument count and returns its own exit code, so neither
// service mode nor the web host starts for it.
if (args.Length == 2 && args[0] == "--discover-local-printers")
    return await LocalPrinterDiscovery.RunCommandAsync(args[1]);
if (args.Length == 3 && args[0] == "--probe-local-printer")
    return await LocalPrinterDiscovery.RunProbeCommandAsync(args[1], args[2]);
if (args.Length == 4 && args[0] == "--download-local-pictures")
    return await LocalPictureDownload.RunCommandAsync(args[1], args[2], args[3]);
// Assigned only inside the try below; a parse failure returns before any later use.
RuntimeOptions runtime;
try
{
    runtime = RuntimeOptions.Parse(args);
}
catch (ArgumentException ex)
{
    // The parser's message goes to standard error, and exit code 2 marks bad arguments apart from
    // the codes the service manager returns.
    Console.Error.WriteLine(ex.Message);
    return 2;
}
// Uninstall and install return before the builder exists, so no web host or configuration loading
// happens in these modes.
if (runtime.ServiceMode == ProductEdgeServiceMode.Uninstall)
    return ProductEdgeServiceManager.Uninstall(runtime);
if (runtime.ServiceMode == ProductEdgeServiceMode.Install)
    return ProductEdgeServiceManager.Install(Assembly.GetExecutingAssembly().Location, runtime);
var builder = WebApplication.CreateBuilder(args);
// Service hosting is added only on Windows, using the same service name the manager installs
// under.
if (OperatingSystem.IsWindows())
    builder.Host.UseWindowsService(options => options.ServiceName = ProductEdgeServiceManager.ServiceName);
// The load result carries either a configuration or an Error; several choices below switch to
// command-line values when Error is set.
var loadedConfiguration = await EdgeConfigurationStore.LoadAsync();
var edgeConfigurationError = loadedConfiguration.Error;
var edgeConfiguration = loadedConfiguration.Configuration;
// Loopback administration credentials are ensured only when a configuration loaded, and they live
// under the data directory.
if (edgeConfigurationError == null)
    await LoopbackAdministrationCredentialStore.EnsureAsync(edgeConfiguration, runtime.DataDirectory);
// These keys are placed in memory so Galaxy Market clients can read them through normal
// configuration binding.
builder.Configuration.AddInMemoryCollection(new Dictionary<string, string?>
{
    ["ProductEdge:GalaxyMarket:BaseUrl"] = edgeConfigurationError == null ? edgeConfiguration.GalaxyMarketBaseUrl.ToString() : runtime.GalaxyMarketBaseUrl.ToString(),
    ["ProductEdge:GalaxyMarket:CloudBaseUrl"] = runtime.GalaxyMarketCloudBaseUrl.ToString(),
    ["ProductEdge:GalaxyMarket:PairingCode"] = runtime.GalaxyMarketPairingCode
});
// A null MaxRequestBodySize counts as 0 here, so the result is the upload ceiling unless IIS was
// already set higher.
builder.Services.Configure<IISServerOptions>(options => options.MaxRequestBodySize = Math.Max(options.MaxRequestBodySize ?? 0, MaximumWanUploadBytes));
// Multipart bodies get the same ceiling, while a form may hold at most 64 values.
builder.Services.Configure<FormOptions>(options => { options.MultipartBodyLengthLimit = MaximumWanUploadBytes; options.ValueCountLimit = 64; });
builder.Services.AddSingleton(runtime);
builder.Services.AddHttpContextAccessor();
// With no "urls" setting the host listens only on loopback port 47833; any configured URLs take
// over completely.
if (builder.Configuration["urls"] == null)
    builder.WebHost.UseUrls("http://127.0.0.1:47833");
// The whole configuration is bound to EdgeOptions first, then DataDirectory is overwritten so the
// command-line directory always wins.
builder.Services.Configure<EdgeOptions>(options => { builder.Configuration.Bind(options); options.DataDirectory = runtime.DataDirectory; });
builder.Services.AddProductEdgeKeyRing();
builder.Services.AddHttpClient();
// Named client for Galaxy Market calls, kept apart from the default client registered just above.
builder.Services.AddHttpClient("GalaxyMarket");
builder.Services.AddHttpClient<SupabaseSyncClient>();
builder.Services.AddSingleton<EdgeDatabase>();
builder.Services.AddSingleton<LegacyFirebirdPathResolver>();
builder.Services.AddSingleton<LegacyPelravelDatParser>();
builder.Services.AddSingleton<FirebirdConnectionProfileStore>();
builder.Services.AddSingleton<ManagementAuthorizationService>();
builder.Services.AddSingleton<IBarcodeScannerStorage, FirebirdBarcodeScannerStorage>();
// Each request scope gets its own unpooled connection to product-edge.db in the data directory;
// the replica routes receive it by injection.
builder.Services.AddScoped(_ => new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = Path.Combine(runtime.DataDirectory, "product-edge.db"), Pooling = false }.ToString()));
// The loopback administration handler becomes the default scheme, so plain RequireAuthorization
// calls below are checked by it.
builder.Services.AddAuthentication(LoopbackAdministrationAuthenticationHandler.SchemeName).AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, LoopbackAdministrationAuthenticationHandler>(LoopbackAdministrationAuthenticationHandler.SchemeName, null);
builder.Services.AddAuthorization();
builder.Services.AddSingleton(runtime.StoreConnections);
// The provider is built from the loaded configuration, or from the runtime options when loading
// failed, so it always exists for the gates below.
builder.Services.AddSingleton(edgeConfigurationError == null ? new EdgeConfigurationProvider(edgeConfiguration) : new EdgeConfigurationProvider(runtime));
builder.Services.AddSingleton(new LoopbackAdministrationCredentialProvider(runtime.DataDirectory));
//builder.Services.AddSingleton<WanConfigurationStore>(); // left out: nothing calls it, and nothing tells what it does
builder.Services.AddSingleton<PrinterDiscoveryService>();
//builder.Services.AddSingleton<FirebirdStoreMetadataService>(); // left out: nothing calls it, and nothing tells what it does
//builder.Services.AddSingleton<FirebirdChecksumReadinessProbe>(); // left out: nothing calls it, and nothing tells what it does
builder.Services.AddSingleton<FirebirdAdministrationService>();
//builder.Services.AddSingleton<OblaRo.ProductEdge.ProductEdgeAuditTrailService>(); // left out: nothing calls it, and nothing tells what it does
//builder.Services.AddSingleton<FirebirdAdministrationCredentialService>(); // left out: nothing calls it, and nothing tells what it does
builder.Services.AddSingleton<FirebirdStoreDiagnosticsService>();
//builder.Services.AddSingleton<FirebirdProductEditorService>(); // left out: nothing calls it, and nothing tells what it does
builder.Services.AddSingleton<FirebirdModifierService>();
builder.Services.AddSingleton<FirebirdPosMenuService>();
builder.Services.AddSingleton<FirebirdCasSetupService>();
builder.Services.AddSingleton<FirebirdListDepartmentService>();
builder.Services.AddSingleton<FirebirdTouchListItemService>();
builder.Services.AddSingleton<FirebirdSalesDataMigrationService>();
builder.Services.AddSingleton<LegacyLogServerWriter>();
builder.Services.AddSingleton<BarcodeScannerSettings>();
builder.Services.AddSingleton<FirebirdPaymentServerService>();
builder.Services.AddSingleton<FirebirdEmployeeService>();
builder.Services.AddSingleton<IFirebirdEmployeeGateway, FirebirdEmployeeGateway>();
builder.Services.AddSingleton<FirebirdEmployeeAuthenticationService>();
builder.Services.AddSingleton<FirebirdEwicAplService>();
builder.Services.AddSingleton<FirebirdPosOptionPasswordService>();
builder.Services.AddSingleton<FirebirdPaidOutBillService>();
builder.Services.AddSingleton<FirebirdCustomerService>();
builder.Services.AddSingleton<FirebirdLoyaltyMemberService>();
builder.Services.AddSingleton<FirebirdItemImageService>();
builder.Services.AddSingleton<FirebirdSoftDeleteOutbox>();
// Registering the hosted service through the singleton means the background loop and the endpoints
// that inject FirebirdSoftDeleteOutbox share one instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<FirebirdSoftDeleteOutbox>());
builder.Services.AddSingleton<CasItemTransferService>();
// Same pattern: the running transfer loop is the instance the job lookup route reads with Find.
builder.Services.AddHostedService(sp => sp.GetRequiredService<CasItemTransferService>());
builder.Services.AddSingleton<StatusCache>();
// StatusCache both runs in the background and serves /api/info and /api/status from that one
// instance.
builder.Services.AddHostedService(sp => sp.GetRequiredService<StatusCache>());
// The pending sales and pending product edits are uploaded by SyncWorker, which sends the local
// operations outbox to the cloud.
builder.Services.AddSingleton<SyncWorker>();
// One shared SyncWorker instance is both injectable and running as a hosted service.
builder.Services.AddHostedService(sp => sp.GetRequiredService<SyncWorker>());
// WanUpdateService: left out, nothing tells what it would do (no class, no caller, no endpoint).
//builder.Services.AddSingleton<WanUpdateService>();
//builder.Services.AddHostedService(sp => sp.GetRequiredService<WanUpdateService>());
builder.Services.AddSingleton<GalaxyMarketConnector>();
// The connector that runs in the background is the same one the modifier routes ask for a refresh
// through RequestModifierRefresh.
builder.Services.AddHostedService(sp => sp.GetRequiredService<GalaxyMarketConnector>());
// PosAccountingOutboxService: left out, nothing tells what it would do (no class, no caller, no endpoint).
//builder.Services.AddSingleton<OblaRo.ProductEdge.PosAccountingOutboxService>();
//builder.Services.AddHostedService(sp => sp.GetRequiredService<OblaRo.ProductEdge.PosAccountingOutboxService>());
builder.Services.AddRateLimiter(options =>
{
    options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    options.AddFixedWindowLimiter("product-edge-sync-read", limiter =>
    {
        // Example: 900 reads pass in one minute, the next 32 wait for the following window oldest
        // first, and a 933rd in that minute is rejected with 429.
        limiter.PermitLimit = 900;
        limiter.Window = TimeSpan.FromMinutes(1);
        limiter.QueueLimit = 32;
        limiter.QueueProcessingOrder = QueueProcessingOrder.OldestFirst;
    });
    options.AddFixedWindowLimiter("product-edge-sync-write", limiter =>
    {
        // Writes are held tighter: 180 per minute with a queue of 16, so the 197th write in a
        // window gets 429.
        limiter.PermitLimit = 180;
        limiter.Window = TimeSpan.FromMinutes(1);
        limiter.QueueLimit = 16;
        limiter.QueueProcessingOrder = QueueProcessingOrder.OldestFirst;
    });
});
builder.Services.AddCors(options => options.AddPolicy("ProductEdgeLoopback", policy => policy.WithOrigins("http://127.0.0.1:5181", "http://localhost:5181").AllowAnyHeader().AllowAnyMethod()));
var app = builder.Build();
// The database is initialized after Build and before the host runs, so endpoints using
// EdgeDatabase start against a prepared store.
await app.Services.GetRequiredService<EdgeDatabase>().InitializeAsync();
app.UseCors("ProductEdgeLoopback");
// This middleware enforces the policy each endpoint names with RequireRateLimiting.
app.UseRateLimiter();
// RepositoryRoot throws when no product root is found, which stops startup here.
var repositoryRoot = RepositoryRoot();
var firebirdClientRoot = OblaRo.ProductEdge.FirebirdClientRuntime.ResolveReleaseRoot();
foreach (var root in new[] { repositoryRoot, firebirdClientRoot })
    if (Directory.Exists(Path.Combine(root, "bin")))
        SQLitePCL.Batteries_V2.Init();
// WebSocket middleware must come before the /ws routes; idle sockets get a keep-alive every 30
// seconds.
app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(30) });
// Files under the product root's bin folder are served at /runtime/bin only when that folder
// exists.
if (Directory.Exists(Path.Combine(repositoryRoot, "bin")))
    app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(repositoryRoot, "bin")), RequestPath = "/runtime/bin" });
app.UseDefaultFiles(new DefaultFilesOptions { DefaultFileNames = ["terminal-portal.html", "index.html"] });
app.UseStaticFiles();
// Readiness answers without touching the database or configuration.
app.MapGet("/api/ready", () => Results.Ok(new { ready = true, product = "Galaxy Market", service = "ProductEdge" }));
app.MapGet("/api/info", (RuntimeOptions options, StatusCache cache) => Results.Ok(cache.Information(options)));
app.MapGet("/api/status", (StatusCache cache) => Results.Ok(cache.Snapshot));
app.MapGet("/api/android-origin-diagnostics", async context => { context.Response.Headers.CacheControl = "no-store"; await context.Response.WriteAsJsonAsync(new { serverTimeUtc = DateTimeOffset.UtcNow, user = new { isAuthenticated = context.User.Identity?.IsAuthenticated == true, authenticationType = context.User.Identity?.AuthenticationType, name = context.User.Identity?.Name }, claims = context.User.Claims.Select(claim => new { type = claim.Type, value = claim.Value }), message = "Temporary cloud-returned browser diagnostic." }, ProductEdgeJson.Options); });
// Lifecycle routes get the load result, the configuration and any load error, and the group as a
// whole requires authorization.
var lifecycleRoutes = app.MapGroup("/edge/api/v1/lifecycle");
OblaRo.ProductEdge.ProductEdgeLifecycleHandlers.Map(lifecycleRoutes, loadedConfiguration, edgeConfiguration, runtime, edgeConfigurationError, LocalCloudUser.IsAuthorized, ProductEdgeJson.Options);
lifecycleRoutes.RequireAuthorization();
// Once shutdown has begun, a new portal socket request completes at once; otherwise the session
// runs until the stopping token fires.
app.Map("/ws/portal", context => app.Lifetime.ApplicationStopping.IsCancellationRequested ? Task.CompletedTask : OblaRo.ProductEdge.PortalSession.HandleAsync(context, app.Lifetime.ApplicationStopping));
// Older clients connect on /ws and get the legacy session with the same shutdown rule.
app.Map("/ws", context => app.Lifetime.ApplicationStopping.IsCancellationRequested ? Task.CompletedTask : OblaRo.ProductEdge.LegacyPortalSession.HandleAsync(context, app.Lifetime.ApplicationStopping));
// Local sign-in to this store (LocalSignInRoutes): the answer's access token is the bearer the store routes read.
app.MapLocalSignIn("/api/local-auth");
var legacyLogServer = app.Services.GetRequiredService<LegacyLogServerWriter>();
// Store endpoints are mapped with the same log writer and configuration provider the routes below
// use.
new StoreEndpointScope(legacyLogServer, app.Services.GetRequiredService<EdgeConfigurationProvider>()).Map(app);
// The discovery method is bound directly as the handler, so its own parameters are supplied by
// binding.
app.MapGet("/api/local-printers", PrinterDiscoveryService.DiscoverAsync);
app.MapPost("/api/local-printers/probe", (OblaRo.ProductEdge.LocalPrinterProbeRequest request) => OblaRo.ProductEdge.LocalPrinterProbeService.ProbeAsync(request));
app.MapPost("/api/local-printers/download-pictures", (OblaRo.ProductEdge.LocalPictureDownloadRequest request) => OblaRo.ProductEdge.LocalPictureDownloadService.DownloadAsync(request));
app.MapPost("/api/local-printers/jobs/{jobId}/cancel", (string jobId) => Results.Ok(OblaRo.ProductEdge.ClassicPrinterAgent.Cancel(jobId)));
// Liveness answers with the data directory in use, so a reply shows which directory this instance
// reads.
app.MapGet("/healthz", () => Results.Ok(new { status = "alive", dataDirectory = runtime.DataDirectory }));
app.MapGet("/api/firebird/store-connections", (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdStoreDiagnosticsService service) => request.Host.Host is not ("127.0.0.1" or "localhost") && !LocalCloudUser.IsAuthorized(request) && OblaRo.ProductEdge.FirebirdAdministrationService.NormalizeRequired(organizationId, "organizationId") == OblaRo.ProductEdge.FirebirdAdministrationService.NormalizeRequired(edgeConfiguration?.OrganizationId, "organizationId") && OblaRo.ProductEdge.FirebirdAdministrationService.NormalizeRequired(storeId, "storeId") == OblaRo.ProductEdge.FirebirdAdministrationService.NormalizeRequired(edgeConfiguration?.StoreId, "storeId") ? Results.Ok(service.Describe(organizationId, storeId)) : request.Host.Host is "127.0.0.1" or "localhost" || LocalCloudUser.IsAuthorized(request) ? OblaRo.ProductEdge.Results.TransactionProblem(request, service.Test(organizationId, storeId), ProductEdgeJson.Options) : Microsoft.AspNetCore.Http.Results.Unauthorized());
app.MapGet("/api/firebird/store-connections/{organizationId}/{storeId}", (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdStoreDiagnosticsService service) => request.Host.Host is "127.0.0.1" or "localhost" || LocalCloudUser.IsAuthorized(request) ? OblaRo.ProductEdge.Results.TransactionProblem(request, service.Test(organizationId, storeId), ProductEdgeJson.Options) : Microsoft.AspNetCore.Http.Results.Unauthorized());
// The bootstrap gate runs first; a FirebirdAdministrationException turns into JSON with its title,
// message and own status code rather than a server error.
app.MapGet("/api/firebird/administration-preparations", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdAdministrationService service) => { var denied = await RequireStoreBootstrapReadAsync(request, organizationId, storeId); if (denied != null) return denied; try { return Results.Ok(service.Inspect(organizationId, storeId)); } catch (OblaRo.ProductEdge.FirebirdAdministrationException exception) { return Results.Json(new { title = exception.ResponseTitle, detail = exception.Message }, statusCode: exception.StatusCode); } });
// The legacy log server adds its own routes after the Firebird diagnostic routes.
legacyLogServer.RouteMappings(app);
// One POST route per replica entity, named by the sync contract; each lambda keeps its own
// replica, so each route lists only its table.
foreach (var replica in OblaRo.ProductEdge.ProductEdgeSyncContract.ReplicaEntities.Values)
	app.MapPost(replica.RouteName, (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, Microsoft.Data.Sqlite.SqliteConnection connection) => OblaRo.ProductEdge.Results.TransactionProblem(request, OblaRo.ProductEdge.ProductEdgeSyncApi.List(connection, replica.TableName, organizationId, storeId), ProductEdgeJson.Options)).RequireAuthorization(new AuthorizeAttribute { Roles = "Administrator" }).RequireRateLimiting("product-edge-sync-read");
// After the bootstrap gate, touch items are upserted into Firebird and the caller gets 204 with no
// body.
app.MapPost("/api/cas/items/bootstrap", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdTouchListItemExchangeRequest input, OblaRo.ProductEdge.FirebirdSalesDataMigrationService migration) => { var denied = await RequireStoreBootstrapReadAsync(request, organizationId, storeId); if (denied != null) return denied; await migration.UpsertTouchItemsAsync(organizationId, storeId, input.Items, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.NoContent(); }).RequireAuthorization(new AuthorizeAttribute { Roles = "Administrator"}).RequireRateLimiting("product-edge-sync-read");
// The ?? makes the revocation check run only when the permission check returned null, so a denied
// caller gets the permission answer rather than the revocation one.
app.MapGet("/api/inventory/modifier-classes", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdModifierService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "inventory.modifier_details"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdModifierClass> classes = await service.ReadClassesAsync(organizationId, storeId, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(classes); });
// An input Id of 0 is logged as a new class; the Galaxy Market refresh is requested before
// logging, and the reply tells whether the log write succeeded.
app.MapPost("/api/inventory/modifier-classes", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdModifierClass input, OblaRo.ProductEdge.FirebirdModifierService service, OblaRo.ProductEdge.GalaxyMarketConnector market) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "inventory.modifier_classes"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.FirebirdModifierClass record = await service.SaveClassAsync(organizationId, storeId, input, request.HttpContext.RequestAborted); market.RequestModifierRefresh(); bool logged = await legacyLogServer.TryRecordModifierClassAsync(organizationId, storeId, record.Id, input.Id == 0, record.Description); return Microsoft.AspNetCore.Http.Results.Ok(new { modifier = record, logged }); }).RequireRateLimiting("product-edge-sync-write");
// The client's ExpectedChecksum goes to DeleteClassAsync, and a refresh is requested only after
// the delete returns.
app.MapDelete("/api/inventory/modifier-classes/{id:int}", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, int id, [Microsoft.AspNetCore.Mvc.FromBody] OblaRo.ProductEdge.FirebirdModifierDelete input, OblaRo.ProductEdge.FirebirdModifierService service, OblaRo.ProductEdge.GalaxyMarketConnector market) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "inventory.modifier_classes"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; await service.DeleteClassAsync(organizationId, storeId, id, input.ExpectedChecksum, request.HttpContext.RequestAborted); market.RequestModifierRefresh(); bool logged = await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "MODIFIER", "DELETE", "ID", id); return Microsoft.AspNetCore.Http.Results.Ok(new { logged }); }).RequireRateLimiting("product-edge-sync-write");
// Search uses the details permission, as do the detail reads and writes below.
app.MapGet("/api/inventory/modifier-items/search", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, string search, OblaRo.ProductEdge.FirebirdModifierService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "inventory.modifier_details"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdModifierDetail> items = await service.SearchItemsAsync(organizationId, storeId, search, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(items); });
app.MapGet("/api/inventory/modifier-classes/{classId:int}/details", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, int classId, OblaRo.ProductEdge.FirebirdModifierService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "inventory.modifier_details"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.FirebirdModifierDetails details = await service.ReadDetailsAsync(organizationId, storeId, classId, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(details); });
// The log entry records how many detail rows the saved record holds.
app.MapPost("/api/inventory/modifier-classes/{classId:int}/details", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, int classId, OblaRo.ProductEdge.FirebirdModifierDetailsWrite input, OblaRo.ProductEdge.FirebirdModifierService service, OblaRo.ProductEdge.GalaxyMarketConnector market) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "inventory.modifier_details"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.FirebirdModifierDetails record = await service.SaveDetailsAsync(organizationId, storeId, classId, input, request.HttpContext.RequestAborted); market.RequestModifierRefresh(); bool logged = await legacyLogServer.TryRecordModifierDetailsAsync(organizationId, storeId, classId, record.Rows.Count); return Microsoft.AspNetCore.Http.Results.Ok(new { modifier = record, logged }); }).RequireRateLimiting("product-edge-sync-write");
app.MapGet("/api/menu/pos", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdPosMenuService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.menu_pos"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.FirebirdPosMenuResult result = await service.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(result); });
app.MapGet("/api/menu/pos/items/search", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, string search, OblaRo.ProductEdge.FirebirdPosMenuService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.menu_pos"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdPosMenuItem> items = await service.SearchItemsAsync(organizationId, storeId, search, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(items); });
// The image comes back as a file with range processing on, so clients can ask for parts of it.
app.MapGet("/api/menu/pos/images/{fileName}", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, string fileName, OblaRo.ProductEdge.FirebirdPosMenuService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.menu_pos"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.FirebirdPosMenuImage image = await service.ReadImageAsync(organizationId, storeId, fileName, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.File(image.FullPath, image.ContentType, enableRangeProcessing: true); });
// A body that is not a form, or a form without a "file" field, gets the same 400 message; form
// size limits come from the FormOptions set above.
app.MapPost("/api/menu/pos/images", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdPosMenuService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.menu_pos"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; if (!request.HasFormContentType) return Microsoft.AspNetCore.Http.Results.Json(new { detail = "Choose a picture to import." }, statusCode: 400); Microsoft.AspNetCore.Http.IFormCollection form = await request.ReadFormAsync(request.HttpContext.RequestAborted); Microsoft.AspNetCore.Http.IFormFile? file = form.Files.GetFile("file"); if (file == null) return Microsoft.AspNetCore.Http.Results.Json(new { detail = "Choose a picture to import." }, statusCode: 400); await using Stream content = file.OpenReadStream(); OblaRo.ProductEdge.FirebirdPosMenuImageImportResult result = await service.ImportImageAsync(organizationId, storeId, file.FileName, content, file.Length, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(result); }).RequireRateLimiting("product-edge-sync-write");
// Example: an input IdMenu of 5 is logged as UPDATE, while null or 0 is logged as INSERT with the
// id the save returned.
app.MapPost("/api/menu/pos/screens", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdPosMenuDocument input, OblaRo.ProductEdge.FirebirdPosMenuService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.menu_pos"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.FirebirdPosMenuDocument saved = await service.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted); await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "TOMENU", input.IdMenu is > 0 ? "UPDATE" : "INSERT", "IDMENU", saved.IdMenu!.Value); return Microsoft.AspNetCore.Http.Results.Ok(saved); });
// The body-bound delete request goes to the service, and the delete is logged before the 204.
app.MapDelete("/api/menu/pos/screens/{id:int}", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, int id, [Microsoft.AspNetCore.Mvc.FromBody] OblaRo.ProductEdge.FirebirdPosMenuDeleteRequest input, OblaRo.ProductEdge.FirebirdPosMenuService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.menu_pos"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; await service.DeleteAsync(organizationId, storeId, id, input, request.HttpContext.RequestAborted); await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "TOMENU", "DELETE", "IDMENU", id); return Microsoft.AspNetCore.Http.Results.NoContent(); });
// The permission comes from the "items" replica's WritePermission; a job not found for this
// organization and store gives 404.
app.MapGet("/api/cas/item-transfer/jobs/{id}", async (Microsoft.AspNetCore.Http.HttpRequest request, string id, string organizationId, string storeId, OblaRo.ProductEdge.CasItemTransferService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, OblaRo.ProductEdge.ProductEdgeSyncContract.ReplicaEntities["items"].WritePermission); if (denied != null) return denied; var job = service.Find(id, organizationId, storeId); return job == null ? Microsoft.AspNetCore.Http.Results.NotFound() : Microsoft.AspNetCore.Http.Results.Ok(job); });
// Station setups share the management.stations permission across read, test, save and delete.
app.MapGet("/api/cas/setups", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdCasSetupService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.stations"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdCasSetupDocument> items = await service.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(items); });
// The connection test is a static call, so no setup service is injected for it.
app.MapPost("/api/cas/setups/test", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.CasConnectionTestRequest input) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.stations"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.CasConnectionTestResult result = await OblaRo.ProductEdge.FirebirdCasSetupService.TestConnectionAsync(input, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(result); });
// Here INSERT is chosen only when Id is null, so an Id of 0 is logged as UPDATE, unlike the
// departments route where 0 means INSERT.
app.MapPost("/api/cas/setups", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdCasSetupDocument input, OblaRo.ProductEdge.FirebirdCasSetupService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.stations"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.FirebirdCasSetupDocument saved = await service.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted); await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "CASSETUP", input.Id is null ? "INSERT" : "UPDATE", "ID", saved.Id!.Value); return Microsoft.AspNetCore.Http.Results.Ok(saved); });
// The ExpectedChecksum from the body goes to the CAS setup delete.
app.MapDelete("/api/cas/setups/{id:int}", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, int id, [Microsoft.AspNetCore.Mvc.FromBody] OblaRo.ProductEdge.FirebirdListDepartmentDeleteRequest input, OblaRo.ProductEdge.FirebirdCasSetupService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.stations"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; await service.DeleteAsync(organizationId, storeId, id, input.ExpectedChecksum, request.HttpContext.RequestAborted); await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "CASSETUP", "DELETE", "ID", id); return Microsoft.AspNetCore.Http.Results.NoContent(); });
app.MapGet("/api/departments", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdListDepartmentService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.list_department"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdListDepartmentDocument> items = await service.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(items); });
// Example: an input Id of 12 logs UPDATE, while 0 or null logs INSERT under the id the save
// assigned.
app.MapPost("/api/departments", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdListDepartmentDocument input, OblaRo.ProductEdge.FirebirdListDepartmentService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.list_department"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.FirebirdListDepartmentDocument saved = await service.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted); await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "DPTOLIST", input.Id is > 0 ? "UPDATE" : "INSERT", "ID", saved.Id!.Value); return Microsoft.AspNetCore.Http.Results.Ok(saved); });
app.MapDelete("/api/departments/{id:int}", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, int id, [Microsoft.AspNetCore.Mvc.FromBody] OblaRo.ProductEdge.FirebirdListDepartmentDeleteRequest input, OblaRo.ProductEdge.FirebirdListDepartmentService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.list_department"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; await service.DeleteAsync(organizationId, storeId, id, input, request.HttpContext.RequestAborted); await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "DPTOLIST", "DELETE", "ID", id); return Microsoft.AspNetCore.Http.Results.NoContent(); });
// Touch list routes all use the pos.touch_list_item permission, including the image route.
app.MapGet("/api/touch-list/items", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdTouchListItemService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.touch_list_item"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.FirebirdTouchListResult result = await service.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(result); });
app.MapGet("/api/touch-list/items/search", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, string search, OblaRo.ProductEdge.FirebirdTouchListItemService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.touch_list_item"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; System.Collections.Generic.IReadOnlyList<OblaRo.ProductEdge.FirebirdTouchListCatalogItem> items = await service.SearchItemsAsync(organizationId, storeId, search, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(items); });
// Touch list pictures are read through the POS menu image service, but under the touch list
// permission.
app.MapGet("/api/touch-list/images/{fileName}", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, string fileName, OblaRo.ProductEdge.FirebirdPosMenuService imageService) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.touch_list_item"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.FirebirdPosMenuImage image = await imageService.ReadImageAsync(organizationId, storeId, fileName, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.File(image.FullPath, image.ContentType, enableRangeProcessing: true); });
// The insert is logged with the saved ItemId.
app.MapPost("/api/touch-list/items", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.FirebirdTouchListAddRequest input, OblaRo.ProductEdge.FirebirdTouchListItemService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.touch_list_item"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.FirebirdTouchListItemDocument saved = await service.AddAsync(organizationId, storeId, input, request.HttpContext.RequestAborted); await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "TOITEM", "INSERT", "IDMENU", saved.ItemId); return Microsoft.AspNetCore.Http.Results.Ok(saved); });
app.MapDelete("/api/touch-list/items/{itemId:int}", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, int itemId, [Microsoft.AspNetCore.Mvc.FromBody] OblaRo.ProductEdge.FirebirdTouchListDeleteRequest input, OblaRo.ProductEdge.FirebirdTouchListItemService service) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "pos.touch_list_item"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; await service.DeleteAsync(organizationId, storeId, itemId, input, request.HttpContext.RequestAborted); await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "TOITEM", "DELETE", "IDMENU", itemId); return Microsoft.AspNetCore.Http.Results.NoContent(); });
// Only the provider and whether a license key is set are returned; the key itself is not sent
// back.
app.MapGet("/api/barcode-scanner/settings", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.BarcodeScannerSettings settings) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.store_setup"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; OblaRo.ProductEdge.BarcodeScannerConfiguration configuration = await settings.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(new { configuration.Provider, hasLicense = !string.IsNullOrWhiteSpace(configuration.LicenseKey) }); });
app.MapPost("/api/barcode-scanner/settings", async (Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId, OblaRo.ProductEdge.BarcodeScannerWrite input, OblaRo.ProductEdge.BarcodeScannerSettings settings) => { var denied = await RequireStorePermissionAsync(request, organizationId, storeId, "management.store_setup"); var revoked = denied ?? await RejectRevokedDevicePairingAsync(); if (revoked != null) return revoked; await settings.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted); return Microsoft.AspNetCore.Http.Results.Ok(new { saved = true }); });
// Run blocks until shutdown; the 0 below is the exit code for a normal stop.
app.Run();
return 0;
// Finds the product root in three steps: an environment override, the parent of the assembly
// folder when it holds a product marker, then a walk up from the base directory.
string RepositoryRoot()
{
    var configured = Environment.GetEnvironmentVariable("OBLARO_PRODUCTEDGE_ROOT");
    // A set variable wins even if the folder does not exist; it is only made absolute.
    if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
    var assemblyDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
    if (assemblyDirectory != null)
    {
        // Example: an assembly running from <root>/app yields <root> when <root>/bin or one of the
        // marker files exists.
        var installedRoot = Path.GetFullPath(Path.Combine(assemblyDirectory, ".."));
        if (Directory.Exists(Path.Combine(installedRoot, "bin")) || File.Exists(Path.Combine(installedRoot, "ProductEdge.exe")) || File.Exists(Path.Combine(installedRoot, "ProductEdge.Universal.exe")) || File.Exists(Path.Combine(installedRoot, "portal-manifest.json"))) return installedRoot;
    }
    var current = new DirectoryInfo(AppContext.BaseDirectory);
    while (current != null)
    {
        // The walk also accepts ProductEdge.sln, so a build output folder inside the source tree
        // finds the folder holding the solution.
        if (File.Exists(Path.Combine(current.FullName, "ProductEdge.sln")) || File.Exists(Path.Combine(current.FullName, "ProductEdge.exe")) || File.Exists(Path.Combine(current.FullName, "ProductEdge.Universal.exe")) || File.Exists(Path.Combine(current.FullName, "portal-manifest.json"))) return current.FullName;
        current = current.Parent;
    }
    // Reached only when the walk passes the file system root without a marker.
    throw new InvalidOperationException("Galaxy Market product root could not be located.");
}
// Reads the provider on every call, so a revoked flag in the current configuration blocks store
// routes with 403; a null configuration does not block.
Task<IResult?> RejectRevokedDevicePairingAsync()
    => Task.FromResult<IResult?>(app.Services.GetRequiredService<EdgeConfigurationProvider>().Configuration?.Revoked == true
        ? Results.Json(new { Message = "This device's pairing with Galaxy Market was revoked. Pair it again." }, statusCode: StatusCodes.Status403Forbidden)
        : null);
// Bootstrap data is for a signed-in administrator of this host, and once the host is paired, only
// for the paired store.
Task<IResult?> RequireStoreBootstrapReadAsync(Microsoft.AspNetCore.Http.HttpRequest request, string organizationId, string storeId)
{
    // Not authorized gives 401 before pairing is even looked at.
    if (!LocalCloudUser.IsAuthorized(request))
        return Task.FromResult<IResult?>(Results.Json(new { Message = "Product Edge authentication is required." }, statusCode: StatusCodes.Status401Unauthorized));
    var paired = app.Services.GetRequiredService<EdgeConfigurationProvider>().Configuration;
    // Ids match only when both parse as GUIDs and are equal, so two identical non-GUID strings do
    // not match, while upper and lower case forms of one GUID do.
    static bool Same(string? left, string? right) => Guid.TryParse(left, out var first) && Guid.TryParse(right, out var second) && first == second;
    // Because && binds tighter than ||, an unpaired host allows any ids, while a paired host needs
    // both organization and store to match, else 403.
    return Task.FromResult<IResult?>(paired == null || Same(organizationId, paired.OrganizationId) && Same(storeId, paired.StoreId)
        ? null
        : Results.Json(new { Message = "This Product Edge serves another store." }, statusCode: StatusCodes.Status403Forbidden));
}
