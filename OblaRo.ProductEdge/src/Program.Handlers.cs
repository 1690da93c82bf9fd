/*
 * Registers the Firebird back-office services that route handlers inject and maps their HTTP
 * routes onto the built application. AddRouteHandlerServices has to run on the service collection
 * before the app is built, because these singletons reach the handlers only through injection on
 * each request. MapHandlerRoutes runs after the app is built. It binds methods of a single
 * RouteHandlers instance, and of the FirebirdEndpoints passed in, to fixed paths. Refresh and
 * photo routes name rate-limiter policies, which the rate limiter has to define under exactly
 * those names.
 */
namespace OblaRo.ProductEdge;

public partial class Program
{
    // The services RouteHandlers' handlers inject that Program.Run.cs does not register itself.
    static void AddRouteHandlerServices(IServiceCollection services)
    {
        // Each service is a single instance for the lifetime of the app, shared by every request
        // and handler that injects it.
        services.AddSingleton<FirebirdInventoryAdjustmentService>();
        services.AddSingleton<FirebirdPurchaseService>();
        services.AddSingleton<FirebirdManagerReportService>();
        services.AddSingleton<FirebirdPriceSignService>();
        services.AddSingleton<FirebirdPaymentServerService>();
        // The product-data providers, keys, picture tickets and the automatic photo: Program.Configure.cs.
    }

    // RouteHandlers' and FirebirdEndpoints' routes, beside the /api/setup and /api/firebird routes of
    // Program.Run.cs; each takes organizationId and storeId from the query as they do.
    static void MapHandlerRoutes(WebApplication app, FirebirdEndpoints firebird)
    {
        // One RouteHandlers instance backs every route below. Its methods are bound as delegates,
        // so minimal-API binding supplies their parameters on each request.
        var handlers = new RouteHandlers();
        // All refresh routes use the firebird-refresh limiter policy, which the rate limiter must
        // define under that exact name.
        app.MapPost("/api/firebird/department-day-discounts/refresh", handlers.RefreshDepartmentDiscountsAsync).RequireRateLimiting("firebird-refresh");
        app.MapGet("/api/firebird/inventory-adjustments/items", handlers.SearchAdjustmentItemsAsync);
        app.MapPost("/api/firebird/inventory-adjustments", handlers.ExecuteInventoryAdjustmentAsync);
        // The :int and :long constraints stop a non-numeric or out-of-range id from matching the
        // route, so the request gets 404 and never reaches the handler.
        app.MapGet("/api/firebird/items/{itemId:int}/movement", handlers.ReadItemMovementAsync);
        app.MapGet("/api/firebird/items/{itemId:int}/purchase-sales-history", handlers.ReadPurchaseSalesHistoryAsync);
        app.MapGet("/api/firebird/price-signs", handlers.SearchPriceSignsAsync);
        // This section refresh belongs to price signs. Its path differs from the
        // /api/firebird/sections/refresh route mapped in the loop below.
        app.MapPost("/api/firebird/price-signs/sections/refresh", handlers.RefreshSectionsAsync).RequireRateLimiting("firebird-refresh");
        app.MapGet("/api/firebird/companies", handlers.ReadCompaniesAsync);
        app.MapPost("/api/firebird/companies", handlers.SaveCompanyAsync);
        app.MapGet("/api/firebird/store-setup", handlers.ReadStoreSetupAsync);
        app.MapPost("/api/firebird/store-setup", handlers.SaveStoreSetupAsync);
        app.MapGet("/api/firebird/payment-servers", handlers.ReadPaymentServersAsync);
        app.MapPost("/api/firebird/upc/lookup", handlers.LookupUpcAsync);
        // Photo uploads have their own firebird-item-images limiter, separate from the refresh
        // budget.
        app.MapPost("/api/firebird/upc/photo", handlers.SaveUpcPhotoAsync).RequireRateLimiting("firebird-item-images");
        app.MapPost("/api/firebird/plu-references", handlers.CreatePluReferenceAsync);
        // GET, POST and DELETE share one path and are told apart only by HTTP method.
        app.MapPost("/api/firebird/items/{id:long}/automatic-photo", handlers.EnqueueAutomaticPhotoAsync);
        app.MapGet("/api/firebird/items/{id:long}/automatic-photo", handlers.ReadAutomaticPhotoStatusAsync);
        app.MapDelete("/api/firebird/items/{id:long}/automatic-photo", handlers.RemoveAutomaticPhotoAsync);
        // Go-UPC, UPCitemdb and OpenAI each get the same three routes: a GET for status, a POST to
        // save and a POST to validate.
        app.MapGet("/api/firebird/store-setup/go-upc", handlers.ReadGoUpcKeyStatusAsync);
        app.MapPost("/api/firebird/store-setup/go-upc", handlers.SaveGoUpcKeyAsync);
        app.MapPost("/api/firebird/store-setup/go-upc/validate", handlers.ValidateGoUpcAsync);
        app.MapGet("/api/firebird/store-setup/upcitemdb", handlers.ReadUpcItemDbKeyStatusAsync);
        app.MapPost("/api/firebird/store-setup/upcitemdb", handlers.SaveUpcItemDbKeyAsync);
        app.MapPost("/api/firebird/store-setup/upcitemdb/validate", handlers.ValidateUpcItemDbAsync);
        app.MapGet("/api/firebird/store-setup/openai", handlers.ReadOpenAiKeyStatusAsync);
        app.MapPost("/api/firebird/store-setup/openai", handlers.SaveOpenAiKeyAsync);
        app.MapPost("/api/firebird/store-setup/openai/validate", handlers.ValidateOpenAiAsync);
        app.MapGet("/api/firebird/store-setup/photo-limit", handlers.ReadDailyPhotoLimitAsync);
        app.MapPost("/api/firebird/store-setup/photo-limit", handlers.SaveDailyPhotoLimitAsync);

        // FirebirdEndpoints' reads of node, profile and catalog repeat GET routes above and are out
        // of the build; its setup steps and refreshes are mapped here.
        app.MapPost("/api/setup/firebird", firebird.SaveFirebirdProfileAsync);
        app.MapPost("/api/setup/firebird/inspect", firebird.InspectSetupDatabaseAsync);
        app.MapPost("/api/setup/firebird/analyze", firebird.AnalyzeFirebirdAsync);
        app.MapPost("/api/setup/firebird/preview/refresh", firebird.RefreshFirebirdAnalysisAsync);
        app.MapGet("/api/setup/lan-peers", firebird.GetLanPeersAsync);
        app.MapGet("/api/setup/legacy-database", firebird.DiscoverLegacyDatabaseAsync);
        app.MapPost("/api/setup/legacy-database", firebird.SaveLegacyDatabaseSelectionAsync);
        app.MapPost("/api/setup/legacy-database/inspect", firebird.InspectLegacyDatabaseAsync);
        app.MapPost("/api/setup/legacy-database/detect", firebird.DetectLegacyConfigurationAsync);
        // recordId has no route constraint, so any segment value reaches the expire handlers.
        app.MapPost("/api/firebird/items/{recordId}/expire", firebird.ExpireItemRecordAsync);
        app.MapPost("/api/firebird/departments/{recordId}/expire", firebird.ExpireDepartmentRecordAsync);
        // Maps nine refresh routes from name and method pairs, each with the firebird-refresh
        // limiter. For example, mix-match becomes POST /api/firebird/mix-match/refresh, bound to
        // RefreshMixMatchesAsync. The tuple element is typed Delegate, so MapPost's Delegate
        // overload builds each handler from its method's parameters.
        foreach (var (path, refresh) in new (string, Delegate)[]
        {
            ("departments", firebird.RefreshDepartmentsAsync), ("sections", firebird.RefreshSectionsAsync),
            ("categories", firebird.RefreshCategoriesAsync), ("groups", firebird.RefreshGroupsAsync),
            ("divisions", firebird.RefreshDivisionsAsync), ("vendors", firebird.RefreshVendorsAsync),
            ("mix-match", firebird.RefreshMixMatchesAsync), ("tare-weights", firebird.RefreshTareWeightsAsync),
            ("container-deposits", firebird.RefreshContainerDepositsAsync)
        })
            app.MapPost($"/api/firebird/{path}/refresh", refresh).RequireRateLimiting("firebird-refresh");
    }
}
