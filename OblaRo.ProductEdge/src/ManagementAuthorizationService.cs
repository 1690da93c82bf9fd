/*
 * Decides whether a bearer token may manage employees, read logs, configure the system or use
 * replica permissions for one organization and store. A token of exactly 64 lowercase hex
 * characters is treated as a local session and checked against EdgeDatabase. Any other token goes
 * to Supabase, unless LocalOnlyMode is set, in which case it is refused. Positive Supabase answers
 * are kept for two minutes in one shared concurrent dictionary, so repeated checks skip the
 * network until their entry expires.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class ManagementAuthorizationService
{
    private readonly EdgeDatabase _database;
    private readonly SupabaseSyncClient _supabase;
    private readonly IOptions<EdgeOptions> _options;
    private readonly ILogger<ManagementAuthorizationService> _logger;
    private readonly ConcurrentDictionary<string, DateTimeOffset> _onlineAuthorizationCache = new();
    /// <summary>
    /// An uppercase hex token does not match, so it is treated as an online token.
    /// </summary>
    private static readonly Regex LocalTokenPattern = new("^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    public ManagementAuthorizationService(
        EdgeDatabase database,
        SupabaseSyncClient supabase,
        IOptions<EdgeOptions> options,
        ILogger<ManagementAuthorizationService> logger)
    {
        _database = database;
        _supabase = supabase;
        _options = options;
        _logger = logger;
    }

    public async Task<bool> CanManageEmployeesAsync(string bearerToken, string organizationId, string storeId, CancellationToken cancellationToken)
    {
        // Organization and store must parse as GUIDs before either path is tried; other input
        // returns false instead of throwing.
        if (string.IsNullOrWhiteSpace(bearerToken)
            || !Guid.TryParse(organizationId, out _)
            || !Guid.TryParse(storeId, out _))
        {
            return false;
        }

        if (LocalTokenPattern.IsMatch(bearerToken))
        {
            var session = await _database.ValidateLocalSessionAsync(bearerToken);
            return HasLocalEmployeeManagementAccess(session, organizationId, storeId);
        }

        if (_options.Value.LocalOnlyMode)
            return false;

        // The key is a lowercase SHA-256 hex digest of token, organization and store joined by
        // newlines, so the raw token is never stored as a key.
        var cacheKey = HashCacheKey(bearerToken, organizationId, storeId);
        if (_onlineAuthorizationCache.TryGetValue(cacheKey, out var expiresAt) && expiresAt > DateTimeOffset.UtcNow)
            return true;

        try
        {
            var authorized = await _supabase.CanManageStoreEmployeesAsync(bearerToken, organizationId, storeId, cancellationToken);
            if (!authorized)
                return false;

            // Only grants are cached; a denial is checked again on every call.
            _onlineAuthorizationCache[cacheKey] = DateTimeOffset.UtcNow.AddMinutes(2);
            RemoveExpiredEntries();
            return true;
        }
        catch (HttpRequestException exception)
        {
            // Network failures are logged and rethrown, so the caller sees an error instead of a
            // denial.
            _logger.LogWarning(exception, "Supabase could not validate a Product Edge management request.");
            throw;
        }
    }

    public async Task<bool> CanReadLogsAsync(string bearerToken, string organizationId, string storeId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(bearerToken))
            return false;

        if (LocalTokenPattern.IsMatch(bearerToken))
        {
            // A local session needs only the management.system_log permission here; organization
            // and store are not compared.
            var session = await _database.ValidateLocalSessionAsync(bearerToken);
            return session is not null &&
                session.Permissions.Contains("management.system_log", StringComparer.Ordinal);
        }

        // Online, log access uses the employee-management check; blank ids stop here, and that
        // method also requires GUIDs.
        if (string.IsNullOrWhiteSpace(organizationId) || string.IsNullOrWhiteSpace(storeId))
            return false;

        return _options.Value.LocalOnlyMode
            ? false
            : await CanManageEmployeesAsync(bearerToken, organizationId, storeId, cancellationToken);
    }

    public async Task<bool> CanConfigureSystemAsync(string bearerToken, string organizationId, string storeId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(bearerToken))
            return false;

        if (LocalTokenPattern.IsMatch(bearerToken))
        {
            // A local session needs matching ids and the occupation "administrator" exactly; its
            // permissions are not consulted.
            var session = await _database.ValidateLocalSessionAsync(bearerToken);
            return session is not null &&
                session.OrganizationId == organizationId &&
                session.StoreId == storeId &&
                session.Occupation == "administrator";
        }

        // Online, configuring the system uses the same answer as employee management.
        return _options.Value.LocalOnlyMode
            ? false
            : await CanManageEmployeesAsync(bearerToken, organizationId, storeId, cancellationToken);
    }

    public async Task<bool> CanAccessReplicaEntityAsync(string bearerToken, string organizationId, string storeId, string permission, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(bearerToken)
            || !Guid.TryParse(organizationId, out _)
            || !Guid.TryParse(storeId, out _)
            || string.IsNullOrWhiteSpace(permission))
        {
            return false;
        }

        if (LocalTokenPattern.IsMatch(bearerToken))
        {
            var session = await _database.ValidateLocalSessionAsync(bearerToken);
            return session is not null &&
                session.OrganizationId == organizationId &&
                session.StoreId == storeId &&
                session.Permissions.Contains(permission, StringComparer.Ordinal);
        }

        if (_options.Value.LocalOnlyMode)
            return false;

        // The permission is a fourth hashed field, so each permission's cached grant is kept apart
        // from the others and from the employee-management entry.
        var cacheKey = HashCacheKey(bearerToken, organizationId, storeId, permission);
        if (_onlineAuthorizationCache.TryGetValue(cacheKey, out var expiresAt) && expiresAt > DateTimeOffset.UtcNow)
            return true;

        // Unlike the employee-management path, an HttpRequestException here propagates without
        // being logged.
        var authorized = await _supabase.HasStorePermissionAsync(bearerToken, organizationId, storeId, permission, cancellationToken);
        if (!authorized)
            return false;

        _onlineAuthorizationCache[cacheKey] = DateTimeOffset.UtcNow.AddMinutes(2);
        RemoveExpiredEntries();
        return true;
    }

    public async Task<bool> CanAccessReplicaEntitiesAsync(string bearerToken, string organizationId, string storeId, IReadOnlyCollection<string> permissions, CancellationToken cancellationToken)
    {
        // Blank names are dropped and duplicates removed by ordinal comparison, so ["a", "a", " "]
        // becomes ["a"]; an empty result is refused rather than treated as granted.
        var requested = permissions.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).ToArray();
        if (string.IsNullOrWhiteSpace(bearerToken)
            || !Guid.TryParse(organizationId, out _)
            || !Guid.TryParse(storeId, out _)
            || requested.Length == 0)
        {
            return false;
        }

        if (LocalTokenPattern.IsMatch(bearerToken))
        {
            var session = await _database.ValidateLocalSessionAsync(bearerToken);
            return session is not null &&
                session.OrganizationId == organizationId &&
                session.StoreId == storeId &&
                requested.All(permission => session.Permissions.Contains(permission, StringComparer.Ordinal));
        }

        if (_options.Value.LocalOnlyMode)
            return false;

        // Each permission goes through the single-permission check and its own cache entry, and
        // the first denial ends the loop before later permissions are queried.
        foreach (var permission in requested)
        {
            if (!await CanAccessReplicaEntityAsync(bearerToken, organizationId, storeId, permission, cancellationToken))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Comparisons are ordinal; a null session, a different organization or store, or a missing
    /// management.employees permission each gives false.
    /// </summary>
    internal static bool HasLocalEmployeeManagementAccess(LocalAuthResult? session, string organizationId, string storeId)
        => session is not null &&
           session.OrganizationId == organizationId &&
           session.StoreId == storeId &&
           session.Permissions.Contains("management.employees", StringComparer.Ordinal);

    private static string HashCacheKey(string token, string organizationId, string storeId)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{token}\n{organizationId}\n{storeId}"))).ToLowerInvariant();

    private static string HashCacheKey(string token, string organizationId, string storeId, string permission)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{token}\n{organizationId}\n{storeId}\n{permission}"))).ToLowerInvariant();

    private void RemoveExpiredEntries()
    {
        // The sweep runs only once the cache holds 256 or more entries; below that, expired
        // entries stay in the dictionary but fail the expiry test on lookup.
        if (_onlineAuthorizationCache.Count < 256)
            return;

        var now = DateTimeOffset.UtcNow;
        // Removing entries while other threads add them is allowed, because ConcurrentDictionary
        // enumeration permits concurrent changes.
        foreach (var entry in _onlineAuthorizationCache.Where(entry => entry.Value <= now))
            _onlineAuthorizationCache.TryRemove(entry.Key, out _);
    }
}
