/*
 * Reconciles cloud replica snapshots into the local SQLite store for a primary node. Each snapshot
 * is validated, checksum-verified and normalized, then applied in its own transaction. A snapshot
 * is applied only when no local outbox work is pending for the record and the snapshot is newer or
 * differs in content. An applied snapshot updates local_records and replica_versions together.
 * When the store has a Firebird mapping for departments, sections or tax_rates, a write-back item
 * is also queued in edge_state inside that same transaction, and the matching write-back signal is
 * raised after commit.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// Returns how many snapshots were applied; skipped ones are not counted. An invalid snapshot
    /// throws and ends the whole run, but snapshots already applied stay committed because each one
    /// has its own transaction.
    /// </summary>
    public async Task<int> ReconcileReplicaSnapshotAsync(SystemNodeConfiguration node, IReadOnlyList<RemoteReplicaSnapshot> snapshots, CancellationToken cancellationToken)
    {
        EnsureSchemaCompatible();
        // Only a node whose role is "primary" and whose organization and store ids both parse as
        // GUIDs may reconcile.
        if (node.Role != "primary" || !Guid.TryParse(node.OrganizationId, out _) || !Guid.TryParse(node.StoreId, out _))
            throw new InvalidOperationException("Replica reconciliation requires a configured Main Server Gateway.");
        var repaired = 0;
        foreach (var snapshot in snapshots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // RecordId must already be trimmed and 1 to 200 characters long. The payload must be
            // at least 2 characters and at most 1 MiB of UTF-8. The checksum must be exactly 64
            // lowercase hex digits, so an uppercase digest is rejected here.
            if (snapshot.StoreId != node.StoreId || !Guid.TryParse(snapshot.SourceMessageId, out _)
                || !ProductEdgeSyncContract.ReplicaEntities.TryGetValue(snapshot.Entity, out var entity)
                || snapshot.Action is not ("upsert" or "delete")
                || snapshot.RecordId != snapshot.RecordId.Trim() || snapshot.RecordId.Length is < 1 or > 200
                || snapshot.SchemaVersion < 1 || snapshot.RecordVersion < 1
                || snapshot.PayloadJson.Length < 2 || Encoding.UTF8.GetByteCount(snapshot.PayloadJson) > 1_048_576
                || !Regex.IsMatch(snapshot.Checksum, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant))
                throw new InvalidOperationException("Supabase returned an invalid replica reconciliation record.");
            // The hash is taken over the raw payload, before normalization, and lowercased so an
            // ordinal comparison against the already-checked value works.
            var checksum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(snapshot.PayloadJson))).ToLowerInvariant();
            if (!string.Equals(checksum, snapshot.Checksum, StringComparison.Ordinal))
                throw new InvalidOperationException("A reconciled record failed checksum verification.");
            // Deletes store "{}" and skip JSON parsing, but their raw payload has still been
            // checksum-verified above.
            var payload = snapshot.Action == "delete" ? "{}" : snapshot.PayloadJson;
            var maintenancePayload = default(JsonElement);
            if (snapshot.Action == "upsert")
                try
                {
                    using var document = JsonDocument.Parse(payload);
                    // The root must be an object without secret fields. From here on, the
                    // normalized text is what gets stored and compared.
                    if (document.RootElement.ValueKind != JsonValueKind.Object || ContainsSecretField(document.RootElement))
                        throw new InvalidOperationException("The reconciled maintenance payload is invalid.");
                    maintenancePayload = ReplicaPayloadContract.Normalize(snapshot.Entity, document.RootElement);
                    ReplicaPayloadContract.Validate(snapshot.Entity, snapshot.Action, maintenancePayload, allowUnknownFields: true);
                    payload = maintenancePayload.GetRawText();
                }
                catch (JsonException)
                {
                    // Only JSON syntax errors are rewrapped; InvalidOperationException from the
                    // checks above passes through unchanged.
                    throw new InvalidOperationException("The reconciled maintenance payload is not valid JSON.");
                }
            // The && short-circuits, so a mapping lookup runs only for its own entity and at most
            // one of the three flags can be true.
            var mapsDepartments = snapshot.Entity == "departments" && await HasDptoMappingAsync(snapshot.StoreId);
            var mapsSections = snapshot.Entity == "sections" && await HasSectionMappingAsync(snapshot.StoreId);
            var mapsTaxTables = snapshot.Entity == "tax_rates" && await HasTaxTableMappingAsync(snapshot.StoreId);
            // Tax-rate deletions are logged and dropped before any transaction opens, so they
            // never count as repaired.
            if (snapshot.Entity == "tax_rates" && snapshot.Action == "delete")
            {
                await WriteLogAsync("Warning", "Reconciliation",
                    "A cloud TAXTABLE deletion was ignored because the store requires exactly one tax setup row.",
                    snapshot.SourceMessageId);
                continue;
            }
            // A department upsert without food_stamp is merged with the Firebird preview and then
            // normalized again, so later comparisons see the merged form.
            if (mapsDepartments && snapshot.Action == "upsert"
                && !PayloadContainsProperty(payload, "food_stamp"))
            {
                var merged = await MergeDepartmentPatchWithFirebirdPreviewAsync(snapshot.StoreId, snapshot.RecordId, payload);
                payload = merged;
                using var convertedDocument = JsonDocument.Parse(payload);
                maintenancePayload = ReplicaPayloadContract.Normalize(snapshot.Entity, convertedDocument.RootElement);
                payload = maintenancePayload.GetRawText();
            }

            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync(cancellationToken);
            await using var transaction = connection.BeginTransaction();
            // A record with local changes still in the outbox is left alone, so a cloud snapshot
            // cannot overwrite a local edit that has not been sent.
            var outboxCheck = connection.CreateCommand();
            outboxCheck.Transaction = transaction;
            outboxCheck.CommandText = """
            SELECT COUNT(*) FROM outbox WHERE entity=$entity AND record_id=$record AND status IN ('pending','processing','failed','waiting_firebird');
            """;
            outboxCheck.Parameters.AddWithValue("$entity", snapshot.Entity);
            outboxCheck.Parameters.AddWithValue("$record", snapshot.RecordId);
            if (Convert.ToInt64(await outboxCheck.ExecuteScalarAsync(cancellationToken)) > 0)
            {
                await transaction.RollbackAsync(cancellationToken);
                continue;
            }
            var load = connection.CreateCommand();
            load.Transaction = transaction;
            // The one-row seed makes the query return a row even when neither table holds the
            // record. A missing version then reads as 0 and a missing payload as null.
            load.CommandText = """
            SELECT COALESCE(v.record_version,0),r.payload_json
            FROM (SELECT 1) seed
            LEFT JOIN replica_versions v ON v.entity=$entity AND v.record_id=$record
            LEFT JOIN local_records r ON r.entity=$entity AND r.record_id=$record AND r.store_id=$store;
            """;
            load.Parameters.AddWithValue("$entity", snapshot.Entity);
            load.Parameters.AddWithValue("$record", snapshot.RecordId);
            load.Parameters.AddWithValue("$store", snapshot.StoreId);
            long localVersion;
            string? localPayload;
            await using (var reader = await load.ExecuteReaderAsync(cancellationToken))
            {
                if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException("The local replica state could not be read.");
                localVersion = reader.GetInt64(0);
                localPayload = reader.IsDBNull(1) ? null : reader.GetString(1);
            }
            // A delete counts as unchanged when no local row exists. An upsert counts as unchanged
            // only when both payloads parse to deeply equal JSON.
            var sameReplicaContent = snapshot.Action == "delete"
                ? localPayload is null
                : localPayload is not null
                && JsonNode.DeepEquals(JsonNode.Parse(localPayload), JsonNode.Parse(payload));
            // For example, local version 4 against snapshot 3 is skipped. Version 3 against 3 is
            // skipped only if the content matches. A record with no local version (0) against
            // snapshot 1 is applied.
            if (localVersion > snapshot.RecordVersion || (localVersion == snapshot.RecordVersion && sameReplicaContent))
            {
                await transaction.RollbackAsync(cancellationToken);
                continue;
            }
            string? firebirdPayload = null;
            if (mapsDepartments || mapsSections || mapsTaxTables)
            {
                // A delete's own payload is "{}", so the Firebird write-back uses the last local
                // payload instead. That payload must carry food_stamp for departments or
                // department_key for the other entities; otherwise the delete is rolled back and
                // logged for review.
                firebirdPayload = snapshot.Action == "upsert" ? payload : localPayload;
                if (snapshot.Action == "delete" && (string.IsNullOrWhiteSpace(firebirdPayload)
                    || !PayloadContainsProperty(firebirdPayload, mapsDepartments ? "food_stamp" : "department_key")))
                {
                    await transaction.RollbackAsync(cancellationToken);
                    await WriteLogAsync("Warning", "Reconciliation", $"Cloud deletion for {snapshot.Entity}:{snapshot.RecordId} was retained for review because no verified Firebird baseline exists.", snapshot.SourceMessageId);
                    continue;
                }
            }
            // Department code uniqueness is checked inside the same transaction, before the row is
            // written.
            if (snapshot.Action == "upsert" && snapshot.Entity == "departments")
                await EnsureUniqueDepartmentCodeAsync(connection, transaction, snapshot.StoreId, snapshot.RecordId, maintenancePayload, cancellationToken);
            var data=connection.CreateCommand();
            data.Transaction=transaction;
            // The delete filters only by entity and record. The upsert reassigns store_id to the
            // snapshot's store on conflict.
            data.CommandText=snapshot.Action=="delete"
                ? "DELETE FROM local_records WHERE entity=$entity AND record_id=$record;"
                : "INSERT INTO local_records(entity,record_id,store_id,payload_json,updated_utc) VALUES($entity,$record,$store,$payload,$updated) ON CONFLICT(entity,record_id) DO UPDATE SET store_id=$store,payload_json=$payload,updated_utc=$updated;";
            data.Parameters.AddWithValue("$entity",snapshot.Entity);
            data.Parameters.AddWithValue("$record",snapshot.RecordId);
            data.Parameters.AddWithValue("$store",snapshot.StoreId);
            data.Parameters.AddWithValue("$payload",payload);
            // The round-trip "O" format keeps the full timestamp with its offset.
            data.Parameters.AddWithValue("$updated",snapshot.SourceUpdatedUtc.ToString("O"));
            await data.ExecuteNonQueryAsync(cancellationToken);
            var version=connection.CreateCommand();
            version.Transaction=transaction;
            version.CommandText="INSERT INTO replica_versions(entity,record_id,store_id,schema_version,record_version,source_updated_utc,cloud_message_id) VALUES($entity,$record,$store,$schema,$version,$updated,$cloud) ON CONFLICT(entity,record_id) DO UPDATE SET store_id=$store,schema_version=$schema,record_version=$version,source_updated_utc=$updated,cloud_message_id=$cloud;";
            version.Parameters.AddWithValue("$entity",snapshot.Entity);
            version.Parameters.AddWithValue("$record",snapshot.RecordId);
            version.Parameters.AddWithValue("$store",snapshot.StoreId);
            // The stored schema version is capped at the contract's version; a snapshot at 5
            // against a contract at 3 records 3.
            version.Parameters.AddWithValue("$schema",Math.Min(snapshot.SchemaVersion,entity.SchemaVersion));
            version.Parameters.AddWithValue("$version",snapshot.RecordVersion);
            version.Parameters.AddWithValue("$updated",snapshot.SourceUpdatedUtc.ToString("O"));
            version.Parameters.AddWithValue("$cloud",snapshot.SourceMessageId);
            await version.ExecuteNonQueryAsync(cancellationToken);
            if ((mapsDepartments || mapsSections || mapsTaxTables) && firebirdPayload is not null)
            {
                // This key holds the last synchronized state for the record. The value read may be
                // null when none exists, and it travels with the queued item as-is.
                var driftKey = mapsDepartments ? $"firebird:departments:synchronized:v2:{snapshot.StoreId}:{snapshot.RecordId}" : mapsSections ? FirebirdSectionRepository.ChecksumKey(snapshot.StoreId, snapshot.RecordId) : FirebirdTaxTableRepository.ChecksumKey(snapshot.StoreId, snapshot.RecordId);
                var drift = connection.CreateCommand();
                drift.Transaction = transaction;
                drift.CommandText = "SELECT value FROM edge_state WHERE key=$key;";
                drift.Parameters.AddWithValue("$key", driftKey);
                var current = await drift.ExecuteScalarAsync(cancellationToken) as string;
                // The queue key is per store and record, so a newer reconciliation replaces any
                // item already queued for the same record.
                var queueKey = mapsDepartments ? $"firebird:departments:writeback:v1:{snapshot.StoreId}:{snapshot.RecordId}" : mapsSections ? FirebirdSectionRepository.QueueKey(snapshot.StoreId, snapshot.RecordId) : FirebirdTaxTableRepository.QueueKey(snapshot.StoreId, snapshot.RecordId);
                var queued = mapsDepartments ? JsonSerializer.Serialize(new FirebirdDepartmentWriteBackItem(queueKey, node.OrganizationId, snapshot.StoreId, snapshot.Action, snapshot.RecordId, firebirdPayload, current, snapshot.SourceUpdatedUtc))
                    : mapsSections ? JsonSerializer.Serialize(new FirebirdSectionWriteBackItem(queueKey, node.OrganizationId, snapshot.StoreId, snapshot.Action, snapshot.RecordId, firebirdPayload, current, snapshot.SourceUpdatedUtc))
                    : JsonSerializer.Serialize(new FirebirdTaxTableWriteBackItem(queueKey, node.OrganizationId, snapshot.StoreId, snapshot.Action, snapshot.RecordId, firebirdPayload, current, snapshot.SourceUpdatedUtc));
                var write = connection.CreateCommand();
                write.Transaction = transaction;
                write.CommandText = "INSERT INTO edge_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=$value;";
                write.Parameters.AddWithValue("$key", queueKey);
                write.Parameters.AddWithValue("$value", queued);
                await write.ExecuteNonQueryAsync(cancellationToken);
            }
            // The commit comes before the signal so that the write-back worker can find the queued
            // item; a null signal simply raises nothing.
            await transaction.CommitAsync(cancellationToken);
            if (mapsDepartments) _departmentWriteBackSignal?.Enqueue(node.OrganizationId, snapshot.StoreId, snapshot.RecordId);
            else if (mapsSections) _sectionWriteBackSignal?.Enqueue(node.OrganizationId, snapshot.StoreId, snapshot.RecordId);
            else if (mapsTaxTables) _taxTableWriteBackSignal?.Enqueue(node.OrganizationId, snapshot.StoreId, snapshot.RecordId);
            // Only snapshots that reach the commit are counted.
            repaired++;
        }
        // The summary is logged only when at least one record was applied.
        if (repaired > 0) await WriteLogAsync("Information", "Reconciliation", $"Recovered {repaired} missing or outdated Database Cloud maintenance record(s). Each mapped record remains pending until Firebird verification succeeds.");
        return repaired;
    }
}
