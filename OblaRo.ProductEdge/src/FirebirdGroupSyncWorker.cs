/*
 * Runs a background loop that first drains per-record write-back signals through FlushRecordAsync.
 * It then runs a full group refresh with change queueing, but only when the refresh policy allows
 * a scan, setup is complete, and the node is primary with parseable organization and store ids.
 * The signal pairs a concurrent queue with a semaphore whose count follows the queue length, so an
 * enqueue wakes the worker's wait early.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed record FirebirdGroupWriteBackSignalItem(string OrganizationId, string StoreId, string RecordId);

public sealed class FirebirdGroupWriteBackSignal
{
    private readonly System.Collections.Concurrent.ConcurrentQueue<FirebirdGroupWriteBackSignalItem> _queue = new();
    private readonly SemaphoreSlim _available = new(0);

    public void Enqueue(string organizationId, string storeId, string recordId)
    {
        _queue.Enqueue(new(organizationId, storeId, recordId));
        // The release follows the enqueue, so a waiter that wakes always finds the item already
        // queued.
        _available.Release();
    }
    public bool TryDequeue(out FirebirdGroupWriteBackSignalItem? item)
    {
        if (!_queue.TryDequeue(out item)) return false;
        // A non-blocking take of one count keeps the semaphore matched with the queue, so a later
        // WaitAsync does not return at once for an item already taken.
        _available.Wait(0);
        return true;
    }
    /// <summary>
    /// Completes on a signal or when the delay elapses. The boolean outcome is discarded by the
    /// caller.
    /// </summary>
    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) => _available.WaitAsync(delay, cancellationToken);
}

public sealed class FirebirdGroupSyncWorker(
    FirebirdGroupService groups,
    FirebirdGroupWriteBackSignal signals,
    EdgeDatabase database,
    IOptions<EdgeOptions> options,
    Microsoft.Extensions.Logging.ILogger<FirebirdGroupSyncWorker> logger) : BackgroundService
{
    private readonly EdgeOptions _options = options.Value;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        string? previousError = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Drains every pending signal before the scan. If a flush throws, the loop exits
                // and the items still in the queue wait for the next pass.
                while (signals.TryDequeue(out var item) && item is not null)
                    await groups.FlushRecordAsync(item.OrganizationId, item.StoreId, item.RecordId, stoppingToken);
                if (FirebirdBackgroundRefreshPolicy.ShouldScanFirebird(_options) && await database.IsInitialSystemSetupCompletedAsync())
                {
                    var setup = await database.GetSystemNodeConfigurationAsync();
                    if (setup.Role == "primary" && Guid.TryParse(setup.OrganizationId, out _) && Guid.TryParse(setup.StoreId, out _))
                        await groups.RefreshAsync(setup.OrganizationId, setup.StoreId, true, stoppingToken);
                }
                // Cleared after a successful pass, so a recurring error is logged again once it
                // returns.
                previousError = null;
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                // A failure repeating the previous message is not logged again, so a persistent
                // error is logged once.
                if (previousError != ex.Message)
                {
                    logger.LogWarning(ex, "Firebird FAMILY synchronization will retry in the background.");
                    previousError = ex.Message;
                }
            }
            // The poll interval is clamped to 3..60 seconds, so 120 becomes 60, and the policy
            // then decides the actual delay. Cancellation during this wait is not caught and ends
            // the loop.
            await signals.WaitAsync(FirebirdBackgroundRefreshPolicy.WaitDelay(_options, TimeSpan.FromSeconds(Math.Clamp(_options.PollSeconds, 3, 60))), stoppingToken);
        }
    }
}
