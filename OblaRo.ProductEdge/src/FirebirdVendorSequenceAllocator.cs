/*
 * Turns a vendor upsert that asks for an automatic key into one carrying a concrete numeric code
 * from the store's Firebird AUTOSEQ('VENDOR') sequence. AssignAsync validates the identities and
 * payload, then takes a per-organization-and-store semaphore. Inside it, AssignAsync first looks
 * for a code already recorded for the record in the local SQLite edge_state table. Only when none
 * exists does it reserve one in a snapshot Firebird transaction and persist it before rewriting
 * the payload. Because the lookup and the save both run under the lock, a repeated call for the
 * same record reuses the stored code.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Reserves new legacy VENDOR codes on the store server. The durable local key prevents a
/// replayed request from spending a second code.
/// </summary>
public sealed class FirebirdVendorSequenceAllocator(
    FirebirdConnectionProfileStore profiles,
    IOptions<EdgeOptions> options) : IFirebirdVendorSequenceAllocator
{
    /// <summary>
    /// Process-wide and keyed by "organization:store". Entries are created on first use and never
    /// removed, so one store's calls serialize while different stores proceed concurrently.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> StoreLocks =
        new(StringComparer.Ordinal);

    private readonly EdgeOptions _options = options.Value;

    public async Task<ReplicaRecordWrite> AssignAsync(
        ReplicaRecordWrite input,
        CancellationToken cancellationToken = default)
    {
        // Requests not flagged for auto-assignment pass through untouched, without any payload
        // parsing.
        if (!input.AutoAssignSourceKey)
        {
            return input;
        }
        if (input.Entity != "vendors" || input.Action != "upsert")
        {
            throw new InvalidOperationException(
                "Automatic Firebird keys are supported only for new vendors.");
        }
        // All three ids must parse as GUIDs; the store and record ids become part of the durable
        // allocation key.
        if (!Guid.TryParse(input.OrganizationId, out _)
            || !Guid.TryParse(input.StoreId, out _)
            || !Guid.TryParse(input.RecordId, out _))
        {
            throw new InvalidOperationException("The vendor sequence request has an invalid identity.");
        }

        using var document = JsonDocument.Parse(input.PayloadJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Vendor data must be a JSON object.");
        }

        // A missing "code" property is accepted here, as is null, numeric 0, or a string trimming
        // to "", "0" or "AUTO". Any other value is a caller-supplied key and is rejected.
        if (document.RootElement.TryGetProperty("code", out var code) && !IsAutomaticCode(code))
        {
            throw new InvalidOperationException("A new vendor ID must be assigned by the store server.");
        }
        // Only checks that name is a non-blank string; the trimmed result is discarded.
        _ = ReadRequired(document.RootElement, "name", "Vendor description is required.");

        var gate = StoreLocks.GetOrAdd(
            input.OrganizationId + ":" + input.StoreId,
            _ => new SemaphoreSlim(1, 1));
        // WaitAsync sits outside the try, so a cancelled wait never reaches Release for a
        // semaphore it did not acquire.
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A second call for the same store and record finds the saved code here and never
            // contacts Firebird, which is what makes replays idempotent.
            var assigned = await ReadAllocationAsync(input.StoreId, input.RecordId, cancellationToken);
            if (assigned is null)
            {
                var profile = await profiles.RequireAsync(
                    input.OrganizationId,
                    input.StoreId,
                    cancellationToken);
                assigned = await ReserveAsync(profile, cancellationToken);
                // ReserveAsync has already committed by this point, so if saving throws, the
                // reserved code stays unrecorded and a later call reserves a fresh one.
                await SaveAllocationAsync(input.StoreId, input.RecordId, assigned.Value, cancellationToken);
            }

            // Reparsed as a mutable node so only "code" changes and every other property is
            // carried over.
            var root = JsonNode.Parse(input.PayloadJson)?.AsObject()
                       ?? throw new InvalidOperationException("Vendor data must be a JSON object.");
            // For example, a reserved 1042 is written as the string "1042", replacing any
            // placeholder.
            root["code"] = assigned.Value.ToString(CultureInfo.InvariantCulture);
            // Clearing the flag means feeding the result back into AssignAsync returns it
            // unchanged at the first check.
            return input with
            {
                PayloadJson = root.ToJsonString(new JsonSerializerOptions(JsonSerializerDefaults.Web)),
                AutoAssignSourceKey = false,
            };
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Unlike AssignAsync, a missing "code" yields false here. Malformed JSON also yields false
    /// instead of throwing.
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
        CancellationToken cancellationToken)
    {
        var lease = await SpreadsheetImportConnections.OpenAsync(
            _options,
            profile,
            cancellationToken);
        try
        {
            var connection = lease.Connection;
            // The sequence value is committed only after it passes validation. Any exception in
            // between, including a validation failure, rolls the transaction back.
            var transaction = await connection.BeginTransactionAsync(
                IsolationLevel.Snapshot,
                cancellationToken);
            try
            {
                // The timeout comes from the configured value clamped to 5–600 seconds: 2 becomes
                // 5, and 900 becomes 600.
                using var command = new FbCommand(
                    "SELECT RET_CODE FROM AUTOSEQ('VENDOR')",
                    connection,
                    transaction)
                {
                    CommandTimeout = CreateBuilder(profile).CommandTimeout,
                };
                using var reader = await command.ExecuteReaderAsync(cancellationToken);
                if (!await reader.ReadAsync(cancellationToken))
                {
                    throw new InvalidOperationException(
                        "The store's SP_GET_NEXT procedure returned no VENDOR code.");
                }
                // If no column is named RET_CODE, a single-column result is still read from column
                // 0.
                var ordinal = FindOutputOrdinal(reader, "RET_CODE");
                var raw = reader.IsDBNull(ordinal) ? null : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim();
                if (!reader.IsDBNull(ordinal) && reader.GetName(ordinal).Contains("RET_ERR", StringComparison.OrdinalIgnoreCase))
                {
                    var threshold = reader.GetInt64(ordinal);
                    if (threshold > 0)
                    {
                        throw new InvalidOperationException(
                            "The store's SP_GET_NEXT procedure returned VENDOR error state " + threshold + ".");
                    }
                }
                // NumberStyles.None accepts only bare digits after the trim: "1042" parses, while
                // "-5", "+7" and "1,042" fail. Null, zero and values beyond Int32 are also
                // rejected.
                if (!Int32.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                    || value <= 0)
                {
                    throw new InvalidOperationException(
                        "The store's SP_GET_NEXT procedure returned an invalid VENDOR code.");
                }
                // This is the last point where cancellation avoids consuming a code; after the
                // commit, the value is spent.
                cancellationToken.ThrowIfCancellationRequested();
                await transaction.CommitAsync(cancellationToken);
                return value;
            }
            catch
            {
                await transaction.RollbackAsync(cancellationToken);
                throw;
            }
        }
        finally
        {
            // The lease is released whether reservation succeeded, failed or was cancelled.
            await lease.DisposeAsync();
        }
    }

    /// <summary>
    /// Builds the connection settings only to supply the clamped command timeout; the connection
    /// itself is opened through SpreadsheetImportConnections.
    /// </summary>
    private FbConnectionStringBuilder CreateBuilder(ProtectedFirebirdConnectionProfile profile)
        => new()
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
            CommandTimeout = Math.Clamp(
                _options.LegacyFirebirdCommandTimeoutSeconds,
                5,
                600),
            ServerType = FbServerType.Default,
        };

    /// <summary>
    /// ReadWrite mode does not create the file, so product-edge.db and its edge_state table must
    /// already exist. Each call opens its own unpooled connection.
    /// </summary>
    private SqliteConnection OpenDatabase()
        => new(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(_options.DataDirectory, "product-edge.db"),
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
        }.ToString());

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
        // A missing row or a non-string value becomes null, and unparseable or non-positive text
        // is treated as no allocation.
        var raw = await command.ExecuteScalarAsync(cancellationToken) as string;
        return Int32.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : null;
    }

    private async Task SaveAllocationAsync(
        string storeId,
        string recordId,
        int value,
        CancellationToken cancellationToken)
    {
        await using var connection = OpenDatabase();
        await connection.OpenAsync(cancellationToken);
        var insert = connection.CreateCommand();
        // DO NOTHING keeps any value already stored for the key. The read-back then throws unless
        // the stored value equals the one just reserved.
        insert.CommandText = "INSERT INTO edge_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO NOTHING;";
        insert.Parameters.AddWithValue("$key", AllocationKey(storeId, recordId));
        insert.Parameters.AddWithValue("$value", value.ToString(CultureInfo.InvariantCulture));
        await insert.ExecuteNonQueryAsync(cancellationToken);
        var stored = await ReadAllocationAsync(storeId, recordId, cancellationToken);
        if (stored != value)
        {
            throw new InvalidOperationException("The durable VENDOR sequence allocation could not be verified.");
        }
    }

    /// <summary>
    /// For store S and record R this gives "firebird:vendors:autoseq:v2:S:R"; the organization id
    /// is not part of the key.
    /// </summary>
    private static string AllocationKey(string storeId, string recordId)
        => "firebird:vendors:autoseq:v2:" + storeId + ":" + recordId;

    private static string ReadRequired(JsonElement payload, string name, string message)
    {
        if (!payload.TryGetProperty(name, out var value)
            || value.ValueKind != JsonValueKind.String
            || String.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidOperationException(message);
        }
        return value.GetString()!.Trim();
    }

    /// <summary>
    /// Only these placeholder forms count as a request for an automatic code; arrays, objects,
    /// booleans and other numbers or strings do not.
    /// </summary>
    private static bool IsAutomaticCode(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetInt64(out var number) && number == 0,
            JsonValueKind.String => value.GetString()?.Trim() is "" or "0" or "AUTO",
            JsonValueKind.Null => true,
            _ => false,
        };

    /// <summary>
    /// The first column whose trimmed name matches case-insensitively wins. Otherwise a lone column
    /// is accepted, and anything else throws.
    /// </summary>
    private static int FindOutputOrdinal(DbDataReader reader, string name)
    {
        for (var index = 0; index < reader.FieldCount; index++)
        {
            if (String.Equals(reader.GetName(index).Trim(), name, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        if (reader.FieldCount == 1)
        {
            return 0;
        }
        throw new InvalidOperationException("AUTOSEQ did not expose the expected " + name + " output.");
    }
}
