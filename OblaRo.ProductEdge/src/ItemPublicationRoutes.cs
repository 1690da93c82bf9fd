using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace OblaRo.ProductEdge;

// Item publication endpoints. Every route requires the store's
// `inventory.items` authorization. Failures surface as typed HTTP statuses.
public static class ItemPublicationRoutes
{
    public static void MapItemPublication(this WebApplication app,
        Func<HttpRequest, string, string, string, Task<IResult?>> authorize,
        Func<Task<IResult>> primary)
    {
        app.MapGet("/v1/system/items/{itemId:int}/publication",
            async (HttpRequest request, string organizationId, string storeId, int itemId,
                FirebirdItemPublication service) =>
            {
                // A non-null result from authorize short-circuits, so primary is awaited only when
                // authorization passes; a non-null IResult from either is returned as the
                // response.
                var denied = await authorize(request, organizationId, storeId, "inventory.items") ?? await primary();
                return denied ?? await Guard(async () => await service.ReadAsync(
                    organizationId, storeId, itemId, request.HttpContext.RequestAborted));
            });

        app.MapGet("/v1/system/items/{itemId:int}/photo-links",
            async (HttpRequest request, string organizationId, string storeId, int itemId,
                FirebirdItemPublication service) =>
            {
                var denied = await authorize(request, organizationId, storeId, "inventory.items") ?? await primary();
                return denied ?? await Guard(async () => await service.ReadPhotoLinksAsync(
                    organizationId, storeId, itemId, request.HttpContext.RequestAborted));
            });

        // The write goes through the same authorization and primary check as the reads, and an
        // aborted request surfaces as the 504 unconfirmed response. A saved online-store
        // selection is handed to the market connector under the same operation id, which the
        // sync route below reads; a replay hands it over again, which the connector ignores.
        app.MapPut("/v1/system/items/{itemId:int}/publication",
            async (HttpRequest request, string organizationId, string storeId, int itemId,
                ItemPublicationWrite input, FirebirdItemPublication service, GalaxyMarketConnector market) =>
            {
                var denied = await authorize(request, organizationId, storeId, "inventory.items") ?? await primary();
                return denied ?? await Guard(async () =>
                {
                    var saved = await service.WriteAsync(
                        organizationId, storeId, itemId, input, request.HttpContext.RequestAborted);
                    if (input.Channel == "onlineStore")
                        await market.RequestItemVisibilitySyncAsync(organizationId, storeId, itemId,
                            Guid.Parse(saved.OperationId), input.Enabled, request.HttpContext.RequestAborted);
                    return saved;
                });
            });

        // The sync status is read from the market connector, not the item store, keyed by the
        // operation id.
        app.MapGet("/v1/system/items/{itemId:int}/publication/sync/{operationId:guid}",
            async (HttpRequest request, string organizationId, string storeId, int itemId,
                Guid operationId, GalaxyMarketConnector market) =>
            {
                var denied = await authorize(request, organizationId, storeId, "inventory.items") ?? await primary();
                return denied ?? await Guard(async () => await market.ReadItemVisibilitySyncAsync(
                    organizationId, storeId, itemId, operationId, request.HttpContext.RequestAborted));
            });
    }

    /// <summary>
    /// Success always maps to 200 with the run's result as body; only the listed exception types
    /// are translated, and any other exception propagates.
    /// </summary>
    internal static async Task<IResult> Guard(Func<Task<object>> run)
    {
        try
        {
            return Results.Ok(await run());
        }
        catch (ItemPublicationException ex)
        {
            // The error body repeats the code as the message and carries Current, so a client can
            // compare against the stored state; Status sets the HTTP code.
            return Results.Json(new { errorCode = ex.Code, message = ex.Code, current = ex.Current },
                statusCode: ex.Status);
        }
        catch (OperationCanceledException)
        {
            // The caller disconnected while the request was in flight; the
            // outcome is unconfirmed and must be re-read before retrying.
            return Results.Json(new { errorCode = "item_publication_request_unconfirmed",
                    message = "Refresh this item's saved selection before retrying." },
                statusCode: 504);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or JsonException)
        {
            // Storage and parse failures map to 503 because the saved selection could not be
            // confirmed, not because the request was invalid.
            return Results.Json(new
            {
                errorCode = "item_publication_storage_unavailable",
                message = "The saved item publication selection could not be confirmed."
            }, statusCode: 503);
        }
    }
}
