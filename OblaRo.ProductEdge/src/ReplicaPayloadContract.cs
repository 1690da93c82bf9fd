/*
 * Holds one fixed field schema per store-maintenance entity and applies it to JSON payloads in two
 * steps. Normalize trims text fields and text-list items, and for tax_rates it also upper-cases
 * the tax names and rounds the rates. Validate throws InvalidOperationException at the first
 * problem it finds: a non-empty delete payload, an unknown entity, an unknown or missing field, or
 * a wrong type, length, allowed value or range. Both methods read only the static Schemas table,
 * which the small factory helpers build once. Validate rejects text with surrounding whitespace,
 * so a padded payload passes only after it has gone through Normalize.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OblaRo.ProductEdge;

/// <summary>
/// Defines the provider-independent differences that must be rejected before either outbox accepts a
/// store-maintenance request. This contract is intentionally deterministic: remote survival must not
/// depend on optional .NET data annotations or validators being present during a restart window.
/// </summary>
public static class ReplicaPayloadContract
{
    /// <summary>
    /// Type holds one of the literal tags "string", "number", "integer", "boolean" or
    /// "string_array", and Validate branches on these exact strings. MaximumLength is a character
    /// limit, and for a text list it applies to each item. Minimum and Maximum are inclusive
    /// bounds, and a null bound is not checked. Values, when set, is the complete set of accepted
    /// texts.
    /// </summary>
    private sealed record Field(
        string Type,
        bool Required = false,
        int? MaximumLength = null,
        decimal? Minimum = null,
        decimal? Maximum = null,
        IReadOnlySet<string>? Values = null);

    /// <summary>
    /// With no listed values, Values stays null and any text within the length limit is accepted.
    /// Otherwise the set is ordinal and case-sensitive: Text(true, 4, "1", "2") accepts only "1" or
    /// "2", and Text(true, null, "add", "subtract") has no length limit at all.
    /// </summary>
    private static ReplicaPayloadContract.Field Text(
        bool required = false,
        int? maximumLength = null,
        params string[] values) =>
        new(
            "string",
            required,
            maximumLength,
            null,
            null,
            values.Length == 0 ? null :
                values.ToHashSet(StringComparer.Ordinal));

    /// <summary>
    /// Fractional values are allowed here. Number() with no arguments describes an optional field
    /// that accepts any JSON number a decimal can hold.
    /// </summary>
    private static ReplicaPayloadContract.Field Number(
        bool required = false,
        decimal? minimum = null,
        decimal? maximum = null) =>
        new("number", required, null, minimum, maximum);

    /// <summary>
    /// Validate additionally requires a whole value by comparing it with decimal.Truncate. For
    /// example, 12.0 passes because it truncates to 12, while 12.5 fails.
    /// </summary>
    private static ReplicaPayloadContract.Field Integer(
        bool required = false,
        decimal? minimum = null,
        decimal? maximum = null) =>
        new("integer", required, null, minimum, maximum);

    /// <summary>
    /// Only JSON true and false are accepted, so the string "true" or the number 1 is rejected.
    /// </summary>
    private static ReplicaPayloadContract.Field Boolean(bool required = false) => new("boolean", required);
    /// <summary>
    /// The maximumLength argument limits each item's length, not the item count. Validate caps the
    /// count separately at 500.
    /// </summary>
    private static ReplicaPayloadContract.Field StringArray(bool required = false, int? maximumLength = null) =>
        new("string_array", required, maximumLength);

    /// <summary>
    /// ToDictionary throws on a repeated name, so a duplicated field inside one schema makes the
    /// static initializer fail. The ordinal comparer makes field names case-sensitive, so "Code"
    /// would count as an unknown field.
    /// </summary>
    private static IReadOnlyDictionary<string, ReplicaPayloadContract.Field> Fields(
        params (string Name, ReplicaPayloadContract.Field Field)[] fields) =>
        fields.ToDictionary(static field => field.Name, static field => field.Field,
            StringComparer.Ordinal);

    /// <summary>
    /// Builds the shared shape of a required code (20) and name (120), an optional description
    /// (240), and a required is_active flag. modifier_classes uses it without a description.
    /// </summary>
    private static IReadOnlyDictionary<string, ReplicaPayloadContract.Field> CodeNameFields(
        bool includeDescription = false)
    {
        var fields = new List<(string Name, ReplicaPayloadContract.Field Field)>
        {
            ("code", Text(true, 20)), ("name", Text(true, 120))
        };
        if (includeDescription) fields.Add(("description", Text(false, 240)));
        fields.Add(("is_active", Boolean(true)));
        return Fields(fields.ToArray());
    }

    /// <summary>
    /// Keyed by entity name with case-sensitive matching. Normalize returns an entity missing from
    /// this table unchanged, while Validate rejects it for every action except delete.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, ReplicaPayloadContract.Field>>
        Schemas = new Dictionary<string, IReadOnlyDictionary<string, ReplicaPayloadContract.Field>>(
            StringComparer.Ordinal)
        {
            ["store_settings"] = Fields(
                ("business_name", Text(true, 160)), ("phone", Text(false, 24)), ("email", Text(false, 254)),
                ("address", Text(false, 240)), ("city", Text(false, 100)), ("state", Text(false, 100)),
                ("postal_code", Text(false, 24)), ("timezone", Text(true, 100))),
            ["stations"] = Fields(
                ("code", Text(true, 8)), ("name", Text(true, 120)),
                ("station_number", Integer(true, 1, 99)), ("is_active", Boolean(true))),
            // TAXTABLE is a POS compatibility feature, not a configurable tax register. Keep only the single
            // fixed rate setup row; never create, update, or delete TAXTABLE rows for other table codes.
            ["tax_rates"] = Fields(
                ("code", Text(true, 10)),
                ("name_tax1", Text(true, 40)), ("value_tax1", Number(true, 0m, 100m)),
                ("name_tax2", Text(true, 40)), ("value_tax2", Number(true, 0m, 100m)),
                ("name_tax3", Text(true, 40)), ("value_tax3", Number(true, 0m, 100m)),
                ("name_tax4", Text(true, 40)), ("value_tax4", Number(true, 0m, 100m)),
                ("name_tax5", Text(true, 40)), ("value_tax5", Number(true, 0m, 100m))),
            ["customers"] = Fields(
                ("account_number", Text(true, 32)), ("first_name", Text(true, 80)), ("last_name", Text(true, 80)),
                ("company", Text(false, 160)), ("email", Text(false, 254)), ("phone", Text(false, 24)),
                ("balance", Number(false, 0m, 9999999999.99m)), ("is_active", Boolean(true))),
            ["loyalty_accounts"] = Fields(
                ("customer_key", Text(true, 200)), ("member_number", Text(true, 40)),
                ("points", Number(true, 0m, 999999999m)), ("is_active", Boolean(true))),
            ["departments"] = Fields(
                ("code", Text(true, 20)), ("name", Text(true, 30)), ("description", Text(false, 240)),
                ("is_active", Boolean(false)), ("food_stamp", Boolean(false)), ("wic", Boolean(false)),
                ("tax_table", Integer(false, 0, 32767)), ("tax1", Boolean(false)), ("tax2", Boolean(false)),
                ("tax3", Boolean(false)), ("tax4", Boolean(false)), ("tax5", Boolean(false)),
                ("age_check", Integer(false, 0, 32767)), ("pos", Integer(false, 0, 2147483647)),
                ("picture", Text(false, 20)), ("view_pos", Boolean(false)),
                ("kitchen1", Boolean(false)), ("kitchen2", Boolean(false))),
            ["divisions"] = Fields(("code", Text(true, 10)), ("name", Text(true, 25))),
            ["sections"] = Fields(
                ("code", Text(true, 10)), ("name", Text(true, 25)), ("department_key", Text(true, 10)),
                ("view_pos", Boolean(false)), ("picture", Text(false, 20)),
                ("markup_default", Number(true, -9999999999.99m, 9999999999.99m)), ("no_point", Boolean(false)),
                ("charge_hour", Number(true, 0m, 9999999999.99m)), ("percent", Boolean(false)),
                ("hour_start", Text(true, 20)), ("hour_start_2", Text(true, 10)),
                ("hour_end", Text(true, 20)), ("hour_end_2", Text(true, 20)),
                ("pos", Integer(true, 0, 2147483647))),
            ["categories"] = Fields(("code", Text(true, 10)), ("name", Text(true, 25))),
            ["groups"] = Fields(("code", Text(true, 10)), ("name", Text(true, 25))),
            ["items"] = Fields(
                ("code", Text(true, 10)), ("upc", Text(true, 16)), ("description", Text(true, 50)),
                ("department_key", Text(true, 10)), ("section_key", Text(true, 10)),
                ("category_key", Text(true, 10)), ("group_key", Text(true, 10)),
                ("division_key", Text(true, 10)), ("vendor_key", Text(true, 10)),
                ("reference", Text(false, 20)), ("location", Text(false, 12)), ("wildcard", Text(false, 25)),
                ("tax_table", Integer(true, 0, 32767)), ("cost", Number(true, 0m, 9999999999.99m)),
                ("price1", Number(true, 0m, 9999999999.99m)),
                ("vprice1", Number(true, -9999999999.99m, 9999999999.99m)),
                ("price2", Number(true, 0m, 9999999999.99m)),
                ("vprice2", Number(true, -9999999999.99m, 9999999999.99m)),
                ("price3", Number(true, 0m, 9999999999.99m)),
                ("vprice3", Number(true, -9999999999.99m, 9999999999.99m)),
                ("price4", Number(true, 0m, 9999999999.99m)),
                ("vprice4", Number(true, -9999999999.99m, 9999999999.99m)),
                ("price5", Number(true, 0m, 9999999999.99m)),
                ("vprice5", Number(true, -9999999999.99m, 9999999999.99m)),
                ("fprice1", Number(false, 0m, 9999999999.99m)), ("fprice2", Number(false, 0m, 9999999999.99m)),
                ("fprice3", Number(false, 0m, 9999999999.99m)), ("fprice4", Number(false, 0m, 9999999999.99m)),
                ("fprice5", Number(false, 0m, 9999999999.99m)), ("point_bonus", Integer(true, 0, 32767)),
                ("mix", Integer(true, 0, 32767)), ("deli", Boolean(false)), ("wic", Boolean(false)),
                ("food_stamp", Boolean(false)), ("max_on_hand", Number(true, 0m, 9999999999.99m)),
                ("order_point", Number(true, 0m, 9999999999.99m)), ("min_on_hand", Number(true, 0m, 9999999999.99m)),
                ("date_created", Text(true, 10)), ("measure", Integer(true, 0, 32767)),
                ("case_qty", Number(true, 0m, 9999999999.99m)), ("kit", Boolean(false)),
                ("serial", Integer(true, 0, 3)), ("image_path", Text(false, 25)),
                ("not_discount", Boolean(false)), ("controlled", Boolean(false)),
                ("qty_ask", Boolean(false)), ("price_ask", Boolean(false)),
                ("users", Integer(true, 0, 32767)), ("date_updated", Text(true, 10)),
                ("add_plus_tax", Integer(true, 0, 32767)), ("kitchen", Integer(true, 0, 32767)),
                ("volume", Number(true, 0m, 9999999999.99m)), ("unit_price", Number(true, 0m, 9999999999.99m)),
                ("unit_symbol", Text(false, 10)), ("unit", Integer(true, 0, 32767)),
                ("bar", Integer(true, 0, 32767)), ("case_cost", Number(true, 0m, 9999999999.99m)),
                ("kds", Integer(true, 0, 2147483647)), ("kds_description", Text(false, 16)),
                ("unit_sale1", Integer(true, 0, 32767)), ("unit_sale2", Integer(true, 0, 32767)),
                ("unit_sale3", Integer(true, 0, 32767)), ("unit_sale4", Integer(true, 0, 32767)),
                ("unit_sale5", Integer(true, 0, 32767)), ("unit_name1", Text(true, 40)),
                ("unit_name2", Text(false, 40)), ("unit_name3", Text(false, 40)),
                ("unit_name4", Text(false, 40)), ("unit_name5", Text(false, 40)),
                ("tax1", Boolean(false)), ("tax2", Boolean(false)), ("tax3", Boolean(false)),
                ("tax4", Boolean(false)), ("tax5", Boolean(false)),
                ("num_stock1", Text(false, 40)), ("num_stock2", Text(false, 40)), ("num_stock3", Text(false, 40)),
                ("markup_default", Number(true, -9999999999.99m, 9999999999.99m)), ("apl_no", Text(false, 40)),
                ("x_sort", Integer(true, 0, 2147483647)), ("auxiliary_upcs", StringArray(false, 40))),
            ["mix_matches"] = Fields(
                ("code", Text(true, 10)), ("description", Text(true, 25)),
                ("regular_price", Number(true, 0m, 9999999999.99m)), ("offer_price", Number(true, 0m, 9999999999.99m)),
                ("discount_amount", Number(true, 0m, 9999999999.99m)), ("margin_percent", Number(true, 0m, 999999.99m)),
                ("quantity", Integer(true, 1, 32767)), ("purchase_limit", Integer(true, 0, 32767)),
                ("minimum_purchase", Number(true, 0m, 9999999999.99m)), ("loyalty", Integer(true, 0, 32767)),
                ("start_date", Text(false, 10)), ("end_date", Text(false, 10))),
            ["department_discounts"] = Fields(
                ("department_key", Text(true, 10)), ("weekday", Integer(true, 1, 7)),
                ("discount_percent", Number(true, 0m, 100m)), ("start_time", Text(true, 8)),
                ("end_time", Text(true, 8))),
            ["inventory_adjustments"] = Fields(
                ("adjustment_number", Text(false, 40)), ("group_adjustment", Integer(false, 1, null)),
                ("item_key", Text(true, 200)), ("upc", Text(false, 16)), ("description", Text(false, 50)),
                ("quantity", Number(true, 0.0001m, 999999999m)),
                ("operation", Text(true, null, "add", "subtract")), ("account", Integer(true, 1, 3)),
                ("reason", Text(true, 40)), ("previous_balance", Number()), ("new_balance", Number()),
                ("cost", Number()), ("price", Number()), ("firebird_user_id", Integer(true, 0, 2147483647)),
                ("action", Text(false, 3, "ENT", "EXT")), ("adjusted_at", Text(true, 40))),
            ["inventory_balances"] = Fields(
                ("item_key", Text(true, 200)), ("item_code", Text(true, 10)),
                ("balance", Number(true, -9999999999.99m, 9999999999.99m))),
            ["tare_weights"] = Fields(
                ("code", Text(true, 5)), ("name", Text(true, 20)),
                ("tare", Number(true, 0m, 999999.9999m))),
            ["container_deposits"] = Fields(
                ("code", Text(true, 5)), ("name", Text(true, 30)),
                ("price", Number(true, 0m, 9999999999.99m)), ("unit", Integer(true, 0, 2147483647))),
            ["modifier_classes"] = CodeNameFields(),
            ["modifiers"] = Fields(
                ("class_key", Text(true, 200)), ("code", Text(true, 20)), ("name", Text(true, 120)),
                ("price", Number(true, 0m, 9999999999.99m)), ("is_active", Boolean(true))),
            ["vendors"] = Fields(
                ("code", Text(true, 10)), ("name", Text(true, 40)), ("street", Text(false, 40)),
                ("city", Text(false, 20)), ("state", Text(false, 3)), ("zip", Text(false, 14)),
                ("country", Text(false, 20)), ("telephone", Text(false, 10)), ("fax", Text(false, 20)),
                ("contact_name", Text(false, 30)), ("contact_phone", Text(false, 10)),
                ("date_created", Text(false, 10)), ("vendor_type", Text(true, 4, "1", "2")),
                ("status", Text(true, 4, "1", "2")),
                ("terms", Text(true, 4, "1", "2", "3", "4", "5", "6", "7")),
                ("account_number", Text(false, 15)), ("interface_id", Integer(true, 0, 2147483647)),
                ("email", Text(false, 45)), ("credit_limit", Number(true, -9999999999.99m, 9999999999.99m))),
            ["purchase_orders"] = Fields(
                ("order_number", Text(true, 40)), ("vendor_key", Text(true, 200)),
                ("status", Text(true, null, "draft", "submitted", "partial", "received", "cancelled")),
                ("order_date", Text(true, 10)), ("total", Number(true, 0m, 9999999999.99m))),
            ["receiving_documents"] = Fields(
                ("document_number", Text(true, 40)), ("vendor_key", Text(true, 200)),
                ("purchase_order_key", Text(false, 200)), ("received_at", Text(true, 40)),
                ("total", Number(true, 0m, 9999999999.99m))),
            ["vendor_returns"] = Fields(
                ("return_number", Text(true, 40)), ("vendor_key", Text(true, 200)),
                ("return_date", Text(true, 10)), ("reason", Text(false, 240)),
                ("total", Number(true, 0m, 9999999999.99m))),
            ["time_clock_entries"] = Fields(
                ("employee_key", Text(true, 200)), ("clock_in", Text(true, 40)),
                ("clock_out", Text(false, 40)), ("station_code", Text(false, 8)), ("note", Text(false, 240)))
        };

    /// <summary>
    /// Returns a new element that does not depend on the caller's JsonDocument. The pass-through
    /// path clones the payload, and the normal path reserializes it. Fields outside the schema are
    /// copied as they stand, so Validate can still reject them.
    /// </summary>
    public static JsonElement Normalize(string entity, JsonElement payload)
    {
        // Non-object payloads and unknown entities skip every normalization step. Validate then
        // reports them rather than this method.
        if (!Schemas.TryGetValue(entity, out var schema) ||
            payload.ValueKind != JsonValueKind.Object) return payload.Clone();
        // Re-parses the raw text into a mutable node tree. The null-forgiving operator holds
        // because an object payload never parses to a JSON null.
        var value = JsonNode.Parse(payload.GetRawText())!.AsObject();
        // Visits schema fields only. A value of the wrong JSON type is left untouched, so a number
        // in a text field still reaches Validate and fails there.
        foreach (var (name, field) in schema)
        {
            // String items are trimmed, so [" 0123 ", "456"] becomes ["0123", "456"]. Non-string
            // items are deep-cloned because a node that still belongs to the old array cannot be
            // added to a new one. Null items stay null, and Validate then rejects them as
            // non-text.
            if (field.Type == "string_array" && value[name] is JsonArray array)
                value[name] = new JsonArray(array.Select(item => item is JsonValue text &&
                    text.TryGetValue<string>(out var trimmed)
                    ? JsonValue.Create(trimmed.Trim()) : item?.DeepClone()).ToArray());
            else if (field.Type == "string" && value[name] is JsonValue scalar &&
                scalar.TryGetValue<string>(out var trimmed)) value[name] = trimmed.Trim();
        }
        // This runs after trimming, so a name of " vat " becomes "VAT". Each rate is rounded to
        // four places away from zero: 7.12345 becomes 7.1235, and 7.00005 becomes 7.0001. A rate
        // sent as a string is left for Validate to reject.
        if (entity == "tax_rates")
        {
            foreach (var name in Enumerable.Range(1, 5).Select(index => $"name_tax{index}"))
                if (value[name] is JsonValue text && text.TryGetValue<string>(out var upper))
                    value[name] = upper.ToUpperInvariant();
            foreach (var name in Enumerable.Range(1, 5).Select(index => $"value_tax{index}"))
                if (value[name] is JsonValue number && number.TryGetValue<decimal>(out var rate))
                    value[name] = decimal.Round(rate, 4, MidpointRounding.AwayFromZero);
        }
        // Produces a fresh element from the mutated tree, which carries every original field plus
        // the normalized values.
        return JsonSerializer.SerializeToElement(value);
    }

    /// <summary>
    /// Returns normally only when the payload passes every check. allowUnknownFields turns off the
    /// unknown-field check. requireRequiredFields set to false lets required fields be absent and
    /// required text be empty, but every field that is present is still checked for type, length,
    /// allowed values and range.
    /// </summary>
    public static void Validate(
        string entity,
        string action,
        JsonElement payload,
        bool allowUnknownFields = false,
        bool requireRequiredFields = true)
    {
        // Delete is checked before the schema lookup, so any entity name is accepted for a delete.
        // The payload must then be an object with no properties. EnumerateObject itself throws
        // InvalidOperationException for a non-object, so an array or null payload also fails here.
        if (action == "delete")
        {
            if (payload.EnumerateObject().Any())
                throw new InvalidOperationException("A deleted store record must use an empty payload.");
            return;
        }
        // This and all later steps also expect an object payload. TryGetProperty and
        // EnumerateObject throw InvalidOperationException on any other kind.
        if (!Schemas.TryGetValue(entity, out var schema))
            throw new InvalidOperationException("This store maintenance schema is not available in the installed Product Edge version.");
        // Runs ahead of the general field loop, so the setup code must be the exact string "1"
        // even when requireRequiredFields is false. A numeric 1 or a padded " 1" is rejected.
        if (entity == "tax_rates" &&
            (!payload.TryGetProperty("code", out var code) || code.ValueKind != JsonValueKind.String ||
             code.GetString() != "1"))
            throw new InvalidOperationException("TAXTABLE must use its single setup record with code 1.");

        // Reject instead of ignoring unknown fields so a stale writer cannot acknowledge data that a
        // newer Product Edge no longer recognizes as the same canonical record.
        foreach (var property in payload.EnumerateObject())
            if (!allowUnknownFields && !schema.ContainsKey(property.Name))
                throw new InvalidOperationException($"Store maintenance field '{property.Name}' is not supported.");
        // Only schema fields are checked here. A field that is present with a JSON null value does
        // not count as missing and fails its type check instead, so an optional field must be
        // omitted rather than sent as null.
        foreach (var (name, field) in schema)
        {
            if (!payload.TryGetProperty(name, out var value))
            {
                // An optional missing field is simply skipped. A required one fails only when
                // requireRequiredFields is set.
                if (requireRequiredFields && field.Required)
                    throw new InvalidOperationException($"Store maintenance field '{name}' is required.");
                continue;
            }
            // Length is counted in UTF-16 code units, so a character outside the Basic
            // Multilingual Plane counts as two.
            if (field.Type == "string")
            {
                if (value.ValueKind != JsonValueKind.String)
                    throw new InvalidOperationException($"Store maintenance field '{name}' must be text.");
                // GetString returns non-null for a String value, so the empty-string fallback only
                // satisfies the nullable type.
                var text = value.GetString() ?? "";
                // Any leading or trailing whitespace fails, which is the rule Normalize prepares
                // payloads for. An empty required text fails only in full mode, and an empty
                // optional text always passes unless an allowed-value set excludes it. Values
                // matching is case-sensitive, so an operation of "Add" is rejected.
                if (text != text.Trim() || (requireRequiredFields && field.Required && text.Length == 0) ||
                    field.MaximumLength is not null && text.Length > field.MaximumLength.Value ||
                    field.Values is not null && !field.Values.Contains(text))
                    throw new InvalidOperationException($"Store maintenance field '{name}' is invalid.");
            }
            else if (field.Type == "boolean" &&
                (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False))
                throw new InvalidOperationException($"Store maintenance field '{name}' must be true or false.");
            else if (field.Type is "number" or "integer")
            {
                // TryGetDecimal fails for numbers outside the decimal range, such as 1e400, so
                // those are reported as out of range. For example, station_number 0 or 100 fails
                // its 1 to 99 bounds. A null bound, such as the missing upper limit on
                // group_adjustment, is not checked.
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetDecimal(out var number) ||
                    field.Type == "integer" && decimal.Truncate(number) != number ||
                    field.Minimum is not null && number < field.Minimum ||
                    field.Maximum is not null && number > field.Maximum)
                    throw new InvalidOperationException($"Store maintenance field '{name}' is outside the allowed range.");
            }
            else if (field.Type == "string_array")
            {
                // A list longer than 500 items is rejected with the same message as a non-array
                // value.
                if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > 500)
                    throw new InvalidOperationException($"Store maintenance field '{name}' must be a text list.");
                // Duplicates are found without regard to case, so ["ab", "AB"] is rejected, even
                // though allowed-value sets for plain text fields are case-sensitive.
                var values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in value.EnumerateArray())
                {
                    // Null or numeric items fail here.
                    if (item.ValueKind != JsonValueKind.String)
                        throw new InvalidOperationException($"Store maintenance field '{name}' must contain only text.");
                    var text = item.GetString() ?? "";
                    // Unlike single text fields, an empty item is rejected whatever
                    // requireRequiredFields says. A padded item fails the trim test, and a
                    // repeated item fails when Add returns false.
                    if (text.Length == 0 || text != text.Trim() ||
                        field.MaximumLength is not null && text.Length > field.MaximumLength.Value ||
                        !values.Add(text))
                        throw new InvalidOperationException($"Store maintenance field '{name}' is invalid.");
                }
            }
        }
    }
}
