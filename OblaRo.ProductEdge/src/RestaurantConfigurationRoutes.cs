/*
 * Maps the restaurant configuration HTTP API: two GET routes read the configuration or a baseline
 * preview, and the PUT and POST routes save, create, bootstrap, retry log-server publication or
 * reconcile an operation. Every handler marks the response no-store, then runs the supplied access
 * check and then the primary check, returning their result as is when either is non-null, and runs
 * its remaining work inside Guard. Write handlers also require HTTPS or loopback through Secure,
 * parse a size-capped JSON body through Read, record the body's operation id in HttpContext.Items
 * and forward the X-OblaRo-Restaurant-Origin header. Guard turns any failure into a logged JSON
 * response stating that nothing was applied.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using System.Net;
using System.Runtime.CompilerServices;

namespace OblaRo.ProductEdge;

/// <summary>
/// Body of the retry-logserver and reconcile routes; the client supplies only the operation id.
/// </summary>
public sealed record RestaurantConfigurationRetry(string OperationId);

public static class RestaurantConfigurationRoutes
{
    /// <summary>
    /// access receives the request plus the organization and store ids, while primary takes no
    /// arguments; a non-null result from either ends the request before any body reading or service
    /// call.
    /// </summary>
    public static void MapRestaurantConfiguration(
        this WebApplication app,
        Func<HttpRequest, string, string, Task<IResult?>> access,
        Func<Task<IResult?>> primary
    )
    {
        // organizationId and storeId bind from the query string and the service from dependency
        // injection; a missing required query value is rejected by binding before the handler
        // runs.
        app.MapGet("/v1/system/restaurant/configuration", async (
            HttpRequest request,
            string organizationId,
            string storeId,
            RestaurantConfigurationService service
        ) =>
        {
            // Set before the checks, so denials and error responses are also marked not to be
            // cached.
            request.HttpContext.Response.Headers.CacheControl = "no-store";
            IResult failed;
            failed = (await access(request, organizationId, storeId));
            if (failed is not null)
            {
                return failed;
            }
            failed = (await primary());
            if (failed is not null)
            {
                return failed;
            }
            // Read routes skip Secure and carry no rate-limit policy; access and primary are their
            // only gates before the service call.
            return await Guard(request, null, async () =>
            {
                RestaurantConfigurationReadView read;
                read = await service.ReadAsync(
                    organizationId,
                    storeId,
                    request.HttpContext.RequestAborted
                );
                var body = read;
                return Results.Ok(body);
            });
        });
        // observationId, payloadHash and station also come from the query string; a missing or
        // non-integer station fails binding before this handler runs.
        app.MapGet(
            "/v1/system/restaurant/configuration/baseline-preview",
            async (
                HttpRequest request,
                string organizationId,
                string storeId,
                string observationId,
                string payloadHash,
                int station,
                RestaurantConfigurationService service
            ) =>
            {
                request.HttpContext.Response.Headers.CacheControl = "no-store";
                IResult failed;
                failed = (await access(request, organizationId, storeId));
                if (failed is not null)
                {
                    return failed;
                }
                failed = (await primary());
                if (failed is not null)
                {
                    return failed;
                }
                return await Guard(request, null, async () =>
                {
                    RestaurantBaselinePreview preview;
                    // The three query values are wrapped in a RestaurantBaselineReference without
                    // any check in this handler.
                    preview = await service.PreviewBaselineAsync(
                        organizationId,
                        storeId,
                        new RestaurantBaselineReference(
                            observationId,
                            payloadHash,
                            station
                        ),
                        request.HttpContext.RequestAborted
                    );
                    var body = preview;
                    return Results.Ok(body);
                });
            }
        );
        // Save route; like every write route here it is limited by the firebird-refresh
        // rate-limiting policy.
        app.MapPut("/v1/system/restaurant/configuration", async (
            HttpRequest request,
            string organizationId,
            string storeId,
            RestaurantConfigurationService service
        ) =>
        {
            request.HttpContext.Response.Headers.CacheControl = "no-store";
            IResult failed;
            failed = (await access(request, organizationId, storeId));
            if (failed is not null)
            {
                return failed;
            }
            failed = (await primary());
            if (failed is not null)
            {
                return failed;
            }
            return await Guard(request, null, async () =>
            {
                RestaurantConfigurationWrite body;
                // Checked inside Guard, so its 403 becomes a logged JSON response, and checked
                // before the body is read, so a rejected request never buffers up to 4,100,000
                // bytes.
                Secure(request);
                RestaurantConfigurationWrite read;
                read = await Read<RestaurantConfigurationWrite>(
                    request
                );
                body = read;
                // Stored so Guard can report this operation id if a later step fails; when Secure
                // or Read throws first, no id has been stored yet.
                request.HttpContext.Items["RestaurantOperationId"] =
                    body.OperationId;
                RestaurantConfigurationSaveResult saved;
                // A missing origin header becomes an empty string, since an empty StringValues
                // converts to string.Empty rather than null.
                saved = await service.SaveAsync(
                    organizationId,
                    storeId,
                    request.Headers["X-OblaRo-Restaurant-Origin"].ToString(),
                    body,
                    request.HttpContext.RequestAborted
                );
                return Results.Ok(saved);
            });
        }).RequireRateLimiting("firebird-refresh");
        // Same flow as the save route, ending in CreateAsync instead of SaveAsync.
        app.MapPost(
            "/v1/system/restaurant/configuration/create",
            async (
                HttpRequest request,
                string organizationId,
                string storeId,
                RestaurantConfigurationService service
            ) =>
            {
                request.HttpContext.Response.Headers.CacheControl = "no-store";
                IResult failed;
                failed = (await access(request, organizationId, storeId));
                if (failed is not null)
                {
                    return failed;
                }
                failed = (await primary());
                if (failed is not null)
                {
                    return failed;
                }
                return await Guard(request, null, async () =>
                {
                    RestaurantConfigurationWrite body;
                    Secure(request);
                    RestaurantConfigurationWrite read;
                    read = await Read<RestaurantConfigurationWrite>(
                        request
                    );
                    body = read;
                    request.HttpContext.Items[
                        "RestaurantOperationId"
                    ] = body.OperationId;
                    RestaurantConfigurationSaveResult saved;
                    saved = await service.CreateAsync(
                        organizationId,
                        storeId,
                        request.Headers[
                            "X-OblaRo-Restaurant-Origin"
                        ].ToString(),
                        body,
                        request.HttpContext.RequestAborted
                    );
                    return Results.Ok(saved);
                });
            }
        ).RequireRateLimiting("firebird-refresh");
        // Uses its own body type, RestaurantBootstrapWrite, which likewise supplies the
        // OperationId stored in Items.
        app.MapPost(
            "/v1/system/restaurant/configuration/bootstrap",
            async (
                HttpRequest request,
                string organizationId,
                string storeId,
                RestaurantConfigurationService service
            ) =>
            {
                request.HttpContext.Response.Headers.CacheControl = "no-store";
                IResult failed;
                failed = (await access(request, organizationId, storeId));
                if (failed is not null)
                {
                    return failed;
                }
                failed = (await primary());
                if (failed is not null)
                {
                    return failed;
                }
                return await Guard(request, null, async () =>
                {
                    RestaurantBootstrapWrite body;
                    Secure(request);
                    RestaurantBootstrapWrite read;
                    read = await Read<RestaurantBootstrapWrite>(
                        request
                    );
                    body = read;
                    request.HttpContext.Items[
                        "RestaurantOperationId"
                    ] = body.OperationId;
                    RestaurantConfigurationSaveResult saved;
                    saved = await service.BootstrapAsync(
                        organizationId,
                        storeId,
                        request.Headers[
                            "X-OblaRo-Restaurant-Origin"
                        ].ToString(),
                        body,
                        request.HttpContext.RequestAborted
                    );
                    return Results.Ok(saved);
                });
            }
        ).RequireRateLimiting("firebird-refresh");
        // Resolves the publisher rather than the service, and its semaphore serializes only calls
        // that reach the same publisher instance.
        app.MapPost(
            "/v1/system/restaurant/configuration/retry-logserver",
            async (
                HttpRequest request,
                string organizationId,
                string storeId,
                RestaurantConfigurationPublisher publisher
            ) =>
            {
                request.HttpContext.Response.Headers.CacheControl = "no-store";
                IResult failed;
                failed = (await access(request, organizationId, storeId));
                if (failed is not null)
                {
                    return failed;
                }
                failed = (await primary());
                if (failed is not null)
                {
                    return failed;
                }
                return await Guard(request, null, async () =>
                {
                    RestaurantConfigurationRetry body;
                    Secure(request);
                    RestaurantConfigurationRetry read;
                    read = await Read<RestaurantConfigurationRetry>(
                        request
                    );
                    body = read;
                    request.HttpContext.Items[
                        "RestaurantOperationId"
                    ] = body.OperationId;
                    RestaurantConfigurationReceipt receipt;
                    // The origin header becomes RetryAsync's expected origin, so it must equal the
                    // origin stored with the operation or the call ends in a 409 response.
                    receipt = await publisher.RetryAsync(
                        organizationId,
                        storeId,
                        request.Headers[
                            "X-OblaRo-Restaurant-Origin"
                        ].ToString(),
                        body.OperationId,
                        request.HttpContext.RequestAborted
                    );
                    // Already published operations also return a receipt here, without being
                    // delivered again.
                    return Results.Ok(receipt);
                });
            }
        ).RequireRateLimiting("firebird-refresh");
        // Takes the same one-field body as retry-logserver but goes through the service's
        // ReconcileAsync and returns a save result.
        app.MapPost(
            "/v1/system/restaurant/configuration/reconcile",
            async (
                HttpRequest request,
                string organizationId,
                string storeId,
                RestaurantConfigurationService service
            ) =>
            {
                request.HttpContext.Response.Headers.CacheControl = "no-store";
                IResult failed;
                failed = (await access(request, organizationId, storeId));
                if (failed is not null)
                {
                    return failed;
                }
                failed = (await primary());
                if (failed is not null)
                {
                    return failed;
                }
                return await Guard(request, null, async () =>
                {
                    RestaurantConfigurationRetry body;
                    Secure(request);
                    RestaurantConfigurationRetry read;
                    read = await Read<RestaurantConfigurationRetry>(
                        request
                    );
                    body = read;
                    request.HttpContext.Items[
                        "RestaurantOperationId"
                    ] = body.OperationId;
                    RestaurantConfigurationSaveResult result;
                    result = await service.ReconcileAsync(
                        organizationId,
                        storeId,
                        request.Headers[
                            "X-OblaRo-Restaurant-Origin"
                        ].ToString(),
                        body.OperationId,
                        request.HttpContext.RequestAborted
                    );
                    return Results.Ok(result);
                });
            }
        ).RequireRateLimiting("firebird-refresh");
    }

    internal static void Secure(HttpRequest request)
    {
        IPAddress ip;
        ip = request.HttpContext.Connection.RemoteIpAddress;
        if (!request.IsHttps &&
            (ip is null ||
            !IPAddress.IsLoopback(
                ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip
            )))
        {
            throw new RestaurantConfigurationException(
                "https_or_loopback_required",
                403
            );
        }
    }

    /// <summary>
    /// Buffers the entire body in memory, then deserializes it through
    /// RestaurantConfigurationContract.ReadExact using the same 4,100,000-byte ceiling.
    /// </summary>
    internal static async Task<
        T
    > Read<T>(HttpRequest request)
    {
        int read;
        // A non-JSON content type fails with 415 before any bytes are read.
        if (!request.HasJsonContentType())
        {
            throw new RestaurantConfigurationException(
                "json_required",
                415
            );
        }
        long? length;
        length = request.ContentLength;
        long ceiling;
        ceiling = 4100000;
        // A declared length over the ceiling fails at once; a missing length is null, compares
        // false here and is caught by the running count below.
        if (length > ceiling)
        {
            throw new RestaurantConfigurationException(
                "request_too_large",
                413
            );
        }
        MemoryStream bytes;
        bytes = new MemoryStream();
        byte[] buffer;
        try
        {
            buffer = new byte[8192];
            while ((read = await request.Body.ReadAsync(
                buffer,
                request.HttpContext.RequestAborted
            ).ConfigureAwait(false)) > 0)
            {
                // Checked before writing, so the buffer never exceeds the ceiling even if the
                // header understated the size: with 4,095,000 bytes held, a full 8,192-byte chunk
                // makes 4,103,192 and throws 413.
                if (bytes.Length + read > 4100000)
                {
                    throw new RestaurantConfigurationException(
                        "request_too_large",
                        413
                    );
                }
                await bytes.WriteAsync(
                    buffer.AsMemory(0, read),
                    request.HttpContext.RequestAborted
                ).ConfigureAwait(false);
            }
            try
            {
                // Only JsonException maps to 400 invalid_json_request; any other exception from
                // ReadExact reaches Guard unchanged.
                return RestaurantConfigurationContract.ReadExact<
                    T
                >(bytes.ToArray(), 4100000);
            }
            catch (System.Text.Json.JsonException)
            {
                throw new RestaurantConfigurationException(
                    "invalid_json_request",
                    400
                );
            }
        }
        finally
        {
            // Releases the buffer on success and on every failure path.
            bytes?.Dispose();
        }
    }

    /// <summary>
    /// Runs endpoint work and converts exceptions into a logged JSON error body, so clients see one
    /// uniform failure shape.
    /// </summary>
    internal static async Task<IResult> Guard(
        HttpRequest request,
        string operationId,
        Func<Task<IResult>> work
    )
    {
        IResult result;
        try
        {
            result = await work().ConfigureAwait(false);
            return result;
        }
        catch (OperationCanceledException)
            when (request.HttpContext.RequestAborted.IsCancellationRequested)
        {
            return Results.StatusCode(499);
        }
        catch (Exception error)
        {
            // Domain exceptions keep their code and status; any other exception is reported as
            // restaurant_configuration_unconfirmed with status 503.
            RestaurantConfigurationException domain;
            domain = error as RestaurantConfigurationException;
            string code;
            code = domain?.Code ?? "restaurant_configuration_unconfirmed";
            string id;
            // An explicit operationId takes precedence, but every route here passes null, so the
            // id the handler stored in Items is used when present.
            id = operationId ?? request.HttpContext
                .Items["RestaurantOperationId"] as string;
            string identity;
            // A value failing the contract UUID check is not echoed back; the trace identifier
            // takes its place so the log entry and response still share one identity.
            identity = RestaurantConfigurationContract.Uuid(id) ? id : request.HttpContext.TraceIdentifier;
            // The log records the code and the exception type name, never the exception message,
            // which also stays out of the response.
            await request.HttpContext.RequestServices
                .GetRequiredService<EdgeDatabase>()
                .WriteLogAsync(
                    "Error",
                    "RestaurantConfiguration",
                    code + "; " + error.GetType().Name +
                        ". Preserve the original operation; station " +
                        "application is not confirmed.",
                    identity
                )
                .ConfigureAwait(false);
            // applied and retry are fixed at false on every failure, and the status is the domain
            // status or 503.
            return Results.Json(new
            {
                code,
                message = "Restaurant configuration: " + code +
                    ". Preserve and reconcile the original operation; " +
                    "no station application is confirmed.",
                operationId = identity,
                applied = false,
                retry = false
            }, statusCode: domain?.Status ?? 503);
        }
    }
}
