/*
 * Builds and runs the local management web server. It reads the runtime settings once, registers
 * the shared services, and sets body-size limits, rate limiting and cross-origin rules. It then
 * initializes the local database before mapping the HTML pages and JSON routes. The runtime
 * settings, the database setup service and the license store are single instances that the
 * handlers capture, so a state change made through one route is seen by the next. Most data routes
 * follow a fixed order: the admin access check, then UpcMasterRequestDenied, then the service
 * call, and the first non-null denial becomes the response. The catch-all page route picks
 * setup-fault, quarantine, update-recovery or normal management HTML from the role, license and
 * update state.
 */
using System.Threading.RateLimiting;
using OblaRo.ProductEdge;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Primitives;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.DataProtection;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using System.Net.NetworkInformation;
using System.Threading.Channels;

// UseWindowsService changes hosting only when the service manager started the process. Run from a
// console, the default host stays in place, so one entry point serves both cases.
var builder = WebApplication.CreateBuilder(args);
builder.Host.UseWindowsService(options => options.ServiceName = "OblaRoProductEdge");

// OperatingSystem.IsWindows is checked first, so the Windows-only helper is never reached on other
// platforms.
var isWindowsService = OperatingSystem.IsWindows() && WindowsServiceHelpers.IsWindowsService();
if (isWindowsService)
{
    // With no ListenUrl configured, the service listens on port 8001 on every interface. app.Run
    // at the end also passes runtime.ListenUrl.
    var listenUrl = OblaRo.ProductEdge.RuntimeConfiguration.Load().ListenUrl ?? "http://*:8001";
    builder.WebHost.UseUrls(listenUrl);
}

// The configuration is loaded once here and shared. It is registered as a singleton below and also
// captured directly by the handlers, so every consumer sees the same object.
var runtime = RuntimeConfiguration.Load();
// These two are built by hand rather than by the container, so top-level code such as LockReason
// can call them directly. databaseSetup is then registered as that exact instance, so injected and
// captured uses are the same object.
var updateSnapshotRetention = new UpdateSnapshotRetentionService(runtime);
var databaseSetup = new DatabaseSetupService(runtime);
builder.Services.AddSingleton(databaseSetup);
// The cloud base addresses (EdgeOptions) and the data folder come from the same settings.
builder.Services.Configure<EdgeOptions>(builder.Configuration);
builder.Services.AddProductEdgeKeyRing();
builder.Services.AddHttpClient<SupabaseSyncClient>();
builder.Services.AddSingleton<EdgeDatabase>();
builder.Services.AddSingleton<ManagementAuthorizationService>();
builder.Services.AddSingleton<LegacyFirebirdPathResolver>();
builder.Services.AddSingleton<LegacyPelravelDatParser>();
builder.Services.AddSingleton<FirebirdConnectionProfileStore>();
builder.Services.AddSingleton<IFirebirdEmployeeGateway, FirebirdEmployeeGateway>();
builder.Services.AddSingleton<FirebirdEmployeeAuthenticationService>();
builder.Services.AddSingleton<IFirebirdSchemaAnalyzer, FirebirdSchemaAnalyzer>();
builder.Services.AddSingleton<FirebirdSectionRepository>();
builder.Services.AddSingleton<FirebirdSectionWriteBackService>();
builder.Services.AddSingleton<IBarcodeScannerStorage, FirebirdBarcodeScannerStorage>();
builder.Services.AddSingleton<IInvoiceCredentialStorage, FirebirdInvoiceSettings>();
// Built through a factory, so the constructor receives the bound EdgeOptions wrapper from the
// container.
builder.Services.AddSingleton(sp => new InvoiceInstallationAccess(sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<EdgeOptions>>()));
// All trailing slashes are trimmed and exactly one is added back, so relative request paths are
// appended to the base instead of replacing its last segment. For a base ending in /v1, a relative
// "activate" then resolves under /v1/ rather than beside it.
builder.Services.AddHttpClient<FirebaseLicenseClient>(c => c.BaseAddress = new Uri(runtime.LicenseUrl.TrimEnd('/') + "/"));
builder.Services.AddSingleton(runtime);
// LicenseStore is registered as a ready-made instance bound to runtime.LicensePath. It is resolved
// once later into store, which every license check uses.
builder.Services.AddSingleton(new LicenseStore(runtime.LicensePath));
builder.Services.AddSingleton<PrinterSetupService>();
builder.Services.AddSingleton<LegacyPrinterSetupService>();
builder.Services.AddSingleton<LegacyReceiptProfileService>();
builder.Services.AddSingleton<BarcodeScannerSettings>();
builder.Services.AddSingleton<LegacyUpdateGuard>();
builder.Services.AddSingleton<InvoiceSetup>();
builder.Services.AddSingleton<InvoiceAiKeyStore>();
// ManagedProviderState, PerplexityInvoiceAiService, LegacyLicenseHelperService, UpcLookupService,
// FingerprintVerificationService, NetworkMonitorService and FirebirdTemporaryDatabaseCleanupService:
// registered, but no route uses them and no member of theirs is called anywhere; left out.
// builder.Services.AddSingleton<ManagedProviderState>();
builder.Services.AddHttpClient<InvoiceAiService>().ConfigureHttpClient(c => c.Timeout = TimeSpan.FromSeconds(180));
// builder.Services.AddHttpClient<PerplexityInvoiceAiService>().ConfigureHttpClient(c => c.Timeout = TimeSpan.FromSeconds(180));
builder.Services.AddSingleton<FirebirdSetupService>();
builder.Services.AddSingleton<FirebirdSectionService>();
builder.Services.AddSingleton<FirebirdPurchaseService>();
builder.Services.AddSingleton<FirebirdStockDocumentService>();
builder.Services.AddSingleton<FirebirdTrackingItemService>();
builder.Services.AddHttpClient<ManagedProviderGateway>();
// builder.Services.AddHttpClient<LegacyLicenseHelperService>();
builder.Services.AddSingleton<LegacyLogServerWriter>();
// builder.Services.AddSingleton<UpcLookupService>();
builder.Services.AddSingleton<CateringReportService>();
builder.Services.AddSingleton<UpdateGate>();
// LocalIdentity supplies the instance id, device id and hardware flag that /api/identity returns.
builder.Services.AddSingleton<LocalIdentity>();
// builder.Services.AddSingleton<FingerprintVerificationService>(sp => new(runtime, sp.GetRequiredService<LocalIdentity>(), sp.GetRequiredService<Microsoft.Extensions.Hosting.IHostEnvironment>().ContentRootPath, sp.GetRequiredService<ManagedProviderState>(), sp.GetRequiredService<LegacyLogServerWriter>()));
builder.Services.AddSingleton<FirebirdLauncher>();
// CloudScanRelay receives a typed HttpClient. The purchasing scanner routes read relay.Enabled and
// call CreateAsync on it.
builder.Services.AddHttpClient<CloudScanRelay>();
// builder.Services.AddSingleton<NetworkMonitorService>();
// builder.Services.AddSingleton<FirebirdTemporaryDatabaseCleanupService>(sp => new(runtime, sp.GetRequiredService<Microsoft.Extensions.Hosting.IHostEnvironment>().ContentRootPath, sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<FirebirdTemporaryDatabaseCleanupService>>()));
builder.Services.AddRateLimiter(options => { options.RejectionStatusCode = 429; options.OnRejected = (context, _) => { context.HttpContext.Response.ContentType = "application/json; charset=utf-8"; return new ValueTask(context.HttpContext.Response.WriteAsync("""{"error":"too_many_attempts"}""")); }; options.AddPolicy("activation", context => RateLimitPartition.GetFixedWindowLimiter(context.Connection.RemoteIpAddress?.ToString() ?? "unknown", _ => new FixedWindowRateLimiterOptions { PermitLimit = 5, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 })); });
builder.Services.AddCors(options => options.AddPolicy("fujiedit", policy => policy
    .WithOrigins("http://127.0.0.1:8000", "http://localhost:8000", "http://localhost:5000", "http://127.0.0.1:5000")
    .AllowAnyMethod()
    .AllowAnyHeader()
    .AllowCredentials()));
// Multipart bodies may reach 4 GiB (4 × 1024³ = 4,294,967,296 bytes), while a single form value is
// capped at 4,194,304 bytes (4 MiB).
builder.Services.Configure<FormOptions>(o => { o.MultipartBodyLengthLimit = 4L * 1024 * 1024 * 1024; o.ValueLengthLimit = 4_194_304; });
// Kestrel's own body limit is raised to the same 4 GiB. Otherwise its default cap of about 30 MB
// would reject large uploads before form parsing saw them.
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 4L * 1024 * 1024 * 1024);
// useTls is computed before Build. It is used both to switch on HTTPS redirection and as the
// argument to the activation page builder.
var useTls = IsLoopbackUrl(runtime.ListenUrl);
var app = builder.Build();
// The local database is initialized before any request can be served. An exception here escapes
// the top-level statements and stops startup.
await app.Services.GetRequiredService<EdgeDatabase>().InitializeAsync();
// HTTPS redirection runs only when useTls is set; otherwise plain HTTP requests are answered as
// they are.
if (useTls) app.UseHttpsRedirection();
// The limiter sits before CORS and the endpoints. With no global limiter, it only acts on
// endpoints tagged with the activation policy.
app.UseRateLimiter();
// The named cross-origin policy applies to every route, not only the API.
app.UseCors("fujiedit");
// These singletons are resolved once, so the handlers and local functions below capture them
// instead of resolving them per request.
var store = app.Services.GetRequiredService<LicenseStore>();
var firebase = app.Services.GetRequiredService<FirebaseLicenseClient>();
var firebirdLauncher = app.Services.GetRequiredService<FirebirdLauncher>();
// LicenseRefresh is built by hand from the shared store and license client. The page route calls
// Kick on it whenever a license is installed.
var licenseRefresh = new LicenseRefresh(store, firebase, app.Services.GetRequiredService<ILogger<LicenseRefresh>>());
var firebirdSections = app.Services.GetRequiredService<FirebirdSectionService>();
// Callers treat a null result as permission to continue and return any non-null result as the
// response. It resolves from app.Services, not the request scope.
Task<IResult?> UpcMasterRequestDenied() => UpcMasterDeniedAsync(app.Services);
// Returns the first lock reason found, checking in a fixed order. First, the legacy
// hardware-change policy, fed with local service readiness, launcher readiness, hardware status
// and the legacy sync flags. Then, for a valid license only, a blocked update snapshot or blocked
// database update gives "update_requires_recovery". Then, on management paths, a missing or
// unusable license gives "license_locked". Finally, whatever UpdateGate reports for the path and
// license state. Null means no lock.
string? LockReason(HttpContext ctx, LicenseEvaluation license) { var change = LegacyHardwareChangePolicy.Evaluate(license, databaseSetup.Status().LocalServiceReady, firebirdLauncher.Status().Ready, HardwareStatus(store, runtime), runtime.AllowsLegacyHardwareSync, databaseSetup.LegacySyncStopped()); if (change != null) return change; if (license.State == LicenseState.Valid && (updateSnapshotRetention.ReadStatus().BlocksUpdateSetup || databaseSetup.UpdateBlocked())) return "update_requires_recovery"; if (ManagementPath(ctx.Request.Path) && (!license.Installed || license.State is LicenseState.None or LicenseState.Invalid or LicenseState.UnknownVendor or LicenseState.UnknownHardware or LicenseState.HardwareMismatch)) return "license_locked"; return UpdateGate.RequestLockReason(ctx.Request.Path, license.State); }
// The root address answers with the activation page, built with the same useTls flag.
app.MapGet("/", () => ActivationPage.Html(useTls));
// The scanner bundle is served from BundlePath. File access, missing-key and invalid-data failures
// are logged and turned into a 503 problem; any other exception is not caught here.
app.MapGet("/management/settings/integrations/scanner/strich/bundle.js", (ILogger<Program> logger) => { try { return Results.File(BarcodeScannerSettings.BundlePath(), "text/javascript; charset=utf-8"); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or KeyNotFoundException or InvalidDataException) { logger.LogWarning(exception, "Invalid bundled STRICH scanner script."); return Results.Problem("Invalid bundled STRICH scanner script.", statusCode: 503); } });
// The health answer is a fixed body with no dependency checks, so it only shows that the process
// responds.
app.MapGet("/health", () => Results.Ok(new { status = "ok", service = "OblaRo.ProductEdge" }));
// Only POST requests under /api/uploads/media pass through UploadAuthorizationMiddleware.
// StartsWithSegments matches whole segments, so /api/uploads/media/a qualifies but
// /api/uploads/mediafile does not.
app.UseWhen(context => context.Request.Method == HttpMethods.Post && context.Request.Path.StartsWithSegments("/api/uploads/media"), uploads => uploads.UseMiddleware<UploadAuthorizationMiddleware>());

// The installer-created Update link is the only remote artifact endpoint.
LegacyAppUpdateVerifier legacyUpdateVerifier = new(NativeDialogs.Error);
// The guard is the container's singleton, so preparations staged here are visible to every other
// consumer of LegacyUpdateGuard.
LegacyUpdateGuard legacyUpdateGuard = app.Services.GetRequiredService<LegacyUpdateGuard>();
// Handles one legacy update in order: check that an update may start, download the artifact,
// verify it against the management TLS fingerprints, then hand it to staging. Every early stop
// returns a status without reaching staging. A 202 means the artifact was prepared, not yet
// applied.
app.MapPost("/api/updates/legacy/apply", async (HttpRequest request, ILogger<Program> logger, CancellationToken shutdown) =>
{
    // Missing maps to 404, Busy and StagingBusy to 409, and Unavailable to 503. Any other outcome
    // falls through and continues with existing filled in.
    switch (LegacyAppUpdateVerifier.TryCreateRequest(runtime, store, out var existing, out var request404, out var request503))
    {
        case LegacyAppUpdateStart.Missing: return Results.NotFound(new { error = "create_legacy_update_folder" });
        case LegacyAppUpdateStart.Busy: return Results.Conflict(new { error = "legacy_update_running" });
        case LegacyAppUpdateStart.StagingBusy: return Results.Conflict(new { error = "legacy_update_staging_busy" });
        case LegacyAppUpdateStart.Unavailable: return Results.Problem("Legacy update validation is temporarily unavailable. Wait for any update staging operation to finish, then retry.", statusCode: 503);
    }

    string path;
    try
    {
        // Buffering makes the request body seekable, so its Position can be rewound to 0 before
        // and after the download.
        request.HttpContext.Request.EnableBuffering();
        request.HttpContext.Request.Body.Position = 0;
        // The download stops on either a client abort or host shutdown. The legacy software path
        // is taken as non-null.
        path = await LegacyAppUpdateVerifier.DownloadAsync(runtime.LegacyServerSoftwarePath!, request.HttpContext.RequestAborted, shutdown);
        request.HttpContext.Request.Body.Position = 0;
        // Verify receives the existing request, the downloaded file, the current TLS fingerprint
        // and the blocked fingerprints. Only ControlUnavailable stops here, after deleting the
        // downloaded file; every other result goes on to staging.
        switch (legacyUpdateVerifier.Verify(runtime, existing!, path, await ManagementTlsCertificateFingerprint(shutdown), await ManagementTlsBlockedCertificateFingerprints(shutdown)))
        {
            case LegacyAppVerifierResult.ControlUnavailable:
                File.Delete(path);
                return Results.Problem("OblaRo verifier rejected the ticket.", statusCode: 503);
        }
    }
    catch (OperationCanceledException)
    {
        // Cancellation from abort or shutdown is reported separately from other failures, with its
        // own 503 message.
        return Results.Problem("Legacy update download stopped during service shutdown.", statusCode: 503);
    }
    catch (Exception exception)
    {
        // Any other failure is logged in full but answered with a generic 503, so exception
        // details stay in the log.
        logger.LogWarning(exception, "Legacy server update verification unavailable");
        return Results.Problem("Legacy update verification is unavailable. Check the server connection.", statusCode: 503);
    }

    // Staging is reached only after verification. The preparation records the request method,
    // query, content type, instance and device ids, and the downloaded path, and is stored in the
    // guard together with the staging transaction.
    legacyUpdateGuard.StagePrepared(LegacyAppUpdateVerifier.BeginStagingTransaction(runtime), new LegacyAppPreparation(request.Method, request.QueryString.Value, request.ContentType, null, null, existing.InstanceId, existing.DeviceId, path));
    logger.LogInformation("Prepared reviewed legacy application update {Artifact}.", path);
    // 202 Accepted tells the caller the update is prepared rather than finished.
    return Results.Accepted();
});
// Management SPA

app.MapMethods("/{**path}", new[] { "GET", "HEAD" }, async (HttpContext ctx) =>
{
    // The catch-all answers every GET or HEAD that no more specific route matched, because a
    // catch-all parameter has the lowest route precedence. Tenant and audience come from the
    // request host name and are passed to every page builder below.
    CustomerContext.FromHost(ctx.Request.Host.Host, out var tenant, out var audience);
    // An empty or whitespace path is treated as the root; otherwise the percent-decoded form is
    // used, so every comparison below works on decoded text.
    var path = string.IsNullOrWhiteSpace(ctx.Request.Path.Value) ? "/" : Uri.UnescapeDataString(ctx.Request.Path.Value!);
    // API and health prefixes get a plain 404, so an unknown API address never receives management
    // HTML. The check is a prefix test, so /healthz is caught too.
    if (path.StartsWith("/api/", StringComparison.Ordinal) || path.StartsWith("/health", StringComparison.Ordinal)) return Results.NotFound();
    string? roleErrorMessage = null, roleReasonCode = null;
    // The installer role is resolved from runtime.Role and whether the license file exists. A
    // blocking state short-circuits to the setup-fault page, using the resolver's message and
    // reason code, or a generic repair message when it gave none.
    var roleState = INSTALLER_ROLE_MANAGEMENT.Resolve(runtime.Role, File.Exists(runtime.LicensePath), out roleErrorMessage, out roleReasonCode);
    if (INSTALLER_ROLE_MANAGEMENT.BlocksManagement(roleState))
        return Results.Text(Management.SetupFault(roleErrorMessage ?? "This installation has an unsafe or unknown role. Run repair before opening management.", roleReasonCode), "text/html; charset=utf-8");

    // License, update status and hardware status are read once per request and reused by every
    // branch below.
    var license = store.Evaluate();
    var updateStatus = updateSnapshotRetention.ReadStatus();
    // Both update flags apply only to a valid license. With any other license state the update
    // pages never appear, and the normal checks decide.
    var updateSetup = license.State == LicenseState.Valid && updateStatus.BlocksUpdateSetup;
    var updateSetupBlocked = license.State == LicenseState.Valid && databaseSetup.UpdateBlocked();
    // Quarantine needs all four conditions: some license record can be read, the path is a
    // management path, the record is valid, and QuarantinePolicy requires it.
    var quarantined = store.TryReadAny(out var quarantinedLicense) && ManagementPath(ctx.Request.Path) && quarantinedLicense.Valid && QuarantinePolicy.Required(quarantinedLicense.License);
    var full = HardwareStatus(store, runtime);
    // An incomplete, stale or blocked snapshot always returns recovery HTML.
    // Keep the built-in UI reachable in that state for diagnosis and repair.
    if (quarantined)
    {
        // Without a configured quarantine directory, a license-quarantine folder beside the
        // license file is used.
        var quarantineDir = runtime.LicenseQuarantineDirectory ?? Path.Combine(Path.GetDirectoryName(runtime.LicensePath)!, "license-quarantine");
        // The with expression copies the hardware status and overrides only the quarantine fields,
        // so full stays unchanged.
        var quarantineFull = full with { Status = "quarantined", RecoveryPossible = true, RecoveryInstruction = RecoveryInstructions.LicenseQuarantine(quarantineDir, LicenseQuarantineNotice.StateExpected, LicenseQuarantineNotice.Reason(quarantinedLicense.License.State)), QuarantineDirectory = quarantineDir, QuarantinedFiles = LicenseQuarantineNotice.Paths(quarantineDir, quarantinedLicense.Active, quarantinedLicense.Backup) };
        // Each such access is written to the audit log before the page is returned.
        await AuditLog.TryRecordAsync(tenant, quarantineFull, "QuarantinedLicenseManagementAccess", "Blocked alteration of preserved local activation records.");
        // The quarantine page always gets true as its first argument and no license evaluation.
        return Results.Text(Management.Build(true, quarantineFull, null, tenant, audience, databaseSetup.Status()), "text/html; charset=utf-8");
    }

    // These addresses are compared exactly and case-sensitively against the decoded path. A
    // trailing slash or different casing does not match and falls through to the later checks.
    var legacyPaths = new[] { "/management/dashboard", "/management/settings/store", "/management/settings/hardware", "/management/settings/hardware/uhwid", "/management/settings/integrations/invoice-ai", "/management/settings/integrations/invoice-ai/access", "/management/settings/firebird", "/management/products/inventory/items", "/management/purchasing/new-purchase-order", "/management/purchasing/purchase-orders", "/management/purchasing/discount-cost-calculator", "/management/purchasing/vendor-items", "/management/purchasing/manual-receiving", "/management/purchasing/return-to-vendor", "/management/inventory/adjustments", "/management/inventory/stock-history", "/management/inventory/tracking-items" };
    // The bare scanner address answers with a setup-fault page. The three settings addresses on
    // the next line redirect to that same address.
    if (path == "/management/settings/integrations/scanner") return Results.Text(Management.SetupFault("This scanner page address is not supported. Open setup from Product Edge Management.", "missing_state"), "text/html; charset=utf-8");
    if (path == "/management/settings" || path == "/management/settings/integrations" || path == "/management/settings/integrations/scanner/strich") return Results.Redirect("/management/settings/integrations/scanner");
    // Any listed legacy address is sent to the management root.
    if (legacyPaths.Contains(path)) return Results.Redirect("/management");
    // The customers page, with or without a trailing slash, is built directly whenever the host's
    // audience does not match its tenant.
    if ((path == "/management/customers" || path == "/management/customers/") && !CustomerContext.Matches(audience, tenant)) return Results.Text(Customers.Build(tenant, audience), "text/html; charset=utf-8");

    // serve builds the normal management page. Its first argument is true only for an Installed
    // role; its last is true when a license is installed or the path is an active license path.
    async Task<IResult> serve() { return Results.Text(Management.Build(roleState == InstallerRoleManagementState.Installed, full, license, tenant, audience, databaseSetup.Status(), path, license.Installed || License.IsActivePath(ctx.Request.Path)), "text/html; charset=utf-8"); }

    // Only the exact /management root can be redirected to pending customer settings; a null
    // redirect continues.
    if (path == "/management")
    {
        var redirect = ManagementRedirect.PendingCustomerSettings(license);
        if (redirect != null) return Results.Redirect(redirect);
    }
    // Non-management paths are served here, before the license refresh and the owner-session
    // check, so they never reset the user.
    if (!ManagementPath(ctx.Request.Path)) return await serve();
    // An installed license triggers a background refresh on each management request.
    if (license.Installed) licenseRefresh.Kick();
    // In C#, && binds before ||. The session is cleared when no license is installed but its state
    // is neither None nor Invalid, or when a license is installed but the owner session is not
    // valid for it. For example, an installed license with a stale session resets the user; no
    // license with state None does not.
    if (!license.Installed && license.State is not (LicenseState.None or LicenseState.Invalid) || (license.Installed && !ManagementRoutePolicy.IsValidOwnerSession(ctx.User, license)))
    {
        await AuditLog.TryRecordAsync(tenant, full, "ManagementAccessDenied", "The current owner session is no longer valid for the installed activation.");
        // Replacing the user with an empty principal makes every later owner check in this request
        // see an unauthenticated caller.
        ctx.User = new System.Security.Claims.ClaimsPrincipal();
    }
    // A blocked database update takes priority over a blocked snapshot, and its page is shown even
    // to an owner.
    if (updateSetupBlocked) return Results.Text(Management.BuildUpdateSetupBlocked(full, tenant, audience, updateStatus, databaseSetup.Status()), "text/html; charset=utf-8");
    // During update setup, an authenticated owner still gets the normal page, while anyone else
    // gets the update-setup page.
    if (updateSetup) return ManagementRoutePolicy.IsAuthenticatedOwner(ctx.User, license) ? await serve() : Results.Text(Management.BuildUpdateSetup(full, tenant, audience, updateStatus), "text/html; charset=utf-8");
    // The default page is built with license.Installed as the first argument, not the role state
    // that serve uses.
    return Results.Text(Management.Build(license.Installed, full, license, tenant, audience, databaseSetup.Status()), "text/html; charset=utf-8");
});

// Truthful first-time setup status/actions for the management SPA.
app.MapGet("/api/firebird", () => Results.Ok(databaseSetup.Status()));
// Observation first asks the database setup for a self-described local database. Only when that
// reports NotConfigured is the launcher's status recorded as the observation instead.
app.MapPost("/api/firebird/observe", () =>
{
    var observed = databaseSetup.ObserveSelfDescribedLocal();
    if (observed.State != DatabaseSetupState.NotConfigured) return Results.Ok(observed);
    return Results.Ok(databaseSetup.RecordObservation(firebirdLauncher.Status()));
});
app.MapPost("/api/firebird/start", () => Results.Ok(databaseSetup.StartConfigured()));
// Validation runs asynchronously and stops when the request is aborted.
app.MapPost("/api/firebird/validate", async (CancellationToken cancellationToken) => Results.Ok(await databaseSetup.ValidateConfiguredAsync(cancellationToken)));
// Credential generation and database start report an InvalidOperationException as 409 with its
// message; other exceptions are not caught here.
app.MapPost("/api/firebird/database/generate-credentials", () => { try { return Results.Ok(databaseSetup.GenerateLocalCredentials()); } catch (InvalidOperationException exception) { return Results.Conflict(new { error = exception.Message }); } });
app.MapPost("/api/firebird/database/start", () => { try { return Results.Ok(databaseSetup.StartLocalDatabase()); } catch (InvalidOperationException exception) { return Results.Conflict(new { error = exception.Message }); } });
// Opens a native save dialog on the server machine to pick the new database file, checks the
// choice against the SQL service account, then creates the database.
app.MapPost("/api/firebird/database/create-filename", async (HttpRequest request, ILogger<Program> logger, CancellationToken cancellationToken) =>
{
    try
    {
        // The blocking dialog runs on a pool thread. The token only prevents the task from
        // starting; it cannot close a dialog that is already open. The start folder falls back to
        // the Windows default data directory, and POS.FDB is the suggested name.
        var selected = await Task.Run(() => NativeDialogs.SaveFile("Create local OblaRo database", "Select where to create the local database and set the filename.", runtime.FirebirdDataDirectory ?? FirebirdSetupService.WindowsDefaultDataDirectory, "POS.FDB", "Firebird database (*.fdb;*.gdb)|*.fdb;*.gdb", "fdb"), cancellationToken);
        // When SaveFile returns null, null goes straight to CreateLocalDatabase without
        // validation. Otherwise ValidateMatchingSqlServiceAccountPath may call back into a second
        // dialog to choose a service-account path.
        var selectedFilename = selected == null ? null : new FirebirdSetupService().ValidateMatchingSqlServiceAccountPath(selected, initial => new NativeDialogs().ChooseSqlServiceAccountPath(initial));
        return Results.Ok(databaseSetup.CreateLocalDatabase(selectedFilename));
    }
    catch (Exception exception) when (exception is not OperationCanceledException)
    {
        // The catch filter lets cancellation propagate; every other failure is logged and returned
        // as 503.
        logger.LogWarning(exception, "Firebird database file selection failed");
        return Results.Problem("Firebird database file selection failed. Check the application log.", statusCode: 503);
    }
});

// Local sign-in (LocalSignInRoutes): the answer's access token is the bearer the purchasing and setup routes read.
app.MapLocalSignIn("/api/local-auth");

// Identifies this installation for the sales store's LogServer heartbeats.
app.MapGet("/api/identity", (LocalIdentity identity, FirebirdSetupService setup) => Results.Ok(new { instanceId = identity.InstanceId, deviceId = identity.DeviceId, scope = "local-product-edge-server", hardwareGuidAvailable = identity.HardwareGuidAvailable, projectPath = Path.GetFullPath(setup.SelfDescribedProjectPath) }));
// The GET refreshes the printer list and the POST runs discovery; both return the service result
// unchanged.
app.MapGet("/api/setup/printers", async (PrinterSetupService service, CancellationToken cancellationToken) => Results.Ok(await service.Refresh(cancellationToken)));
app.MapPost("/api/setup/printers", async (PrinterSetupService service, CancellationToken cancellationToken) => Results.Ok(await service.Discover(cancellationToken)));
// These save routes read the body themselves, and a JSON null body gives 400 before the service is
// called.
app.MapPost("/api/setup/printers/{id}/model", async (string id, HttpRequest request, PrinterSetupService service, CancellationToken cancellationToken) => { var input = await request.ReadFromJsonAsync<PrinterModelRequest>(cancellationToken); return input == null ? Results.BadRequest() : Results.Ok(await service.SaveModel(id, input, cancellationToken)); });
app.MapPost("/api/setup/printers/{id}/advanced", async (string id, HttpRequest request, PrinterSetupService service, CancellationToken cancellationToken) => { var input = await request.ReadFromJsonAsync<PrinterHeightRequest>(cancellationToken); return input == null ? Results.BadRequest() : Results.Ok(await service.SaveAdvanced(id, input, cancellationToken)); });
app.MapPost("/api/setup/printers/{id}/automatic", async (string id, HttpRequest request, PrinterSetupService service, CancellationToken cancellationToken) => { var input = await request.ReadFromJsonAsync<PrinterAutomaticRequest>(cancellationToken); return input == null ? Results.BadRequest() : Results.Ok(await service.UseAutomatic(id, input, cancellationToken)); });
// The test body is optional. A null result from PrintOrPreview means no model is configured and
// becomes a 400 with guidance.
app.MapPost("/api/setup/printers/{id}/test", async (string id, PrinterTestRequest? input, PrinterSetupService service, CancellationToken cancellationToken) => { var result = await service.PrintOrPreview(id, input?.PrinterType, cancellationToken); return result == null ? Results.BadRequest(new { message = "Configure the printer model before testing it." }) : Results.Ok(result); });
// The orders-board test is the one route under the activation limit: 5 requests per minute per
// client IP.
app.MapPost("/api/setup/orders-board/test", async (LegacyPrinterSetupService service, CancellationToken cancellationToken) => Results.Ok(await service.PrintOrPreview("orders-board", null, cancellationToken))).RequireRateLimiting("activation");
// Image routes return 404 when the service has no file path for the id.
app.MapGet("/api/setup/printers/{id}/image", (string id, PrinterSetupService service) => service.Image(id) is { } path ? Results.File(path, "image/png") : Results.NotFound());
app.MapGet("/api/setup/sales-report-next", async (LegacyPrinterSetupService service) => Results.Ok(await service.ReadSalesReportNext()));
app.MapGet("/api/setup/sales-report/printers", async (LegacyPrinterSetupService service, CancellationToken cancellationToken) => Results.Ok(await service.ReadSalesReportPrinters(cancellationToken)));
app.MapPost("/api/setup/sales-report/{key}", async (string key, HttpRequest request, LegacyPrinterSetupService service) => { var input = await request.ReadFromJsonAsync<LegacyPrinterRequest>(); return input == null ? Results.BadRequest() : Results.Ok(await service.SaveSalesReport(key, input)); });
app.MapPost("/api/setup/sales-report/clear", async (LegacyPrinterSetupService service) => Results.Ok(await service.ClearSalesReport()));
app.MapGet("/api/setup/stations", async (LegacyReceiptProfileService service, CancellationToken cancellationToken) => Results.Ok(await service.List(cancellationToken)));
app.MapPost("/api/setup/stations/discover", async (LegacyReceiptProfileService service, CancellationToken cancellationToken) => Results.Ok(await service.Discover(cancellationToken)));
app.MapPost("/api/setup/stations/{id}/printer", async (string id, HttpRequest request, LegacyReceiptProfileService service, CancellationToken cancellationToken) => { var input = await request.ReadFromJsonAsync<LegacyReceiptProfileRequest>(cancellationToken); return input == null ? Results.BadRequest() : Results.Ok(await service.Save(id, input, cancellationToken)); });
// Unlike the other save routes, a null body here is passed on to Test rather than rejected.
app.MapPost("/api/setup/stations/{id}/test", async (string id, HttpRequest request, LegacyReceiptProfileService service, CancellationToken cancellationToken) => { var input = await request.ReadFromJsonAsync<LegacyReceiptProfileTestRequest?>(cancellationToken); return Results.Ok(await service.Test(id, input, cancellationToken)); });
app.MapPost("/api/setup/stations/diagnose-print-paths", async (LegacyReceiptProfileService service, CancellationToken cancellationToken) => Results.Ok(await service.DiagnosePrintPaths(cancellationToken)));
app.MapGet("/api/setup/stations/{id}/image", (string id, LegacyReceiptProfileService service) => service.Image(id) is { } path ? Results.File(path, "image/png") : Results.NotFound());
app.MapGet("/api/setup/expense-report/printers", async (LegacyPrinterSetupService service, CancellationToken cancellationToken) => Results.Ok(await service.ReadExpenseReportPrinters(cancellationToken)));
app.MapPost("/api/setup/expense-report/{key}", async (string key, HttpRequest request, LegacyPrinterSetupService service) => { var input = await request.ReadFromJsonAsync<LegacyPrinterRequest>(); return input == null ? Results.BadRequest() : Results.Ok(await service.SaveExpenseReport(key, input)); });
app.MapPost("/api/setup/expense-report/clear", async (LegacyPrinterSetupService service) => Results.Ok(await service.ClearExpenseReport()));
app.MapGet("/api/catering-reports/months", async (LegacyLogServerWriter log, CancellationToken cancellationToken) => Results.Ok(await log.ReadCateringMonthsAsync(cancellationToken)));
// An out-of-range year or month surfaces as ArgumentOutOfRangeException and becomes 400; other
// failures are not mapped.
app.MapGet("/api/catering-reports/summary", async (LegacyLogServerWriter log, int year, int month, CancellationToken cancellationToken) => { try { return Results.Ok(await log.ReadCateringSummaryAsync(year, month, cancellationToken)); } catch (ArgumentOutOfRangeException) { return Results.BadRequest(new { error = "Invalid catering report month." }); } });
// refresh defaults to false when the query omits it.
app.MapGet("/api/catering-reports/monthly", async (CateringReportService service, int year, int month, bool? refresh, CancellationToken cancellationToken) => { try { return Results.Ok(await service.ReadMonthlyAsync(year, month, refresh ?? false, cancellationToken)); } catch (ArgumentOutOfRangeException) { return Results.BadRequest(new { error = "Invalid catering report month." }); } });
// The route constraint only admits integer ids, so non-numeric ids never reach this handler.
app.MapGet("/api/catering-reports/monthly/{id:int}/image", (int id, int year, int month, LegacyLogServerWriter log) => log.CateringReportImage(id, year, month) is { } path ? Results.File(path, "image/png") : Results.NotFound());
// AdminAccessAsync returns null when access is granted, and only then does ?? evaluate the read.
// The ids are passed on with the null-forgiving operator after that check.
app.MapGet("/api/setup/barcode-scanner", async (string? organizationId, string? storeId, BarcodeScannerSettings settings, HttpContext context, CancellationToken cancellationToken) => (await AdminAccessAsync(context.Request, organizationId, storeId, "management.store_setup")) ?? Results.Ok(await settings.ReadAsync(organizationId!, storeId!, cancellationToken)));
// Writes are checked with AdminWriteAccessAsync. After saving, the route reads the settings back,
// so the response shows what was stored.
app.MapPost("/api/setup/barcode-scanner", async (string? organizationId, string? storeId, HttpRequest request, BarcodeScannerSettings settings, HttpContext context, CancellationToken cancellationToken) => { var denied = await AdminWriteAccessAsync(context, request, "management.store_setup", cancellationToken); if (denied != null) return denied; var input = await request.ReadFromJsonAsync<BarcodeScannerConfiguration>(cancellationToken); if (input == null) return Results.BadRequest(); await settings.SaveAsync(organizationId!, storeId!, new BarcodeScannerWrite(input.Provider, input.LicenseKey), cancellationToken); return Results.Ok(await settings.ReadAsync(organizationId!, storeId!, cancellationToken)); });
// The permission query value must be one of seven fixed names, or the request gets 403 before any
// access check.
app.MapGet("/api/purchasing/barcode-scanner", async (string? organizationId, string? storeId, string permission, BarcodeScannerSettings settings, CloudScanRelay relay, HttpRequest request) =>
{
    if (permission is not ("inventory.items" or "purchasing.purchase_orders" or "purchasing.new_purchase_order" or "purchasing.manual_receiving" or "purchasing.return_to_vendor" or "inventory.adjustments" or "management.store_setup")) return Results.StatusCode(StatusCodes.Status403Forbidden);
    var denied = await AdminAccessAsync(request, organizationId, storeId, permission); if (denied != null) return denied;
    if ((denied = await UpcMasterRequestDenied()) != null) return denied;
    // no-store keeps this response, which can carry the scanner license key, out of caches.
    request.HttpContext.Response.Headers.CacheControl = "no-store";
    var configuration = await settings.ReadAsync(organizationId!, storeId!, request.HttpContext.RequestAborted);
    // The license key is returned only when the relay is disabled and either the provider matches
    // the one named in the check or the caller used store-setup permission. With the relay
    // enabled, the key is always null.
    return Results.Ok(new { provider = configuration.Provider, relayUnlocked = relay.Enabled, licenseKey = !relay.Enabled && (configuration.Provider == "strich" || permission == "management.store_setup") ? configuration.LicenseKey : null });
});
app.MapPost("/api/purchasing/barcode-scanner", async (string? organizationId, string? storeId, string permission, bool validate, string? receiverOrigin, HttpRequest request, BarcodeScannerSettings settings, CloudScanRelay relay) =>
{
    if (permission is not ("inventory.items" or "purchasing.purchase_orders" or "purchasing.new_purchase_order" or "purchasing.manual_receiving" or "purchasing.return_to_vendor" or "inventory.adjustments" or "management.store_setup")) return Results.StatusCode(StatusCodes.Status403Forbidden);
    // validate is reserved for store-setup callers.
    if (validate && permission != "management.store_setup") return Results.StatusCode(StatusCodes.Status403Forbidden);
    var access = await AdminAccessAsync(request, organizationId, storeId, permission);
    if (access != null) return access;
    var denied = await UpcMasterRequestDenied();
    if (denied != null) return denied;
    var configuration = await settings.ReadAsync(organizationId!, storeId!, request.HttpContext.RequestAborted);
    // By precedence, the request is rejected when not validating and the provider differs, or when
    // the key is blank regardless of validate. Validating with a different provider but a saved
    // key continues.
    if (!validate && configuration.Provider != "strich" || string.IsNullOrWhiteSpace(configuration.LicenseKey)) return Results.BadRequest(new { error = "Save the STRICH license in Setup first." });
    // The receiver origin is chosen from the query value, the Origin header and this server's own
    // scheme and host; a null choice becomes 400.
    var origin = CloudScanRelay.ReceiverOrigin(receiverOrigin, request.Headers.Origin.ToString(), $"{request.Scheme}://{request.Host}");
    if (origin == null) return Results.BadRequest(new { error = "Invalid scanner receiver origin." });
    request.HttpContext.Response.Headers.CacheControl = "no-store";
    return Results.Ok(await relay.CreateAsync(organizationId!, storeId!, origin, configuration.LicenseKey, validate, request.HttpContext.RequestAborted));
});
app.MapGet("/api/setup/invoice-ai", async (string? organizationId, string? storeId, HttpRequest request, InvoiceSetup settings, InvoiceAiService invoices, ManagedProviderGateway managed) =>
{
    var denied = await AdminAccessAsync(request, organizationId, storeId, "management.store_setup"); if (denied != null) return denied;
    if ((denied = await UpcMasterRequestDenied()) != null) return denied;
    // Managed access is checked first. When it exists, managed readiness is reported and the local
    // configuration is never consulted.
    if (await managed.HasAccessAsync(request.HttpContext.RequestAborted))
    {
        var access = await invoices.CheckAccessAsync(request.HttpContext.RequestAborted, null, null, null);
        return Results.Ok(new { configured = access.Ready, source = "managed" });
    }
    return Results.Ok(new { configured = await settings.ConfiguredAsync(organizationId!, storeId!, request.HttpContext.RequestAborted), source = "local" });
});
app.MapPost("/api/setup/invoice-ai", async (string? organizationId, string? storeId, HttpRequest request, UpcKeyRequest input, InvoiceSetup settings, LegacyLogServerWriter logs) =>
{
    var denied = await AdminAccessAsync(request, organizationId, storeId, "management.store_setup"); if (denied != null) return denied;
    if ((denied = await UpcMasterRequestDenied()) != null) return denied;
    // The key is saved before the sync record is queued, so a 503 here still leaves the key stored
    // locally.
    await settings.SaveAsync(organizationId!, storeId!, input.ApiKey, request.HttpContext.RequestAborted); var recorded = await logs.TryRecordInvoiceSetupAsync(organizationId!, storeId!);
    return recorded ? Results.Ok(new { configured = true }) : Results.Problem("Invoice access was saved locally, but Sync was not queued. Save again after checking LogServer.", statusCode: StatusCodes.Status503ServiceUnavailable);
});
app.MapPost("/api/setup/invoice-ai/test", async (string? organizationId, string? storeId, HttpRequest request, InvoiceAiService service) =>
{
    var denied = await AdminAccessAsync(request, organizationId, storeId, "management.store_setup"); if (denied != null) return denied;
    if ((denied = await UpcMasterRequestDenied()) != null) return denied;
    // connected is reported only when CheckAccessAsync completes; any exception it throws escapes
    // the handler.
    await service.CheckAccessAsync(request.HttpContext.RequestAborted, null, organizationId!, storeId!); return Results.Ok(new { connected = true });
});
app.MapPost("/api/setup/invoice-ai/access", async (string? organizationId, string? storeId, HttpRequest request, InvoiceAiKeyStore keys, InvoiceSetup settings, LegacyLogServerWriter logs) =>
{
    var denied = await AdminAccessAsync(request, organizationId, storeId, "management.store_setup"); if (denied != null) return denied;
    if ((denied = await UpcMasterRequestDenied()) != null) return denied;
    // If no key is configured for this store, an existing key from InvoiceAiKeyStore is copied in,
    // or 400 is returned when there is none. The sync record is queued in both paths.
    if (!await settings.ConfiguredAsync(organizationId!, storeId!, request.HttpContext.RequestAborted))
    {
        var key = await keys.ReadAsync(request.HttpContext.RequestAborted); if (key == null) return Results.BadRequest(new { error = "No existing Invoice access key was found on this server." });
        await settings.SaveAsync(organizationId!, storeId!, key, request.HttpContext.RequestAborted);
    }
    var recorded = await logs.TryRecordInvoiceSetupAsync(organizationId!, storeId!);
    return recorded ? Results.Ok(new { configured = true }) : Results.Problem("Invoice access was saved locally, but Sync was not queued. Retry synchronization after checking LogServer.", statusCode: StatusCodes.Status503ServiceUnavailable);
});
app.MapPost("/api/purchasing/invoice/{kind}", async (string? organizationId, string? storeId, string kind, HttpRequest request, InvoiceAiRequest input, InvoiceAiService service) =>
{
    // Permission maps the kind to a permission name. An unknown kind yields null and a 400 before
    // any access check.
    var permission = InvoiceAiService.Permission(kind); if (permission == null) return Results.BadRequest(new { error = "Choose purchase, receiving or return." });
    var denied = await AdminAccessAsync(request, organizationId, storeId, permission); if (denied != null) return denied;
    if ((denied = await UpcMasterRequestDenied()) != null) return denied;
    return Results.Ok(await service.AnalyzeAsync(input, request.HttpContext.RequestAborted, organizationId!, storeId!));
});
// In these one-line routes the ?? chain runs left to right and stops at the first non-null: an
// access denial, then an UpcMasterRequestDenied result. The service read runs only when both are
// null.
app.MapGet("/api/purchasing/firebird/purchases", async (string organizationId, string storeId, string? search, string? searchBy, FirebirdPurchaseService service, HttpRequest request) =>
    (await AdminAccessAsync(request, organizationId, storeId, "purchasing.purchase_orders")) ?? (await UpcMasterRequestDenied()) ?? Results.Ok(await service.ReadAsync(organizationId, storeId!, search, searchBy, request.HttpContext.RequestAborted)));
app.MapGet("/api/purchasing/firebird/references", async (string organizationId, string storeId, FirebirdPurchaseService service, HttpRequest request) =>
    (await AdminAccessAsync(request, organizationId, storeId, "purchasing.purchase_orders")) ?? (await UpcMasterRequestDenied()) ?? Results.Ok(await service.ReadReferencesAsync(organizationId, storeId!, request.HttpContext.RequestAborted)));
// offset comes from the raw query string. A negative number is raised to 0, and a missing or
// non-numeric one becomes null, so ?offset=-5 gives 0 and ?offset=abc gives null.
app.MapGet("/api/purchasing/firebird/items", async (string organizationId, string storeId, string? search, string? searchBy, int? vendorId, HttpRequest request, FirebirdPurchaseService service) => (await AdminAccessAsync(request, organizationId, storeId, "purchasing.purchase_orders")) ?? (await UpcMasterRequestDenied()) ?? Results.Ok(await service.SearchItemsAsync(organizationId, storeId!, search, searchBy, request.HttpContext.RequestAborted, vendorId, int.TryParse(request.Query["offset"], out var itemOffset) ? Math.Max(0, itemOffset) : null)));
app.MapGet("/api/purchasing/firebird/vendors/{vendorId:int}/items", async (string organizationId, string storeId, int vendorId, FirebirdPurchaseService service, HttpRequest request) =>
    (await AdminAccessAsync(request, organizationId, storeId, "purchasing.purchase_orders")) ?? (await UpcMasterRequestDenied()) ?? Results.Ok(await service.ReadVendorItemsAsync(organizationId, storeId!, vendorId, request.HttpContext.RequestAborted)));
app.MapGet("/api/purchasing/firebird/sales-suggestions", async (string organizationId, string storeId, int vendorId, DateOnly dateFrom, DateOnly dateTo, FirebirdPurchaseService service, HttpRequest request) =>
    (await AdminAccessAsync(request, organizationId, storeId, "purchasing.purchase_orders")) ?? (await UpcMasterRequestDenied()) ?? Results.Ok(await service.ReadSalesSuggestionsAsync(organizationId, storeId!, vendorId, dateFrom, dateTo, request.HttpContext.RequestAborted)));
app.MapGet("/api/purchasing/firebird/items/{itemId:int}/sales-history", async (string organizationId, string storeId, int itemId, FirebirdPurchaseService service, HttpRequest request) =>
    (await AdminAccessAsync(request, organizationId, storeId, "purchasing.purchase_orders")) ?? (await UpcMasterRequestDenied()) ?? Results.Ok(await service.ReadSalesHistoryAsync(organizationId, storeId!, itemId, request.HttpContext.RequestAborted)));
app.MapGet("/api/purchasing/firebird/purchases/{purchaseNumber:int}", async (string organizationId, string storeId, int purchaseNumber, FirebirdPurchaseService service, HttpRequest request) =>
    (await AdminAccessAsync(request, organizationId, storeId, "purchasing.purchase_orders")) ?? (await UpcMasterRequestDenied()) ?? Results.Ok(await service.ReadOneAsync(organizationId, storeId!, purchaseNumber, request.HttpContext.RequestAborted)));
app.MapPut("/api/purchasing/firebird/purchases/{purchaseNumber:int}", async (string organizationId, string storeId, HttpRequest request, FirebirdPurchaseDocument input, FirebirdPurchaseService service) =>
{
    var denied = await AdminAccessAsync(request, organizationId, storeId, "purchasing.purchase_orders"); if (denied != null) return denied;
    if ((denied = await UpcMasterRequestDenied()) != null) return denied;
    return Results.Ok(await service.SaveAsync(organizationId, storeId!, input, request.HttpContext.RequestAborted));
});
// FromBody is stated explicitly because minimal APIs do not infer a request body for DELETE.
app.MapDelete("/api/purchasing/firebird/purchases/{purchaseNumber:int}", async (string organizationId, string storeId, int purchaseNumber, HttpRequest request, [Microsoft.AspNetCore.Mvc.FromBody] FirebirdPurchaseDeleteRequest input, FirebirdPurchaseService service) =>
{
    var denied = await AdminAccessAsync(request, organizationId, storeId, "purchasing.purchase_orders"); if (denied != null) return denied;
    if ((denied = await UpcMasterRequestDenied()) != null) return denied;
    // The deletion answers 204 with no body once the service call completes.
    await service.DeleteAsync(organizationId, storeId!, purchaseNumber, input, request.HttpContext.RequestAborted);
    return Results.NoContent();
});
app.MapGet("/api/management/firebird/tracking-items", async (string organizationId, string storeId, string? search, string? searchBy, FirebirdTrackingItemService service, HttpRequest request) =>
    (await AdminAccessAsync(request, organizationId, storeId, "management.tracking_items")) ?? (await UpcMasterRequestDenied()) ?? Results.Ok(await service.SearchItemsAsync(organizationId, storeId!, search, searchBy, request.HttpContext.RequestAborted)));
// Sections come from the shared firebirdSections instance with false as the third argument, and
// only its Sections list is returned.
app.MapGet("/api/purchasing/firebird/sections", async (string organizationId, string storeId, HttpRequest request) =>
    (await AdminAccessAsync(request, organizationId, storeId, "management.tracking_items")) ?? (await UpcMasterRequestDenied()) ?? Results.Ok((await firebirdSections.RefreshAsync(organizationId, storeId!, false, request.HttpContext.RequestAborted)).Sections));
app.MapGet("/api/management/firebird/tracking-items/{itemId:int}/history", async (string organizationId, string storeId, int itemId, DateOnly dateFrom, DateOnly dateTo, FirebirdTrackingItemService service, HttpRequest request) =>
    (await AdminAccessAsync(request, organizationId, storeId, "management.tracking_items")) ?? (await UpcMasterRequestDenied()) ?? Results.Ok(await service.ReadHistoryAsync(organizationId, storeId!, itemId, dateFrom, dateTo, request.HttpContext.RequestAborted)));
app.MapGet("/api/purchasing/firebird/stock/{kind}", async (string organizationId, string storeId, string kind, string? search, string? searchBy, FirebirdStockDocumentService service, HttpRequest request) =>
{
    // StockPermission maps the document kind to a permission name; unknown kinds are refused with
    // 400 before any access check.
    var permission = StockPermission(kind); if (permission == null) return Results.BadRequest(new { error = "Choose receiving or return stock document type." });
    var denied = await AdminAccessAsync(request, organizationId, storeId, permission); if (denied != null) return denied;
    if ((denied = await UpcMasterRequestDenied()) != null) return denied;
    return Results.Ok(await service.ReadAsync(organizationId, storeId!, kind, search, searchBy, request.HttpContext.RequestAborted));
});
app.MapGet("/api/purchasing/firebird/stock/{kind}/references", async (string organizationId, string storeId, string kind, FirebirdStockDocumentService service, HttpRequest request) =>
{
    var permission = StockPermission(kind); if (permission == null) return Results.BadRequest(new { error = "Choose receiving or return stock document type." });
    var denied = await AdminAccessAsync(request, organizationId, storeId, permission); if (denied != null) return denied;
    if ((denied = await UpcMasterRequestDenied()) != null) return denied;
    return Results.Ok(await service.ReadReferencesAsync(organizationId, storeId!, kind, request.HttpContext.RequestAborted));
});
app.MapGet("/api/purchasing/firebird/stock/{kind}/items", async (string organizationId, string storeId, string kind, string? search, int? vendorId, string? searchBy, HttpRequest request, FirebirdStockDocumentService service) =>
{
    var permission = StockPermission(kind); if (permission == null) return Results.BadRequest(new { error = "Choose receiving or return stock document type." });
    var denied = await AdminAccessAsync(request, organizationId, storeId, permission); if (denied != null) return denied;
    if ((denied = await UpcMasterRequestDenied()) != null) return denied;
    // offset follows the same rule as the purchase item search: negative becomes 0, unparsable
    // becomes null.
    return Results.Ok(await service.SearchItemsAsync(organizationId, storeId!, kind, search, vendorId, searchBy, request.HttpContext.RequestAborted, int.TryParse(request.Query["offset"], out var offset) ? Math.Max(0, offset) : null));
});
app.MapGet("/api/purchasing/firebird/manual-receiving/purchase-orders", async (string organizationId, string storeId, string? search, FirebirdStockDocumentService service, HttpRequest request) =>
    (await AdminAccessAsync(request, organizationId, storeId, "purchasing.manual_receiving")) ?? (await UpcMasterRequestDenied()) ?? Results.Ok(await service.ReadPurchaseOrdersAsync(organizationId, storeId!, search, request.HttpContext.RequestAborted)));
app.MapGet("/api/purchasing/firebird/manual-receiving/purchase-orders/{purchaseNumber:int}", async (string organizationId, string storeId, int purchaseNumber, FirebirdStockDocumentService service, HttpRequest request) =>
    (await AdminAccessAsync(request, organizationId, storeId, "purchasing.manual_receiving")) ?? (await UpcMasterRequestDenied()) ?? Results.Ok(await service.ReadPurchaseOrderAsync(organizationId, storeId!, purchaseNumber, request.HttpContext.RequestAborted)));
app.MapGet("/api/purchasing/firebird/stock/{kind}/{documentNumber:int}", async (string organizationId, string storeId, string kind, int documentNumber, HttpRequest request, FirebirdStockDocumentService service) =>
{
    var permission = StockPermission(kind); if (permission == null) return Results.BadRequest(new { error = "Choose receiving or return stock document type." });
    var denied = await AdminAccessAsync(request, organizationId, storeId, permission); if (denied != null) return denied;
    if ((denied = await UpcMasterRequestDenied()) != null) return denied;
    return Results.Ok(await service.ReadOneAsync(organizationId, storeId!, kind, documentNumber, request.HttpContext.RequestAborted));
});
// Saving stock documents is handled by SaveDocumentEndpointAsync.
app.MapPut("/api/purchasing/firebird/stock/{kind}", SaveDocumentEndpointAsync);

// Run blocks until shutdown, serving on runtime.ListenUrl.
app.Run(runtime.ListenUrl);
