/*
 * Reads and saves the single-row PWDPOS table of option passwords in a Firebird database, chosen
 * by organization and store. Each call opens its own unpooled connection and transaction. It
 * checks that all 41 expected columns exist, then reads the row and fails if there is more than
 * one. A read returns the first 30 options plus a SHA-256 checksum over the id and all 40 stored
 * options. A save must send that checksum back, is rejected if the row now hashes differently,
 * then inserts or updates and re-reads inside the same transaction. Saves through one service
 * instance run one at a time.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge;

/// <summary>
/// Read results never set ExpectedChecksum, so before saving a caller copies Checksum into it; an
/// empty value means the caller expects no row to exist.
/// </summary>
public sealed record FirebirdPosOptionPasswordDocument
{
    /// <summary>
    /// SaveAsync does not use this Id: an insert always writes 1 and an update targets the stored
    /// row's own ID.
    /// </summary>
    public int? Id { get; init; } = 1;
    public bool Exists { get; init; }
    public IReadOnlyList<string> Options { get; init; } = [];
    public string Checksum { get; init; } = "";
    public string ExpectedChecksum { get; init; } = "";
}

public sealed class FirebirdPosOptionPasswordService
{
    /// <summary>
    /// Holds the row's ID, all 40 stored options with trailing spaces removed, and the checksum
    /// computed from them.
    /// </summary>
    private sealed record PosOptionPasswordState(
        int Id,
        IReadOnlyList<string> Options,
        string Checksum);

    /// <summary>
    /// Only OP1 to OP30 are edited; OP31 to OP40 are inserted empty and never updated. They are
    /// still covered by the checksum, so a change there blocks a save.
    /// </summary>
    private const int VisibleOptionCount = 30;
    private const int StoredOptionCount = 40;

    /// <summary>
    /// Holds "ID" followed by OP1 to OP40, 41 names in all, shared by the schema check, the SELECT
    /// and the INSERT.
    /// </summary>
    private static readonly string[] Columns = ["ID", .. Enumerable.Range(1, StoredOptionCount).Select(index => $"OP{index}")];

    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly EdgeOptions _options;
    /// <summary>
    /// Single-slot semaphore that serializes SaveAsync within this instance; ReadAsync does not
    /// take it.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    public FirebirdPosOptionPasswordService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
    {
        _profiles = profiles;
        _options = options.Value;
        _gate = new SemaphoreSlim(1, 1);
    }

    public async Task<FirebirdPosOptionPasswordDocument> ReadAsync(
        string organizationId,
        string storeId,
        CancellationToken cancellationToken = default)
    {
        var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
        await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
        await connection.OpenAsync(cancellationToken);
        // Snapshot (Concurrency) read gives one consistent view for the schema check and the row
        // read; NoWait makes a lock conflict fail at once instead of blocking.
        await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency
        }, cancellationToken);

        await EnsureSchemaAsync(connection, transaction, cancellationToken);
        var state = await ReadStateAsync(connection, transaction, cancellationToken);
        await transaction.CommitAsync(cancellationToken);
        return ToDocument(state);
    }

    public async Task<FirebirdPosOptionPasswordDocument> SaveAsync(
        string organizationId,
        string storeId,
        FirebirdPosOptionPasswordDocument input,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before the gate is taken, so bad input fails without queueing behind
        // another save.
        var normalized = Normalize(input);
        await _gate.WaitAsync(cancellationToken);

        try
        {
            var profile = await _profiles.RequireAsync(organizationId, storeId, cancellationToken);
            await using var connection = new FbConnection(BuildConnection(profile).ConnectionString);
            await connection.OpenAsync(cancellationToken);
            // Snapshot write transaction with NoWait: if another transaction has changed the row,
            // the UPDATE raises a conflict immediately instead of waiting.
            await using var transaction = await connection.BeginTransactionAsync(new FbTransactionOptions
            {
                TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency
            }, cancellationToken);

            try
            {
                await EnsureSchemaAsync(connection, transaction, cancellationToken);
                var current = await ReadStateAsync(connection, transaction, cancellationToken);
                // Optimistic check. For example, a client reads checksum X, another client then
                // saves so the row hashes to Y, and this save sending X throws before anything is
                // written.
                EnsureNotChanged(current, normalized.ExpectedChecksum);

                if (current is null)
                {
                    await InsertAsync(connection, transaction, normalized.Options, cancellationToken);
                }
                else
                {
                    await UpdateAsync(connection, transaction, current.Id, normalized.Options, cancellationToken);
                }

                // The re-read inside the same transaction returns the checksum of what was
                // actually stored, so the caller can save again with it.
                var verified = await ReadStateAsync(connection, transaction, cancellationToken)
                    ?? throw new InvalidOperationException("Firebird did not return the PWDPOS record after saving.");
                await transaction.CommitAsync(cancellationToken);
                return ToDocument(verified);
            }
            catch
            {
                // Rollback ignores the request's token so cancellation cannot skip it; a rollback
                // error is swallowed so the original exception propagates.
                try { await transaction.RollbackAsync(CancellationToken.None); } catch { }
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// A null list is treated as empty, and more than 30 entries is rejected. Fewer entries are
    /// padded with "", so 2 entries yield 28 empty ones. Each entry is trimmed, upper-cased and
    /// limited to 20 characters.
    /// </summary>
    internal static FirebirdPosOptionPasswordDocument Normalize(FirebirdPosOptionPasswordDocument input)
    {
        var source = input.Options ?? [];
        if (source.Count > VisibleOptionCount)
        {
            throw new InvalidOperationException($"PWDPOS accepts exactly {VisibleOptionCount} visible option passwords.");
        }

        var options = Enumerable.Range(0, VisibleOptionCount)
            .Select(index => NormalizePassword(index < source.Count ? source[index] : "", index + 1))
            .ToArray();

        return input with
        {
            Id = input.Id is > 0 ? input.Id : 1,
            Options = options,
            ExpectedChecksum = input.ExpectedChecksum?.Trim() ?? "",
            Checksum = ""
        };
    }

    /// <summary>
    /// Serializes {Id, Options} to JSON with default settings, hashes the UTF-8 bytes and returns
    /// 64 lowercase hex characters. Order and exact text of every option change the result.
    /// </summary>
    internal static string ComputeChecksum(int id, IReadOnlyList<string> options)
    {
        var json = JsonSerializer.Serialize(new { Id = id, Options = options });
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(json));
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static string NormalizePassword(string? value, int option)
    {
        // The length limit applies after trimming, so " abc " becomes "ABC" and counts as 3
        // characters.
        var normalized = (value?.Trim() ?? "").ToUpperInvariant();
        if (normalized.Length > 20)
        {
            throw new InvalidOperationException($"Option {option} password cannot exceed 20 characters.");
        }
        return normalized;
    }

    private static void EnsureNotChanged(PosOptionPasswordState? current, string expectedChecksum)
    {
        var expected = expectedChecksum?.Trim() ?? "";
        // With no row present, only an empty expected checksum passes, so a caller that had seen a
        // row cannot silently recreate it after deletion.
        if (current is null)
        {
            if (expected.Length > 0)
            {
                throw new InvalidOperationException("The PWDPOS record changed in Firebird. Reopen it before continuing.");
            }
            return;
        }

        // Ordinal comparison: the expected value must equal the lowercase hex from ComputeChecksum
        // exactly, after trimming.
        if (!string.Equals(current.Checksum, expected, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The PWDPOS record changed in Firebird. Reopen it before continuing.");
        }
    }

    private static async Task EnsureSchemaAsync(
        FbConnection connection,
        FbTransaction transaction,
        CancellationToken cancellationToken)
    {
        // RDB$ names are space-padded CHAR fields, hence TRIM. If the table does not exist, no
        // rows come back and all 41 columns are reported missing.
        await using var command = new FbCommand(
            "SELECT TRIM(RDB$FIELD_NAME) FROM RDB$RELATION_FIELDS WHERE TRIM(RDB$RELATION_NAME)='PWDPOS'",
            connection,
            transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var available = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (await reader.ReadAsync(cancellationToken))
        {
            available.Add(reader.GetString(0).Trim());
        }

        var missing = Columns.Where(column => !available.Contains(column)).ToArray();
        if (missing.Length > 0)
        {
            throw new InvalidOperationException($"The Firebird PWDPOS table is missing: {string.Join(", ", missing)}.");
        }
    }

    private static async Task<PosOptionPasswordState?> ReadStateAsync(
        FbConnection connection,
        FbTransaction transaction,
        CancellationToken cancellationToken)
    {
        // FIRST 2 is enough to detect a second row without reading the whole table; ORDER BY ID
        // makes the lowest ID the row that is used.
        await using var command = new FbCommand(
            $"SELECT FIRST 2 {string.Join(',', Columns.Select(Quote))} FROM PWDPOS ORDER BY ID",
            connection,
            transaction);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        if (!await reader.ReadAsync(cancellationToken))
        {
            return null;
        }

        var id = Convert.ToInt32(reader["ID"], CultureInfo.InvariantCulture);
        var options = Enumerable.Range(1, StoredOptionCount)
            .Select(index => FieldText(reader, $"OP{index}"))
            .ToArray();

        if (await reader.ReadAsync(cancellationToken))
        {
            throw new InvalidOperationException("PWDPOS contains more than one record. Correct it in OblaRo before continuing.");
        }

        return new PosOptionPasswordState(id, options, ComputeChecksum(id, options));
    }

    private static async Task InsertAsync(
        FbConnection connection,
        FbTransaction transaction,
        IReadOnlyList<string> visibleOptions,
        CancellationToken cancellationToken)
    {
        // Pads the 30 visible options to 40, leaving OP31 to OP40 empty.
        var options = Enumerable.Range(0, StoredOptionCount)
            .Select(index => index < VisibleOptionCount ? visibleOptions[index] : "")
            .ToArray();
        await using var command = new FbCommand(
            $"INSERT INTO PWDPOS ({string.Join(',', Columns.Select(Quote))}) VALUES ({string.Join(",", Columns.Select(column => "@" + column.ToLowerInvariant()))})",
            connection,
            transaction);
        // A new row always gets ID 1, whatever Id the input document carried.
        command.Parameters.AddWithValue("@id", 1);
        for (var index = 0; index < options.Length; index++)
        {
            command.Parameters.AddWithValue($"@op{index + 1}", options[index]);
        }

        var affected = await command.ExecuteNonQueryAsync(cancellationToken);
        if (affected != 1)
        {
            throw new InvalidOperationException("Firebird did not create exactly one PWDPOS record.");
        }
    }

    private static async Task UpdateAsync(
        FbConnection connection,
        FbTransaction transaction,
        int id,
        IReadOnlyList<string> options,
        CancellationToken cancellationToken)
    {
        // Only OP1 to OP30 are set, so OP31 to OP40 keep their stored values. Parameter names @op1
        // to @op30 line up with the 30 normalized options.
        var columns = Enumerable.Range(1, VisibleOptionCount).Select(index => $"OP{index}").ToArray();
        await using var command = new FbCommand(
            $"UPDATE PWDPOS SET {string.Join(',', columns.Select(column => Quote(column) + "=@" + column.ToLowerInvariant()))} WHERE ID=@id",
            connection,
            transaction);
        command.Parameters.AddWithValue("@id", id);
        for (var index = 0; index < options.Count; index++)
        {
            command.Parameters.AddWithValue($"@op{index + 1}", options[index]);
        }

        var affected = await command.ExecuteNonQueryAsync(cancellationToken);
        if (affected != 1)
        {
            throw new InvalidOperationException("Firebird did not update exactly one PWDPOS record.");
        }
    }

    /// <summary>
    /// With no row, this returns Id 1, Exists false, 30 empty options and an empty checksum.
    /// Otherwise it drops OP31 to OP40 from Options, although Checksum still covers them.
    /// </summary>
    private static FirebirdPosOptionPasswordDocument ToDocument(PosOptionPasswordState? state)
    {
        if (state is not null)
        {
            return new FirebirdPosOptionPasswordDocument
            {
                Id = state.Id,
                Exists = true,
                Options = state.Options.Take(VisibleOptionCount).ToArray(),
                Checksum = state.Checksum
            };
        }

        return new FirebirdPosOptionPasswordDocument
        {
            Id = 1,
            Exists = false,
            Options = Enumerable.Repeat("", VisibleOptionCount).ToArray()
        };
    }

    /// <summary>
    /// Pooling is off, so every call opens a fresh server connection, and NoDatabaseTriggers skips
    /// database-level connect triggers. The command timeout is clamped, so a setting of 0 becomes 5
    /// and 1000 becomes 600.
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
    /// NULL reads as "", and other values are converted to text with trailing spaces removed, so
    /// padded CHAR values and NULLs hash the same as empty.
    /// </summary>
    private static string FieldText(DbDataReader reader, string name)
    {
        return reader.IsDBNull(reader.GetOrdinal(name))
            ? ""
            : Convert.ToString(reader[name], CultureInfo.InvariantCulture)?.TrimEnd() ?? "";
    }

    /// <summary>
    /// Wraps the name in double quotes and doubles any embedded quote. Quoted identifiers are
    /// case-sensitive in dialect 3, so names must match the stored uppercase names.
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
