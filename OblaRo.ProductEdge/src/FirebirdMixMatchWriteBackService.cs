/*
 * Pushes queued Mix & Match changes into the MIXMATCH table of a Firebird database and reports how
 * many were applied, conflicted or failed. FlushAsync reads the store's queue, optionally narrows
 * it to one record, and hands each entry to ApplyAsync. ApplyAsync parses the JSON payload and
 * opens a fresh connection. In one transaction it reads the current row, checks it against the
 * expected source checksum, deletes, inserts or updates, then reads the row back and compares
 * checksums before committing. Checksums are SHA-256 over a pipe-joined canonical text, built the
 * same way from parsed JSON and from rows read back.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Processes entries one at a time; a conflict or failure on one entry is counted and logged, and
/// the loop moves on to the next.
/// </summary>
public sealed class FirebirdMixMatchWriteBackService(FirebirdConnectionProfileStore profiles,
    FirebirdMixMatchRepository repository, EdgeDatabase database, IOptions<EdgeOptions> options)
{
    private readonly FirebirdConnectionProfileStore _profiles = profiles;
    private readonly FirebirdMixMatchRepository _repository = repository;
    private readonly EdgeDatabase _database = database;
    private readonly EdgeOptions _options = options.Value;

    public async Task<FirebirdMixMatchWriteBackResult> FlushAsync(string organizationId, string storeId,
        FirebirdMixMatchMapping mapping, string? recordId = null, CancellationToken cancellationToken = default)
    {
        // The table name is compared case-insensitively, so any casing of MIXMATCH passes; any
        // other source table stops the whole flush before the queue is read.
        if (!mapping.SourceTable.Equals("MIXMATCH", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Mix & Match write-back requires the verified MIXMATCH mapping.");
        }

        // The full queue is read first and filtered in memory; an unknown recordId leaves nothing
        // to process, but the connection profile is still required below.
        var queue = await _repository.ReadQueueAsync(storeId, cancellationToken);
        if (!string.IsNullOrWhiteSpace(recordId))
        {
            queue = queue.Where(value => value.Item1.RecordId == recordId).ToArray();
        }

        var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
        int applied = 0, conflicts = 0, failed = 0;
        // Order per entry: write to Firebird, record the resulting checksum, then acknowledge with
        // the tuple's second element. The entry is counted as applied and marked verified only
        // when acknowledgement returns true; otherwise no counter changes.
        foreach (var lease in queue)
        {
            try
            {
                var checksum = await ApplyAsync(profile, lease.Item1, cancellationToken);
                await _repository.MarkSynchronizedAsync(storeId, lease.Item1.RecordId, checksum, cancellationToken);
                if (await _repository.AcknowledgeAsync(lease.Item1, lease.Item2, cancellationToken))
                {
                    applied++;
                    await _database.MarkFirebirdWriteBackVerifiedAsync("mix_matches", storeId, lease.Item1.RecordId, cancellationToken);
                }
            }
            catch (FirebirdMixMatchWriteConflictException ex)
            {
                conflicts++;
                await _database.WriteLogAsync("Warning", "Firebird", ex.Message, lease.Item1.RecordId);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                failed++;
                await _database.WriteLogAsync("Error", "Firebird",
                    "MIXMATCH write-back remains queued: " + error.Message, lease.Item1.RecordId);
            }
        }

        return new FirebirdMixMatchWriteBackResult(applied, conflicts, failed);
    }

    private async Task<string> ApplyAsync(ProtectedFirebirdConnectionProfile profile,
        FirebirdMixMatchWriteBackItem item, CancellationToken cancellationToken)
    {
        // Parsing and validation run before any connection is opened, so an invalid payload fails
        // without contacting Firebird.
        var payload = ParsePayload(item.PayloadJson);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // NoWait makes a lock conflict raise at once instead of blocking, and Concurrency gives
        // the transaction a stable snapshot for the read, write and verification read.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency
        }, cancellationToken);
        try
        {
            var current = await ReadCurrentAsync(connection, transaction, payload.Code, cancellationToken);
            // Only the exact lowercase action "delete" takes this branch; any other action value
            // is treated as an insert-or-update.
            if (item.Action == "delete")
            {
                // A missing row counts as already deleted: nothing is checked or executed, and the
                // deletion checksum is still returned.
                if (current is not null)
                {
                    EnsureExpected(item.ExpectedSourceChecksum, current.Value.Item2, "MIXMATCH changed before this delete.");
                    await using var delete = new FbCommand("DELETE FROM MIXMATCH WHERE CODIGO=@code", connection, transaction);
                    delete.Parameters.AddWithValue("@code", payload.Code);
                    await delete.ExecuteNonQueryAsync(cancellationToken);
                    // Reading again inside the same transaction confirms the row is gone before
                    // the commit.
                    var deleted = await ReadCurrentAsync(connection, transaction, payload.Code, cancellationToken);
                    if (deleted is not null) throw new InvalidOperationException("Firebird still returned the MIXMATCH row after deletion.");
                }
                await transaction.CommitAsync(cancellationToken);
                // The deletion checksum is the hash of "deleted|" plus the code, for example
                // "deleted|42", a text no payload checksum is built from.
                return Sha256($"deleted|{payload.Code}");
            }

            var targetChecksum = ComputeChecksum(payload);
            // If the row already holds the requested values the write is skipped and the
            // expected-checksum test is not applied, so replaying an entry that already succeeded
            // returns the same checksum instead of a conflict.
            if (current is not null && current.Value.Item2 == targetChecksum)
            {
                await transaction.CommitAsync(cancellationToken);
                return targetChecksum;
            }
            // The expected checksum guards only existing rows; an insert has no prior state to
            // compare.
            if (current is not null)
                EnsureExpected(item.ExpectedSourceChecksum, current.Value.Item2, "MIXMATCH changed before this update.");

            if (current is null)
            {
                await using var insert = new FbCommand("""
                    INSERT INTO MIXMATCH
                    (CODIGO,PRECIO,DESCU,MARGEN,CANTD,CICLO,MINTOTAL,LOYALTY,IDATE,EDATE,NOTE,OFFER)
                    VALUES(@code,@price,@discount,@margin,@quantity,@limit,@minimum,@loyalty,@start,@end,@description,@offer)
                    """, connection, transaction);
                AddParameters(insert, payload);
                await insert.ExecuteNonQueryAsync(cancellationToken);
            }
            else
            {
                await using var update = new FbCommand("""
                    UPDATE MIXMATCH SET PRECIO=@price,DESCU=@discount,MARGEN=@margin,CANTD=@quantity,
                    CICLO=@limit,MINTOTAL=@minimum,LOYALTY=@loyalty,IDATE=@start,EDATE=@end,
                    NOTE=@description,OFFER=@offer WHERE CODIGO=@code
                    """, connection, transaction);
                AddParameters(update, payload);
                // Duplicate codes were already rejected by ReadCurrentAsync, so anything other
                // than one affected row means the row vanished or the key matched unexpectedly.
                if (await update.ExecuteNonQueryAsync(cancellationToken) != 1)
                    throw new InvalidOperationException("MIXMATCH update did not affect exactly one row.");
            }

            // The saved row is read back and hashed; any column the database stores differently
            // from what was sent makes the checksums differ, and the change is rolled back.
            var verification = await ReadCurrentAsync(connection, transaction, payload.Code, cancellationToken)
                ?? throw new InvalidOperationException("MIXMATCH verification did not return the saved row.");
            if (verification.Item2 != targetChecksum)
                throw new InvalidOperationException("MIXMATCH verification did not match the requested values.");

            await transaction.CommitAsync(cancellationToken);
            return targetChecksum;
        }
        catch
        {
            // Rollback uses CancellationToken.None so it still runs after cancellation, and its
            // own errors are swallowed so the original exception is what propagates.
            try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Returns null when no row has the code, otherwise the row's payload and its checksum. A
    /// second matching row raises a conflict, which ApplyAsync rolls back.
    /// </summary>
    internal static async Task<(MixMatchPayload, string)?> ReadCurrentAsync(FbConnection connection,
        FbTransaction transaction, int code, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand("""
            SELECT CODIGO,NOTE,PRECIO,OFFER,DESCU,MARGEN,CANTD,CICLO,MINTOTAL,LOYALTY,IDATE,EDATE
            FROM MIXMATCH WHERE CODIGO=@code
            """, connection, transaction);
        command.Parameters.AddWithValue("@code", code);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken)) return null;
        var payload = ReadPayload(reader);
        if (await reader.ReadAsync(cancellationToken))
            throw new FirebirdMixMatchWriteConflictException($"MIXMATCH contains duplicate CODIGO {code}; no row was changed.");
        return (payload, ComputeChecksum(payload));
    }

    /// <summary>
    /// Ordinals follow the SELECT list in ReadCurrentAsync: 0 CODIGO, 1 NOTE, 2 PRECIO, 3 OFFER and
    /// so on through 11 EDATE. The description is trimmed, so padded column text hashes the same as
    /// the trimmed JSON text.
    /// </summary>
    internal static MixMatchPayload ReadPayload(DbDataReader reader)
    {
        int code = Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture);
        string description = reader.IsDBNull(1) ? "" : (Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture)?.Trim() ?? "");
        return new MixMatchPayload(code, description, Decimal(reader, 2), Decimal(reader, 3),
            Decimal(reader, 4), Decimal(reader, 5), Integer(reader, 6), Integer(reader, 7),
            Decimal(reader, 8), Integer(reader, 9), Date(reader, 10), Date(reader, 11));
    }

    /// <summary>
    /// Throws InvalidOperationException on any missing, mistyped or out-of-range field, so a bad
    /// payload never reaches the database.
    /// </summary>
    internal static MixMatchPayload ParsePayload(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        int code = ReadInteger(root, "code", 1, int.MaxValue);
        // The description must be 1 to 25 characters after trimming and is upper-cased, so "combo"
        // from JSON is written and hashed as "COMBO".
        string description = ReadText(root, "description", 25).ToUpperInvariant();
        // ReadDecimal already rounds to four places; prices are rounded again to two, so 1.005
        // becomes 1.01. The other decimals keep up to four places.
        decimal regularPrice = decimal.Round(ReadDecimal(root, "regular_price", 0, 9999999999.99m), 2, MidpointRounding.AwayFromZero);
        decimal offerPrice = decimal.Round(ReadDecimal(root, "offer_price", 0, 9999999999.99m), 2, MidpointRounding.AwayFromZero);
        decimal discount = ReadDecimal(root, "discount_amount", 0, 9999999999.99m);
        decimal margin = ReadDecimal(root, "margin_percent", 0, 999999.99m);
        int quantity = ReadInteger(root, "quantity", 1, 32_767);
        int purchaseLimit = ReadInteger(root, "purchase_limit", 0, 32_767);
        decimal minimumPurchase = ReadDecimal(root, "minimum_purchase", 0, 9999999999.99m);
        int loyalty = ReadInteger(root, "loyalty", 0, 32_767);
        DateTime? startDate = ReadDate(root, "start_date");
        DateTime? endDate = ReadDate(root, "end_date");
        if (startDate.HasValue && endDate.HasValue && startDate > endDate)
            throw new InvalidOperationException("Mix & Match starting date cannot be after ending date.");
        // The offer is limited to the regular total for the bundle: with quantity 3 and regular
        // price 2.50, 7.50 passes and 7.51 is rejected.
        if (offerPrice > quantity * regularPrice)
            throw new InvalidOperationException("Mix & Match offer price cannot exceed the regular total.");
        return new MixMatchPayload(code, description, regularPrice, offerPrice, discount, margin,
            quantity, purchaseLimit, minimumPurchase, loyalty, startDate, endDate);
    }

    /// <summary>
    /// The field order and formatting here determine every checksum; changing either makes rows
    /// read back stop matching checksums produced earlier. Example text:
    /// "42|COMBO|2.5|7|0|0|3|0|0|0||" when both dates are absent.
    /// </summary>
    internal static string ComputeChecksum(MixMatchPayload value)
    {
        const char separator = '|';
        return Sha256(string.Join(separator, [
            value.Code.ToString(CultureInfo.InvariantCulture), value.Description,
            Format(value.RegularPrice), Format(value.OfferPrice), Format(value.DiscountAmount),
            Format(value.MarginPercent), value.Quantity.ToString(CultureInfo.InvariantCulture),
            value.PurchaseLimit.ToString(CultureInfo.InvariantCulture), Format(value.MinimumPurchase),
            value.Loyalty.ToString(CultureInfo.InvariantCulture), value.StartDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
            value.EndDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ""
        ]));
    }

    private static void AddParameters(FbCommand command, MixMatchPayload value)
    {
        command.Parameters.AddWithValue("@code", value.Code);
        command.Parameters.AddWithValue("@description", value.Description);
        command.Parameters.AddWithValue("@price", value.RegularPrice);
        command.Parameters.AddWithValue("@offer", value.OfferPrice);
        command.Parameters.AddWithValue("@discount", value.DiscountAmount);
        command.Parameters.AddWithValue("@margin", value.MarginPercent);
        command.Parameters.AddWithValue("@quantity", value.Quantity);
        command.Parameters.AddWithValue("@limit", value.PurchaseLimit);
        command.Parameters.AddWithValue("@minimum", value.MinimumPurchase);
        command.Parameters.AddWithValue("@loyalty", value.Loyalty);
        // Missing dates are sent as DBNull so the columns are stored as NULL, which Date reads
        // back as null and the checksum renders as an empty field.
        command.Parameters.AddWithValue("@start", value.StartDate.HasValue ? value.StartDate.Value : DBNull.Value);
        command.Parameters.AddWithValue("@end", value.EndDate.HasValue ? value.EndDate.Value : DBNull.Value);
    }

    private static void EnsureExpected(string? expected, string current, string message)
    {
        // A blank expected checksum disables the check, so the write proceeds whatever the row
        // currently holds.
        if (!string.IsNullOrWhiteSpace(expected) && expected != current) throw new FirebirdMixMatchWriteConflictException(message);
    }

    /// <summary>
    /// NULL numeric columns read as zero, matching how a zero payload value hashes.
    /// </summary>
    private static decimal Decimal(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? 0m : Convert.ToDecimal(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    private static int Integer(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? 0 : Convert.ToInt32(reader.GetValue(ordinal), CultureInfo.InvariantCulture);
    private static DateTime? Date(DbDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : Convert.ToDateTime(reader.GetValue(ordinal), CultureInfo.InvariantCulture).Date;
    /// <summary>
    /// "0.####" drops trailing zeros, so 2.50 and 2.5000 both give "2.5" and a column's scale does
    /// not change the hash.
    /// </summary>
    private static string Format(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Accepts a JSON number or a numeric string, range inclusive; "3" and 3 both pass, while 3.5
    /// fails because it is not a whole Int32.
    /// </summary>
    private static int ReadInteger(JsonElement root, string name, int minimum, int maximum)
    {
        if (!root.TryGetProperty(name, out var element)) throw new InvalidOperationException($"Field {name} is required.");
        int value = 0;
        var valid = (element.ValueKind == JsonValueKind.Number && element.TryGetInt32(out value)) ||
            (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value));
        if (!valid || value < minimum || value > maximum) throw new InvalidOperationException($"Field {name} must be a valid whole number.");
        return value;
    }

    /// <summary>
    /// Accepts a JSON number or a string parsed with NumberStyles.Number, so "1,234.5" passes. The
    /// range is checked before rounding to four places, so 0.12345 becomes 0.1235.
    /// </summary>
    private static decimal ReadDecimal(JsonElement root, string name, decimal minimum, decimal maximum)
    {
        if (!root.TryGetProperty(name, out var element)) throw new InvalidOperationException($"Field {name} is required.");
        decimal value = 0m;
        var valid = (element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out value)) ||
            (element.ValueKind == JsonValueKind.String && decimal.TryParse(element.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value));
        if (!valid || value < minimum || value > maximum) throw new InvalidOperationException($"Field {name} has an invalid value.");
        return decimal.Round(value, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The value must be a JSON string; whitespace-only text trims to empty and fails the length
    /// check.
    /// </summary>
    private static string ReadText(JsonElement root, string name, int maximumLength)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException($"Field {name} is required.");
        var value = element.GetString()?.Trim() ?? "";
        if (value.Length < 1 || value.Length > maximumLength) throw new InvalidOperationException($"Field {name} has an invalid length.");
        return value;
    }

    /// <summary>
    /// A missing property, JSON null or empty string all mean no date. A non-string value such as
    /// the number 5 is turned into text and then fails the exact format.
    /// </summary>
    private static DateTime? ReadDate(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null) return null;
        var value = element.ValueKind == JsonValueKind.String ? element.GetString()?.Trim() ?? "" : element.ToString();
        if (value.Length == 0) return null;
        if (!DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            throw new InvalidOperationException($"Field {name} must use YYYY-MM-DD.");
        return date.Date;
    }

    /// <summary>
    /// Lowercase hex of the UTF-8 bytes, always 64 characters, so checksums compare with plain
    /// string equality.
    /// </summary>
    internal static string Sha256(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Pooling is off, so each ApplyAsync opens and closes its own physical connection. The command
    /// timeout is clamped to 5–600 seconds: a configured 0 becomes 5 and 1000 becomes 600.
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
    /// Shared by the JSON and database paths; the checksum, not record equality, decides whether
    /// two payloads match.
    /// </summary>
    internal sealed record MixMatchPayload(int Code, string Description, decimal RegularPrice,
        decimal OfferPrice, decimal DiscountAmount, decimal MarginPercent, int Quantity,
        int PurchaseLimit, decimal MinimumPurchase, int Loyalty, DateTime? StartDate, DateTime? EndDate);
}
