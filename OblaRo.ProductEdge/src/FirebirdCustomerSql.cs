/*
 * Provides the shared Firebird plumbing for the edge service: a connection string builder,
 * snapshot transactions, schema and ID helpers, a single-row delete, a checksum-based change
 * check, input normalizers and null-tolerant reader accessors. Callers build a connection from a
 * protected profile, begin a read or write transaction, and pass that same connection and
 * transaction into the command helpers. The validation helpers all report bad input by throwing
 * InvalidOperationException with a label-based message.
 */
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.KitchenHub;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting.WindowsServices;
using SkiaSharp;
using System.Threading.Channels;

namespace OblaRo.ProductEdge;

public sealed record CustomReportField(string Name, string Label, string Type);
public sealed record CustomReportColumn(string Field, string Label, bool Total = false);
public sealed record CustomReportFilter(string Field, string Operator, string Value = "", string ValueTo = "");

public sealed record FirebirdContactDeleteRequest(string ExpectedChecksum);

internal static class FirebirdCustomerSql
{
    /// <summary>
    /// Characters that Description strips; its sixteen entries also widen the length allowance
    /// Description grants before stripping.
    /// </summary>
    private static readonly char[] DescriptionCharactersToRemove =
        ['"', '\'', ')', '(', '[', ']', '{', '}', '`', '%', '^', '>', '<', ',', '!', '~'];

    /// <summary>
    /// Pooling is off and database triggers are skipped for these connections; the command timeout
    /// is clamped, so a configured 0 becomes 5 seconds and 1000 becomes 600.
    /// </summary>
    public static FbConnectionStringBuilder BuildConnection(
        ProtectedFirebirdConnectionProfile profile,
        EdgeOptions options) =>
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
            CommandTimeout = Math.Clamp(options.LegacyFirebirdCommandTimeoutSeconds, 5, 600),
#pragma warning disable CS0618
            ServerType = FbServerType.Default,
#pragma warning restore CS0618
        };

    /// <summary>
    /// Concurrency gives a snapshot view, and NoWait makes a lock conflict fail at once instead of
    /// blocking the request.
    /// </summary>
    public static async Task<FbTransaction> ReadTransactionAsync(
        FbConnection connection,
        CancellationToken cancellationToken) =>
        await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior =
                FbTransactionBehavior.Read |
                FbTransactionBehavior.Concurrency |
                FbTransactionBehavior.NoWait,
        }, cancellationToken);

    /// <summary>
    /// Same snapshot and NoWait behaviour as the read transaction, but allowing writes.
    /// </summary>
    public static async Task<FbTransaction> WriteTransactionAsync(
        FbConnection connection,
        CancellationToken cancellationToken) =>
        await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior =
                FbTransactionBehavior.Write |
                FbTransactionBehavior.Concurrency |
                FbTransactionBehavior.NoWait,
        }, cancellationToken);

    /// <summary>
    /// Reads the table's column names from the system catalog and throws with every missing name
    /// listed at once; the table name is compared exactly against the trimmed stored relation name,
    /// while column names match case-insensitively.
    /// </summary>
    public static async Task EnsureSchemaAsync(
        FbConnection connection,
        FbTransaction? transaction,
        string table,
        IEnumerable<string> expected,
        CancellationToken cancellationToken)
    {
        await using FbCommand command = new(
            "SELECT TRIM(RDB$FIELD_NAME) FROM RDB$RELATION_FIELDS WHERE TRIM(RDB$RELATION_NAME)=@table",
            connection,
            transaction);
        command.Parameters.AddWithValue("@table", table);
        HashSet<string> available = new(StringComparer.OrdinalIgnoreCase);
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
            available.Add(reader.GetString(0).Trim());
        string[] missing = expected.Where(column => !available.Contains(column)).ToArray();
        if (missing.Length > 0)
            throw new InvalidOperationException($"The Firebird {table} table is missing: {string.Join(", ", missing)}.");
    }

    /// <summary>
    /// Allocates the next ID by running the AUTOSEQ procedure with the table name; only values from
    /// 1 to int.MaxValue are accepted, so 42 returns 42 and 0 throws.
    /// </summary>
    public static async Task<int> NextIdAsync(
        FbConnection connection,
        FbTransaction transaction,
        string table,
        CancellationToken cancellationToken)
    {
        await using FbCommand command = new(
            "EXECUTE PROCEDURE AUTOSEQ(@entity_name)",
            connection,
            transaction);
        command.Parameters.AddWithValue("@entity_name", table);
        await using FbDataReader reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
            throw new InvalidOperationException($"AUTOSEQ did not return the next {table} ID.");

        // Uses the column named XVAL when the procedure returns one, otherwise the first column.
        int value = 0;
        for (int field = 0; field < reader.FieldCount; field++)
        {
            if (string.Equals(reader.GetName(field).Trim(), "XVAL", StringComparison.OrdinalIgnoreCase))
                value = field;
        }

        long id = Convert.ToInt64(reader.GetValue(value), CultureInfo.InvariantCulture);
        if (id is < 1 or > int.MaxValue)
            throw new InvalidOperationException($"AUTOSEQ returned an unsupported {table} ID.");
        return checked((int)id);
    }

    public static async Task DeleteAsync(
        FbConnection connection,
        FbTransaction transaction,
        string table,
        int id,
        CancellationToken cancellationToken)
    {
        // The table name is quoted as an identifier, so it must match the stored name's case;
        // affecting zero rows or more than one row throws, leaving the caller's transaction to
        // roll back.
        await using FbCommand command = new($"DELETE FROM {Quote(table)} WHERE ID=@id", connection, transaction);
        command.Parameters.AddWithValue("@id", id);
        if (await command.ExecuteNonQueryAsync(cancellationToken) != 1)
            throw new InvalidOperationException($"Firebird did not delete exactly one {table} record.");
    }

    public static void EnsureNotChanged(string currentChecksum, string expectedChecksum, string table)
    {
        // The check is skipped when either checksum is blank; only the expected value is trimmed
        // before the ordinal comparison.
        if (!string.IsNullOrWhiteSpace(currentChecksum)
            && !string.IsNullOrWhiteSpace(expectedChecksum)
            && !string.Equals(currentChecksum, expectedChecksum.Trim(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"The {table} record changed in Firebird. Reopen it before continuing.");
        }
    }

    public static string Description(string value, int maximumLength, bool required, string label)
    {
        // Upper is given extra room equal to the number of strippable characters, so text that
        // fits only after stripping is not rejected early; with maximumLength 10, "(ab),cd"
        // becomes "(AB),CD" and then "ABCD".
        string text = Upper(value, maximumLength + DescriptionCharactersToRemove.Length, label);
        foreach (char character in DescriptionCharactersToRemove)
            text = text.Replace(character.ToString(), "", StringComparison.Ordinal);
        // Trimming again removes spaces that were next to stripped characters at either end.
        text = text.Trim();
        if (required && text.Length == 0)
            throw new InvalidOperationException($"{label} is required.");
        if (text.Length > maximumLength)
            throw new InvalidOperationException($"{label} is too long.");
        return text;
    }

    public static string Upper(string value, int maximumLength, string label)
    {
        // Null input becomes an empty string.
        string text = value?.Trim().ToUpperInvariant() is { } normalized ? normalized : "";
        if (text.Length > maximumLength)
            throw new InvalidOperationException($"{label} is too long.");
        return text;
    }

    public static string Phone(string value, int maximumLength, bool required, string label)
    {
        // Keeps only ASCII digits, so "+40 (21) 555" becomes "4021555"; text such as "n/a" throws,
        // and blank input returns "" unless required.
        string text = value?.Trim() ?? "";
        string digits = new(text.Where(char.IsAsciiDigit).ToArray());
        if (required && digits.Length == 0)
            throw new InvalidOperationException($"{label} is required.");
        if (text.Length > 0 && digits.Length == 0)
            throw new InvalidOperationException($"{label} must contain digits.");
        // The limit counts digits, not the original text with its separators.
        if (digits.Length > maximumLength)
            throw new InvalidOperationException($"{label} is too long.");
        return digits;
    }

    public static short Choice(short value, short minimum, short maximum, string label)
    {
        // Bounds are inclusive; Small performs the same check with a different message.
        if (value < minimum || value > maximum)
            throw new InvalidOperationException($"Select a valid {label}.");
        return value;
    }

    public static short Small(short value, short minimum, short maximum, string label)
    {
        if (value < minimum || value > maximum)
            throw new InvalidOperationException($"{label} is outside the valid range.");
        return value;
    }

    public static decimal Money(decimal value, string label)
    {
        // Rounds half away from zero to two places before the range check, so 1.005 becomes 1.01
        // and -1.005 becomes -1.01.
        decimal normalized = decimal.Round(value, 2, MidpointRounding.AwayFromZero);
        if (normalized < -99_999_999_999_999.99m || normalized > 99_999_999_999_999.99m)
            throw new InvalidOperationException($"{label} is outside the valid range.");
        return normalized;
    }

    /// <summary>
    /// Hashes the default JSON serialization of the value with SHA-256 and returns 64 lowercase hex
    /// characters; any change to a serialized property gives a different checksum.
    /// </summary>
    public static string Checksum<T>(T value) =>
        Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(
                        System.Text.Json.JsonSerializer.Serialize(value))))
            .ToLowerInvariant();

    /// <summary>
    /// Sends the date at midnight as a Date parameter, or DBNull when there is no date.
    /// </summary>
    public static void AddDate(FbCommand command, string name, DateOnly? value) =>
        command.Parameters.Add(new FbParameter(name, FbDbType.Date)
        {
            Value = value?.ToDateTime(TimeOnly.MinValue) ?? (object)DBNull.Value,
        });

    /// <summary>
    /// Quotes each column name and joins them with commas and no spaces.
    /// </summary>
    public static string Projection(IEnumerable<string> columns) =>
        string.Join(',', columns.Select(Quote));

    /// <summary>
    /// Doubles embedded quotes, so a"b becomes "a""b" and cannot end the identifier early.
    /// </summary>
    public static string Quote(string value) =>
        "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    /// <summary>
    /// DBNull reads as an empty string; TrimEnd removes the padding of fixed-width CHAR values, and
    /// a missing column name throws from GetOrdinal.
    /// </summary>
    public static string Text(DbDataReader reader, string name) =>
        reader.IsDBNull(reader.GetOrdinal(name))
            ? ""
            : Convert.ToString(reader[name], CultureInfo.InvariantCulture)?.TrimEnd()
              ?? "";

    /// <summary>
    /// DBNull reads as 0; other values go through Convert with the invariant culture, which throws
    /// if the value does not fit.
    /// </summary>
    public static int Integer(DbDataReader reader, string name) =>
        reader.IsDBNull(reader.GetOrdinal(name))
            ? 0
            : Convert.ToInt32(reader[name], CultureInfo.InvariantCulture);

    public static short Short(DbDataReader reader, string name) =>
        reader.IsDBNull(reader.GetOrdinal(name))
            ? (short)0
            : Convert.ToInt16(reader[name], CultureInfo.InvariantCulture);

    public static decimal Decimal(DbDataReader reader, string name) =>
        reader.IsDBNull(reader.GetOrdinal(name))
            ? 0
            : Convert.ToDecimal(reader[name], CultureInfo.InvariantCulture);

    /// <summary>
    /// DBNull reads as null, and any time of day is dropped.
    /// </summary>
    public static DateOnly? Date(DbDataReader reader, string name) =>
        reader.IsDBNull(reader.GetOrdinal(name))
            ? null
            : DateOnly.FromDateTime(
                Convert.ToDateTime(reader[name], CultureInfo.InvariantCulture));
}
