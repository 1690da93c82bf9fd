/*
 * Starts the edge process: a few command-line flags run a one-shot job and exit, and otherwise an
 * ASP.NET Core host is built, configured and run. Services are registered as singletons and then
 * resolved once after the host is built. The main ones are the local database, the Firebird
 * profile store, and the per-table Firebird repositories, write-back and services. Many of those
 * instances are held in locals or shared static fields and captured by the route lambdas below,
 * then passed to the handler routes mapped at the end. Before listening, the database and the
 * cloud-link repository are initialized. Every data route first runs an access check that returns
 * null to continue or a ready result to send back, then often a Firebird setup check.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.RateLimiting;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.KitchenHub;
using OblaRo.PrinterDiscovery;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Timeouts;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Options;
using Microsoft.Win32;

namespace OblaRo.ProductEdge;

public partial class Program
{
    /// <summary>
    /// Entry path for the process. Flags are tested in a fixed order, and the first one that
    /// matches ends the run, so at most one one-shot mode ever runs.
    /// </summary>
    private static async Task RunAsync(string[] args)
    {
        // When this returns true, nothing else starts: no web host and no other flag handling.
        if (RefuseInstallerOperation(args))
        {
            return;
        }

        // Only the first argument is tested for "--cloud-connect", using an exact, case-sensitive
        // match. The helper gets just that yes/no value and reports whether it handled the run.
        if (CloudConnectUtility.TryHandleOneShot(args.Length > 0 && string.Equals(args[0], "--cloud-connect", StringComparison.Ordinal)))
        {
            return;
        }

        // Unlike the cloud flag, this flag may appear in any position. It is tested before
        // "--inventory-print", so if both are given, only the clipboard helper runs.
        if (args.Any(argument => string.Equals(argument, "--clipboard-image-helper", StringComparison.Ordinal)))
        {
            ClipboardImageProcessing.RunHelper();
            return;
        }

        // The inventory print job receives the full argument array, so it can read its own further
        // options.
        if (args.Any(argument => string.Equals(argument, "--inventory-print", StringComparison.Ordinal)))
        {
            await FirebirdInventoryPrintJob.RunAsync(args);
            return;
        }

        // From here on the process is the long-running web host. UseWindowsService lets it run
        // under the Windows service control manager.
        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseWindowsService();
        // EdgeOptions is bound from the root of configuration, not from a named section, so its
        // properties are read from top-level keys.
        builder.Services.Configure<EdgeOptions>(builder.Configuration);
        builder.Services.Configure<KestrelServerOptions>(options =>
        {
            options.AddServerHeader = false;
            // 256 * 1024 = 262,144 bytes is the default body cap for every request. The image
            // upload route raises it for its own request before reading the form.
            options.Limits.MaxRequestBodySize = 256 * 1024;
            // Ten seconds for the client to finish sending headers, and thirty seconds before an
            // idle keep-alive connection is closed.
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(10);
            options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(30);
        });
        // Every service below is a singleton, so one instance serves all concurrent requests for
        // the life of the process.
        builder.Services.AddSingleton<EdgeDatabase>();
        // Out: registrations of no class, called by nothing else.
        // builder.Services.AddSingleton<EdgeRuntimeControl>();
        builder.Services.AddSingleton<LegacyFirebirdPathResolver>();
        // The profile store is later captured by the setup routes and passed to MapHandlerRoutes.
        // Those routes and the handler routes therefore read the same instance.
        builder.Services.AddSingleton<FirebirdConnectionProfileStore>();
        builder.Services.AddSingleton<FirebirdConnectionProfileService>();
        builder.Services.AddSingleton<IFirebirdSchemaAnalyzer, FirebirdSchemaAnalyzer>();
        builder.Services.AddSingleton<VerifiedFirebirdSnapshotService>();
        builder.Services.AddSingleton<FirebirdDepartmentPreviewRepository>();
        builder.Services.AddSingleton<FirebirdDepartmentWriteBackService>();
        builder.Services.AddSingleton<FirebirdDepartmentPreviewService>();
        // LegacyFirebirdCoordinator is the object whose ReadLookupAsync wraps the lookup routes
        // and that serves size prices, toppings, modifier overrides and section printers.
        builder.Services.AddSingleton<LegacyFirebirdCoordinator>();
        // The catalog services' repositories and write-back, and what the image and label services stand on.
        builder.Services.AddSingleton<LegacyImportRepository>();
        // Repositories, write-back services and the services on top are all singletons. The route
        // lambdas below resolve only the top-level services, and the container supplies the rest
        // through their constructors.
        builder.Services.AddSingleton<FirebirdItemRepository>();
        builder.Services.AddSingleton<FirebirdSectionRepository>();
        builder.Services.AddSingleton<FirebirdCategoryRepository>();
        builder.Services.AddSingleton<FirebirdSimpleMaintenanceRepository>();
        builder.Services.AddSingleton<FirebirdMixMatchRepository>();
        builder.Services.AddSingleton<FirebirdDivisionRepository>();
        builder.Services.AddSingleton<FirebirdGroupRepository>();
        builder.Services.AddSingleton<FirebirdVendorRepository>();
        builder.Services.AddSingleton<FirebirdDepartmentDiscountRepository>();
        builder.Services.AddSingleton<FirebirdPosMenuService>();
        builder.Services.AddSingleton<FirebirdStoreSetupService>();
        builder.Services.AddSingleton<FirebirdItemWriteBackService>();
        builder.Services.AddSingleton<FirebirdSectionWriteBackService>();
        builder.Services.AddSingleton<FirebirdCategoryWriteBackService>();
        builder.Services.AddSingleton<FirebirdSimpleMaintenanceWriteBackService>();
        builder.Services.AddSingleton<FirebirdMixMatchWriteBackService>();
        builder.Services.AddSingleton<FirebirdDivisionWriteBackService>();
        builder.Services.AddSingleton<FirebirdGroupWriteBackService>();
        builder.Services.AddSingleton<FirebirdVendorWriteBackService>();
        builder.Services.AddSingleton<FirebirdDepartmentDiscountWriteBackService>();
        builder.Services.AddSingleton<FirebirdCompanyService>();
        builder.Services.AddSingleton<FirebirdItemService>();
        builder.Services.AddSingleton<FirebirdSectionService>();
        builder.Services.AddSingleton<FirebirdCategoryService>();
        builder.Services.AddSingleton<FirebirdSimpleMaintenanceService>();
        builder.Services.AddSingleton<FirebirdMixMatchService>();
        builder.Services.AddSingleton<FirebirdDivisionService>();
        builder.Services.AddSingleton<FirebirdGroupService>();
        builder.Services.AddSingleton<FirebirdVendorService>();
        builder.Services.AddSingleton<FirebirdDepartmentDiscountService>();
        builder.Services.AddSingleton<FirebirdItemImageService>();
        // Out: registrations of no class, called by nothing else.
        // builder.Services.AddSingleton<FirebirdItemAuxiliaryDataService>();
        builder.Services.AddSingleton<ClipboardImageTransfer>();
        // Registered first as a plain singleton and then as a hosted service that resolves that
        // same singleton. The background run and every class that injects LanDiscoveryService
        // therefore share one object.
        builder.Services.AddSingleton<LanDiscoveryService>();
        // Without the factory lambda, AddHostedService would create a second, separate instance.
        builder.Services.AddHostedService(serviceProvider => serviceProvider.GetRequiredService<LanDiscoveryService>());
        builder.Services.AddSingleton<FirebirdItemRelationsService>();
        builder.Services.AddSingleton<FirebirdItemLabelService>();
        // A typed client with a 30-second timeout, so outgoing sync calls that stall end with a
        // timeout instead of waiting forever.
        builder.Services.AddHttpClient<SupabaseSyncClient>(
            static client => client.Timeout = TimeSpan.FromSeconds(30));
        builder.Services.AddSingleton<LegacyPelravelDatParser>();
        builder.Services.AddSingleton<LegacyPelravelDatLinkWriter>();
        builder.Services.AddSingleton<ProductEdgeCloudLinkRepository>();
        builder.Services.AddSingleton<ProductEdgePairingService>();
        builder.Services.AddSingleton<ProductEdgeCloudLinkCoordinator>();
        // The named client's 45-second timeout matches the "legacy-log-server" request-timeout
        // policy registered below.
        builder.Services.AddHttpClient("KitchenHubLegacyLogServer", static client => client.Timeout = TimeSpan.FromSeconds(45));
        builder.Services.AddSingleton<LegacyLogServerWriter>();
        // Out: registrations of no class, called by nothing else. 005's XpPrinterDiscovery is the printer discovery.
        // builder.Services.AddSingleton<PrinterDiscoveryClient>(serviceProvider =>
        // new PrinterDiscoveryClient(logger: serviceProvider.GetRequiredService<ILogger<PrinterDiscoveryClient>>()));
        // Out: registrations of no class, called by nothing else.
        // builder.Services.AddSingleton<KitchenHubCoordinator>();
        // builder.Services.AddHostedService(serviceProvider => serviceProvider.GetRequiredService<KitchenHubCoordinator>());
        // Out: registrations of no class, called by nothing else. --inventory-print runs FirebirdInventoryPrintJob.
        // builder.Services.AddSingleton<InventoryPrintCoordinator>();
        // builder.Services.AddSingleton<UpdateReleaseService>();
        // Out: LegacyFirebirdCoordinator reads these option prices and section printers itself.
        // builder.Services.AddSingleton<FirebirdSectionPrinterMappingService>();
        // builder.Services.AddSingleton<FirebirdItemModifierOverrideService>();
        // builder.Services.AddSingleton<FirebirdItemSizePriceService>();
        // builder.Services.AddSingleton<FirebirdItemTopping3Service>();
        // Out: registrations of no class, called by nothing else.
        // builder.Services.AddSingleton<FirebirdVolumePriceService>();
        // builder.Services.AddSingleton<FirebirdFoodStampService>();
        // builder.Services.AddSingleton<FirebirdComboSessionService>();
        // builder.Services.AddSingleton<FirebirdComboPlanService>();
        // Out: ManagementAuthorizationService below checks the tokens.
        // builder.Services.AddSingleton<AuthenticationTokenService>();
        builder.Services.AddSingleton<ManagementAuthorizationService>();
        // Out: registrations of no class, called by nothing else.
        // builder.Services.AddSingleton<ProductEdgeCloudTerminalVerificationService>();
        builder.Services.AddDataProtection()
            .BuildWindowsDataProtectorFactory()
            .SetApplicationName("OblaRo.ProductEdge");
        // ConfigureServices and AddRouteHandlerServices run after all registrations above. For
        // single-service resolution the last registration wins, so they can replace any of them.
        ConfigureServices(builder);
        AddRouteHandlerServices(builder.Services);
        builder.Services.AddCors(options =>
        {
            // Default CORS policy, used by every endpoint that names no other policy. Its origins
            // are read from configuration once, when the policy is built. A missing configuration
            // falls back to a fresh EdgeOptions and its AllowedOrigins.
            options.AddDefaultPolicy(policy => policy
                .WithOrigins((builder.Configuration.Get<EdgeOptions>() ?? new()).AllowedOrigins)
                .AllowAnyHeader()
                .AllowAnyMethod());
            // A named policy with two fixed HTTPS origins. Only endpoints that ask for it by name
            // use it. Any header and any method are allowed.
            options.AddPolicy("store-portal.example", policy => policy
                .WithOrigins("https://store-portal.example", "https://www.store-portal.example")
                .AllowAnyHeader()
                .AllowAnyMethod());
        });
        // Requests get 30 seconds and are then answered with 504 instead of the default status.
        // Routes tagged with "legacy-log-server" get 45 seconds.
        builder.Services.AddRequestTimeouts(options =>
        {
            // 45 seconds matches the timeout of the log-server HTTP client registered above.
            options.AddPolicy("legacy-log-server", TimeSpan.FromSeconds(45));
            // The default policy applies to every endpoint that names no timeout policy.
            options.DefaultPolicy = new RequestTimeoutPolicy { Timeout = TimeSpan.FromSeconds(30), TimeoutStatusCode = StatusCodes.Status504GatewayTimeout };
        });
        // Rejected requests get 429. QueueLimit = 0 means a request over the limit is turned away
        // at once instead of waiting for a permit.
        builder.Services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
            // Partition key is the caller's IP, or "local" when none is known, plus the hash of
            // the Authorization header. Different tokens from one address therefore get separate
            // budgets. String.GetHashCode is randomized per process, so keys are stable only until
            // a restart. Window = 20 s with 4 segments means 5-second steps and 30 permits per
            // window. For example, 30 requests at t=0 are all allowed. A 31st at t=3 gets 429, and
            // those 30 permits come back once the window slides past their segment at t=20.
            Func<HttpContext, RateLimitPartition<string>> interactiveWrites =
                context => RateLimitPartition.GetSlidingWindowLimiter(
                    (context.Connection.RemoteIpAddress?.ToString() ?? "local") + ":" + (context.Request.Headers.Authorization.ToString()).GetHashCode(StringComparison.Ordinal),
                    _ => new SlidingWindowRateLimiterOptions
                    {
                        Window = TimeSpan.FromSeconds(20),
                        SegmentsPerWindow = 4,
                        PermitLimit = 30,
                        QueueLimit = 0
                    });
            // Five policy names share one partition function. Each route opts in with
            // RequireRateLimiting; routes that don't are not limited.
            options.AddPolicy("firebird-refresh", interactiveWrites);
            options.AddPolicy("firebird-item-relations", interactiveWrites);
            options.AddPolicy("firebird-item-images", interactiveWrites);
            options.AddPolicy("product-edge-sync", interactiveWrites);
            options.AddPolicy("local-api", interactiveWrites);
            // Same numbers as above, but keyed by IP alone. All callers behind one address share
            // 30 pairing requests per 20 seconds, whatever token they send.
            options.AddPolicy("product-edge-pairing",
                context => RateLimitPartition.GetSlidingWindowLimiter(
                    context.Connection.RemoteIpAddress?.ToString() ?? "local",
                    _ => new SlidingWindowRateLimiterOptions
                    {
                        Window = TimeSpan.FromSeconds(20),
                        SegmentsPerWindow = 4,
                        PermitLimit = 30,
                        QueueLimit = 0
                    }));
        });

        // Once built, the container is fixed. Everything below only resolves from it.
        var app = builder.Build();
        // database is a static field, not a local, so other members of this partial class can use
        // it. It is initialized before any route can run.
        database = app.Services.GetRequiredService<EdgeDatabase>();
        await database.InitializeAsync();
        // The cloud-link repository is initialized after the edge database and before the
        // coordinator that uses it is resolved.
        await app.Services.GetRequiredService<ProductEdgeCloudLinkRepository>().InitializeAsync();
        var cloudLinkCoordinator = app.Services.GetRequiredService<ProductEdgeCloudLinkCoordinator>();
        var firebirdProfiles = app.Services.GetRequiredService<FirebirdConnectionProfileStore>();
        var firebirdPreview = app.Services.GetRequiredService<FirebirdDepartmentPreviewService>();
        var legacyCoordinator = app.Services.GetRequiredService<LegacyFirebirdCoordinator>();
        var firebirdItems = app.Services.GetRequiredService<FirebirdItemService>();
        // firebirdSections is also a static field, shared with the rest of the class, while its
        // siblings here are locals captured by the lambdas.
        firebirdSections = app.Services.GetRequiredService<FirebirdSectionService>();
        var firebirdCategories = app.Services.GetRequiredService<FirebirdCategoryService>();
        var firebirdSimpleMaintenances = app.Services.GetRequiredService<FirebirdSimpleMaintenanceService>();
        var firebirdMixMatches = app.Services.GetRequiredService<FirebirdMixMatchService>();
        var firebirdDivisions = app.Services.GetRequiredService<FirebirdDivisionService>();
        var firebirdGroups = app.Services.GetRequiredService<FirebirdGroupService>();
        var firebirdVendors = app.Services.GetRequiredService<FirebirdVendorService>();
        var firebirdItemImages = app.Services.GetRequiredService<FirebirdItemImageService>();
        var firebirdItemRelations = app.Services.GetRequiredService<FirebirdItemRelationsService>();
        var clipboardImageTransfers = app.Services.GetRequiredService<ClipboardImageTransfer>();
        // Out with their registrations above.
        // var firebirdVolumePrices = app.Services.GetRequiredService<FirebirdVolumePriceService>();
        // var firebirdFoodStamps = app.Services.GetRequiredService<FirebirdFoodStampService>();
        // var firebirdComboSessions = app.Services.GetRequiredService<FirebirdComboSessionService>();
        // var firebirdComboPlans = app.Services.GetRequiredService<FirebirdComboPlanService>();
        var firebirdItemDepartmentDiscounts = app.Services.GetRequiredService<FirebirdDepartmentDiscountService>();
        // True only when the host environment name is exactly "LocalOnly". The items refresh route
        // passes the opposite of this flag to the service.
        localOnlyMode = app.Environment.IsEnvironment("LocalOnly");
        // Read through IOptions, so it is the bound ListenUrl value. It is used only when the host
        // is finally started.
        var listenUrl = app.Services.GetRequiredService<IOptions<EdgeOptions>>().Value.ListenUrl;
        // Held in a static field so the image and relations routes can record changes after they
        // save.
        legacyLogServer = app.Services.GetRequiredService<LegacyLogServerWriter>();

        // WebApplication inserts routing ahead of this middleware, so both timeouts and rate
        // limiting can read the per-endpoint policies chosen with RequireRateLimiting and named
        // timeout policies.
        app.UseRequestTimeouts();
        // Runs before the header middleware, so a request it rejects never reaches the code that
        // adds the headers below.
        app.UseRateLimiter();

        // Headers are set before next() runs, so they are on every response produced downstream:
        // pages, JSON, files, status-code pages and the exception handler's output.
        app.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            context.Response.Headers["Content-Security-Policy"] = ProductEdgeResources.ContentSecurityPolicy;
            context.Response.Headers["Permissions-Policy"] = ProductEdgeResources.PermissionsPolicy;
            await next();
        });
        // Applies the default CORS policy unless an endpoint names another one.
        app.UseCors();
        // Writes a body only for a 404 under the /health path whose response hasn't started.
        // Everything else passes through untouched. StartsWithSegments matches whole segments,
        // ignoring case. For example, GET /health/foo gets the JSON hint, while /healthy and a 404
        // from /api/... get an empty 404.
        app.UseStatusCodePages(async statusContext =>
        {
            if (statusContext.HttpContext.Response.StatusCode != StatusCodes.Status404NotFound
                || !statusContext.HttpContext.Request.Path.StartsWithSegments("/health", StringComparison.OrdinalIgnoreCase)
                || statusContext.HttpContext.Response.HasStarted)
            {
                return;
            }

            statusContext.HttpContext.Response.ContentType = "application/json; charset=utf-8";
            await statusContext.HttpContext.Response.WriteAsJsonAsync(
                new { error = "Product Edge health endpoints are available at /health and /health/setup-check." });
        });
        // Catches exceptions from later middleware and from every endpoint. Endpoints only catch
        // the exception types they expect, so any other failure ends up here as a 500.
        app.UseExceptionHandler(errorApp => errorApp.Run(async context =>
        {
            var feature = context.Features.Get<Microsoft.AspNetCore.Diagnostics.IExceptionHandlerPathFeature>();
            var logger = context.RequestServices.GetRequiredService<ILoggerFactory>()
                .CreateLogger("OblaRo.ProductEdge");
            // "N" formats the GUID as 32 hex digits with no dashes. The same value goes into the
            // log, a response header and the JSON body, so a caller's report can be matched to the
            // logged error.
            var incident = Guid.NewGuid().ToString("N");
            // The exception is logged with its stack trace. The client receives only a fixed code
            // and the incident id.
            logger.LogError(
                feature?.Error,
                "Unhandled Product Edge request failure {Incident}: {Method} {Path}",
                incident,
                context.Request.Method,
                context.Request.Path);

            context.Response.StatusCode = StatusCodes.Status500InternalServerError;
            context.Response.Headers["X-Product-Edge-Incident"] = incident;
            await context.Response.WriteAsJsonAsync(new { error = "WEB_ADMIN_INTERNAL_ERROR", incident });
        }));
        // "/" and "/admin" return the same embedded HTML page.
        app.MapGet("/", () => Results.Content(ProductEdgeResources.AdminHtml, "text/html; charset=utf-8"));
        app.MapGet("/admin", () => Results.Content(ProductEdgeResources.AdminHtml, "text/html; charset=utf-8"));
        app.MapGet("/offline", () => Results.Content(ProductEdgeResources.OfflineHtml, "text/html; charset=utf-8"));
        app.MapGet("/site.webmanifest", () => Results.Content(
            ProductEdgeResources.WebManifest,
            "application/manifest+json; charset=utf-8"));
        // No access check, so this shows only that the process is up and answering.
        app.MapGet("/health", () => Results.Ok(new { service = "OblaRo.ProductEdge", status = "ok" }));
        // organizationId and storeId are required query values. If either is missing, minimal-API
        // binding answers 400 before the lambda runs. The check needs read access for
        // "system.node".
        app.MapGet("/health/setup-check", async (HttpRequest request, string organizationId, string storeId) =>
        {
            // Every guarded route uses this pattern: the check returns null to go on, or a
            // finished result (such as a denial) that is returned as is.
            if (await RequireReadAccessAsync(request, organizationId, storeId, "system.node") is { } denied)
            {
                return denied;
            }

            // The report is built from the shared database and profile store, and the
            // request-abort token lets it stop when the caller goes away.
            return Results.Ok(await SetupCheckReport.CreateAsync(
                organizationId,
                storeId,
                database,
                firebirdProfiles,
                ProductEdgeResources.Version,
                request.HttpContext.RequestAborted));
        });

        // Setup routes use RequireSetupAccessAsync instead of a per-area read scope.
        app.MapGet("/api/setup/node", async (HttpRequest request, string organizationId, string storeId) =>
        {
            if (await RequireSetupAccessAsync(request, organizationId, storeId) is { } denied)
            {
                return denied;
            }
            // The stored node configuration is passed through PreferConfiguredWorkstationName
            // together with app configuration, and the result is what the caller sees.
            var configuration = PreferConfiguredWorkstationName(
                await database.GetSystemNodeConfigurationAsync(), app.Configuration);
            // Outside LocalOnly the shared database's workstation name is always overwritten. In
            // LocalOnly it is written only when the name differs, ignoring case. Either way, the
            // field ends up matching the returned configuration.
            if (!String.Equals(configuration.WorkstationName, database.WorkstationName, StringComparison.OrdinalIgnoreCase)
                || !app.Environment.IsEnvironment("LocalOnly"))
            {
                database.WorkstationName = configuration.WorkstationName;
            }
            return Results.Ok(configuration);
        });

        // The body binds to SystemNodeConfigurationWrite. The organization and store come from the
        // query and are stored with it.
        app.MapPost("/api/setup/node", async (SystemNodeConfigurationWrite input, HttpRequest request, string organizationId, string storeId) =>
        {
            if (await RequireSetupAccessAsync(request, organizationId, storeId) is { } denied)
            {
                return denied;
            }
            try
            {
                // After a successful save, the in-memory workstation name is updated from the
                // returned configuration, so later reads see the saved name.
                var configuration = await database.SaveSystemNodeConfigurationAsync(input, organizationId, storeId);
                database.WorkstationName = configuration.WorkstationName;
                return Results.Ok(configuration);
            }
            catch (ArgumentException exception)
            {
                // ArgumentException is treated as bad input, and its message is passed to the
                // caller. Other exceptions go to the global handler.
                return Results.BadRequest(new { error = exception.Message });
            }
        });

        app.MapGet("/api/setup/firebird", async (HttpRequest request, string organizationId, string storeId) =>
        {
            if (await RequireSetupAccessAsync(request, organizationId, storeId) is { } denied)
            {
                return denied;
            }
            return Results.Ok(await firebirdProfiles.ReadViewAsync(organizationId, storeId, request.HttpContext.RequestAborted));
        });

        app.MapPost("/api/setup/firebird/test", async (FirebirdConnectionProfileWrite input, HttpRequest request, string organizationId, string storeId) =>
        {
            if (await RequireSetupAccessAsync(request, organizationId, storeId) is { } denied)
            {
                return denied;
            }
            try
            {
                // Resolved per request instead of captured. It is a singleton, so it is the same
                // instance every time.
                var result = await app.Services.GetRequiredService<FirebirdConnectionProfileService>()
                    .TestAndSaveAsync(input, organizationId, storeId, request.HttpContext.RequestAborted);
                return Results.Ok(result);
            }
            catch (Exception exception) when (
                exception is ArgumentException or FbException or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                return Results.BadRequest(new { error = SafeArchiveError(exception) });
            }
        });

        app.MapGet("/api/setup/firebird/preview", async (HttpRequest request, string organizationId, string storeId) =>
        {
            if (await RequireSetupAccessAsync(request, organizationId, storeId) is { } denied)
            {
                return denied;
            }
            try
            {
                // InvalidOperationException from the preview service becomes 409 Conflict with its
                // message.
                return Results.Ok(await firebirdPreview.ReadAsync(storeId, request.HttpContext.RequestAborted));
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { error = exception.Message });
            }
        });

        // Steps run in a fixed order and each can stop the request: access, Firebird setup check,
        // saved profile, non-empty preview, archive support install, and finally the node save.
        // Since the install comes before the save, a failed install leaves the node configuration
        // unchanged.
        app.MapPost("/api/setup/complete", async (FirebirdSetupCompleteWrite input, HttpRequest request, string organizationId, string storeId) =>
        {
            if (await RequireSetupAccessAsync(request, organizationId, storeId) is { } denied)
            {
                return denied;
            }
            if (await RequireFirebirdSetupAsync() is { } setupDenied)
            {
                return setupDenied;
            }
            var firebird = await firebirdProfiles.ReadViewAsync(organizationId, storeId, request.HttpContext.RequestAborted);
            // Null means no profile has been saved for this organization and store, so the caller
            // is asked to test it first.
            if (firebird is null)
            {
                return Results.Conflict(new { error = "Test and analyze the Firebird connection before completing setup." });
            }
            var preview = await firebirdPreview.ReadAsync(storeId, request.HttpContext.RequestAborted);
            // Setup can't complete with zero DPTO rows.
            if (preview.Count == 0)
            {
                return Results.Conflict(new { error = "DPTO preview is empty. Review the mapping before completing setup." });
            }
            // The archive support (DELETED columns, GP_SOFT_DELETE) is installed as the local server setup installs it.
            var profile = await firebirdProfiles.RequireSavedAsync(organizationId, storeId, request.HttpContext.RequestAborted);
            // The saved profile's fields are passed positionally into a new settings record, so
            // the order of these arguments must match that record's constructor.
            await LocalFirebirdServerSetupService.InstallArchiveSupportAsync(new(profile.Mode, profile.Database, profile.Host, profile.Port, profile.User, profile.Password, profile.Charset), request.HttpContext.RequestAborted);
            var current = await database.GetSystemNodeConfigurationAsync();
            // Only the role ("primary") and the store name and code change. Workstation name,
            // discovery flag and legacy database path are copied from the current configuration.
            var saved = await database.SaveSystemNodeConfigurationAsync(new SystemNodeConfigurationWrite(
                current.WorkstationName,
                "primary",
                current.DiscoveryEnabled,
                input.StoreName,
                input.StoreCode,
                current.LegacyDatabasePath), organizationId, storeId);
            return Results.Ok(saved);
        });

        app.MapGet("/api/product-edge/cloud-link/status", async (HttpRequest request, string organizationId, string storeId) =>
        {
            if (await RequireSetupAccessAsync(request, organizationId, storeId) is { } denied)
            {
                return denied;
            }
            var status = await cloudLinkCoordinator.GetIdentityAsync(request.HttpContext.RequestAborted);
            return Results.Ok(status);
        });

        // Unlike most routes, the organization and store for the access check come from the JSON
        // body.
        app.MapPost("/api/product-edge/cloud-link/pairing", async (HttpRequest request, ProductEdgeCloudLinkPairingRequest input) =>
        {
            if (await RequireSetupAccessAsync(request, input.OrganizationId, input.StoreId) is { } denied)
            {
                return denied;
            }
            // BeginAsync's result is returned to the caller as is.
            var code = await cloudLinkCoordinator.BeginAsync(input, request.HttpContext.RequestAborted);
            return Results.Ok(code);
        });

        app.MapPost("/api/product-edge/cloud-link/confirm", async (HttpRequest request, ProductEdgeCloudLinkConfirmationRequest input) =>
        {
            if (await RequireSetupAccessAsync(request, input.OrganizationId, input.StoreId) is { } denied)
            {
                return denied;
            }
            var confirmed = await cloudLinkCoordinator.ConfirmAsync(input, request.HttpContext.RequestAborted);
            return Results.Ok(confirmed);
        });

        app.MapPost("/api/migration/plan", async (HttpRequest request, LegacyImportPlanRequest input) =>
        {
            if (await RequireSetupAccessAsync(request, input.OrganizationId, input.StoreId) is { } denied)
            {
                return denied;
            }
            var plan = await legacyCoordinator.PrepareImportAsync(input, request.HttpContext.RequestAborted);
            return Results.Ok(plan);
        });

        // The department discount service is injected as a handler parameter. It is the same
        // singleton the container holds.
        app.MapGet("/api/firebird/department-day-discounts", async (
            HttpRequest request,
            string organizationId,
            string storeId,
            FirebirdDepartmentDiscountService service) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.department_day_discounts") is { } denied)
            {
                return denied;
            }
            // Only storeId is passed on; organizationId is used only for the access check.
            var rows = await service.ReadAsync(storeId);
            return Results.Ok(rows);
        });

        app.MapGet("/api/firebird/items", async (HttpRequest request, string organizationId, string storeId) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.items") is { } denied)
            {
                return denied;
            }
            try
            {
                // InvalidOperationException from the read becomes 409 with its message.
                return Results.Ok(await firebirdItems.ReadAsync(storeId, request.HttpContext.RequestAborted));
            }
            catch (InvalidOperationException exception)
            {
                return Results.Conflict(new { error = exception.Message });
            }
        });

        // This refresh is rate limited by "firebird-refresh", keyed on IP plus Authorization hash.
        app.MapPost("/api/firebird/items/refresh", async (HttpRequest request, string organizationId, string storeId) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.items") is { } denied)
            {
                return denied;
            }
            if (await RequireFirebirdSetupAsync() is { } setupDenied)
            {
                return setupDenied;
            }
            // The third argument is false in the LocalOnly environment and true otherwise.
            var refreshed = await firebirdItems.RefreshAsync(
                organizationId,
                storeId,
                !localOnlyMode,
                request.HttpContext.RequestAborted);
            return Results.Ok(refreshed);
        })
            .RequireRateLimiting("firebird-refresh");

        app.MapGet("/api/firebird/items/search", async (
            HttpRequest request,
            string organizationId,
            string storeId,
            string query,
            string? searchBy,
            int? limit,
            int? offset) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.items") is { } denied)
            {
                return denied;
            }
            if (await RequireFirebirdSetupAsync() is { } setupDenied)
            {
                return setupDenied;
            }
            // limit defaults to 100 and is clamped to 1–100. For example, 500 becomes 100, and
            // both 0 and -3 become 1. A negative offset becomes 0. offset.HasValue is passed
            // separately, so the service can tell an explicit offset=0 from no offset at all.
            var rows = await firebirdItems.SearchAsync(
                organizationId,
                storeId,
                query,
                searchBy,
                Math.Clamp(limit ?? 100, 1, 100),
                request.HttpContext.RequestAborted,
                Math.Max(0, offset ?? 0),
                offset.HasValue);
            return Results.Ok(rows);
        });

        // The lookup routes are written as one expression. The access check returns null when
        // allowed, and `??` then runs the lookup. Otherwise the denial is returned without
        // touching Firebird.
        app.MapGet("/api/firebird/sections", async (HttpRequest request, string organizationId, string storeId) =>
            await RequireReadAccessAsync(request, organizationId, storeId, "inventory.sections")
            ?? Results.Ok(await legacyCoordinator.ReadLookupAsync(
                organizationId,
                storeId,
                "inventory.sections",
                async (org, store, ct) =>
                {
                    // The delegate is given the organization, store and token by ReadLookupAsync.
                    // Passing false to RefreshAsync is shared by all lookup loaders and by the
                    // combined lookups route.
                    var result = await firebirdSections.RefreshAsync(org, store, false, ct);
                    return result.Sections;
                },
                request.HttpContext.RequestAborted)));

        app.MapGet("/api/firebird/departments", async (HttpRequest request, string organizationId, string storeId) =>
            await RequireReadAccessAsync(request, organizationId, storeId, "inventory.departments")
            ?? Results.Ok(await legacyCoordinator.ReadLookupAsync(
                organizationId,
                storeId,
                "inventory.departments",
                async (org, store, ct) =>
                {
                    var result = await firebirdPreview.RefreshAsync(org, store, false, ct);
                    return result.Departments;
                },
                request.HttpContext.RequestAborted)));

        app.MapGet("/api/firebird/categories", async (HttpRequest request, string organizationId, string storeId) =>
            await RequireReadAccessAsync(request, organizationId, storeId, "inventory.categories")
            ?? Results.Ok(await legacyCoordinator.ReadLookupAsync(
                organizationId,
                storeId,
                "inventory.categories",
                async (org, store, ct) =>
                {
                    var result = await firebirdCategories.RefreshAsync(org, store, false, ct);
                    return result.Categories;
                },
                request.HttpContext.RequestAborted)));

        app.MapGet("/api/firebird/groups", async (HttpRequest request, string organizationId, string storeId) =>
            await RequireReadAccessAsync(request, organizationId, storeId, "inventory.groups")
            ?? Results.Ok(await legacyCoordinator.ReadLookupAsync(
                organizationId,
                storeId,
                "inventory.groups",
                async (org, store, ct) =>
                {
                    var result = await firebirdGroups.RefreshAsync(org, store, false, ct);
                    return result.Groups;
                },
                request.HttpContext.RequestAborted)));

        app.MapGet("/api/firebird/divisions", async (HttpRequest request, string organizationId, string storeId) =>
            await RequireReadAccessAsync(request, organizationId, storeId, "inventory.divisions")
            ?? Results.Ok(await legacyCoordinator.ReadLookupAsync(
                organizationId,
                storeId,
                "inventory.divisions",
                async (org, store, ct) =>
                {
                    var result = await firebirdDivisions.RefreshAsync(org, store, false, ct);
                    return result.Divisions;
                },
                request.HttpContext.RequestAborted)));

        // Access is checked against "purchasing.vendors", while the key given to ReadLookupAsync
        // is "inventory.vendors".
        app.MapGet("/api/firebird/vendors", async (HttpRequest request, string organizationId, string storeId) =>
            await RequireReadAccessAsync(request, organizationId, storeId, "purchasing.vendors")
            ?? Results.Ok(await legacyCoordinator.ReadLookupAsync(
                organizationId,
                storeId,
                "inventory.vendors",
                async (org, store, ct) =>
                {
                    var result = await firebirdVendors.RefreshAsync(org, store, false, ct);
                    return result.Vendors;
                },
                request.HttpContext.RequestAborted)));

        app.MapGet("/api/firebird/mix-match/options", async (HttpRequest request, string organizationId, string storeId) =>
            await RequireReadAccessAsync(request, organizationId, storeId, "inventory.mix_match")
            ?? Results.Ok(await legacyCoordinator.ReadLookupAsync(
                organizationId,
                storeId,
                "inventory.mix_match",
                async (org, store, ct) => await firebirdMixMatches.ReadLookupAsync(org, store, ct),
                request.HttpContext.RequestAborted)));

        app.MapGet("/api/firebird/tare-weights/lookups", async (HttpRequest request, string organizationId, string storeId) =>
            await RequireReadAccessAsync(request, organizationId, storeId, "inventory.tare_weight")
            ?? Results.Ok(await legacyCoordinator.ReadLookupAsync(
                organizationId,
                storeId,
                "inventory.tare_weights",
                async (org, store, ct) =>
                {
                    // One maintenance service serves several tables. The first argument picks
                    // which one, here "tare_weights".
                    var result = await firebirdSimpleMaintenances.RefreshAsync("tare_weights", org, store, false, ct);
                    return result.Records;
                },
                request.HttpContext.RequestAborted)));

        app.MapGet("/api/firebird/container-deposits/options", async (HttpRequest request, string organizationId, string storeId) =>
            await RequireReadAccessAsync(request, organizationId, storeId, "inventory.container_deposits")
            ?? Results.Ok(await legacyCoordinator.ReadLookupAsync(
                organizationId,
                storeId,
                "inventory.container_deposits",
                async (org, store, ct) =>
                {
                    var result = await firebirdSimpleMaintenances.RefreshAsync("container_deposits", org, store, false, ct);
                    return result.Records;
                },
                request.HttpContext.RequestAborted)));

        // The {code:int} constraint means a non-integer code matches no route and gets 404. The
        // code is captured by the delegate and passed to the per-code lookup.
        app.MapGet("/api/firebird/mix-match/options/{code:int}", async (
            HttpRequest request,
            string organizationId,
            string storeId,
            int code) => await RequireReadAccessAsync(request, organizationId, storeId, "inventory.mix_match")
                ?? Results.Ok(await legacyCoordinator.ReadLookupAsync(
                    organizationId,
                    storeId,
                    "inventory.mix_match",
                    async (org, store, ct) => await firebirdMixMatches.ReadLookupAsync(org, store, code, ct),
                    request.HttpContext.RequestAborted)))
            .WithName("ReadSharedFirebirdMixMatchLookup");

        // Builds every lookup list in a single response.
        app.MapGet("/api/firebird/lookups", async (HttpRequest request, string organizationId, string storeId) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.items") is { } denied)
            {
                return denied;
            }
            if (await RequireFirebirdSetupAsync() is { } setupDenied)
            {
                return setupDenied;
            }
            var cancellationToken = request.HttpContext.RequestAborted;
            // All nine refreshes are started without awaiting, so they run concurrently. The
            // maintenance service has two of them in flight at once, for different tables.
            var departmentsTask = firebirdPreview.RefreshAsync(
                organizationId, storeId, false, cancellationToken);
            var sectionsTask = firebirdSections.RefreshAsync(
                organizationId, storeId, false, cancellationToken);
            var categoriesTask = firebirdCategories.RefreshAsync(
                organizationId, storeId, false, cancellationToken);
            var groupsTask = firebirdGroups.RefreshAsync(
                organizationId, storeId, false, cancellationToken);
            var divisionsTask = firebirdDivisions.RefreshAsync(
                organizationId, storeId, false, cancellationToken);
            var vendorsTask = firebirdVendors.RefreshAsync(
                organizationId, storeId, false, cancellationToken);
            var mixMatchesTask = firebirdMixMatches.RefreshAsync(
                organizationId, storeId, false, cancellationToken);
            var tareWeightsTask = firebirdSimpleMaintenances.RefreshAsync(
                "tare_weights", organizationId, storeId, false, cancellationToken);
            var containerDepositsTask = firebirdSimpleMaintenances.RefreshAsync(
                "container_deposits", organizationId, storeId, false, cancellationToken);
            // If any refresh fails, this await throws, and the request becomes a 500 through the
            // global handler. When it returns, all nine tasks have completed successfully, so
            // reading .Result below doesn't block.
            await Task.WhenAll(departmentsTask, sectionsTask, categoriesTask, groupsTask,
                divisionsTask, vendorsTask, mixMatchesTask, tareWeightsTask, containerDepositsTask);
            return Results.Ok(new
            {
                departments = departmentsTask.Result.Departments,
                sections = sectionsTask.Result.Sections,
                categories = categoriesTask.Result.Categories,
                groups = groupsTask.Result.Groups,
                divisions = divisionsTask.Result.Divisions,
                vendors = vendorsTask.Result.Vendors,
                mixMatchOptions = mixMatchesTask.Result.Records,
                tareWeights = tareWeightsTask.Result.Records,
                containerDeposits = containerDepositsTask.Result.Records
            });
        });

        // purpose=modifiers switches the required scope to "inventory.modifier_classes". Any other
        // value, or none, requires "inventory.items". The same rule repeats in the two routes
        // below.
        app.MapPost("/api/firebird/clipboard-image-transfers", async (HttpRequest request, string organizationId, string storeId, ClipboardImageTransfer transfers) =>
        {
            var purpose = request.Query["purpose"] == "modifiers"
                ? "inventory.modifier_classes"
                : "inventory.items";
            var denied = await RequireReadAccessAsync(request, organizationId, storeId, purpose);
            if (denied is not null)
            {
                return denied;
            }
            // The bridge process must be on the workstation serving OblaRo.
            var remoteAddress = request.HttpContext.Connection.RemoteIpAddress;
            // A missing remote address is refused as well as any non-loopback one, so tickets are
            // only created for callers on this machine.
            if (remoteAddress is null || !IPAddress.IsLoopback(remoteAddress))
            {
                return Results.BadRequest(new { error = "The image helper requires OblaRo on this computer (localhost)." });
            }
            // The ticket's owner is built from the Authorization header, organization and store.
            // The read and cancel routes rebuild it the same way, so only a caller with the same
            // header and ids can use the ticket.
            return Results.Ok(new { ticket = transfers.Create(ClipboardImageTransfer.Owner(request.Headers.Authorization.ToString(), organizationId, storeId)) });
        });

        app.MapGet("/api/firebird/clipboard-image-transfers/{ticket}/image", async (
            HttpRequest request,
            string ticket,
            string organizationId,
            string storeId,
            ClipboardImageTransfer transfers) =>
        {
            var purpose = request.Query["purpose"] == "modifiers"
                ? "inventory.modifier_classes"
                : "inventory.items";
            var denied = await RequireReadAccessAsync(request, organizationId, storeId, purpose);
            if (denied is not null)
            {
                return denied;
            }
            var ownership = ClipboardImageTransfer.Owner(request.Headers.Authorization.ToString(), organizationId, storeId);
            // Take reports whether the ticket was ready for this owner, and hands over the image,
            // which may be null.
            var (ready, image) = transfers.Take(ticket, ownership);
            // Missing and consumed tickets look the same to the caller.
            if (!ready)
            {
                return Results.NotFound();
            }
            // No clipboard data is not an error.
            return image is null ? Results.NoContent() : Results.File(image, "image/png");
        });

        app.MapDelete("/api/firebird/clipboard-image-transfers/{ticket}", async (
            HttpRequest request,
            string ticket,
            string organizationId,
            string storeId,
            ClipboardImageTransfer transfers) =>
        {
            var purpose = request.Query["purpose"] == "modifiers"
                ? "inventory.modifier_classes"
                : "inventory.items";
            var denied = await RequireReadAccessAsync(request, organizationId, storeId, purpose);
            if (denied is not null)
            {
                return denied;
            }
            // Always 204, whatever Cancel found.
            transfers.Cancel(ticket, ClipboardImageTransfer.Owner(request.Headers.Authorization.ToString(), organizationId, storeId));
            return Results.NoContent();
        });

        app.MapGet("/api/firebird/item-images", async (
            HttpRequest request,
            string organizationId,
            string storeId,
            FirebirdItemImageService service) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.items") is { } denied)
            {
                return denied;
            }
            if (await RequireFirebirdSetupAsync() is { } setupDenied)
            {
                return setupDenied;
            }
            var library = await service.ReadLibraryAsync(
                organizationId,
                storeId,
                request.HttpContext.RequestAborted);
            return Results.Ok(library);
        });

        // fileName comes from the route and is passed to the service unchanged. The service's
        // result supplies both bytes and content type.
        app.MapGet("/api/firebird/item-images/{fileName}", async (
            HttpRequest request,
            string organizationId,
            string storeId,
            string fileName,
            FirebirdItemImageService service) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.items") is { } denied)
            {
                return denied;
            }
            if (await RequireFirebirdSetupAsync() is { } setupDenied)
            {
                return setupDenied;
            }
            var image = await service.ReadAsync(
                organizationId,
                storeId,
                fileName,
                request.HttpContext.RequestAborted);
            return Results.File(image.Bytes, image.ContentType);
        });

        app.MapPatch("/api/firebird/item-images", async (
            HttpRequest request,
            string organizationId,
            string storeId,
            FirebirdItemImageSelection input,
            FirebirdItemImageService service) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.items") is { } denied)
            {
                return denied;
            }
            if (await RequireFirebirdSetupAsync() is { } setupDenied)
            {
                return setupDenied;
            }
            // The body's FileName picks the image. Inserted on the result chooses between INSERT
            // and UPDATE in the log row.
            var saved = await service.SelectAsync(
                organizationId,
                storeId,
                input.FileName,
                request.HttpContext.RequestAborted);
            // The value returned by TryRecordRowAsync is not used here, so the response doesn't
            // depend on whether logging succeeded.
            await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "ITEM_IMAGE", saved.Inserted ? "INSERT" : "UPDATE", "NAMEFILE", saved.FileName);
            return Results.Ok(saved);
        });

        app.MapPost("/api/firebird/item-images", async (
            HttpRequest request,
            string organizationId,
            string storeId,
            FirebirdItemImageService service) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.items") is { } denied)
            {
                return denied;
            }
            if (await RequireFirebirdSetupAsync() is { } setupDenied)
            {
                return setupDenied;
            }
            // Checked before the body limit is raised or the form is read, so a non-form request
            // is refused cheaply.
            if (!request.HasFormContentType)
            {
                return Results.BadRequest(new { error = "Choose a picture to import." });
            }
            // A picture up to the service's 5 MB, and the form around it, passes Kestrel's 256 KB cap.
            if (request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
            {
                limit.MaxRequestBodySize = FirebirdItemImageService.MaximumBytes + 64 * 1024;
            }
            var form = await request.ReadFormAsync(request.HttpContext.RequestAborted);
            // Only the form field named "file" is taken; other files in the form are ignored.
            var file = form.Files.GetFile("file");
            if (file is null)
            {
                return Results.BadRequest(new { error = "Choose a picture to import." });
            }
            // The upload stream is disposed when the handler returns, after UploadAsync has
            // consumed it.
            await using var stream = file.OpenReadStream();
            var saved = await service.UploadAsync(
                organizationId,
                storeId,
                file.FileName,
                stream,
                file.Length,
                request.HttpContext.RequestAborted);
            await legacyLogServer.TryRecordRowAsync(organizationId, storeId, "ITEM_IMAGE", saved.Inserted ? "INSERT" : "UPDATE", "NAMEFILE", saved.FileName);
            return Results.Ok(saved);
        });

        // The {itemId:int} constraint means a non-integer id gets 404 from routing.
        app.MapGet("/api/firebird/items/{itemId:int}/relations", async (
            HttpRequest request,
            int itemId,
            string organizationId,
            string storeId) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.items") is { } denied)
            {
                return denied;
            }
            if (await RequireFirebirdSetupAsync() is { } setupDenied)
            {
                return setupDenied;
            }
            var relations = await firebirdItemRelations.ReadAsync(
                organizationId,
                storeId,
                itemId,
                request.HttpContext.RequestAborted);
            return Results.Ok(relations);
        })
            .WithName("ReadFirebirdItemRelations");

        app.MapGet("/api/firebird/item-auxiliary-search-index", async (
            HttpRequest request,
            string organizationId,
            string storeId) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.items") is { } denied)
            {
                return denied;
            }
            if (await RequireFirebirdSetupAsync() is { } setupDenied)
            {
                return setupDenied;
            }
            var links = await firebirdItemRelations.ReadAuxiliarySearchIndexAsync(
                organizationId, storeId, request.HttpContext.RequestAborted);
            return Results.Ok(links);
        })
            .WithName("ReadFirebirdItemAuxiliarySearchIndex");

        app.MapPut("/api/firebird/items/{itemId:int}/relations", async (
            HttpRequest request,
            int itemId,
            string organizationId,
            string storeId,
            FirebirdItemRelationsWrite input) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.items") is { } denied)
            {
                return denied;
            }
            if (await RequireFirebirdSetupAsync() is { } setupDenied)
            {
                return setupDenied;
            }
            // ReplaceWithChangesAsync returns the new snapshot and the relation kinds that
            // changed, and only those kinds are sent to the log writer.
            var saved = await firebirdItemRelations.ReplaceWithChangesAsync(
                organizationId,
                storeId,
                itemId,
                input,
                request.HttpContext.RequestAborted);
            var logRecorded = await legacyLogServer.TryRecordItemRelationsAsync(
                organizationId,
                storeId,
                itemId,
                saved.ChangedRelationKinds,
                saved.Snapshot);
            // A with-expression copies the snapshot and sets LogServerRecorded. The caller can
            // therefore see that the save worked even when the log write did not.
            return Results.Ok(saved.Snapshot with { LogServerRecorded = logRecorded });
        })
            .WithName("SaveFirebirdItemRelations");

        app.MapPost("/api/firebird/items/{itemId:int}/print-label", async (
            HttpRequest request,
            int itemId,
            string organizationId,
            string storeId,
            FirebirdItemLabelPrintRequest input,
            FirebirdItemLabelService service) =>
        {
            if (await RequireReadAccessAsync(
                    request,
                    organizationId,
                    storeId,
                    "inventory.items") is { } denied)
            {
                return denied;
            }
            if (await RequireFirebirdSetupAsync() is { } setupDenied)
            {
                return setupDenied;
            }
            try
            {
                // Quantity comes from the JSON body, and the item id from the route.
                var result = await service.PrintAsync(
                    organizationId,
                    storeId,
                    itemId,
                    input.Quantity,
                    request.HttpContext.RequestAborted);
                return Results.Ok(result);
            }
            catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
            {
                return Results.BadRequest(new { error = exception.Message });
            }
        });

        app.MapGet(
            "/api/firebird/size-prices",
            async (HttpRequest request, string organizationId, string storeId, int? itemId) =>
            {
                if (await RequireReadAccessAsync(
                        request,
                        organizationId,
                        storeId,
                        "inventory.items") is { } denied)
                {
                    return denied;
                }
                if (await RequireFirebirdSetupAsync() is { } setupDenied)
                {
                    return setupDenied;
                }
                return Results.Ok(await legacyCoordinator.ReadItemSizePricesAsync(
                    organizationId,
                    storeId,
                    itemId,
                    request.HttpContext.RequestAborted));
            });

        app.MapGet(
            "/api/firebird/toppings-3",
            async (HttpRequest request, string organizationId, string storeId, int? itemId) =>
            {
                if (await RequireReadAccessAsync(
                        request,
                        organizationId,
                        storeId,
                        "inventory.items") is { } denied)
                {
                    return denied;
                }
                if (await RequireFirebirdSetupAsync() is { } setupDenied)
                {
                    return setupDenied;
                }
                return Results.Ok(await legacyCoordinator.ReadItemTopping3sAsync(
                    organizationId,
                    storeId,
                    itemId,
                    request.HttpContext.RequestAborted));
            });

        app.MapGet(
            "/api/firebird/modifier-overrides",
            async (HttpRequest request, string organizationId, string storeId, int itemId) =>
            {
                if (await RequireReadAccessAsync(
                        request,
                        organizationId,
                        storeId,
                        "inventory.items") is { } denied)
                {
                    return denied;
                }
                if (await RequireFirebirdSetupAsync() is { } setupDenied)
                {
                    return setupDenied;
                }
                return Results.Ok(await legacyCoordinator.ReadItemModifierOverridesAsync(
                    organizationId,
                    storeId,
                    itemId,
                    request.HttpContext.RequestAborted));
            });

        app.MapGet(
            "/api/firebird/sections/{sectionCode:int}/hardware-printers",
            async (HttpRequest request, string organizationId, string storeId, int sectionCode) =>
            {
                if (await RequireReadAccessAsync(
                        request,
                        organizationId,
                        storeId,
                        "inventory.sections") is { } denied)
                {
                    return denied;
                }
                if (await RequireFirebirdSetupAsync() is { } setupDenied)
                {
                    return setupDenied;
                }
                // A null mapping means the coordinator found no such section, and the route
                // answers 404 with a JSON error.
                return (await legacyCoordinator.ReadSectionHardwarePrintersAsync(
                    organizationId,
                    storeId,
                    sectionCode,
                    request.HttpContext.RequestAborted)) is { } mapping
                    ? Results.Ok(mapping)
                    : Results.NotFound(new { error = "Section not found." });
            });
        // The handler routes are given the same instances resolved above, so they share state with
        // the routes in this method.
        MapHandlerRoutes(app, new FirebirdEndpoints
        {
            database = database, firebirdProfiles = firebirdProfiles, legacyPathResolver = app.Services.GetRequiredService<LegacyFirebirdPathResolver>(),
            firebirdPreview = firebirdPreview, legacyCoordinator = legacyCoordinator, lanDiscovery = app.Services.GetRequiredService<LanDiscoveryService>(),
            firebirdItems = firebirdItems, firebirdSections = firebirdSections, firebirdCategories = firebirdCategories,
            firebirdSimpleMaintenances = firebirdSimpleMaintenances, firebirdMixMatches = firebirdMixMatches, firebirdDivisions = firebirdDivisions,
            firebirdGroups = firebirdGroups, firebirdVendors = firebirdVendors
        });
        // Runs after all maps above and before the host starts.
        ConfigureApplication(app);
        // When a URL is given, the host listens on that address only, replacing any other
        // configured URLs. This call completes only when the host shuts down.
        await app.RunAsync(listenUrl);
    }
}
