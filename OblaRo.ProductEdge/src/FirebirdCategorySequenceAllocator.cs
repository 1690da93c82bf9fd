/*
 * Turns a new-category upsert that asks for an automatic key into one carrying a Firebird CATEGORY
 * ID. AssignAsync validates the record and payload, then takes a lock for the organization and
 * store. Under that lock it looks in the local SQLite edge_state table for an ID already recorded
 * for that record. Only when none exists does it reserve one through the AUTOSEQ procedure and
 * record it, so a repeated record reuses its ID instead of consuming another sequence number. The
 * payload's code is then replaced and the automatic flag cleared.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class FirebirdCategorySequenceAllocator : IFirebirdCategorySequenceAllocator
{
    /// <summary>
    /// Static, so all allocator instances in the process share one single-slot semaphore per
    /// organization:store pair; this class never removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> StoreLocks =
        new(StringComparer.Ordinal);
    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly EdgeOptions _options;

    public FirebirdCategorySequenceAllocator(
        FirebirdConnectionProfileStore profiles,
        IOptions<EdgeOptions> options)
    {
        _profiles = profiles;
        _options = options.Value;
    }

    public async Task<ReplicaRecordWrite> AssignAsync(
        ReplicaRecordWrite input,
        CancellationToken cancellationToken = default)
    {
        // Records that do not request an automatic key pass through unchanged; those that do must
        // be category upserts with GUID organization, store and record IDs.
        if (!input.AutoAssignSourceKey) return input;
        if (input.Entity != "categories" || input.Action != "upsert")
            throw new InvalidOperationException(
                "Automatic Firebird keys are supported only for new categories.");
        if (!Guid.TryParse(input.OrganizationId, out _)
            || !Guid.TryParse(input.StoreId, out _)
            || !Guid.TryParse(input.RecordId, out _))
            throw new InvalidOperationException(
                "The category sequence request has an invalid identity.");

        using var document = JsonDocument.Parse(input.PayloadJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("Category data must be a JSON object.");
        // A missing code is accepted, but any code present must be an automatic marker recognized
        // by IsAutomaticCode, so a client cannot choose its own ID.
        if (document.RootElement.TryGetProperty("code", out var suppliedKey)
            && !IsAutomaticCode(suppliedKey))
            throw new InvalidOperationException(
                "A new category ID must be assigned by the store server.");
        var name = ReadRequired(
            document.RootElement,
            "name",
            "Category description is required.");

        var gate = StoreLocks.GetOrAdd(
            input.OrganizationId + ":" + input.StoreId,
            _ => new SemaphoreSlim(1, 1));
        // Checking for an existing allocation, reserving and saving all happen inside the gate.
        // Two concurrent calls for the same record in this process therefore cannot both find no
        // allocation and reserve two IDs.
        await gate.WaitAsync(cancellationToken);
        try
        {
            var assigned = await ReadAllocationAsync(input.StoreId, input.RecordId, cancellationToken);
            if (assigned is null)
            {
                var profile = await _profiles.RequireAsync(
                    input.OrganizationId,
                    input.StoreId,
                    cancellationToken);
                assigned = await ReserveAsync(profile, name, cancellationToken);
                await SaveAllocationAsync(input.StoreId, input.RecordId, assigned.Value, cancellationToken);
            }

            // The payload is parsed again as a mutable node so code can be overwritten with the ID
            // as an invariant-culture string, for example 42 becomes "42".
            var payload = JsonNode.Parse(input.PayloadJson)?.AsObject()
                ?? throw new InvalidOperationException("Category data must be a JSON object.");
            payload["code"] = assigned.Value.ToString(CultureInfo.InvariantCulture);
            return input with
            {
                PayloadJson = payload.ToJsonString(new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                AutoAssignSourceKey = false
            };
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Unlike AssignAsync, this returns true only when a code property is present and automatic;
    /// malformed JSON or a non-object root returns false instead of throwing.
    /// </summary>
    public static bool PayloadRequestsAutomaticKey(string payloadJson)
    {
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("code", out var code)
                && IsAutomaticCode(code);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private async Task<int> ReserveAsync(
        ProtectedFirebirdConnectionProfile profile,
        string name,
        CancellationToken cancellationToken)
    {
        // Runs the name check and the AUTOSEQ call in one read-committed transaction on a fresh,
        // unpooled connection.
        var builder = CreateBuilder(profile);
        await using var connection = new FbConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.ReadCommitted,
            cancellationToken);
        await using var nameUse = connection.CreateCommand();
        nameUse.Transaction = transaction;
        // Any category whose trimmed DESCRIP1 or DESCRIP2 equals the trimmed name counts as a
        // duplicate.
        nameUse.CommandText = """
            SELECT FIRST 1 ID
            FROM CATEGORIES
            WHERE TRIM(DESCRIP1)=@name OR TRIM(DESCRIP2)=@name;
            """;
        nameUse.Parameters.Add("@name", FbDbType.VarChar, 50).Value = name;
        var existingName = await nameUse.ExecuteScalarAsync(cancellationToken);
        // A duplicate ends the transaction with a commit before throwing; AUTOSEQ has not run yet,
        // so no key is consumed.
        if (existingName is not null)
        {
            await transaction.CommitAsync(cancellationToken);
            throw new InvalidOperationException("Category name must be unique.");
        }
        await using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // AUTOSEQ is called with the sequence name CATEGORY and -1 for iin_auto; its output column
        // is located through FindOutputOrdinal.
        command.CommandText = "EXECUTE PROCEDURE AUTOSEQ(@name, @iin_auto);";
        command.Parameters.Add("@name", FbDbType.VarChar, 31).Value = "CATEGORY";
        command.Parameters.Add("@iin_auto", FbDbType.Integer).Value = -1;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException("AUTOSEQ returned no CATEGORY key.");
        var ordinal = FindOutputOrdinal(reader, "iout_sequence");
        if (await reader.IsDBNullAsync(ordinal, cancellationToken))
            throw new InvalidOperationException("AUTOSEQ returned no CATEGORY key.");
        // Deliberately unsigned: Firebird can encode keys at or above 2^31.
        // The category integrity target also returns this column as a C# uint.
        var raw = unchecked((long)(uint)reader.GetInt32(ordinal));
        await reader.CloseAsync();
        // Consume and commit even a negative/zero AUTOSEQ response so a
        // transient legacy branch cannot hand the same value to another cashier.
        await transaction.CommitAsync(cancellationToken);
        // Example: a returned Int32 of -1 becomes 4294967295 and a returned 0 stays 0, and both
        // fail this check after the commit; 1 through 2147483647 come back as the new ID.
        if (raw is <= 0 or > int.MaxValue)
            throw new InvalidOperationException("AUTOSEQ returned an invalid CATEGORY key.");
        return (int)raw;
    }

    /// <summary>
    /// Connection settings come from the profile, connect-time database triggers are suppressed,
    /// and the command timeout is clamped to 5 to 600 seconds, so a configured 0 becomes 5 and 1000
    /// becomes 600.
    /// </summary>
    private FbConnectionStringBuilder CreateBuilder(ProtectedFirebirdConnectionProfile profile) => new()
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

    private SqliteConnection OpenDatabase()
    {
        // Opens product-edge.db under DataDirectory without pooling and creates the file if
        // absent; each allocation method opens and disposes its own connection.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(_options.DataDirectory, "product-edge.db"),
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        return new SqliteConnection(builder.ToString());
    }

    private async Task<int?> ReadAllocationAsync(
        string storeId,
        string recordId,
        CancellationToken cancellationToken)
    {
        await using var connection = OpenDatabase();
        await connection.OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM edge_state WHERE key=$key;";
        command.Parameters.AddWithValue("$key", AllocationKey(storeId, recordId));
        // Returns the stored allocation or null; a missing row, a non-string value, anything but
        // plain digits, or zero all count as no allocation.
        return int.TryParse(
            await command.ExecuteScalarAsync(cancellationToken) as string,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var value) && value > 0 ? value : null;
    }

    private async Task SaveAllocationAsync(
        string storeId,
        string recordId,
        int value,
        CancellationToken cancellationToken)
    {
        await using var connection = OpenDatabase();
        await connection.OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        // ON CONFLICT DO NOTHING keeps whichever value was stored first. The re-read then throws
        // if the stored value differs from the one just reserved or the row is absent.
        command.CommandText =
            "INSERT INTO edge_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO NOTHING;";
        command.Parameters.AddWithValue("$key", AllocationKey(storeId, recordId));
        command.Parameters.AddWithValue("$value", value.ToString(CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken);
        if (await ReadAllocationAsync(storeId, recordId, cancellationToken) != value)
            throw new InvalidOperationException(
                "The durable CATEGORY sequence allocation could not be verified.");
    }

    /// <summary>
    /// Keys are scoped by store and record ID; the organization ID is not part of the key.
    /// </summary>
    private static string AllocationKey(string storeId, string recordId) =>
        "firebird:categories:autoseq:v2:" + storeId + ":" + recordId;

    /// <summary>
    /// Accepts only a non-blank JSON string and returns it trimmed; a missing property or any other
    /// kind throws with the given message.
    /// </summary>
    private static string ReadRequired(JsonElement payload, string name, string message) =>
        payload.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
        && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()!.Trim()
            : throw new InvalidOperationException(message);

    /// <summary>
    /// Automatic markers are integer 0, JSON null, and the strings "", "0" and "AUTO" after
    /// trimming. The string match is case-sensitive, so "auto" is not automatic.
    /// </summary>
    private static bool IsAutomaticCode(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Number => value.TryGetInt64(out var number) && number == 0,
        JsonValueKind.String => value.GetString()?.Trim() is "" or "0" or "AUTO",
        JsonValueKind.Null => true,
        _ => false
    };

    /// <summary>
    /// Matches column names case-insensitively after trimming. If no name matches but the procedure
    /// returned exactly one column, that column is used; otherwise the call fails.
    /// </summary>
    private static int FindOutputOrdinal(DbDataReader reader, string name)
    {
        for (var index = 0; index < reader.FieldCount; index++)
            if (string.Equals(
                reader.GetName(index).Trim(),
                name,
                StringComparison.OrdinalIgnoreCase))
                return index;
        if (reader.FieldCount == 1) return 0;
        throw new InvalidOperationException(
            "AUTOSEQ did not expose the expected " + name + " output.");
    }
}
