using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public static class FirebirdReplicaWriter
{
    /// <summary>
    /// Takes over a legacy connection whose operation failed or was cancelled mid-flight: rolls
    /// back the open transaction, then closes the connection, each step bounded by timeout so a
    /// stuck server cannot hold the caller. A connection of an import scope (a non-null
    /// legacyQuarantineKey) is not closed here; it stays checked out, so the import cannot reuse
    /// it, and the scope closes it when disposed. Callers do not await this, so failures end here.
    /// </summary>
    public static async Task QuarantineConnectionDuringOperationCancellationAsync(
        string? legacyQuarantineKey,
        FbTransaction? transaction,
        FbConnection connection,
        TimeSpan timeout)
    {
        try
        {
            if (transaction is not null)
            {
                await transaction.RollbackAsync(CancellationToken.None).WaitAsync(timeout);
                await transaction.DisposeAsync().AsTask().WaitAsync(timeout);
            }
            if (legacyQuarantineKey is null)
                await connection.DisposeAsync().AsTask().WaitAsync(timeout);
        }
        catch (Exception exception) when (exception is TimeoutException or FbException or InvalidOperationException)
        {
        }
    }
}
