/*
 * Pushes queued tax table edits for one store into a legacy Firebird table and proves each write
 * by reading the row back. FlushAsync reads the queue through the repository, resolves the store's
 * connection profile once, and hands each entry to ApplyAsync, which opens its own connection and
 * transaction. ApplyAsync compares SHA-256 checksums of the stored row and the requested payload
 * to skip writes that are already applied, to detect local edits, and to verify the saved row
 * before committing. Each entry's outcome is counted as applied, conflict or failed, and one
 * failing entry does not stop the rest.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
///   Applies queued changes to the five-level tax table in the legacy TAXTABLE
///   row and verifies each change by reading the row back.
/// </summary>
public sealed class FirebirdTaxTableWriteBackService(
    FirebirdConnectionProfileStore profiles,
    FirebirdTaxTableRepository repository,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    /// <summary>
    /// Captured once per instance; it is read only for the command timeout in BuildConnection.
    /// </summary>
    private readonly EdgeOptions _options = options.Value;

    /// <summary>
    /// ParsePayload and ReadPayload both fill exactly five names and five values in level order, so
    /// ComputeChecksum gives equal strings for equal content from either source.
    /// </summary>
    internal sealed record TaxTablePayload(
        int Code,
        IReadOnlyList<string> Names,
        IReadOnlyList<decimal> Values);

    /// <summary>
    /// Returns the three counters. An exception escaping the general catch, which only happens once
    /// the token is cancelled, ends the loop and returns no result.
    /// </summary>
    public async Task<FirebirdTaxTableWriteBackResult> FlushAsync(
        string organizationId,
        string storeId,
        FirebirdTaxTableMapping mapping,
        string? recordId = null,
        CancellationToken cancellationToken = default)
    {
        if (!string.Equals(mapping.SourceTable, "TAXTABLE", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Tax table write-back requires the verified TAXTABLE mapping.");
        }

        var queue = await repository.ReadQueueAsync(storeId, cancellationToken);
        // A null or blank recordId keeps the whole queue; otherwise only entries with that exact
        // RecordId are processed.
        if (!string.IsNullOrWhiteSpace(recordId))
        {
            queue = queue.Where(entry => entry.Item.RecordId == recordId).ToArray();
        }

        int applied = 0, conflicts = 0, failed = 0;
        // Resolved after reading the queue and before the loop, so it runs even when the queue is
        // empty.
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        foreach (var entry in queue)
        {
            try
            {
                // The checksum returned here is the one verified against the stored row, and it is
                // recorded before the queue entry is acknowledged.
                string verifiedChecksum = await ApplyAsync(profile, mapping, entry.Item, cancellationToken);
                await repository.MarkSynchronizedAsync(storeId, entry.Item.RecordId, verifiedChecksum, cancellationToken);
                // Only a true acknowledgement counts as applied and marks the write-back verified.
                // A false result leaves all counters unchanged.
                if (await repository.AcknowledgeAsync(entry.Item, entry.PayloadJson, cancellationToken))
                {
                    applied++;
                    await database.MarkFirebirdWriteBackVerifiedAsync("tax_rates", storeId, entry.Item.RecordId, cancellationToken);
                }
            }
            catch (FirebirdTaxTableWriteConflictException ex)
            {
                conflicts++;
                await database.WriteLogAsync("Warning", "Firebird", ex.Message, entry.Item.RecordId);
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                failed++;
                await database.WriteLogAsync("Error", "Firebird", "TAXTABLE write-back remains queued: " + ex.Message, entry.Item.RecordId);
            }
        }

        return new FirebirdTaxTableWriteBackResult(applied, conflicts, failed);
    }

    private async Task<string> ApplyAsync(
        ProtectedFirebirdConnectionProfile profile,
        FirebirdTaxTableMapping mapping,
        FirebirdTaxTableWriteBackItem item,
        CancellationToken cancellationToken)
    {
        // The comparison is ordinal and case-sensitive, so any action other than exactly "upsert"
        // throws and is counted as failed.
        if (item.Action != "upsert")
        {
            throw new InvalidOperationException("TAXTABLE is a required setup row and cannot be deleted.");
        }

        // Parsing first means an invalid payload fails before any connection is opened.
        var target = ParsePayload(item.PayloadJson);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Concurrency gives a snapshot for both reads, and NoWait makes a lock conflict raise an
        // error immediately instead of blocking.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency
        }, cancellationToken);

        try
        {
            var current = await ReadCurrentAsync(connection, transaction, mapping, target.Code, cancellationToken);
            string checksum = ComputeChecksum(target);
            // The row already holds the requested values, so the entry is treated as applied
            // without writing.
            if (current is not null && current.Value.Checksum == checksum)
            {
                await transaction.CommitAsync(cancellationToken);
                return checksum;
            }

            // The conflict check needs both an existing row and a recorded expected checksum. A
            // missing row is always inserted.
            if (current is not null &&
                !string.IsNullOrWhiteSpace(item.ExpectedSourceChecksum) &&
                item.ExpectedSourceChecksum != current.Value.Checksum)
            {
                throw new FirebirdTaxTableWriteConflictException(
                    "TAXTABLE changed locally before this update.");
            }

            // The order is key, name1, value1 through name5, value5. It must match the VALUES list
            // below and the ordinals ReadPayload uses: 0 for the key, 1+2i for names, 2+2i for
            // values.
            string[] columns = [mapping.SourceKeyColumn, .. Enumerable.Range(0, 5)
                .SelectMany(index => new[] { mapping.NameColumns[index], mapping.ValueColumns[index] })];
            var parameters = new List<(string name, object value)> { ("@id", target.Code) };
            for (int index = 0; index < 5; index++)
            {
                parameters.Add(($"@name{index + 1}", target.Names[index]));
                parameters.Add(($"@value{index + 1}", target.Values[index]));
            }

            await using var command = new FbCommand { Connection = connection, Transaction = transaction };
            if (current is null)
            {
                command.CommandText = $"INSERT INTO {Quote(mapping.SourceTable)} ({string.Join(',', columns.Select(Quote))}) VALUES (@id,{string.Join(',', Enumerable.Range(1, 5).SelectMany(number => new[] { $"@name{number}", $"@value{number}" }))})";
            }
            else
            {
                var assignments = Enumerable.Range(0, 5)
                    .SelectMany(index => new[]
                    {
                        $"{Quote(mapping.NameColumns[index])}=@name{index + 1}",
                        $"{Quote(mapping.ValueColumns[index])}=@value{index + 1}"
                    });
                command.CommandText = $"UPDATE {Quote(mapping.SourceTable)} SET {string.Join(',', assignments)} WHERE {Quote(mapping.SourceKeyColumn)}=@id";
            }

            foreach (var parameter in parameters)
            {
                command.Parameters.AddWithValue(parameter.name, parameter.value);
            }

            int affected = await command.ExecuteNonQueryAsync(cancellationToken);
            // Zero rows can happen if the row disappears between the read and the UPDATE. In that
            // case the transaction is rolled back.
            if (affected != 1)
            {
                throw new InvalidOperationException("TAXTABLE write-back did not affect exactly one row.");
            }

            // Verify by reading the saved record back.
            var verified = await ReadCurrentAsync(connection, transaction, mapping, target.Code, cancellationToken);
            // The reread runs in the same transaction, so it sees the uncommitted write.
            if (verified is null)
            {
                throw new InvalidOperationException("TAXTABLE verification did not return the saved row.");
            }
            // A mismatch here means the stored values differ from the parsed ones, for example a
            // column that rounds values differently.
            if (verified.Value.Checksum != checksum)
            {
                throw new InvalidOperationException("TAXTABLE verification did not match the requested values.");
            }

            await transaction.CommitAsync(cancellationToken);
            return checksum;
        }
        catch
        {
            // CancellationToken.None lets the rollback run even after cancellation. Rollback
            // errors are swallowed so the original exception is rethrown.
            try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Names are trimmed, must be 1 to 40 characters, and are upper-cased, so " vat " becomes
    /// "VAT". Values must lie between 0 and 100 and are rounded to four places.
    /// </summary>
    internal static TaxTablePayload ParsePayload(string json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        var root = document.RootElement;
        int code = ReadInteger(root, "code");
        string[] names = Enumerable.Range(1, 5)
            .Select(index => ReadText(root, $"name_tax{index}", 40).ToUpperInvariant())
            .ToArray();
        decimal[] values = Enumerable.Range(1, 5)
            .Select(index => ReadDecimal(root, $"value_tax{index}"))
            .ToArray();
        return new TaxTablePayload(code, names, values);
    }

    /// <summary>
    /// A null name becomes "TAX n" and a null value becomes 0. Names are trimmed but not
    /// upper-cased, so a stored lower-case name never matches a parsed payload and causes an
    /// UPDATE.
    /// </summary>
    internal static TaxTablePayload ReadPayload(DbDataReader reader)
    {
        var names = new string[5];
        var values = new decimal[5];
        for (int index = 0; index < 5; index++)
        {
            names[index] = reader.IsDBNull(1 + index * 2)
                ? $"TAX {index + 1}"
                : Convert.ToString(reader.GetValue(1 + index * 2), CultureInfo.InvariantCulture)?.Trim() ?? $"TAX {index + 1}";
            values[index] = reader.IsDBNull(2 + index * 2)
                ? 0m
                : Convert.ToDecimal(reader.GetValue(2 + index * 2), CultureInfo.InvariantCulture);
        }

        return new TaxTablePayload(Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture), names, values);
    }

    /// <summary>
    /// For code 3, names VAT,B,C,D,E and values 19.5,0,0,0,0, the hashed text is
    /// "3|VAT|B|C|D|E|19.5000|0.0000|0.0000|0.0000|0.0000". The fixed four-place format makes 19.5
    /// and 19.50 hash alike.
    /// </summary>
    internal static string ComputeChecksum(TaxTablePayload payload)
    {
        return Sha256(string.Join('|', new[] { payload.Code.ToString(CultureInfo.InvariantCulture) }
            .Concat(payload.Names)
            .Concat(payload.Values.Select(value => value.ToString("0.0000", CultureInfo.InvariantCulture)))));
    }

    /// <summary>
    /// Returns null when no row has the key; otherwise it uses only the first row read.
    /// </summary>
    private static async Task<(TaxTablePayload Payload, string Checksum)?> ReadCurrentAsync(
        FbConnection connection,
        FbTransaction transaction,
        FirebirdTaxTableMapping mapping,
        int id,
        CancellationToken cancellationToken)
    {
        string[] columns = [mapping.SourceKeyColumn, .. Enumerable.Range(0, 5)
            .SelectMany(index => new[] { mapping.NameColumns[index], mapping.ValueColumns[index] })];
        await using var command = new FbCommand(
            $"SELECT {string.Join(',', columns.Select(Quote))} FROM {Quote(mapping.SourceTable)} WHERE {Quote(mapping.SourceKeyColumn)}=@id",
            connection,
            transaction);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        var payload = ReadPayload(reader);
        return (payload, ComputeChecksum(payload));
    }

    /// <summary>
    /// Pooling is off, so each ApplyAsync call gets a fresh physical connection. The command
    /// timeout is clamped, so a setting of 0 becomes 5 and 900 becomes 600 seconds.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile)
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
    /// Accepts a JSON number that fits an int or a string such as "12" parsed with invariant
    /// culture. Anything else, including a missing field, throws.
    /// </summary>
    private static int ReadInteger(System.Text.Json.JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element))
        {
            throw new InvalidOperationException($"Tax table field {name} is required.");
        }
        if (element.ValueKind == System.Text.Json.JsonValueKind.Number && element.TryGetInt32(out int number))
        {
            return number;
        }
        if (element.ValueKind == System.Text.Json.JsonValueKind.String &&
            int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
        {
            return number;
        }
        throw new InvalidOperationException($"Tax table field {name} must be a whole number.");
    }

    /// <summary>
    /// The value must be a JSON string. Length is checked after trimming, so "   " is rejected as
    /// empty.
    /// </summary>
    private static string ReadText(System.Text.Json.JsonElement root, string name, int maximumLength)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != System.Text.Json.JsonValueKind.String)
        {
            throw new InvalidOperationException($"Tax table field {name} is required.");
        }
        string value = element.GetString()?.Trim() ?? "";
        if (value.Length == 0 || value.Length > maximumLength)
        {
            throw new InvalidOperationException($"Tax table field {name} is invalid.");
        }
        return value;
    }

    /// <summary>
    /// The range check runs before rounding, so 100.00004 is rejected. An accepted 19.12345 becomes
    /// 19.1235 with midpoint away from zero.
    /// </summary>
    private static decimal ReadDecimal(System.Text.Json.JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element))
        {
            throw new InvalidOperationException($"Tax table field {name} is required.");
        }
        decimal value;
        if (((element.ValueKind == System.Text.Json.JsonValueKind.Number && element.TryGetDecimal(out value)) ||
             (element.ValueKind == System.Text.Json.JsonValueKind.String && decimal.TryParse(element.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value))) &&
            value >= 0m && value <= 100m)
        {
            return decimal.Round(value, 4, MidpointRounding.AwayFromZero);
        }
        throw new InvalidOperationException($"Tax table field {name} must be between 0 and 100.");
    }

    /// <summary>
    /// Wraps an identifier in double quotes and doubles any embedded quote, so ab"c becomes
    /// "ab""c". Under dialect 3 this also makes the name match case-sensitively.
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    /// <summary>
    /// Produces 64 lower-case hex characters from the UTF-8 bytes of the text.
    /// </summary>
    private static string Sha256(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}

/// <summary>
/// A separate type lets FlushAsync count conflicts apart from failures and log them as warnings.
/// </summary>
public sealed class FirebirdTaxTableWriteConflictException(string message) : InvalidOperationException(message);
