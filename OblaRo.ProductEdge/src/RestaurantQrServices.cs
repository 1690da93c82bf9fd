/*
 * Keeps QR configuration jobs as encrypted files for each store, publishes them to stations over
 * Firebird, and serves them through HTTP routes and a background loop. RestaurantQrPrivateJobs
 * writes each job once under its operation id and reads it back only with a protector bound to the
 * same organization and store. RestaurantQrPublisher wraps the shared configuration publisher and
 * supplies a QR-specific notification text. The routes check access and the primary role before
 * any work, and the worker pumps pending publications every minute while the node is primary.
 */
using System.Data;
using System.Data.Common;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ExcelDataReader;
using OblaRo.Core;
using OblaRo.Core.RestaurantTablets;
using OblaRo.KitchenHub;
using OblaRo.PrinterDiscovery;
using FireCore = FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace OblaRo.ProductEdge;

public sealed class RestaurantQrPrivateJobs
{
    private readonly IDataProtectionProvider protection;
    private readonly IOptions<EdgeOptions> options;
    public RestaurantQrPrivateJobs(IDataProtectionProvider protection,IOptions<EdgeOptions> options){this.protection=protection;this.options=options;}
    /// <summary>
    /// Rejects any id that is not a UUID before it reaches the path, so a value like ".." can never
    /// pick the folder or file name; the folder is a hash of "org:store".
    /// </summary>
    private string PathFor(string org,string store,string id)
    {
        if(!RestaurantConfigurationContract.Uuid(org)||!RestaurantConfigurationContract.Uuid(store)||!RestaurantConfigurationContract.Uuid(id))throw new RestaurantConfigurationException("qr_identity_invalid",400);
        return Path.Combine(options.Value.DataDirectory,"protected","restaurant-qr",RestaurantQrContract.Hash(Encoding.UTF8.GetBytes(org+":"+store)),id+".protected");
    }
    /// <summary>
    /// The protector's purposes include organization and store, so a file copied into another
    /// store's folder fails to unprotect there.
    /// </summary>
    private IDataProtector Protector(string org,string store)=>protection.CreateProtector("OblaRo.RestaurantQrOriginal.v1",org,store);
    public async Task<RestaurantQrJob?> ReadAsync(string org,string store,string id,CancellationToken ct)
    {
        var p=PathFor(org,store,id);if(!File.Exists(p))return null;
        // Caps the decrypted JSON at 2,000,000 bytes; decryption or JSON failure becomes a 409
        // rather than a null, so a damaged job is not mistaken for an absent one.
        try{return RestaurantCentralConfiguration.ReadExact<RestaurantQrJob>(Encoding.UTF8.GetBytes(Protector(org,store).Unprotect(await File.ReadAllTextAsync(p,ct))),2_000_000);}
        catch(Exception ex) when(ex is CryptographicException || ex is JsonException){throw new RestaurantConfigurationException("qr_original_protected_job_unavailable",409);}
    }
    public async Task<RestaurantQrJob[]> ListAsync(string org,string store,CancellationToken ct)
    {
        // The fixed UUID only passes the id check; just the directory part of the resulting path
        // is used.
        var dir=Path.GetDirectoryName(PathFor(org,store,"11111111-1111-1111-1111-111111111111"))!;if(!Directory.Exists(dir))return[];
        // Takes at most 101 names, so more than 100 jobs is detected without enumerating the whole
        // folder.
        var files=Directory.EnumerateFiles(dir,"*.protected",SearchOption.TopDirectoryOnly).Take(101).ToArray();
        if(files.Length>100)throw new RestaurantConfigurationException("qr_original_job_review_required",409);
        var jobs=new List<RestaurantQrJob>();
        // A file name that is not a UUID fails the whole listing instead of being skipped, and a
        // file deleted between enumeration and read is dropped by the null check.
        foreach(var f in files){var id=Path.GetFileNameWithoutExtension(f);if(!RestaurantConfigurationContract.Uuid(id))throw new RestaurantConfigurationException("qr_original_job_invalid",409);if(await ReadAsync(org,store,id,ct) is{} j)jobs.Add(j);}
        return jobs.ToArray();
    }
    public async Task SaveAsync(string org,string store,RestaurantQrJob job,CancellationToken ct)
    {
        var path=PathFor(org,store,job.Selection.OperationId);Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Saving is idempotent by operation id: an equal job already stored returns without
        // writing, and a different one under the same id is a 409 conflict.
        if(File.Exists(path)){var existing=await ReadAsync(org,store,job.Selection.OperationId,ct);if(existing!=job)throw new RestaurantConfigurationException("qr_original_operation_conflict",409);return;}
        // A random suffix lets concurrent writers each get their own temporary file, which
        // CreateNew would otherwise refuse.
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".pending";
        var bytes=Encoding.UTF8.GetBytes(Protector(org,store).Protect(JsonSerializer.Serialize(job,RestaurantConfigurationContract.Json)));
        // WriteThrough plus Flush(true) pushes the bytes to disk before the rename, so the final
        // name never points at partly written content.
        await using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,4096,FileOptions.WriteThrough)){await file.WriteAsync(bytes,ct);await file.FlushAsync(ct);file.Flush(true);}
        // With overwrite false, the move throws if another save placed the file first, so an
        // existing job is never replaced.
        File.Move(temporary,path,false);
    }
}
public sealed class RestaurantQrPublisher
{
    /// <summary>
    /// Exposes only the operation lookup that the publisher needs, mapped to the QR operation's
    /// Publication; every other storage member throws NotSupportedException.
    /// </summary>
    private sealed class Adapter:IRestaurantConfigurationStorage
    {
        private readonly IRestaurantQrStorage store;public Adapter(IRestaurantQrStorage store){this.store=store;}
        public async Task<RestaurantConfigurationOperation?> OperationAsync(string org,string shop,string id,CancellationToken ct)=>(await store.OperationAsync(org,shop,id,ct))?.Publication;
        public Task<RestaurantConfigurationStorageView> ReadAsync(string o,string s,CancellationToken ct)=>throw new NotSupportedException();
        public Task<RestaurantBaselineObservation> BaselineAsync(string o,string s,RestaurantBaselineReference b,CancellationToken ct)=>throw new NotSupportedException();
        public Task<RestaurantConfigurationOperation> PrepareAsync(string o,string s,string origin,RestaurantDecodedConfiguration d,RestaurantBaselineReference b,CancellationToken ct)=>throw new NotSupportedException();
        public Task<RestaurantConfigurationOperation> CommitPreparedAsync(string o,string s,RestaurantConfigurationOperation op,CancellationToken ct)=>throw new NotSupportedException();
    }
    private readonly RestaurantConfigurationPublisher publisher;
    public RestaurantQrPublisher(FirebirdRestaurantQrStore store,IRestaurantConfigurationOrigin origin,IRestaurantConfigurationConnections connections,IRestaurantConfigurationDiagnostics diagnostics)
    {
        var adapter=new Adapter(store);
        // Delivery targets "STATION" and formats each notification with Notification below; the
        // same adapter and store are shared with the publisher.
        var delivery=new FirebirdRestaurantConfigurationDelivery(adapter,store,origin,connections,"STATION",Notification);
        publisher=new RestaurantConfigurationPublisher(adapter,store,origin,delivery,diagnostics);
    }
    /// <summary>
    /// Validates that SetupId is 1 to 99, that revision and operation id are UUIDs, and that the
    /// hash is 64 lowercase hex before building the tagged text, uppercased; SetupId 7 yields a
    /// WHERE part reading "WHERE ID=7" with invariant digits.
    /// </summary>
    internal static string Notification(RestaurantConfigurationOperation op){if(op.SetupId is<1 or>99||!RestaurantConfigurationContract.Uuid(op.Revision)||!RestaurantConfigurationContract.Uuid(op.Original.OperationId)||!Regex.IsMatch(op.Original.PayloadHash,"^[a-f0-9]{64}$"))throw new RestaurantConfigurationException("qr_notification_invalid",409);return"<QR_REV>"+op.Revision.ToUpperInvariant()+"</QR_REV><QR_PAYLOAD_HASH>"+op.Original.PayloadHash.ToUpperInvariant()+"</QR_PAYLOAD_HASH><QR_OPERATION>"+op.Original.OperationId.ToUpperInvariant()+"</QR_OPERATION><WHERE>WHERE ID="+op.SetupId.ToString(System.Globalization.CultureInfo.InvariantCulture)+"</WHERE>";}
    public Task<RestaurantConfigurationReceipt> RetryAsync(string org,string store,string origin,string id,CancellationToken ct)=>publisher.RetryAsync(org,store,origin,id,ct);
    public Task PumpAsync(string org,string store,CancellationToken ct)=>publisher.PumpAsync(org,store,ct);
}
public static class RestaurantQrRoutes
{
    public static void MapRestaurantQr(this WebApplication app,Func<HttpRequest,string,string,Task<IResult?>> access,Func<Task<IResult?>> primary)
    {
        // Both routes set no-store first, then check caller access, then the primary role, so a
        // blocked request does no service work.
        app.MapGet("/v1/system/restaurant/qr",async(HttpRequest request,string organizationId,string storeId,RestaurantQrService service)=>{
            request.HttpContext.Response.Headers.CacheControl="no-store";
            if(await access(request,organizationId,storeId) is{} blocked)return blocked;
            if(await primary() is{} blockedPrimary)return blockedPrimary;
            return await RestaurantConfigurationRoutes.Guard(request,null,async()=>Results.Ok(await service.ReadAsync(organizationId,storeId,request.HttpContext.RequestAborted)));
        });
        // Each lambda captures its own command, since a foreach variable is fresh in every
        // iteration.
        foreach(var command in new[]{"configure","reconcile","retry-logserver"})
        {
            app.MapPost("/v1/system/restaurant/qr/"+command,async(HttpRequest request,string organizationId,string storeId,RestaurantQrService service,RestaurantQrPublisher publisher)=>{
                request.HttpContext.Response.Headers.CacheControl="no-store";
                if(await access(request,organizationId,storeId) is{} blocked)return blocked;
                if(await primary() is{} blockedPrimary)return blockedPrimary;
                return await RestaurantConfigurationRoutes.Guard(request,null,async()=>{
                    RestaurantConfigurationRoutes.Secure(request);var ct=request.HttpContext.RequestAborted;
                    var origin=request.Headers["X-OblaRo-Restaurant-Origin"].ToString();
                    // The operation id is stored in HttpContext.Items before the call runs, so it
                    // is available even if the save throws.
                    if(command=="configure"){var selection=await RestaurantConfigurationRoutes.Read<RestaurantQrSelection>(request);request.HttpContext.Items["RestaurantOperationId"]=selection.OperationId;return Results.Ok(await service.SaveAsync(organizationId,storeId,origin,selection,ct));}
                    var retry=await RestaurantConfigurationRoutes.Read<RestaurantConfigurationRetry>(request);request.HttpContext.Items["RestaurantOperationId"]=retry.OperationId;
                    if(command=="reconcile")return Results.Ok(await service.ReconcileAsync(organizationId,storeId,origin,retry.OperationId,ct));
                    // Reached only for "retry-logserver", which goes to the publisher rather than
                    // the service.
                    return Results.Ok(await publisher.RetryAsync(organizationId,storeId,origin,retry.OperationId,ct));
                });
            }).RequireRateLimiting("firebird-refresh");
        }
    }
}
public sealed class RestaurantQrPublicationWorker:BackgroundService
{
    private readonly RestaurantQrPublisher publisher;private readonly EdgeDatabase database;private readonly ILogger<RestaurantQrPublicationWorker> logger;
    public RestaurantQrPublicationWorker(RestaurantQrPublisher publisher,EdgeDatabase database,ILogger<RestaurantQrPublicationWorker> logger){this.publisher=publisher;this.database=database;this.logger=logger;}
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // PeriodicTimer's first tick comes after 60 seconds, not at startup; previous holds the
        // exception type last written to the log.
        using var timer=new PeriodicTimer(TimeSpan.FromSeconds(60));string? previous=null;
        while(await timer.WaitForNextTickAsync(stoppingToken))
        {
            // Pumps only when the node is primary with both ids set; any iteration that ends
            // without an exception clears previous, so a later error is logged again.
            try{var configuration=await database.GetSystemNodeConfigurationAsync();if(configuration.Role=="primary"&&string.IsNullOrEmpty(configuration.OrganizationId)is false&&string.IsNullOrEmpty(configuration.StoreId)is false)await publisher.PumpAsync(configuration.OrganizationId!,configuration.StoreId!,stoppingToken);previous=null;}
            catch(OperationCanceledException) when(stoppingToken.IsCancellationRequested){return;}
            catch(Exception error)
            {
                // Skips errors already flagged as recorded and repeats of the last logged type;
                // previous changes only after a successful log write, so a failed write is retried
                // on the next failure.
                if(error.Data["RestaurantPublicationRecorded"] is not true&&previous!=error.GetType().Name)
                    try{await database.WriteLogAsync("Error","RestaurantQrPublication","QR publication unconfirmed: "+error.GetType().Name+". Original operation retained; no station application acknowledged.");previous=error.GetType().Name;}
                    catch(Exception diagnostic){logger.LogError("QR diagnostic persistence unavailable: {Type}. Original work retained; cashier remains independent.",diagnostic.GetType().Name);}
            }
        }
    }
}
