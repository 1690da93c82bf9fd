/*
 * Maps two rate-limited GET endpoints that return item lookup data for an organization and store,
 * with both ids bound from the query string. Each request runs the access check and then the
 * primary check, and the first non-null result is returned as is. Both routes send their reads
 * through one requests object, so they share its state. A client abort becomes status 499; any
 * other failure is logged to the database and answered with 503 and a message.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;

namespace OblaRo.ProductEdge;

public static class ItemLookupRoutes
{
    public static void MapItemLookupRoutes(this WebApplication app,
        Func<HttpRequest, string, string, Task<IResult?>> access,
        Func<Task<IResult?>> primary,
        EdgeDatabase database,
        IReadOnlyDictionary<string, Func<string, string, CancellationToken, Task<object>>> readers,
        Func<string, string, int, CancellationToken, Task<object>>? selectedMix = null)
    {
        // This is created once for each call to this method and captured by both handlers, so
        // every request to these routes shares it.
        var requests = new ItemLookupRequests();
        // The MIX route is mapped only when a selected-MIX reader is supplied.
        if (selectedMix is not null)
        {
            // Code 0 answers an empty list without reading, and codes below 0 or above 32767 get
            // 400. Any other code, such as 12, is read under the key "mixMatches:12", so each code
            // has its own key.
            app.MapGet("/v1/system/firebird/items/lookups/mixMatches/{code:int}", async (HttpRequest request, string organizationId, string storeId, int code) =>
                await access(request, organizationId, storeId) is { } denied ? denied
                : await primary() is { } blocked ? blocked
                : code == 0 ? Results.Ok(Array.Empty<FirebirdMixMatchPreview>())
                : code is < 0 or > 32767 ? Results.BadRequest()
                : await Load(request, organizationId, storeId, code, () => requests.ReadAsync(organizationId, storeId, $"mixMatches:{code}", ct => selectedMix(organizationId, storeId, code, ct), request.HttpContext.RequestAborted))
            ).RequireRateLimiting("firebird-refresh");
        }
        // An unknown catalog name gets 404 before any read, and a known name is itself the key
        // passed to requests.
        app.MapGet("/v1/system/firebird/items/lookups/{catalog}", async (HttpRequest request, string organizationId, string storeId, string catalog) =>
            await access(request, organizationId, storeId) is { } denied ? denied
            : await primary() is { } blocked ? blocked
            : !readers.TryGetValue(catalog, out var read) ? Results.NotFound()
            : await LoadCatalog(request, organizationId, storeId, catalog, read)
        ).RequireRateLimiting("firebird-refresh");

        async Task<IResult> Load(HttpRequest request, string organizationId, string storeId, int code, Func<Task<object>> read)
        {
            // Cancellation becomes 499 only when the client aborted. A cancellation from any other
            // source falls to the general catch, is logged with the code's message, and becomes
            // 503.
            try { return Results.Ok(await read()); }
            catch (OperationCanceledException) when (request.HttpContext.RequestAborted.IsCancellationRequested) { return Results.StatusCode(499); }
            catch (Exception exception)
            {
                await database.WriteLogAsync("Error", "ItemLookup", $"Selected MIX {code} failed for {organizationId}/{storeId}: {exception.GetType().Name}: {exception.GetBaseException().Message}. Existing item relation was not changed.", request.HttpContext.TraceIdentifier);
                return Results.Json(new { error = "The assigned offer could not be checked. The saved Mix value is unchanged." }, statusCode: (int)HttpStatusCode.ServiceUnavailable);
            }
        }
        async Task<IResult> LoadCatalog(HttpRequest request, string organizationId, string storeId, string catalog, Func<string, string, CancellationToken, Task<object>> read)
        {
            var operationId = request.HttpContext.TraceIdentifier;
            // ReadAndLog is handed to requests in place of read, so a failing reader's message is
            // logged inside the read before this method adds its own entry and answers 503.
            try { return Results.Ok(await requests.ReadAsync(organizationId, storeId, catalog, ReadAndLog, request.HttpContext.RequestAborted)); }
            catch (OperationCanceledException) when (request.HttpContext.RequestAborted.IsCancellationRequested) { return Results.StatusCode(499); }
            catch (Exception exception)
            {
                await database.WriteLogAsync("Error", "ItemLookup", $"Catalog request {catalog} failed for {organizationId}/{storeId}: {exception.GetType().Name}. Other catalogs remain available.", operationId);
                // The response echoes operationId, the trace identifier written with both log
                // entries, so a caller can find the matching System Log lines.
                return Results.Json(new { error = "The " + catalog + " catalog could not be loaded. Review System Log.", catalog, operationId }, statusCode: (int)HttpStatusCode.ServiceUnavailable);
            }
            async Task<object> ReadAndLog(CancellationToken ct)
            {
                try { return await read(organizationId, storeId, ct); }
                catch (Exception exception) { await database.WriteLogAsync("Error", "ItemLookup", $"Catalog {catalog} failed for {organizationId}/{storeId}: {exception.GetType().Name}: {exception.GetBaseException().Message}", operationId); throw; }
            }
        }
    }
}
