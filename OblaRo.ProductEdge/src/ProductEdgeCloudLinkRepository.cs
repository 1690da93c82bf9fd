/*
 * Keeps pairing links in a SQLite file named product-edge.db under the configured data directory,
 * one row per link. InitializeAsync creates the table, and every other method expects it to exist.
 * A row is unique both by local identity and by remote organization and store pair, so each
 * station and each remote store hold at most one link. SaveAsync applies the same conflict rule as
 * the coordinator and, when replacement is authorized, deletes every row clashing on either key
 * before inserting, inside one transaction. Reads return the first matching row or null.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class ProductEdgeCloudLinkRepository
{
    private readonly IOptions<EdgeOptions> options;
    public ProductEdgeCloudLinkRepository(IOptions<EdgeOptions> options) => this.options = options;
    /// <summary>
    /// Rebuilt on every access, so a changed DataDirectory takes effect on the next connection;
    /// ReadWriteCreate creates the file when it does not exist.
    /// </summary>
    private string ConnectionString => new SqliteConnectionStringBuilder { DataSource = Path.Combine(options.Value.DataDirectory, "product-edge.db"), Mode = SqliteOpenMode.ReadWriteCreate, Cache = SqliteCacheMode.Shared }.ToString();
    public async Task InitializeAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // The primary key and the UNIQUE constraint make an insert fail when the remote store is
        // already linked to another local id and no delete ran first.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS product_edge_cloud_links (
  local_identity_id TEXT PRIMARY KEY, organization_id TEXT NOT NULL, store_id TEXT NOT NULL,
  database_path TEXT NOT NULL, database_checksum TEXT NOT NULL,
  pelravel_dat_path TEXT NOT NULL, pelravel_dat_checksum TEXT NOT NULL,
  id_partnet TEXT, station TEXT, local_store_name TEXT, local_store_code TEXT,
  remote_store_name TEXT NOT NULL, remote_store_code TEXT NOT NULL,
  token_tag TEXT NOT NULL, token_hash TEXT NOT NULL, backup_path TEXT NOT NULL,
  linked_utc TEXT NOT NULL, updated_utc TEXT NOT NULL,
  UNIQUE(organization_id, store_id)
);
CREATE INDEX IF NOT EXISTS product_edge_cloud_links_remote
  ON product_edge_cloud_links(organization_id, store_id);
""";
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<ProductEdgeCloudLink?> GetByLocalAsync(string localIdentityId, System.Threading.CancellationToken cancellationToken = default)
        => await ReadOneAsync("local_identity_id=$value", localIdentityId, cancellationToken);

    public async Task<ProductEdgeCloudLink?> GetByRemoteAsync(string organizationId, string storeId, System.Threading.CancellationToken cancellationToken = default)
        => await ReadOneAsync("organization_id=$organization AND store_id=$store", organizationId, cancellationToken, storeId);

    public async Task SaveAsync(ProductEdgeCloudLink link, bool replaceExisting, System.Threading.CancellationToken cancellationToken = default)
    {
        var local = await GetByLocalAsync(link.LocalIdentityId, cancellationToken);
        var remote = await GetByRemoteAsync(link.OrganizationId, link.StoreId, cancellationToken);
        // A clash exists when this local id points to another remote store or the remote pair
        // belongs to another local id.
        var conflict = local != null && (local.OrganizationId != link.OrganizationId || local.StoreId != link.StoreId) || remote != null && remote.LocalIdentityId != link.LocalIdentityId;
        if (conflict && !replaceExisting)
            throw new InvalidOperationException("This local installation or remote store is already linked. Use the authorized replacement flow.");

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Delete and insert share one transaction, so a failed insert leaves the delete
        // uncommitted and it is rolled back when the transaction is disposed.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        if (replaceExisting)
        {
            await using var delete = connection.CreateCommand();
            delete.Transaction = (SqliteTransaction)transaction;
            // Removes both the row for this station and the row for the chosen remote store; e.g.
            // station A moving from store X to Y while station B holds Y deletes A's X row and B's
            // Y row.
            delete.CommandText = "DELETE FROM product_edge_cloud_links WHERE local_identity_id=$local OR (organization_id=$organization AND store_id=$store);";
            delete.Parameters.AddWithValue("$local", link.LocalIdentityId);
            delete.Parameters.AddWithValue("$organization", link.OrganizationId);
            delete.Parameters.AddWithValue("$store", link.StoreId);
            await delete.ExecuteNonQueryAsync(cancellationToken);
        }
        await using var command = connection.CreateCommand();
        command.Transaction = (SqliteTransaction)transaction;
        // Without replacement the upsert on local_identity_id updates the row of the same station
        // and remote store; linked_utc is not in the update list, so the first link time stays
        // while updated_utc moves. After a replacement delete there is no row, so both times are
        // new.
        command.CommandText = """
INSERT INTO product_edge_cloud_links(
  local_identity_id,organization_id,store_id,database_path,database_checksum,
  pelravel_dat_path,pelravel_dat_checksum,id_partnet,station,local_store_name,local_store_code,
  remote_store_name,remote_store_code,token_tag,token_hash,backup_path,linked_utc,updated_utc)
VALUES($local,$organization,$store,$database,$database_checksum,$pelravel,$pelravel_checksum,
  $partner,$station,$local_name,$local_code,$remote_name,$remote_code,$tag,$token_hash,
  $backup,$linked,$updated)
ON CONFLICT(local_identity_id) DO UPDATE SET
  organization_id=$organization,store_id=$store,database_path=$database,
  database_checksum=$database_checksum,pelravel_dat_path=$pelravel,pelravel_dat_checksum=$pelravel_checksum,
  id_partnet=$partner,station=$station,local_store_name=$local_name,local_store_code=$local_code,
  remote_store_name=$remote_name,remote_store_code=$remote_code,token_tag=$tag,
  token_hash=$token_hash,backup_path=$backup,updated_utc=$updated;
""";
        Add(command, link);
        await command.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }
    /// <summary>
    /// The where text must use parameter names matching the binding chosen here: $value for a
    /// single key, or $organization and $store when storeId is given. Each call opens its own
    /// connection.
    /// </summary>
    private async Task<ProductEdgeCloudLink?> ReadOneAsync(string where, string value, System.Threading.CancellationToken cancellationToken, string? storeId = null)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT local_identity_id,organization_id,store_id,database_path,database_checksum,pelravel_dat_path,pelravel_dat_checksum,id_partnet,station,local_store_name,local_store_code,remote_store_name,remote_store_code,token_tag,token_hash,backup_path,linked_utc,updated_utc FROM product_edge_cloud_links WHERE " + where + " LIMIT 1;";
        if (storeId == null) command.Parameters.AddWithValue("$value", value);
        else { command.Parameters.AddWithValue("$organization", value); command.Parameters.AddWithValue("$store", storeId); }
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // With the unique keys and LIMIT 1 at most one row comes back; no row yields null.
        return await reader.ReadAsync(cancellationToken) ? Read(reader) : null;
    }
    /// <summary>
    /// Ordinals follow the SELECT column order; ordinals 7 to 10 are the nullable columns, and the
    /// two timestamps are parsed back from the text Add writes.
    /// </summary>
    private static ProductEdgeCloudLink Read(SqliteDataReader reader) => new(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.IsDBNull(7)?null:reader.GetString(7), reader.IsDBNull(8)?null:reader.GetString(8), reader.IsDBNull(9)?null:reader.GetString(9), reader.IsDBNull(10)?null:reader.GetString(10), reader.GetString(11), reader.GetString(12), reader.GetString(13), reader.GetString(14), reader.GetString(15), DateTimeOffset.Parse(reader.GetString(16)), DateTimeOffset.Parse(reader.GetString(17)));
    private static void Add(SqliteCommand command, ProductEdgeCloudLink link)
    {
        // Null optional fields become DBNull.Value so they are stored as SQL NULL; times use the
        // "O" round-trip format, which keeps the offset and fractional seconds.
        command.Parameters.AddWithValue("$local", link.LocalIdentityId); command.Parameters.AddWithValue("$organization", link.OrganizationId); command.Parameters.AddWithValue("$store", link.StoreId); command.Parameters.AddWithValue("$database", link.DatabasePath); command.Parameters.AddWithValue("$database_checksum", link.DatabaseChecksum); command.Parameters.AddWithValue("$pelravel", link.PelravelDatPath); command.Parameters.AddWithValue("$pelravel_checksum", link.PelravelDatChecksum); command.Parameters.AddWithValue("$partner", (object?)link.IdPartnet ?? DBNull.Value); command.Parameters.AddWithValue("$station", (object?)link.Station ?? DBNull.Value); command.Parameters.AddWithValue("$local_name", (object?)link.LocalStoreName ?? DBNull.Value); command.Parameters.AddWithValue("$local_code", (object?)link.LocalStoreCode ?? DBNull.Value); command.Parameters.AddWithValue("$remote_name", link.RemoteStoreName); command.Parameters.AddWithValue("$remote_code", link.RemoteStoreCode); command.Parameters.AddWithValue("$tag", link.TokenTag); command.Parameters.AddWithValue("$token_hash", link.TokenHash); command.Parameters.AddWithValue("$backup", link.BackupPath); command.Parameters.AddWithValue("$linked", link.LinkedUtc.ToString("O")); command.Parameters.AddWithValue("$updated", link.UpdatedUtc.ToString("O"));
    }
}
