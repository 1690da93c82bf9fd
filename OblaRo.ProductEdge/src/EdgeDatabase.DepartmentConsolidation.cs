/*
 * Finds department records in the local store table that should no longer exist and queues a
 * delete for each one through the replica write path. Rows are read and parsed on one connection,
 * then each is checked against edge_state on a second connection for an applied write-back marker.
 * If any row carries a food_stamp property, every row without it is dropped. Among the rows kept
 * as candidates, duplicates of the same normalized code are reduced to one survivor. The number of
 * queued deletes is returned, and a log entry is written only when it is nonzero.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    private async Task<int> ConsolidateDepartmentRecordsAsync(CancellationToken cancellationToken)
    {
        var node = await GetSystemNodeConfigurationAsync();
        // Both identifiers must parse as GUIDs; otherwise nothing is read and 0 is returned.
        if (!Guid.TryParse(node.OrganizationId, out _) || !Guid.TryParse(node.StoreId, out _))
            return 0;

        // WrittenBack starts false for every row and is filled in by the second pass below.
        var localRows = new List<(string Record, string Code, bool FoodStamp, bool WrittenBack, DateTimeOffset Version)>();
        await using (var connection = new SqliteConnection(ConnectionString))
        {
            await connection.OpenAsync(cancellationToken);
            var command = connection.CreateCommand();
            command.CommandText = "SELECT record_id,payload_json,updated_utc FROM local_records WHERE entity='departments' AND store_id=$store;";
            command.Parameters.AddWithValue("$store", node.StoreId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                try
                {
                    // Rows whose payload is not valid JSON are skipped by the catch below, as are
                    // rows without a code or whose normalized code is empty.
                    using var document = JsonDocument.Parse(reader.GetString(1));
                    if (!document.RootElement.TryGetProperty("code", out var codeElement))
                        continue;
                    var code = NormalizeDepartmentCode(codeElement.ToString());
                    if (code.Length == 0)
                        continue;
                    // FoodStamp records only whether the property exists, not its value; an
                    // unparseable updated_utc falls back to DateTimeOffset.MinValue, so such rows
                    // rank oldest.
                    localRows.Add((
                        reader.GetString(0),
                        code,
                        document.RootElement.TryGetProperty("food_stamp", out _),
                        false,
                        DateTimeOffset.TryParse(reader.GetString(2), out var version) ? version : DateTimeOffset.MinValue));
                }
                catch (JsonException)
                {
                }
            }
        }

        await using (var connection = new SqliteConnection(ConnectionString))
        {
            await connection.OpenAsync(cancellationToken);
            for (var index = 0; index < localRows.Count; index++)
            {
                var row = localRows[index];
                var check = connection.CreateCommand();
                check.CommandText = "SELECT COUNT(*) FROM edge_state WHERE key=$key;";
                // The marker key combines the store id and the record id, so a marker for one
                // store does not count for another.
                check.Parameters.AddWithValue(
                    "$key",
                    "firebird:departments:writeback:v1:" + node.StoreId + ":" + row.Record);
                var writeBackAlreadyApplied = Convert.ToInt64(
                    await check.ExecuteScalarAsync(cancellationToken),
                    CultureInfo.InvariantCulture) > 0;
                localRows[index] = (
                    row.Record,
                    row.Code,
                    row.FoodStamp,
                    writeBackAlreadyApplied,
                    row.Version);
            }
        }

        // When no row has food_stamp, nonDptoRecords is empty and all rows compete within their
        // code; otherwise only food_stamp rows compete and every other row is deleted.
        var hasDptoRecords = localRows.Any(candidate => candidate.FoodStamp);
        var nonDptoRecords = !hasDptoRecords
            ? Array.Empty<string>()
            :
            localRows
                .Where(static candidate => !candidate.FoodStamp)
                .Select(static candidate => candidate.Record);
        // Within each code group, the survivor is the first row after sorting: written-back rows
        // before others, then the newest version, then the lowest record id in ordinal order.
        // Every other row in the group is obsolete. For example, take A and B, both code 10 with
        // food_stamp, neither written back, at versions 2 and 5, plus C without food_stamp. C is
        // deleted for lacking food_stamp and A as the older duplicate, giving [A, C] and a return
        // of 2.
        var obsoleteRecords = localRows
            .Where(candidate => !hasDptoRecords || candidate.FoodStamp)
            .GroupBy(static candidate => candidate.Code, StringComparer.Ordinal)
            .Where(static group => group.Count() > 1)
            .SelectMany(static group => group
                .OrderByDescending(static candidate => candidate.WrittenBack)
                .ThenByDescending(static candidate => candidate.FoodStamp)
                .ThenByDescending(static candidate => candidate.Version)
                .ThenBy(static candidate => candidate.Record, StringComparer.Ordinal)
                .Skip(1))
            .Select(static candidate => candidate.Record)
            .Concat(nonDptoRecords)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        // Each delete carries an empty JSON object payload and goes through the same write path as
        // replicated records rather than removing rows directly.
        foreach (var recordId in obsoleteRecords)
            await SaveReplicaRecordFromFirebirdAsync(
                new ReplicaRecordWrite(
                    node.OrganizationId,
                    node.StoreId,
                    "departments",
                    "delete",
                    recordId,
                    "{}",
                    false,
                    false,
                    null));

        if (obsoleteRecords.Length > 0)
        {
            await WriteLogAsync(
                "Information",
                "Core",
                $"Consolidated {obsoleteRecords.Length} obsolete or duplicate department record(s) through the durable synchronization queue.");
        }

        return obsoleteRecords.Length;
    }
}
