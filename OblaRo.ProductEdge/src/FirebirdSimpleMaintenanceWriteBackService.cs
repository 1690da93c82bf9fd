/*
 * Replays queued local edits of a small lookup table (a code, a description, a value and an
 * optional unit) into a Firebird database. FlushAsync reads the repository queue, optionally
 * narrows it to one record, and passes each lease to ApplyAsync. On success it marks the record
 * synchronized, acknowledges the lease and records verification. ApplyAsync validates the JSON
 * payload and, in one transaction, reads the current row, checks it against the expected checksum,
 * writes, reads the row back and commits only if it matches. Checksums hash a normalized text
 * form, so a row read from Firebird and a payload parsed from JSON compare equal when their fields
 * agree.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class FirebirdSimpleMaintenanceWriteBackService(
    FirebirdConnectionProfileStore profiles,
    FirebirdSimpleMaintenanceRepository repository,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    /// <summary>
    /// The options value is read once here; BuildConnection uses it for the command timeout.
    /// </summary>
    private readonly EdgeOptions _options = options.Value;

    /// <summary>
    /// Returns the number of items applied, the number in conflict and the number that failed; an
    /// item that throws is counted once and does not stop the rest of the queue.
    /// </summary>
    public async Task<FirebirdSimpleMaintenanceWriteBackResult> FlushAsync(
        string entity,
        string organizationId,
        string storeId,
        FirebirdSimpleMaintenanceMapping mapping,
        string? recordId = null,
        CancellationToken cancellationToken = default)
    {
        var definition = FirebirdSimpleMaintenanceDefinitions.Require(entity);
        // The entity must match exactly, while the table name is compared without regard to case,
        // so a mapping for another table can never drive these writes.
        if (!mapping.Entity.Equals(entity, StringComparison.Ordinal)
            || !mapping.SourceTable.Equals(definition.Table, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"{definition.Table} write-back requires its verified mapping.");
        }

        var queue = await repository.ReadQueueAsync(entity, storeId, cancellationToken);
        // A blank or whitespace recordId leaves the whole queue in place; otherwise only leases
        // whose RecordId matches exactly are kept.
        if (!string.IsNullOrWhiteSpace(recordId)) queue = queue.Where(value => value.Item1.RecordId == recordId).ToArray();
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        int applied = 0, conflicts = 0, failed = 0;
        foreach (var lease in queue)
        {
            try
            {
                // The checksum returned by ApplyAsync is what gets stored as the synchronized
                // state, so a later edit can send it back as its expected checksum.
                var checksum = await ApplyAsync(profile, definition, mapping, lease.Item1, cancellationToken);
                await repository.MarkSynchronizedAsync(entity, storeId, lease.Item1.RecordId, checksum, cancellationToken);
                // An item counts as applied, and is marked verified, only when the acknowledge
                // call returns true.
                if (await repository.AcknowledgeAsync(lease.Item1, lease.Item2, cancellationToken))
                {
                    applied++;
                    await database.MarkFirebirdWriteBackVerifiedAsync(entity, storeId, lease.Item1.RecordId, cancellationToken);
                }
            }
            catch (FirebirdSimpleMaintenanceWriteConflictException ex)
            {
                // Conflicts are logged as warnings and counted apart from failures.
                conflicts++;
                await database.WriteLogAsync("Warning", "Firebird", ex.Message, lease.Item1.RecordId);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                // The exception filter lets exceptions through once cancellation has been
                // requested, so they leave the loop instead of being counted as failures.
                failed++;
                await database.WriteLogAsync("Error", "Firebird", $"{definition.Table} write-back remains queued: {error.Message}", lease.Item1.RecordId);
            }
        }
        return new FirebirdSimpleMaintenanceWriteBackResult(applied, conflicts, failed);
    }

    private async Task<string> ApplyAsync(
        ProtectedFirebirdConnectionProfile profile,
        FirebirdSimpleMaintenanceDefinition definition,
        FirebirdSimpleMaintenanceMapping mapping,
        FirebirdSimpleMaintenanceWriteBackItem item,
        CancellationToken cancellationToken)
    {
        var payload = ParsePayload(definition, item.PayloadJson);
        // Code 0 is a protected row; rejecting it here happens before any connection is opened.
        if (item.Action == "delete" && payload.Code == 0)
        {
            throw new InvalidOperationException($"The protected {definition.Table} 0 · NONE record cannot be deleted.");
        }

        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // NoWait makes a lock conflict raise an error at once instead of blocking, and Concurrency
        // gives the transaction a snapshot view, so the read, write and verification all see one
        // consistent state.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency,
        }, cancellationToken);
        try
        {
            var current = await ReadCurrentAsync(connection, transaction, definition, mapping, payload.Code, cancellationToken);
            if (item.Action == "delete")
            {
                // When the row is already gone the delete is treated as done, the transaction is
                // committed and the delete checksum is still returned.
                if (current is not null)
                {
                    EnsureExpected(item.ExpectedSourceChecksum, current.Value.Checksum, $"{definition.Table} changed before this delete.");
                    await ExecuteAsync(connection, transaction,
                        $"DELETE FROM {Quote(mapping.SourceTable)} WHERE {Quote(mapping.SourceKeyColumn)}=@id",
                        new[] { ("@id", (object)payload.Code) }, cancellationToken, definition.Table);
                    // Reading the row again inside the same transaction confirms the delete before
                    // commit.
                    if (await ReadCurrentAsync(connection, transaction, definition, mapping, payload.Code, cancellationToken) is not null)
                    {
                        throw new InvalidOperationException($"Firebird still returned the {definition.Table} row after deletion.");
                    }
                }
                await transaction.CommitAsync(cancellationToken);
                // The delete checksum hashes a different text from ComputeChecksum, so it cannot
                // match the checksum of any stored row.
                return Sha256($"deleted|{payload.Code}");
            }

            var targetChecksum = ComputeChecksum(payload);
            // When the row already holds the requested values, the expected checksum is not
            // checked and nothing is written, so replaying an item that already took effect still
            // succeeds.
            if (current is not null && current.Value.Checksum == targetChecksum)
            {
                await transaction.CommitAsync(cancellationToken);
                return targetChecksum;
            }
            // A conflict is raised only when the item carries a non-blank expected checksum that
            // differs from the row's current checksum.
            if (current is not null) EnsureExpected(item.ExpectedSourceChecksum, current.Value.Checksum, $"{definition.Table} changed before this update.");
            await EnsureUniqueAsync(connection, transaction, definition, mapping, payload, cancellationToken);

            if (current is null)
            {
                var names = new List<string> { Quote(mapping.SourceKeyColumn), Quote(mapping.DescriptionColumn), Quote(mapping.ValueColumn) };
                var placeholders = new List<string> { "@id", "@name", "@value" };
                var values = new List<(string, object)> { ("@id", payload.Code), ("@name", payload.Name), ("@value", payload.Value) };
                if (mapping.UnitColumn is not null)
                {
                    names.Add(Quote(mapping.UnitColumn));
                    placeholders.Add("@unit");
                    // A missing unit is written as 0, which matches how ReadPayload turns a null
                    // unit into 0.
                    values.Add(("@unit", payload.Unit ?? 0));
                }
                await ExecuteAsync(connection, transaction,
                    $"INSERT INTO {Quote(mapping.SourceTable)} ({string.Join(",", names)}) VALUES ({string.Join(",", placeholders)})",
                    values, cancellationToken, definition.Table);
            }
            else
            {
                var set = new List<string> { $"{Quote(mapping.DescriptionColumn)}=@name", $"{Quote(mapping.ValueColumn)}=@value" };
                var values = new List<(string, object)> { ("@name", payload.Name), ("@value", payload.Value), ("@id", payload.Code) };
                if (mapping.UnitColumn is not null)
                {
                    set.Add($"{Quote(mapping.UnitColumn)}=@unit");
                    values.Add(("@unit", payload.Unit ?? 0));
                }
                await ExecuteAsync(connection, transaction,
                    $"UPDATE {Quote(mapping.SourceTable)} SET {string.Join(",", set)} WHERE {Quote(mapping.SourceKeyColumn)}=@id",
                    values, cancellationToken, definition.Table);
            }

            // The row is read back through the same path as the earlier read, so the comparison
            // uses the same normalization as targetChecksum.
            var verified = await ReadCurrentAsync(connection, transaction, definition, mapping, payload.Code, cancellationToken)
                ?? throw new InvalidOperationException($"{definition.Table} verification did not return the saved row.");
            if (verified.Checksum != targetChecksum) throw new InvalidOperationException($"{definition.Table} verification did not match the requested values.");
            await transaction.CommitAsync(cancellationToken);
            return targetChecksum;
        }
        catch
        {
            // Rollback is given CancellationToken.None so that a cancelled token does not stop it,
            // and any rollback error is swallowed so the original exception is the one rethrown.
            try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Treats descriptions as duplicates when they are equal after trimming and upper-casing on the
    /// server, and skips the row with the payload's own code so an update can keep its own
    /// description.
    /// </summary>
    private static async Task EnsureUniqueAsync(FbConnection connection, FbTransaction transaction, FirebirdSimpleMaintenanceDefinition definition,
        FirebirdSimpleMaintenanceMapping mapping, SimplePayload payload, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand($"SELECT FIRST 1 {Quote(mapping.SourceKeyColumn)} FROM {Quote(mapping.SourceTable)} WHERE UPPER(TRIM({Quote(mapping.DescriptionColumn)}))=UPPER(TRIM(@name)) AND {Quote(mapping.SourceKeyColumn)}<>@id", connection, transaction);
        command.Parameters.AddWithValue("@name", payload.Name);
        command.Parameters.AddWithValue("@id", payload.Code);
        if (await command.ExecuteScalarAsync(cancellationToken) is not null)
        {
            throw new InvalidOperationException($"This {definition.Label} description already exists.");
        }
    }

    /// <summary>
    /// A null or blank expected checksum disables the check.
    /// </summary>
    private static void EnsureExpected(string? expected, string current, string message)
    {
        if (!string.IsNullOrWhiteSpace(expected) && expected != current)
        {
            throw new FirebirdSimpleMaintenanceWriteConflictException(message);
        }
    }

    /// <summary>
    /// The column order here (key, description, value, then unit) is the order ReadPayload reads by
    /// index, so the two must change together.
    /// </summary>
    internal static async Task<(SimplePayload Payload, string Checksum)?> ReadCurrentAsync(FbConnection connection, FbTransaction transaction,
        FirebirdSimpleMaintenanceDefinition definition, FirebirdSimpleMaintenanceMapping mapping, int id, CancellationToken cancellationToken)
    {
        var columns = new List<string> { Quote(mapping.SourceKeyColumn), Quote(mapping.DescriptionColumn), Quote(mapping.ValueColumn) };
        if (mapping.UnitColumn is not null) columns.Add(Quote(mapping.UnitColumn));
        await using var command = new FbCommand($"SELECT {string.Join(",", columns)} FROM {Quote(mapping.SourceTable)} WHERE {Quote(mapping.SourceKeyColumn)}=@id", connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        var payload = ReadPayload(reader, mapping.UnitColumn is not null);
        return (payload, ComputeChecksum(payload));
    }

    /// <summary>
    /// Nulls become empty text, zero and unit 0; the unit stays null only when the mapping has no
    /// unit column, which keeps checksums comparable with parsed payloads.
    /// </summary>
    internal static SimplePayload ReadPayload(DbDataReader reader, bool hasUnit)
    {
        var code = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
        var name = reader.IsDBNull(1) ? "" : Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture)?.Trim() ?? "";
        var value = reader.IsDBNull(2) ? decimal.Zero : Convert.ToDecimal(reader.GetValue(2), CultureInfo.InvariantCulture);
        int? unit = hasUnit ? reader.IsDBNull(3) ? 0 : Convert.ToInt32(reader.GetValue(3), CultureInfo.InvariantCulture) : null;
        return new SimplePayload(code, name, value, unit);
    }

    /// <summary>
    /// The code must lie in 0..32767, the description is trimmed and upper-cased, and the value
    /// must lie between zero and the definition's maximum; the unit is read only when the
    /// definition names a unit field.
    /// </summary>
    internal static SimplePayload ParsePayload(FirebirdSimpleMaintenanceDefinition definition, string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var code = ReadInteger(root, "code", 0, 32767);
        var name = ReadText(root, "name", definition.MaximumDescriptionLength).ToUpperInvariant();
        var value = ReadDecimal(root, definition.ValuePayloadField, decimal.Zero, definition.MaximumValue);
        int? unit = definition.UnitPayloadField is null ? null : ReadInteger(root, definition.UnitPayloadField, 0, int.MaxValue);
        return new SimplePayload(code, name, value, unit);
    }

    /// <summary>
    /// Formatting with "0.####" drops trailing zeros, so 12.50m and 12.5m both give "12.5", and a
    /// value with more decimals is rounded, so 1.23456 gives "1.2346". For example, code 5, name
    /// KG, value 1.5 and no unit give the text "5|KG|1.5|" before hashing.
    /// </summary>
    internal static string ComputeChecksum(SimplePayload value) =>
        Sha256($"{value.Code}|{value.Name}|{value.Value.ToString("0.####", CultureInfo.InvariantCulture)}|{value.Unit?.ToString(CultureInfo.InvariantCulture) ?? ""}");

    /// <summary>
    /// Both JSON numbers and numeric strings are accepted, so 7 and "7" both give 7, while 7.5
    /// fails TryGetInt32 and is rejected as invalid.
    /// </summary>
    private static int ReadInteger(JsonElement root, string name, int minimum, int maximum)
    {
        if (!root.TryGetProperty(name, out var value)) throw new InvalidOperationException($"Field {name} is required.");
        int parsed = 0;
        var valid = value.ValueKind == JsonValueKind.Number ? value.TryGetInt32(out parsed)
            : value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed);
        if (!valid || parsed < minimum || parsed > maximum) throw new InvalidOperationException($"Field {name} must be a valid whole number.");
        return parsed;
    }

    /// <summary>
    /// NumberStyles.Number lets a string value carry a sign, a decimal point and thousands
    /// separators, so "1,234.5" parses as 1234.5 before the range check.
    /// </summary>
    private static decimal ReadDecimal(JsonElement root, string name, decimal minimum, decimal maximum)
    {
        if (!root.TryGetProperty(name, out var value)) throw new InvalidOperationException($"Field {name} is required.");
        decimal parsed = 0;
        var valid = value.ValueKind == JsonValueKind.Number ? value.TryGetDecimal(out parsed)
            : value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out parsed);
        if (!valid || parsed < minimum || parsed > maximum) throw new InvalidOperationException($"Field {name} has an invalid value.");
        return parsed;
    }

    /// <summary>
    /// Length is measured after trimming, so surrounding spaces do not count toward the limit.
    /// </summary>
    private static string ReadText(JsonElement root, string name, int maximumLength)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) throw new InvalidOperationException($"Field {name} is required.");
        var text = value.GetString()?.Trim() ?? "";
        if (text.Length == 0) throw new InvalidOperationException("Description is required.");
        if (text.Length > maximumLength) throw new InvalidOperationException($"Field {name} is too long.");
        return text;
    }

    private static async Task ExecuteAsync(FbConnection connection, FbTransaction transaction, string sql,
        IReadOnlyList<(string Name, object Value)> values, CancellationToken cancellationToken, string table)
    {
        await using var command = new FbCommand(sql, connection, transaction);
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value);
        var affected = await command.ExecuteNonQueryAsync(cancellationToken);
        // Any count other than one aborts the write, so an insert, update or delete that touched
        // zero rows or several rows rolls back.
        if (affected != 1) throw new InvalidOperationException($"{table} write-back did not affect exactly one row.");
    }

    /// <summary>
    /// Pooling is off, so each write-back opens a new physical connection. The configured command
    /// timeout is clamped, so 0 becomes 5 seconds and 1000 becomes 600.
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
        NoDatabaseTriggers = false,
        ConnectionTimeout = 15,
        CommandTimeout = Math.Clamp(_options.LegacyFirebirdCommandTimeoutSeconds, 5, 600),
        ServerType = FbServerType.Default,
    };

    /// <summary>
    /// Wraps an identifier in double quotes and doubles any quote inside it, so My"Tab becomes
    /// "My""Tab".
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// Produces 64 lowercase hex characters from the UTF-8 bytes of the text.
    /// </summary>
    private static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Unit is null when the definition or mapping has no unit column, and a number (0 when
    /// missing) otherwise.
    /// </summary>
    internal sealed record SimplePayload(int Code, string Name, decimal Value, int? Unit);
}
