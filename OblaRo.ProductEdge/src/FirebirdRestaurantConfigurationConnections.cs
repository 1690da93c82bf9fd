using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Opens the store's main database and its LOGSERVER (named by PELRAVEL.DAT) for restaurant
/// configuration and QR work. When the caller passes the origin it started from, the current origin
/// must still match it, or the open is refused for review.
/// </summary>
public sealed class FirebirdRestaurantConfigurationConnections(FirebirdConnectionProfileStore profiles,
    LegacyPelravelDatParser parser, IRestaurantConfigurationOrigin origin, IOptions<EdgeOptions> options)
    : IRestaurantConfigurationConnections
{
    public async Task<FbConnection> OpenMainAsync(string org, string store, string originalOrigin, CancellationToken ct)
    {
        await RequireOriginAsync(org, store, originalOrigin, ct);
        return await OpenAsync(await profiles.RequireAsync(org, store, ct), ct);
    }

    public async Task<FbConnection> OpenLogAsync(string org, string store, string originalOrigin, CancellationToken ct)
    {
        await RequireOriginAsync(org, store, originalOrigin, ct);
        var saved = await profiles.RequireSavedAsync(org, store, ct);
        var pelravel = await parser.ParseAsync(await profiles.ReadPelravelDatPathAsync(ct) ?? @"C:\OblaRo\PELRAVEL.DAT", ct);
        var log = LegacyLogServerWriter.ResolveLogServer(pelravel, saved);
        return await OpenAsync(saved with { Mode = "server", Database = log.Database, Host = log.Host, Port = log.Port }, ct);
    }

    private async Task RequireOriginAsync(string org, string store, string? originalOrigin, CancellationToken ct)
    {
        if (originalOrigin is not null && await origin.ReadAsync(org, store, ct) != originalOrigin)
            throw new RestaurantConfigurationException("restaurant_origin_changed", 409);
    }

    private async Task<FbConnection> OpenAsync(ProtectedFirebirdConnectionProfile profile, CancellationToken ct)
    {
        var connection = new FbConnection(new FbConnectionStringBuilder
        {
            Database = profile.Database, DataSource = profile.Host, Port = profile.Port, UserID = profile.User,
            Password = profile.Password, Charset = profile.Charset, Dialect = 3, Pooling = false,
            ConnectionTimeout = 15,
            CommandTimeout = Math.Clamp(options.Value.LegacyFirebirdCommandTimeoutSeconds, 5, 600), ServerType = FbServerType.Default
        }.ConnectionString);
        try
        {
            await connection.OpenAsync(ct);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }
}

/// <summary>
/// Records restaurant publication failures in the System Log.
/// </summary>
public sealed class RestaurantConfigurationDiagnostics(EdgeDatabase database) : IRestaurantConfigurationDiagnostics
{
    public Task RecordAsync(string level, string code, string componentType, string operationId)
        => database.WriteLogAsync(level, "RestaurantConfiguration", code + " (" + componentType + ")", operationId);
}
