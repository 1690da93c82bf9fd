/*
 * Keeps the local SQLite edge store in step with changes that are written back to Firebird. A
 * group of checks reads a mapping entry from edge_state and tells whether it names the expected
 * source table. A merge step builds a full department payload from a stored record or a Firebird
 * preview row and overlays a partial patch, with helpers that reshape preview rows into replica
 * payloads. The remaining methods move outbox rows out of the 'waiting_firebird' status:
 * verification releases them to 'pending' or 'confirmed_local', while expiry and cancellation
 * delete them. All of them work through edge_state queue keys, outbox rows and the
 * replica_operations rows that point at those outbox ids.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using OblaRo.PrinterDiscovery;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// Each of these wrappers pairs a repository's mapping key with the source table that entry
    /// must name, and leaves the lookup to HasSimpleCatalogMappingAsync.
    /// </summary>
    private Task<bool> HasMixMatchMappingAsync(string storeId)
    {
        return HasSimpleCatalogMappingAsync(FirebirdMixMatchRepository.MappingKey(storeId), "MIXMATCH");
    }

    private Task<bool> HasDepartmentDiscountMappingAsync(string storeId)
    {
        return HasSimpleCatalogMappingAsync(FirebirdDepartmentDiscountRepository.MappingKey(storeId), "DISCBYDAY");
    }

    private Task<bool> HasInventoryAdjustmentMappingAsync(string storeId)
    {
        return HasSimpleCatalogMappingAsync(FirebirdInventoryAdjustmentService.MappingKey(storeId), "ADJUST");
    }

    private Task<bool> HasSimpleMaintenanceMappingAsync(string entity, string storeId)
    {
        // The expected table comes from the entity's maintenance definition rather than a literal,
        // so one method serves every simple maintenance entity.
        var definition = FirebirdSimpleMaintenanceDefinitions.Require(entity);
        return HasSimpleCatalogMappingAsync(FirebirdSimpleMaintenanceRepository.MappingKey(entity, storeId), definition.Table);
    }

    /// <summary>
    /// Returns true only when the edge_state entry for mappingKey parses as JSON and its
    /// sourceTable property equals expectedTable, ignoring case. For example,
    /// {"sourceTable":"mixmatch"} matches "MIXMATCH". A missing entry or malformed JSON gives false
    /// rather than an exception.
    /// </summary>
    private async Task<bool> HasSimpleCatalogMappingAsync(string mappingKey, string expectedTable)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var read = connection.CreateCommand();
        read.CommandText = "SELECT value FROM edge_state WHERE key=$key;";
        read.Parameters.AddWithValue("$key", mappingKey);
        // The "as string" cast turns a missing row or a NULL value into null, which counts as
        // having no mapping.
        string? value = await read.ExecuteScalarAsync() as string;
        if (value is null)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(value);
            return document.RootElement.TryGetProperty("sourceTable", out var table)
                   && string.Equals(table.GetString(), expectedTable, StringComparison.OrdinalIgnoreCase);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Produces the full department payload to write back. It takes a baseline from the stored
    /// replica record, or else from the matching Firebird preview row, and copies every patch
    /// property over it. It throws when the patch is not a JSON object, has no usable code, or when
    /// neither source holds the department.
    /// </summary>
    private async Task<string> MergeDepartmentPatchWithFirebirdPreviewAsync(
        string storeId,
        string recordId,
        string patchJson)
    {
        JsonObject patch;
        try
        {
            // The JSON literal null parses to a null node and hits the explicit throw. A JSON
            // array or scalar makes AsObject throw InvalidOperationException instead, so both
            // cases surface as InvalidOperationException.
            patch = JsonNode.Parse(patchJson)?.AsObject()
                    ?? throw new InvalidOperationException("The department patch must be a JSON object.");
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("The department patch is not valid JSON.");
        }

        // The code is normalized the same way as the preview keys below so the two can be
        // compared. A missing code becomes "", which is rejected.
        string code = NormalizeDepartmentCode(patch["code"]?.ToString() ?? "");
        if (code.Length == 0)
        {
            throw new InvalidOperationException(
                "Department ID is required before applying a Firebird change.");
        }

        JsonObject? baseline = null;
        await using (var connection = new SqliteConnection(ConnectionString))
        {
            await connection.OpenAsync();

            await using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                    SELECT payload_json
                    FROM local_records
                    WHERE entity='departments' AND store_id=$store AND record_id=$record;
                    """;
                command.Parameters.AddWithValue("$store", storeId);
                command.Parameters.AddWithValue("$record", recordId);
                // A stored record counts as a baseline only when it carries a non-null food_stamp
                // value. A record without it is passed over, and the preview rows are searched
                // instead.
                if (await command.ExecuteScalarAsync() is string existing)
                {
                    var node = JsonNode.Parse(existing)?.AsObject();
                    if (node?["food_stamp"] is not null)
                    {
                        baseline = node;
                    }
                }
            }

            // Scans every preview row for the store and uses the first one whose key normalizes to
            // the patch code. Rows that parse to null are skipped.
            if (baseline is null)
            {
                await using var command = connection.CreateCommand();
                command.CommandText = """
                    SELECT payload_json
                    FROM local_records
                    WHERE entity='firebird_departments_preview_v2' AND store_id=$store;
                    """;
                command.Parameters.AddWithValue("$store", storeId);
                await using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    var preview = JsonNode.Parse(reader.GetString(0))?.AsObject();
                    if (preview is null)
                    {
                        continue;
                    }

                    // sourceKey takes precedence over code. A row with neither yields "", which
                    // can never match, because an empty patch code was already rejected.
                    string sourceKey = preview["sourceKey"]?.ToString()
                                       ?? preview["code"]?.ToString()
                                       ?? "";
                    // An ordinal comparison is enough because both sides are already normalized.
                    // For example, a preview key "007" matches a patch code "7".
                    if (string.Equals(
                            NormalizeDepartmentCode(sourceKey),
                            code,
                            StringComparison.Ordinal))
                    {
                        baseline = DepartmentPreviewToReplicaPayload(preview);
                        break;
                    }
                }
            }
        }

        if (baseline is null)
        {
            throw new InvalidOperationException(
                $"DPTO {code} must be loaded from Firebird before a partial cloud change can be applied.");
        }

        // Patch values replace baseline values key by key, and keys absent from the patch keep
        // their baseline values. DeepClone is needed because a JsonNode can belong to only one
        // parent, and these nodes still belong to the patch.
        foreach (var property in patch)
        {
            baseline[property.Key] = property.Value?.DeepClone();
        }

        return baseline.ToJsonString();
    }

    /// <summary>
    /// Numeric codes are rewritten in canonical invariant form and everything else is trimmed and
    /// upper-cased. For example, " 0042 " becomes "42", "+5" becomes "5" and "dry " becomes "DRY".
    /// A number too large for a long is treated as text.
    /// </summary>
    private static string NormalizeDepartmentCode(string value) =>
        long.TryParse(value.Trim(), out var integer)
            ? integer.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : value.Trim().ToUpperInvariant();

    /// <summary>
    /// Renames the camelCase preview fields to the snake_case keys of the replica payload. Missing
    /// flags default to false, numbers to 0 and picture to "". code and name have no default, so a
    /// missing one is written as a JSON null.
    /// </summary>
    private static JsonObject DepartmentPreviewToReplicaPayload(JsonObject preview)
    {
        return new JsonObject
        {
            ["code"] = preview["code"]?.DeepClone(),
            ["name"] = preview["name"]?.DeepClone(),
            ["food_stamp"] = preview["foodStamp"]?.DeepClone() ?? false,
            ["wic"] = preview["wic"]?.DeepClone() ?? false,
            ["tax_table"] = preview["taxTable"]?.DeepClone() ?? 0,
            ["tax1"] = preview["tax1"]?.DeepClone() ?? false,
            ["tax2"] = preview["tax2"]?.DeepClone() ?? false,
            ["tax3"] = preview["tax3"]?.DeepClone() ?? false,
            ["tax4"] = preview["tax4"]?.DeepClone() ?? false,
            ["tax5"] = preview["tax5"]?.DeepClone() ?? false,
            ["age_check"] = preview["ageCheck"]?.DeepClone() ?? 0,
            ["pos"] = preview["pos"]?.DeepClone() ?? 0,
            ["picture"] = preview["picture"]?.DeepClone() ?? "",
            ["view_pos"] = preview["viewPos"]?.DeepClone() ?? false,
            ["kitchen1"] = preview["kitchen1"]?.DeepClone() ?? false,
            ["kitchen2"] = preview["kitchen2"]?.DeepClone() ?? false
        };
    }

    /// <summary>
    /// Same pattern for sections. Missing hour fields default to "00:00:00", and department_key has
    /// no default.
    /// </summary>
    private static JsonObject SectionPreviewToReplicaPayload(JsonObject preview)
    {
        return new JsonObject
        {
            ["code"] = preview["code"]?.DeepClone(),
            ["name"] = preview["name"]?.DeepClone(),
            ["department_key"] = preview["departmentKey"]?.DeepClone(),
            ["view_pos"] = preview["viewPos"]?.DeepClone() ?? false,
            ["picture"] = preview["picture"]?.DeepClone() ?? "",
            ["markup_default"] = preview["markupDefault"]?.DeepClone() ?? 0,
            ["no_point"] = preview["noPoint"]?.DeepClone() ?? false,
            ["charge_hour"] = preview["chargeHour"]?.DeepClone() ?? 0,
            ["percent"] = preview["percent"]?.DeepClone() ?? false,
            ["hour_start"] = preview["hourStart"]?.DeepClone() ?? "00:00:00",
            ["hour_start_2"] = preview["hourStart2"]?.DeepClone() ?? "00:00:00",
            ["hour_end"] = preview["hourEnd"]?.DeepClone() ?? "00:00:00",
            ["hour_end_2"] = preview["hourEnd2"]?.DeepClone() ?? "00:00:00",
            ["pos"] = preview["pos"]?.DeepClone() ?? 0
        };
    }

    /// <summary>
    /// Categories carry only code and name. This produces the same shape as
    /// SimpleCatalogPreviewToReplicaPayload.
    /// </summary>
    private static JsonObject CategoryPreviewToReplicaPayload(JsonObject preview)
    {
        return new JsonObject
        {
            ["code"] = preview["code"]?.DeepClone(),
            ["name"] = preview["name"]?.DeepClone()
        };
    }

    /// <summary>
    /// Vendor text fields default to "". vendor_type, status and terms default to the string "1",
    /// not a number, while interface_id and credit_limit default to 0.
    /// </summary>
    private static JsonObject VendorPreviewToReplicaPayload(JsonObject preview)
    {
        return new JsonObject
        {
            ["code"] = preview["code"]?.DeepClone(),
            ["name"] = preview["name"]?.DeepClone(),
            ["street"] = preview["street"]?.DeepClone() ?? "",
            ["city"] = preview["city"]?.DeepClone() ?? "",
            ["state"] = preview["state"]?.DeepClone() ?? "",
            ["zip"] = preview["zip"]?.DeepClone() ?? "",
            ["country"] = preview["country"]?.DeepClone() ?? "",
            ["telephone"] = preview["telephone"]?.DeepClone() ?? "",
            ["fax"] = preview["fax"]?.DeepClone() ?? "",
            ["contact_name"] = preview["contactName"]?.DeepClone() ?? "",
            ["contact_phone"] = preview["contactPhone"]?.DeepClone() ?? "",
            ["date_created"] = preview["dateCreated"]?.DeepClone() ?? "",
            ["vendor_type"] = preview["vendorType"]?.DeepClone() ?? "1",
            ["status"] = preview["status"]?.DeepClone() ?? "1",
            ["terms"] = preview["terms"]?.DeepClone() ?? "1",
            ["account_number"] = preview["accountNumber"]?.DeepClone() ?? "",
            ["interface_id"] = preview["interfaceId"]?.DeepClone() ?? 0,
            ["email"] = preview["email"]?.DeepClone() ?? "",
            ["credit_limit"] = preview["creditLimit"]?.DeepClone() ?? 0
        };
    }

    private static JsonObject SimpleCatalogPreviewToReplicaPayload(JsonObject preview)
    {
        return new JsonObject
        {
            ["code"] = preview["code"]?.DeepClone(),
            ["name"] = preview["name"]?.DeepClone()
        };
    }

    /// <summary>
    /// True when the payload is a JSON object that has the property, even if its value is null. A
    /// non-object root or malformed JSON gives false.
    /// </summary>
    private static bool PayloadContainsProperty(string payloadJson, string propertyName)
    {
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            return document.RootElement.ValueKind == JsonValueKind.Object
                   && document.RootElement.TryGetProperty(propertyName, out _);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Department form of MarkFirebirdWriteBackVerifiedAsync. It returns the number of outbox rows
    /// that left 'waiting_firebird'.
    /// </summary>
    public async Task<int> MarkDepartmentWriteBackVerifiedAsync(
        string storeId,
        string recordId,
        CancellationToken cancellationToken = default)
    {
        int released = await MarkFirebirdWriteBackVerifiedAsync(
            "departments", storeId, recordId, cancellationToken);

        return released;
    }

    /// <summary>
    /// The department queue prefix here matches the one DirectFirebirdQueueKey builds for
    /// "departments". Both resolve to the same edge_state entry,
    /// "&lt;prefix&gt;:&lt;storeId&gt;:&lt;recordId&gt;".
    /// </summary>
    public async Task<bool> ExpireDepartmentWriteBackAsync(
        string storeId,
        string recordId,
        string restoredPayloadJson,
        string restoredSourceChecksum,
        TimeSpan minimumAge,
        CancellationToken cancellationToken = default)
    {
        bool expired = await ExpireFirebirdWriteBackAsync(
            "departments",
            "firebird:departments:writeback:v1",
            "firebird:departments:synchronized:v2",
            storeId,
            recordId,
            restoredPayloadJson,
            restoredSourceChecksum,
            minimumAge,
            cancellationToken);

        return expired;
    }

    /// <summary>
    /// Item form of ExpireFirebirdWriteBackAsync, with its own queue and synchronized-checksum
    /// prefixes.
    /// </summary>
    public async Task<bool> ExpireItemWriteBackAsync(
        string storeId,
        string recordId,
        string restoredPayloadJson,
        string restoredSourceChecksum,
        TimeSpan minimumAge,
        CancellationToken cancellationToken = default)
    {
        bool expired = await ExpireFirebirdWriteBackAsync(
            "items",
            "firebird:items:writeback:v2",
            "firebird:items:synchronized:v2",
            storeId,
            recordId,
            restoredPayloadJson,
            restoredSourceChecksum,
            minimumAge,
            cancellationToken);

        return expired;
    }

    /// <summary>
    /// Gives up a Firebird write-back that was queued at least minimumAge ago and never verified:
    /// the queued item and its waiting operations are dropped, the last synchronized checksum
    /// becomes the restored one, and the local record is projected again from the restored
    /// Firebird payload, or deleted when Firebird no longer holds the record. False, with nothing
    /// changed, when no item is queued or it is younger than minimumAge.
    /// </summary>
    private async Task<bool> ExpireFirebirdWriteBackAsync(
        string entity,
        string queuePrefix,
        string synchronizedPrefix,
        string storeId,
        string recordId,
        string? restoredPayloadJson,
        string? restoredSourceChecksum,
        TimeSpan minimumAge,
        CancellationToken cancellationToken)
    {
        // Key layout is prefix:store:record. For example, store S and record 12 give
        // "firebird:items:writeback:v2:S:12" for items.
        var queueKey = $"{queuePrefix}:{storeId}:{recordId}";
        string organizationId;
        await using (var connection = new SqliteConnection(ConnectionString))
        {
            await connection.OpenAsync(cancellationToken);
            await using var transaction = connection.BeginTransaction();
            await using var read = connection.CreateCommand();
            read.Transaction = transaction;
            read.CommandText = "SELECT value FROM edge_state WHERE key=$key;";
            read.Parameters.AddWithValue("$key", queueKey);
            // Returning here disposes the transaction without a commit, and nothing has been
            // written yet.
            if (await read.ExecuteScalarAsync(cancellationToken) is not string queued)
                return false;
            using (var document = JsonDocument.Parse(queued))
            {
                // Expires only when QueuedUtc is at least minimumAge in the past. With a
                // minimumAge of 10 minutes, an entry queued 8 minutes ago returns false, while one
                // queued 12 minutes ago goes on.
                if (document.RootElement.GetProperty("QueuedUtc").GetDateTimeOffset() > DateTimeOffset.UtcNow - minimumAge)
                    return false;
                // The organization id is read before the queue entry is deleted, because the
                // restore below needs it.
                organizationId = document.RootElement.GetProperty("OrganizationId").GetString() ?? "";
            }

            // replica_operations rows are deleted before their outbox rows because they are found
            // through the outbox ids. Reversing the order would leave the subquery empty and the
            // operations in place. A null checksum removes the synchronized entry, and any other
            // value upserts it.
            await using var expire = connection.CreateCommand();
            expire.Transaction = transaction;
            expire.CommandText = """
                DELETE FROM edge_state WHERE key=$key;
                DELETE FROM replica_operations
                WHERE outbox_id IN (
                  SELECT id FROM outbox
                  WHERE entity=$entity AND record_id=$record AND status='waiting_firebird'
                );
                DELETE FROM outbox WHERE entity=$entity AND record_id=$record AND status='waiting_firebird';
                """
                + (restoredSourceChecksum is null
                    ? "DELETE FROM edge_state WHERE key=$synchronized;"
                    : "INSERT INTO edge_state(key,value) VALUES($synchronized,$checksum) ON CONFLICT(key) DO UPDATE SET value=$checksum;");
            expire.Parameters.AddWithValue("$key", queueKey);
            expire.Parameters.AddWithValue("$entity", entity);
            expire.Parameters.AddWithValue("$record", recordId);
            expire.Parameters.AddWithValue("$synchronized", $"{synchronizedPrefix}:{storeId}:{recordId}");
            expire.Parameters.AddWithValue("$checksum", (object?)restoredSourceChecksum ?? DBNull.Value);
            await expire.ExecuteNonQueryAsync(cancellationToken);
            // The commit comes before the restore, so the queue entry and waiting operations are
            // already gone when the record is rewritten on a separate connection.
            await transaction.CommitAsync(cancellationToken);
        }

        // The record is restored through the same projection a Firebird refresh uses.
        if (restoredPayloadJson is null)
            await SaveReplicaDeleteFromFirebirdIfPresentAsync(organizationId, storeId, entity, recordId, cancellationToken);
        else
            await SaveReplicaRecordFromFirebirdAsync(new ReplicaRecordWrite(organizationId, storeId, entity, "upsert", recordId, restoredPayloadJson));
        // The warning is written only after both the deletion and the restore have finished.
        await WriteLogAsync(
            "Warning",
            "Firebird",
            $"The Firebird write-back of {entity}:{recordId} was not verified in time and expired; the local record was restored from Firebird.",
            recordId);
        return true;
    }

    /// <summary>
    /// Accepts only a GUID store id, one of the thirteen listed entities, and a non-blank record id
    /// of at most 200 characters with no surrounding whitespace. The entity list is the same set
    /// that DirectFirebirdQueueKey accepts.
    /// </summary>
    public async Task<int> MarkFirebirdWriteBackVerifiedAsync(
        string entity,
        string storeId,
        string recordId,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(storeId, out _)
            || entity is not ("departments" or "mix_matches" or "sections" or "categories" or "divisions" or "tax_rates" or "groups" or "vendors" or "items" or "tare_weights" or "container_deposits" or "department_discounts" or "inventory_adjustments")
            || string.IsNullOrWhiteSpace(recordId) || recordId != recordId.Trim() || recordId.Length > 200)
        {
            throw new InvalidOperationException("The verified Firebird record identity is invalid.");
        }

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Releases the waiting rows and clears their lease, retry time and last error. In
        // local-only mode they become 'confirmed_local', which the direct-write check and
        // completion below look for; otherwise they become 'pending'. Unlike the receipt update,
        // this one does not filter by store.
        command.CommandText = """
            UPDATE outbox
            SET status=$status, leased_utc=NULL, next_attempt_utc=NULL, last_error=NULL
            WHERE entity=$entity AND record_id=$record AND status='waiting_firebird';
            """;
        command.Parameters.AddWithValue(
            "$status",
            _options.LocalOnlyMode ? "confirmed_local" : "pending");
        command.Parameters.AddWithValue("$entity", entity);
        command.Parameters.AddWithValue("$record", recordId);
        // The returned count comes from this outbox update alone. The receipt update's row count
        // is not used.
        int released = await command.ExecuteNonQueryAsync(cancellationToken);

        await using (var receiptCommand = connection.CreateCommand())
        {
            receiptCommand.Transaction = transaction;
            // Receipts still 'waiting_firebird' for this store and record are moved to
            // 'verified_firebird' in the same transaction, so the outbox and receipts change
            // together or not at all.
            receiptCommand.CommandText = """
                UPDATE cloud_command_receipts
                SET status='verified_firebird', last_error=NULL
                WHERE store_id=$store AND entity=$entity AND record_id=$record
                  AND status='waiting_firebird';
                """;
            receiptCommand.Parameters.AddWithValue("$store", storeId);
            receiptCommand.Parameters.AddWithValue("$entity", entity);
            receiptCommand.Parameters.AddWithValue("$record", recordId);
            await receiptCommand.ExecuteNonQueryAsync(cancellationToken);
        }

        await transaction.CommitAsync(cancellationToken);
        // The cloud sync signal is pulsed only when rows were released for the cloud. It may be
        // absent, in which case the pulse is skipped.
        if (released > 0 && !_options.LocalOnlyMode)
        {
            _cloudSyncSignal?.Pulse();
        }
        // A repeated call finds no waiting rows, returns 0 and writes no log.
        if (released > 0)
        {
            await WriteLogAsync(
                "Information",
                "Firebird",
                _options.LocalOnlyMode
                    ? $"Verified {entity}:{recordId}; {released} local operation(s) confirmed in Firebird."
                    : $"Verified {entity}:{recordId}; {released} operation(s) released for cloud acknowledgement.",
                recordId);
        }

        return released;
    }

    /// <summary>
    /// Removes every local trace of a direct write that failed: the queue entry, the waiting outbox
    /// rows with their replica operations, the store's local record and the record's replica
    /// versions. All of it happens in one transaction, and the caller's error is logged afterwards.
    /// </summary>
    public async Task CancelDirectFirebirdWriteAsync(
        string entity,
        string storeId,
        string recordId,
        string error,
        CancellationToken cancellationToken = default)
    {
        if (!Guid.TryParse(storeId, out _)
            || string.IsNullOrWhiteSpace(recordId)
            || recordId != recordId.Trim()
            || recordId.Length > 200)
        {
            throw new InvalidOperationException("The direct Firebird record identity is invalid.");
        }

        // The key is built before the connection opens. An entity without a direct queue key
        // therefore throws before anything is deleted.
        string queueKey = DirectFirebirdQueueKey(entity, storeId, recordId);
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        await using var queue = connection.CreateCommand();
        queue.Transaction = transaction;
        queue.CommandText = "DELETE FROM edge_state WHERE key=$key;";
        queue.Parameters.AddWithValue("$key", queueKey);
        await queue.ExecuteNonQueryAsync(cancellationToken);

        await using var replicaOperations = connection.CreateCommand();
        replicaOperations.Transaction = transaction;
        replicaOperations.CommandText = """
            DELETE FROM replica_operations
            WHERE outbox_id IN (
              SELECT id FROM outbox
              WHERE entity=$entity AND record_id=$record AND status='waiting_firebird'
            );
            """;
        // As in expiry, operations go first because they are selected through the outbox rows
        // deleted next.
        replicaOperations.Parameters.AddWithValue("$entity", entity);
        replicaOperations.Parameters.AddWithValue("$record", recordId);
        await replicaOperations.ExecuteNonQueryAsync(cancellationToken);

        await using var operations = connection.CreateCommand();
        operations.Transaction = transaction;
        operations.CommandText = """
            DELETE FROM outbox WHERE entity=$entity AND record_id=$record AND status='waiting_firebird';
            """;
        operations.Parameters.AddWithValue("$entity", entity);
        operations.Parameters.AddWithValue("$record", recordId);
        await operations.ExecuteNonQueryAsync(cancellationToken);

        await using var localRecords = connection.CreateCommand();
        localRecords.Transaction = transaction;
        localRecords.CommandText = """
            DELETE FROM local_records WHERE entity=$entity AND record_id=$record AND store_id=$store;
            """;
        localRecords.Parameters.AddWithValue("$entity", entity);
        localRecords.Parameters.AddWithValue("$record", recordId);
        localRecords.Parameters.AddWithValue("$store", storeId);
        await localRecords.ExecuteNonQueryAsync(cancellationToken);

        // replica_versions rows are matched by entity and record only, not by store.
        await using var versions = connection.CreateCommand();
        versions.Transaction = transaction;
        versions.CommandText = """
            DELETE FROM replica_versions WHERE entity=$entity AND record_id=$record;
            """;
        versions.Parameters.AddWithValue("$entity", entity);
        versions.Parameters.AddWithValue("$record", recordId);
        await versions.ExecuteNonQueryAsync(cancellationToken);

        await transaction.CommitAsync(cancellationToken);
        // The caller's message is logged at Error level after the commit, so it is written only
        // once the rows are gone.
        await WriteLogAsync("Error", "Firebird", error, recordId);
    }

    /// <summary>
    /// True only when a 'confirmed_local' outbox row exists for the record and the queue entry is
    /// gone. A waiting write or a still-queued entry gives false. The store id takes part only
    /// through the queue key.
    /// </summary>
    public async Task<bool> IsDirectFirebirdWriteConfirmedAsync(
        string entity,
        string storeId,
        string recordId,
        CancellationToken cancellationToken = default)
    {
        string queueKey = DirectFirebirdQueueKey(entity, storeId, recordId);
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT CASE WHEN
              EXISTS(SELECT 1 FROM outbox WHERE entity=$entity AND record_id=$record AND status='confirmed_local')
              AND NOT EXISTS(SELECT 1 FROM edge_state WHERE key=$key)
            THEN 1 ELSE 0 END;
            """;
        command.Parameters.AddWithValue("$entity", entity);
        command.Parameters.AddWithValue("$record", recordId);
        command.Parameters.AddWithValue("$key", queueKey);
        // SQLite returns the CASE result as an integer, so Convert.ToInt32 yields 1 or 0.
        object? value = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt32(value) == 1;
    }

    /// <summary>
    /// Clears the queue entry and the 'confirmed_local' outbox rows with their operations. Unlike
    /// CancelDirectFirebirdWriteAsync, it keeps the local record and its replica versions.
    /// </summary>
    public async Task CompleteDirectFirebirdWriteAsync(
        string entity,
        string storeId,
        string recordId,
        CancellationToken cancellationToken = default)
    {
        string queueKey = DirectFirebirdQueueKey(entity, storeId, recordId);
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = connection.BeginTransaction();

        await using var queue = connection.CreateCommand();
        queue.Transaction = transaction;
        queue.CommandText = "DELETE FROM edge_state WHERE key=$key;";
        queue.Parameters.AddWithValue("$key", queueKey);
        await queue.ExecuteNonQueryAsync(cancellationToken);

        await using var delete = connection.CreateCommand();
        delete.Transaction = transaction;
        delete.CommandText = """
            DELETE FROM replica_operations
            WHERE outbox_id IN (
              SELECT id FROM outbox
              WHERE entity=$entity AND record_id=$record AND status='confirmed_local'
            );
            DELETE FROM outbox WHERE entity=$entity AND record_id=$record AND status='confirmed_local';
            """;
        delete.Parameters.AddWithValue("$entity", entity);
        delete.Parameters.AddWithValue("$record", recordId);
        await delete.ExecuteNonQueryAsync(cancellationToken);
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// Maps an entity to its edge_state queue key. Departments are built inline, for example
    /// "firebird:departments:writeback:v1:S:12" for store S and record 12. The other entities use
    /// their repository's key, and an unlisted entity throws.
    /// </summary>
    private static string DirectFirebirdQueueKey(string entity, string storeId, string recordId) => entity switch
    {
        "departments" => "firebird:departments:writeback:v1:" + storeId + ":" + recordId,
        "sections" => FirebirdSectionRepository.QueueKey(storeId, recordId),
        "categories" => FirebirdCategoryRepository.QueueKey(storeId, recordId),
        "divisions" => FirebirdDivisionRepository.QueueKey(storeId, recordId),
        "groups" => FirebirdGroupRepository.QueueKey(storeId, recordId),
        "vendors" => FirebirdVendorRepository.QueueKey(storeId, recordId),
        "items" => FirebirdItemRepository.QueueKey(storeId, recordId),
        "tax_rates" => FirebirdTaxTableRepository.QueueKey(storeId, recordId),
        "tare_weights" => FirebirdSimpleMaintenanceRepository.QueueKey("tare_weights", storeId, recordId),
        "container_deposits" => FirebirdSimpleMaintenanceRepository.QueueKey(
            "container_deposits",
            storeId,
            recordId),
        "mix_matches" => FirebirdMixMatchRepository.QueueKey(storeId, recordId),
        "department_discounts" => FirebirdDepartmentDiscountRepository.QueueKey(storeId, recordId),
        "inventory_adjustments" => FirebirdInventoryAdjustmentService.QueueKey(storeId, recordId),
        _ => throw new InvalidOperationException("This maintenance is not a direct Firebird maintenance.")
    };

}
