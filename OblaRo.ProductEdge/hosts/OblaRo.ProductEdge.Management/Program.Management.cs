using System.Net;
using OblaRo.ProductEdge;

public partial class Program
{
    /// <summary>
    /// The caller's bearer token must carry the permission for exactly this store: a local Store
    /// User session, or online the cloud's answer (see ManagementAuthorizationService).
    /// </summary>
    internal static async Task<IResult?> AdminAccessAsync(HttpRequest request, string? organizationId, string? storeId, string permission)
    {
        if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(storeId))
            return Results.BadRequest(new { error = "Choose the organization and store." });
        var token = OblaRo.ProductEdge.Program.BearerToken(request);
        if (token.Length == 0)
            return Results.Json(new { Message = "Product Edge authentication is required." }, statusCode: StatusCodes.Status401Unauthorized);
        var services = request.HttpContext.RequestServices;
        try
        {
            return await services.GetRequiredService<ManagementAuthorizationService>().CanAccessReplicaEntityAsync(token, organizationId, storeId, permission, request.HttpContext.RequestAborted)
                ? null
                : Results.Json(new { Message = "This store permission is not allowed." }, statusCode: StatusCodes.Status403Forbidden);
        }
        catch (HttpRequestException exception)
        {
            await services.GetRequiredService<EdgeDatabase>().WriteLogAsync("error", "authorization", exception.Message, null);
            return Results.Json(new { Message = "Online authorization is temporarily unavailable. Use an authorized local Store User while offline." }, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// A setup write is taken only from this computer (twin: Program.cs LocalEdgeAdministratorRequired),
    /// and then with the store permission for the store the query names.
    /// </summary>
    internal static async Task<IResult?> AdminWriteAccessAsync(HttpContext context, HttpRequest request, string permission, CancellationToken cancellationToken)
    {
        var remote = context.Connection.RemoteIpAddress;
        if (remote?.IsIPv4MappedToIPv6 == true) remote = remote.MapToIPv4();
        if (remote is null || !IPAddress.IsLoopback(remote))
            return Results.Json(new { error = "This Product Edge setup action is available only from this computer." }, statusCode: StatusCodes.Status403Forbidden);
        cancellationToken.ThrowIfCancellationRequested();
        return await AdminAccessAsync(request, request.Query["organizationId"], request.Query["storeId"], permission);
    }

    /// <summary>
    /// Receiving and vendor returns each have their own permission; any other kind has none (P1's
    /// twin decides).
    /// </summary>
    internal static string? StockPermission(string kind) => OblaRo.ProductEdge.Program.FolioInvoiceActionForKind(kind);

    private static string? NormalizeDocumentKind(string kind) => kind.Trim().ToLowerInvariant() is "receiving" or "return" ? kind.Trim().ToLowerInvariant() : null;

    private static async Task<IResult?> AuthorizeAndEnforceEndpointAsync(HttpRequest request, string organizationId, string storeId, string kind)
        => await AdminAccessAsync(request, organizationId, storeId, StockPermission(kind)!)
            ?? await UpcMasterDeniedAsync(request.HttpContext.RequestServices);

    /// <summary>
    /// Item prices may be changed through a receiving only with the item maintenance permission.
    /// </summary>
    private static async Task<IResult?> RejectReceivingPriceChangesWithoutPermissionAsync(HttpRequest request, string organizationId, string storeId, FirebirdStockDocument input)
        => input.UpdateItemPrices ? await AdminAccessAsync(request, organizationId, storeId, "inventory.items") : null;

    /// <summary>
    /// Purchasing, receiving and the scanner and invoice setup work on the store's item master, which
    /// only the primary Product Edge node keeps (twin: Program.ServerMain.cs AllowLocalFirebirdSetupAsync).
    /// </summary>
    internal static async Task<IResult?> UpcMasterDeniedAsync(IServiceProvider services)
        => (await services.GetRequiredService<EdgeDatabase>().GetSystemNodeConfigurationAsync()).Role == ProductEdgeRoles.Primary
            ? null : Results.Json(new { Message = "Purchasing and store setup are available only on the primary Product Edge node." }, statusCode: StatusCodes.Status409Conflict);

    internal static bool ManagementPath(PathString path) => path.StartsWithSegments("/management");

    internal static bool IsLoopbackUrl(string? url)
        => Uri.TryCreate(url?.Replace("*", "0.0.0.0"), UriKind.Absolute, out var uri) && (uri.IsLoopback || IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address));

    /// <summary>
    /// This installation's activation against this machine: the record's device against the
    /// local hardware identity.
    /// </summary>
    internal static ManagementHardwareStatus HardwareStatus(LicenseStore store, RuntimeConfiguration runtime)
    {
        var identity = new LocalIdentity(runtime);
        var license = store.Evaluate();
        var status = !identity.HardwareGuidAvailable ? "unknown_hardware" : license.Record is null ? "not_activated" : license.Record.DeviceId == identity.DeviceId ? "matched" : "mismatch";
        return new(status, identity.InstanceId, identity.DeviceId, identity.HardwareGuidAvailable);
    }

    /// <summary>
    /// The SHA-256 thumbprint of the management HTTPS certificate (runtime.ManagementCertificatePath),
    /// or null when the management pages are served without one.
    /// </summary>
    internal static async Task<string?> ManagementTlsCertificateFingerprint(CancellationToken cancellationToken)
    {
        var path = RuntimeConfiguration.Load().ManagementCertificatePath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        using var certificate = System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(await File.ReadAllBytesAsync(path, cancellationToken));
        return certificate.GetCertHashString(System.Security.Cryptography.HashAlgorithmName.SHA256);
    }

    /// <summary>
    /// Thumbprints an update must not have been prepared under, one a line in
    /// runtime.BlockedCertificatesPath.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> ManagementTlsBlockedCertificateFingerprints(CancellationToken cancellationToken)
    {
        var path = RuntimeConfiguration.Load().BlockedCertificatesPath;
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return [];
        return (await File.ReadAllLinesAsync(path, cancellationToken)).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
    }
}
