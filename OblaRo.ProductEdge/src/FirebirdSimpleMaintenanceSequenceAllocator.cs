/*
 * Assigns a server-chosen numeric key to new maintenance records bound for a Firebird store
 * database and writes it into the payload's code field. AssignAsync checks the request and then
 * holds a per organization, store and entity semaphore. While holding it, it looks in a local
 * SQLite edge_state table for a key already saved for the record id. Only when none is found does
 * it open Firebird, reject a duplicate description, draw a key from the AUTOSEQ procedure and save
 * it locally. A retry with the same record id therefore reuses the saved key instead of drawing
 * another.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed partial class FirebirdSimpleMaintenanceSequenceAllocator
    : IFirebirdSimpleMaintenanceSequenceAllocator
{
    /// <summary>
    /// Static, so every instance in the process shares these semaphores; an entry is created on
    /// first use of a key and is never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> StoreLocks =
        new(StringComparer.Ordinal);

    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly EdgeOptions _options;

    public FirebirdSimpleMaintenanceSequenceAllocator(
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
        var definition = FirebirdSimpleMaintenanceDefinitions.Require(input.Entity);
        if (!input.AutoAssignSourceKey || input.Action != "upsert")
            throw new InvalidOperationException(
                "Automatic Firebird keys are supported only for new maintenance records.");
        if (!Guid.TryParse(input.OrganizationId, out _) ||
            !Guid.TryParse(input.StoreId, out _) ||
            !Guid.TryParse(input.RecordId, out _))
            throw new InvalidOperationException(
                "The maintenance sequence request has an invalid identity.");

        // Malformed JSON throws a JsonException here, before the automatic-key check runs.
        using var document = JsonDocument.Parse(input.PayloadJson);
        if (!PayloadRequestsAutomaticKey(input.PayloadJson))
            throw new InvalidOperationException(
                "A new maintenance ID must be assigned by the store server.");
        // A payload whose root is not a JSON object passes the check above but fails in this call,
        // because TryGetProperty on a non-object element throws.
        var name = ReadRequired(document.RootElement, "name");

        // Same-record retries and different records of one store and entity queue on the same
        // gate, so two reservations for one table never overlap within this process.
        var key = $"{input.OrganizationId}:{input.StoreId}:{input.Entity}";
        var gate = StoreLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            // The saved allocation is read under the gate, so a concurrent retry of the same
            // record sees the key saved by the first caller.
            var allocatedCode = await ReadAllocationAsync(
                input.Entity,
                input.StoreId,
                input.RecordId,
                cancellationToken);
            if (allocatedCode is null)
            {
                var profile = await _profiles.RequireAsync(
                    input.OrganizationId,
                    input.StoreId,
                    cancellationToken);
                allocatedCode = await ReserveAsync(
                    profile,
                    definition,
                    name,
                    cancellationToken);
                await SaveAllocationAsync(
                    input.Entity,
                    input.StoreId,
                    input.RecordId,
                    allocatedCode.Value,
                    cancellationToken);
            }

            // The payload is parsed again as a mutable node so that only code changes and every
            // other property is kept; the key is written as a string, so 42 becomes "42".
            var node = JsonNode.Parse(input.PayloadJson)?.AsObject() ??
                throw new InvalidOperationException("Maintenance data must be a JSON object.");
            node["code"] = allocatedCode.Value.ToString(CultureInfo.InvariantCulture);
            return input with
            {
                PayloadJson = node.ToJsonString(new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                AutoAssignSourceKey = false
            };
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Returns true when the root is not an object, code is missing or null, code is the number 0,
    /// or its trimmed string is empty, "0" or exactly "AUTO". For example, " 0 " gives true, 7
    /// gives false, 0.5 gives false because TryGetInt64 fails, and unparseable JSON gives false.
    /// </summary>
    public static bool PayloadRequestsAutomaticKey(string payloadJson)
    {
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("code", out var code))
                return true;
            return code.ValueKind switch
            {
                JsonValueKind.Number => code.TryGetInt64(out var key) && key == 0,
                JsonValueKind.String => code.GetString()?.Trim() is "" or "0" or "AUTO",
                JsonValueKind.Null => true,
                _ => false
            };
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reserves the next key of the maintenance table from AUTOSEQ, named by the table. A row with
    /// the same description throws before AUTOSEQ runs, so no key is consumed.
    /// </summary>
    private async Task<int> ReserveAsync(
        ProtectedFirebirdConnectionProfile profile,
        FirebirdSimpleMaintenanceDefinition definition,
        string name,
        CancellationToken cancellationToken)
    {
        // Pooling is off, so each reservation opens and closes its own server connection.
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.ReadCommitted,
            cancellationToken);
        // Compares the trimmed stored description with the trimmed name, and quotes the table name
        // so it is sent as an identifier.
        await using var nameUse = new FbCommand(
            $"SELECT FIRST 1 ID FROM {Quote(definition.Table)} WHERE TRIM(DESCRIP)=@name",
            connection,
            transaction);
        nameUse.Parameters.Add("@name", FbDbType.VarChar, definition.MaximumDescriptionLength).Value = name;
        if (await nameUse.ExecuteScalarAsync(cancellationToken) is not null)
        {
            // Committing ends the read-only transaction before the throw, and AUTOSEQ has not run,
            // so no key is used up.
            await transaction.CommitAsync(cancellationToken);
            throw new InvalidOperationException($"The {definition.Label} description must be unique.");
        }
        await using var command = new FbCommand("EXECUTE PROCEDURE AUTOSEQ(@name, @iin_auto);", connection, transaction);
        command.Parameters.Add("@name", FbDbType.VarChar, 31).Value = definition.Table;
        command.Parameters.Add("@iin_auto", FbDbType.Integer).Value = -1;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException($"AUTOSEQ returned no {definition.Table} key.");
        // The output column is found by name because its position in the result set may vary.
        var ordinal = FindOutputOrdinal(reader, "iout_sequence");
        // A null output becomes 0, which the range check below rejects.
        long value = reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        await reader.CloseAsync();
        // The value is consumed and committed even when unusable, so it is never handed out twice.
        await transaction.CommitAsync(cancellationToken);
        // The check runs after the commit, so a value such as 3000000000, which is above
        // int.MaxValue, throws and stays consumed.
        if (value is <= 0 or > int.MaxValue)
            throw new InvalidOperationException($"AUTOSEQ returned an invalid {definition.Table} key.");
        return (int)value;
    }

    /// <summary>
    /// The command timeout comes from options, clamped to between 5 and 600 seconds, so 2 becomes 5
    /// and 900 becomes 600.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(
        ProtectedFirebirdConnectionProfile profile)
    {
        return new FbConnectionStringBuilder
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
    }

    /// <summary>
    /// ReadWrite mode does not create the file, so product-edge.db must already exist in
    /// DataDirectory.
    /// </summary>
    private SqliteConnection OpenDatabase()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(_options.DataDirectory, "product-edge.db"),
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
        };
        return new SqliteConnection(builder.ToString());
    }

    private async Task<int?> ReadAllocationAsync(
        string entity,
        string storeId,
        string recordId,
        CancellationToken cancellationToken)
    {
        await using var connection = OpenDatabase();
        await connection.OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM edge_state WHERE key=$key;";
        command.Parameters.AddWithValue("$key", AllocationKey(entity, storeId, recordId));
        var value = await command.ExecuteScalarAsync(cancellationToken) as string;
        // A missing row, a non-string value, unparseable text, or a value of zero or less all
        // count as no allocation and lead to a fresh reservation.
        return int.TryParse(value, out var code) && code > 0 ? code : null;
    }

    private async Task SaveAllocationAsync(
        string entity,
        string storeId,
        string recordId,
        int value,
        CancellationToken cancellationToken)
    {
        await using var connection = OpenDatabase();
        await connection.OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        // DO NOTHING keeps any value already stored under the key, and the read-back below detects
        // that case.
        command.CommandText =
            "INSERT INTO edge_state(key,value) VALUES($key,$value) " +
            "ON CONFLICT(key) DO NOTHING;";
        command.Parameters.AddWithValue("$key", AllocationKey(entity, storeId, recordId));
        command.Parameters.AddWithValue("$value", value.ToString(CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken);

        // If the key already held a different number, for example 17 while 18 was just reserved,
        // the read returns 17 and this throws; 18 stays consumed on the server.
        if (await ReadAllocationAsync(entity, storeId, recordId, cancellationToken) != value)
            throw new InvalidOperationException(
                "The durable Firebird sequence allocation could not be verified.");
    }

    /// <summary>
    /// For example, entity ITEMS, store S and record R produce firebird:ITEMS:autoseq:v1:S:R.
    /// </summary>
    private static string AllocationKey(string entity, string storeId, string recordId) =>
        $"firebird:{entity}:autoseq:v1:{storeId}:{recordId}";

    private static string ReadRequired(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
            throw new InvalidOperationException("Description is required.");
        return value.GetString()!.Trim();
    }

    /// <summary>
    /// Matches column names after trimming and ignoring case; when no name matches and the reader
    /// has exactly one column, that column is used.
    /// </summary>
    private static int FindOutputOrdinal(
        System.Data.Common.DbDataReader reader,
        string name)
    {
        for (var index = 0; index < reader.FieldCount; index++)
            if (reader.GetName(index).Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
                return index;
        if (reader.FieldCount == 1)
            return 0;
        throw new InvalidOperationException(
            $"AUTOSEQ did not expose the expected {name} output.");
    }

    /// <summary>
    /// Doubles any embedded quote, so ITEM"X becomes "ITEM""X".
    /// </summary>
    private static string Quote(string value) =>
        "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}

/// <summary>
/// Derives from InvalidOperationException, so handlers that catch that type also catch this one.
/// </summary>
public sealed class FirebirdSimpleMaintenanceWriteConflictException(string message)
    : InvalidOperationException(message);
