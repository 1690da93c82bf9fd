/*
 * Registers the KitchenHub settings, provider, menu and item-photo publication endpoints on a
 * minimal-API application. Every handler follows one path. It first runs an authorization helper,
 * and only when that yields null does it call the matching KitchenHubService method inside Run.
 * Run turns the returned object into a 200 response and turns known exceptions into JSON errors.
 * organizationId and storeId come from the query string because no route template contains them.
 * Each service call receives the request's abort token, so a disconnected client cancels the work.
 */
namespace OblaRo.ProductEdge;

public static class KitchenHubRoutes
{
    /// <summary>
    /// authorize returns null to let the call proceed and an IResult to stop it; primary does the
    /// same for this node (null on the primary), so the combined helpers yield null only when both pass.
    /// </summary>
    public static void MapKitchenHub(this WebApplication app,
        Func<HttpRequest, string, string, string, Task<IResult?>> authorize,
        Func<Task<IResult?>> primary)
    {
        // Store-setup routes require management.store_setup. Because of the null-coalescing,
        // primary() is awaited only after authorize has returned null. A denied caller therefore
        // never reaches the primary check, and the client sees the denial result.
        async Task<IResult?> AuthorizeStoreSetup(HttpRequest request, string organizationId, string storeId) =>
            await authorize(request, organizationId, storeId, "management.store_setup") ?? await primary();

        // Item-photo publication routes use the same two-stage check but demand inventory.items. A
        // caller holding only one of the two permissions reaches only one group of routes.
        async Task<IResult?> AuthorizeItems(HttpRequest request, string organizationId, string storeId) =>
            await authorize(request, organizationId, storeId, "inventory.items") ?? await primary();

        // If the helper returns an IResult, that result is sent as-is and the service is never
        // called; otherwise Run builds the response. The settings PUT below follows the same path
        // but calls SaveAsync with the request body.
        app.MapGet("/v1/system/kitchenhub/settings", async (HttpRequest request,
            string organizationId, string storeId, KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var view = await service.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted);
                return view;
            }));
        // The int constraint means a non-numeric itemId segment never matches this route, so
        // routing answers and the handler does not run.
        app.MapGet("/v1/system/item-photos/{itemId:int}/publication", async (HttpRequest request,
            string organizationId, string storeId, int itemId, KitchenHubService service) =>
        await AuthorizeItems(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var publication = await service.ReadItemPhotoPublicationAsync(organizationId, storeId,
                    itemId, request.HttpContext.RequestAborted);
                return publication;
            }));

        app.MapPost("/v1/system/item-photos/{itemId:int}/publication", async (HttpRequest request,
            string organizationId, string storeId, int itemId, KitchenHubService service) =>
        await AuthorizeItems(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var publication = await service.PublishItemPhotoAsync(organizationId, storeId,
                    itemId, request.HttpContext.RequestAborted);
                return publication;
            }));

        // The ItemPhotoDisableWrite body is bound from JSON before the handler is invoked. A
        // malformed body is therefore rejected before the authorization helper is evaluated.
        app.MapPost("/v1/system/item-photos/{itemId:int}/publication/disable", async (HttpRequest request,
            string organizationId, string storeId, int itemId, ItemPhotoDisableWrite input,
            KitchenHubService service) =>
        await AuthorizeItems(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var publication = await service.DisableItemPhotoAsync(organizationId, storeId,
                    itemId, input, request.HttpContext.RequestAborted);
                return publication;
            }));

        app.MapPut("/v1/system/kitchenhub/settings", async (HttpRequest request,
            string organizationId, string storeId, KitchenHubSettingsWrite input,
            KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var view = await service.SaveAsync(organizationId, storeId, input,
                    request.HttpContext.RequestAborted);
                return view;
            }));

        app.MapGet("/v1/system/kitchenhub/stores", async (HttpRequest request,
            string organizationId, string storeId, KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(() => service.StoresAsync(organizationId, storeId,
                request.HttpContext.RequestAborted)));

        app.MapPost("/v1/system/kitchenhub/refresh", async (HttpRequest request,
            string organizationId, string storeId, KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var view = await service.RefreshAsync(organizationId, storeId,
                    request.HttpContext.RequestAborted);
                return view;
            }));

        // providerId is taken from the route segment as a plain string, and this handler enforces
        // no format on it.
        app.MapPut("/v1/system/kitchenhub/providers/{providerId}/status", async (HttpRequest request,
            string organizationId, string storeId, string providerId, KitchenHubStatusWrite input,
            KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var view = await service.SetOnlineAsync(organizationId, storeId, providerId,
                    input, request.HttpContext.RequestAborted);
                return view;
            }));

        app.MapPost("/v1/system/kitchenhub/providers/{providerId}/connect", async (HttpRequest request,
            string organizationId, string storeId, string providerId, KitchenHubConnectWrite input,
            KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var view = await service.ConnectAsync(organizationId, storeId, providerId,
                    input, request.HttpContext.RequestAborted);
                return view;
            }));

        // The job list is wrapped in an anonymous object, so the JSON body is an object with a
        // single jobs property rather than a bare array.
        app.MapGet("/v1/system/kitchenhub/jobs", async (HttpRequest request,
            string organizationId, string storeId, KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var jobs = await service.JobsAsync(organizationId, storeId,
                    request.HttpContext.RequestAborted);
                return new { jobs };
            }));

        app.MapGet("/v1/system/kitchenhub/menu-preview", async (HttpRequest request,
            string organizationId, string storeId, KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var preview = await service.PreviewMenuAsync(organizationId, storeId,
                    request.HttpContext.RequestAborted);
                return preview;
            }));

        // This prepare route takes no body and calls PrepareMenuPhotosAsync. The prepare-photos
        // route below instead passes a KitchenHubPhotoPrepareWrite to PreparePhotosAsync.
        app.MapPost("/v1/system/kitchenhub/menu/prepare", async (HttpRequest request,
            string organizationId, string storeId, KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var preview = await service.PrepareMenuPhotosAsync(organizationId, storeId,
                    request.HttpContext.RequestAborted);
                return preview;
            }));

        app.MapPost("/v1/system/kitchenhub/menu/prepare-photos", async (HttpRequest request,
            string organizationId, string storeId, KitchenHubPhotoPrepareWrite input,
            KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var preview = await service.PreparePhotosAsync(organizationId, storeId,
                    input, request.HttpContext.RequestAborted);
                return preview;
            }));

        app.MapPost("/v1/system/kitchenhub/menu/draft", async (HttpRequest request,
            string organizationId, string storeId, KitchenHubMenuWrite input, KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                // Draft and publish call the same SubmitMenuAsync with the same body type. Only
                // this boolean differs: true here, false in the publish route.
                var view = await service.SubmitMenuAsync(organizationId, storeId, input,
                    true, request.HttpContext.RequestAborted);
                return view;
            }));

        app.MapPost("/v1/system/kitchenhub/menu/configure", async (HttpRequest request,
            string organizationId, string storeId, KitchenHubMenuWrite input, KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var view = await service.ConfigureMenuAsync(organizationId, storeId, input,
                    request.HttpContext.RequestAborted);
                return view;
            }));

        app.MapPost("/v1/system/kitchenhub/menu/publish", async (HttpRequest request,
            string organizationId, string storeId, KitchenHubMenuWrite input, KitchenHubService service) =>
        await AuthorizeStoreSetup(request, organizationId, storeId)
            ?? await Run(async () =>
            {
                var view = await service.SubmitMenuAsync(organizationId, storeId, input,
                    false, request.HttpContext.RequestAborted);
                return view;
            }));
    }

    /// <summary>
    /// Every route above uses this as the single place that shapes responses. A success value
    /// becomes 200 OK with the object serialized as JSON, and each of the four handled exception
    /// types maps to a fixed status with a code and title body. Any other exception escapes to the
    /// host's error handling.
    /// </summary>
    internal static async Task<IResult> Run(Func<Task<object>> run)
    {
        try
        {
            return Results.Ok(await run());
        }
        catch (KitchenHubException error)
        {
            // Domain failures carry their own HTTP status. The code is reused as the title, so the
            // client sees the same string in both fields.
            return Results.Json(new { code = error.Code, title = error.Code }, statusCode: error.Status);
        }
        catch (OperationCanceledException)
        {
            // Reached when the request's abort token or another token cancels the call. HttpClient
            // timeouts surface as TaskCanceledException, which derives from
            // OperationCanceledException, so they also end here as 504.
            return Results.Json(new { code = "kitchenhub_request_unconfirmed",
                title = "Refresh the original operation; no mutation was repeated." }, statusCode: 504);
        }
        catch (HttpRequestException)
        {
            // An HttpRequestException from an outbound HTTP call becomes 502 with the
            // kitchenhub_unavailable code.
            return Results.Json(new { code = "kitchenhub_unavailable",
                title = "KitchenHub is unavailable; saved operation identities are retained." }, statusCode: 502);
        }
        catch (System.IO.IOException)
        {
            // IOException, which covers file and stream failures, becomes 503. It and
            // HttpRequestException are unrelated types, so the order of these two catches does not
            // change which one runs.
            return Results.Json(new { code = "kitchenhub_storage_unavailable",
                title = "The saved configuration or operation requires review." }, statusCode: 503);
        }
    }
}
