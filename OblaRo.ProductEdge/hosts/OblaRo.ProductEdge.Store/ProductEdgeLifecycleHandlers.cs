/*
 * Maps the status, pair and revoke endpoints of the Product Edge pairing with Galaxy Market, and
 * each one answers Forbid when isAuthorized rejects the request. Pairing compares the submitted
 * code with the code the host was started with, in constant time. It then saves the new
 * configuration through EdgeConfigurationProvider, rewrites the system node configuration for the
 * paired store, and ensures the loopback administration credentials. Revocation only marks the
 * current configuration as revoked, and only when the organization and store given match it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge;

/// <summary>
/// A null or relative GalaxyMarketBaseUrl keeps the provider's current base URL.
/// </summary>
public sealed record EdgePairingRequest(string OrganizationId, string StoreId, string PairingCode, Uri? GalaxyMarketBaseUrl);

public sealed record EdgeRevocationRequest(string OrganizationId, string StoreId);

/// <summary>
/// The Product Edge lifecycle with Galaxy Market: status, pairing with a store (the pairing code
/// the host was started with must be given), and revocation of the pairing. The group is for
/// signed-in administrators.
/// </summary>
public static class ProductEdgeLifecycleHandlers
{
    /// <summary>
    /// loaded and configuration are captured when the routes are mapped and only feed
    /// pairedAtStartup. error is only reported while the provider has no configuration.
    /// </summary>
    public static void Map(RouteGroupBuilder group, EdgeConfigurationLoadResult loaded, EdgeConfiguration? configuration, RuntimeOptions runtime, string? error, Func<HttpRequest, bool> isAuthorized, JsonSerializerOptions json)
    {
        // Every status request reads the provider's current configuration, so a pairing or
        // revocation shows up without restarting the host.
        group.MapGet("/status", (HttpRequest request, EdgeConfigurationProvider provider) => !isAuthorized(request)
            ? Microsoft.AspNetCore.Http.Results.Forbid()
            : Microsoft.AspNetCore.Http.Results.Json(new
            {
                paired = provider.Configuration is not null,
                revoked = provider.Configuration?.Revoked == true,
                organizationId = provider.Configuration?.OrganizationId,
                storeId = provider.Configuration?.StoreId,
                galaxyMarketBaseUrl = provider.GalaxyMarketBaseUrl,
                pairedAtStartup = loaded.Configuration is not null && configuration is not null,
                error = provider.Configuration is null ? error : null
            }, json));

        group.MapPost("/pair", async (HttpRequest request, EdgePairingRequest input, EdgeConfigurationProvider provider, EdgeDatabase database) =>
        {
            if (!isAuthorized(request))
                return Microsoft.AspNetCore.Http.Results.Forbid();
            // A host started without a pairing code, or with an empty one, refuses every pairing
            // with 409.
            if (string.IsNullOrEmpty(runtime.GalaxyMarketPairingCode))
                return Microsoft.AspNetCore.Http.Results.Problem("Start the store host with --pairing-code to pair it.", statusCode: StatusCodes.Status409Conflict, title: "Pairing is not open");
            // FixedTimeEquals compares the UTF-8 bytes and returns false when the lengths differ.
            // A null submitted code is compared as an empty string, which cannot match the
            // non-empty runtime code.
            if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(input.PairingCode ?? ""), Encoding.UTF8.GetBytes(runtime.GalaxyMarketPairingCode)))
                return Microsoft.AspNetCore.Http.Results.Problem("The pairing code does not match.", statusCode: StatusCodes.Status403Forbidden, title: "Pairing refused");
            // The organization and store IDs pass through NormalizeRequired, and the current UTC
            // time is recorded with them.
            var paired = new EdgeConfiguration(
                input.GalaxyMarketBaseUrl is { IsAbsoluteUri: true } url ? url : provider.GalaxyMarketBaseUrl,
                FirebirdAdministrationService.NormalizeRequired(input.OrganizationId, "organizationId"),
                FirebirdAdministrationService.NormalizeRequired(input.StoreId, "storeId"),
                DateTimeOffset.UtcNow);
            // The new configuration is saved before the node configuration is written, so a
            // failure in the steps below leaves this update in place.
            await provider.UpdateAsync(paired, request.HttpContext.RequestAborted);
            // SyncWorker and GalaxyMarketConnector read the store from the node's configuration,
            // where P1's and P5's setup record it; a store name kept there belongs to that store only.
            var node = await database.GetSystemNodeConfigurationAsync();
            // For example, if the node holds store S1 and the pairing is for S2, the stored store
            // name and code are cleared. Workstation name, role and discovery setting are always
            // kept.
            var sameStore = node.StoreId == paired.StoreId;
            await database.SaveSystemNodeConfigurationAsync(new SystemNodeConfigurationWrite(node.WorkstationName, node.Role, node.DiscoveryEnabled,
                sameStore ? node.StoreName : null, sameStore ? node.StoreCode : null), paired.OrganizationId, paired.StoreId);
            await LoopbackAdministrationCredentialStore.EnsureAsync(paired, runtime.DataDirectory, request.HttpContext.RequestAborted);
            return Microsoft.AspNetCore.Http.Results.Json(paired, json);
        });

        group.MapPost("/revoke", async (HttpRequest request, EdgeRevocationRequest input, EdgeConfigurationProvider provider) =>
        {
            if (!isAuthorized(request))
                return Microsoft.AspNetCore.Http.Results.Forbid();
            var current = provider.Configuration;
            // The input IDs are normalised before the comparison. An unpaired host and a different
            // organization or store both answer 404.
            if (current is null
                || current.OrganizationId != FirebirdAdministrationService.NormalizeRequired(input.OrganizationId, "organizationId")
                || current.StoreId != FirebirdAdministrationService.NormalizeRequired(input.StoreId, "storeId"))
                return Microsoft.AspNetCore.Http.Results.NotFound();
            await provider.UpdateAsync(current with { Revoked = true }, request.HttpContext.RequestAborted);
            // The response is the provider's configuration read after the update, not the local
            // value built with `with`.
            return Microsoft.AspNetCore.Http.Results.Json(provider.Configuration, json);
        });
    }
}
