/*
 * Prepares the JSON payloads that replica writes and deletes need, and answers whether a store has
 * a saved Firebird table mapping. For new departments and sections, it parses the caller's JSON
 * and fills in defaults for any field that is absent or null. For deletes, each reader opens its
 * own SQLite connection and looks in local_records for the stored row. It tries the replica entity
 * first and the Firebird preview entity second, reshapes a preview row into replica field names,
 * and returns the first row that carries the required key fields. The mapping checks read a JSON
 * value from edge_state and compare its sourceTable property with an expected table name, ignoring
 * case.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// Returns compact JSON for a new department, with every default field present; fields the
    /// caller already set are kept. For example, {"code":5,"wic":true} keeps wic as true and gains
    /// food_stamp false, tax_table 0, picture "" and the rest. Text that is not valid JSON and the
    /// literal null both become an InvalidOperationException carrying a department-specific
    /// message.
    /// </summary>
    internal static string CompleteNewDepartmentPayload(string payloadJson)
    {
        JsonObject normalized;
        try
        {
            // JsonNode.Parse returns null for the JSON literal null, which the ?? turns into the
            // "must be a JSON object" error. A root that is not an object makes AsObject throw its
            // own InvalidOperationException, which the JsonException catch below does not
            // intercept.
            normalized = JsonNode.Parse(payloadJson)?.AsObject() ?? throw new InvalidOperationException(
                "Department data must be a JSON object."
            );
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("Department data is not valid JSON.");
        }

        // The JsonObject indexer yields null both for a missing key and for a key holding JSON
        // null, so ??= replaces an explicit null as well as filling a gap.
        normalized["food_stamp"] ??= false;
        normalized["wic"] ??= false;
        normalized["tax_table"] ??= 0;
        normalized["tax1"] ??= false;
        normalized["tax2"] ??= false;
        normalized["tax3"] ??= false;
        normalized["tax4"] ??= false;
        normalized["tax5"] ??= false;
        normalized["age_check"] ??= 0;
        normalized["pos"] ??= 0;
        normalized["picture"] ??= "";
        normalized["view_pos"] ??= false;
        normalized["kitchen1"] ??= false;
        normalized["kitchen2"] ??= false;

        return normalized.ToJsonString();
    }

    /// <summary>
    /// Fills defaults for a new section payload in the same way as departments, with the same parse
    /// errors worded for sections. The four hour fields default to the midnight time string
    /// "00:00:00", and numeric fields default to 0.
    /// </summary>
    private static string CompleteNewSectionPayload(string payloadJson)
    {
        JsonObject normalized;
        try
        {
            normalized = JsonNode.Parse(payloadJson)?.AsObject() ?? throw new InvalidOperationException(
                "Section data must be a JSON object."
            );
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("Section data is not valid JSON.");
        }

        normalized["view_pos"] ??= false;
        normalized["picture"] ??= "";
        normalized["markup_default"] ??= 0;
        normalized["no_point"] ??= false;
        normalized["charge_hour"] ??= 0;
        normalized["percent"] ??= false;
        normalized["hour_start"] ??= "00:00:00";
        normalized["hour_start_2"] ??= "00:00:00";
        normalized["hour_end"] ??= "00:00:00";
        normalized["hour_end_2"] ??= "00:00:00";
        normalized["pos"] ??= 0;

        return normalized.ToJsonString();
    }

    /// <summary>
    /// Finds the stored department row to send with a delete, so the delete carries a full record
    /// and not just an id. Rows whose text is missing, null, or not valid JSON are skipped. A row
    /// that does not meet the field check also falls through to the next source, and if neither
    /// source qualifies the method throws.
    /// </summary>
    private async Task<string> ReadDepartmentDeletePayloadAsync(
        string storeId,
        string recordId
    )
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        // The order matters: a replica row in "departments" wins over the preview row, and the
        // preview is consulted only when the first gives nothing usable.
        foreach (var entity in new[] { "departments", "firebird_departments_preview_v2" })
        {
            var command = connection.CreateCommand();
            command.CommandText = """
                SELECT payload_json FROM local_records
                WHERE entity = $entity AND store_id = $store AND record_id = $record
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$entity", entity);
            command.Parameters.AddWithValue("$store", storeId);
            command.Parameters.AddWithValue("$record", recordId);
            // ExecuteScalarAsync gives null when no row matches and DBNull when payload_json is
            // NULL; neither is a string, so both move on to the next entity.
            if (await command.ExecuteScalarAsync() is not string payloadText)
            {
                continue;
            }

            JsonObject? payload;
            try
            {
                payload = JsonNode.Parse(payloadText)?.AsObject();
            }
            catch (JsonException)
            {
                continue;
            }
            if (payload is null)
            {
                continue;
            }
            if (entity == "firebird_departments_preview_v2")
            {
                // Preview rows are stored in a different shape, so they are converted before the
                // field check below is applied to the converted object.
                payload = DepartmentPreviewToReplicaPayload(payload);
            }
            // A usable department payload must have non-null code and food_stamp values. A preview
            // that converts without them, or a replica row lacking them, falls through to the next
            // source or to the final error.
            if (payload["code"] is not null && payload["food_stamp"] is not null)
            {
                return payload.ToJsonString();
            }
        }

        throw new InvalidOperationException("The department must be loaded from Firebird before it can be deleted safely.");
    }

    /// <summary>
    /// Works like the department reader, but with the sections entities and their preview
    /// converter. Here the whole parse-and-check sequence sits inside one try, so a JsonException
    /// anywhere in it skips to the next entity.
    /// </summary>
    private async Task<string> ReadSectionDeletePayloadAsync(
        string storeId,
        string recordId
    )
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        foreach (var entity in new[] { "sections", "firebird_sections_preview_v2" })
        {
            var command = connection.CreateCommand();
            command.CommandText = """
                SELECT payload_json FROM local_records
                WHERE entity = $entity AND store_id = $store AND record_id = $record
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$entity", entity);
            command.Parameters.AddWithValue("$store", storeId);
            command.Parameters.AddWithValue("$record", recordId);
            if (await command.ExecuteScalarAsync() is not string payloadText)
            {
                continue;
            }

            try
            {
                var payload = JsonNode.Parse(payloadText)?.AsObject();
                if (payload is null)
                {
                    continue;
                }
                if (entity == "firebird_sections_preview_v2")
                {
                    payload = SectionPreviewToReplicaPayload(payload);
                }
                // A section is accepted only when both code and department_key are non-null.
                if (payload["code"] is not null && payload["department_key"] is not null)
                {
                    return payload.ToJsonString();
                }
            }
            catch (JsonException)
            {
            }
        }

        throw new InvalidOperationException("The section must be loaded from Firebird before it can be deleted safely.");
    }

    /// <summary>
    /// Reads the category row for a delete from "categories", then from its preview, requiring
    /// non-null code and name after any preview conversion.
    /// </summary>
    private async Task<string> ReadCategoryDeletePayloadAsync(
        string storeId,
        string recordId
    )
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        foreach (var entity in new[] { "categories", "firebird_categories_preview_v2" })
        {
            var command = connection.CreateCommand();
            command.CommandText = """
                SELECT payload_json FROM local_records
                WHERE entity = $entity AND store_id = $store AND record_id = $record
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$entity", entity);
            command.Parameters.AddWithValue("$store", storeId);
            command.Parameters.AddWithValue("$record", recordId);
            if (await command.ExecuteScalarAsync() is not string payloadText)
            {
                continue;
            }

            try
            {
                var payload = JsonNode.Parse(payloadText)?.AsObject();
                if (payload is null)
                {
                    continue;
                }
                if (entity == "firebird_categories_preview_v2")
                {
                    payload = CategoryPreviewToReplicaPayload(payload);
                }
                if (payload["code"] is not null && payload["name"] is not null)
                {
                    return payload.ToJsonString();
                }
            }
            catch (JsonException)
            {
            }
        }
        throw new InvalidOperationException("The category must be loaded from Firebird before it can be deleted safely.");
    }

    /// <summary>
    /// Divisions use the shared two-source reader; "division" is only the word placed in the error
    /// message.
    /// </summary>
    private Task<string> ReadDivisionDeletePayloadAsync(
        string storeId,
        string recordId
    ) => ReadSimpleCatalogDeletePayloadAsync(
        storeId,
        recordId,
        "divisions",
        "firebird_divisions_preview_v2",
        "division"
    );

    /// <summary>
    /// Groups use the shared two-source reader with their own entity names, and "group" is used in
    /// the error text.
    /// </summary>
    private Task<string> ReadGroupDeletePayloadAsync(
        string storeId,
        string recordId
    ) => ReadSimpleCatalogDeletePayloadAsync(
        storeId,
        recordId,
        "groups",
        "firebird_groups_preview_v2",
        "group"
    );

    /// <summary>
    /// Reads the vendor row for a delete with the same replica-then-preview lookup, accepting a row
    /// that has non-null code and name.
    /// </summary>
    private async Task<string> ReadVendorDeletePayloadAsync(
        string storeId,
        string recordId
    )
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        foreach (var entity in new[] { "vendors", "firebird_vendors_preview_v2" })
        {
            var command = connection.CreateCommand();
            command.CommandText = """
                SELECT payload_json FROM local_records
                WHERE entity = $entity AND store_id = $store AND record_id = $record
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$entity", entity);
            command.Parameters.AddWithValue("$store", storeId);
            command.Parameters.AddWithValue("$record", recordId);
            if (await command.ExecuteScalarAsync() is not string payloadText)
            {
                continue;
            }

            try
            {
                var payload = JsonNode.Parse(payloadText)?.AsObject();
                if (payload is null)
                {
                    continue;
                }
                if (entity == "firebird_vendors_preview_v2")
                {
                    payload = VendorPreviewToReplicaPayload(payload);
                }
                if (payload["code"] is not null && payload["name"] is not null)
                {
                    return payload.ToJsonString();
                }
            }
            catch (JsonException)
            {
            }
        }
        throw new InvalidOperationException("The vendor must be loaded from Firebird before it can be deleted safely.");
    }


    /// <summary>
    /// Items have no preview fallback: only the "items" replica row is read, and it must pass
    /// FirebirdItemWriteBackService.NormalizePayload. When no row exists, the error says the item
    /// must be loaded first. When the row exists but normalisation fails, the error says the data
    /// is incomplete.
    /// </summary>
    private async Task<string> ReadItemDeletePayloadAsync(
        string storeId,
        string recordId
    )
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();

        var query = connection.CreateCommand();
        // The entity is written into the SQL as a literal, so only store and record are bound as
        // parameters.
        query.CommandText = """
            SELECT payload_json FROM local_records
            WHERE entity = 'items' AND store_id = $store AND record_id = $record
            LIMIT 1;
            """;
        query.Parameters.AddWithValue("$store", storeId);
        query.Parameters.AddWithValue("$record", recordId);

        if (await query.ExecuteScalarAsync() is string payloadText)
        {
            try
            {
                var normalized = FirebirdItemWriteBackService.NormalizePayload(payloadText);
                return normalized.ToJsonString();
            }
            catch (Exception exception) when (
                exception is JsonException or InvalidOperationException
            )
            {
                // JSON and normalisation failures are both rethrown as one
                // InvalidOperationException, keeping the original as the inner exception so the
                // cause stays visible.
                throw new InvalidOperationException(
                    "The item data is incomplete and cannot be deleted safely.",
                    exception
                );
            }
        }

        throw new InvalidOperationException("The item must be loaded from Firebird before it can be deleted safely.");
    }

    /// <summary>
    /// Shared reader for catalog entities whose delete payload needs only code and name. For
    /// example, with entity "divisions", previewEntity "firebird_divisions_preview_v2" and label
    /// "division", a miss on both throws "The division must be loaded from Firebird before it can
    /// be deleted safely."
    /// </summary>
    private async Task<string> ReadSimpleCatalogDeletePayloadAsync(
        string storeId,
        string recordId,
        string entity,
        string previewEntity,
        string label
    )
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        foreach (var sourceEntity in new[] { entity, previewEntity })
        {
            var command = connection.CreateCommand();
            command.CommandText = """
                SELECT payload_json FROM local_records
                WHERE entity = $entity AND store_id = $store AND record_id = $record
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$entity", sourceEntity);
            command.Parameters.AddWithValue("$store", storeId);
            command.Parameters.AddWithValue("$record", recordId);
            if (await command.ExecuteScalarAsync() is not string payloadText)
            {
                continue;
            }
            try
            {
                var payload = JsonNode.Parse(payloadText)?.AsObject();
                if (payload is null)
                {
                    continue;
                }
                // The conversion is chosen by comparing with the preview name passed in, so
                // callers control which source counts as the preview.
                if (sourceEntity == previewEntity)
                {
                    payload = SimpleCatalogPreviewToReplicaPayload(payload);
                }
                if (payload["code"] is not null && payload["name"] is not null)
                {
                    return payload.ToJsonString();
                }
            }
            catch (JsonException)
            {
            }
        }
        throw new InvalidOperationException("The " + label + " must be loaded from Firebird before it can be deleted safely.");
    }

/// <summary>
/// Reads a Mix &amp; Match row for a delete. It differs from the other readers in that the preview
/// shape is mapped inline, and it is the v1 preview entity.
/// </summary>
private async Task<string> ReadMixMatchDeletePayloadAsync(
        string storeId,
        string recordId
    )
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        foreach (var entity in new[] { "mix_matches", "firebird_mix_matches_preview_v1" })
        {
            var query = connection.CreateCommand();
            query.CommandText = """
                SELECT payload_json FROM local_records
                WHERE entity = $entity AND store_id = $store AND record_id = $record
                LIMIT 1;
                """;
            query.Parameters.AddWithValue("$entity", entity);
            query.Parameters.AddWithValue("$store", storeId);
            query.Parameters.AddWithValue("$record", recordId);
            if (await query.ExecuteScalarAsync() is not string payloadText)
            {
                continue;
            }
            try
            {
                var payload = JsonNode.Parse(payloadText)?.AsObject();
                if (payload is null)
                {
                    continue;
                }
                if (entity == "firebird_mix_matches_preview_v1")
                {
                    // The preview uses camelCase keys, which are copied one by one to snake_case
                    // replica keys. A key the preview lacks becomes an explicit null property. For
                    // example, {"code":3,"description":"X","offerPrice":1.5} becomes an object
                    // with code 3, description "X", offer_price 1.5, and regular_price and the
                    // other fields null. DeepClone is needed because a node already attached to
                    // one JsonObject cannot be added to another.
                    payload = new JsonObject
                    {
                        ["code"] = payload["code"]?.DeepClone(),
                        ["description"] = payload["description"]?.DeepClone(),
                        ["regular_price"] = payload["regularPrice"]?.DeepClone(),
                        ["offer_price"] = payload["offerPrice"]?.DeepClone(),
                        ["discount_amount"] = payload["discountAmount"]?.DeepClone(),
                        ["margin_percent"] = payload["marginPercent"]?.DeepClone(),
                        ["quantity"] = payload["quantity"]?.DeepClone(),
                        ["purchase_limit"] = payload["purchaseLimit"]?.DeepClone(),
                        ["minimum_purchase"] = payload["minimumPurchase"]?.DeepClone(),
                        ["loyalty"] = payload["loyalty"]?.DeepClone(),
                        ["start_date"] = payload["startDate"]?.DeepClone(),
                        ["end_date"] = payload["endDate"]?.DeepClone(),
                    };
                }
                // An explicit null reads back as null through the indexer, so a preview missing
                // code or description fails this check and falls through.
                if (payload["code"] is not null && payload["description"] is not null)
                {
                    return payload.ToJsonString();
                }
            }
            catch (JsonException)
            {
            }
        }
        throw new InvalidOperationException("The Mix & Match row must be loaded from Firebird before it can be deleted safely.");
    }

    /// <summary>
    /// Reads the delete payload for a simple maintenance entity described by
    /// FirebirdSimpleMaintenanceDefinitions. The preview name comes from
    /// FirebirdSimpleMaintenanceRepository, and the lookup order is replica first, then preview.
    /// </summary>
    private async Task<string> ReadSimpleMaintenanceDeletePayloadAsync(
        string entity,
        string storeId,
        string recordId
    )
    {
        var definition = FirebirdSimpleMaintenanceDefinitions.Require(entity);
        var previewEntity = FirebirdSimpleMaintenanceRepository.PreviewEntity(entity);
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        foreach (var sourceEntity in new[] { entity, previewEntity })
        {
            var command = connection.CreateCommand();
            command.CommandText = """
                SELECT payload_json FROM local_records
                WHERE entity = $entity AND store_id = $store AND record_id = $record
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$entity", sourceEntity);
            command.Parameters.AddWithValue("$store", storeId);
            command.Parameters.AddWithValue("$record", recordId);
            if (await command.ExecuteScalarAsync() is not string payloadText)
            {
                continue;
            }

            try
            {
                var payload = JsonNode.Parse(payloadText)?.AsObject();
                if (payload is null)
                {
                    continue;
                }
                if (sourceEntity == previewEntity)
                {
                    // Preview rows hold their amount under "value". For tare_weights it becomes
                    // "tare"; for every other definition it becomes "price", and "unit" defaults
                    // to 0 when absent or null.
                    payload = definition.Entity == "tare_weights"
                        ? new JsonObject
                        {
                            ["code"] = payload["code"]?.DeepClone(),
                            ["name"] = payload["name"]?.DeepClone(),
                            ["tare"] = payload["value"]?.DeepClone(),
                        }
                        : new JsonObject
                        {
                            ["code"] = payload["code"]?.DeepClone(),
                            ["name"] = payload["name"]?.DeepClone(),
                            ["price"] = payload["value"]?.DeepClone(),
                            ["unit"] = payload["unit"]?.DeepClone() ?? JsonValue.Create(0),
                        };
                }

                // Here a row that lacks code or name is skipped explicitly, so the preview still
                // gets its turn.
                if (payload["code"] is null || payload["name"] is null)
                {
                    continue;
                }
                // Code 0 is the protected NONE row. A code whose text parses to 0, such as 0 or
                // "00", throws. That exception is not a JsonException, so it leaves the loop at
                // once without trying the preview. A non-numeric code such as "A1" does not parse
                // and is returned normally.
                if (int.TryParse(payload["code"]?.ToString(), out var recordCode) && recordCode == 0)
                {
                    throw new InvalidOperationException(
                        "The protected " + definition.Table + " 0 · NONE record cannot be deleted."
                    );
                }
                return payload.ToJsonString();
            }
            catch (JsonException)
            {
            }
        }

        throw new InvalidOperationException(
            "The " + definition.Label + " must be loaded from Firebird before it can be deleted safely."
        );
    }

    /// <summary>
    /// Reads a department discount row for a delete. The v1 preview maps departmentKey, weekday,
    /// discountPercent, startTime and endTime to their snake_case replica names. Acceptance needs
    /// non-null department_key and weekday, since these rows have no code field.
    /// </summary>
    private async Task<string> ReadDepartmentDiscountDeletePayloadAsync(string storeId, string recordId)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        foreach (var entity in new[] { "department_discounts", "firebird_department_discounts_preview_v1" })
        {
            var query = connection.CreateCommand();
            query.CommandText = """
                SELECT payload_json FROM local_records
                WHERE entity = $entity AND store_id = $store AND record_id = $record
                LIMIT 1;
                """;
            query.Parameters.AddWithValue("$entity", entity);
            query.Parameters.AddWithValue("$store", storeId);
            query.Parameters.AddWithValue("$record", recordId);
            if (await query.ExecuteScalarAsync() is not string payloadText)
            {
                continue;
            }
            try
            {
                var payload = JsonNode.Parse(payloadText)?.AsObject();
                if (payload is null)
                {
                    continue;
                }

                if (entity == "firebird_department_discounts_preview_v1")
                {
                    payload = new JsonObject
                    {
                        ["department_key"] = payload["departmentKey"]?.DeepClone(),
                        ["weekday"] = payload["weekday"]?.DeepClone(),
                        ["discount_percent"] = payload["discountPercent"]?.DeepClone(),
                        ["start_time"] = payload["startTime"]?.DeepClone(),
                        ["end_time"] = payload["endTime"]?.DeepClone(),
                    };
                }

                if (payload["department_key"] is not null && payload["weekday"] is not null)
                {
                    return payload.ToJsonString();
                }
            }
            catch (JsonException)
            {
            }
        }
        throw new InvalidOperationException("The department discount row must be loaded from Firebird before it can be deleted safely.");
    }

/// <summary>
/// Returns true only when the store's department mapping in edge_state names DPTO as its
/// sourceTable. For example, {"sourceTable":"dpto"} matches because the comparison ignores case. A
/// missing row, a non-string value, invalid JSON, or a missing sourceTable all return false.
/// </summary>
private async Task<bool> HasDptoMappingAsync(string storeId)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // edge_state is read as a key-value store, and the value is expected to be a JSON text.
        command.CommandText = "SELECT value FROM edge_state WHERE key = $key;";
        // Unlike the other checks, this key is built here from a fixed prefix plus the store id,
        // not from a repository helper.
        command.Parameters.AddWithValue(
            "$key",
            "firebird:departments:mapping:v2:" + storeId
        );
        if (await command.ExecuteScalarAsync() is not string mappingText)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(mappingText);
            return document.RootElement.TryGetProperty("sourceTable", out var source)
                && string.Equals(
                    source.GetString(),
                    "DPTO",
                    StringComparison.OrdinalIgnoreCase
                );
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Same check as for departments, using the key from FirebirdSectionRepository.MappingKey and
    /// expecting sourceTable SECTION, ignoring case.
    /// </summary>
    private async Task<bool> HasSectionMappingAsync(string storeId)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM edge_state WHERE key = $key;";
        command.Parameters.AddWithValue(
            "$key",
            FirebirdSectionRepository.MappingKey(storeId)
        );
        if (await command.ExecuteScalarAsync() is not string mappingText)
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(mappingText);
            return document.RootElement.TryGetProperty("sourceTable", out var source)
                && string.Equals(
                    source.GetString(),
                    "SECTION",
                    StringComparison.OrdinalIgnoreCase
                );
        }
        catch (JsonException)
        {
            return false;
        }
    }


    /// <summary>
    /// Category mapping check: the key comes from FirebirdCategoryRepository.MappingKey, and only a
    /// sourceTable of CATEGORY, ignoring case, gives true.
    /// </summary>
    private async Task<bool> HasCategoryMappingAsync(string storeId)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM edge_state WHERE key = $key;";
        command.Parameters.AddWithValue(
            "$key",
            FirebirdCategoryRepository.MappingKey(storeId)
        );
        if (await command.ExecuteScalarAsync() is not string mappingText)
        {
            return false;
        }
        try
        {
            using var document = JsonDocument.Parse(mappingText);
            return document.RootElement.TryGetProperty("sourceTable", out var source)
                && string.Equals(
                    source.GetString(),
                    "CATEGORY",
                    StringComparison.OrdinalIgnoreCase
                );
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Divisions delegate to the shared mapping check, with the expected table name "SELECTION".
    /// </summary>
    private Task<bool> HasDivisionMappingAsync(string storeId) =>
        HasSimpleCatalogMappingAsync(
FirebirdDivisionRepository.MappingKey(storeId),
            "SELECTION"
        );

    /// <summary>
    /// Groups are checked against the table name "FAMILY" through the shared mapping check.
    /// </summary>
    private Task<bool> HasGroupMappingAsync(string storeId) =>
        HasSimpleCatalogMappingAsync(
FirebirdGroupRepository.MappingKey(storeId),
            "FAMILY"
        );

    /// <summary>
    /// Vendors are checked against "VENDOR" through the shared mapping check.
    /// </summary>
    private Task<bool> HasVendorMappingAsync(string storeId) =>
        HasSimpleCatalogMappingAsync(
FirebirdVendorRepository.MappingKey(storeId),
            "VENDOR"
        );

    /// <summary>
    /// Items are checked against "ITEMS" through the shared mapping check, using the key from
    /// FirebirdItemRepository.
    /// </summary>
    private Task<bool> HasItemMappingAsync(string storeId) =>
        HasSimpleCatalogMappingAsync(
FirebirdItemRepository.MappingKey(storeId),
            "ITEMS"
        );

    /// <summary>
    /// Tax tables are checked against "TAXTABLE" through the shared mapping check.
    /// </summary>
    private Task<bool> HasTaxTableMappingAsync(string storeId) =>
        HasSimpleCatalogMappingAsync(
FirebirdTaxTableRepository.MappingKey(storeId),
            "TAXTABLE"
        );
}
