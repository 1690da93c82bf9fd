using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Saves a Firebird connection profile only after a connection with it opens and answers. A
/// missing password is tested with the one already stored for the store, as the save keeps it.
/// </summary>
public sealed class FirebirdConnectionProfileService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
{
    public async Task<FirebirdConnectionProfileView> TestAndSaveAsync(
        FirebirdConnectionProfileWrite input,
        string organizationId,
        string storeId,
        CancellationToken cancellationToken)
    {
        var password = input.Password ?? (await profiles.RequireSavedAsync(organizationId, storeId, cancellationToken)).Password;
        var profile = new ProtectedFirebirdConnectionProfile(
            input.Mode, input.Database, input.Host, input.Port, input.User, password, input.Charset,
            organizationId, storeId, DateTimeOffset.UtcNow);
        await using (var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, options.Value).ConnectionString))
        {
            await connection.OpenAsync(cancellationToken);
            await using var command = new FbCommand("SELECT 1 FROM RDB$DATABASE", connection);
            await command.ExecuteScalarAsync(cancellationToken);
        }
        return await profiles.SaveAsync(organizationId, storeId, input, cancellationToken);
    }
}
