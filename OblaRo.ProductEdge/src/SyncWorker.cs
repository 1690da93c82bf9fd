/*
 * Runs a background loop that keeps this node's local database in step with the remote Supabase
 * service. Each cycle checks schema compatibility and the node role, and only a "primary" node
 * with its remote settings filled in goes on to exchange data. The exchange runs in pages. Each
 * page leases a batch of local operations, sends it with the last remote revision, applies what
 * comes back and then acknowledges the batch. Between cycles the loop waits a short interval after
 * any activity and a longer idle interval otherwise. The optional signal can take over that wait.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class SyncWorker(EdgeDatabase database, SupabaseSyncClient client, IOptions<EdgeOptions> options, ILogger<SyncWorker> logger, CloudSyncSignal? cloudSyncSignal = null) : BackgroundService
{
    private readonly EdgeOptions _options = options.Value;

    /// <summary>
    /// Picks the pause length from the activity flag. An active wait uses PollSeconds limited to
    /// 1–60, and an idle wait uses IdlePollSeconds limited to 3–60. For example, an idle setting of
    /// 0 waits 3 seconds and an active setting of 120 waits 60. When a signal is registered, the
    /// wait is handed to it with that delay; otherwise a plain delay is used.
    /// </summary>
    private Task WaitForNextCycleAsync(bool active, CancellationToken cancellationToken)
    {
        var seconds = active ? Math.Clamp(_options.PollSeconds, 1, 60) : Math.Clamp(_options.IdlePollSeconds, 3, 60);
        var delay = TimeSpan.FromSeconds(seconds);
        return cloudSyncSignal?.WaitAsync(delay, cancellationToken) ?? Task.Delay(delay, cancellationToken);
    }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Holds the last role that was logged, so the role message is written again only when the
        // configured role differs from the previous cycle.
        string? activeRole = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            // Decides whether the next wait uses the short active interval or the longer idle one.
            var hadSynchronizationActivity = false;
            try
            {
                var report = await database.RefreshSchemaCompatibilityAsync(stoppingToken);
                // An incompatible local schema skips all synchronization for this cycle and waits
                // the idle interval.
                if (!report.IsCompatible)
                {
                    await WaitForNextCycleAsync(false, stoppingToken);
                    continue;
                }
                var node = await database.GetSystemNodeConfigurationAsync();
                if (!string.Equals(activeRole, node.Role, StringComparison.Ordinal))
                {
                    activeRole = node.Role;
                    var message = node.Role switch
                    {
                        "primary" => "Administrative gateway synchronization is active; this is the only node role allowed to contact Supabase.",
                        "workstation" => "Direct Supabase synchronization is disabled on this local workstation. Durable changes remain local until an authorized gateway accepts them.",
                        _ => "Synchronization is disabled because the Product Edge role is invalid."
                    };
                    await database.WriteLogAsync("Information", "Core", message);
                }
                // Any role other than "primary", including an unrecognized one, stops here each
                // cycle without contacting the remote service.
                if (node.Role != "primary")
                {
                    await WaitForNextCycleAsync(false, stoppingToken);
                    continue;
                }
                // Runs before the settings check, so remote changes already stored locally are
                // still applied while the URL, key or device token is blank.
                await database.ApplyPendingRemoteChangesAsync(node, 500, stoppingToken);
                if (string.IsNullOrWhiteSpace(_options.SupabaseUrl)
                    || string.IsNullOrWhiteSpace(_options.PublishableKey)
                    || string.IsNullOrWhiteSpace(_options.DeviceToken))
                {
                    await WaitForNextCycleAsync(false, stoppingToken);
                    continue;
                }
                // A cycle exchanges at most 20 pages, and each page leases at most BatchSize
                // operations, limited to 1–500.
                var hasMore = true;
                var page = 0;
                var syncBatchSize = Math.Clamp(_options.BatchSize, 1, 500);
                while (hasMore && page < 20 && !stoppingToken.IsCancellationRequested)
                {
                    // The batch is leased first and the revision read after it. The exchange then
                    // sends this batch and asks for remote changes after that revision.
                    var batch = await database.LeaseBatchAsync(syncBatchSize);
                    var afterRevision = await database.GetRemoteRevisionAsync();
                    if (batch.Count > 0)
                    {
                        hadSynchronizationActivity = true;
                        await database.WriteLogAsync("Debug", "Core", $"Exchanging {batch.Count} local operation(s) from remote revision {afterRevision}.");
                    }
                    try
                    {
                        var reconciliationRequest = await database.GetReplicaReconciliationRequestAsync(stoppingToken);
                        var response = await client.ExchangeAsync(
                                batch,
                                afterRevision,
                                syncBatchSize,
                                reconciliationRequest,
                                stoppingToken
                        );
                        // Any returned changes, commands, reconciliation data or a pending
                        // remainder count as activity, even when nothing local was sent.
                        hadSynchronizationActivity = hadSynchronizationActivity
                            || response.HasMore
                            || response.Changes.Count > 0
                            || response.Commands.Count > 0
                            || response.Reconciliation is not null;
                        // The producer sequence baseline from the response is adopted only on
                        // pages that sent no local operations.
                        if (batch.Count == 0)
                        {
                            await database.AdoptProducerSequenceBaselineAsync(
                                response.ProducerSequenceBaseline,
                                stoppingToken
                            );
                        }
                        // Remote changes and the next revision are stored first. Then replica
                        // commands are applied, then reconciliation snapshots and progress, and
                        // only after that is the sent batch acknowledged.
                        await database.ReceiveRemoteChangesAsync(response.Changes, response.NextRevision, node, stoppingToken);
                        await database.ApplyRemoteReplicaCommandsAsync(response.Commands, node, stoppingToken);
                        if (response.Reconciliation is not null)
                        {
                            await database.ApplyRemoteReplicaSnapshotsAsync(
                                response.Reconciliation.Snapshots,
                                node,
                                stoppingToken
                            );
                            await database.AdvanceReplicaReconciliationAsync(
                                response.Reconciliation,
                                stoppingToken
                            );
                        }
                        if (batch.Count > 0)
                        {
                            await database.AcknowledgeAsync(batch, response.Acknowledgements);
                        }
                        // Applies the remote changes just received, then records the contract
                        // version the remote side reported.
                        await database.ApplyPendingRemoteChangesAsync(node, 500, stoppingToken);
                        await database.RecordRemoteCompatibilityAsync(response.ContractVersion);
                        // Another page follows if the server or the reconciliation reports more,
                        // or if the batch came back full. For example, with a size of 100 and 100
                        // operations leased, another page runs even when the server reports
                        // nothing more.
                        hasMore = response.HasMore
                            || response.Reconciliation?.HasMore == true
                            || batch.Count >= syncBatchSize;
                        page++;
                    }
                    catch (Exception error) when (!stoppingToken.IsCancellationRequested)
                    {
                        // A page failure hands a leased batch to FailAsync. With no batch, the
                        // error is recorded as a compatibility failure instead. Either way the
                        // paging loop ends for this cycle. The filter lets exceptions raised
                        // during shutdown leave the loop.
                        if (batch.Count > 0)
                        {
                            await database.FailAsync(batch, error);
                        }
                        else
                        {
                            await database.RecordCompatibilityFailureAsync(error);
                        }
                        logger.LogWarning(error, "Product Edge bidirectional synchronization will retry.");
                        hasMore = false;
                    }
                }
                // hasMore is still true here only when the 20-page limit or a stop request ended
                // the loop.
                if (hasMore)
                {
                    await database.WriteLogAsync("Debug", "Core", "Remote catch-up reached the per-cycle safety limit and will continue on the next cycle.");
                }
            }
            catch (Exception error) when (!stoppingToken.IsCancellationRequested)
            {
                // Errors from any step outside the page loop are logged and written to the
                // database log, and the loop continues after the normal wait.
                logger.LogError(error, "Product Edge worker cycle failed.");
                await database.WriteLogAsync("Error", "Core", error.Message);
            }
            // Waits even after a skipped or failed cycle, using the short interval only when this
            // cycle saw synchronization activity.
            await WaitForNextCycleAsync(hadSynchronizationActivity, stoppingToken);
        }
    }
}
