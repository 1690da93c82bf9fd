/*
 * Exposes NMI bridge and settings endpoints, stores per-store OpenAI keys and a daily photo limit
 * for PLU image work, and saves generated PLU photos. Every endpoint handler runs the same gate
 * first: the supplied access check, then the primary check, and a non-null result from either ends
 * the request before any service is called. Endpoints that send credentials or configuration also
 * require HTTPS or a loopback client. All service work runs inside Guard, which turns cancellation
 * and failures into fixed status codes. OpenAI keys are encrypted with a data protector before
 * storage and decrypted on read.
 */
namespace OblaRo.ProductEdge;
using Microsoft.AspNetCore.Builder;using Microsoft.AspNetCore.DataProtection;using Microsoft.AspNetCore.Http;using Microsoft.AspNetCore.RateLimiting;using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using System.Net;
using System.Text;using System.Text.Json;using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading.RateLimiting;
using SkiaSharp;
using System.IO.Compression;

public static class NmiSetupRoutes
{
    /// <summary>
    /// organizationId and storeId are not in any route template, so minimal API binding takes them
    /// from the query string. Access runs before primary, so a caller who is not allowed gets the
    /// access result rather than the primary one. Most state-changing routes share the
    /// firebird-refresh rate-limit policy; the status, origin and settings reads have none.
    /// </summary>
    public static void MapNmiSetupRoutes(this WebApplication app, Func<HttpRequest, string, string, Task<IResult?>> access, Func<Task<IResult?>> primary)
    {
        // Enrollment over plain HTTP from a non-loopback client is refused with 400 before any
        // bridge call. Cache-Control no-store keeps the enrollment response out of caches.
        app.MapPost("/v1/system/nmi/bridge/enroll", async (HttpRequest request, string organizationId, string storeId, NmiBridgeEnroll input, NmiBridgeClient bridge) => { if (await access(request, organizationId, storeId) is { } denied) return denied; if (await primary() is { } wrong) return wrong; if (!SecureBridgeRequest(request)) return Results.Json(new { error = "Use HTTPS or loopback for NMI association." }, statusCode: 400); request.HttpContext.Response.Headers.CacheControl = "no-store"; return await Guard(request, async () => { var response = await bridge.EnrollAsync(organizationId, storeId, input, request.HttpContext.RequestAborted); return Results.Ok(response); }); }).RequireRateLimiting("firebird-refresh");
        app.MapGet("/v1/system/nmi/bridge/status", async (HttpRequest request, string organizationId, string storeId, NmiBridgeClient bridge) => { if (await access(request, organizationId, storeId) is { } denied) return denied; if (await primary() is { } wrong) return wrong; request.HttpContext.Response.Headers.CacheControl = "no-store"; return await Guard(request, async () => { var response = await bridge.StatusAsync(organizationId, storeId, false, request.HttpContext.RequestAborted); return Results.Ok(response); }); });
        // This is the same call as the status route, but it passes true where status passes false.
        // Only this variant is rate limited.
        app.MapPost("/v1/system/nmi/bridge/refresh", async (HttpRequest request, string organizationId, string storeId, NmiBridgeClient bridge) => { if (await access(request, organizationId, storeId) is { } denied) return denied; if (await primary() is { } wrong) return wrong; request.HttpContext.Response.Headers.CacheControl = "no-store"; return await Guard(request, async () => { var response = await bridge.StatusAsync(organizationId, storeId, true, request.HttpContext.RequestAborted); return Results.Ok(response); }); }).RequireRateLimiting("firebird-refresh");
        app.MapPost("/v1/system/nmi/bridge/publish", async (HttpRequest request, string organizationId, string storeId, NmiBridgeClient bridge) => { if (await access(request, organizationId, storeId) is { } denied) return denied; if (await primary() is { } wrong) return wrong; if (!SecureBridgeRequest(request)) return Results.Json(new { error = "Use HTTPS or loopback to send NMI configuration." }, statusCode: 400); request.HttpContext.Response.Headers.CacheControl = "no-store"; return await Guard(request, async () => { var response = await bridge.PublishAsync(organizationId, storeId, request.HttpContext.RequestAborted); return Results.Ok(response); }); }).RequireRateLimiting("firebird-refresh");
        app.MapGet("/v1/system/nmi/bridge/origin", async (HttpRequest request, string organizationId, string storeId, NmiBridgeOrigin origin) => { if (await access(request, organizationId, storeId) is { } denied) return denied; if (await primary() is { } wrong) return wrong; request.HttpContext.Response.Headers.CacheControl = "no-store"; return await Guard(request, async () => { var response = await origin.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted); return Results.Ok(response); }); });
        // Unlike the bridge routes, the settings read sets no no-store header.
        app.MapGet("/v1/system/nmi/settings", async (HttpRequest request, string organizationId, string storeId, NmiSetup setup) => { if (await access(request, organizationId, storeId) is { } denied) return denied; if (await primary() is { } wrong) return wrong; return await Guard(request, async () => { var response = await setup.ReadAsync(organizationId, storeId, request.HttpContext.RequestAborted); return Results.Ok(response); }); });
        // The HTTPS-or-loopback test is done inline with the same logic as SecureBridgeRequest,
        // but with a message about saving credentials.
        app.MapPut("/v1/system/nmi/settings", async (HttpRequest request, string organizationId, string storeId, NmiSetupWrite input, NmiSetup setup) => { if (await access(request, organizationId, storeId) is { } denied) return denied; if (await primary() is { } wrong) return wrong; if (!request.IsHttps){ var remote=request.HttpContext.Connection.RemoteIpAddress; if (remote is null || !IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote)) return Results.Json(new { error = "Use HTTPS or the server's loopback address to save NMI credentials." }, statusCode: 400); } return await Guard(request, async () => { var response = await setup.SaveAsync(organizationId, storeId, input, request.HttpContext.RequestAborted); return Results.Ok(response); }); }).RequireRateLimiting("firebird-refresh");
        app.MapPost("/v1/system/nmi/validate", async (HttpRequest request, string organizationId, string storeId, NmiSetup setup) => { if (await access(request, organizationId, storeId) is { } denied) return denied; if (await primary() is { } wrong) return wrong; return await Guard(request, async () => { var response = await setup.ValidateAsync(organizationId, storeId, request.HttpContext.RequestAborted); return Results.Ok(response); }); }).RequireRateLimiting("firebird-refresh");
        // The flush runs before the read, so the returned settings reflect the state after the
        // flush. If the flush throws, the read is skipped and Guard answers 503.
        app.MapPost("/v1/system/nmi/retry-logserver", async (HttpRequest request, string organizationId, string storeId, NmiSetup setup) => { if(await access(request,organizationId,storeId) is {} denied)return denied;if(await primary() is {} wrong)return wrong;return await Guard(request,async()=>{await setup.FlushAsync(organizationId,storeId,request.HttpContext.RequestAborted);var response=await setup.ReadAsync(organizationId,storeId,request.HttpContext.RequestAborted);return Results.Ok(response);});}).RequireRateLimiting("firebird-refresh");
        app.MapPost("/v1/system/nmi/prepare-schema", async (HttpRequest request, string organizationId, string storeId, NmiSchemaPreparation schema) => { if (await access(request, organizationId, storeId) is { } denied) return denied; if (await primary() is { } wrong) return wrong; return await Guard(request, async () => { var response = await schema.PrepareAsync(organizationId, storeId, request.HttpContext.RequestAborted); return Results.Ok(response); }); }).RequireRateLimiting("firebird-refresh");
    }
    static bool SecureBridgeRequest(HttpRequest request)
    {
        if (request.IsHttps) return true;
        var remote = request.HttpContext.Connection.RemoteIpAddress;
        return remote is not null && IPAddress.IsLoopback(remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote);
    }

    /// <summary>
    /// Cancellation becomes 499 only when the request's own abort token fired; an
    /// OperationCanceledException from any other source falls to the general handler. Other
    /// exceptions are logged by type name only, never by message, and answered with 503. The
    /// response carries the same traceId as the log row, so the two can be matched.
    /// </summary>
    static async Task<IResult> Guard(HttpRequest request, Func<Task<IResult>> work)
    {
        try { return await work(); }
        catch (OperationCanceledException) when (request.HttpContext.RequestAborted.IsCancellationRequested) { return Results.StatusCode(StatusCodes.Status499ClientClosedRequest); }
        catch (Exception exception)
        {
            // EdgeDatabase is resolved from the request's services. If WriteLogAsync itself
            // throws, that exception propagates out of Guard.
            var traceId=request.HttpContext.TraceIdentifier;await request.HttpContext.RequestServices.GetRequiredService<EdgeDatabase>().WriteLogAsync("Error","NmiSetup","NMI setup operation not confirmed: "+exception.GetType().Name+"; reload the original setup before retrying. No payment was created.",traceId);
            return Results.Json(new{error="NMI setup could not be confirmed. Reload it and review System Log. No payment was created.", traceId},statusCode:503);
        }
    }
}

/// <summary>
/// DailyPhotoLimitAsync has a default body returning 100, so an implementer that does not override
/// it gets a fixed limit.
/// </summary>
public interface IOpenAiPluKeys
{
 Task<bool> ConfiguredAsync(string org,string store,CancellationToken ct);
 Task<string> ReadAsync(string org,string store,CancellationToken ct);
 Task<int> DailyPhotoLimitAsync(string org,string store,CancellationToken ct)=>Task.FromResult(100);
} public sealed record PluStudioRequest(string Query,bool RestaurantMenu=false);
public sealed record PluPhotoLimitRequest(int DailyPhotoLimit);
public sealed class OpenAiPluKeys:IOpenAiPluKeys
{
 FirebirdOpenAiPluSettings storage;
 FirebirdPluPhotoLimitSettings limits;
 ManagedProviderGateway? managed;
 /// <summary>
 /// The purpose string isolates these payloads: data protected under another purpose, or with a
 /// different key ring, fails to unprotect here.
 /// </summary>
 readonly Microsoft.AspNetCore.DataProtection.IDataProtector protector;
 public OpenAiPluKeys(Microsoft.AspNetCore.DataProtection.IDataProtectionProvider provider,FirebirdOpenAiPluSettings storage,FirebirdPluPhotoLimitSettings limits,ManagedProviderGateway? managed=null){this.storage=storage;this.limits=limits;this.managed=managed;
 protector=provider.CreateProtector("OblaRo.OpenAI.PLU.v1");}
 public async Task<int> DailyPhotoLimitAsync(string org,string store,CancellationToken ct){
   // Stored text that is not an integer, or lies outside 1..10000, falls back to 100. For example,
   // "0" or "abc" gives 100, while "250" gives 250.
   var raw=await limits.ReadAsync(org,store,ct);return int.TryParse(raw,out var value)&&value is>=1 and <=10000?value:100;}
 public Task SaveDailyPhotoLimitAsync(string org,string store,int value,CancellationToken ct){
   // The value is written with the invariant culture so that DailyPhotoLimitAsync can parse it
   // back. The same 1..10000 range is enforced on save as on read.
   if(value<1||value>10000)throw new InvalidOperationException("Daily photo limit must be between 1 and 10000.");return limits.SaveAsync(org,store,value.ToString(System.Globalization.CultureInfo.InvariantCulture),ct);}
 /// <summary>
 /// When a managed gateway is present and reports access, the gateway answers for provider openai
 /// and the stored key is not consulted. Otherwise any non-blank stored value counts as configured,
 /// even one that would fail to decrypt in ReadAsync.
 /// </summary>
 public async Task<bool> ConfiguredAsync(string org,string store,CancellationToken ct)
   =>managed is not null && await managed.HasAccessAsync(ct)
   ?await managed.ConfiguredAsync("openai",ct)
   :!string.IsNullOrWhiteSpace(await storage.ReadAsync(org,store,ct));
 public async Task SaveAsync(string org,string store,string key,CancellationToken ct){
   // The input is trimmed first, then must start with sk-, be 20 to 512 characters long and
   // contain no whitespace. For example, "  sk-abc  " trims to 6 characters and is rejected. Only
   // the protected form reaches storage.
   key=(key??"").Trim();if(!key.StartsWith("sk-",StringComparison.Ordinal)||key.Length is <20 or >512||key.Any(char.IsWhiteSpace))throw new InvalidOperationException("Enter a valid OpenAI API key.");
   await storage.SaveAsync(org,store,protector.Protect(key),ct);
 }
 public async Task<string> ReadAsync(string org,string store,CancellationToken ct){
   // Unlike ConfiguredAsync, reading ignores the managed gateway and requires a stored key.
   var saved=await storage.ReadAsync(org,store,ct);if(string.IsNullOrWhiteSpace(saved))throw new InvalidOperationException("Configure OpenAI in Setup > API first.");
   // A CryptographicException means the ciphertext cannot be unprotected with this server's keys,
   // so the caller is asked to save the key again.
   try{return protector.Unprotect(saved);}catch(CryptographicException){throw new InvalidOperationException("Save the OpenAI key again on this server.");}
 }
}
public sealed class PluGeneratedImages(FirebirdItemImageService images,LegacyLogServerWriter logs):IPluGeneratedImages{
 public async Task<string> SaveAsync(string org,string store,byte[] bytes,CancellationToken ct){
   using var stream=new MemoryStream(bytes);
   // requireSquarePng makes the upload service enforce a square PNG. plu-ai.png is only the name
   // passed in; the returned FileName is what gets logged and returned.
   var saved=await images.UploadAsync(org,store,"plu-ai.png",stream,bytes.Length,ct,requireSquarePng:true);
   // An ITEM_IMAGE row is recorded as INSERT or UPDATE, depending on whether the upload created a
   // new record. The image is already stored by this point, so a failed log leaves the photo in
   // place and then throws.
   var logged=await logs.TryRecordRowAsync(org,store,"ITEM_IMAGE",saved.Inserted?"INSERT":"UPDATE","NAMEFILE",saved.FileName);
   if(!logged)throw new InvalidOperationException("Generated photo saved; POS synchronization needs attention.");
   return saved.FileName;
 }
}
