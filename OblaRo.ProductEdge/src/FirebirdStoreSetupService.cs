/*
 * Reads and saves the single row of a Firebird SETUP table for one store, for a client to edit. A
 * read opens a read-only snapshot transaction, takes the live column list, loads the row (or
 * defaults when the table is empty) and hashes the values into a checksum. A save adds the mobile
 * printer column if it is absent, rereads the row in a write transaction, and rejects the save
 * when the caller's checksum no longer matches. It then merges and converts the submitted JSON
 * values against the schema, inserts or updates, and reads the row back before committing.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Each call opens its own connection, resolved through the profile store from the organization and
/// store ids.
/// </summary>
public sealed class FirebirdStoreSetupService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
{
    /// <summary>
    /// The column this service adds itself; documents always carry this key, even before the column
    /// exists.
    /// </summary>
    internal const string MobilePrinterColumn = "PRINTER_MOBILE";
    /// <summary>
    /// The 25 characters here are the same limit ConvertValue enforces by name, so text it accepts
    /// fits the column.
    /// </summary>
    internal const string MobilePrinterDdl = "ALTER TABLE SETUP ADD PRINTER_MOBILE VARCHAR(25) DEFAULT ''";
    private readonly EdgeOptions _options = options.Value;
    /// <summary>
    /// Lets only one SaveAsync on this instance run at a time; reads do not take it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public async Task<FirebirdStoreSetupDocument> ReadAsync(string organizationId, string storeId, CancellationToken cancellationToken = default)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Concurrency gives a snapshot and NoWait makes a lock conflict fail at once instead of
        // blocking; Read keeps this path from writing.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Read
        }, cancellationToken);
        var document = await ReadDocumentAsync(connection, transaction, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return document;
    }

    public async Task<FirebirdStoreSetupDocument> SaveAsync(string organizationId, string storeId, FirebirdStoreSetupSaveRequest input, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
            await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
            await connection.OpenAsync(cancellationToken);
            // Runs before the write transaction starts so the schema read inside it includes the
            // new column.
            await EnsureMobilePrinterAsync(connection, cancellationToken);
            await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write
            }, cancellationToken);
            try
            {
                var current = await ReadDocumentAsync(connection, transaction, cancellationToken);
                // A missing or blank expected checksum skips the check, and so does a table with
                // no row, because its documents carry an empty checksum.
                if (current.Exists && !string.IsNullOrWhiteSpace(input.ExpectedChecksum)
                    && !string.Equals(current.Checksum, input.ExpectedChecksum.Trim(), StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("The SETUP record changed in Firebird. Reopen it before saving.");
                }

                var schema = await ReadSchemaAsync(connection, transaction, cancellationToken);
                // Existing values are passed only for a real row, so for an empty table
                // unsubmitted fields fall back to type defaults.
                var values = NormalizeValues(schema, input.Values, current.Exists ? current.Values : null);
                if (current.Exists)
                {
                    await UpdateAsync(connection, transaction, schema, values, cancellationToken);
                }
                else
                {
                    await InsertAsync(connection, transaction, schema, values, cancellationToken);
                }

                // The readback is returned, so the caller gets the stored, trimmed values and a
                // fresh checksum for its next save.
                var verified = await ReadDocumentAsync(connection, transaction, cancellationToken);
                if (!verified.Exists)
                {
                    throw new InvalidOperationException("Firebird did not return the SETUP record after saving.");
                }

                await transaction.CommitAsync(cancellationToken);
                return verified;
            }
            catch
            {
                // Rollback ignores the request token so a cancelled save still rolls back; its own
                // errors are swallowed so the original exception is the one rethrown.
                try { await transaction.RollbackAsync(CancellationToken.None); }
                catch {}
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Each schema column gets one value in this order: submitted value, then stored value, then
    /// type default. Submitted keys that match no schema column are dropped, so filtered columns
    /// are never written.
    /// </summary>
    internal static IReadOnlyDictionary<string, object> NormalizeValues(IReadOnlyList<FirebirdStoreSetupColumn> schema, IReadOnlyDictionary<string, JsonElement>? input,
        IReadOnlyDictionary<string, object>? current)
    {
        var source = input ?? new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        var normalized = new Dictionary<string, JsonElement>(source, StringComparer.OrdinalIgnoreCase);
        var existing = current is null
            ? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, object>(current, StringComparer.OrdinalIgnoreCase);
        var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in schema)
        {
            // ID works the other way round: a stored ID always wins, then a submitted one, then 1.
            // With a stored ID of 3 and a submitted 7, the result is 3, so an update cannot move
            // the row.
            if (column.Name.Equals("ID", StringComparison.OrdinalIgnoreCase))
            {
                values[column.Name] = existing.TryGetValue(column.Name, out var id)
                    ? id
                    : normalized.TryGetValue(column.Name, out var requestedId) ? ConvertValue(column, requestedId) : (short)1;
                continue;
            }

            values[column.Name] = normalized.TryGetValue(column.Name, out var value)
                ? ConvertValue(column, value)
                : existing.TryGetValue(column.Name, out var currentValue) ? currentValue : DefaultValue(column.DataType);
        }
        return values;
    }
    private static async Task EnsureMobilePrinterAsync(FbConnection connection, CancellationToken ct)
    {
        // Checks the system catalog on the connection with no explicit transaction; the DDL runs
        // only when the count is zero.
        await using var exists = new FbCommand("SELECT COUNT(*) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='SETUP' AND RDB$FIELD_NAME='PRINTER_MOBILE'", connection);
        var count = Convert.ToInt32(await exists.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        if (count > 0) return;
        await using var ddl = new FbCommand(MobilePrinterDdl, connection);
        await ddl.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Keys are sorted ignoring case and upper-cased, so {"name":"A","id":1} and
    /// {"ID":1,"NAME":"A"} serialize to the same payload and hash to the same lowercase hex
    /// SHA-256.
    /// </summary>
    internal static string ComputeChecksum(IReadOnlyDictionary<string, object> values)
    {
        var ordered = values
            .OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(pair => pair.Key.ToUpperInvariant(), pair => pair.Value, StringComparer.Ordinal);
        var payload = JsonSerializer.Serialize(ordered);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    /// <summary>
    /// Turns a JSON value into the CLR type the schema reports for the column, or throws with the
    /// column name.
    /// </summary>
    private static object ConvertValue(FirebirdStoreSetupColumn column, JsonElement value)
    {
        if (column.DataType == typeof(string))
        {
            // Strings are trimmed, null becomes empty text, and other kinds such as numbers are
            // kept as their text.
            var text = value.ValueKind switch
            {
                JsonValueKind.String => value.GetString()?.Trim() ?? "",
                JsonValueKind.Null or JsonValueKind.Undefined => "",
                _ => value.ToString().Trim()
            };
            if (column.Name.Equals(MobilePrinterColumn, StringComparison.OrdinalIgnoreCase) && text.Length > 25)
                throw new InvalidOperationException("Mobile Bluetooth printer cannot exceed 25 characters.");
            // Size 0 means the schema gave no size, so no length limit is applied.
            if (column.Size > 0 && text.Length > column.Size) throw new InvalidOperationException($"{column.Name} cannot exceed {column.Size} characters.");
            return text;
        }
        // The checked casts turn out-of-range input into an OverflowException; 40000 for a short
        // column fails instead of wrapping.
        if (column.DataType == typeof(short)) return checked((short)Integer(value, column.Name));
        if (column.DataType == typeof(int)) return checked((int)Integer(value, column.Name));
        if (column.DataType == typeof(long)) return Integer(value, column.Name);
        if (column.DataType == typeof(decimal)) return Decimal(value, column.Name);
        // Float and double go through decimal, so a value outside decimal's range is rejected as
        // not a valid number.
        if (column.DataType == typeof(double)) return (double)Decimal(value, column.Name);
        if (column.DataType == typeof(float)) return (float)Decimal(value, column.Name);
        if (column.DataType == typeof(bool)) return Flag(value, column.Name);
        throw new InvalidOperationException($"SETUP field {column.Name} has an unsupported Firebird type.");
    }

    private static long Integer(JsonElement value, string name)
    {
        // true and false map to 1 and 0; a JSON string such as "42" is parsed with invariant
        // culture, but a fraction such as 1.5 fails both paths and throws.
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) return value.GetBoolean() ? 1 : 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        if (long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number;
        throw new InvalidOperationException($"{name} must be a whole number.");
    }

    private static decimal Decimal(JsonElement value, string name)
    {
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)) return number;
        // NumberStyles.Number allows a sign, thousands separators and a decimal point, so the
        // string "1,234.50" gives 1234.50.
        if (decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out number)) return number;
        throw new InvalidOperationException($"{name} must be a valid number.");
    }

    private static bool Flag(JsonElement value, string name)
    {
        if (value.ValueKind is JsonValueKind.True or JsonValueKind.False) return value.GetBoolean();
        // A JSON null reads as empty text, so null, "" and "no" all disable the flag; anything not
        // listed throws.
        var text = value.ToString().Trim().ToUpperInvariant();
        return text switch
        {
            "YES" or "TRUE" or "1" or "T" or "Y" => true,
            "NO" or "FALSE" or "0" or "F" or "N" or "" => false,
            _ => throw new InvalidOperationException($"{name} must be enabled or disabled.")
        };
    }

    /// <summary>
    /// Shared by ReadAsync and both reads in SaveAsync, so the checksum given to a client and the
    /// one it is checked against come from the same code.
    /// </summary>
    private static async Task<FirebirdStoreSetupDocument> ReadDocumentAsync(FbConnection connection, FbTransaction transaction, CancellationToken cancellationToken)
    {
        var count = await CountAsync(connection, transaction, cancellationToken);
        // More than one row would make the target of a save ambiguous, so reads and saves refuse
        // it.
        if (count > 1) throw new InvalidOperationException("SETUP contains more than one record. OblaRo requires a single SETUP record.");

        var schema = await ReadSchemaAsync(connection, transaction, cancellationToken);
        // Names are quoted exactly as the schema gives them, and ORDER BY ID fixes which row FIRST
        // 1 returns.
        await using var command = new FbCommand($"SELECT FIRST 1 {string.Join(',', schema.Select(column => Quote(column.Name)))} FROM SETUP ORDER BY ID", connection, transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (await reader.ReadAsync(cancellationToken))
        {
            var values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < schema.Count; index++)
            {
                values[schema[index].Name] = ReadValue(reader, reader.GetOrdinal(schema[index].Name), schema[index].DataType);
            }
            // When the column is missing this adds an empty value. A stored null also reads as
            // empty, so a checksum taken before the column was added still matches one taken
            // after.
            values.TryAdd(MobilePrinterColumn, "");
            return new FirebirdStoreSetupDocument(values, ComputeChecksum(values), true);
        }

        // An empty table yields Exists false, ID 1 and type defaults, so a first save inserts a
        // row with ID 1.
        var defaults = schema.ToDictionary(column => column.Name,
            column => column.Name.Equals("ID", StringComparison.OrdinalIgnoreCase) ? (object)(short)1 : DefaultValue(column.DataType), StringComparer.OrdinalIgnoreCase);
        defaults.TryAdd(MobilePrinterColumn, "");
        return new FirebirdStoreSetupDocument(defaults, "", false);
    }

    private static async Task<long> CountAsync(FbConnection connection, FbTransaction transaction, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand("SELECT COUNT(*) FROM SETUP", connection, transaction);
        var result = await command.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(result, CultureInfo.InvariantCulture);
    }

    private static async Task<IReadOnlyList<FirebirdStoreSetupColumn>> ReadSchemaAsync(FbConnection connection, FbTransaction transaction, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand("SELECT FIRST 1 * FROM SETUP", connection, transaction);
        // SchemaOnly returns column metadata without reading rows, so it also works on an empty
        // table.
        await using var reader = await command.ExecuteReaderAsync(CommandBehavior.SchemaOnly, cancellationToken);
        var table = reader.GetSchemaTable() ?? throw new InvalidOperationException("Firebird did not return the SETUP schema.");
        // Columns are sorted by ordinal; a missing DataType falls back to string, and a null size
        // becomes 0, meaning no limit.
        var columns = table.Rows.Cast<DataRow>()
            .OrderBy(row => Convert.ToInt32(row["ColumnOrdinal"], CultureInfo.InvariantCulture))
            .Select(row =>
            {
                var name = Convert.ToString(row["ColumnName"], CultureInfo.InvariantCulture)?.Trim() ?? throw new InvalidOperationException("SETUP contains an unnamed field.");
                return new FirebirdStoreSetupColumn(name, (row["DataType"] as Type) ?? typeof(string),
                    row["ColumnSize"] is DBNull ? 0 : Convert.ToInt32(row["ColumnSize"], CultureInfo.InvariantCulture));
            })
            .Where(column => !FirebirdNmiSettings.IsNmiColumn(column.Name)
                && !RestaurantConfigurationFields.Dedicated("SETUP", column.Name)
                && !column.Name.Equals("BARCODE_SCANNER", StringComparison.OrdinalIgnoreCase)
                && !column.Name.Equals("INVOICE_CLOUD_KEY", StringComparison.OrdinalIgnoreCase)
                && !column.Name.Equals("UPC_API_KEY", StringComparison.OrdinalIgnoreCase)
                && !column.Name.Equals("GO_UPC_API_KEY", StringComparison.OrdinalIgnoreCase)
                && !column.Name.Equals("OPENAI_PLU_KEY", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Without ID the update's WHERE clause and the row ordering would have nothing to use.
        if (columns.Length == 0 || !columns.Any(column => column.Name.Equals("ID", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("The Firebird SETUP table is missing its ID field.");
        return columns;
    }

    private static async Task InsertAsync(FbConnection connection, FbTransaction transaction, IReadOnlyList<FirebirdStoreSetupColumn> schema,
        IReadOnlyDictionary<string, object> values, CancellationToken cancellationToken)
    {
        var names = schema.Select(column => column.Name).ToArray();
        // Parameters are named by position, @p0 to @pN, matching the schema column order.
        await using var command = new FbCommand($"INSERT INTO SETUP ({string.Join(',', names.Select(Quote))}) VALUES ({string.Join(',', names.Select((_, index) => $"@p{index}"))})", connection, transaction);
        for (var index = 0; index < names.Length; index++) command.Parameters.AddWithValue($"@p{index}", values[names[index]]);
        var changed = await command.ExecuteNonQueryAsync(cancellationToken);
        // Any count but one throws, and SaveAsync then rolls back.
        if (changed != 1) throw new InvalidOperationException("Firebird did not create exactly one SETUP record.");
    }

    private static async Task UpdateAsync(FbConnection connection, FbTransaction transaction, IReadOnlyList<FirebirdStoreSetupColumn> schema,
        IReadOnlyDictionary<string, object> values, CancellationToken cancellationToken)
    {
        // ID is left out of SET and used only in the WHERE clause.
        var changeable = schema.Where(column => !column.Name.Equals("ID", StringComparison.OrdinalIgnoreCase)).ToArray();
        await using var command = new FbCommand($"UPDATE SETUP SET {string.Join(',', changeable.Select((column, index) => $"{Quote(column.Name)}=@p{index}"))} WHERE ID=@recordId", connection, transaction);
        for (var index = 0; index < changeable.Length; index++) command.Parameters.AddWithValue($"@p{index}", values[changeable[index].Name]);
        command.Parameters.AddWithValue("@recordId", values["ID"]);
        var changed = await command.ExecuteNonQueryAsync(cancellationToken);
        // Zero or several changed rows both throw, so the transaction is rolled back.
        if (changed != 1) throw new InvalidOperationException("Firebird did not update exactly one SETUP record.");
    }

    /// <summary>
    /// Nulls become type defaults and trailing spaces are trimmed, so CHAR padding does not show up
    /// in values or checksums.
    /// </summary>
    private static object ReadValue(IDataRecord reader, int ordinal, Type type)
    {
        if (reader.IsDBNull(ordinal)) return DefaultValue(type);
        var value = reader.GetValue(ordinal);
        return value is string text ? text.TrimEnd() : value;
    }

    /// <summary>
    /// Unknown types default to empty text, while ConvertValue throws for them, so such a column
    /// can be read but not saved from submitted input.
    /// </summary>
    private static object DefaultValue(Type type)
    {
        if (type == typeof(string)) return "";
        if (type == typeof(short)) return (short)0;
        if (type == typeof(int)) return 0;
        if (type == typeof(long)) return 0L;
        if (type == typeof(decimal)) return 0m;
        if (type == typeof(double)) return 0d;
        if (type == typeof(float)) return 0f;
        if (type == typeof(bool)) return false;
        return "";
    }

    /// <summary>
    /// Pooling is off, so each call opens and closes its own physical connection.
    /// NoDatabaseTriggers skips database-level triggers on connect. The configured command timeout
    /// is clamped, so 0 becomes 5 seconds and 900 becomes 600.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile) => new()
    {
        Database = profile.Database,
        DataSource = profile.Host,
        Port = profile.Port,
        UserID = profile.User,
        Password = profile.Password,
        Charset = profile.Charset,
        Dialect = 3,
        Pooling = false,
        NoDatabaseTriggers = true,
        ConnectionTimeout = 15,
        CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600),
        ServerType = FbServerType.Default
    };
    /// <summary>
    /// Doubles any embedded quote, so PRINTER_MOBILE becomes "PRINTER_MOBILE" and a"b becomes
    /// "a""b".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
