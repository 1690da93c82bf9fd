/*
 * Store-side part of Program: a permission check that hands the request to
 * OblaRo.ProductEdge.Program.RequireReadAccessAsync, and StoreEndpointScope, which holds the
 * legacy log server writer and the edge configuration. StoreEndpointScope can refuse a Product
 * Edge that is unpaired or revoked with 409, and maps the store maintenance HTTP routes to its
 * handler methods. Routes that change data carry the product-edge-sync-write rate limit, while
 * reads are not limited.
 */
using OblaRo.ProductEdge;

public partial class Program
{
    /// <summary>
    /// The caller's bearer token must carry the permission for exactly this store: a local Store
    /// User session, or online the cloud's answer (see ManagementAuthorizationService); P1's guard decides.
    /// </summary>
    private static Task<IResult?> RequireStorePermissionAsync(HttpRequest request, string organizationId, string storeId, string permission)
        => OblaRo.ProductEdge.Program.RequireReadAccessAsync(request, organizationId, storeId, permission);

    private sealed partial class StoreEndpointScope(LegacyLogServerWriter legacyLogServer, EdgeConfigurationProvider edgeConfiguration)
    {
        /// <summary>
        /// The store's maintenance needs this Product Edge to be paired with Galaxy Market and the
        /// pairing not to have been revoked.
        /// </summary>
        internal Task<IResult?> RequireActivationAsync()
            => Task.FromResult<IResult?>(edgeConfiguration.Configuration is { Revoked: false }
                ? null
                : Results.Json(new { Message = "This Product Edge is not activated for a Galaxy Market store. Pair it first." }, statusCode: StatusCodes.Status409Conflict));

        /// <summary>
        /// Every POST that saves, archives, selects or uploads, and every DELETE, uses the
        /// product-edge-sync-write rate limiter. The GET routes and the eWIC APL download POST do
        /// not.
        /// </summary>
        internal void Map(IEndpointRouteBuilder app)
        {
            // The payment server has only a save route here, with no GET beside it.
            app.MapPost("/api/payment-server", SavePaymentServerAsync).RequireRateLimiting("product-edge-sync-write");
            app.MapGet("/api/employees", ReadEmployeesAsync);
            app.MapPost("/api/employees", SaveEmployeeAsync).RequireRateLimiting("product-edge-sync-write");
            app.MapPost("/api/employees/archive", ArchiveEmployeeAsync).RequireRateLimiting("product-edge-sync-write");
            app.MapGet("/api/ewic-apl", ReadEwicAplAsync);
            app.MapPost("/api/ewic-apl", SaveEwicAplAsync).RequireRateLimiting("product-edge-sync-write");
            // The int constraint means a non-numeric id does not match this route, so such a
            // request ends as 404 without reaching the handler.
            app.MapDelete("/api/ewic-apl/{id:int}", DeleteEwicAplAsync).RequireRateLimiting("product-edge-sync-write");
            // The download is a POST but is not rate-limited, unlike the other eWIC APL writes.
            app.MapPost("/api/ewic-apl/{id:int}/download", DownloadEwicAplAsync);
            app.MapGet("/api/pos-option-password", ReadPosOptionPasswordAsync);
            app.MapPost("/api/pos-option-password", SavePosOptionPasswordAsync).RequireRateLimiting("product-edge-sync-write");
            app.MapGet("/api/paid-out-bills", ReadPaidOutBillsAsync);
            // A fixed path segment, so it does not clash with the DELETE route that takes a
            // numeric id.
            app.MapGet("/api/paid-out-bills/references", ReadPaidOutReferencesAsync);
            app.MapPost("/api/paid-out-bills", SavePaidOutBillAsync).RequireRateLimiting("product-edge-sync-write");
            app.MapDelete("/api/paid-out-bills/{id:int}", DeletePaidOutBillAsync).RequireRateLimiting("product-edge-sync-write");
            app.MapGet("/api/customers", ReadCustomersAsync);
            app.MapPost("/api/customers", SaveCustomerAsync).RequireRateLimiting("product-edge-sync-write");
            app.MapDelete("/api/customers/{id:int}", DeleteCustomerAsync).RequireRateLimiting("product-edge-sync-write");
            app.MapGet("/api/loyalty-members", ReadLoyaltyMembersAsync);
            app.MapPost("/api/loyalty-members", SaveLoyaltyMemberAsync).RequireRateLimiting("product-edge-sync-write");
            app.MapDelete("/api/loyalty-members/{id:int}", DeleteLoyaltyMemberAsync).RequireRateLimiting("product-edge-sync-write");
            app.MapGet("/api/inventory/modifier-class-images", ReadItemImageLibraryAsync);
            // fileName is an unconstrained route segment, passed to the handler as written.
            app.MapGet("/api/inventory/modifier-class-images/{fileName}", ReadItemImagePreviewAsync);
            // The fixed segment select keeps this POST apart from the upload POST on the
            // collection path.
            app.MapPost("/api/inventory/modifier-class-images/select", SelectItemImageAsync).RequireRateLimiting("product-edge-sync-write");
            app.MapPost("/api/inventory/modifier-class-images", UploadItemImageAsync).RequireRateLimiting("product-edge-sync-write");
            app.MapGet("/api/inventory/modifier-classes/active", ReadModifierClassesAsync);
            app.MapGet("/api/inventory/items/modifier-classes", ReadItemModifierClassesAsync);
        }
    }
}
