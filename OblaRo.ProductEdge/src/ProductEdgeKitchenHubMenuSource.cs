/*
 * Serves the kitchen hub's menu reads from the store's Firebird database: each read builds a
 * connection string from the organization and store profile and hands it to
 * FirebirdKioskMenuReader.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.KitchenHub;

namespace OblaRo.ProductEdge;

public sealed class ProductEdgeKitchenHubMenuSource : IKitchenHubMenuSource
{
    private readonly FirebirdConnectionProfileStore profiles;

    public ProductEdgeKitchenHubMenuSource(FirebirdConnectionProfileStore profiles)
        => this.profiles=profiles;

    public async Task<PreparedMenu> ReadAsync(string organizationId,string storeId,string catalogId,int stationId,int priceLevel,CancellationToken ct)
    {
        var profile=await profiles.RequireAsync(organizationId,storeId,ct);
        // Pooling is off, so every read opens a fresh connection; database triggers are
        // suppressed, and the connect and command timeouts are 15 and 20 seconds.
        var builder=new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder
        {
            Database=profile.Database,
            DataSource=profile.Host,
            Port=profile.Port,
            UserID=profile.User,
            Password=profile.Password,
            Charset=profile.Charset,
            Dialect=3,
            Pooling=false,
            NoDatabaseTriggers=true,
            ConnectionTimeout=15,
            CommandTimeout=20,
            ServerType=FirebirdSql.Data.FirebirdClient.FbServerType.Default
        };
        // I/O failures become a 503 and invalid data a 422 KitchenHubException; any other
        // exception passes through unchanged.
        try
        {
            return await new FirebirdKioskMenuReader(builder.ConnectionString).ReadAsync(catalogId,stationId,ct,priceLevel);
        }
        catch(System.IO.IOException)
        {
            throw new KitchenHubException(503,"menu_catalog_read_unavailable");
        }
        catch(System.IO.InvalidDataException)
        {
            throw new KitchenHubException(422,"menu_catalog_requires_review");
        }
    }
}
