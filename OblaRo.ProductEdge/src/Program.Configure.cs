/*
 * Wires the Product Edge host. ConfigureServices fills the container that ConfigureApplication and
 * its handlers later resolve from. ConfigureApplication adds security headers, static files and
 * CORS, then maps four route sets: the rate-limited /api/v1 routes, the token-free /v1 bridge for
 * this computer, the admin group, and the caller-authorized capture group. Most admin store routes
 * first check a station token through RequireStationScope, which tries a file-backed binding
 * before the claimed database, and then pass a Firebird role or store gate before their service
 * runs. The Classify methods turn a failed SQLite open, debug read or Firebird command into
 * diagnostic findings. RefuseInstallerOperation screens the command-line arguments before anything
 * starts.
 */
using System.Data;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Net;
using System.Net.NetworkInformation;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Threading.RateLimiting;
using System.Text.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ExcelDataReader;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using OblaRo.PrinterDiscovery;
using Microsoft.Extensions.Hosting.WindowsServices;
using Microsoft.Extensions.Http;
using SkiaSharp;
using Microsoft.Data.Sqlite;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public partial class Program
{
    static readonly Char[] Padding = { '=' };
    static readonly TimeSpan MutationLockTimeout = TimeSpan.FromSeconds(35);

    // The installer's operations belong to EdgeServerSetup.exe: given here, they are refused (exit code 2)
    // before RunAsync starts anything.
    static Boolean RefuseInstallerOperation(String[] args)
    {
        // Each flag is matched as a whole argument, ignoring case, so "--SILENT" counts but
        // "--silent=true" does not. The four booleans are summed into opCount; for example
        // "--silent --repair" gives 2.
        Boolean silent = args.Contains("--silent", StringComparer.OrdinalIgnoreCase);
        Boolean installStartup = args.Contains("--install-startup", StringComparer.OrdinalIgnoreCase);
        Boolean register = args.Contains("--register", StringComparer.OrdinalIgnoreCase);
        Boolean repair = args.Contains("--repair", StringComparer.OrdinalIgnoreCase);
        Int32 opCount = (silent ? 1 : 0) + (installStartup ? 1 : 0) + (register ? 1 : 0) + (repair ? 1 : 0);
        // With no installer flag the caller goes on to start normally. Both other outcomes return
        // true so that it stops.
        if (opCount == 0) return false;
        // Two or more flags are reported as one usage error with exit code 2; none of them is
        // acted on.
        if (opCount > 1)
        {
            Console.Error.WriteLine("Choose only one startup operation.");
            Environment.ExitCode = 2;
            return true;
        }
        // Exactly one flag also ends with exit code 2. The message points to the setup program,
        // and nothing is installed, registered or repaired in this process.
        Console.WriteLine("Product Edge runs as a Windows Service. Install or update it with EdgeServerSetup.exe.");
        Environment.ExitCode = 2;
        return true;
    }

    /// <summary>
    /// Returns a task that completes once the token is cancelled. If the token is already
    /// cancelled, Register runs the callback at once, so the returned task is already complete.
    /// RunContinuationsAsynchronously keeps code awaiting this task from running inline on the
    /// thread that calls Cancel. TrySetResult tolerates a second completion attempt without
    /// throwing.
    /// </summary>
    static Task WaitUntilCancelledAsync(CancellationToken token)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        token.Register(() => done.TrySetResult());
        return done.Task;
    }

    /// <summary>
    /// Registers the services that the endpoint handlers and static guards resolve, nearly all as
    /// singletons, so one instance serves every request. It has to run before the app is built,
    /// because ConfigureApplication and the handlers resolve services with GetRequiredService,
    /// which throws when a type is not registered.
    /// </summary>
    public static void ConfigureServices(WebApplicationBuilder builder)
    {
        // The data folder comes from the machine-wide configuration's ProgramData entry and is
        // handed to the machine identity registration.
        String dataFolder = EdgeStartupRegistration.MachineConfiguration("ProgramData").Data;
        builder.Services.AddProductEdgeMachineIdentity(dataFolder);
        builder.Services.AddSingleton<OblaRoMarketLicenseService>();
        builder.Services.AddProductEdgeKeyRing();
        builder.Services.AddProductEdgeAccessLog(); builder.Services.AddProductEdgeRegistration();
        builder.Services.AddSingleton<EdgeSetupService>();
        // Out: ItemDescriptionService, CatalogBackupImporter and ExcelCatalogValidator, registrations of no class, called by nothing else.
        builder.Services.AddSingleton<DatabaseBrowserService>(); builder.Services.AddSingleton<GenericColumnMapper>(); builder.Services.AddSingleton<XlsSheetReader>(); builder.Services.AddSingleton<PaginationService>(); builder.Services.AddSingleton<CatalogDraftStore>();
        // Catalog drafts publish through the direct Firebird write of their category (and of the others it serves).
        builder.Services.AddSingleton<FirebirdTaxTableRepository>(); builder.Services.AddSingleton<FirebirdTaxTableWriteBackService>(); builder.Services.AddSingleton<FirebirdTaxTableService>(); builder.Services.AddSingleton<FirebirdInventoryAdjustmentService>(); builder.Services.AddSingleton<FirebirdDirectReplicaWriteService>();
        builder.Services.AddSingleton<PaymentDeviceScanner>();
        builder.Services.AddSingleton<FirebirdDiscountService>();
        builder.Services.AddSingleton<FirebirdCouponService>();
        builder.Services.AddSingleton<CertificateTrustService>();
        // The product-data providers (Go-UPC, UPCitemdb, OpenAI, the managed gateway), their keys in the
        // Firebird SETUP row, the UPC photo tickets and the background item photo; each client from the factory.
        builder.Services.AddHttpClient();
        // WithClient resolves IHttpClientFactory, so AddHttpClient above has to be registered for
        // these factories to work. Each type built this way receives its own named client.
        builder.Services.AddSingleton<InvoiceInstallationAccess>(); builder.Services.AddSingleton(WithClient<ManagedProviderGateway>);
        builder.Services.AddSingleton<FirebirdGoUpcSettings>(); builder.Services.AddSingleton<IUpcCredentialStorage, FirebirdUpcSettings>(); builder.Services.AddSingleton<FirebirdOpenAiPluSettings>(); builder.Services.AddSingleton<FirebirdPluPhotoLimitSettings>();
        // The interface is registered as a forward to the concrete OpenAiPluKeys singleton. Code
        // asking for either type therefore shares one instance and its state.
        builder.Services.AddSingleton<GoUpcKeys>(); builder.Services.AddSingleton<UpcItemDbKeys>(); builder.Services.AddSingleton<OpenAiPluKeys>(); builder.Services.AddSingleton<IOpenAiPluKeys>(services => services.GetRequiredService<OpenAiPluKeys>());
        builder.Services.AddSingleton<IPluGeneratedImages, PluGeneratedImages>(); builder.Services.AddSingleton(WithClient<UpcPhotos>);
        builder.Services.AddSingleton(WithClient<GoUpcService>); builder.Services.AddSingleton(WithClient<UpcItemDbService>); builder.Services.AddSingleton(WithClient<OpenAiPluService>); builder.Services.AddSingleton<CombinedUpcService>();
        // The hosted service is resolved from the singleton registration instead of using
        // AddHostedService<T>. That way the background loop and the instance injected into
        // handlers are the same object; AddHostedService<ItemAutomaticPhoto>() would create a
        // second one.
        builder.Services.AddSingleton<ItemAutomaticPhoto>(); builder.Services.AddHostedService(services => services.GetRequiredService<ItemAutomaticPhoto>());
        // The menu service, the photo helper with its named client, and the player access check
        // are the services the digital-menu routes below take as parameters.
        builder.Services.AddSingleton<FirebirdDigitalMenuService>(); builder.Services.AddSingleton(WithClient<DigitalMenuPhotos>); builder.Services.AddSingleton<DigitalMenuPlayerAccess>();
        builder.Services.AddSingleton<FirebirdStationService>();
        builder.Services.AddSingleton<IFirebirdEmployeeGateway, FirebirdEmployeeGateway>(); builder.Services.AddSingleton<FirebirdEmployeeAuthenticationService>();
        builder.Services.AddSingleton<WindowsPrinterService>();
        // Forwarding keeps one WindowsPrinterService instance behind both the spooler interface
        // and the concrete type that the printer routes inject.
        builder.Services.AddSingleton<IWindowsReceiptSpooler>(services => services.GetRequiredService<WindowsPrinterService>());
        builder.Services.AddSingleton<BluetoothPairingHandoff>();
        builder.Services.AddSingleton<WindowsBluetoothPrinterService>();
        builder.Services.AddSingleton<WindowsReceiptPrinterTest>();
        builder.Services.AddSingleton<WindowsPaymentDeviceService>();
        // The market connector syncs in the background; the market photo host and the online photo URLs are its own.
        builder.Services.AddSingleton<IParentPhotoPublisher, CloudflareProductPhotos>(); builder.Services.AddSingleton<IOnlineItemPhotoUrlStore, FirebirdOnlineItemPhotoUrlStore>();
        // As with the item photo service, the connector's background work and the instance that
        // the market routes call are one object.
        builder.Services.AddSingleton<GalaxyMarketConnector>(); builder.Services.AddHostedService(services => services.GetRequiredService<GalaxyMarketConnector>());
        // The cloud link's device token is read again from PELRAVEL.DAT (PRODUCTEDGETOKEN) at start and whenever the file changes.
        builder.Services.AddHostedService<ProductEdgePelravelTokenMonitor>();
        // Integrated POS captures: the caller is known by its station token (the scheme is added by CallerContextAuthorization).
        builder.Services.AddAuthentication(CallerContextAuthentication.SchemeName); builder.Services.AddAuthorization(); builder.Services.AddSingleton<Microsoft.AspNetCore.Authorization.IAuthorizationHandler, CallerContextAccessHandler>();
        // The capture store and the POS journal are singletons shared by every route in the
        // capture group, so state they keep in memory spans requests.
        builder.Services.AddSingleton<IntegratedCaptureStore>(); builder.Services.AddSingleton<IntegratedPosJournal>();
    }

    /// <summary>
    /// Creates T through ActivatorUtilities, passing an HttpClient explicitly and letting the
    /// container fill the other constructor parameters. The client is named after the type's short
    /// name, for example "UpcPhotos", so any named-client configuration under that name applies.
    /// Every WithClient registration is a singleton, so each type keeps its one client for the life
    /// of the process.
    /// </summary>
    static T WithClient<T>(IServiceProvider services) where T : class
        => ActivatorUtilities.CreateInstance<T>(services, services.GetRequiredService<IHttpClientFactory>().CreateClient(typeof(T).Name));

    /// <summary>
    /// Must be called on the app built from ConfigureServices' container. The locals database and
    /// legacyLogServer shadow the static fields of the same names. Handlers mapped here therefore
    /// use the instances resolved below, while static guards such as RequireFirebirdSetupAsync and
    /// OperationalBusinessGate read the static database field.
    /// </summary>
    public static void ConfigureApplication(WebApplication app)
    {
        String dataFolder = EdgeStartupRegistration.MachineConfiguration("ProgramData").Data;
        String publicKeyToken = ProductEdgeRuntimeConfigurationStore.RequireConfigured().SecureToken;
        EdgeDatabase database = app.Services.GetRequiredService<EdgeDatabase>();
        LegacyLogServerWriter legacyLogServer = app.Services.GetRequiredService<LegacyLogServerWriter>();
        // This middleware is first in the pipeline, so every response gets these headers,
        // including static files and answers that later middleware ends early. The headers are set
        // before next runs because they can no longer be changed once the response has started.
        app.Use(async (context, next) => {
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            context.Response.Headers["X-Frame-Options"] = "DENY";
            await next(context);
        });
        // Static files are served before any mapped endpoint executes. A matching file request
        // ends here without running an endpoint, its filters or its rate limit.
        app.UseStaticFiles();
        app.UseCors();
        (app.Services.GetRequiredService<OblaRoMarketLicenseService>() as IDisposable)?.Dispose();

        // Every route on localApi carries the "local-api" rate-limiting policy, and so do groups
        // built from it, such as admin and the routes CallerContextAuthorization maps. The native
        // /v1 group and the capture group are mapped on app and do not carry it.
        var localApi = app.MapGroup("/api/v1").RequireRateLimiting("local-api");
        // A fixed liveness answer carrying the build version and API level. It needs no token and
        // no store context.
        localApi.MapGet("/ping", () => ProductApiResponse.Ok(new PingResponse(true, "OblaRo Product Edge is running locally.", ProductEdgeVersion.Version, ProductEdgeVersion.ApiLevel)));
        // Builds one snapshot per policy that FirewallService evaluates. Protocol, group and
        // edge-traversal text are fixed. Enabled, profile and action are strings derived from
        // booleans; for example Exists false gives enabled "False". A closed policy reports status
        // "blocked" whatever its message says.
        localApi.MapGet("/firewall", () =>
        {
            var policies = new FirewallService().Evaluate();
            var snapshots = policies.Select(policy => new
            {
                ruleName = policy.RuleName,
                service = policy.ServiceName,
                localPort = policy.LocalPort,
                protocol = "TCP",
                displayGroup = "OblaRo Product Edge",
                enabled = policy.Exists ? "True" : "False",
                profile = policy.IsSuitableProfile ? "Any" : "None",
                action = policy.IsSuitableProtocol ? "Allow" : "None",
                edgeTraversalPolicy = "DeferToUser",
                status = policy.IsClosed ? "blocked" : policy.Message
            }).Cast<Object>().ToArray();
            return ProductApiResponse.Ok(new FirewallStatusResponse("Windows Firewall policy is evaluated without enumerating other machine firewall rules, IDs, or unrelated services.", snapshots));
        });
        // Missing organizationId or storeId query values, including values that are blank after
        // trimming, only add a warning log with a fresh GUID as correlation id. The answer is the
        // same either way: an empty match list with token health false.
        localApi.MapGet("/archer/search", async (String query, HttpContext context) => { String organizationId = ArcherProfileString(context, "organizationId"), storeId = ArcherProfileString(context, "storeId"); if (String.IsNullOrWhiteSpace(organizationId) || String.IsNullOrWhiteSpace(storeId)) await database.WriteLogAsync("Warning", "Archer", $"POS server query context is missing for Archer search '{query}'.", Guid.NewGuid().ToString("D")); return ProductApiResponse.Ok(new ArcherSearchResponse($"Archer search uses the configured provider when one is active; otherwise it had no external match for {query}.", []) { TokenHealth = new ArcherTokenHealthStatus(false, null) }); });
        // Every resolve is answered with NEEDS_REVIEW, the request barcode echoed into three
        // fields, and the current UTC time. The context check here only writes a log entry.
        localApi.MapPost("/archer/resolve", async (ArcherResolveRequest request, HttpContext context) => { String organizationId = ArcherProfileString(context, "organizationId"), storeId = ArcherProfileString(context, "storeId"); if (String.IsNullOrWhiteSpace(organizationId) || String.IsNullOrWhiteSpace(storeId)) await database.WriteLogAsync("Warning", "Archer", "POS server context missing for Archer resolve.", Guid.NewGuid().ToString("D")); return ProductApiResponse.Ok(new ArcherResolveResponse($"No Archer match for {request.Barcode}.", "NEEDS_REVIEW", request.Barcode, request.Barcode, request.Barcode, null, DateTimeOffset.UtcNow)); });
        // Token status is fixed as not healthy, with no detail.
        localApi.MapGet("/archer/tokens/status", (HttpContext context) => ProductApiResponse.Ok(new ArcherTokenHealthStatus(false, null)));
        // The claim body is bound but ignored, and the reply never grants a license.
        localApi.MapPost("/archer/license/claim", (ArcherLicenseClaimRequest _) => ProductApiResponse.Ok(new ArcherLicenseClaimResponse(false, "Archer must be connected from the backoffice using a license provisioned for this business.")));
        // Lists installed Windows printers. Each id is "printer-" plus the name lowercased with
        // spaces replaced by hyphens, so "Front Desk" becomes "printer-front-desk". Other
        // characters are kept as they are, and the numeric fields are left at 0.
        localApi.MapGet("/printers", () =>
        {
            var printers = new List<PrinterProfile>();
            foreach (var printer in new WindowsPrinterService().Read().Select(installed => installed.Name))
            {
                printers.Add(new PrinterProfile($"printer-{printer.ToLowerInvariant().Replace(' ', '-')}", printer, "windows", printer, null, 0, 0));
            }
            return ProductApiResponse.Ok(new PrinterListResponse(printers));
        });
        // Mapped as POST although the handler takes no input and only returns the available
        // providers.
        localApi.MapPost("/payments/providers", () => ProductApiResponse.Ok(PaymentProviders.Available()));
        // The charge result goes out through Results.Ok without the ProductApiResponse wrapper the
        // neighbouring routes use, so its JSON shape differs from theirs.
        localApi.MapPost("/payments/{paymentId}/charge", (String paymentId, PaymentChargeRequest request) => Results.Ok(PaymentProviders.Charge(paymentId, request)));
        // The launch request is bound but not read. Every call gets the same success answer with
        // one fixed identity note.
        localApi.MapPost("/station/launch", (StationLaunchRequest request) =>
        {
            var launch = new StationLaunchResponse(true, new[] { "Identity received from explicit OblaRo server registration." }, null);
            return ProductApiResponse.Ok(launch);
        });
        // Local sign-in (LocalSignInRoutes): the answer's access token is the bearer the store's gates read.
        localApi.MapLocalSignIn("/local-auth");

        // The 003 image helper's bridge: no token, this computer only, one 64-hex ticket per request.
        var native = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
            LocalEdgeAdministratorRequired(context.HttpContext.Request) ?? (Regex.IsMatch(context.HttpContext.GetRouteValue("ticket") as String ?? "", "^[a-f0-9]{64}$") ? await next(context) : Results.NotFound()));
        // The group filter has already required a local caller and a ticket of exactly 64
        // lowercase hex digits. Anything else, such as uppercase hex or 63 digits, was answered
        // 404 before this handler ran. This GET only reports whether the ticket is still waiting
        // for an image.
        native.MapGet("/clipboard-image-native/{ticket}", (String ticket, ClipboardImageTransfer transfers) => transfers.Pending(ticket) ? Results.Ok() : Results.NotFound());
        native.MapPost("/clipboard-image-native/{ticket}", async (String ticket, HttpRequest request, ClipboardImageTransfer transfers) =>
        {
            // The size limit can only be changed before the body is read, which is why it is
            // raised first. Once the server has started reading, IsReadOnly is true and the
            // pattern leaves the default limit in place.
            if (request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit) limit.MaxRequestBodySize = ClipboardImageTransfer.MaxBytes;
            using MemoryStream image = new();
            // The whole body is buffered in memory, up to the limit that applies. Supply decides
            // whether the bytes are accepted for the ticket, and a refusal becomes 400.
            await request.Body.CopyToAsync(image, request.HttpContext.RequestAborted);
            return transfers.Supply(ticket, image.ToArray()) ? Results.NoContent() : Results.BadRequest();
        });
        // These three routes call the handoff's claim, authorize and complete steps for a ticket.
        // Claim answers 404 when the handoff returns nothing, and the other two answer 409 when it
        // refuses the step.
        native.MapPost("/bluetooth-pair-native/{ticket}/claim", async (String ticket, BluetoothPairingHandoff handoff) => await handoff.ClaimAsync(ticket) is { } claim ? Results.Ok(claim) : Results.NotFound());
        native.MapPost("/bluetooth-pair-native/{ticket}/authorize", async (String ticket, BluetoothPairingSelection input, BluetoothPairingHandoff handoff) => await handoff.AuthorizeSelectedAsync(ticket, input.Target) ? Results.NoContent() : Results.Conflict());
        native.MapPost("/bluetooth-pair-native/{ticket}/complete", async (String ticket, BluetoothPairingCompletion input, BluetoothPairingHandoff handoff) => await handoff.CompleteAsync(ticket, input) ? Results.NoContent() : Results.Conflict());

        // Endpoint filters run in the order they are added. AdminTokenFilter therefore sees each
        // admin request first, and the access log filter runs only for requests it lets through.
        // Because the group is nested under localApi, it also keeps the local-api rate limit.
        var admin = localApi.MapGroup("/admin").AddEndpointFilter<AdminTokenFilter>().AddEndpointFilter<AdminAccessLogFilter>();
        // Reads setup through a new EdgeSetupService over the local database rather than the
        // injected singleton. The answer uses the ProductApiResponse wrapper, unlike the
        // ready/body answers of the routes below.
        admin.MapGet("/setup", async () => ProductApiResponse.Ok(await new EdgeSetupService(database).ReadAsync())).DisableAntiforgery();
        // The check runs before apply. A null check result means the source cannot be used on this
        // server and returns 409 with the fixed unavailable body, so ApplyAsync is not reached.
        // Otherwise ready mirrors whether apply produced a body. This route takes the source id
        // from the path; the next three setup writes take it from the request body.
        admin.MapPost("/setup/apply/{sourceId}", async (String sourceId, EdgeSetupRequest request, EdgeSetupService setup, CancellationToken token) => { if (await setup.CheckAsync(sourceId, request, token) == null) return Results.Conflict(UnavailableResult()); var body = await setup.ApplyAsync(sourceId, request, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();
        admin.MapPost("/setup/source-selection", async (EdgeSetupRequest request, EdgeSetupService setup, CancellationToken token) => { if (await setup.CheckAsync(request.SourceId, request, token) == null) return Results.Conflict(UnavailableResult()); var body = await setup.ApplyAsync(request.SourceId, request, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();
        // Both option routes create a service over the injected EdgeDatabase and only test the
        // source. The POST variant binds a request body but does not pass it on, so both routes
        // give the same result for the same id.
        admin.MapGet("/setup/option/{sourceId}", async (String sourceId, EdgeDatabase source, CancellationToken token) => { EdgeSetupResult? body = await new EdgeSetupService(source).TestAsync(sourceId, token); return body == null ? Results.Conflict(UnavailableResult()) : Results.Ok(body); }).DisableAntiforgery();
        admin.MapPost("/setup/option/{sourceId}/test", async (String sourceId, EdgeSetupRequest request, EdgeDatabase source, CancellationToken token) => { EdgeSetupResult? body = await new EdgeSetupService(source).TestAsync(sourceId, token); return body == null ? Results.Conflict(UnavailableResult()) : Results.Ok(body); }).DisableAntiforgery();
        admin.MapPost("/setup/source/table", async (EdgeSetupRequest request, EdgeSetupService setup, CancellationToken token) => { if (await setup.CheckAsync(request.SourceId, request, token) == null) return Results.Conflict(UnavailableResult()); var body = await setup.ApplyAsync(request.SourceId, request, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();
        admin.MapPost("/setup/source/connect", async (EdgeSetupRequest request, EdgeSetupService setup, CancellationToken token) => { if (await setup.CheckAsync(request.SourceId, request, token) == null) return Results.Conflict(UnavailableResult()); var body = await setup.ApplyAsync(request.SourceId, request, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();
        // Here ready is true exactly when the service returned a body, and the status is always
        // 200.
        admin.MapGet("/setup/background", async (EdgeSetupService setup, CancellationToken token) => { var body = await setup.ReportAsync(token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();
        admin.MapPost("/setup/background/{environment}", async (String environment, EdgeSetupService setup, CancellationToken token) => { var body = await setup.ApplyBackgroundAsync(environment, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();

        // Paging falls back to page 1 and 50 rows when the query omits them; for example ?page=3
        // gives CatalogAsync(3, 50). Any bounds on these values are left to
        // DatabaseBrowserService.
        admin.MapGet("/database/catalog", async (Int32? page, Int32? pageSize, DatabaseBrowserService browser, CancellationToken token) =>
        {
            var body = await browser.CatalogAsync(page.GetValueOrDefault(1), pageSize.GetValueOrDefault(50), token);
            return Results.Ok(new { ready = body != null, body });
        }).DisableAntiforgery();
        admin.MapGet("/database/table/{name}", async (String name, Int32? page, Int32? pageSize, DatabaseBrowserService browser, CancellationToken token) =>
        {
            // Table browsing uses the same defaults. The table name is taken from the path as
            // given.
            var body = await browser.TableAsync(name, page.GetValueOrDefault(1), pageSize.GetValueOrDefault(50), token);
            return Results.Ok(new { ready = body != null, body });
        }).DisableAntiforgery();
        admin.MapPost("/database/table/{name}/import", async (String name, HttpRequest http, GenericColumnMapper mapper, CancellationToken token) =>
        {
            // When the reported limit is a number below 25,000,000 bytes it is raised to that
            // size. A higher or null value is left unchanged.
            if (http.GetRequestBodyMaximumSize() is Int64 limit && limit < 25_000_000)
                http.SetRequestBodyMaximumSize(25_000_000);
            XlsImportFile file;
            try { file = await XlsImportFile.ReadVisitedAsync(http, token); }
            catch (BadHttpRequestException ex)
            {
                // Messages that start with "Unsupported file" reach the caller as written. Any
                // other read failure gets the generic 25 MB hint.
                String message = ex.Message.StartsWith("Unsupported file", StringComparison.Ordinal) ? ex.Message : "Select a valid .xls or .xlsx file up to 25 MB.";
                return Results.BadRequest(new { error = message });
            }
            // The preview supplies suggested column mappings, and the next call applies them in
            // the same request. The import therefore uses the automatic mapping, with no step in
            // between to change it.
            var preview = mapper.Preview(name, file.Bytes, file.FileName, file.MediaType);
            var body = await mapper.ApplyAsync(name, file.Bytes, new GenericColumnMapRequest(file.FileName, file.MediaType, preview.SuggestedMappings, false), token);
            return Results.Ok(new { ready = body != null, body });
        }).DisableAntiforgery();

        // Status counts as ready only when a database identity is present. A status body without
        // one still answers ready false.
        admin.MapGet("/sync/status", async (EdgeDatabase source, CancellationToken token) => { var body = await source.ReadSyncStatusAsync(token); return Results.Ok(new { ready = body != null && body.DatabaseIdentity != null, body }); }).DisableAntiforgery();
        admin.MapPost("/sync/status", async (EdgeSyncStatusRequest request, EdgeDatabase source, CancellationToken token) => { var body = await source.ReadSyncStatusAsync(request, token); return Results.Ok(new { ready = body != null && body.DatabaseIdentity != null, body }); }).DisableAntiforgery();
        // Both push and pull pass null as their first argument.
        admin.MapPost("/sync/push", async (EdgeDatabase source, CancellationToken token) => { var body = await source.PushSnapshotAsync(null, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();
        admin.MapGet("/sync/pull", async (EdgeDatabase source, CancellationToken token) => { var body = await source.PullSnapshotAsync(null, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();
        // Reports default to a limit of 50 only when limit is absent, and newestFirst and
        // modifiedSince arrive as null when omitted. The log route below defaults its limit to
        // 200.
        admin.MapGet("/sync/import-reports", async (Int32? limit, Boolean? newestFirst, DateTime? modifiedSince, EdgeDatabase source, CancellationToken token) => { var body = await source.ReadImportReportsAsync(limit.GetValueOrDefault(50), newestFirst, modifiedSince, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();
        admin.MapGet("/sync/logs", async (Int32? limit, DateTime? since, String? minimumLevel, EdgeDatabase source, CancellationToken token) => { var body = await source.ReadVerifiedLogsAsync(limit.GetValueOrDefault(200), since, minimumLevel, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();

        // Every filter is optional and reaches the store as null when omitted. The enum filters
        // bind from their names, and an unrecognised name fails binding with 400 before the
        // handler runs.
        admin.MapGet("/catalogs/drafts", async (String? sourceKind, String? sourceReference, String? operationId, CatalogCategory? targetCategory, CatalogDraftStatus? status, DateTimeOffset? modifiedSince, CatalogDraftStore drafts, CancellationToken token) =>
        {
            Object? body = await drafts.ListAsync(sourceKind, sourceReference, operationId, targetCategory, status, modifiedSince, token);
            return Results.Ok(new { ready = body != null, body });
        }).DisableAntiforgery();
        admin.MapPost("/catalogs/drafts", async (CatalogDraftCreateRequest request, CatalogDraftStore drafts, CancellationToken token) =>
        {
            Object? body = await drafts.SaveAsync(request, token);
            return Results.Ok(new { ready = body != null, body });
        }).DisableAntiforgery();
        // The with-expression replaces any DraftId in the body with the path value, so a PUT saves
        // the draft named in the URL. POST keeps whatever DraftId the body carries.
        admin.MapPut("/catalogs/drafts/{draftId}", async (String draftId, CatalogDraftCreateRequest request, CatalogDraftStore drafts, CancellationToken token) =>
        {
            Object? body = await drafts.SaveAsync(request with { DraftId = draftId }, token);
            return Results.Ok(new { ready = body != null, body });
        }).DisableAntiforgery();
        admin.MapGet("/catalogs/drafts/{draftId}", async (String draftId, CatalogDraftStore drafts, CancellationToken token) =>
        {
            CatalogDraftDocument? body = await drafts.ReadAsync(draftId, token);
            return Results.Ok(new { ready = body != null, body });
        }).DisableAntiforgery();
        // Validate, publish and the approval routes answer ready false with a null body, still
        // with status 200, when the store returns null.
        admin.MapPost("/catalogs/drafts/{draftId}/validate", async (String draftId, CatalogDraftStore drafts, CancellationToken token) => { Object? body = await drafts.ValidateAsync(draftId, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();
        admin.MapPost("/catalogs/drafts/{draftId}/publish", async (String draftId, CatalogDraftStore drafts, CancellationToken token) => { Object? body = await drafts.PublishAsync(draftId, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();
        admin.MapGet("/catalogs/drafts/{draftId}/approval", async (String draftId, CatalogDraftStore drafts, CancellationToken token) => { Object? body = await drafts.ApprovalAsync(draftId, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();
        // The body is optional. Without a body, or without a Note in it, null is passed as the
        // note.
        admin.MapPost("/catalogs/drafts/{draftId}/approve", async (String draftId, CatalogDraftApprovalRequest? request, CatalogDraftStore drafts, CancellationToken token) => { Object? body = await drafts.ApproveAsync(draftId, request?.Note, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();
        admin.MapPost("/catalogs/drafts/{draftId}/request-change", async (String draftId, CatalogDraftApprovalRequest? request, CatalogDraftStore drafts, CancellationToken token) => { Object? body = await drafts.RequestChangesAsync(draftId, request?.Note, token); return Results.Ok(new { ready = body != null, body }); }).DisableAntiforgery();

        // OrganizationId and StoreId are bound as their own types and unwrapped with .Value. The
        // reply copies ready and message from the service result, so a failed read still answers
        // 200.
        admin.MapGet("/discounts", async (OrganizationId organization, StoreId store, FirebirdDiscountService discounts, CancellationToken token) =>
        {
            FirebirdDiscountListResult result = await discounts.ListAsync(organization.Value, store.Value, token);
            return Results.Ok(new { ready = result.Ready, discounts = result.Discounts, message = result.Message });
        }).DisableAntiforgery();
        // id comes from the query string and may be absent. It is handed to SaveAsync together
        // with the body exactly as received.
        admin.MapPost("/discounts", async (Int32? id, FirebirdDiscountRequest request, OrganizationId organization, StoreId store, FirebirdDiscountService discounts, CancellationToken token) =>
        {
            FirebirdDiscountSaveResult result = await discounts.SaveAsync(organization.Value, store.Value, id, request, token);
            return Results.Ok(new { ready = result.Ready, discount = result.Discount, message = result.Message });
        }).DisableAntiforgery();
        admin.MapGet("/coupons", async (OrganizationId organization, StoreId store, FirebirdCouponService coupons, CancellationToken token) =>
        {
            FirebirdCouponListResult result = await coupons.ListAsync(organization.Value, store.Value, token);
            return Results.Ok(new { ready = result.Ready, coupons = result.Coupons, message = result.Message });
        }).DisableAntiforgery();
        admin.MapPost("/coupons", async (Int32? id, FirebirdCouponRequest request, OrganizationId organization, StoreId store, FirebirdCouponService coupons, CancellationToken token) =>
        {
            FirebirdCouponSaveResult result = await coupons.SaveAsync(organization.Value, store.Value, id, request, token);
            return Results.Ok(new { ready = result.Ready, coupon = result.Coupon, message = result.Message });
        }).DisableAntiforgery();

        // The viewer ticket is taken from the Authorization header or from the ticket query value.
        // Its grant must name the same organization and store as the request; a missing, unknown
        // or mismatched ticket answers 401. The attachment is streamed from its full path with
        // range support so a player can seek; only media "video" sets an explicit video/mp4 type.
        admin.MapGet("/digital-menu/att", async (HttpRequest http, OrganizationId organization, StoreId store, DigitalMenuPlayerAccess access, DigitalMenuPhotos photos, FirebirdDigitalMenuService service) => {
            String? ticket = access.TicketFrom(http.Headers.Authorization.ToString(), http.Query["ticket"]);
            if (ticket is null || !photos.TryViewerTicket(ticket, out DigitalMenuPlayerAccess.Grant grant) || grant!.OrganizationId != organization.Value || grant.StoreId != store.Value) return Results.Unauthorized();
            DigitalMenuEntertainment? attachment = (await service.EntertainmentAsync(organization.Value, store.Value, http.HttpContext.RequestAborted)).Attachment; if (attachment is null) return Results.NotFound(); return TypedResults.PhysicalFile(Path.GetFullPath(attachment.AttPath), contentType: attachment.Media == "video" ? "video/mp4" : null, enableRangeProcessing: true);
        }).DisableAntiforgery();
        // The role gate runs first. The player grant from the X-Edge-Player-Grant header then
        // supplies the organization and store, so the menu list is read for the grant's store and
        // not from values in the URL.
        admin.MapGet("/digital-menu/{menuId}/player", async (
            HttpRequest request,
            String menuId,
            String? revision,
            DigitalMenuPlayerAccess access,
            FirebirdDigitalMenuService service) =>
        {
            if (await RequireFirebirdSetupAsync() is { } rejected) return rejected;
            CancellationToken ct = request.HttpContext.RequestAborted;
            DigitalMenuPlayerAccess.Grant? grant = await RequirePlayerAccess(request, access);
            if (grant is null)
                return Results.Unauthorized();
            DigitalMenu[] menus = await service.ReadAsync(grant.OrganizationId, grant.StoreId, ct);
            // The path id is unescaped before comparison, so "menu%201" matches id "menu 1".
            // Inactive or deleted menus count as not found.
            DigitalMenu? menu = menus.FirstOrDefault(m => m.Id == Uri.UnescapeDataString(menuId) && m.Active && !m.Deleted);
            if (menu is null)
                return Results.NotFound();
            String activeRevision = DigitalMenuPlayerAccess.Revision(menu);
            request.HttpContext.Response.Headers.CacheControl = "no-store";
            // A player that sends the revision it already shows gets 204 and downloads nothing;
            // for example revision=abc against an active abc gives 204. Any other value, or none,
            // returns the full menu, its media URLs and the current revision.
            return revision == activeRevision ? Results.NoContent() :
                Results.Ok(new { mediaVersion = 1, revision = activeRevision, menu, mediaUrls = DigitalMenuPlayerAccess.Images(menu) });
        }).DisableAntiforgery();
        admin.MapGet("/digital-menu/{menuId}/media/{name}", async (
            HttpRequest request,
            String menuId,
            String name,
            DigitalMenuPlayerAccess access,
            FirebirdDigitalMenuService service,
            DigitalMenuPhotos photos) =>
        {
            if (await RequireFirebirdSetupAsync() is { } rejected) return rejected;
            CancellationToken ct = request.HttpContext.RequestAborted;
            DigitalMenuPlayerAccess.Grant? grant = await RequirePlayerAccess(request, access);
            if (grant is null)
                return Results.Unauthorized();
            DigitalMenu[] menus = await service.ReadAsync(grant.OrganizationId, grant.StoreId, ct);
            DigitalMenu? menu = menus.FirstOrDefault(m => m.Id == Uri.UnescapeDataString(menuId) && m.Active && !m.Deleted);
            // The name must appear in the menu's own image list, compared exactly and
            // case-sensitively. A grant can therefore fetch only images its active menu
            // references.
            if (menu is null || !DigitalMenuPlayerAccess.Images(menu).Contains(name, StringComparer.Ordinal))
                return Results.NotFound();
            // The photo is read for the grant's organization and store, not for values in the
            // path.
            DigitalMenuPhoto photo = await photos.Read(grant.OrganizationId, grant.StoreId, name, ct);
            return Results.Ok(photo);
        }).DisableAntiforgery();

        admin.MapPost("/digital-menu/photos/{organizationId}/{storeId}", async (HttpRequest request, String organizationId, String storeId, DigitalMenuPhotos service) => {
            // These photo routes check the station token with inventory.items before the role
            // gate. An unknown token therefore gets 401 even on a node that is not primary.
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "inventory.items"); if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            // The 17,000,000-byte limit is set before ReadFromJsonAsync starts reading, the last
            // point at which it can still change. A JSON null body gives 400.
            IHttpMaxRequestBodySizeFeature? limit = request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>(); if (limit is not null && !limit.IsReadOnly) limit.MaxRequestBodySize = 17_000_000;
            DigitalMenuPhotoRequest? body = await request.ReadFromJsonAsync<DigitalMenuPhotoRequest>(request.HttpContext.RequestAborted); if (body is null) return Results.BadRequest(new { error = "Choose a photo action." });
            DigitalMenuPhoto result = await service.Execute(organizationId, storeId, body, request.HttpContext.RequestAborted); return Results.Ok(new { photo = result });
        }).DisableAntiforgery();
        admin.MapGet("/digital-menu/photos/{organizationId}/{storeId}/{name}", async (HttpRequest request, String organizationId, String storeId, String name, DigitalMenuPhotos service) => {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "inventory.items"); if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            // Photos are read for the path's organization and store, which the station check has
            // just tied to the caller's binding.
            DigitalMenuPhoto result = await service.Read(organizationId, storeId, name, request.HttpContext.RequestAborted); return Results.Ok(result);
        }).DisableAntiforgery();
        // Listing, searching and saving menus share the same order of checks: the station token
        // with inventory.items, then the primary-role gate.
        admin.MapGet("/digital-menu/{organizationId}/{storeId}", async (
            HttpRequest request,
            String organizationId,
            String storeId,
            FirebirdDigitalMenuService service) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "inventory.items");
            if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            DigitalMenu[] result = await service.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted);
            return Results.Ok(result);
        }).DisableAntiforgery();
        // term is not part of the route, so it binds from the query string and is required; a
        // request without it is rejected with 400 before the handler runs.
        admin.MapPost("/digital-menu/{organizationId}/{storeId}/search", async (
            HttpRequest request,
            String organizationId,
            String storeId,
            String term,
            FirebirdDigitalMenuService service) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "inventory.items");
            if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            DigitalMenuItem[] result = await service.SearchAsync(organizationId, storeId, term, request.HttpContext.RequestAborted);
            return Results.Ok(result);
        }).DisableAntiforgery();
        admin.MapPost("/digital-menu/{organizationId}/{storeId}", async (
            HttpRequest request,
            String organizationId,
            String storeId,
            DigitalMenu input,
            FirebirdDigitalMenuService service) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "inventory.items");
            if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            DigitalMenu result = await service.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted);
            return Results.Ok(result);
        }).DisableAntiforgery();

        // Station routes need the management.stations scope, then the primary-role gate.
        admin.MapGet("/stations/{organizationId}/{storeId}", async (
            HttpRequest request,
            String organizationId,
            String storeId,
            FirebirdStationService service) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.stations");
            if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            IReadOnlyList<FirebirdStationDocument> result = await service.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted);
            return Results.Ok(result);
        }).DisableAntiforgery();

        admin.MapPost("/stations/{organizationId}/{storeId}", async (
            HttpRequest request,
            String organizationId,
            String storeId,
            FirebirdStationDocument input,
            FirebirdStationService service) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.stations");
            if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            FirebirdStationDocument saved = await service.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted);
            // The row is logged as INSERT when the input had no id, or an id not above zero, and
            // as UPDATE otherwise. The key logged is the saved row's id, which has to be set,
            // since .Value on a null id throws.
            await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "STATION", input.Id is > 0 ? "UPDATE" : "INSERT", "ID", saved.Id!.Value);
            return Results.Ok(saved);
        }).DisableAntiforgery();

        admin.MapGet("/printers/{organizationId}/{storeId}", async (HttpRequest request, String organizationId, String storeId, WindowsPrinterService service) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.stations");
            if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            // Returns the printers Windows reports as they are, without the id shaping of the
            // /printers route on the local group.
            return Results.Ok(service.Read());
        }).DisableAntiforgery();
        // Three checks run in order. The first is the station token. The second is
        // OperationalBusinessGate, which requires the primary role and a request store equal, as
        // GUIDs, to the configured one. The third is the X-Edge-Clipboard-Image header. The ticket
        // owner is derived from the Authorization header plus organization and store.
        admin.MapPost("/printers/{organizationId}/{storeId}/{stationId:int}/clipboard", async (
            HttpRequest request,
            String organizationId,
            String storeId,
            Int32 stationId,
            BluetoothPairingHandoff handoff) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.stations");
            if (denied != null) return denied;
            denied = await OperationalBusinessGate(organizationId, storeId); if (denied != null) return denied;
            IResult? forbidden = RequireClipboardImage(request);
            if (forbidden != null) return forbidden;
            try
            {
                return Results.Ok(await handoff.CreateAsync(
                    ClipboardImageTransfer.Owner(request.Headers.Authorization.ToString(), organizationId, storeId),
                    organizationId, storeId, stationId));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return Results.BadRequest(new { error = ex.Message }); }
        }).DisableAntiforgery();
        // The owner is computed the same way as at creation, so a ticket made under another
        // Authorization value or another store answers 404.
        admin.MapGet("/printers/{organizationId}/{storeId}/clipboard/{ticket}", async (
            HttpRequest request,
            String organizationId,
            String storeId,
            String ticket,
            BluetoothPairingHandoff handoff) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.stations");
            if (denied != null) return denied;
            denied = await OperationalBusinessGate(organizationId, storeId); if (denied != null) return denied;
            IResult? forbidden = RequireClipboardImage(request);
            if (forbidden != null) return forbidden;
            BluetoothPairingResult? result = await handoff.ReadAsync(ticket, ClipboardImageTransfer.Owner(
                request.Headers.Authorization.ToString(), organizationId, storeId));
            return result != null ? Results.Ok(result) : Results.NotFound();
        }).DisableAntiforgery();
        // A failed paired-device read is logged with only the exception type name and answered
        // 503. Device details therefore stay out of both the log text and the reply.
        admin.MapGet("/printers/{organizationId}/{storeId}/bluetooth", async (
            HttpRequest request, String organizationId, String storeId, WindowsBluetoothPrinterService service) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.stations");
            if (denied != null) return denied;
            denied = await OperationalBusinessGate(organizationId, storeId); if (denied != null) return denied;
            try { return Results.Ok(await service.ReadAsync(request.HttpContext.RequestAborted)); }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
            {
                await database.WriteLogAsync("Warning", "BluetoothPrinter", $"Paired device read failed for {organizationId}/{storeId}: {ex.GetType().Name}. No pairing or printing was attempted.", Guid.NewGuid().ToString("D"));
                return Results.Json(new { error = "Paired Bluetooth printers could not be read on this Windows server. No pairing or printing was attempted." }, statusCode: 503);
            }
        }).DisableAntiforgery();
        // An ArgumentException from the read becomes 400 with its message, and an unknown
        // operation gives 404.
        admin.MapGet("/printers/{organizationId}/{storeId}/test/{operationId}", async (
            HttpRequest request, String organizationId, String storeId, String operationId, WindowsReceiptPrinterTest service) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.stations");
            if (denied != null) return denied;
            denied = await OperationalBusinessGate(organizationId, storeId); if (denied != null) return denied;
            try
            {
                WindowsReceiptTestResult? result = await service.ReadAsync(organizationId, storeId, operationId);
                return result is not null ? Results.Ok(result) : Results.NotFound();
            }
            catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        }).DisableAntiforgery();
        // Argument or state errors from the submission become 400 with their message. Other
        // exceptions propagate.
        admin.MapPost("/printers/{organizationId}/{storeId}/test", async (
            HttpRequest request, String organizationId, String storeId, WindowsReceiptTestRequest input, WindowsReceiptPrinterTest service) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.stations");
            if (denied != null) return denied;
            denied = await OperationalBusinessGate(organizationId, storeId); if (denied != null) return denied;
            try
            {
                WindowsReceiptTestResult result = await service.SubmitAsync(organizationId, storeId, input, request.HttpContext.RequestAborted);
                return Results.Ok(result);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return Results.BadRequest(new { error = ex.Message }); }
        }).DisableAntiforgery();

        admin.MapPost("/printers/{organizationId}/{storeId}/diagnostic", async (
            HttpRequest request,
            String organizationId,
            String storeId,
            PrinterDiagnosticRequest input,
            CancellationToken cancellationToken) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.stations");
            if (denied != null) return denied;
            denied = await OperationalBusinessGate(organizationId, storeId); if (denied != null) return denied;
            try
            {
                // The scope key is the JSON array of organization and store, for example
                // ["org","store"]. Devices remembered by an xp-discovery run for a store are filed
                // under this same key.
                PrinterDiagnosticResult result = await PrinterDiagnosticsService.RunAsync(
                    JsonSerializer.Serialize(new[] { organizationId, storeId }), input, cancellationToken);
                return Results.Ok(result);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or SocketException or
                IOException or OperationCanceledException)
            {
                // Cancellation, from the request or from inside the run, is reported as a timeout
                // with a warning to check the printer before repeating a physical action. The
                // other listed exceptions return their own message.
                return Results.BadRequest(new { error = ex is OperationCanceledException ? "Request timed out. Check the printer before repeating a physical action." : ex.Message });
            }
        }).DisableAntiforgery();
        admin.MapGet("/printers/{organizationId}/{storeId}/xp-discovery", async (
            HttpRequest request,
            String organizationId,
            String storeId,
            CancellationToken cancellationToken) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.stations");
            if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            try
            {
                XpDiscoveryResult discovery = await XpPrinterDiscovery.SearchAsync(cancellationToken);
                // Found devices are remembered under the store's key before the answer is built.
                // Each device is reported with a name built from its MAC, port 9000 and a fixed
                // model text, and scannedDevices is 0 in this answer.
                PrinterDiagnosticsService.Remember(
                    JsonSerializer.Serialize(new[] { organizationId, storeId }), discovery.Devices);
                return Results.Ok(new
                {
                    devices = discovery.Devices.Select(printer => new
                    {
                        name = $"POS · {printer.Mac}",
                        address = printer.Address,
                        port = 9000,
                        model = "XP0001 · UDP discovery",
                        serial = printer.Mac
                    }),
                    scannedDevices = 0,
                    warnings = discovery.Warnings
                });
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).DisableAntiforgery();
        admin.MapGet("/printers/{organizationId}/{storeId}/discovery", async (
            HttpRequest request,
            String organizationId,
            String storeId,
            CancellationToken cancellationToken) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.stations");
            if (denied != null) return denied;
            denied = await OperationalBusinessGate(organizationId, storeId); if (denied != null) return denied;
            try
            {
                // The discovery result is returned unchanged, and a state error becomes 400.
                PrinterDiscoveryResult result = await NetworkPrinterDiscovery.SearchAsync(cancellationToken);
                return Results.Ok(result);
            }
            catch (InvalidOperationException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).DisableAntiforgery();
        admin.MapGet("/printers/{organizationId}/{storeId}/connection", async (
            HttpRequest request,
            String organizationId,
            String storeId,
            String address,
            CancellationToken cancellationToken) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.stations");
            if (denied != null) return denied;
            denied = await OperationalBusinessGate(organizationId, storeId); if (denied != null) return denied;
            try
            {
                // The address is echoed back as given, and port 9100 in the reply is a fixed
                // value. Only the probe result decides reachable.
                String normalized = address;
                Boolean reachable = await PrinterConnectionProbe.CheckAsync(address, cancellationToken);
                return Results.Ok(new { address = normalized, port = 9100, reachable });
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        }).DisableAntiforgery();

        admin.MapGet("/payments/{organizationId}/{storeId}", async (
            HttpRequest request,
            String organizationId,
            String storeId,
            Boolean? emv,
            WindowsPaymentDeviceService service) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.server_payment");
            if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            // emv == true turns an absent or false query value into false.
            try { return Results.Ok(service.Read(emv == true)); }
            catch (InvalidOperationException ex) { return Results.BadRequest(new { error = ex.Message }); }
        }).DisableAntiforgery();

        admin.MapGet("/galaxy-market/{organizationId}/{storeId}", async (
            HttpRequest request, String organizationId, String storeId, GalaxyMarketConnector connector) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.store_setup"); if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            // Any failure from the connector, of whatever type, becomes 503 with a fixed message,
            // so no exception text reaches the caller. Configure and validate follow the same
            // rule, and validate passes only the token from the setup body.
            try { return Results.Ok(await connector.ViewAsync(organizationId, storeId, request.HttpContext.RequestAborted)); }
            catch { return Results.Json(new { error = "Galaxy Market connection is unavailable." }, statusCode: 503); }
        }).DisableAntiforgery();
        admin.MapPost("/galaxy-market/{organizationId}/{storeId}", async (
            HttpRequest request, String organizationId, String storeId, GalaxyMarketSetup input, GalaxyMarketConnector connector) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.store_setup"); if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            try { return Results.Ok(await connector.ConfigureAsync(organizationId, storeId, input, request.HttpContext.RequestAborted)); }
            catch { return Results.Json(new { error = "Could not verify or save the Galaxy Market token. Check the token and connection." }, statusCode: 503); }
        }).DisableAntiforgery();
        admin.MapPost("/galaxy-market/{organizationId}/{storeId}/validate", async (
            HttpRequest request, String organizationId, String storeId, GalaxyMarketSetup input, GalaxyMarketConnector connector) =>
        {
            IResult? denied = await RequireStationScope(request, organizationId, storeId, "management.store_setup"); if (denied != null) return denied;
            IResult? forbidden = await RequireFirebirdSetupAsync(); if (forbidden != null) return forbidden;
            try { return Results.Ok(await connector.ValidateAsync(organizationId, storeId, input.Token, request.HttpContext.RequestAborted)); }
            catch { return Results.Json(new { error = "Could not verify the Galaxy Market token. Check the token and connection." }, statusCode: 503); }
        }).DisableAntiforgery();
        // Maps the caller-context routes onto localApi. They inherit its rate limit but not the
        // admin filters.
        CallerContextAuthorization(localApi);

        // Mapped on app rather than localApi, so this group has no local-api rate limit. Each
        // route needs the caller-context requirement, which CallerContextAccessHandler decides for
        // the caller identified by its station token.
        var proofs = app.MapGroup(ProductApiRoutes.IntegratedCaptures).RequireAuthorization(
            policy => policy.AddRequirements(new CallerContextAccessRequirement())).DisableAntiforgery();
        proofs.MapGet(
            "/events",
            async (HttpRequest request, IntegratedCaptureStore store, CancellationToken token) =>
            {
                using MemoryStream body = new();
                // The batch is read from the body of a GET. ProductCaller() is used without a null
                // check because the group's authorization requirement has to succeed before the
                // handler runs.
                await request.Body.CopyToAsync(body, token);
                ProductCallerContext caller = request.HttpContext.User.ProductCaller()!;
                StoreApiEvent[] wire;
                // Any parse failure, of whatever type, becomes the same 400.
                try { wire = StoreApiProofEvents.ParsePublicationOrSynchronousLocalCopies(body.ToArray()); }
                catch { return Results.BadRequest(new { error = "Invalid Store API batch." }); }
                // A single event that does not match the caller rejects the whole batch with 403
                // before anything is ingested. An empty batch passes All and is ingested as empty.
                // Only the event of each receipt is returned.
                if (!wire.All(value => value.Matches(caller))) return Results.Forbid();
                IReadOnlyList<StoreApiEventReceipt> outcomes = await store.IngestAsync(caller, wire, token);
                return Results.Ok(new { accepted = outcomes.Select(receipt => receipt.Event).ToArray() });
            }).DisableAntiforgery();
        proofs.MapGet("/samples/{sampleId:guid}", async (Guid sampleId, ProductCallerContext caller, IntegratedCaptureStore store, CancellationToken token) =>
        {
            // The read passes the caller's organization, store, device and station along with the
            // sample id, and a null answer becomes 404.
            IntegratedCaptureSample? sample = await store.ReadAsync(
                caller.OrganizationId, caller.StoreId, caller.DeviceId, caller.StationId, sampleId, token);
            return sample == null ? Results.NotFound() : Results.Ok(sample);
        }).DisableAntiforgery();
        proofs.MapPost("/samples/{sampleId:guid}/decision", async (
            Guid sampleId, JsonElement decision, ProductCallerContext caller, IntegratedCaptureStore store, CancellationToken token) =>
        {
            // accepted must exist and be a JSON boolean, since GetProperty and GetBoolean throw
            // otherwise. An accepted decision that normalizes is first recorded as a POS decision
            // with its submissionStatus. CompleteDecisionAsync runs in every case afterwards, and
            // null from it answers 409.
            if (decision.GetProperty("accepted").GetBoolean() &&
                PosStoreApiCaptureDecision.Normalize(decision) is { } normalized)
                await store.RecordPosDecisionAsync(
                    caller, sampleId, decision.GetProperty("submissionStatus").GetString()!,
                    false, normalized, token);
            StoreApiTransferReceipt? body = await store.CompleteDecisionAsync(
                caller.OrganizationId, caller.StoreId, caller.DeviceId, caller.StationId, sampleId, decision, token);
            return body == null ? Results.Conflict() : Results.Ok(body);
        }).DisableAntiforgery();
        proofs.MapPost("/samples/{sampleId:guid}/integrated-journal", async (
            Guid sampleId, IntegratedJournalRequest request,
            ProductCallerContext caller, IntegratedPosJournal journal, CancellationToken token) =>
        {
            // The sample id in the path and the one in the body must agree, so a journal cannot be
            // prepared for one sample under another sample's URL.
            if (request.SampleId != sampleId) return Results.BadRequest(new { error = "Route sample ID and body sample ID must match." });
            // A state error is answered 409 as a sale not yet durable. Argument, format, file and
            // access errors answer 400 with their message.
            try { return Results.Ok(await journal.PrepareAsync(caller, request, token)); }
            catch (InvalidOperationException) { return Results.Conflict(new { error = "The sale has not been made durable yet." }); }
            catch (Exception ex) when (ex is ArgumentException or FormatException or FileNotFoundException or UnauthorizedAccessException or IOException) { return Results.BadRequest(new { error = ex.Message }); }
        }).DisableAntiforgery();
        proofs.MapPost("/samples/review-lock", async (
            JsonElement envelope, ProductCallerContext caller, IntegratedCaptureStore store, CancellationToken token) =>
        {
            // Only a string "kind" equal to "transfer-plan" selects CreateTransferPlansAsync. A
            // missing kind, another value or a non-string kind all go to ReserveForReviewAsync.
            // The reply's unavailable list is empty in every case.
            Dictionary<Guid, SamplePage>? result = envelope.TryGetProperty("kind", out JsonElement kind) && kind.ValueKind == JsonValueKind.String && kind.GetString() == "transfer-plan"
                ? await store.CreateTransferPlansAsync(caller, envelope, token)
                : await store.ReserveForReviewAsync(caller, envelope, token);
            return Results.Ok(new { samples = result, unavailable = Array.Empty<Guid>() });
        }).DisableAntiforgery();
        proofs.MapPost("/samples/{sampleId:guid}/commit", async (
            Guid sampleId, ProductCallerContext caller, IntegratedCaptureStore store, CancellationToken token) =>
        {
            // A state error from the commit answers 409 with no body.
            try { return Results.Ok(await store.CommitSampleAsync(caller, sampleId, token)); }
            catch (InvalidOperationException) { return Results.Conflict(); }
        }).DisableAntiforgery();
        proofs.MapPost("/samples/{sampleId:guid}/cancel", async (Guid sampleId, ProductCallerContext caller, IntegratedCaptureStore store, CancellationToken token) =>
        {
            // A null result from the cancel answers 409.
            SamplePage? body = await store.CancelAsync(caller, sampleId, token);
            return body == null ? Results.Conflict() : Results.Ok(body);
        }).DisableAntiforgery();

        // The local root certificate is offered as a named DER file download. The route is on
        // localApi, so it shares the rate limit but needs no admin token.
        localApi.MapGet(CertificateTrustService.RootCertificateRoute, (CertificateTrustService trust) =>
        {
            ProductEdgeInternalCertificateMaterial root = trust.ReadRootCertificateForDerDownload();
            return Results.File(root.CertificateDer, "application/pkix-cert", "oblaro-product-edge-local-root.cer");
        }).DisableAntiforgery();

        // The repair route is mapped only when the process starts interactively. The check is made
        // once, at start, so a process running without interaction never has this route.
        if (FirewallService.IsInteractive())
        {
            localApi.MapPost("/firewall/repair", (FirewallRepairRequest request) =>
            {
                // Unconfirmed requests get InvalidRequest without touching the firewall.
                // IncludeLocalDhcp is passed to the repair as received.
                if (!request.Confirmed)
                    return ProductApiResponse.Failure<FirewallRepairResponse>(ProductApiStatus.InvalidRequest, "Repair requires explicit confirmation.");
                return ProductApiResponse.Ok(new FirewallService().EnsureIncludingDhcp(request.IncludeLocalDhcp));
            });
        }
    }

    /// <summary>
    /// Builds five findings for one failed database open, all sharing one evidence map. A lock is
    /// suspected for SQLite result code 5 (busy) or 14 (cannot open), for an IOException, or when
    /// the message contains "locked" or "busy". Disk space is read only on Windows.
    /// </summary>
    static IReadOnlyList<EdgeDiagnosticFinding> ClassifyDatabaseProbe(Exception exception, string databasePath)
    {
        var fileExists = File.Exists(databasePath);
        var lockText = exception is SqliteException { SqliteErrorCode: 14 or 5 } or IOException ||
            exception.Message.Contains("locked", StringComparison.OrdinalIgnoreCase) ||
            exception.Message.Contains("busy", StringComparison.OrdinalIgnoreCase);
        var diskSpace = OperatingSystem.IsWindows()
            ? TryDiskSpace(databasePath)
            : (Available: (long?)null, Total: (long?)null);
        // diskPath joins whichever of free and total space are known, giving "free=… total=…" or
        // just one part. It falls back to a fixed note when both are unknown, and the byte text
        // comes from DatabaseProbeService.Bytes.
        var evidence = new Dictionary<string, string?>
        {
            ["databaseFile"] = fileExists ? "present" : "missing",
            ["signedOutFiles"] = HasSignedOutDatabaseFiles(databasePath) ? "present" : "none detected",
            ["diskPath"] = diskSpace.Available is null && diskSpace.Total is null ? "free/total space unavailable" : string.Join(' ', new[]
            {
                diskSpace.Available is null ? null : $"free={DatabaseProbeService.Bytes(diskSpace.Available.Value)}",
                diskSpace.Total is null ? null : $"total={DatabaseProbeService.Bytes(diskSpace.Total.Value)}"
            }.Where(value => value is not null)),
            ["lockMessage"] = exception is SqliteException sqlite
                ? $"{sqlite.SqliteErrorCode}:{sqlite.Message}"
                : exception.Message
        };
        // Each finding's cause text turns on one test. OpenDatabase and Missing depend on whether
        // the file exists, Locked on the lock test, and DiskFull on whether free space could be
        // read. SignedOut always carries the same cause and leaves the evidence to show whether
        // companion files exist.
        return new[]
        {
            new EdgeDiagnosticFinding("OpenDatabase", exception.Message,
                fileExists ? "package other than OblaRo Product Edge, backup software, or full disk usage"
                    : "OblaRo has not created/persisted this SQLite file, process has not initialized the application package, or the database path is wrong/inaccessible", evidence),
            new EdgeDiagnosticFinding("Locked", exception.Message,
                lockText ? "another Product Edge process, antivirus/backup, or delayed SQLite close"
                    : "not detected", evidence),
            new EdgeDiagnosticFinding("SignedOut", exception.Message,
                "signed-out/offboarding package retained the database path or blocked its creation",
                evidence),
            new EdgeDiagnosticFinding("Missing", exception.Message,
                fileExists ? "not detected" : "database file and/or published application package", evidence),
            new EdgeDiagnosticFinding("DiskFull", exception.Message,
                diskSpace.Available is null ? "not detected" : "Windows free space on the package/database volume",
                evidence)
        };
    }

    /// <summary>
    /// Looks for three markers in the message in a fixed order: MachineIdentity, "no such table",
    /// then the temp probe folder path. The first match picks the cause, relevantFailure is true if
    /// any of them matched, and one finding is returned.
    /// </summary>
    static IReadOnlyList<EdgeDiagnosticFinding> ClassifyDebugPageFailure(Exception exception, string databaseFile)
    {
        String debugSchema = Path.Combine(Path.GetTempPath(), "OblaRo.ProductEdge.DebugProbes");
        var relevant = exception.Message.Contains("MachineIdentity", StringComparison.OrdinalIgnoreCase) ||
                       exception.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase) ||
                       exception.Message.Contains(debugSchema, StringComparison.OrdinalIgnoreCase);
        var cause = exception.Message.Contains("MachineIdentity", StringComparison.OrdinalIgnoreCase)
            ? "database connection/schema race while DebugPageReader lazily initialized EdgeMachineIdentityStore, or unexpected SQL text"
            : exception.Message.Contains("no such table", StringComparison.OrdinalIgnoreCase)
            ? "this debug read depends on another lazily-created table or an unexpected SQL/schema race"
            : exception.Message.Contains(debugSchema, StringComparison.OrdinalIgnoreCase)
            ? "TempRoot is reading the canonical database without DataPath/DatabasePath schema arguments"
            : "not detected from the SQLite message; see the wrapped sqlException";
        var evidence = new Dictionary<string, string?>
        {
            ["method"] = "OblaRo.ProductEdge.DebugPageReader.Read(DatabaseFile, Tables, SampleRows)",
            ["sqlite"] = exception.Message,
            ["databaseFile"] = Path.GetFullPath(databaseFile),
            ["relevantFailure"] = relevant.ToString()
        };
        return new[] { new EdgeDiagnosticFinding("EDGE03-DP7-DEBUG-READ", exception.Message, cause, evidence) };
    }

    /// <summary>
    /// Classifies a Firebird command failure into six findings. SQLSTATE comes only from an
    /// FbException; for any other exception it is null, so the SQLSTATE tests fail and the message
    /// text alone decides. For example, SQLSTATE 42501, or any message mentioning permission, marks
    /// the account as lacking the right.
    /// </summary>
    static IReadOnlyList<EdgeDiagnosticFinding> ClassifySessionSignOut(Exception exception, FbCommand command)
    {
        var sqlState = (exception as FbException)?.SQLSTATE;
        var message = exception.Message;
        var eventSql = StartsWithEventStatement(command.CommandText);
        // The event-namespace case needs both the SHOW-permission phrase and the word EVENT in the
        // same message.
        var eventNamespace = message.Contains("no permission for SHOW operation", StringComparison.OrdinalIgnoreCase) &&
            message.Contains("EVENT", StringComparison.OrdinalIgnoreCase);
        var permission = sqlState == "42501" || message.Contains("permission", StringComparison.OrdinalIgnoreCase);
        var connectivity = sqlState == "08000" ||
            message.Contains("Unable to connect", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("connection", StringComparison.OrdinalIgnoreCase);
        var readSql = StartsWithSelectOnly(command.CommandText);
        // connectionFailure is broader than connectivity, because any message containing
        // "exception" also counts.
        var connectionFailure = connectivity || message.Contains("exception", StringComparison.OrdinalIgnoreCase);
        return new[]
        {
            new EdgeDiagnosticFinding("EVENT_SQL_SYNTAX", message,
                eventSql ? "EVENT journal/statement is not accepted by the linked FbException/FirebirdSQL parser in this POS session"
                    : "not detected: first request command is not an event/journal statement",
                new Dictionary<string, string?> { ["sqlState"] = sqlState, ["firstCommand"] = Preview(command.CommandText) }),
            new EdgeDiagnosticFinding("EVENT_NAMESPACE_NOT_AVAILABLE", message,
                eventNamespace ? "Firebird/FirebirdSQL account is not granted SHOW EVENT/SHOW EVENTS namespace metadata; content must not be treated as readable yet"
                    : "not detected as event-namespace metadata unavailability",
                new Dictionary<string, string?> { ["required"] = "SHOW EVENTS/SHOW EVENT", ["archer"] = "database-local shadow processor accessible from this POS process" }),
            new EdgeDiagnosticFinding("SignedOutOrMissingPermission", message, permission
                    ? "POS database account is out of session or lacks the requested Firebird right; confirms EDGE03-DP8 premise but not the privileges needed for a read replica"
                    : message.Contains("Database file does not exist", StringComparison.OrdinalIgnoreCase) || message.Contains("file does not exist", StringComparison.OrdinalIgnoreCase)
                    ? "offline, path/file mismatch, or no access to the POS database"
                    : message.Contains("invalid username", StringComparison.OrdinalIgnoreCase) || message.Contains("password", StringComparison.OrdinalIgnoreCase)
                        ? "invalid/stale account credentials or user is not permitted to connect"
                        : "not detected",
                new Dictionary<string, string?> { ["sqlState"] = sqlState, ["contracts"] = string.Join(", ", PosSqlContracts.Select(contract => contract.Name)) }),
            new EdgeDiagnosticFinding("EVENT_NAMESPACE_NOT_AVAILABLE_COUNT", message,
                eventNamespace ? "Removing EVENT text from the POS read SQL is not valid: the count label/result is a Firebird event-query feature; either change the database role/privileges or use a separate explicit event-capable account."
                    : "not detected as event-namespace metadata unavailability",
                new Dictionary<string, string?>
                {
                    ["metric"] = EdgeDiagnosticRequest.EventCountMetric,
                    ["role"] = "DP8: not a read-replica until source permission can read local shadow events or a separate Archer processor exists",
                    ["do not guess"] = "FirebirdSQL/Firebird event-count SQL is finite 1.3 identifier/text-only; remaining named items are CURRENT_ROLE/SESSION_USER, unsupported DBTYPE, and an invalid RDB$TRIGGER identifier"
                }),
            new EdgeDiagnosticFinding("FirebirdSqlRejectedSql",
                exception is FirebirdSql.Data.FirebirdClient.FbException ? "Firebird server rejected SQL" : "FirebirdSQL/client wrapper threw before server accepted SQL",
                message.Contains("system function CURRENT_ROLE/SESSION_USER is not a CLOSED-WORLD bounded local read model", StringComparison.OrdinalIgnoreCase)
                    ? "FirebirdSQL 10.3.5 uses the unsupported system role/session-user function"
                    : message.Contains("Dynamic SQL Error. SQL error code = -204. Count field incorrect.", StringComparison.OrdinalIgnoreCase) || message.Contains("-551", StringComparison.OrdinalIgnoreCase) || message.Contains("event", StringComparison.OrdinalIgnoreCase)
                    ? "no matching event/trigger in the isolated test database"
                    : message.Contains("unavailable external resource", StringComparison.OrdinalIgnoreCase) || message.Contains("database", StringComparison.OrdinalIgnoreCase)
                        ? "database/path/permission/session state; reproduce by replacing the probed resource"
                        : "payload validation/framework code or unexpected resource contribution",
                new Dictionary<string, string?> { ["payloadShapeOnly"] = "true" }),
            new EdgeDiagnosticFinding("Connectivity", message, connectionFailure
                    ? "network/firewall/TCP/database-service/local process or client-library failure outside the established connection; requires matching target/version comparison before release evidence"
                    : "not detected: a specific FbException SQL State was present",
                new Dictionary<string, string?> { ["sqlState"] = sqlState, ["sqlPrefixReadOnly"] = readSql.ToString() })
        };
    }

    /// <summary>
    /// True for SQL that starts, after leading whitespace, with SHOW or WAIT followed by EVENT or
    /// EVENTS, in any letter case. The word boundary rejects "SHOW EVENTSX", and null is treated as
    /// empty, giving false.
    /// </summary>
    static Boolean StartsWithEventStatement(String? sql) => Regex.IsMatch(sql?.TrimStart() ?? "", @"^(SHOW|WAIT)\s+EVENTS?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// The result is only whether TryNormalizeReadOnly accepts the text; its out values are
    /// discarded.
    /// </summary>
    static Boolean StartsWithSelectOnly(String? sql) {
        Object? sent = null;
        Boolean ignored = false;
        return PosSqlCompatibility.TryNormalizeReadOnly(sql ?? "", out sent, out ignored);
    }
    /// <summary>
    /// Shows a command on one line inside brackets; only Environment.NewLine is replaced, so a bare
    /// "\n" stays on Windows. A bracketed form that fits in 128 characters (45 + 80 + 3) is
    /// returned whole. Longer text keeps its first 45 and last 80 characters around "...", so 200
    /// characters become 202 bracketed and then exactly 128.
    /// </summary>
    static string Preview(String? text, int leftCharacters = 45, int rightCharacters = 80)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var single = $"[{text.Replace(Environment.NewLine, " ")}]";
        return single.Length <= leftCharacters + rightCharacters + 3 ? single : single[..leftCharacters] + "..." + single[^rightCharacters..];
    }
    /// <summary>
    /// Returns only the free space from TryDiskSpace, or null when it could not be read.
    /// </summary>
    static long? TryAvailableDiskSpace(string databasePath)
    {
        return TryDiskSpace(databasePath).Available;
    }

    /// <summary>
    /// Tries four candidates in order: the database folder, the database path, the app's base
    /// folder and the current folder. It returns the first drive whose root can be found, and
    /// argument, I/O, unsupported-path and access errors move on to the next candidate. Off
    /// Windows, or when no candidate works, both values are null.
    /// </summary>
    static (long? Available, long? Total) TryDiskSpace(string databasePath)
    {
        if (!OperatingSystem.IsWindows())
        {
            return (null, null);
        }

        foreach (var candidate in new[]
        {
            Path.GetDirectoryName(Path.GetFullPath(databasePath)) ?? databasePath,
            databasePath,
            AppContext.BaseDirectory,
            Environment.CurrentDirectory
        })
        {
            try
            {
                // GetPathRoot of the full path gives the drive root, for example C:\ for
                // C:\data\edge.db. A blank root skips the candidate.
                var root = Path.GetPathRoot(Path.GetFullPath(candidate));
                if (!string.IsNullOrWhiteSpace(root))
                {
                    var drive = new DriveInfo(root);
                    return (drive.AvailableFreeSpace, drive.TotalSize);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or NotSupportedException or UnauthorizedAccessException)
            {
            }
        }
        return (null, null);
    }

    /// <summary>
    /// Looks beside the database for SQLite's write-ahead log and shared-memory files, for example
    /// edge.db-wal and edge.db-shm for edge.db; either one is enough. A missing folder gives false
    /// without any file checks.
    /// </summary>
    static bool HasSignedOutDatabaseFiles(string databasePath)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        var fileName = Path.GetFileName(databasePath);
        var directoryExists = Directory.Exists(directory);
        var firstDatabaseFileExists = directoryExists && File.Exists(Path.Combine(directory!, fileName + "-wal"));
        var secondDatabaseFileExists = directoryExists && File.Exists(Path.Combine(directory!, fileName + "-shm"));
        return firstDatabaseFileExists || secondDatabaseFileExists;
    }

    /// <summary>
    /// The four outcomes of the station check. RequireStationScope turns each one into a response.
    /// </summary>
    enum StationScopeResult { Forbidden, Free, Claimed, PostgresError }
    /// <summary>
    /// The station token comes from X-Edge-Station-Token, trimmed, and an absent or blank header is
    /// Forbidden without any lookup. A file-backed binding is tried first, but only when the
    /// machine identity reports its presence bindings as compliant; a match there authorizes
    /// without opening the database. A file binding that exists but does not authorize falls
    /// through to the claimed database instead of being refused.
    /// </summary>
    static async Task<StationScopeResult> ResolveStationScope(
        HttpRequest request, String organizationId, String storeId, String? menuKey)
    {
        String token = request.Headers.TryGetValue("X-Edge-Station-Token", out var values) ? values.ToString().Trim() : "";
        if (token.Length == 0) return StationScopeResult.Forbidden;

        if (new EdgeMachineIdentityStore(request).GetOrCreate().ArePresenceBindingsContractCompliant()
            && await new StationBindingStore(request).ReadFileBackedAsync(token) is { } fileBinding
            && StationScope.Authorizes(fileBinding, organizationId, storeId, menuKey))
            return StationScopeResult.Free;

        try
        {
            // The claimed database is disposed when control leaves the try, whichever result is
            // returned.
            await using LinuxDatabase database = PosRequest.OpenClaimed(request);
            // When the claim reports its scope as unknown, the caller is told that a claimed
            // permission is needed, and the token is not checked against a binding.
            if (await database.ClaimedStationScope(token, "FirebirdMenuKey", null, CancellationToken.None)
                is { ScopeKnown: false } claim)
                return StationScopeResult.Claimed;
            // No binding for the token is Forbidden. A binding is Free only when StationScope
            // authorizes it for this organization, store and menu key, where the menu key is the
            // permission name the route passed, such as inventory.items.
            StationBinding? binding = await new StationBindingStore(database).ReadAsync(token);
            if (binding is null)
                return StationScopeResult.Forbidden;
            return StationScope.Authorizes(binding, organizationId, storeId, menuKey) ? StationScopeResult.Free : StationScopeResult.Forbidden;
        }
        catch (Exception ex) when (PosRequest.IsPostgresError(ex))
        {
            // Only exceptions that PosRequest.IsPostgresError accepts become this result. Any
            // other exception leaves the method.
            return StationScopeResult.PostgresError;
        }
    }

    /// <summary>
    /// Free lets the route continue, and Forbidden becomes 401 rather than 403. A Postgres failure
    /// is answered with status 200 and an unavailable body, so a caller has to read the body, not
    /// only the status, to tell it apart from success.
    /// </summary>
    static async Task<IResult?> RequireStationScope(HttpRequest request, string organizationId, string storeId, string? menuKey)
        => await ResolveStationScope(request, organizationId, storeId, menuKey) switch
        {
            StationScopeResult.Free => null,
            StationScopeResult.Claimed => PosRequest.ClaimedPermissionRequired(),
            StationScopeResult.PostgresError => Results.Ok(PosRequest.PostgresUnavailableResult()),
            _ => Results.Unauthorized()
        };

    /// <summary>
    /// The header must parse as a boolean true after trimming, and bool.TryParse ignores case, so
    /// "true" and " TRUE " pass. "1", "yes" or a missing header give Forbid.
    /// </summary>
    static IResult? RequireClipboardImage(HttpRequest request)
    {
        if (request.Headers.TryGetValue("X-Edge-Clipboard-Image", out StringValues marker) &&
            bool.TryParse(marker.ToString().Trim(), out bool opened) && opened)
            return null;
        return Results.Forbid();
    }
    /// <summary>
    /// Unlike the station scope check, this compares organization and store as exact strings,
    /// requires the binding's station id to equal the route's, and has no file-backed path. A
    /// Postgres failure again answers 200 with the unavailable body.
    /// </summary>
    static async Task<IResult?> RequirePrinterScope(HttpRequest request, String organizationId, String storeId, Int32 stationId)
    {
        String token = request.Headers.TryGetValue("X-Edge-Station-Token", out var values) ? values.ToString().Trim() : "";
        if (token.Length == 0) return Results.Forbid();
        try { await using LinuxDatabase database = PosRequest.OpenClaimed(request); StationBinding? b = await new StationBindingStore(database).ReadAsync(token); return b != null && b.OrganizationId == organizationId && b.StoreId == storeId && b.StationId == stationId ? null : Results.Forbid(); }
        catch (Exception ex) when (PosRequest.IsPostgresError(ex)) { return Results.Ok(PosRequest.PostgresUnavailableResult()); }
    }

    /// <summary>
    /// The grant header value is prefixed with "Bearer " so that Authorize receives the shape of an
    /// Authorization header. Without the header it receives "Bearer " with nothing after it, and
    /// Authorize decides the outcome.
    /// </summary>
    static async Task<DigitalMenuPlayerAccess.Grant?> RequirePlayerAccess(HttpRequest request, DigitalMenuPlayerAccess access)
        => await access.Authorize("Bearer " + (request.Headers.TryGetValue("X-Edge-Player-Grant", out StringValues value) ? value.ToString().Trim() : ""), request.HttpContext.RequestAborted);
}
