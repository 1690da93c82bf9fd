/*
 * Serves Android device provisioning over HTTPS and keeps per-store barcode scanner settings
 * encrypted. AddAndroidProvisioning registers the services and one rate-limit policy, and
 * MapAndroidProvisioning maps four endpoints that each run inside GuardAsync. Administrator
 * endpoints authorize a bearer session against the node's configuration, while device endpoints
 * require a mutual-TLS client certificate whose SHA-256 hash is passed on to the service.
 * AndroidProvisioningSource builds a configuration snapshot from PELRAVEL.DAT, the connection
 * profile, the station and an optional payment server, checking scope before and after.
 * BarcodeScannerSettings serializes its settings to JSON and protects them before storage.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using DriveInfo = System.IO.DriveInfo;
using DriveType = System.IO.DriveType;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Connections.Features;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using ExcelDataReader;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using JsonStringEnumConverter = System.Text.Json.Serialization.JsonStringEnumConverter;

namespace OblaRo.ProductEdge;
public static class AndroidProvisioningRoutes
{
    public static IServiceCollection AddAndroidProvisioning(this IServiceCollection services, AndroidProvisioningOptions options)
    {
        // The options are registered before the Enabled check, so they resolve even when
        // provisioning is off; everything else is added only when enabled.
        services.AddSingleton(options);
        if (!options.Enabled) return services;
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<IAndroidProvisioningSource,AndroidProvisioningSource>();
        services.AddSingleton<AndroidDeviceProvisioning>();
        // A fixed window of 30 requests per minute, shared by every caller of the four endpoints
        // through this policy name; QueueLimit 0 rejects excess requests at once instead of
        // queueing them.
        services.AddRateLimiter(limits => limits.AddFixedWindowLimiter("android-provisioning",rule =>
        {
            rule.PermitLimit=30;
            rule.Window=TimeSpan.FromMinutes(1);
            rule.QueueLimit=0;
        }));
        return services;
    }

    public static void MapAndroidProvisioning(this WebApplication app,AndroidProvisioningOptions options)
    {
        // This must mirror the Enabled check in AddAndroidProvisioning, because
        // AndroidDeviceProvisioning is only registered when enabled.
        if(!options.Enabled) return;
        // The enrollment id is GuardAsync's operation id, so it appears in the error log and in
        // any error body.
        app.MapPost("/v1/system/android-devices/enrollment-grants",async(HttpContext context,AndroidEnrollmentApproval input,AndroidDeviceProvisioning service,EdgeDatabase db)=>await GuardAsync(context,db,input.EnrollmentId,async()=>
        {
            var actor=await RequireAdministratorAsync(context,db,input.OrganizationId,input.StoreId);
            var receipt=await service.ApproveAsync(actor,input,context.RequestAborted);
            return Results.Ok(receipt);
        })).RequireRateLimiting("android-provisioning");
        // Device redemption takes no bearer session; the caller is identified only by its client
        // certificate hash.
        app.MapPost("/v1/android-devices/enroll",async(HttpContext context,AndroidEnrollmentRedeem input,AndroidDeviceProvisioning service,EdgeDatabase db)=>await GuardAsync(context,db,input.EnrollmentId,async()=>
        {
            var configuration=await service.RedeemAsync(
                input.EnrollmentId,
                await RequireNativeCertificateAsync(context),
                context.RequestAborted);
            return Results.Ok(configuration);
        })).RequireRateLimiting("android-provisioning");
        // enrollmentId is bound from the query string.
        app.MapGet("/v1/android-devices/configuration",async(HttpContext context,Guid enrollmentId,AndroidDeviceProvisioning service,EdgeDatabase db)=>await GuardAsync(context,db,enrollmentId,async()=>
        {
            var configuration=await service.ConfigurationAsync(
                enrollmentId,
                await RequireNativeCertificateAsync(context),
                context.RequestAborted);
            return Results.Ok(configuration);
        })).RequireRateLimiting("android-provisioning");
        // The route constraint rejects non-GUID ids before the handler runs; the device id becomes
        // the operation id.
        app.MapPost("/v1/system/android-devices/{deviceId:guid}/revoke",async(HttpContext context,Guid deviceId,AndroidDeviceRevoke input,AndroidDeviceProvisioning service,EdgeDatabase db)=>await GuardAsync(context,db,deviceId,async()=>
        {
            var actor=await RequireAdministratorAsync(context,db,input.OrganizationId,input.StoreId);
            await service.RevokeAsync(actor,deviceId,input,context.RequestAborted);
            return Results.NoContent();
        })).RequireRateLimiting("android-provisioning");
    }

    internal static async Task<AndroidProvisioningActor> RequireAdministratorAsync(HttpContext context,EdgeDatabase database,Guid org,Guid store)
    {
        // Plain HTTP is refused with 403 before the Authorization header is read.
        if(!context.Request.IsHttps) throw AndroidDeviceProvisioning.Fail("https_required",403);
        var header=context.Request.Headers.Authorization.ToString();
        // Skips the 7 characters of "Bearer "; a missing or differently prefixed header yields an
        // empty token, which AuthorizeAdministrator then sees through the session result.
        var token=header.StartsWith("Bearer ",StringComparison.OrdinalIgnoreCase) ? header[7..].Trim() : "";
        var session=await database.ValidateLocalSessionAsync(token);
        var node=await database.GetSystemNodeConfigurationAsync();
        return AuthorizeAdministrator(session,node,org,store);
    }

    internal static AndroidProvisioningActor AuthorizeAdministrator(LocalAuthResult? session,SystemNodeConfiguration node,Guid org,Guid store)
    {
        // Every failed condition gives the same code, so the response does not reveal which check
        // failed. Ids are compared as strings against Guid.ToString(), so stored ids must use the
        // lowercase hyphenated form to match.
        if(session is null || session.Occupation!="administrator" || !session.StoreAccessEnabled || session.OrganizationId!=org.ToString() || session.StoreId!=store.ToString()
            || node.Role!="primary" || node.OrganizationId!=org.ToString() || node.StoreId!=store.ToString()
            || !session.Permissions.Contains("management.stations",StringComparer.Ordinal))
            throw AndroidDeviceProvisioning.Fail("administrator_scope_denied",403);
        // Lacking the server payment permission does not deny access; it is only recorded on the
        // actor.
        return new(session.EmployeeId,org,store,session.Permissions.Contains("management.server_payment",StringComparer.Ordinal));
    }

    internal static async Task<string> RequireNativeCertificateAsync(HttpContext context)
    {
        var tls=context.Features.Get<ITlsHandshakeFeature>();
        // Requires HTTPS negotiated as TLS 1.2 or 1.3, and refuses any request carrying an Origin
        // header, all with 401.
        if(!context.Request.IsHttps || tls?.Protocol is not (System.Security.Authentication.SslProtocols.Tls12 or System.Security.Authentication.SslProtocols.Tls13) || context.Request.Headers.ContainsKey("Origin"))
            throw AndroidDeviceProvisioning.Fail("native_mutual_tls_required",401);
        var certificate=await context.Connection.GetClientCertificateAsync(context.RequestAborted);
        if(certificate is null || !HasClientAuthenticationUsage(certificate)) throw AndroidDeviceProvisioning.Fail("native_client_certificate_required",401);
        // The chain checks revocation online for every certificate except the root, downloads no
        // missing intermediates, waits at most 2 seconds per revocation lookup and must be valid
        // for client authentication.
        using var chain=new X509Chain();
        chain.ChainPolicy.RevocationMode=X509RevocationMode.Online;
        chain.ChainPolicy.RevocationFlag=X509RevocationFlag.ExcludeRoot;
        chain.ChainPolicy.DisableCertificateDownloads=true;
        chain.ChainPolicy.UrlRetrievalTimeout=TimeSpan.FromSeconds(2);
        chain.ChainPolicy.ApplicationPolicy.Add(new("1.3.6.1.5.5.7.3.2"));
        // With online revocation and default verification flags, an unreachable revocation source
        // also makes Build fail, giving 401.
        if(!chain.Build(certificate)) throw AndroidDeviceProvisioning.Fail("native_client_certificate_untrusted",401);
        // The result is the 64-character uppercase hex SHA-256 hash of the certificate.
        return certificate.GetCertHashString(HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// A certificate with no enhanced key usage extension fails here, since the client
    /// authentication OID must be listed explicitly.
    /// </summary>
    internal static bool HasClientAuthenticationUsage(System.Security.Cryptography.X509Certificates.X509Certificate2 certificate)
    {
        // The native Android client credential must not be a CA and must carry client authentication usage.
        return !certificate.Extensions.OfType<System.Security.Cryptography.X509Certificates.X509BasicConstraintsExtension>().Any(x=>x.CertificateAuthority)
            && certificate.Extensions.OfType<System.Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension>()
                .Any(x=>x.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(oid=>oid.Value=="1.3.6.1.5.5.7.3.2"));
    }

    private static async Task<IResult> GuardAsync(HttpContext context,EdgeDatabase database,Guid operationId,Func<Task<IResult>> action)
    {
        // Set before the action runs so that error responses are not cached either.
        context.Response.Headers.CacheControl="no-store";
        context.Response.Headers.Pragma="no-cache";
        try
        {
            return await action();
        }
        catch(OperationCanceledException) when(context.RequestAborted.IsCancellationRequested){throw;}
        catch(Exception exception)
        {
            var domain=exception as AndroidProvisioningException;
            // Exceptions other than AndroidProvisioningException get a generic code and 503, and
            // only the exception type name is logged, never its message.
            var code=domain?.Code??"android_provisioning_unavailable";
            try{await database.WriteLogAsync("Error","AndroidProvisioning",code+": "+exception.GetType().Name,operationId.ToString());}
            catch{return Results.Json(new{error="android_audit_unavailable",operationId},statusCode:503);}
            return Results.Json(new{error=code,operationId},statusCode:domain?.StatusCode??503);
        }
    }
}

/// <summary>
/// Builds the configuration snapshot for an approval, failing with domain codes when scope,
/// station, payment server or destinations do not fit.
/// </summary>
public sealed class AndroidProvisioningSource(
    EdgeDatabase database,FirebirdConnectionProfileStore profiles,LegacyPelravelDatParser parser,
    FirebirdStationService stations,FirebirdPaymentServerService paymentServers):IAndroidProvisioningSource
{
    public async Task ValidateScopeAsync(Guid organizationId,Guid storeId,CancellationToken ct)
    {
        var node=await database.GetSystemNodeConfigurationAsync();
        // The node must be the primary and configured for exactly the requested organization and
        // store.
        if(node.Role!="primary" || node.OrganizationId!=organizationId.ToString() || node.StoreId!=storeId.ToString())
            throw AndroidDeviceProvisioning.Fail("server_scope_mismatch",403);
    }

    public async Task<AndroidConfigurationSnapshot> ReadAsync(AndroidEnrollmentApproval input,CancellationToken ct)
    {
        await ValidateScopeAsync(input.OrganizationId,input.StoreId,ct);
        var org=input.OrganizationId.ToString();
        var store=input.StoreId.ToString();
        var configuredPath=await profiles.ReadPelravelDatPathAsync(ct);
        // Falls back to this fixed path when no PELRAVEL.DAT path is configured.
        var path=configuredPath ?? @"C:\OblaRo\PELRAVEL.DAT";
        var pelravel=await parser.ParseAsync(path,ct);
        var profile=await profiles.RequireAsync(org,store,ct);
        if(profile.OrganizationId!=org || profile.StoreId!=store) throw AndroidDeviceProvisioning.Fail("profile_scope_mismatch",403);
        var configuredStations=await stations.ReadAsync(org,store,ct);
        // SingleOrDefault throws on duplicate station ids, which GuardAsync reports as a generic
        // 503.
        var station=configuredStations.SingleOrDefault(x=>x.Id==input.StationId) ?? throw AndroidDeviceProvisioning.Fail("station_not_found",409);
        string? appId=null;
        // Payment settings are only resolved when a payment server is requested; the station must
        // have payment enabled with Processor 2, and the server must be of type 6.
        if(input.PaymentServerId is not null)
        {
            if(station.DisablePayment||station.Processor!=2) throw AndroidDeviceProvisioning.Fail("station_codepay_not_enabled",409);
            var servers=await paymentServers.ReadAsync(org,store,ct);
            var server=servers.SingleOrDefault(x=>x.Id==input.PaymentServerId && x.TypeServer==6) ?? throw AndroidDeviceProvisioning.Fail("codepay_server_not_found",409);
            appId=server.CodePayAppId;
        }
        var main=Reachable(new(profile.Host,profile.Port,profile.Database),input.ApprovedReachableServerHost);
        // STATUS is trimmed and compared ignoring case, so " offline " with a non-blank RDBSALE
        // selects RDBSALE; otherwise DBSALE is used.
        var offlineServerEdgeMode=string.Equals(pelravel.STATUS?.Trim(),"OFFLINE",StringComparison.OrdinalIgnoreCase);
        var saleValue=offlineServerEdgeMode && !string.IsNullOrWhiteSpace(pelravel.RDBSALE)?pelravel.RDBSALE!:pelravel.DBSALE;
        if(string.IsNullOrWhiteSpace(saleValue))throw AndroidDeviceProvisioning.Fail("sales_destination_missing",409);
        // A sale value that does not parse as a server path keeps the profile's host and port and
        // resolves only the database.
        var saleAddress=LegacyFirebirdServerPath.TryParse(saleValue,null) ?? new LegacyFirebirdServerAddress(profile.Host,profile.Port,FirebirdPurchaseService.ResolveSalesDatabaseValue(profile.Mode,path,pelravel.Tags));
        var saleDestination=Reachable(saleAddress,input.ApprovedReachableServerHost);
        // No log destination is produced when LOGSERVER is blank.
        var logDestination=string.IsNullOrWhiteSpace(pelravel.LOGSERVER)?null:Reachable(LegacyLogServerWriter.ResolveLogServer(pelravel,profile),input.ApprovedReachableServerHost);
        // The file is parsed again and its checksum compared, so a PELRAVEL.DAT edited while this
        // method ran gives 409 and the approval must be retried.
        var currentChecksum=(await parser.ParseAsync(path,ct)).Checksum;
        if(currentChecksum!=pelravel.Checksum) throw AndroidDeviceProvisioning.Fail("server_configuration_changed_retry_review",409);
        // Scope is checked again so a node reconfigured during the read cannot pass.
        await ValidateScopeAsync(input.OrganizationId,input.StoreId,ct);
        return new(input.OrganizationId,input.StoreId,input.StationId,pelravel.Checksum,main,saleDestination,logDestination,
            input.PaymentServerId,appId,LegacyLogServerWriter.IsEnabled(pelravel));
    }

    internal static AndroidDatabaseDestination Reachable(LegacyFirebirdServerAddress address,string? approvedHost)
    {
        var host=address.Host;
        if(IsLocal(host))
        {
            if(string.IsNullOrWhiteSpace(approvedHost) || IsLocal(approvedHost))throw AndroidDeviceProvisioning.Fail("android_reachable_host_requires_administrator_review",409);
            host=approvedHost.Trim();
        }
        if(Uri.CheckHostName(host)==UriHostNameType.Unknown || host.Any(char.IsControl))throw AndroidDeviceProvisioning.Fail("invalid_server_host",400);
        return new(host,address.Port,address.Database);
    }

    private static bool IsLocal(string host)=>host.Trim().Equals("localhost",StringComparison.OrdinalIgnoreCase)||(IPAddress.TryParse(host,out var ip)&&(IPAddress.IsLoopback(ip)||ip.Equals(IPAddress.Any)||ip.Equals(IPAddress.IPv6Any)));
}
/// <summary>
/// Stores the scanner settings already encrypted, like the UPC credentials, in their own column.
/// </summary>
public interface IBarcodeScannerStorage : IUpcCredentialStorage { }
/// <summary>
/// Overrides only the storage column name, BARCODE_SCANNER.
/// </summary>
public sealed class FirebirdBarcodeScannerStorage(FirebirdConnectionProfileStore profiles,IOptions<EdgeOptions> options):FirebirdUpcSettings(profiles,options),IBarcodeScannerStorage
{
    protected override string Column=>"BARCODE_SCANNER";
}

public sealed record BarcodeScannerWrite(string Provider,string? LicenseKey)
{
    /// <summary>
    /// Overriding the record's generated ToString keeps the license key out of logs and messages.
    /// </summary>
    public override string ToString()=>"Barcode scanner settings: "+Provider+" (license redacted)";
}
public sealed record BarcodeScannerConfiguration(string Provider,string? LicenseKey)
{
    public override string ToString()=>"Barcode scanner: "+Provider+" (license redacted)";
}
public sealed class BarcodeScannerSettings(IBarcodeScannerStorage storage,IDataProtectionProvider protection)
{
    /// <summary>
    /// Payloads protected under another purpose string cannot be unprotected by this protector and
    /// fail as CryptographicException.
    /// </summary>
    private readonly Microsoft.AspNetCore.DataProtection.IDataProtector protector=protection.CreateProtector("OblaRo.BarcodeScanner.v1");

    /// <summary>
    /// The STRICH scanner script shipped with the program; a missing one is an IOException.
    /// </summary>
    public static string BundlePath()
    {
        var path=Path.Combine(AppContext.BaseDirectory,"wwwroot","management","scanner","strich","bundle.js");
        return File.Exists(path)?path:throw new FileNotFoundException("The bundled STRICH scanner script is missing.",path);
    }

    public async Task<BarcodeScannerConfiguration> ReadAsync(string org,string store,CancellationToken ct)
    {
        var encrypted=await storage.ReadAsync(org,store,ct);
        // With nothing stored, ZXing without a license is the default.
        if(string.IsNullOrWhiteSpace(encrypted))return new("zxing",null);
        try
        {
            // A stored JSON null becomes InvalidOperationException here, which the catch filter
            // lets through unchanged.
            return JsonSerializer.Deserialize<BarcodeScannerConfiguration>(protector.Unprotect(encrypted))
                ?? throw new InvalidOperationException("Scanner settings are empty.");
        }
        catch(Exception ex) when(ex is JsonException or System.Security.Cryptography.CryptographicException)
        {
            // Decryption or JSON failures, such as from keys that do not match this server, become
            // one user-facing message.
            throw new InvalidOperationException("Scanner settings cannot be opened on this server. Save the license again in Setup.");
        }
    }

    public async Task SaveAsync(string org,string store,BarcodeScannerWrite input,CancellationToken ct)
    {
        // The provider match is exact and case-sensitive.
        if(input.Provider is not("zxing" or "strich")) throw new InvalidOperationException("Choose ZXing or STRICH.");
        // The current settings are read first, so stored settings that cannot be opened make this
        // method throw before anything is written.
        var current=await ReadAsync(org,store,ct);
        // A blank license keeps the stored one, so switching to ZXing keeps an existing STRICH
        // license and a blank value never clears it.
        var key=string.IsNullOrWhiteSpace(input.LicenseKey)?current.LicenseKey:input.LicenseKey.Trim();
        // Keys longer than 16384 characters or containing control characters are rejected.
        if(key?.Length>16384 || key?.Any(char.IsControl)==true) throw new InvalidOperationException("Invalid STRICH license format.");
        if(input.Provider=="strich" && string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Enter a STRICH license before selecting STRICH.");
        // The provider and key are serialized together and protected as one value.
        await storage.SaveAsync(org,store,protector.Protect(JsonSerializer.Serialize(new BarcodeScannerConfiguration(input.Provider,key))),ct);
    }
}
