/*
 * Keeps local Back Office sign-in sessions and the cloud upload outbox in SQLite. For sessions, a
 * random token is handed to the caller while only its SHA-256 hex hash is stored; revocation and
 * administrator validation find rows by hashing the presented token the same way. For the outbox,
 * LeaseBatchAsync picks due rows in sequence order and marks them processing. AcknowledgeAsync
 * then deletes them once every acknowledgement matches, or FailAsync schedules a retry or blocks
 * them. AdoptProducerSequenceBaselineAsync renumbers unsent rows above a cloud sequence baseline.
 * Each database method opens its own connection.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using static OblaRo.ProductEdge.ProductEdgeSyncContract;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// Requires this node to be the primary with a store and organization, and an employee with a
    /// positive id and Back Office access. The employee record, credential and session writes share
    /// one transaction, so a failure leaves none of them behind. The raw token exists only in the
    /// returned result; the database keeps its hash.
    /// </summary>
    public async Task<LocalAuthResult> CreateFirebirdEmployeeSessionAsync(
        FirebirdEmployeePrincipal employee,
        CancellationToken cancellationToken = default)
    {
        var node = await GetSystemNodeConfigurationAsync();
        if (node.Role != "primary" ||
            string.IsNullOrWhiteSpace(node.StoreId) ||
            string.IsNullOrWhiteSpace(node.OrganizationId))
            throw new InvalidOperationException(
                "Product Edge is not configured as the local OblaRo server.");
        if (employee.EmployeeId <= 0 || !employee.BackOfficeEnabled)
            throw new InvalidOperationException(
                "This EMPLOYEE record is not authorized for Back Office access.");

        // Invariant culture keeps the id free of grouping or local digits, so employee 1234
        // becomes "1234" and the username "employee-1234".
        var employeeId = employee.EmployeeId.ToString(
            CultureInfo.InvariantCulture);
        var username = "employee-" + employeeId;
        var now = DateTimeOffset.UtcNow;
        // Sessions last 12 hours from creation, so a session started at 08:00 UTC expires at 20:00
        // UTC.
        var expiresUtc = now.AddHours(12);
        // 32 random bytes give a 64-character lowercase hex token.
        var accessToken = Convert.ToHexString(
            RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var payloadJson = JsonSerializer.Serialize(new
        {
            entity_id = employeeId,
            legacy_employee_id = employee.EmployeeId,
            organization_id = node.OrganizationId,
            store_id = node.StoreId,
            first_name = employee.Name,
            username = "",
            occupation = employee.Occupation,
            permissions = employee.Permissions,
            is_active = true,
            source = "firebird_employee",
            source_updated_utc = now.ToString("O")
        });

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();
        var upsert = connection.CreateCommand();
        upsert.Transaction = transaction;
        // The conflict target (entity, record_id) makes a repeat sign-in refresh the stored
        // employee payload instead of adding a second row.
        upsert.CommandText = """
            INSERT INTO local_records(entity,record_id,store_id,payload_json,updated_utc)
            VALUES('store_employees',$employee,$store,$payload,$updated)
            ON CONFLICT(entity,record_id) DO UPDATE SET store_id=$store,payload_json=$payload,updated_utc=$updated;
            """;
        upsert.Parameters.AddWithValue("$employee", employeeId);
        upsert.Parameters.AddWithValue("$store", node.StoreId);
        upsert.Parameters.AddWithValue("$payload", payloadJson);
        upsert.Parameters.AddWithValue("$updated", now.ToString("O"));
        await upsert.ExecuteNonQueryAsync(cancellationToken);

        var revokeConflicts = connection.CreateCommand();
        revokeConflicts.Transaction = transaction;
        // Removes sessions owned by any other credential row that already holds this username. It
        // must run before the credential delete below, because this EXISTS join finds those
        // sessions through the credential rows; deleting the credentials first would leave their
        // sessions in place.
        revokeConflicts.CommandText = """
            DELETE FROM local_sessions
            WHERE EXISTS (
              SELECT 1 FROM local_credentials credential
              WHERE credential.store_id=local_sessions.store_id
                AND credential.employee_id=local_sessions.employee_id
                AND credential.username=$username
                AND (credential.store_id<>$store OR credential.employee_id<>$employee)
            );
            """;
        revokeConflicts.Parameters.AddWithValue("$username", username);
        revokeConflicts.Parameters.AddWithValue("$store", node.StoreId);
        revokeConflicts.Parameters.AddWithValue("$employee", employeeId);
        await revokeConflicts.ExecuteNonQueryAsync(cancellationToken);

        var removeConflicts = connection.CreateCommand();
        removeConflicts.Transaction = transaction;
        // Frees the username so the insert below can give it to this store and employee.
        removeConflicts.CommandText = """
            DELETE FROM local_credentials
            WHERE username=$username AND (store_id<>$store OR employee_id<>$employee);
            """;
        removeConflicts.Parameters.AddWithValue("$username", username);
        removeConflicts.Parameters.AddWithValue("$store", node.StoreId);
        removeConflicts.Parameters.AddWithValue("$employee", employeeId);
        await removeConflicts.ExecuteNonQueryAsync(cancellationToken);

        var credential = connection.CreateCommand();
        credential.Transaction = transaction;
        // On conflict with the same store and employee, password and PIN hashes and salts are
        // cleared every time. The row then carries only the username and the access flags copied
        // from the employee.
        credential.CommandText = """
            INSERT INTO local_credentials(
              store_id,employee_id,username,password_hash,password_salt,pin_hash,pin_salt,
              store_access_enabled,clock_time_enabled,point_of_sale_enabled,updated_utc)
            VALUES($store,$employee,$username,NULL,NULL,NULL,NULL,$storeAccess,$clock,$pos,$updated)
            ON CONFLICT(store_id,employee_id) DO UPDATE SET
              username=$username,password_hash=NULL,password_salt=NULL,pin_hash=NULL,pin_salt=NULL,
              store_access_enabled=$storeAccess,clock_time_enabled=$clock,
              point_of_sale_enabled=$pos,updated_utc=$updated;
            """;
        credential.Parameters.AddWithValue("$store", node.StoreId);
        credential.Parameters.AddWithValue("$employee", employeeId);
        credential.Parameters.AddWithValue("$username", username);
        // Always true at this point because of the Back Office check at the top.
        credential.Parameters.AddWithValue("$storeAccess",
            employee.BackOfficeEnabled);
        credential.Parameters.AddWithValue("$clock", employee.ClockTimeEnabled);
        credential.Parameters.AddWithValue("$pos",
            employee.PointOfSaleEnabled);
        credential.Parameters.AddWithValue("$updated", now.ToString("O"));
        await credential.ExecuteNonQueryAsync(cancellationToken);

        var deleteExpired = connection.CreateCommand();
        deleteExpired.Transaction = transaction;
        // Prunes only this employee's expired sessions, so earlier unexpired sessions stay valid
        // alongside the new one. Every timestamp is written from a UTC value in round-trip format,
        // so text comparison follows time order.
        deleteExpired.CommandText = """
            DELETE FROM local_sessions WHERE store_id=$store AND employee_id=$employee AND expires_utc<=$now;
            """;
        deleteExpired.Parameters.AddWithValue("$store", node.StoreId);
        deleteExpired.Parameters.AddWithValue("$employee", employeeId);
        deleteExpired.Parameters.AddWithValue("$now", now.ToString("O"));
        await deleteExpired.ExecuteNonQueryAsync(cancellationToken);
        var session = connection.CreateCommand();
        session.Transaction = transaction;
        session.CommandText = """
            INSERT INTO local_sessions(token_hash,store_id,employee_id,created_utc,expires_utc,last_seen_utc)
            VALUES($hash,$store,$employee,$now,$expires,$now);
            """;
        session.Parameters.AddWithValue("$hash", HashAccessToken(accessToken));
        session.Parameters.AddWithValue("$store", node.StoreId);
        session.Parameters.AddWithValue("$employee", employeeId);
        session.Parameters.AddWithValue("$now", now.ToString("O"));
        session.Parameters.AddWithValue("$expires", expiresUtc.ToString("O"));
        await session.ExecuteNonQueryAsync(cancellationToken);
        // The log entry is written only after the commit, so it describes a session that was
        // actually stored.
        await transaction.CommitAsync(cancellationToken);
        await WriteLogAsync("Information", "Authentication",
            "Firebird EMPLOYEE " + employeeId + " started a local Back Office session.");
        // A missing store name or code becomes an empty string, and the last name is always empty
        // for this source.
        return new LocalAuthResult(
            employeeId, node.StoreId, node.OrganizationId,
            node.StoreName ?? "", node.StoreCode ?? "",
            username, employee.Name, "", employee.Occupation, employee.Permissions,
            employee.BackOfficeEnabled, employee.ClockTimeEnabled,
            employee.PointOfSaleEnabled, accessToken, expiresUtc);
    }

    /// <summary>
    /// A blank token, or one longer than 256 characters, returns without touching the database. The
    /// token is deleted from both session tables because it may belong to either kind. An unknown
    /// hash deletes nothing and raises no error.
    /// </summary>
    public async Task RevokeLocalSessionAsync(string accessToken)
    {
        if (string.IsNullOrWhiteSpace(accessToken) || accessToken.Length > 256) return;
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM local_sessions WHERE token_hash=$hash;
            DELETE FROM local_administrator_sessions WHERE token_hash=$hash;
            """;
        command.Parameters.AddWithValue("$hash", HashAccessToken(accessToken));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns null when no session matches the hash. An expiry that cannot be parsed or has passed
    /// revokes the token and also returns null. Otherwise it updates last-seen and builds an
    /// administrator result.
    /// </summary>
    private async Task<LocalAuthResult?> ValidateLocalAdministratorSessionAsync(string accessToken)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = """
            SELECT credential.principal_id,credential.organization_id,credential.store_id,
                   credential.username,credential.first_name,credential.last_name,credential.role,
                   session.expires_utc
            FROM local_administrator_sessions session
            JOIN local_administrator_credentials credential ON credential.principal_id=session.principal_id
            WHERE session.token_hash=$hash
            LIMIT 1;
            """;
        command.Parameters.AddWithValue("$hash", HashAccessToken(accessToken));
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        if (!DateTimeOffset.TryParse(reader.GetString(7), out var expiresUtc) ||
            expiresUtc <= DateTimeOffset.UtcNow)
        {
            // The reader is closed before revoking, because revocation opens a second connection
            // and deletes from the table this reader is reading.
            await reader.DisposeAsync();
            await RevokeLocalSessionAsync(accessToken);
            return null;
        }
        // Columns are copied out here because the reader is disposed before the update below.
        var principalId = reader.GetString(0);
        var organizationId = reader.GetString(1);
        var storeId = reader.GetString(2);
        var username = reader.GetString(3);
        var firstName = reader.GetString(4);
        var lastName = reader.GetString(5);
        // DataReader rows are lazy and its connection is busy until the reader
        // closes. Dispose first so the independent last-seen touch cannot create
        // a nested/latent database operation under load.
        await reader.DisposeAsync();
        await using var touch = connection.CreateCommand();
        touch.CommandText = """
            UPDATE local_administrator_sessions SET last_seen_utc=$now WHERE token_hash=$hash;
            """;
        touch.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        touch.Parameters.AddWithValue("$hash", HashAccessToken(accessToken));
        await touch.ExecuteNonQueryAsync();
        // The store name and code are filled in only when the administrator's store is the one
        // this node is configured for; otherwise both are empty.
        var snapshot = await GetSystemNodeConfigurationAsync();
        // The role is fixed to "administrator". Store access is true, while clock-time and
        // point-of-sale access are false.
        return new LocalAuthResult(
            principalId, storeId, organizationId,
            snapshot.StoreId == storeId ? snapshot.StoreName ?? "" : "",
            snapshot.StoreId == storeId ? snapshot.StoreCode ?? "" : "",
            username, firstName, lastName, "administrator", AdministratorPermissions(),
            true, false, false, accessToken, expiresUtc);
    }

    /// <summary>
    /// For each replica entity it adds the read permission, plus the write permission when one
    /// exists, then three management permissions. Duplicates are removed and the list is sorted
    /// ordinally, so the set is the same on every call.
    /// </summary>
    private static string[] AdministratorPermissions() =>
        ReplicaEntities.Values.SelectMany(entity => entity.WritePermission == null
                ? new[] { entity.ReadPermission }
                : new[] { entity.ReadPermission, entity.WritePermission })
            .Append("management.employees")
            .Append("management.system_log")
            .Append("management.store_setup")
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// The same function produces the stored hash and the lookup hash, so both must stay SHA-256
    /// over UTF-8 bytes rendered as lowercase hex.
    /// </summary>
    private static string HashAccessToken(string accessToken) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(accessToken)))
            .ToLowerInvariant();

    /// <summary>
    /// RecoverInterruptedAsync runs first on the same connection. A batch holds only one entity:
    /// the entity of the lowest-sequence due row. It is then filled with up to limit due rows of
    /// that entity in sequence order. For example, with due rows 5 product, 6 price and 7 product
    /// and a limit of 10, rows 5 and 7 are returned and row 6 waits for a later batch.
    /// </summary>
    public async Task<IReadOnlyList<OutboxItem>> LeaseBatchAsync(int limit)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await RecoverInterruptedAsync(connection);

        var query = connection.CreateCommand();
        query.CommandText = """
            WITH next_entity AS (
              SELECT entity FROM outbox
              WHERE status IN ('pending','failed') AND (next_attempt_utc IS NULL OR next_attempt_utc <= $now)
              ORDER BY sequence LIMIT 1
            )
            SELECT o.id,o.entity,o.action,o.record_id,o.payload_json,o.checksum,o.sequence,o.attempts,
                   m.schema_version,m.record_version,m.source_updated_utc,m.cloud_message_id
            FROM outbox o
            JOIN next_entity n ON n.entity=o.entity
            LEFT JOIN replica_operations m ON m.outbox_id=o.id
            WHERE o.status IN ('pending','failed') AND (o.next_attempt_utc IS NULL OR o.next_attempt_utc <= $now)
            ORDER BY o.sequence LIMIT $limit;
            """;
        // Rows with no next_attempt_utc are due immediately; the others are due once their
        // round-trip UTC text sorts at or before now.
        query.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        query.Parameters.AddWithValue("$limit", limit);
        var items = new List<OutboxItem>();
        await using (var reader = await query.ExecuteReaderAsync())
        {
            // Columns 8 to 11 come from the LEFT JOIN, so an outbox row with no replica_operations
            // row yields nulls for them.
            while (await reader.ReadAsync()) items.Add(new OutboxItem(
                reader.GetString(0),reader.GetString(1),reader.GetString(2),reader.GetString(3),
                reader.GetString(4),reader.GetString(5),reader.GetInt64(6),reader.GetInt32(7),
                reader.IsDBNull(8)?null:reader.GetInt32(8),reader.IsDBNull(9)?null:reader.GetInt64(9),
                reader.IsDBNull(10)?null:DateTimeOffset.Parse(reader.GetString(10)),
                reader.IsDBNull(11)?null:reader.GetString(11)));
        }

        // An empty batch skips the lease update.
        if (items.Count == 0) return items;
        // Builds numbered placeholders such as "$id0,$id1,$id2", one per leased item, so the ids
        // are bound as parameters and never spliced into the SQL.
        var ids = string.Join(',', items.Select((_, i) => $"$id{i}"));
        var lease = connection.CreateCommand();
        // Setting status to processing takes these rows out of the due filter above, so the next
        // lease will not return them.
        lease.CommandText = $"UPDATE outbox SET status='processing', leased_utc=$now WHERE id IN ({ids});";
        lease.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        for (var i = 0; i < items.Count; i++) lease.Parameters.AddWithValue($"$id{i}", items[i].Id);
        await lease.ExecuteNonQueryAsync();
        return items;
    }

    public async Task AdoptProducerSequenceBaselineAsync(
        long cloudBaseline,
        CancellationToken cancellationToken = default)
    {
        // A negative baseline is rejected before any database work.
        if (cloudBaseline < 0)
            throw new ArgumentOutOfRangeException(nameof(cloudBaseline));

        // The local queue is the durable source of truth. If the cloud cursor
        // is already ahead, unsent operations are rebased into that cloud's
        // producer generation.
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        // Unsent here means pending, failed or waiting_firebird; processing and blocked rows are
        // neither read nor renumbered.
        var queued = connection.CreateCommand();
        queued.Transaction = transaction;
        queued.CommandText = """
            SELECT id,sequence
            FROM outbox
            WHERE status IN ('pending','failed','waiting_firebird')
            ORDER BY sequence,created_utc,id;
            """;
        var unsent = new List<(string Id, long Sequence)>();
        await using (var reader = await queued.ExecuteReaderAsync(cancellationToken))
            while (await reader.ReadAsync(cancellationToken))
                unsent.Add((reader.GetString(0), reader.GetInt64(1)));

        var current = connection.CreateCommand();
        current.Transaction = transaction;
        // When the key is missing, the scalar is null and the current sequence is treated as 0.
        current.CommandText = "SELECT COALESCE(CAST(value AS INTEGER),0) FROM edge_state WHERE key='sequence';";
        var currentSequence = Convert.ToInt64(await current.ExecuteScalarAsync(cancellationToken) ?? 0L);
        // A rebase is needed only if some unsent row is at or below the cloud baseline. For
        // example, with current 40, baseline 50 and unsent rows 38 and 41, nextSequence starts at
        // 50. The rows become 51 and 52 in their original order, and 52 is stored.
        var requiresRebase = unsent.Any(item => item.Sequence <= cloudBaseline);
        var nextSequence = Math.Max(currentSequence, cloudBaseline);
        if (requiresRebase)
        {
            foreach (var item in unsent)
            {
                var rewrite = connection.CreateCommand();
                rewrite.Transaction = transaction;
                // Rewritten failed rows return to pending with zero attempts, and every rewritten
                // row loses its lease, backoff time and last error, so all of them can be leased
                // again right away.
                rewrite.CommandText = """
                    UPDATE outbox SET sequence=$sequence,
                      status=CASE WHEN status='failed' THEN 'pending' ELSE status END,
                      attempts=CASE WHEN status='failed' THEN 0 ELSE attempts END,
                      leased_utc=NULL,next_attempt_utc=NULL,last_error=NULL
                    WHERE id=$id;
                    """;
                // Every unsent row is renumbered, not only those at or below the baseline, so
                // their relative order is kept.
                rewrite.Parameters.AddWithValue("$sequence", ++nextSequence);
                rewrite.Parameters.AddWithValue("$id", item.Id);
                await rewrite.ExecuteNonQueryAsync(cancellationToken);
            }
        }
        var adopt = connection.CreateCommand();
        adopt.Transaction = transaction;
        // MAX in the upsert means the stored sequence never goes down, even when the local value
        // is already above nextSequence.
        adopt.CommandText = """
            INSERT INTO edge_state(key,value) VALUES('sequence',$value)
            ON CONFLICT(key) DO UPDATE SET value=CAST(
              MAX(CAST(edge_state.value AS INTEGER),CAST(excluded.value AS INTEGER)) AS TEXT);
            """;
        adopt.Parameters.AddWithValue("$value", nextSequence.ToString(CultureInfo.InvariantCulture));
        await adopt.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        // The rebase is logged only after the commit succeeds.
        if (requiresRebase)
            await WriteLogAsync("Information", "Recovery", $"Rebased {unsent.Count} unsent operation(s) above cloud producer sequence {cloudBaseline}.");
    }

    /// <summary>
    /// Checks everything before any write. The counts must match, and each sent item needs an
    /// acknowledgement with its id and the same record id, sequence and checksum. Otherwise it
    /// throws and the rows stay leased. ToDictionary also throws when two acknowledgements share an
    /// operation id.
    /// </summary>
    public async Task AcknowledgeAsync(
        IReadOnlyList<OutboxItem> sent,
        IReadOnlyList<SyncAcknowledgement> acknowledgements)
    {
        if (acknowledgements.Count != sent.Count)
            throw new InvalidOperationException("Supabase returned an unexpected number of operation acknowledgements.");
        var byId = acknowledgements.ToDictionary(item => item.OperationId);
        foreach (var item in sent)
        {
            if (!byId.TryGetValue(item.Id, out var ack) || ack.RecordId != item.RecordId ||
                ack.Sequence != item.Sequence || ack.Checksum != item.Checksum)
                throw new InvalidOperationException($"Invalid ACK for operation {item.Id}.");
        }

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        var markCommands = connection.CreateCommand();
        markCommands.Transaction = transaction;
        // Command receipts with the same operation ids are marked acknowledged in the same
        // transaction that deletes the outbox rows, so the two cannot disagree after a crash.
        markCommands.CommandText = "UPDATE cloud_command_receipts SET status='acknowledged',last_error=NULL WHERE operation_id IN (" + string.Join(',', sent.Select((_, index) => $"$operation{index}")) + ");";
        for (var index = 0; index < sent.Count; index++) markCommands.Parameters.AddWithValue($"$operation{index}", sent[index].Id);
        await markCommands.ExecuteNonQueryAsync();

        var ids = string.Join(',', sent.Select((_, index) => $"$id{index}"));
        var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = $"DELETE FROM outbox WHERE id IN ({ids});";
        for (var index = 0; index < sent.Count; index++) delete.Parameters.AddWithValue($"$id{index}", sent[index].Id);
        await delete.ExecuteNonQueryAsync();
        await transaction.CommitAsync();

        // Sync state is updated only after the commit, so last_success_utc is never recorded for
        // rows that are still queued.
        await SetStateAsync("last_success_utc", DateTimeOffset.UtcNow.ToString("O"));
        await SetStateAsync("last_error", "");
        await WriteLogAsync("Information", "Supabase", $"ACK confirmed for {sent.Count} operation(s).");
    }

    /// <summary>
    /// The retry delay is min(300, 2^min(attempts+1, 8)) seconds. For example, 0 prior attempts
    /// wait 2 seconds, 4 wait 32 seconds, and 7 or more wait 256 seconds. A transient error marks a
    /// row failed with a next attempt time; any other error marks it blocked with no next attempt.
    /// Blocked rows match neither the lease filter nor the rebase filter. Each row is updated by
    /// its own command, with no transaction.
    /// </summary>
    public async Task FailAsync(IReadOnlyList<OutboxItem> items, Exception error)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var transient = IsTransientCloudFailure(error);
        foreach (var item in items)
        {
            var delay = TimeSpan.FromSeconds(Math.Min(300, Math.Pow(2, Math.Min(item.Attempts + 1, 8))));
            var command = connection.CreateCommand();
            command.CommandText = "UPDATE outbox SET status=$status, attempts=attempts+1, leased_utc=NULL, next_attempt_utc=$next, last_error=$error WHERE id=$id;";
            command.Parameters.AddWithValue("$status", transient ? "failed" : "blocked");
            command.Parameters.AddWithValue("$next", transient ? DateTimeOffset.UtcNow.Add(delay).ToString("O") : DBNull.Value);
            command.Parameters.AddWithValue("$error", error.Message);
            command.Parameters.AddWithValue("$id", item.Id);
            await command.ExecuteNonQueryAsync();
        }
        // The remote contract state becomes "unavailable" for transient failures and "error"
        // otherwise, matching the log level chosen below.
        await SetStateAsync("remote_contract_state", transient ? "unavailable" : "error");
        await SetStateAsync("last_error", error.Message);
        await WriteLogAsync(
            transient ? "Warning" : "Error",
            "Supabase",
            transient
                ? "Main Server Gateway is in contingency mode; upload retained for retry: " + error.Message
                : "Upload failed; retained for review: " + error.Message);
    }
}
