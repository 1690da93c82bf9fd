/*
 * Records the outcome of relay outbox messages, and brings Supabase change batches into a durable
 * local inbox before applying them to local tables. ReceiveRemoteChangesAsync first checks the
 * whole batch and its cursor window. It then writes the inbox rows and the new remote_revision in
 * one transaction, so the cursor never moves past changes that were not saved.
 * ApplyPendingRemoteChangesAsync runs later and reads unapplied inbox rows in revision order. It
 * applies each row in its own transaction and skips records that still have queued local writes in
 * the outbox. The static helpers check GUID identities, allowed payload fields, value ranges and
 * SHA-256 checksums, and throw InvalidOperationException on any violation.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// Moves a relay outbox message to a terminal status. The acknowledgement must match the stored
    /// row exactly. Repeating the same terminal status is a no-op. A conflicting terminal status
    /// throws. Otherwise the status update and a history row are committed together, and the log
    /// entry is written after the commit.
    /// </summary>
    public async Task AcknowledgeRelayMessageAsync(RelayAcknowledgement acknowledgement)
    {
        EnsureSchemaCompatible();
        // Only terminal statuses can be acknowledged, and sequences start at 1, so 0 or a negative
        // value is rejected. The GUID parse only checks format; the row comparison below is
        // ordinal text equality, so the IDs must use the same text form as the stored row.
        if (!StoreSyncMessageStates.IsTerminal(acknowledgement.Status)
            || !Guid.TryParse(acknowledgement.MessageId, out _)
            || !Guid.TryParse(acknowledgement.StoreId, out _)
            || !Guid.TryParse(acknowledgement.NodeId, out _)
            || acknowledgement.Sequence < 1)
        {
            throw new InvalidOperationException("Store relay acknowledgement is invalid.");
        }
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        // The read, the status update and the history insert share this transaction, so they
        // either all take effect or none do.
        await using var transaction = connection.BeginTransaction();
        await using (var select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText = "SELECT store_id,target_node_id,sequence,checksum,status FROM relay_outbox WHERE id=$id;";
            select.Parameters.AddWithValue("$id", acknowledgement.MessageId);
            await using var reader = await select.ExecuteReaderAsync();
            if (!await reader.ReadAsync()) throw new InvalidOperationException("The acknowledged relay message does not exist.");
            // Message ID, store, node, sequence and checksum must all equal the stored values. A
            // correct ID paired with a different sequence or checksum is rejected, not applied.
            var exactMatch = reader.GetString(0) == acknowledgement.StoreId
                             && reader.GetString(1) == acknowledgement.NodeId
                             && reader.GetInt64(2) == acknowledgement.Sequence
                             && reader.GetString(3) == acknowledgement.Checksum;
            var currentStatus = reader.GetString(4);
            // The reader is disposed here, not at the end of the using block, so it is closed
            // before the commit or the update commands run on this connection.
            await reader.DisposeAsync();
            if (!exactMatch) throw new InvalidOperationException("The relay acknowledgement does not match message ID, store, node, sequence and checksum.");
            // This makes a repeated acknowledgement idempotent. The same terminal status commits
            // the read-only transaction and returns, so no second history row or log entry is
            // written.
            if (StoreSyncMessageStates.IsTerminal(currentStatus))
            {
                if (currentStatus != acknowledgement.Status)
                    throw new InvalidOperationException("The relay message already has a different terminal state.");
                await transaction.CommitAsync();
                return;
            }
        }
        // The timestamp is taken once, in round-trip "O" format, so the outbox row and its history
        // row carry the same value.
        var acknowledgedUtc = DateTimeOffset.UtcNow.ToString("O");
        await using (var update = connection.CreateCommand())
        {
            update.Transaction = transaction;
            // Sets the terminal status and clears leased_utc. last_error is replaced by the
            // acknowledgement's error, and a null error becomes SQL NULL through DBNull.Value.
            update.CommandText = "UPDATE relay_outbox SET status=$status,acknowledged_utc=$time,leased_utc=NULL,last_error=$error WHERE id=$id;";
            update.Parameters.AddWithValue("$status", acknowledgement.Status);
            update.Parameters.AddWithValue("$time", acknowledgedUtc);
            update.Parameters.AddWithValue("$error", (object?)acknowledgement.Error ?? DBNull.Value);
            update.Parameters.AddWithValue("$id", acknowledgement.MessageId);
            await update.ExecuteNonQueryAsync();
        }
        // This history insert is reached only when the message was not yet terminal, so each
        // message gets at most one acknowledgement row through this method.
        await using (var history = connection.CreateCommand())
        {
            history.Transaction = transaction;
            history.CommandText = """
                INSERT INTO relay_acknowledgements(
                    message_id,store_id,node_id,sequence,checksum,status,acknowledged_utc,error
                ) VALUES(
                    $id,$store,$node,$sequence,$checksum,$status,$time,$error
                );
                """;
            history.Parameters.AddWithValue("$id", acknowledgement.MessageId);
            history.Parameters.AddWithValue("$store", acknowledgement.StoreId);
            history.Parameters.AddWithValue("$node", acknowledgement.NodeId);
            history.Parameters.AddWithValue("$sequence", acknowledgement.Sequence);
            history.Parameters.AddWithValue("$checksum", acknowledgement.Checksum);
            history.Parameters.AddWithValue("$status", acknowledgement.Status);
            history.Parameters.AddWithValue("$time", acknowledgedUtc);
            history.Parameters.AddWithValue("$error", (object?)acknowledgement.Error ?? DBNull.Value);
            await history.ExecuteNonQueryAsync();
        }
        await transaction.CommitAsync();
        // Logging happens after the commit. A failure here cannot roll back the acknowledgement,
        // but it can still reach the caller as an exception after the state is durable.
        await WriteLogAsync(
            "Information",
            "Relay",
            $"Relay message {acknowledgement.MessageId} was acknowledged as {acknowledgement.Status}.",
            acknowledgement.MessageId);
    }

    /// <summary>
    /// Requires all three IDs to parse as GUIDs, and the source and target to differ when compared
    /// ordinally as text.
    /// </summary>
    private static void ValidateRelayIdentity(
        string storeId,
        string sourceNodeId,
        string targetNodeId)
    {
        if (!Guid.TryParse(storeId, out _)
            || !Guid.TryParse(sourceNodeId, out _)
            || !Guid.TryParse(targetNodeId, out _)
            || string.Equals(sourceNodeId, targetNodeId, StringComparison.Ordinal))
            throw new InvalidOperationException("Store relay routing identity is invalid.");
    }

    /// <summary>
    /// The emptiness and length checks run before parsing, so oversized text is never parsed. Only
    /// JsonException is translated. The non-object error thrown inside the try is an
    /// InvalidOperationException and passes through unchanged.
    /// </summary>
    private static void ValidateJsonObject(string value, int maximumLength, string label)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength)
            throw new InvalidOperationException(label + " is invalid.");
        try
        {
            using var document = JsonDocument.Parse(value);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new InvalidOperationException(label + " must be a JSON object.");
        }
        catch (System.Text.Json.JsonException)
        {
            throw new InvalidOperationException(label + " is not valid JSON.");
        }
    }

    /// <summary>
    /// Counts active sync_nodes rows in the store that match either node ID. Exactly two are
    /// required, so a missing or inactive node, which gives a count below 2, throws. This command
    /// is not attached to any transaction.
    /// </summary>
    private static async Task EnsureActiveRelayNodesAsync(
        SqliteConnection connection,
        string storeId,
        string sourceNodeId,
        string targetNodeId)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM sync_nodes WHERE store_id=$store AND node_id IN ($source,$target) AND is_active=1;";
        command.Parameters.AddWithValue("$store", storeId);
        command.Parameters.AddWithValue("$source", sourceNodeId);
        command.Parameters.AddWithValue("$target", targetNodeId);
        var count = Convert.ToInt32(await command.ExecuteScalarAsync());
        if (count != 2)
            throw new InvalidOperationException("Both relay nodes must be active in the same store.");
    }

    /// <summary>
    /// Checks an employee payload and normalizes it in place. Text fields are trimmed, the country
    /// is uppercased, the email is lowercased, the biometric status gets a default, and a supplied
    /// credential overwrites the access flags. Unknown keys are rejected before any field is
    /// checked. A key whose helper demands a value throws when that key is missing.
    /// </summary>
    private static void ValidateAndNormalizeEmployeePayload(
        JsonObject payload,
        LocalCredentialWrite? credential = null)
    {
        foreach (var property in payload)
            if (!ProductEdgeSyncContract.EmployeePayloadFields.Contains(property.Key))
                throw new InvalidOperationException("Employee field '" + property.Key + "' is not supported.");

        // The key must hold a JSON string. After trimming it must be 1 to maximum characters, and
        // the trimmed text is written back. For example, "  Ana " is stored as "Ana", while an
        // all-space value trims to length 0 and fails.
        static string RequiredText(JsonObject source, string key, int maximum)
        {
            if (source[key] is not JsonValue value || !value.TryGetValue<string>(out var text))
                throw new InvalidOperationException("Employee field '" + key + "' is invalid.");
            text = text.Trim();
            if (text.Length < 1 || text.Length > maximum)
                throw new InvalidOperationException($"Employee field '{key}' must contain 1 to {maximum} characters.");
            source[key] = text;
            return text;
        }

        // The number must be a JSON number from 0 to maximum with at most two decimal places. For
        // example, 12.345 rounds to 12.35, which differs from the original, so it is rejected;
        // 12.34 passes. The value is written back as a decimal.
        static decimal DecimalValue(JsonObject source, string key, decimal maximum)
        {
            if (source[key] is not JsonValue value
                || !value.TryGetValue<decimal>(out var number)
                || number < decimal.Zero
                || number > maximum
                || decimal.Round(number, 2) != number)
                throw new InvalidOperationException("Employee field '" + key + "' is outside the allowed range.");
            source[key] = number;
            return number;
        }

        RequiredText(payload, "first_name", 80);
        RequiredText(payload, "last_name", 80);
        // Occupation is optional here. Only a non-null result from CleanEmployeeField is checked
        // against Occupations.
        var occupation = CleanEmployeeField(payload, "occupation", 40);
        if (occupation is not null && !Occupations.Contains(occupation))
            throw new InvalidOperationException("Select a valid employee occupation.");
        // The hire date must match yyyy-MM-dd exactly, so a month or day without its leading zero
        // fails. It must also fall between the fixed lower bound and today's UTC date.
        var hireDate = RequiredText(payload, "hire_date", 10);
        if (!DateOnly.TryParseExact(hireDate, "yyyy-MM-dd", out var hireDateValue)
            || hireDateValue < new DateOnly(1900, 1, 1)
            || hireDateValue > DateOnly.FromDateTime(DateTime.UtcNow.Date))
            throw new InvalidOperationException("Enter a valid employee hire date.");

        CleanEmployeeField(payload, "address_line_1", 200);
        CleanEmployeeField(payload, "city", 100);
        CleanEmployeeField(payload, "state", 100);
        CleanEmployeeField(payload, "postal_code", 24);
        // RequiredText caps the trimmed value at 2 characters. The result is uppercased, and the
        // regex then demands exactly two ASCII letters: "us" becomes "US", while "u" or "u1" is
        // rejected.
        var country = RequiredText(payload, "country_code", 2).ToUpperInvariant();
        if (!System.Text.RegularExpressions.Regex.IsMatch(country, "^[A-Z]{2}$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            throw new InvalidOperationException("Enter a valid two-letter country code.");
        payload["country_code"] = country;
        // The 12-character cap equals the length of the ###-###-#### form named in the error
        // message. Each number is checked only when present.
        var phone = CleanEmployeeField(payload, "phone", 12);
        var mobile = CleanEmployeeField(payload, "mobile_phone", 12);
        if ((phone is not null && !PhonePattern.IsMatch(phone))
            || (mobile is not null && !PhonePattern.IsMatch(mobile)))
            throw new InvalidOperationException("Phone numbers must use ###-###-####.");
        var email = CleanEmployeeField(payload, "email", 254);
        if (email is not null && !EmailPattern.IsMatch(email))
            throw new InvalidOperationException("Enter a valid employee email address.");
        // The email is lowercased only after it passes the pattern check.
        if (email is not null) payload["email"] = email.ToLowerInvariant();
        // All four numeric fields are required. Pay fields are capped at 9,999,999,999.99 and the
        // commission percent at 100.
        DecimalValue(payload, "hourly_rate", 9_999_999_999.99m);
        DecimalValue(payload, "overtime_rate", 9_999_999_999.99m);
        DecimalValue(payload, "salary", 9_999_999_999.99m);
        DecimalValue(payload, "commission_percent", 100m);
        // When CleanEmployeeField yields null, "not_enrolled" is used. The result, supplied or
        // defaulted, is written back after the allowed-set check.
        var biometric = CleanEmployeeField(payload, "biometric_enrollment_status", 32) ?? "not_enrolled";
        if (!BiometricStatuses.Contains(biometric))
            throw new InvalidOperationException("The biometric enrollment status is invalid.");
        payload["biometric_enrollment_status"] = biometric;
        // is_active must be a JSON boolean. 0, 1 or the string "true" fail the TryGetValue<bool>
        // check.
        if (payload["is_active"] is not JsonValue activeValue || !activeValue.TryGetValue<bool>(out _))
            throw new InvalidOperationException("Employee active status is invalid.");
        // With a credential, its flags overwrite whatever the payload carried. Without one, the
        // payload itself must hold both flags as JSON booleans.
        if (credential is not null)
        {
            payload["clock_time_enabled"] = credential.ClockTimeEnabled;
            payload["point_of_sale_enabled"] = credential.PointOfSaleEnabled;
        }
        else if (payload["clock_time_enabled"] is not JsonValue clockValue
            || !clockValue.TryGetValue<bool>(out _)
            || payload["point_of_sale_enabled"] is not JsonValue posValue
            || !posValue.TryGetValue<bool>(out _))
        {
            throw new InvalidOperationException("Employee access flags are invalid.");
        }
        // An empty array is accepted. Each entry must be a string matching PermissionPattern and
        // appear only once, compared ordinally, so "a" and "A" count as distinct.
        if (payload["permissions"] is not JsonArray permissions || permissions.Count > 200)
            throw new InvalidOperationException("Employee permissions are invalid.");
        var unique = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in permissions)
        {
            if (item is not JsonValue value
                || !value.TryGetValue<string>(out var permission)
                || !PermissionPattern.IsMatch(permission)
                || !unique.Add(permission))
                throw new InvalidOperationException("Employee permissions are invalid or duplicated.");
        }
    }

    /// <summary>
    /// A missing, non-numeric or negative stored value yields 0, which makes the remote cursor
    /// start from the beginning.
    /// </summary>
    public async Task<long> GetRemoteRevisionAsync()
    {
        var value = await GetStateAsync("remote_revision");
        return long.TryParse(value, out var revision) && revision >= 0 ? revision : 0;
    }

    /// <summary>
    /// Checks the entire batch before opening a connection, so one bad change leaves the inbox and
    /// the cursor untouched. Revisions must rise strictly within (current, next], and the last one
    /// must equal next. Gaps are allowed: with current 10 and next 13, both 11,12,13 and 11,13
    /// pass, while 11,12 fails as incomplete and 10 fails as outside the window.
    /// </summary>
    public async Task ReceiveRemoteChangesAsync(
        IReadOnlyList<RemoteChange> changes,
        long nextRevision,
        SystemNodeConfiguration node,
        CancellationToken cancellationToken = default)
    {
        EnsureSchemaCompatible();
        if (!Guid.TryParse(node.OrganizationId, out _) || !Guid.TryParse(node.StoreId, out _))
            throw new InvalidOperationException("The Main Server Gateway is not assigned to a valid organization and store.");
        var currentRevision = await GetRemoteRevisionAsync();
        if (nextRevision < currentRevision)
            throw new InvalidOperationException("Supabase returned a remote cursor older than the local cursor.");
        // An empty batch is valid only when the cursor does not move.
        if (changes.Count == 0 && nextRevision != currentRevision)
            throw new InvalidOperationException("Supabase advanced the remote cursor without returning its changes.");
        var previousRevision = currentRevision;
        foreach (var change in changes)
        {
            if (change.Revision <= previousRevision || change.Revision > nextRevision)
                throw new InvalidOperationException("Supabase returned remote changes outside the requested cursor window.");
            previousRevision = change.Revision;
            ValidateRemoteChange(change, node);
        }
        if (changes.Count > 0 && previousRevision != nextRevision)
            throw new InvalidOperationException("Supabase returned an incomplete remote cursor window.");

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken);

        // Re-delivering a batch after a crash is tolerated. An existing revision is skipped, and
        // its stored entity, action, record, store and checksum must then match. The checksum
        // stands in for the payload comparison. Any mismatch throws and rolls back the whole
        // batch, cursor included.
        foreach (var change in changes)
        {
            await using (var command = connection.CreateCommand())
            {
                command.Transaction = (SqliteTransaction)transaction;
                command.CommandText = """
                    INSERT INTO inbox(revision,entity,action,record_id,store_id,payload_json,checksum,received_utc)
                    VALUES($revision,$entity,$action,$record,$store,$payload,$checksum,$received)
                    ON CONFLICT(revision) DO NOTHING;
                    """;
                command.Parameters.AddWithValue("$revision", change.Revision);
                command.Parameters.AddWithValue("$entity", change.Entity);
                command.Parameters.AddWithValue("$action", change.Action);
                command.Parameters.AddWithValue("$record", change.RecordId);
                command.Parameters.AddWithValue("$store", change.StoreId);
                command.Parameters.AddWithValue("$payload", change.PayloadJson);
                command.Parameters.AddWithValue("$checksum", change.Checksum);
                command.Parameters.AddWithValue("$received", DateTimeOffset.UtcNow.ToString("O"));
                if (await command.ExecuteNonQueryAsync(cancellationToken) == 0)
                {
                    await using var existing = connection.CreateCommand();
                    existing.Transaction = (SqliteTransaction)transaction;
                    existing.CommandText = "SELECT entity,action,record_id,store_id,checksum FROM inbox WHERE revision=$revision;";
                    existing.Parameters.AddWithValue("$revision", change.Revision);
                    await using var reader = await existing.ExecuteReaderAsync(cancellationToken);
                    if (!await reader.ReadAsync(cancellationToken) || reader.GetString(0) != change.Entity
                        || reader.GetString(1) != change.Action || reader.GetString(2) != change.RecordId
                        || reader.GetString(3) != change.StoreId || reader.GetString(4) != change.Checksum)
                        throw new InvalidOperationException($"Remote revision {change.Revision} conflicts with the durable local inbox.");
                }
            }
        }
        // The cursor is stored as text in the same transaction as the inbox rows.
        // GetRemoteRevisionAsync parses it back.
        await using (var state = connection.CreateCommand())
        {
            state.Transaction = (SqliteTransaction)transaction;
            state.CommandText = """
                INSERT INTO edge_state(key,value) VALUES('remote_revision',$revision)
                ON CONFLICT(key) DO UPDATE SET value=$revision;
                """;
            state.Parameters.AddWithValue("$revision", nextRevision.ToString());
            await state.ExecuteNonQueryAsync(cancellationToken);
        }
        await transaction.CommitAsync(cancellationToken);
        // last_success_utc is written after the commit through SetStateAsync, outside the
        // transaction. A log entry is written only for non-empty batches.
        await SetStateAsync("last_success_utc", DateTimeOffset.UtcNow.ToString("O"));
        if (changes.Count > 0)
            await WriteLogAsync(
                "Information",
                "Supabase",
                $"Received {changes.Count} durable remote change(s) through revision {nextRevision}.");
    }

    /// <summary>
    /// Applies unapplied inbox rows in revision order and returns how many were applied. The limit
    /// is clamped to 1..5000, so 0 reads one row and 10000 reads 5000. Skipped changes stay
    /// unapplied and are not counted. The first failure stops the run, but changes committed
    /// earlier stay applied.
    /// </summary>
    public async Task<int> ApplyPendingRemoteChangesAsync(
        SystemNodeConfiguration node,
        int limit = 500,
        CancellationToken cancellationToken = default)
    {
        EnsureSchemaCompatible();
        var applied = 0;
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        var pending = new List<RemoteChange>();
        // Every pending row is read into the list before any change is applied, so the reader is
        // closed before the per-change commands run.
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = """
                SELECT revision,entity,action,record_id,store_id,payload_json,checksum
                FROM inbox WHERE applied_utc IS NULL ORDER BY revision LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 5000));
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            while (await reader.ReadAsync(cancellationToken))
            {
                pending.Add(new RemoteChange(
                    reader.GetInt64(0), reader.GetString(1), reader.GetString(2),
                    reader.GetString(3), reader.GetString(4), reader.GetString(5),
                    reader.GetString(6)));
            }
        }

        foreach (var change in pending)
        {
            // A locally queued write must always win over older remote data. The remote inbox remains
            // durable, so it is reconsidered after the local change reaches Firebird and Supabase.
            await using (var pendingCommand = connection.CreateCommand())
            {
                // Any of these outbox statuses blocks the remote change for that entity and
                // record. Later inbox rows for the same record are skipped the same way.
                pendingCommand.CommandText = """
                    SELECT COUNT(*) FROM outbox
                    WHERE entity=$entity AND record_id=$record
                      AND status IN ('pending','processing','failed','waiting_firebird');
                    """;
                pendingCommand.Parameters.AddWithValue("$entity", change.Entity);
                pendingCommand.Parameters.AddWithValue("$record", change.RecordId);
                if (Convert.ToInt64(await pendingCommand.ExecuteScalarAsync(cancellationToken)) > 0)
                    continue;
            }
            try
            {
                await using var transaction = await connection.BeginTransactionAsync(cancellationToken);
                // Any action other than "delete" is applied as an upsert.
                // ReceiveRemoteChangesAsync only lets "upsert" and "delete" into the inbox.
                if (change.Action == "delete")
                    await DeleteRemoteRecordAsync(connection, (SqliteTransaction)transaction, change, cancellationToken);
                else
                    await UpsertRemoteRecordAsync(connection, (SqliteTransaction)transaction, change, node, cancellationToken);
                // Marking the row applied happens in the same transaction as the data change, so a
                // change is never applied without being marked, or marked without being applied.
                await using var mark = connection.CreateCommand();
                mark.Transaction = (SqliteTransaction)transaction;
                mark.CommandText = "UPDATE inbox SET applied_utc=$applied,last_error=NULL WHERE revision=$revision;";
                mark.Parameters.AddWithValue("$applied", DateTimeOffset.UtcNow.ToString("O"));
                mark.Parameters.AddWithValue("$revision", change.Revision);
                await mark.ExecuteNonQueryAsync(cancellationToken);
                await transaction.CommitAsync(cancellationToken);
                applied++;
            }
            catch (Exception exception)
            {
                // By this point the try block's transaction has been disposed, which rolls back
                // its work. The error is therefore recorded outside it, and the exception is
                // rethrown to stop the run.
                await using var error = connection.CreateCommand();
                error.CommandText = "UPDATE inbox SET last_error=$error WHERE revision=$revision;";
                error.Parameters.AddWithValue("$error", exception.Message);
                error.Parameters.AddWithValue("$revision", change.Revision);
                await error.ExecuteNonQueryAsync(cancellationToken);
                throw;
            }
        }
        if (applied > 0)
            await WriteLogAsync("Information", "Core", $"Applied {applied} Supabase change(s) to the local Main Server database.");
        return applied;
    }

    /// <summary>
    /// Checks the entity and action against fixed sets. The store must match the node's store,
    /// compared case-insensitively. Payload length is measured in characters and capped at 262,144.
    /// The checksum must be 64 lowercase hex digits. A checksum in uppercase hex is rejected even
    /// if the digest is right.
    /// </summary>
    private static void ValidateRemoteChange(RemoteChange change, SystemNodeConfiguration node)
    {
        if ((change.Entity is not ("stores" or "store_employees"))
            || change.Action is not ("upsert" or "delete")
            || !Guid.TryParse(change.RecordId, out _)
            || !Guid.TryParse(change.StoreId, out _)
            || !string.Equals(change.StoreId, node.StoreId, StringComparison.OrdinalIgnoreCase)
            || change.PayloadJson.Length > 256 * 1024
            || !System.Text.RegularExpressions.Regex.IsMatch(change.Checksum, "^[0-9a-f]{64}$", System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            throw new InvalidOperationException("Supabase returned an invalid or out-of-scope remote change.");
        // The SHA-256 of the payload's UTF-8 bytes, as lowercase hex, must equal the supplied
        // checksum exactly.
        var expectedChecksum = Convert.ToHexString(System.Security.Cryptography.SHA256
            .HashData(System.Text.Encoding.UTF8.GetBytes(change.PayloadJson))).ToLowerInvariant();
        if (!string.Equals(expectedChecksum, change.Checksum, StringComparison.Ordinal))
            throw new InvalidOperationException($"Remote change {change.Revision} failed checksum verification.");
        // A delete is checked only up to this point, so its payload is never parsed.
        if (change.Action == "delete") return;
        JsonObject payload;
        try
        {
            payload = JsonNode.Parse(change.PayloadJson) as JsonObject
                      ?? throw new InvalidOperationException("Remote data must be a JSON object.");
        }
        catch (System.Text.Json.JsonException)
        {
            throw new InvalidOperationException("Remote data is not valid JSON.");
        }
        // id and organization_id are compared ordinally, so the text case must match exactly,
        // unlike the case-insensitive store check above.
        if (payload["id"]?.GetValue<string>() != change.RecordId
            || payload["organization_id"]?.GetValue<string>() != node.OrganizationId)
            throw new InvalidOperationException("Remote data is outside the configured organization.");
        // A store change must describe the store it is scoped to, so its record ID must equal its
        // store ID.
        if (change.Entity == "stores")
        {
            if (change.RecordId != change.StoreId)
                throw new InvalidOperationException("Remote store identity is invalid.");
            ValidateStorePayload(payload);
            return;
        }
        if (payload["store_id"]?.GetValue<string>() != change.StoreId)
            throw new InvalidOperationException("Remote employee data is outside the configured store.");
        // Normalization only changes this freshly parsed object. The payload text written to the
        // inbox stays as received.
        ValidateAndNormalizeEmployeePayload(payload);
        // The value is read as a long so that numbers beyond int range are caught by the range
        // check. Fractional values fail TryGetValue<long>.
        if (payload["employee_number"] is not JsonValue number
            || !number.TryGetValue<long>(out var employeeNumber)
            || employeeNumber is < 1 or > int.MaxValue)
            throw new InvalidOperationException("Remote employee number is invalid.");
    }

    /// <summary>
    /// Rejects unknown keys. After trimming, name must be non-blank and at most 160 characters, and
    /// code non-blank and at most 32. is_active must be a JSON boolean. The trimmed values are not
    /// written back.
    /// </summary>
    private static void ValidateStorePayload(JsonObject payload)
    {
        foreach (var property in payload)
            if (!ProductEdgeSyncContract.StorePayloadFields.Contains(property.Key))
                throw new InvalidOperationException("Store field '" + property.Key + "' is not supported.");
        var name = payload["name"]?.GetValue<string>()?.Trim();
        var code = payload["code"]?.GetValue<string>()?.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.Length > 160
            || string.IsNullOrWhiteSpace(code) || code.Length > 32)
            throw new InvalidOperationException("Remote store name or code is invalid.");
        if (payload["is_active"] is not JsonValue active || !active.TryGetValue<bool>(out _))
            throw new InvalidOperationException("Remote store status is invalid.");
    }

    /// <summary>
    /// Runs inside the caller's transaction, so a failure rolls back every delete along with the
    /// inbox mark. Affected-row counts are not checked, so deleting a record that is already gone
    /// succeeds.
    /// </summary>
    private static async Task DeleteRemoteRecordAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        RemoteChange change,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "DELETE FROM local_records WHERE entity=$entity AND record_id=$record;";
        command.Parameters.AddWithValue("$entity", change.Entity);
        command.Parameters.AddWithValue("$record", change.RecordId);
        await command.ExecuteNonQueryAsync(cancellationToken);
        if (change.Entity == "store_employees")
        {
            // An employee delete also removes that employee's sessions and credentials in the same
            // store. Each statement gets the same store and record parameters.
            foreach (var sql in new[]
            {
                "DELETE FROM local_sessions WHERE store_id=$store AND employee_id=$record;",
                "DELETE FROM local_credentials WHERE store_id=$store AND employee_id=$record;"
            })
            {
                await using var child = connection.CreateCommand();
                child.Transaction = transaction;
                child.CommandText = sql;
                child.Parameters.AddWithValue("$store", change.StoreId);
                child.Parameters.AddWithValue("$record", change.RecordId);
                await child.ExecuteNonQueryAsync(cancellationToken);
            }
        }
    }
}
