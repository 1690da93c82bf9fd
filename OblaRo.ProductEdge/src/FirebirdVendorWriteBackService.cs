/*
 * Applies queued vendor changes to the VENDOR table of a Firebird database and records each
 * outcome locally. FlushAsync reads the store's queue, can narrow it to one record, and hands each
 * item to ApplyAsync. ApplyAsync opens its own connection and snapshot transaction, compares the
 * live row's checksum with the item's expected checksum, then soft-deletes, inserts, updates or
 * restores the row, and re-reads it to confirm the write. Checksums come from one normalized
 * VendorPayload shape, built from the queued JSON by ParsePayload or from a row by ReadPayload, so
 * both sides hash alike. Applied, conflicting and failed items are counted and returned.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Holds no per-call state apart from the options snapshot, so each flush and each item works only
/// with the connection and transaction it opens itself.
/// </summary>
public sealed class FirebirdVendorWriteBackService(
    FirebirdConnectionProfileStore profiles,
    FirebirdVendorRepository repository,
    EdgeDatabase database,
    IOptions<EdgeOptions> options)
{
    /// <summary>
    /// Read only by BuildConnection, for the command timeout.
    /// </summary>
    private readonly EdgeOptions _options = options.Value;

    /// <summary>
    /// Processes leased queue items one at a time, in queue order. A failing item is logged and
    /// counted, and the loop moves on to the next item, except after cancellation, when the
    /// exception escapes and the remaining items are left untouched.
    /// </summary>
    public async Task<FirebirdVendorWriteBackResult> FlushAsync(
        string organizationId,
        string storeId,
        FirebirdVendorMapping mapping,
        string? recordId = null,
        CancellationToken cancellationToken = default)
    {
        // The table name is checked case-insensitively, so a mapping for "vendor" is accepted as
        // well.
        if (!string.Equals(mapping.SourceTable, "VENDOR", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Vendor write-back requires the verified VENDOR mapping.");
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var leases = await repository.ReadQueueAsync(storeId, cancellationToken);
        // Uses ordinal equality, so a record id that differs only in case matches nothing and the
        // flush does nothing.
        if (!string.IsNullOrWhiteSpace(recordId))
            leases = [.. leases.Where(item => item.Item1.RecordId == recordId)];
        var applied = 0;
        var conflicts = 0;
        var failed = 0;
        foreach (var lease in leases)
        {
            try
            {
                // The returned checksum describes the row as it now stands in Firebird, or the
                // deletion marker for a delete.
                var returnedChecksum = await ApplyAsync(
                    profile,
                    mapping,
                    lease.Item1,
                    cancellationToken);
                // Runs after the Firebird commit and before the acknowledgement, so the
                // synchronized checksum is already stored locally when the lease is released.
                await repository.MarkSynchronizedAsync(
                    storeId,
                    lease.Item1.RecordId,
                    returnedChecksum,
                    cancellationToken);
                // When the acknowledgement returns false, the item counts toward none of the three
                // totals and is not marked as verified.
                if (await repository.AcknowledgeAsync(lease.Item1, lease.Item2, cancellationToken))
                {
                    applied++;
                    await database.MarkFirebirdWriteBackVerifiedAsync(
                        "vendors",
                        storeId,
                        lease.Item1.RecordId,
                        cancellationToken);
                }
            }
            catch (FirebirdVendorWriteConflictException error)
            {
                conflicts++;
                // A conflict is logged as a warning with the record id, and no local state is
                // changed for that item.
                await database.WriteLogAsync("Warning", "Firebird", error.Message, lease.Item1.RecordId);
            }
            catch (Exception error) when (!cancellationToken.IsCancellationRequested)
            {
                failed++;
                await database.WriteLogAsync(
                    "Error",
                    "Firebird",
                    "VENDOR write-back remains queued: " + error.Message,
                    lease.Item1.RecordId);
            }
        }
        return new(applied, conflicts, failed);
    }

    /// <summary>
    /// Performs one item inside a single transaction and returns the checksum to store. Any
    /// exception rolls the transaction back and is rethrown to FlushAsync.
    /// </summary>
    private async Task<string> ApplyAsync(
        ProtectedFirebirdConnectionProfile profile,
        FirebirdVendorMapping mapping,
        FirebirdVendorWriteBackItem item,
        CancellationToken cancellationToken)
    {
        // Parsing runs first, so an invalid payload fails before a connection is opened.
        var payload = ParsePayload(item.PayloadJson);
        await using var importLease = await SpreadsheetImportConnections.OpenAsync(
            BuildConnection(profile),
            cancellationToken);
        var connection = importLease.Connection;
        // Concurrency gives snapshot isolation. NoWait makes a lock conflict with another writer
        // fail at once instead of blocking.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Concurrency |
                FbTransactionBehavior.Write |
                FbTransactionBehavior.NoWait
        }, cancellationToken);
        try
        {
            var current = await ReadCurrentAsync(
                connection,
                transaction,
                mapping,
                payload.Code,
                cancellationToken);
            // Runs inside the same transaction and before any write, so it is rolled back together
            // with the write if the item fails.
            await SpreadsheetImportSourceCondition.ReserveSequenceFloorAsync(
                item.ExpectedSourceChecksum,
                "VENDOR",
                payload.Code,
                connection,
                transaction,
                cancellationToken);
            // The resolved value replaces the queued expected checksum, and it is the value both
            // EnsureExpected calls compare against.
            item = item with
            {
                ExpectedSourceChecksum =
                    SpreadsheetImportSourceCondition.Resolve(
                        item.ExpectedSourceChecksum,
                        current is not null,
                        item.Action)
            };
            // Deletes are soft: the row is flagged instead of removed.
            if (item.Action == "delete")
            {
                if (current is not null)
                {
                    // An existing row must still match the expected checksum, or the delete is
                    // reported as a conflict.
                    EnsureExpected(item.ExpectedSourceChecksum, current.Value.Checksum,
                        "VENDOR changed locally before this delete.");
                    await FirebirdSoftDelete.MarkAsync(
                        connection,
                        transaction,
                        "VENDOR",
                        payload.Code,
                        cancellationToken);
                    // ReadCurrentAsync treats soft-deleted rows as absent, so null here confirms
                    // the flag took effect.
                    var deleted = await ReadCurrentAsync(
                        connection,
                        transaction,
                        mapping,
                        payload.Code,
                        cancellationToken);
                    if (deleted is not null)
                        throw new InvalidOperationException("Firebird still returned the VENDOR row after deletion.");
                }
                // Also commits when the row was already absent or soft-deleted, so repeating a
                // delete succeeds and returns the same marker.
                await transaction.CommitAsync(cancellationToken);
                // The marker depends only on the code. For code 42 it is the SHA-256 of
                // "deleted|42", whatever the row held before.
                return Sha256($"deleted|{payload.Code}");
            }

            var targetChecksum = ComputeChecksum(payload);
            // The row already matches the payload, so nothing is written and the expected-checksum
            // check is skipped.
            if (current is not null && current.Value.Checksum == targetChecksum)
            {
                await transaction.CommitAsync(cancellationToken);
                return targetChecksum;
            }
            // Only an existing row can conflict. A missing row is written regardless of the
            // expected checksum.
            if (current is not null)
                EnsureExpected(item.ExpectedSourceChecksum, current.Value.Checksum,
                    "VENDOR changed locally before this update.");

            var columns = VendorColumns(mapping);
            var values = ParameterValues(payload);
            // A soft-deleted row still holds this code, so it is restored by the update instead of
            // inserted.
            if (current is null && !await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "VENDOR", payload.Code, cancellationToken))
            {
                // Columns and parameters pair up by position, because VendorColumns and
                // ParameterValues list the fields in the same order.
                var columnSql = string.Join(",", columns.Select(Quote));
                var parameterSql = string.Join(",", values.Select(value => value.Parameter));
                await ExecuteAsync(
                    connection,
                    transaction,
                    $"INSERT INTO {Quote(mapping.SourceTable)} ({columnSql}) VALUES ({parameterSql})",
                    values,
                    cancellationToken);
            }
            else
            {
                // Skip(1) drops the key column and @id from the SET list. @id stays in values, so
                // it is still bound for the WHERE clause.
                var assignments = string.Join(",", columns
                    .Skip(1)
                    .Zip(values.Skip(1), (column, parameter) => $"{Quote(column)}={parameter.Parameter}"));
                // When current is null here, the row exists but is soft-deleted, so DELETED=0
                // restores it while it is updated.
                await ExecuteAsync(
                    connection,
                    transaction,
                    $"UPDATE {Quote(mapping.SourceTable)} SET {assignments}{(current is null ? ",\"DELETED\"=0" : "")}" +
                    $" WHERE {Quote(mapping.SourceKeyColumn)}=@id",
                    values,
                    cancellationToken);
            }
            // Re-reads inside the same transaction, so the check sees this write together with any
            // changes the database made to the stored values.
            var saved = await ReadCurrentAsync(
                connection,
                transaction,
                mapping,
                payload.Code,
                cancellationToken) ??
                throw new InvalidOperationException("VENDOR verification did not return the saved row.");
            // A mismatch, such as text the column returns in a different form, rolls back the
            // whole write.
            if (saved.Checksum != targetChecksum)
                throw new InvalidOperationException("VENDOR verification did not match the requested values.");
            await transaction.CommitAsync(cancellationToken);
            return targetChecksum;
        }
        catch
        {
            // CancellationToken.None lets the rollback run even after cancellation. A rollback
            // error is swallowed so that the original exception is rethrown.
            try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }

    /// <summary>
    /// A blank expected checksum turns the check off. Only a differing non-blank value raises a
    /// conflict.
    /// </summary>
    private static void EnsureExpected(string? expected, string current, string message)
    {
        if (!string.IsNullOrWhiteSpace(expected) && expected != current)
            throw new FirebirdVendorWriteConflictException(message);
    }

    /// <summary>
    /// Returns null both for a missing row and for a soft-deleted one. Otherwise it returns the row
    /// normalized by ReadPayload along with that row's checksum.
    /// </summary>
    private static async Task<(VendorPayload Payload, string Checksum)?> ReadCurrentAsync(
        FbConnection connection,
        FbTransaction transaction,
        FirebirdVendorMapping mapping,
        int id,
        CancellationToken cancellationToken)
    {
        if (await FirebirdSoftDelete.IsDeletedAsync(connection, transaction, "VENDOR", id, cancellationToken))
            return null;
        // Selects the columns in VendorColumns order, which ReadPayload reads back by ordinal, 0
        // to 18.
        await using var command = new FbCommand(
            $"SELECT {string.Join(",", VendorColumns(mapping).Select(Quote))} FROM {Quote(mapping.SourceTable)}" +
            $" WHERE {Quote(mapping.SourceKeyColumn)}=@id",
            connection,
            transaction);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        // Only the first row is read. The key column is expected to identify at most one row.
        if (!await reader.ReadAsync(cancellationToken)) return null;
        var payload = ReadPayload(reader);
        return (payload, ComputeChecksum(payload));
    }

    /// <summary>
    /// Binds every parameter in the list, whether or not the SQL uses it, and requires the
    /// statement to change exactly one row.
    /// </summary>
    private static async Task ExecuteAsync(
        FbConnection connection,
        FbTransaction transaction,
        string sql,
        IReadOnlyList<(string Parameter, object Value)> values,
        CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(sql, connection, transaction);
        foreach (var (parameter, value) in values)
            command.Parameters.AddWithValue(parameter, value);
        var changed = await command.ExecuteNonQueryAsync(cancellationToken);
        // Zero rows or more than one row both fail, which rolls back the transaction in
        // ApplyAsync.
        if (changed != 1)
            throw new InvalidOperationException("VENDOR write-back did not affect exactly one row.");
    }

    /// <summary>
    /// Pooling is off, so each item gets a new physical connection. Database triggers are disabled
    /// for the session.
    /// </summary>
    private FbConnectionStringBuilder BuildConnection(ProtectedFirebirdConnectionProfile profile) =>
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
    /// The order here is shared by ParameterValues, ReadPayload's ordinals and the record's
    /// positional properties. Reordering one without the others misaligns inserts, updates and
    /// reads.
    /// </summary>
    private static string[] VendorColumns(FirebirdVendorMapping mapping) =>
    [
        mapping.SourceKeyColumn, mapping.DescriptionColumn,
        mapping.StreetColumn, mapping.CityColumn, mapping.StateColumn,
        mapping.ZipColumn, mapping.CountryColumn, mapping.TelephoneColumn,
        mapping.FaxColumn, mapping.ContactColumn, mapping.ContactPhoneColumn,
        mapping.DateCreatedColumn, mapping.VendorTypeColumn, mapping.StatusColumn,
        mapping.TermsColumn, mapping.AccountColumn, mapping.InterfaceIdColumn,
        mapping.EmailColumn, mapping.CreditLimitColumn
    ];

    private static IReadOnlyList<(string Parameter, object Value)> ParameterValues(
        VendorPayload value) => [
            ("@id", value.Code),
            ("@name", value.Name),
            ("@street", value.Street),
            ("@city", value.City),
            ("@state", value.State),
            ("@zip", value.Zip),
            ("@country", value.Country),
            ("@telephone", value.Telephone),
            ("@fax", value.Fax),
            ("@contact", value.ContactName),
            ("@contact_phone", value.ContactPhone),
            ("@date_created", (object?)value.DateCreated?.Date ?? DBNull.Value),
            ("@vendor_type", value.VendorType),
            ("@status", value.Status),
            ("@terms", value.Terms),
            ("@account", value.AccountNumber),
            ("@interface_id", value.InterfaceId),
            ("@email", value.Email),
            ("@credit_limit", value.CreditLimit)
        ];

    /// <summary>
    /// Applies the same parsing and normalization as a write-back, so callers can compute the
    /// checksum a queued payload will produce.
    /// </summary>
    public static string ComputePayloadChecksum(string payloadJson) =>
        ComputeChecksum(ParsePayload(payloadJson));

    /// <summary>
    /// The checksum hashes the serialized record, so it depends on record property order and on the
    /// normalization done when reading: trimming, uppercasing, date-only values. The payload and
    /// the database row produce the same hash only when both sides normalize alike. The credit
    /// limit is hashed without trailing zeros, so a payload's 500 matches the column's 500.0000.
    /// </summary>
    internal static string ComputeChecksum(VendorPayload value) =>
        Sha256(JsonSerializer.Serialize(value with { CreditLimit = value.CreditLimit / 1.000000000000000000000000000000000m }));

    /// <summary>
    /// Throws InvalidOperationException for any invalid field, and that exception is counted as a
    /// failure in FlushAsync.
    /// </summary>
    internal static VendorPayload ParsePayload(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var vendorType = ReadInteger(root, "vendor_type");
        var status = ReadInteger(root, "status");
        var terms = ReadInteger(root, "terms");
        // Range checks run before the record is built. For example, a terms value of "8" parses as
        // 8 and is rejected.
        if (vendorType is < 1 or > 2) throw new InvalidOperationException("Vendor type is invalid.");
        if (status is < 1 or > 2) throw new InvalidOperationException("Vendor status is invalid.");
        if (terms is < 1 or > 7) throw new InvalidOperationException("Vendor terms are invalid.");
        return new(
            ReadInteger(root, "code"),
            ReadText(root, "name", 40, required: true, uppercase: true),
            ReadText(root, "street", 40, uppercase: true),
            ReadText(root, "city", 20, uppercase: true),
            ReadText(root, "state", 3, uppercase: true),
            ReadText(root, "zip", 14, uppercase: true),
            ReadText(root, "country", 20, uppercase: true),
            ReadText(root, "telephone", 10),
            ReadText(root, "fax", 20),
            ReadText(root, "contact_name", 30, uppercase: true),
            ReadText(root, "contact_phone", 10),
            ReadDate(root, "date_created"),
            vendorType,
            status,
            terms,
            ReadText(root, "account_number", 15, uppercase: true),
            ReadInteger(root, "interface_id"),
            ReadText(root, "email", 45, uppercase: true),
            ReadDecimal(root, "credit_limit"));
    }

    /// <summary>
    /// A NULL vendor type, status or terms reads as 1, the default a vendor replica payload takes;
    /// other NULL numbers read as 0.
    /// </summary>
    internal static VendorPayload ReadPayload(System.Data.Common.DbDataReader reader) => new(
        Convert.ToInt32(reader.GetValue(0), CultureInfo.InvariantCulture),
        ReadDatabaseText(reader, 1),
        ReadDatabaseText(reader, 2),
        ReadDatabaseText(reader, 3),
        ReadDatabaseText(reader, 4),
        ReadDatabaseText(reader, 5),
        ReadDatabaseText(reader, 6),
        ReadDatabaseText(reader, 7),
        ReadDatabaseText(reader, 8),
        ReadDatabaseText(reader, 9),
        ReadDatabaseText(reader, 10),
        reader.IsDBNull(11) ? null : Convert.ToDateTime(
            reader.GetValue(11),
            CultureInfo.InvariantCulture).Date,
        reader.IsDBNull(12) ? 1 : Convert.ToInt32(reader.GetValue(12), CultureInfo.InvariantCulture),
        reader.IsDBNull(13) ? 1 : Convert.ToInt32(reader.GetValue(13), CultureInfo.InvariantCulture),
        reader.IsDBNull(14) ? 1 : Convert.ToInt32(reader.GetValue(14), CultureInfo.InvariantCulture),
        ReadDatabaseText(reader, 15),
        reader.IsDBNull(16) ? 0 : Convert.ToInt32(reader.GetValue(16), CultureInfo.InvariantCulture),
        ReadDatabaseText(reader, 17),
        reader.IsDBNull(18) ? 0m : Convert.ToDecimal(reader.GetValue(18), CultureInfo.InvariantCulture));

    /// <summary>
    /// Returns "" for NULL and trims padding, but does not uppercase. A stored lowercase value
    /// therefore hashes differently from an uppercased payload, and an update follows.
    /// </summary>
    private static string ReadDatabaseText(
        System.Data.Common.DbDataReader reader,
        int ordinal) => reader.IsDBNull(ordinal)
            ? ""
            : Convert.ToString(reader.GetValue(ordinal), CultureInfo.InvariantCulture)?.Trim() ?? "";

    /// <summary>
    /// Accepts a JSON number that fits Int32, or a string such as " 12 ". The number 12.5, null, or
    /// a missing property all throw.
    /// </summary>
    private static int ReadInteger(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            throw new InvalidOperationException($"Vendor field {name} is required.");
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number)) return number;
        if (value.ValueKind == JsonValueKind.String &&
            int.TryParse(value.GetString()?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
            return number;
        throw new InvalidOperationException($"Vendor field {name} must be a whole number.");
    }

    /// <summary>
    /// NumberStyles.Number accepts a string such as "1,500.00", which reads as 1500.00. A missing
    /// property throws.
    /// </summary>
    private static decimal ReadDecimal(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value))
            throw new InvalidOperationException($"Vendor field {name} is required.");
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)) return number;
        if (value.ValueKind == JsonValueKind.String &&
            decimal.TryParse(value.GetString()?.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out number))
            return number;
        throw new InvalidOperationException($"Vendor field {name} must be numeric.");
    }

    /// <summary>
    /// A missing, null or blank value means no date. Any other value must be a string in exact
    /// yyyy-MM-dd form, and the time part is dropped.
    /// </summary>
    private static DateTime? ReadDate(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) ||
            value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return null;
        if (value.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException("Vendor date created must use YYYY-MM-DD.");
        var text = value.GetString()?.Trim();
        if (string.IsNullOrEmpty(text)) return null;
        return DateTime.TryParseExact(
            text,
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var parsed)
            ? parsed.Date
            : throw new InvalidOperationException("Vendor date created must use YYYY-MM-DD.");
    }

    /// <summary>
    /// A property that is missing or not a string reads as "". The length is checked after trimming
    /// and before uppercasing.
    /// </summary>
    private static string ReadText(
        JsonElement root,
        string name,
        int maximumLength,
        bool required = false,
        bool uppercase = false)
    {
        var text = root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()?.Trim() ?? ""
            : "";
        if (required && text.Length == 0)
            throw new InvalidOperationException("Vendor name is required.");
        if (text.Length > maximumLength)
            throw new InvalidOperationException($"Vendor field {name} is too long.");
        return uppercase ? text.ToUpperInvariant() : text;
    }

    /// <summary>
    /// Quotes an identifier and doubles any embedded quote, so a"b becomes "a""b".
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Produces 64 lowercase hex characters over the UTF-8 bytes of the input.
    /// </summary>
    private static string Sha256(string value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Positional order matters twice: it sets the JSON property order that is hashed, and it
    /// matches the column order of VendorColumns.
    /// </summary>
    internal sealed record VendorPayload(
        int Code,
        string Name,
        string Street,
        string City,
        string State,
        string Zip,
        string Country,
        string Telephone,
        string Fax,
        string ContactName,
        string ContactPhone,
        DateTime? DateCreated,
        int VendorType,
        int Status,
        int Terms,
        string AccountNumber,
        int InterfaceId,
        string Email,
        decimal CreditLimit);
}
