/*
 * Periodically forwards pending soft-delete rows from a Firebird GP_SOFT_DELETE table to the
 * legacy log server and marks each one logged. ExecuteAsync ticks every 30 seconds, reads the
 * organization and store ids from the Edge database, and calls FlushAsync only when both parse as
 * GUIDs. FlushAsync reads up to 100 unlogged rows in a read-only snapshot transaction. It then
 * records each row remotely before committing LOGGED=1 for it in a separate transaction.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace OblaRo.ProductEdge;

/// <summary>Durably nudges legacy Server log sync after an Edge-owned deletion.
/// POS never waits for this path, and failure leaves the records pending
/// for a later pass.
/// </summary>
public sealed class FirebirdSoftDeleteOutbox : BackgroundService {
    /// <summary>
    /// One slot, so flushes from the timer and from direct callers never read and send the same
    /// pending rows concurrently.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private FirebirdConnectionProfileStore profiles;
    private LegacyLogServerWriter logServer;
    private EdgeDatabase database;
    private ILogger<FirebirdSoftDeleteOutbox> logger;
    public FirebirdSoftDeleteOutbox(FirebirdConnectionProfileStore profiles,
        LegacyLogServerWriter logServer, EdgeDatabase database,
        ILogger<FirebirdSoftDeleteOutbox> logger) {
        this.profiles = profiles;
        this.logServer = logServer;
        this.database = database;
        this.logger = logger;
    }
    public async Task<bool> FlushAsync(string organizationId, string storeId,
        CancellationToken ct) {
        await gate.WaitAsync(ct);
        try {
            var profile = await profiles.RequireAsync(organizationId, storeId, ct);
            await using var connection = new FbConnection(new FbConnectionStringBuilder {
                Database = profile.Database,
                DataSource = profile.Host,
                Port = profile.Port,
                UserID = profile.User,
                Password = profile.Password,
                Charset = profile.Charset,
                NoDatabaseTriggers = true,
                Pooling = false,
                ConnectionTimeout = 5,
                CommandTimeout = 8
            }.ToString());
            await connection.OpenAsync(ct);
            var pending = new List<(string Source, int RecordId)>();
            // The read-only, no-wait snapshot transaction is disposed once the rows are collected,
            // so no transaction stays open during the remote calls below.
            await using (var transaction = connection.BeginTransaction(
                new FbTransactionOptions {
                    TransactionBehavior = FbTransactionBehavior.Read |
                        FbTransactionBehavior.NoWait |
                        FbTransactionBehavior.Concurrency
                })) {
                await using (var tableCheck = new FbCommand(
                    "SELECT COUNT(*) FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='GP_SOFT_DELETE'",
                    connection, transaction)) {
                    // A database without the GP_SOFT_DELETE table has nothing to forward, so the
                    // flush reports completion.
                    if (Convert.ToInt32(await tableCheck.ExecuteScalarAsync(ct)) == 0) {
                        return true;
                    }
                    await using var command = new FbCommand(
                        "SELECT FIRST 100 SOURCE,RECORD_ID FROM GP_SOFT_DELETE WHERE LOGGED=0 ORDER BY SOURCE,RECORD_ID",
                        connection, transaction);
                    await using (var reader = await command.ExecuteReaderAsync(ct))
                        while (await reader.ReadAsync(ct))
                            pending.Add((reader.GetString(0).Trim(), reader.GetInt32(1)));
                }
            }
            foreach (var row in pending) {
                FirebirdSoftDelete.ValidateTable(row.Source);
                ct.ThrowIfCancellationRequested();
                // The remote record comes first; on failure the pass stops with false, and this
                // row and every later one stay LOGGED=0 for a later pass.
                if (!await logServer.TryRecordSoftDeleteAsync(
                        organizationId, storeId, row.Source, row.RecordId))
                    return false;
                // Each row commits on its own, so rows sent earlier in the pass stay marked even
                // if a later one fails.
                await using var transaction = connection.BeginTransaction();
                await using (var log = new FbCommand(
                    "UPDATE GP_SOFT_DELETE SET LOGGED=1 WHERE SOURCE=@source AND RECORD_ID=@id AND LOGGED=0",
                    connection, transaction)) {
                    log.Parameters.AddWithValue("@source", row.Source);
                    log.Parameters.AddWithValue("@id", row.RecordId);
                    await log.ExecuteNonQueryAsync(ct);
                    await transaction.CommitAsync(ct);
                }
            }
            // A full batch of 100 returns false because more rows may remain, while a batch of 37
            // returns true.
            return pending.Count < 100;
        } finally {
            gate.Release();
        }
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
        while (await timer.WaitForNextTickAsync(stoppingToken)) {
            try {
                var settings = await database.GetSystemNodeConfigurationAsync();
                // The tick is skipped while either id is not a valid GUID.
                if (Guid.TryParse(settings.OrganizationId, out _) &&
                    Guid.TryParse(settings.StoreId, out _))
                    await FlushAsync(settings.OrganizationId, settings.StoreId, stoppingToken);
            } catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) {
                return;
            } catch (Exception ex) {
                // Only the exception type is logged, and the next tick retries.
                logger.LogWarning("Archive notification remains pending ({ErrorType}).", ex.GetType().Name);
            }
        }
    }
}
