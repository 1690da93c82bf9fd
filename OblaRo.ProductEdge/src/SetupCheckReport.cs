namespace OblaRo.ProductEdge;

/// <summary>
/// The setup self-check for monitors and the installer: this node's role and store, whether the
/// Firebird profile is saved for the store and whether first-time setup is complete. Ready when
/// all three hold.
/// </summary>
public sealed record SetupCheckReport(
    string Service,
    string Version,
    string Role,
    bool StoreMatches,
    bool FirebirdConfigured,
    bool SetupCompleted,
    bool Ready)
{
    public static async Task<SetupCheckReport> CreateAsync(
        string organizationId,
        string storeId,
        EdgeDatabase database,
        FirebirdConnectionProfileStore firebirdProfiles,
        string version,
        CancellationToken cancellationToken)
    {
        var node = await database.GetSystemNodeConfigurationAsync();
        var storeMatches = string.Equals(node.OrganizationId, organizationId, StringComparison.OrdinalIgnoreCase)
            && string.Equals(node.StoreId, storeId, StringComparison.OrdinalIgnoreCase);
        var firebird = await firebirdProfiles.ReadViewAsync(organizationId, storeId, cancellationToken);
        var completed = await database.IsInitialSystemSetupCompletedAsync();
        return new("OblaRo.ProductEdge", version, node.Role, storeMatches, firebird is not null, completed,
            storeMatches && firebird is not null && completed);
    }
}
