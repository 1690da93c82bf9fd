/*
 * Reads and saves NMI gateway settings kept as extra columns on the single SETUP row of a store's
 * Firebird database, which is reached through that organization and store's connection profile.
 * Each public call opens its own unpooled connection and works inside one transaction. Reads
 * return nothing until every NMI column exists on SETUP. Saves re-read the row, compare revisions,
 * update guarded by ID and revision, and read the row back before committing. A thin adapter
 * passes setup log entries to a log writer.
 */
using System.Data.Common;
using System.Text;
using System.Security.Cryptography;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Http;

namespace OblaRo.ProductEdge;

/// <summary>Reads and writes only this store's secret-bearing Firebird NMI profile.</summary>
public sealed class FirebirdNmiSettings : INmiSetupStorage
{
    /// <summary>
    /// Holds six column names, and Definitions holds six column types in the same order. ReadyAsync
    /// treats the schema as ready only when all six columns exist.
    /// </summary>
    internal static readonly string[] Columns = new[] { "NMI_ENV", "NMI_GATEWAY", "NMI_TOKEN_KEY", "NMI_API_KEY", "NMI_REV", "NMI_LOG_REV" };
    internal static readonly string[] Definitions = new[] { "VARCHAR(10) DEFAULT 'SANDBOX' NOT NULL", "VARCHAR(120) DEFAULT '' NOT NULL", "BLOB SUB_TYPE TEXT DEFAULT ''", "BLOB SUB_TYPE TEXT DEFAULT ''", "VARCHAR(36) DEFAULT '' NOT NULL", "VARCHAR(36) DEFAULT '' NOT NULL" };
    private FirebirdConnectionProfileStore profiles;
    private IOptions<EdgeOptions> options;

    public FirebirdNmiSettings(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options) => (this.profiles, this.options) = (profiles, options);

    /// <summary>
    /// Matches regardless of case, so "nmi_env" counts as an NMI column.
    /// </summary>
    internal static bool IsNmiColumn(string name) => Columns.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Pooling is off, so every open gets a new server attachment. The connect timeout is fixed at
    /// 15 seconds, while the command timeout comes from the caller.
    /// </summary>
    internal static FbConnectionStringBuilder Connection(ProtectedFirebirdConnectionProfile p, int timeout) => new()
    {
        Database = p.Database, DataSource = p.Host, Port = p.Port, UserID = p.User, Password = p.Password, Charset = p.Charset,
        Dialect = 3, Pooling = false, NoDatabaseTriggers = true, NoGarbageCollect = true, ConnectionTimeout = 15, CommandTimeout = timeout
    };

    private async Task<FbConnection> OpenAsync(string org, string store, CancellationToken ct)
    {
        var p = await profiles.RequireAsync(org, store, ct);
        // Clamps the configured command timeout to between 5 and 60 seconds. For example, 120
        // becomes 60 and 0 becomes 5.
        var connection = new FbConnection(Connection(p, Math.Clamp(options.Value.LegacyFirebirdCommandTimeoutSeconds, 5, 60)).ConnectionString);
        // A failed open disposes the connection before rethrowing, because the caller never
        // receives it to dispose.
        try { await connection.OpenAsync(ct); }
        catch { await connection.DisposeAsync(); throw; }
        return connection;
    }

    internal static async Task<bool> ReadyAsync(FbConnection c, CancellationToken ct)
    {
        // RDB$FIELD_NAME is a padded fixed-width name, so TRIM is needed for the exact ordinal
        // match against the uppercase names in Columns.
        await using var command = new FbCommand("SELECT TRIM(RDB$FIELD_NAME) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='SETUP'", c);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var found = new HashSet<string>(StringComparer.Ordinal);
        while (await reader.ReadAsync(ct)) found.Add(reader.GetString(0));
        // Extra SETUP columns are ignored, and one missing NMI column makes the result false.
        return Columns.All(found.Contains);
    }

    internal static async Task<NmiStored> ReadRowAsync(FbConnection c, FbTransaction tx, CancellationToken ct)
    {
        // ORDER BY ID makes the first row returned predictable.
        await using var query = new FbCommand("SELECT ID,NMI_ENV,NMI_GATEWAY,NMI_TOKEN_KEY,NMI_API_KEY,NMI_REV,NMI_LOG_REV FROM SETUP ORDER BY ID", c, tx);
        await using var reader = await query.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw new InvalidOperationException("Save the Store Setup record before configuring NMI.");
        // Turns NULL into "" and trims the padding, so stored values compare as plain strings.
        static string Clean(int i, FbDataReader r) => r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
        var row = new NmiStored(Convert.ToInt32(reader.GetValue(0)), Clean(1, reader), Clean(2, reader), Clean(3, reader), Clean(4, reader), Clean(5, reader), Clean(6, reader));
        // Reading a second row fails the call, so both zero rows and more than one row are
        // rejected.
        if (await reader.ReadAsync(ct)) throw new InvalidOperationException("NMI requires exactly one SETUP record.");
        return row;
    }

    public async Task<NmiStored?> ReadAsync(string org, string store, CancellationToken ct)
    {
        await using var c = await OpenAsync(org, store, ct);
        // A null result means the NMI columns are absent, which is different from a failure.
        if (!await ReadyAsync(c, ct)) return null;
        // Uses a read-only snapshot transaction with no wait on locks.
        var tx = await c.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency }, ct);
        await using var _ = tx;
        var value = await ReadRowAsync(c, tx, ct);
        await tx.CommitAsync(ct);
        return value;
    }

    public async Task<NmiStored> SaveAsync(string org, string store, NmiStored value, string expectedRevision, CancellationToken ct)
    {
        await using var c = await OpenAsync(org, store, ct);
        var tx = await c.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency }, ct);
        await using var _ = tx;
        // Reads the row again inside the write transaction, so the revision check and the update
        // see the same snapshot.
        var current = await ReadRowAsync(c, tx, ct);
        // SETUP has no POS update stamp. The configured profile, setup ID, and NMI revision are
        // the store identity; a concurrent change by either client makes this revision stale.
        if (!current.Revision.Equals(expectedRevision, StringComparison.OrdinalIgnoreCase) || current.Id != value.Id) throw new InvalidOperationException("NMI setup changed. Reload it before saving.");
        // Repeats the ID and revision check in the WHERE clause, so the update can only touch the
        // row that was just validated.
        await using var update = new FbCommand("UPDATE SETUP SET NMI_ENV=@env,NMI_GATEWAY=@url,NMI_TOKEN_KEY=@public,NMI_API_KEY=@private,NMI_REV=@rev WHERE ID=@id AND NMI_REV=@expected", c, tx);
        update.Parameters.AddWithValue("@env", value.Environment);
        update.Parameters.AddWithValue("@url", value.Gateway);
        // The key fields are text blobs, so they get an explicit blob text type instead of an
        // inferred one.
        update.Parameters.Add("@public", FbDbType.Text).Value = value.PublicCipher;
        update.Parameters.Add("@private", FbDbType.Text).Value = value.PrivateCipher;
        // The caller supplies the new revision inside the value, and it replaces the expected one.
        update.Parameters.AddWithValue("@rev", value.Revision);
        update.Parameters.AddWithValue("@id", value.Id);
        update.Parameters.AddWithValue("@expected", current.Revision);
        var changed = await update.ExecuteNonQueryAsync(ct);
        // Any row count other than one leaves the transaction uncommitted.
        if (changed != 1) throw new InvalidOperationException("NMI setup save was not confirmed.");
        var verified = await ReadRowAsync(c, tx, ct);
        // Any difference between the passed value and the trimmed stored row aborts before commit.
        if (verified != value) throw new InvalidOperationException("NMI setup read-back did not confirm the change.");
        await tx.CommitAsync(ct);
        return verified;
    }

    /// <summary>
    /// Stamps the logged revision only while NMI_REV still equals it. If a newer save replaced it,
    /// no row changes and no error is raised.
    /// </summary>
    public async Task MarkLoggedAsync(string org, string store, string revision, CancellationToken ct)
    {
        await using var c = await OpenAsync(org, store, ct);
        await using var tx = await c.BeginTransactionAsync(ct);
        await using var command = new FbCommand("UPDATE SETUP SET NMI_LOG_REV=@rev WHERE NMI_REV=@rev", c, tx);
        command.Parameters.AddWithValue("@rev", revision);
        await command.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }
}

public sealed class NmiSetupLog : INmiSetupLog
{
    private LegacyLogServerWriter writer;
    public NmiSetupLog(LegacyLogServerWriter writer) => this.writer = writer;
    /// <summary>
    /// Returns the writer's success flag without changing it.
    /// </summary>
    public Task<bool> RecordAsync(string org, string store, NmiStored value) => writer.TryRecordNmiSetupAsync(org, store, value);
}

/// <summary>
/// The last two parameters default to null and false, so callers can omit image URL data.
/// </summary>
public sealed record OnlineItemPhotoSource(int ItemId, string? Barcode, string? Url, string? ImagePath, string ImageRoot, bool SchemaAvailable, bool PublishOnline, string? ImageUrl = null, bool ImageUrlSchemaAvailable = false);
