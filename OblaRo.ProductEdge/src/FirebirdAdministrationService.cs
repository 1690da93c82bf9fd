using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// A refusal with the HTTP status and title the caller should answer with.
/// </summary>
public sealed class FirebirdAdministrationException(int statusCode, string responseTitle, string message) : Exception(message)
{
    public int StatusCode { get; } = statusCode;

    public string ResponseTitle { get; } = responseTitle;
}

public sealed record FirebirdAdministrationPreparation(
    string OrganizationId,
    string StoreId,
    bool ConnectionConfigured,
    string? Host,
    string? Database,
    bool WriteBackEnabled,
    bool ReadyForAdministration,
    IReadOnlyList<string> RemainingSteps);

/// <summary>
/// Tells what a store still needs before its Firebird database can be administered from here.
/// </summary>
public sealed class FirebirdAdministrationService(FirebirdConnectionProfileStore profiles)
{
    /// <summary>
    /// Store and organization ids are GUIDs; they come back in one lowercase form so that two
    /// spellings of one id compare equal.
    /// </summary>
    public static string NormalizeRequired(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new FirebirdAdministrationException(StatusCodes.Status400BadRequest, "Store required", $"{name} is required.");
        return Guid.TryParse(value.Trim(), out var id)
            ? id.ToString("D")
            : throw new FirebirdAdministrationException(StatusCodes.Status400BadRequest, "Store required", $"{name} must be a store id.");
    }

    public FirebirdAdministrationPreparation Inspect(string organizationId, string storeId)
    {
        var organization = NormalizeRequired(organizationId, "organizationId");
        var store = NormalizeRequired(storeId, "storeId");
        // The saved profile is a small local file, so it is read in place.
        var profile = profiles.ReadViewAsync(organization, store).GetAwaiter().GetResult();
        List<string> steps = [];
        if (profile is null)
            steps.Add("Save and test the store's Firebird connection.");
        else if (!profile.PasswordConfigured)
            steps.Add("Enter the Firebird password of the store's connection.");
        if (profile is { WriteBackEnabled: false })
            steps.Add("Allow changes to be written back to Firebird for this store.");
        return new(organization, store, profile is not null, profile?.Host, profile?.Database, profile?.WriteBackEnabled == true, steps.Count == 0, steps);
    }
}

/// <summary>
/// Tests a store's Firebird connection and remembers the outcome, so the store can later be
/// described without opening Firebird.
/// </summary>
public sealed class FirebirdStoreDiagnosticsService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options, StoreConnectionStatus status)
{
    public StoreConnectionState Describe(string organizationId, string storeId)
        => status.Find(FirebirdAdministrationService.NormalizeRequired(organizationId, "organizationId"), FirebirdAdministrationService.NormalizeRequired(storeId, "storeId"))
            ?? new(organizationId, storeId, false, "The store's Firebird connection has not been tested since the service started.", DateTimeOffset.MinValue);

    public async Task<StoreConnectionState> Test(string organizationId, string storeId)
    {
        var organization = FirebirdAdministrationService.NormalizeRequired(organizationId, "organizationId");
        var store = FirebirdAdministrationService.NormalizeRequired(storeId, "storeId");
        try
        {
            var profile = await profiles.RequireAsync(organization, store);
            await using var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, options.Value).ConnectionString);
            await connection.OpenAsync();
            await using var command = new FbCommand("SELECT rdb$get_context('SYSTEM', 'ENGINE_VERSION') FROM RDB$DATABASE", connection);
            var version = Convert.ToString(await command.ExecuteScalarAsync());
            var state = new StoreConnectionState(organization, store, true, $"Connected to Firebird {version} at {profile.Host}.", DateTimeOffset.UtcNow);
            status.Record(state);
            return state;
        }
        catch (Exception exception) when (exception is FbException or InvalidOperationException)
        {
            status.Record(new(organization, store, false, exception.Message, DateTimeOffset.UtcNow));
            throw;
        }
    }
}
