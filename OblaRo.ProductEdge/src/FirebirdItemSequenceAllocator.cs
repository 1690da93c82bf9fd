/*
 * Gives a new item its ITEMS key from the Firebird AUTOSEQ sequence and records that key in a
 * local SQLite state table, so a repeated request for the same record gets the same key back.
 * AssignAsync checks the request and payload first. Under a per-store lock it looks up an earlier
 * allocation with ReadAllocationAsync. If none exists, it reserves a key with ReserveAsync and
 * stores it with SaveAllocationAsync. It then writes the key into the payload's "code" field and
 * clears the auto-assign flag.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Data;
using System.Data.Common;
using System.IO.Compression;
using System.Globalization;
using ExcelDataReader;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.HttpOverrides;
using OblaRo.PrinterDiscovery;
using OblaRo.KitchenHub;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using SkiaSharp;

namespace OblaRo.ProductEdge;

public sealed class FirebirdItemSequenceAllocator : IFirebirdItemSequenceAllocator
{
    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly EdgeOptions _options;
    /// <summary>
    /// Static, so every allocator instance in the process shares one gate per organization:store
    /// pair; each gate admits one caller at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> StoreLocks =
        new(StringComparer.Ordinal);

    public FirebirdItemSequenceAllocator(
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
        // Requests that do not ask for a key pass through unchanged, with no validation and no
        // database access.
        if (!input.AutoAssignSourceKey)
        {
            return input;
        }

        if (input.Entity != "items" || input.Action != "upsert")
        {
            throw new InvalidOperationException("Automatic Firebird keys are supported only for new items.");
        }

        // The three ids must parse as GUIDs; the store and record ids later form the SQLite
        // allocation key.
        if (!Guid.TryParse(input.OrganizationId, out _) ||
            !Guid.TryParse(input.StoreId, out _) ||
            !Guid.TryParse(input.RecordId, out _))
        {
            throw new InvalidOperationException("The item sequence request has an invalid identity.");
        }

        using var document = JsonDocument.Parse(input.PayloadJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidOperationException("Item data must be a JSON object.");
        }

        // A missing "code" is accepted, but a present one must be an automatic marker. For
        // example, "code": 17 is rejected here, while "code": "AUTO" is accepted.
        if (document.RootElement.TryGetProperty("code", out var requestedCode) &&
            !IsAutomaticCode(requestedCode))
        {
            throw new InvalidOperationException("A new item ID must be assigned by the store server.");
        }

        // Only for validation: each field must be a non-blank string, and the trimmed value
        // returned is discarded.
        ReadRequired(document.RootElement, "upc", "UPC / Barcode is required.");
        ReadRequired(document.RootElement, "description", "Item description is required.");

        var key = input.OrganizationId + ":" + input.StoreId;
        // The lock spans the lookup, the reservation and the save. Without it, two concurrent
        // calls for the same record could both find no allocation and each consume a sequence
        // value.
        var gate = StoreLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            // A stored allocation is reused, so a retried request with the same RecordId gets the
            // same key and does not draw from AUTOSEQ again.
            var assigned = await ReadAllocationAsync(input.StoreId, input.RecordId, cancellationToken);
            if (assigned is null)
            {
                var profile = await _profiles.RequireAsync(
                    input.OrganizationId, input.StoreId, cancellationToken);
                assigned = await ReserveAsync(profile, cancellationToken);
                await SaveAllocationAsync(input.StoreId, input.RecordId, assigned.Value, cancellationToken);
            }

            // The payload is parsed again as a mutable node. The earlier JsonDocument was only
            // used for read-only checks.
            var payload = JsonNode.Parse(input.PayloadJson)?.AsObject() ??
                throw new InvalidOperationException("Item data must be a JSON object.");
            // The key is written as a string. For example, an allocation of 41 gives "code": "41"
            // and replaces any automatic marker.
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
    /// Unlike AssignAsync, this returns false when "code" is absent, and also for malformed JSON or
    /// a non-object root, instead of throwing.
    /// </summary>
    public static bool PayloadRequestsAutomaticKey(string payloadJson)
    {
        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("code", out var value) &&
                IsAutomaticCode(value);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns one less than the value AUTOSEQ yields. For example, a sequence value of 42 gives
    /// 41. Because values of 1 or less are rejected, the result is always at least 1.
    /// </summary>
    private async Task<int> ReserveAsync(
        ProtectedFirebirdConnectionProfile profile,
        CancellationToken cancellationToken)
    {
        var lease = await SpreadsheetImportConnections.OpenAsync(
            _options, profile, cancellationToken);
        FbTransaction? transaction = null;
        var keepLegacyAlive = false;
        try
        {
            transaction = await lease.Connection.BeginTransactionAsync(cancellationToken);

            // The execute block advances AUTOSEQ inside the transaction and returns the new value
            // as one ITEMCODE row.
            var executable = new FbCommand(
                "execute block returns (ITEMCODE INTEGER) as begin " +
                "ITEMCODE = NEXT VALUE FOR AUTOSEQ; suspend; end",
                lease.Connection,
                transaction);
            await using var reader = await executable.ExecuteReaderAsync(
                CommandBehavior.SingleRow, cancellationToken);
            if (!await reader.ReadAsync(cancellationToken))
            {
                throw new InvalidOperationException("AUTOSEQ did not return an ITEMS key.");
            }

            var ordinal = FindOutputOrdinal(reader, "ITEMCODE");
            long nextValue;
            try
            {
                nextValue = reader.GetInt64(ordinal);
            }
            catch (FormatException ex)
            {
                throw new InvalidOperationException("AUTOSEQ returned an invalid ITEMS key.", ex);
            }

            // This range check guarantees the int cast and the subtraction on the return line
            // cannot overflow.
            if (nextValue is <= 1 or > int.MaxValue)
            {
                throw new InvalidOperationException("AUTOSEQ did not return a usable ITEMS key.");
            }

            // The reader is closed before commit. The sequence value is only returned once the
            // commit succeeds.
            await reader.CloseAsync();
            await transaction.CommitAsync(cancellationToken);
            return checked((int)nextValue - 1);
        }
        catch (Exception ex) when (ex is FbException or InvalidCastException or OverflowException)
        {
            throw new InvalidOperationException("The ITEMS sequence could not be reserved.", ex);
        }
        catch (Exception ex)
        {
            // If a transaction was started, it and the connection go to the quarantine call
            // without being awaited. The field is set to null so the finally block does not
            // dispose the transaction.
            if (transaction is not null)
            {
                keepLegacyAlive = true;
                _ = FirebirdReplicaWriter.QuarantineConnectionDuringOperationCancellationAsync(
                    lease.LegacyQuarantineKey, transaction, lease.Connection, TimeSpan.FromSeconds(10));
                transaction = null;
            }
            else if (ex is OperationCanceledException &&
                     cancellationToken.IsCancellationRequested)
            {
                // A cancellation before any transaction started still sends the connection to
                // quarantine, with no transaction.
                keepLegacyAlive = true;
                _ = FirebirdReplicaWriter.QuarantineConnectionDuringOperationCancellationAsync(
                    lease.LegacyQuarantineKey, null, lease.Connection, TimeSpan.FromSeconds(10));
            }

            // Cancellation is rethrown as is; other failures are wrapped.
            if (ex is FbException || ex is OperationCanceledException)
            {
                throw;
            }

            throw new InvalidOperationException("The ITEMS sequence could not be reserved.", ex);
        }
        finally
        {
            if (transaction is not null)
            {
                // Disposal may wait at most two seconds; if it takes longer, WaitAsync throws a
                // TimeoutException.
                await transaction.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(2));
            }

            // When the connection was passed to the quarantine call, the lease is left open here.
            if (!keepLegacyAlive)
            {
                await lease.DisposeAsync();
            }
        }
    }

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
            ServerType = FbServerType.Default
        };

    /// <summary>
    /// Each call opens a new, unpooled connection. ReadWrite mode opens an existing product-edge.db
    /// file and does not create a missing one.
    /// </summary>
    private SqliteConnection OpenDatabase() =>
        new(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(_options.DataDirectory, "product-edge.db"),
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false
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
        command.Parameters.AddWithValue(
            "$key", AllocationKey(storeId, recordId));
        // The stored text must be plain digits with no sign or whitespace, and must be positive.
        // "41" yields 41. A missing row, "0" or "-3" yields null, which makes AssignAsync reserve
        // a new key.
        return await command.ExecuteScalarAsync(cancellationToken) is string text &&
            int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) &&
            value > 0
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
        var command = connection.CreateCommand();
        // DO NOTHING leaves an existing row untouched instead of overwriting it.
        command.CommandText =
            "INSERT INTO edge_state(key,value) VALUES($key,$value) " +
            "ON CONFLICT(key) DO NOTHING;";
        command.Parameters.AddWithValue(
            "$key", AllocationKey(storeId, recordId));
        command.Parameters.AddWithValue(
            "$value", value.ToString(CultureInfo.InvariantCulture));
        await command.ExecuteNonQueryAsync(cancellationToken);

        // Reading the row back confirms the stored value is the one just reserved. If the key
        // already held a different value, the comparison fails and the method throws.
        var actual = await ReadAllocationAsync(storeId, recordId, cancellationToken);
        if (actual != value)
        {
            throw new InvalidOperationException(
                "The durable ITEMS sequence allocation could not be verified.");
        }
    }

    /// <summary>
    /// The key includes store and record but not the organization. For example:
    /// firebird:items:autoseq:v2:&lt;storeId&gt;:&lt;recordId&gt;.
    /// </summary>
    private static string AllocationKey(string storeId, string recordId) =>
        "firebird:items:autoseq:v2:" + storeId + ":" + recordId;

    private static string ReadRequired(
        JsonElement payload,
        string name,
        string message)
    {
        if (!payload.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidOperationException(message);
        }

        return value.GetString()!.Trim();
    }

    /// <summary>
    /// The automatic markers are the number 0, JSON null, and a string that trims to "", "0" or
    /// "AUTO". The match is case-sensitive, so "auto" is not treated as automatic.
    /// </summary>
    private static bool IsAutomaticCode(JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.Number => value.TryGetInt64(out var number) && number == 0,
            JsonValueKind.String => value.GetString()?.Trim() is "" or "0" or "AUTO",
            JsonValueKind.Null => true,
            _ => false
        };

    private static int FindOutputOrdinal(DbDataReader reader, string name)
    {
        // Column names are compared trimmed and without regard to case, so a padded or lower-case
        // "itemcode" still matches.
        for (var ordinal = 0; ordinal < reader.FieldCount; ordinal++)
        {
            if (string.Equals(
                    reader.GetName(ordinal).Trim(),
                    name,
                    StringComparison.OrdinalIgnoreCase))
            {
                return ordinal;
            }
        }

        // If no name matches, a result with exactly one column is accepted as the output.
        if (reader.FieldCount == 1)
        {
            return 0;
        }

        throw new InvalidOperationException(
            "AUTOSEQ did not expose the expected " + name + " output.");
    }
}
