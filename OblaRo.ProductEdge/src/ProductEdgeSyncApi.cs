/*
 * Reads all rows of one replicated entity for one store from the local SQLite replica. Each row
 * carries its JSON payload and update time, ordered so that a sync can walk them in a stable
 * sequence.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

/// <summary>
/// Payload is a cloned JsonElement, so it stays valid after the JsonDocument it was parsed from has
/// been disposed.
/// </summary>
public sealed record ProductEdgeReplicaRecord(string RecordId, JsonElement Payload, DateTimeOffset UpdatedUtc);

/// <summary>
/// Reads one entity's rows of the local replica (local_records) for the cloud sync.
/// </summary>
public static class ProductEdgeSyncApi
{
    public static async Task<IReadOnlyList<ProductEdgeReplicaRecord>> List(SqliteConnection connection, string tableName, string organizationId, string storeId)
    {
        // Only entity names listed in the replica contract are read. Any other name throws before
        // the connection is touched.
        if (!ProductEdgeSyncContract.ReplicaEntities.ContainsKey(tableName))
            throw new InvalidOperationException("This entity is not replicated.");
        // organizationId is only checked for presence; the query filters by entity and store
        // alone.
        FirebirdAdministrationService.NormalizeRequired(organizationId, "organizationId");
        var store = FirebirdAdministrationService.NormalizeRequired(storeId, "storeId");
        if (connection.State != System.Data.ConnectionState.Open)
            await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // store_id is lowercased in SQL and compared with the value NormalizeRequired returned.
        // Ordering by updated_utc and then record_id puts rows updated at the same moment in a
        // fixed order.
        command.CommandText = "SELECT record_id,payload_json,updated_utc FROM local_records WHERE entity=$entity AND lower(store_id)=$store ORDER BY updated_utc,record_id;";
        command.Parameters.AddWithValue("$entity", tableName);
        command.Parameters.AddWithValue("$store", store);
        await using var reader = await command.ExecuteReaderAsync();
        List<ProductEdgeReplicaRecord> records = [];
        while (await reader.ReadAsync())
        {
            using var payload = JsonDocument.Parse(reader.GetString(1));
            // Update times are parsed with the invariant culture; text that does not parse throws
            // and ends the whole listing.
            records.Add(new(reader.GetString(0), payload.RootElement.Clone(), DateTimeOffset.Parse(reader.GetString(2), System.Globalization.CultureInfo.InvariantCulture)));
        }
        return records;
    }
}
