/*
 * Applies cloud maintenance data to the local SQLite replica and keeps the state for paged
 * reconciliation. Cloud commands and snapshots are checked field by field and by a SHA-256
 * checksum of their payload before anything is written. Records with an unfinished local outbox
 * operation are skipped, or for commands reported as conflicts, so local edits are not
 * overwritten. A new record that asks for an automatic key gets one from the matching Firebird
 * sequence allocator before SaveReplicaRecordCoreAsync stores it. A conflict report is one
 * transaction adding outbox, replica_operations and cloud_command_receipts rows; reconciliation
 * keeps its offset and timestamps through GetStateAsync and SetStateAsync.
 */
using Microsoft.Data.Sqlite;
using System.Data;
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// Removes one outbox operation and its replica_operations row, found by outbox_id, in a single
    /// transaction, so either both rows go or neither does. The replica_operations row is deleted
    /// before the outbox row it points at. An unknown id deletes nothing and still commits.
    /// </summary>
    private async Task RemoveLocalOnlyOutboxOperationAsync(string operationId, CancellationToken cancellationToken = default)
    { await using var connection = new SqliteConnection(ConnectionString); await connection.OpenAsync(cancellationToken);
      await using var transaction = connection.BeginTransaction();
      var deleteReplica = connection.CreateCommand(); deleteReplica.Transaction = transaction; deleteReplica.CommandText = "DELETE FROM replica_operations WHERE outbox_id=$id;"; deleteReplica.Parameters.AddWithValue("$id", operationId); await deleteReplica.ExecuteNonQueryAsync(cancellationToken);
      var deleteOutbox = connection.CreateCommand(); deleteOutbox.Transaction = transaction; deleteOutbox.CommandText = "DELETE FROM outbox WHERE id=$id;"; deleteOutbox.Parameters.AddWithValue("$id", operationId); await deleteOutbox.ExecuteNonQueryAsync(cancellationToken);
      // Commit is the last step; if either delete throws, the transaction is disposed uncommitted
      // and neither delete is kept.
      await transaction.CommitAsync(cancellationToken); }

    /// <summary>
    /// Returns null and writes nothing when this store has no local_records row for the entity and
    /// record. Otherwise it hands a "delete" write with an empty "{}" payload and the automatic-key
    /// flag off to SaveReplicaRecordFromFirebirdAsync and returns its result.
    /// </summary>
    public async Task<ReplicaRecordSaveResult?> SaveReplicaDeleteFromFirebirdIfPresentAsync(string organizationId, string storeId, string entity, string recordId, CancellationToken cancellationToken = default)
    { await using var connection = new SqliteConnection(ConnectionString); await connection.OpenAsync(cancellationToken);
      // The lookup includes store_id, so a record held only under another store counts as absent
      // here. organizationId plays no part in it.
      var exists = connection.CreateCommand(); exists.CommandText = "SELECT 1 FROM local_records WHERE entity=$entity AND record_id=$record AND store_id=$store LIMIT 1;";
      exists.Parameters.AddWithValue("$entity", entity); exists.Parameters.AddWithValue("$record", recordId); exists.Parameters.AddWithValue("$store", storeId);
      if (await exists.ExecuteScalarAsync(cancellationToken) is null) return null;
      return await SaveReplicaRecordFromFirebirdAsync(new(organizationId, storeId, entity, "delete", recordId, "{}", false, false, null)); }


    /// <summary>
    /// Returns the count produced by ConsolidateDepartmentRecordsAsync unchanged.
    /// </summary>
    public async Task<int> ConsolidateDepartmentDuplicatesAsync(CancellationToken cancellationToken = default)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        return await ConsolidateDepartmentRecordsAsync(cancellationToken);
    }

    /// <summary>
    /// Applies a batch of cloud commands one at a time and returns how many were saved. A command
    /// with a receipt is skipped. A command that meets an unfinished local operation, or whose
    /// expected version does not match, becomes a conflict report and is not counted. Each save is
    /// its own write, so when a later command throws, the earlier ones stay applied.
    /// </summary>
    public async Task<int> ApplyRemoteReplicaCommandsAsync(IReadOnlyList<RemoteReplicaCommand> commands, SystemNodeConfiguration node, CancellationToken cancellationToken = default)
    {
        EnsureSchemaCompatible();
        // Only a "primary" node whose organization and store IDs both parse as GUIDs may apply
        // commands. Otherwise the method throws before looking at any command, even for an empty
        // list.
        if (node.Role != "primary" || !Guid.TryParse(node.OrganizationId, out _) || !Guid.TryParse(node.StoreId, out _))
            throw new InvalidOperationException("Cloud commands require a configured Main Server Gateway.");
        var applied = 0;
        foreach (var command in commands)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A single malformed command throws and ends the batch. Rules: GUID message id; store
            // equal to the node's; entity in ReplicaEntities with a WritePermission; schema at
            // least 1; "upsert" or "delete"; record id 1 to 200 characters with no surrounding
            // whitespace; expected version at least 0; payload at least 2 characters and at most
            // 1,048,576 UTF-8 bytes; checksum of 64 lowercase hex digits. For example, 600,000
            // two-byte characters make 1,200,000 bytes and fail the size rule.
            if (!Guid.TryParse(command.MessageId, out _) || command.StoreId != node.StoreId || !ProductEdgeSyncContract.ReplicaEntities.TryGetValue(command.Entity, out var spec) || spec.WritePermission is null || command.SchemaVersion < 1
                || command.Action is not ("upsert" or "delete") || command.RecordId != command.RecordId.Trim() || command.RecordId.Length is < 1 or > 200 || command.ExpectedRecordVersion < 0
                || command.PayloadJson.Length < 2 || Encoding.UTF8.GetByteCount(command.PayloadJson) > 1_048_576 || !Regex.IsMatch(command.Checksum, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant))
                throw new InvalidOperationException("Supabase returned an invalid store maintenance command.");
            // Hashes the UTF-8 payload bytes and lowercases the hex, because the regex above only
            // accepts lowercase. An uppercase checksum never gets this far. The ordinal compare
            // then requires an exact match.
            var checksum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(command.PayloadJson))).ToLowerInvariant();
            if (!string.Equals(checksum, command.Checksum, StringComparison.Ordinal))
                throw new InvalidOperationException("A cloud command failed checksum verification.");

            // Both lookups share one short connection, which is closed before any conflict report
            // or save opens its own.
            bool hasLocalConflict = false;
            bool hasReceipt = false;
            await using (var connection = new SqliteConnection(ConnectionString))
            {
                await connection.OpenAsync(cancellationToken);
                var receipt = connection.CreateCommand();
                receipt.CommandText = "SELECT status FROM cloud_command_receipts WHERE message_id=$message;";
                receipt.Parameters.AddWithValue("$message", command.MessageId);
                // Any string status counts as a receipt, including the 'conflict_pending' that
                // QueueCloudConflictAsync writes. So a redelivered message is skipped whether it
                // was applied or reported as a conflict.
                hasReceipt = await receipt.ExecuteScalarAsync(cancellationToken) is string;

                var conflict = connection.CreateCommand();
                // Outbox rows in these four statuses block the command. That includes the pending
                // 'conflict' rows this class queues itself, so later commands for the same record
                // also become conflicts while that report is outstanding.
                conflict.CommandText = "SELECT COUNT(*) FROM outbox WHERE entity=$entity AND record_id=$record AND status IN ('pending','processing','failed','waiting_firebird');";
                conflict.Parameters.AddWithValue("$entity", command.Entity);
                conflict.Parameters.AddWithValue("$record", command.RecordId);
                hasLocalConflict = Convert.ToInt64(await conflict.ExecuteScalarAsync(cancellationToken)) > 0;
            }

            // The receipt check comes first, so a message already handled never queues a second
            // conflict report.
            if (hasReceipt) continue;
            if (hasLocalConflict)
            {
                await QueueCloudConflictAsync(command, node, "A newer local operation already exists for this record.", cancellationToken);
                continue;
            }

            // The automatic-key flag is true only for the nine listed entities, and only when the
            // action is "upsert", the expected version is 0 and the entity's allocator says the
            // payload asks for a key. tare_weights and container_deposits share the simple
            // allocator's test. For example, an "items" upsert expecting version 3 never gets a
            // key, whatever its payload holds.
            var write = new ReplicaRecordWrite(node.OrganizationId, node.StoreId, command.Entity, command.Action, command.RecordId, command.PayloadJson, command.Entity is "departments" or "sections" or "categories" or "divisions" or "groups" or "vendors" or "items" or "tare_weights" or "container_deposits"
                && command.Action == "upsert" && command.ExpectedRecordVersion == 0
                && (command.Entity == "departments" ? FirebirdDepartmentSequenceAllocator.PayloadRequestsAutomaticKey(command.PayloadJson)
                : command.Entity == "sections" ? FirebirdSectionSequenceAllocator.PayloadRequestsAutomaticKey(command.PayloadJson)
                : command.Entity == "categories" ? FirebirdCategorySequenceAllocator.PayloadRequestsAutomaticKey(command.PayloadJson)
                : command.Entity == "divisions" ? FirebirdDivisionSequenceAllocator.PayloadRequestsAutomaticKey(command.PayloadJson)
                : command.Entity == "groups" ? FirebirdGroupSequenceAllocator.PayloadRequestsAutomaticKey(command.PayloadJson)
                : command.Entity == "vendors" ? FirebirdVendorSequenceAllocator.PayloadRequestsAutomaticKey(command.PayloadJson)
                : command.Entity == "items" ? FirebirdItemSequenceAllocator.PayloadRequestsAutomaticKey(command.PayloadJson)
                : FirebirdSimpleMaintenanceSequenceAllocator.PayloadRequestsAutomaticKey(command.PayloadJson)), false, null);
            // Each allocator field may be null. A null allocator throws only when its entity needs
            // a key, and ends the batch. AssignAsync returns a replacement write, which is why the
            // result is reassigned.
            if (write.AutoAssignSourceKey)
            {
                if (write.Entity == "departments")
                {
                    if (_departmentSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird department sequence allocator is unavailable.");
                    write = await _departmentSequenceAllocator.AssignAsync(write, cancellationToken);
                    // The department payload is completed after key assignment, so the completion
                    // works on the payload the allocator returned. Sections follow the same order;
                    // the other entities have no completion step.
                    write = write with { PayloadJson = CompleteNewDepartmentPayload(write.PayloadJson) };
                }
                else if (write.Entity == "sections")
                {
                    if (_sectionSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird section sequence allocator is unavailable.");
                    write = await _sectionSequenceAllocator.AssignAsync(write, cancellationToken);
                    write = write with { PayloadJson = CompleteNewSectionPayload(write.PayloadJson) };
                }
                else if (write.Entity == "categories")
                {
                    if (_categorySequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird category sequence allocator is unavailable.");
                    write = await _categorySequenceAllocator.AssignAsync(write, cancellationToken);
                }
                else if (write.Entity == "divisions")
                {
                    if (_divisionSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird division sequence allocator is unavailable.");
                    write = await _divisionSequenceAllocator.AssignAsync(write, cancellationToken);
                }
                else if (write.Entity == "groups")
                {
                    if (_groupSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird group sequence allocator is unavailable.");
                    write = await _groupSequenceAllocator.AssignAsync(write, cancellationToken);
                }
                else if (write.Entity == "vendors")
                {
                    if (_vendorSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird vendor sequence allocator is unavailable.");
                    write = await _vendorSequenceAllocator.AssignAsync(write, cancellationToken);
                }
                else if (write.Entity == "items")
                {
                    if (_itemSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird item sequence allocator is unavailable.");
                    write = await _itemSequenceAllocator.AssignAsync(write, cancellationToken);
                }
                else if (write.Entity is "tare_weights" or "container_deposits")
                {
                    if (_simpleMaintenanceSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird maintenance sequence allocator is unavailable.");
                    write = await _simpleMaintenanceSequenceAllocator.AssignAsync(write, cancellationToken);
                }
                else
                    throw new InvalidOperationException("Automatic Firebird keys are not supported for this maintenance.");
            }
            // The command's expected version and message id go with the write. A null result is
            // taken to mean the local version differed from the expected one.
            var result = await SaveReplicaRecordCoreAsync(write, command.ExpectedRecordVersion, command.MessageId,
                command.SchemaVersion, true, true, false, false, true);
            // A mismatch becomes a durable conflict report, not an exception, so the batch goes on
            // and the message gets a receipt.
            if (result is null)
                await QueueCloudConflictAsync(command, node, "The cloud command expected an older local record version.", cancellationToken);
            else
                applied++;
        }
        // A log entry is written only when at least one command was saved; skipped and conflicting
        // commands add nothing to the count.
        if (applied > 0) await WriteLogAsync("Information", "Cloud", $"Applied {applied} cloud maintenance command(s) to the local database.", null);
        return applied;
    }

    /// <summary>
    /// Returns null while the last full pass is still recent. The interval is ReconciliationMinutes
    /// clamped to 1 to 60, so 0 becomes 1 and 240 becomes 60. With 15 minutes and a pass that
    /// completed 10 minutes ago, the result is null. A missing or unparseable completion time never
    /// holds a request back.
    /// </summary>
    public async Task<ReplicaReconciliationRequest?> GetReplicaReconciliationRequestAsync(CancellationToken cancellationToken = default)
    {
        var lastCompleted = await GetStateAsync("replica_reconciliation_completed_utc");
        if (DateTimeOffset.TryParse(lastCompleted, out var completed)
            && DateTimeOffset.UtcNow - completed < TimeSpan.FromMinutes(Math.Clamp(_options.ReconciliationMinutes, 1, 60)))
            return null;

        var offsetText = await GetStateAsync("replica_reconciliation_offset");
        // A missing, unparseable or negative stored offset restarts from 0.
        var offset = int.TryParse(offsetText, out var stored) && stored >= 0 ? stored : 0;
        var started = await GetStateAsync("replica_reconciliation_started_utc");
        // The start time is written only when blank, so it keeps the first page's time across
        // later pages. Nothing in this class clears it.
        if (string.IsNullOrWhiteSpace(started))
            await SetStateAsync("replica_reconciliation_started_utc", DateTimeOffset.UtcNow.ToString("O"));
        // Cancellation is checked after the start time may already have been stored.
        cancellationToken.ThrowIfCancellationRequested();
        return new ReplicaReconciliationRequest(offset);
    }

    /// <summary>
    /// Checks the page and moves the stored offset on; the snapshots themselves are not applied
    /// here. An offset of 200 with NextOffset 300 and HasMore true stores 300. With HasMore false
    /// it stores 0 and records the completion time, which makes
    /// GetReplicaReconciliationRequestAsync return null until the interval passes.
    /// </summary>
    public async Task AdvanceReplicaReconciliationAsync(ReplicaReconciliationResponse reconciliation, CancellationToken cancellationToken = default)
    {
        // A NextOffset below Offset would move the pass backwards, so it is rejected along with a
        // negative offset and a null snapshot list.
        if (reconciliation.Offset < 0 || reconciliation.NextOffset < reconciliation.Offset || reconciliation.Snapshots is null)
            throw new InvalidOperationException("Supabase returned an invalid replica reconciliation page.");
        await SetStateAsync("replica_reconciliation_offset", (reconciliation.HasMore ? reconciliation.NextOffset : 0).ToString());
        if (!reconciliation.HasMore)
        {
            var completedUtc = DateTimeOffset.UtcNow;
            await SetStateAsync("replica_reconciliation_completed_utc", completedUtc.ToString("O"));
            // A full pass also counts as a sync success: the same timestamp is stored and the last
            // error is cleared.
            await SetStateAsync("last_success_utc", completedUtc.ToString("O"));
            await SetStateAsync("last_error", "");
            await WriteLogAsync("Information", "Reconciliation", "Verified the complete Database Cloud maintenance projection against Product Edge.", null);
        }
        // Cancellation is checked only after the state writes, so a cancelled call still leaves
        // the offset advanced.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Works in two passes. Every snapshot is checked before any is written, so one bad snapshot
    /// throws with nothing applied. Unlike commands, snapshots must be "upsert" with a record
    /// version of at least 1. They have no receipt lookup and no node role check, and they take the
    /// automatic-key flag from the snapshot itself.
    /// </summary>
    public async Task<int> ApplyRemoteReplicaSnapshotsAsync(IReadOnlyList<RemoteReplicaSnapshot> snapshots, SystemNodeConfiguration node, CancellationToken cancellationToken = default)
    {
        foreach (var snapshot in snapshots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!Guid.TryParse(snapshot.MessageId, out _) || snapshot.StoreId != node.StoreId || !ProductEdgeSyncContract.ReplicaEntities.TryGetValue(snapshot.Entity, out var spec) || spec.WritePermission is null || snapshot.SchemaVersion < 1
                || snapshot.Action != "upsert" || snapshot.RecordVersion < 1 || snapshot.RecordId != snapshot.RecordId.Trim() || snapshot.RecordId.Length is < 1 or > 200
                || snapshot.PayloadJson.Length < 2 || Encoding.UTF8.GetByteCount(snapshot.PayloadJson) > 1_048_576 || !Regex.IsMatch(snapshot.Checksum, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant))
                throw new InvalidOperationException("Supabase returned an invalid store maintenance snapshot.");
            // Same lowercase-hex SHA-256 check as for commands, over the UTF-8 payload bytes.
            var checksum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(snapshot.PayloadJson))).ToLowerInvariant();
            if (!string.Equals(checksum, snapshot.Checksum, StringComparison.Ordinal))
                throw new InvalidOperationException("A cloud maintenance snapshot failed checksum verification.");
        }

        var applied = 0;
        // Lower record versions are saved first, and equal versions are ordered by message id.
        // Snapshots with versions 5, 2 and 2 and ids "b" and "a" on the twos run as (2,"a"),
        // (2,"b"), then 5.
        var ordered = snapshots.OrderBy(snapshot => snapshot.RecordVersion).ThenBy(snapshot => snapshot.MessageId, StringComparer.Ordinal);
        foreach (var snapshot in ordered)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var write = new ReplicaRecordWrite(node.OrganizationId, node.StoreId, snapshot.Entity, "upsert", snapshot.RecordId, snapshot.PayloadJson, snapshot.AutoAssignSourceKey, false);
            var hasPendingLocalOperation = false;
            await using (var connection = new SqliteConnection(ConnectionString))
            {
                await connection.OpenAsync(cancellationToken);
                var pending = connection.CreateCommand();
                pending.CommandText = "SELECT COUNT(*) FROM outbox WHERE entity=$entity AND record_id=$record AND status IN ('pending','processing','failed','waiting_firebird');";
                pending.Parameters.AddWithValue("$entity", snapshot.Entity);
                pending.Parameters.AddWithValue("$record", snapshot.RecordId);
                hasPendingLocalOperation = Convert.ToInt64(await pending.ExecuteScalarAsync(cancellationToken)) > 0;
            }
            // A record with an unfinished local outbox operation is skipped silently. No conflict
            // report is queued, unlike the command path.
            if (hasPendingLocalOperation) continue;
            if (write.AutoAssignSourceKey)
            {
                if (write.Entity == "departments")
                {
                    if (_departmentSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird department sequence allocator is unavailable.");
                    write = await _departmentSequenceAllocator.AssignAsync(write, cancellationToken);
                    write = write with { PayloadJson = CompleteNewDepartmentPayload(write.PayloadJson) };
                }
                else if (write.Entity == "sections")
                {
                    if (_sectionSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird section sequence allocator is unavailable.");
                    write = await _sectionSequenceAllocator.AssignAsync(write, cancellationToken);
                    write = write with { PayloadJson = CompleteNewSectionPayload(write.PayloadJson) };
                }
                else if (write.Entity == "categories")
                {
                    if (_categorySequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird category sequence allocator is unavailable.");
                    write = await _categorySequenceAllocator.AssignAsync(write, cancellationToken);
                }
                else if (write.Entity == "divisions")
                {
                    if (_divisionSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird division sequence allocator is unavailable.");
                    write = await _divisionSequenceAllocator.AssignAsync(write, cancellationToken);
                }
                else if (write.Entity == "groups")
                {
                    if (_groupSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird group sequence allocator is unavailable.");
                    write = await _groupSequenceAllocator.AssignAsync(write, cancellationToken);
                }
                else if (write.Entity == "vendors")
                {
                    if (_vendorSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird vendor sequence allocator is unavailable.");
                    write = await _vendorSequenceAllocator.AssignAsync(write, cancellationToken);
                }
                else if (write.Entity == "items")
                {
                    if (_itemSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird item sequence allocator is unavailable.");
                    write = await _itemSequenceAllocator.AssignAsync(write, cancellationToken);
                }
                else if (write.Entity is "tare_weights" or "container_deposits")
                {
                    if (_simpleMaintenanceSequenceAllocator is null)
                        throw new InvalidOperationException("The Firebird maintenance sequence allocator is unavailable.");
                    write = await _simpleMaintenanceSequenceAllocator.AssignAsync(write, cancellationToken);
                }
                else
                    throw new InvalidOperationException("Automatic Firebird keys are not supported for this maintenance.");
            }
            // The save is made against the snapshot's record version and, like a cloud command,
            // queues the Firebird write-back. A null result is simply not counted.
            if (await SaveReplicaRecordCoreAsync(write, snapshot.RecordVersion, snapshot.MessageId, snapshot.SchemaVersion, true, queueFirebirdWriteBack: true) is not null)
                applied++;
        }
        // Counts only the snapshots whose save returned a result; skipped ones are not included.
        return applied;
    }

    /// <summary>
    /// Records a cloud command that could not be applied, inside one transaction. It reads the
    /// local version and payload, takes the next edge sequence, then inserts a pending 'conflict'
    /// outbox row, its replica_operations row and a 'conflict_pending' receipt. The receipt makes
    /// later deliveries of the same message skip.
    /// </summary>
    private async Task QueueCloudConflictAsync(RemoteReplicaCommand command, SystemNodeConfiguration node, string reason, CancellationToken cancellationToken)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        var already = connection.CreateCommand();
        already.Transaction = transaction;
        already.CommandText = "SELECT COUNT(*) FROM cloud_command_receipts WHERE message_id=$message;";
        already.Parameters.AddWithValue("$message", command.MessageId);
        // A receipt already exists, so the transaction is rolled back and a repeated call adds no
        // second report.
        if (Convert.ToInt64(await already.ExecuteScalarAsync(cancellationToken)) > 0)
        { await transaction.RollbackAsync(cancellationToken); return; }
        var current = connection.CreateCommand();
        current.Transaction = transaction;
        // The single-row seed with LEFT JOINs always yields exactly one row. When neither table
        // knows the record, COALESCE gives version 0 and payload '{}'. The version join does not
        // filter by store; the record join does.
        current.CommandText = "SELECT COALESCE(v.record_version,0),COALESCE(r.payload_json,'{}')\nFROM (SELECT 1) seed\nLEFT JOIN replica_versions v ON v.entity=$entity AND v.record_id=$record\nLEFT JOIN local_records r ON r.entity=$entity AND r.record_id=$record AND r.store_id=$store;";
        current.Parameters.AddWithValue("$entity", command.Entity);
        current.Parameters.AddWithValue("$record", command.RecordId);
        current.Parameters.AddWithValue("$store", command.StoreId);
        long actualVersion; string storePayload;
        await using (var reader = await current.ExecuteReaderAsync(cancellationToken))
        {
            if (!await reader.ReadAsync(cancellationToken)) throw new InvalidOperationException("The local replica snapshot could not be read.");
            actualVersion = reader.GetInt64(0); storePayload = reader.GetString(1);
        }
        // The checksum covers the local payload in the same lowercase-hex form that incoming
        // commands use.
        var checksum = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(storePayload))).ToLowerInvariant();
        var now = DateTimeOffset.UtcNow;
        var sequence = connection.CreateCommand();
        sequence.Transaction = transaction;
        // The first call stores 1, and each later call adds one to the stored value and returns
        // it, so a stored '41' yields 42. It runs inside this transaction, so the increment
        // commits or rolls back with the report.
        sequence.CommandText = "INSERT INTO edge_state(key,value) VALUES('sequence','1') ON CONFLICT(key) DO UPDATE SET value=CAST(value AS INTEGER)+1 RETURNING value;";
        var nextSequence = Convert.ToInt64(await sequence.ExecuteScalarAsync(cancellationToken));
        var operationId = Guid.NewGuid().ToString();
        var outbox = connection.CreateCommand();
        outbox.Transaction = transaction;
        // The outbox row carries the local payload, not the cloud one, so the report shows the
        // state the command collided with.
        outbox.CommandText = "INSERT INTO outbox(id,entity,action,record_id,payload_json,checksum,sequence,status,created_utc) VALUES($id,$entity,'conflict',$record,$payload,$checksum,$sequence,'pending',$created);";
        outbox.Parameters.AddWithValue("$id", operationId); outbox.Parameters.AddWithValue("$entity", command.Entity);
        outbox.Parameters.AddWithValue("$record", command.RecordId); outbox.Parameters.AddWithValue("$payload", storePayload);
        outbox.Parameters.AddWithValue("$checksum", checksum); outbox.Parameters.AddWithValue("$sequence", nextSequence); outbox.Parameters.AddWithValue("$created", now.ToString("O"));
        await outbox.ExecuteNonQueryAsync(cancellationToken);
        var replica = connection.CreateCommand();
        replica.Transaction = transaction;
        // The record version stored is the local version just read, not the command's expected
        // version, and the cloud message id links the operation to the command.
        replica.CommandText = "INSERT INTO replica_operations(outbox_id,schema_version,record_version,source_updated_utc,cloud_message_id) VALUES($outbox,$schema,$version,$updated,$cloud);";
        replica.Parameters.AddWithValue("$outbox", operationId); replica.Parameters.AddWithValue("$schema", command.SchemaVersion);
        replica.Parameters.AddWithValue("$version", actualVersion); replica.Parameters.AddWithValue("$updated", now.ToString("O"));
        replica.Parameters.AddWithValue("$cloud", command.MessageId);
        await replica.ExecuteNonQueryAsync(cancellationToken);
        var receipt = connection.CreateCommand();
        receipt.Transaction = transaction;
        // applied_utc equals received_utc, and the reason becomes last_error. The store id comes
        // from the node, which the caller has already required to equal the command's store.
        receipt.CommandText = "INSERT INTO cloud_command_receipts(message_id,entity,action,record_id,store_id,schema_version,expected_record_version,checksum,status,operation_id,received_utc,applied_utc,last_error) VALUES($message,$entity,'conflict',$record,$store,$schema,$expected,$checksum,'conflict_pending',$operation,$received,$applied,$error);";
        receipt.Parameters.AddWithValue("$message", command.MessageId); receipt.Parameters.AddWithValue("$entity", command.Entity);
        receipt.Parameters.AddWithValue("$record", command.RecordId); receipt.Parameters.AddWithValue("$store", node.StoreId);
        receipt.Parameters.AddWithValue("$schema", command.SchemaVersion); receipt.Parameters.AddWithValue("$expected", command.ExpectedRecordVersion);
        receipt.Parameters.AddWithValue("$checksum", checksum); receipt.Parameters.AddWithValue("$operation", operationId);
        receipt.Parameters.AddWithValue("$received", now.ToString("O")); receipt.Parameters.AddWithValue("$applied", now.ToString("O"));
        receipt.Parameters.AddWithValue("$error", reason);
        await receipt.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // The log entry is written only after the commit, so none is written when the transaction
        // throws.
        await WriteLogAsync("Warning", "Conflict", $"Cloud command {command.MessageId} conflicts with local {command.Entity}:{command.RecordId}; a durable conflict report was queued.", operationId);
    }
}
