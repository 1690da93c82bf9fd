/*
 * Gives new group records a numeric code reserved from a Firebird database, then returns the write
 * with that code in its JSON payload and the auto-assign flag cleared. The order is: validate the
 * request, take a per-organization-and-store lock, then look for an allocation already saved in a
 * local SQLite `edge_state` table. Only if none is saved does it reserve a number through the
 * `AUTOSEQ` procedure and record it. Because the saved value is keyed by store and record, a
 * retried write for the same record reuses its first number instead of reserving another.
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

public sealed class FirebirdGroupSequenceAllocator(
    FirebirdConnectionProfileStore profiles,
    IOptions<EdgeOptions> options
) : IFirebirdGroupSequenceAllocator
{
    /// <summary>
    /// Static, so every instance shares it. Keys are "organization:store", and entries are never
    /// removed. It serializes allocation only within this process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> StoreLocks = new(
        StringComparer.Ordinal
    );

    private readonly EdgeOptions _options = options.Value;

    public async Task<ReplicaRecordWrite> AssignAsync(
        ReplicaRecordWrite input,
        CancellationToken cancellationToken = default
    )
    {
        // Writes that do not ask for a key pass through untouched. This includes a result of this
        // method, which has the flag cleared.
        if (!input.AutoAssignSourceKey)
        {
            return input;
        }

        if (input.Entity != "groups" || input.Action != "upsert")
        {
            throw new InvalidOperationException(
                "Automatic Firebird keys are supported only for new groups."
            );
        }
        // The identifiers only have to parse as GUIDs. The parsed values are discarded.
        if (
            !Guid.TryParse(input.OrganizationId, out _)
            || !Guid.TryParse(input.StoreId, out _)
            || !Guid.TryParse(input.RecordId, out _)
        )
        {
            throw new InvalidOperationException(
                "The group sequence request has an invalid identity."
            );
        }

        using var document = JsonDocument.Parse(input.PayloadJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Group data must be a JSON object.");
        }

        // A missing `code` is accepted. A present one must count as automatic: `"AUTO"`, `0` or
        // `null` pass, while `"17"` throws.
        if (
            document.RootElement.TryGetProperty("code", out var codeProperty)
            && !IsAutomaticCode(codeProperty)
        )
        {
            throw new InvalidOperationException(
                "A new group ID must be assigned by the store server."
            );
        }

        // The trimmed name becomes the procedure's `DESCRIPTION` argument.
        var name = ReadRequired(
            document.RootElement,
            "name",
            "Group description is required."
        );
        var gate = StoreLocks.GetOrAdd(
            input.OrganizationId + ":" + input.StoreId,
            _ => new SemaphoreSlim(1, 1)
        );
        // The lock is held across read, reserve and save. Without it, two concurrent calls for the
        // same record could each find no allocation and reserve two numbers.
        await gate.WaitAsync(cancellationToken);
        try
        {
            var assigned = await ReadAllocationAsync(
                input.StoreId,
                input.RecordId,
                cancellationToken
            );
            // If a saved allocation exists, Firebird is not contacted at all.
            if (assigned is null)
            {
                var profile = await profiles.RequireAsync(
                    input.OrganizationId,
                    input.StoreId,
                    cancellationToken
                );
                assigned = await ReserveAsync(profile, name, cancellationToken);
                await SaveAllocationAsync(
                    input.StoreId,
                    input.RecordId,
                    assigned.Value,
                    cancellationToken
                );
            }

            // The payload is parsed again as a mutable `JsonNode`, because the earlier
            // `JsonDocument` is read-only.
            var payload = JsonNode.Parse(input.PayloadJson)?.AsObject();
            if (payload is null)
            {
                throw new InvalidOperationException("Group data must be a JSON object.");
            }
            // The code is stored as a string. For example, an allocation of 101 yields
            // `"code":"101"`, replacing any `"AUTO"`.
            payload["code"] = assigned.Value.ToString(CultureInfo.InvariantCulture);
            return input with
            {
                PayloadJson = payload.ToJsonString(
                    new JsonSerializerOptions(JsonSerializerDefaults.Web)
                ),
                AutoAssignSourceKey = false,
            };
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Unlike `AssignAsync`, a payload without `code` yields false here. Malformed JSON also yields
    /// false instead of throwing.
    /// </summary>
    public static bool PayloadRequestsAutomaticKey(string payloadJson)
    {
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("code", out var codeProperty)
                && IsAutomaticCode(codeProperty);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private async Task<int> ReserveAsync(
        ProtectedFirebirdConnectionProfile profile,
        string name,
        CancellationToken cancellationToken
    )
    {
        // The transaction is committed only after exactly one usable row has been read, so every
        // failure path throws before `CommitAsync`.
        var builder = CreateBuilder(profile);
        using var connection = new FbConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        using var transaction = await connection.BeginTransactionAsync(cancellationToken);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandTimeout = builder.CommandTimeout;
        command.CommandText =
            "SELECT * FROM AUTOSEQ("
            + ":PROGRAM_NAME,:GENERIC_TYPE,:DESCRIPTION,:PAD_COUNT,:SEED_NUMBER)"
            + " WITH OUTPUT (SEQ_NO INTEGER);";
        // These are fixed arguments. Only `DESCRIPTION` varies with the request.
        command.Parameters.Add("PROGRAM_NAME", FbDbType.VarChar).Value =
            "PRODUCTEDGE_GROUP_AUTO";
        command.Parameters.Add("GENERIC_TYPE", FbDbType.VarChar).Value = "FAMILY";
        command.Parameters.Add("DESCRIPTION", FbDbType.VarChar).Value = name;
        command.Parameters.Add("PAD_COUNT", FbDbType.SmallInt).Value = 0;
        command.Parameters.Add("SEED_NUMBER", FbDbType.Integer).Value = 100;
        await using var reader = (FbDataReader)
            await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException(
                "The native Galaxy FAMILY sequence allocator returned no row."
            );
        }
        var ordinal = FindOutputOrdinal(reader, "SEQ_NO");
        // With `NumberStyles.None` the value must be plain digits, so "-5" or " 7" fail. It must
        // also be above zero. Because of short-circuiting, the extra `ReadAsync` runs only for a
        // valid value, and a second row makes the result unusable too.
        if (
            reader.IsDBNull(ordinal)
            || !int.TryParse(
                reader.GetValue(ordinal)?.ToString() ?? "",
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var value
            )
            || value <= 0
            || (await reader.ReadAsync(cancellationToken))
        )
        {
            throw new InvalidOperationException(
                "The native Galaxy FAMILY sequence allocator returned an unusable value."
            );
        }
        await transaction.CommitAsync(cancellationToken);
        return value;
    }

    /// <summary>
    /// The command timeout is clamped to 5–600 seconds. For example, a setting of 2 becomes 5, 1000
    /// becomes 600, and 30 stays 30.
    /// </summary>
    private FbConnectionStringBuilder CreateBuilder(ProtectedFirebirdConnectionProfile profile) =>
        new()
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
            ServerType = FbServerType.Default,
        };

    /// <summary>
    /// `ReadWrite` mode does not create the file, so `product-edge.db` and its `edge_state` table
    /// must already exist under the data directory.
    /// </summary>
    private SqliteConnection OpenDatabase() =>
        new(
            new SqliteConnectionStringBuilder
            {
                DataSource = Path.Combine(_options.DataDirectory, "product-edge.db"),
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false,
            }.ToString()
        );

    /// <summary>
    /// Returns null when there is no row, when the value is not text, when it is not plain digits,
    /// or when it is zero. Each of these lets a new reservation happen.
    /// </summary>
    private async Task<int?> ReadAllocationAsync(
        string storeId,
        string recordId,
        CancellationToken cancellationToken
    )
    {
        await using var connection = OpenDatabase();
        await connection.OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        command.CommandText = "SELECT value FROM edge_state WHERE key=$key;";
        command.Parameters.AddWithValue("$key", AllocationKey(storeId, recordId));
        return await command.ExecuteScalarAsync(cancellationToken) is string value
            && int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed)
            && parsed > 0
            ? parsed
            : null;
    }

    private async Task SaveAllocationAsync(
        string storeId,
        string recordId,
        int value,
        CancellationToken cancellationToken
    )
    {
        await using var connection = OpenDatabase();
        await connection.OpenAsync(cancellationToken);
        var command = connection.CreateCommand();
        // `DO NOTHING` keeps any row already present, so an earlier allocation is never
        // overwritten.
        command.CommandText =
            "INSERT INTO edge_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO NOTHING;";
        command.Parameters.AddWithValue("$key", AllocationKey(storeId, recordId));
        command.Parameters.AddWithValue(
            "$value",
            value.ToString(CultureInfo.InvariantCulture)
        );
        await command.ExecuteNonQueryAsync(cancellationToken);
        // Reading the row back confirms the stored value. If a different number was already saved
        // (for example "101" while 102 was just reserved), this throws and the new number is not
        // written to the payload.
        if (
            await ReadAllocationAsync(storeId, recordId, cancellationToken) != value
        )
        {
            throw new InvalidOperationException(
                "The durable FAMILY sequence allocation could not be verified."
            );
        }
    }

    /// <summary>
    /// The key contains store and record but not organization. The "v2" segment keeps these keys
    /// apart from other key layouts.
    /// </summary>
    private static string AllocationKey(string storeId, string recordId) =>
        "firebird:groups:autoseq:v2:" + storeId + ":" + recordId;

    private static string ReadRequired(JsonElement payload, string name, string message)
    {
        if (
            !payload.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(value.GetString())
        )
        {
            throw new InvalidOperationException(message);
        }
        return value.GetString()!.Trim();
    }

    /// <summary>
    /// String matching is trimmed but case-sensitive, so " AUTO " counts as automatic and "auto"
    /// does not. A number counts only if it reads as the integer 0.
    /// </summary>
    private static bool IsAutomaticCode(JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetInt64(out var number) && number == 0,
            JsonValueKind.String =>
                value.GetString()?.Trim() is "" or "0" or "AUTO",
            JsonValueKind.Null => true,
            _ => false,
        };

    /// <summary>
    /// Column names are matched after trimming and ignoring case. If nothing matches but there is
    /// exactly one column, that column is used. Otherwise it throws.
    /// </summary>
    private static int FindOutputOrdinal(DbDataReader reader, string name)
    {
        for (var ordinal = 0; ordinal < reader.FieldCount; ordinal++)
        {
            if (
                string.Equals(
                    reader.GetName(ordinal).Trim(),
                    name,
                    StringComparison.OrdinalIgnoreCase
                )
            )
            {
                return ordinal;
            }
        }

        return reader.FieldCount == 1
            ? 0
            : throw new InvalidOperationException(
                $"AUTOSEQ did not expose the expected {name} output."
            );
    }
}
