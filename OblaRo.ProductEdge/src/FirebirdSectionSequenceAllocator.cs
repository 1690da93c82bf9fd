/*
 * Assigns a Firebird SECTION key to a new section write that asks for one automatically, and
 * writes it into the payload's code field. AssignAsync validates the identity and payload, then
 * waits on a semaphore shared per organization and store. While holding it, the method looks for a
 * key already recorded for the record in the local SQLite edge_state table. If none is found, it
 * rejects a duplicate name in the department, reserves a key from the AUTOSEQ procedure and saves
 * it to SQLite. Because the saved allocation is read first, retrying the same record reuses its
 * key rather than reserving another.
 */
using System.Data.Common;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed partial class FirebirdSectionSequenceAllocator : IFirebirdSectionSequenceAllocator
{
    /// <summary>
    /// Static, so every allocator instance in the process shares one semaphore per
    /// "organization:store" key; the lock does not reach other processes.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> StoreLocks = new(StringComparer.Ordinal);
    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly EdgeOptions _options;

    public FirebirdSectionSequenceAllocator(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
    {
        _profiles = profiles;
        _options = options.Value;
    }

    /// <summary>
    /// Returns input unchanged when no automatic key is requested; the returned record has
    /// AutoAssignSourceKey cleared, so passing it through again is a no-op.
    /// </summary>
    public async Task<ReplicaRecordWrite> AssignAsync(ReplicaRecordWrite input, CancellationToken cancellationToken = default)
    {
        if (!input.AutoAssignSourceKey)
        {
            return input;
        }
        if (input.Entity != "sections" || input.Action != "upsert")
        {
            throw new InvalidOperationException("Automatic Firebird keys are supported only for new sections.");
        }
        // The three identifiers feed the lock key and the SQLite allocation key, so they must
        // parse as GUIDs before either is built.
        if (!Guid.TryParse(input.OrganizationId, out _)
            || !Guid.TryParse(input.StoreId, out _)
            || !Guid.TryParse(input.RecordId, out _))
        {
            throw new InvalidOperationException("The section sequence request has an invalid identity.");
        }
        using JsonDocument document = JsonDocument.Parse(input.PayloadJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Section data must be a JSON object.");
        }
        // An absent code is accepted here; a present code must be one of the automatic markers.
        if (document.RootElement.TryGetProperty("code", out JsonElement requested) && !IsAutomaticCode(requested))
        {
            throw new InvalidOperationException("A new section ID must be assigned by the store server.");
        }
        string name = ReadRequired(document.RootElement, "name", "Section name is required.");
        string department = ReadRequired(document.RootElement, "department_key", "Department is required.");
        // Holding the gate across read, reserve and save keeps two concurrent requests for the
        // same record from both reserving a key.
        SemaphoreSlim gate = StoreLocks.GetOrAdd(
            $"{input.OrganizationId}:{input.StoreId}",
            _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A key saved by an earlier attempt that failed afterwards is found here and reused
            // without another AUTOSEQ call.
            int? assigned = await ReadAllocationAsync(input.StoreId, input.RecordId, cancellationToken);
            if (!assigned.HasValue)
            {
                var profile = await _profiles.RequireAsync(input.OrganizationId, input.StoreId, cancellationToken);
                assigned = await ReserveAsync(profile, name, department, cancellationToken);
                await SaveAllocationAsync(input.StoreId, input.RecordId, assigned.Value, cancellationToken);
            }
            // Reparsed as a mutable object so that every other property is kept; the key is
            // written as a string, e.g. 42 becomes "42".
            JsonObject payload = JsonNode.Parse(input.PayloadJson)?.AsObject()
                ?? throw new InvalidOperationException("Section data must be a JSON object.");
            payload["code"] = assigned.Value.ToString(CultureInfo.InvariantCulture);
            string json = payload.ToJsonString(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return input with { PayloadJson = json, AutoAssignSourceKey = false };
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// True only for a JSON object whose code passes IsAutomaticCode; malformed JSON gives false
    /// instead of throwing, and unlike AssignAsync an absent code also gives false.
    /// </summary>
    public static bool PayloadRequestsAutomaticKey(string payloadJson)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(payloadJson);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("code", out JsonElement code)
                && IsAutomaticCode(code);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reserves the next SECTION key from AUTOSEQ, as the category allocator does. A section with
    /// the same name in the same department throws before AUTOSEQ runs, so no key is consumed.
    /// </summary>
    private async Task<int> ReserveAsync(ProtectedFirebirdConnectionProfile profile, string name, string department, CancellationToken cancellationToken)
    {
        await using var connection = new FbConnection(CreateBuilder(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, cancellationToken);
        // DESCRIP is trimmed before comparison, and the name was already trimmed by ReadRequired;
        // a non-numeric department fails in int.Parse with a FormatException.
        await using var nameUse = new FbCommand("SELECT FIRST 1 ID FROM SECTION WHERE TRIM(DESCRIP)=@name AND DPTO=@department", connection, transaction);
        nameUse.Parameters.Add("@name", FbDbType.VarChar, 25).Value = name;
        nameUse.Parameters.Add("@department", FbDbType.Integer).Value = int.Parse(department, NumberStyles.Integer, CultureInfo.InvariantCulture);
        if (await nameUse.ExecuteScalarAsync(cancellationToken) is not null)
        {
            // Ends the transaction before reporting the duplicate, so the connection is not
            // disposed with it still open.
            await transaction.CommitAsync(cancellationToken);
            throw new InvalidOperationException("Section name must be unique in its department.");
        }
        await using var command = new FbCommand("EXECUTE PROCEDURE AUTOSEQ(@name, @iin_auto);", connection, transaction);
        command.Parameters.Add("@name", FbDbType.VarChar, 31).Value = "SECTION";
        command.Parameters.Add("@iin_auto", FbDbType.Integer).Value = -1;
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException("AUTOSEQ returned no SECTION key.");
        }
        // The output column is matched by name, or taken as the only column when the reader has
        // just one.
        var ordinal = FindOutputOrdinal(reader, "iout_sequence");
        // A null result becomes 0, which the range check below rejects.
        long value = reader.IsDBNull(ordinal) ? 0 : Convert.ToInt64(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
        await reader.CloseAsync();
        // The value is consumed and committed even when unusable, so it is never handed out twice.
        await transaction.CommitAsync(cancellationToken);
        // Only 1 to int.MaxValue fits the int return; for example 2147483648 or 0 throws here
        // after the commit.
        if (value is <= 0 or > int.MaxValue)
        {
            throw new InvalidOperationException("AUTOSEQ returned an invalid SECTION key.");
        }
        return (int)value;
    }

    /// <summary>
    /// Pooling is off, so each reservation opens its own connection; the command timeout is
    /// clamped, e.g. 2 becomes 5 and 900 becomes 600.
    /// </summary>
    private FbConnectionStringBuilder CreateBuilder(ProtectedFirebirdConnectionProfile profile)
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
    /// The file is created when missing; the queries expect an edge_state table with key and value
    /// columns.
    /// </summary>
    private SqliteConnection OpenDatabase()
    {
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(_options.DataDirectory, "product-edge.db"),
            Mode = SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        return new SqliteConnection(builder.ToString());
    }

    private async Task<int?> ReadAllocationAsync(string storeId, string recordId, CancellationToken cancellationToken)
    {
        await using var connection = OpenDatabase();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM edge_state WHERE key=$key;";
        command.Parameters.AddWithValue("$key", AllocationKey(storeId, recordId));
        object? value = await command.ExecuteScalarAsync(cancellationToken);
        // NumberStyles.None accepts digits only, so "17" gives 17 while "-3", " 17" or "0" give
        // null and lead to a new reservation.
        return int.TryParse(value as string, NumberStyles.None, CultureInfo.InvariantCulture, out int result)
            && result > 0
            ? result
            : null;
    }

    private async Task SaveAllocationAsync(string storeId, string recordId, int value, CancellationToken cancellationToken)
    {
        await using var connection = OpenDatabase();
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        // DO NOTHING keeps an existing row; the read-back then throws if the stored value differs,
        // and the key just reserved is not returned.
        command.CommandText = "INSERT INTO edge_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO NOTHING;";
        command.Parameters.AddWithValue("$key", AllocationKey(storeId, recordId));
        command.Parameters.AddWithValue("$value", value.ToString(CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken);
        if (await ReadAllocationAsync(storeId, recordId, cancellationToken) != value)
        {
            throw new InvalidOperationException("The durable SECTION sequence allocation could not be verified.");
        }
    }

    private static string AllocationKey(string storeId, string recordId)
    {
        // The key is built from store and record only, without the organization.
        return $"firebird:sections:autoseq:v2:{storeId}:{recordId}";
    }

    private static string ReadRequired(JsonElement payload, string name, string message)
    {
        // The property must be a non-blank string; the returned value is trimmed.
        if (!payload.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidOperationException(message);
        }
        return value.GetString()!.Trim();
    }

    private static bool IsAutomaticCode(JsonElement value)
    {
        // Automatic markers are the integer 0, JSON null, and the strings "", "0" or "AUTO" after
        // trimming; "auto" and 0.5 are not automatic.
        return value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetInt64(out long number) && number == 0,
            JsonValueKind.String => value.GetString()?.Trim() is "" or "0" or "AUTO",
            JsonValueKind.Null => true,
            _ => false
        };
    }

    /// <summary>
    /// Names are trimmed and compared case-insensitively; with several columns and no match, the
    /// call throws.
    /// </summary>
    private static int FindOutputOrdinal(DbDataReader reader, string name)
    {
        for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++)
        {
            if (string.Equals(reader.GetName(ordinal).Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                return ordinal;
            }
        }
        if (reader.FieldCount == 1)
        {
            return 0;
        }
        throw new InvalidOperationException($"AUTOSEQ did not expose the expected {name} output.");
    }
}
