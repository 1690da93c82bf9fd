/*
 * Reads and writes one text value in a column of a store's single-row SETUP table in Firebird,
 * opening a new unpooled connection per call from the profile found for the org and store. The
 * subclasses change only the column name and reuse all the logic. A read returns null while the
 * column is absent. A save first requires exactly one SETUP row, adds the column if needed, then
 * updates it inside a transaction.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using System.Threading;

namespace OblaRo.ProductEdge;

public class FirebirdUpcSettings(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options) : IUpcCredentialStorage
{
    /// <summary>
    /// Only saves made through this instance wait on it, one at a time; reads never wait on it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// The name is concatenated into SQL text and compared with RDB$FIELD_NAME, so an override
    /// gives a plain uppercase identifier for both uses to work.
    /// </summary>
    protected virtual string Column => "UPC_API_KEY";

    /// <summary>
    /// The command timeout is clamped, so a configured 2 becomes 5 and 1000 becomes 600; if opening
    /// fails, the connection is disposed before rethrowing, so callers only ever own an open
    /// connection.
    /// </summary>
    protected virtual async Task<FbConnection> OpenAsync(string? org, string store, CancellationToken ct)
    {
        ProtectedFirebirdConnectionProfile profile = await profiles.RequireAsync(org, store, ct);
        var c = new FbConnection(new FbConnectionStringBuilder {
            Database = profile.Database, DataSource = profile.Host, Port = profile.Port, UserID = profile.User,
            Password = profile.Password, Charset = profile.Charset, Dialect = 3,
            Pooling = false, NoDatabaseTriggers = true, ConnectionTimeout = 15,
            CommandTimeout = Math.Clamp(options.Value.LegacyFirebirdCommandTimeoutSeconds, 5, 600)
        }.ConnectionString);
        try { await c.OpenAsync(ct); return c; }
        catch { await c.DisposeAsync(); throw; }
    }

    /// <summary>
    /// Queries the system catalog for the column on SETUP, so schema state is checked on every read
    /// and save rather than cached.
    /// </summary>
    private async Task<bool> ExistsAsync(FbConnection c, CancellationToken ct)
    {
        FbCommand cmd = new("SELECT COUNT(*) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='SETUP' AND RDB$FIELD_NAME=@field", c);
        await using (cmd) { cmd.Parameters.AddWithValue("@field", Column); return Convert.ToInt32(await cmd.ExecuteScalarAsync(ct)) > 0; }
    }

    public async Task<string?> ReadAsync(string? org, string store, CancellationToken ct)
    {
        await using FbConnection c = await OpenAsync(org, store, ct);
        if (!await ExistsAsync(c, ct)) return null;
        // If SETUP holds several rows, the one with the lowest ID wins; a DBNull value becomes
        // null through the "as string" cast.
        FbCommand cmd = new("SELECT FIRST 1 " + Column + " FROM SETUP ORDER BY ID", c);
        await using (cmd) return await cmd.ExecuteScalarAsync(ct) as string;
    }

    public async Task SaveAsync(string? org, string store, string? encrypted, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try {
            await using FbConnection c = await OpenAsync(org, store, ct);
            FbCommand count = new("SELECT COUNT(*) FROM SETUP", c);
            await using (count) {
                object? o = await count.ExecuteScalarAsync(ct);
                // A table with zero or several rows is rejected here, before any schema change is
                // made.
                if (Convert.ToInt32(o) != 1)
                    throw new InvalidOperationException("Save the single Store Setup record before configuring UPCitemDB.");
            }
            if (!await ExistsAsync(c, ct)) {
                // The column is added outside the update transaction, so it stays in place even if
                // the later update fails.
                count = new FbCommand("ALTER TABLE SETUP ADD " + Column + " BLOB SUB_TYPE TEXT DEFAULT ''", c);
                await using (count) await count.ExecuteNonQueryAsync(ct);
            }
            await using FbTransaction transaction = await c.BeginTransactionAsync(ct);
            FbCommand cmd = new("UPDATE SETUP SET " + Column + "=@key", c, transaction);
            await using (cmd) {
                cmd.Parameters.Add("@key", FbDbType.Text).Value = encrypted;
                int rows = await cmd.ExecuteNonQueryAsync(ct);
                // Throwing here skips the commit, so the update is discarded when the transaction
                // is disposed.
                if (rows != 1) throw new InvalidOperationException("Expected one Store Setup record.");
                await transaction.CommitAsync(ct);
            }
        }
        finally { gate.Release(); }
    }
}

public sealed class FirebirdGoUpcSettings(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
    : FirebirdUpcSettings(profiles, options)
{
    protected override string Column => "GO_UPC_API_KEY";
}

public sealed class FirebirdOpenAiPluSettings(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
    : FirebirdUpcSettings(profiles, options)
{
    protected override string Column => "OPENAI_PLU_KEY";
}

public sealed class FirebirdPluPhotoLimitSettings(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
    : FirebirdUpcSettings(profiles, options)
{
    protected override string Column => "PLU_PHOTO_LIMIT";
}
