/*
 * Queues inventory adjustment records for write-back to Firebird and runs a hosted background loop
 * that sends them. Enqueue adds an item and wakes the loop. Each pass first flushes every queued
 * item by organization, store and record id. It then flushes all pending rows for the configured
 * store, but only on a primary node whose organization and store ids are GUIDs. The loop then
 * sleeps until the next enqueue or a computed delay.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed record FirebirdInventoryAdjustmentSignalItem(
    string OrganizationId,
    string StoreId,
    string RecordId);

public sealed class FirebirdInventoryAdjustmentWriteBackSignal
{
    // The queue remains the ordering authority. The semaphore is only a wake-up
    // signal; it carries no correctness-bearing identity and cannot create extra
    // write-backs.
    private readonly ConcurrentQueue<FirebirdInventoryAdjustmentSignalItem> _queue = new();
    /// <summary>
    /// Starts at zero, so its count goes up by one for each Enqueue that TryDequeue has not yet
    /// consumed.
    /// </summary>
    private readonly SemaphoreSlim _available = new(0);

    public void Enqueue(string organizationId, string storeId, string recordId)
    {
        _queue.Enqueue(new(organizationId, storeId, recordId));
        _available.Release();
    }

    public bool TryDequeue(out FirebirdInventoryAdjustmentSignalItem? item)
    {
        if (!_queue.TryDequeue(out item)) return false;
        // Takes one count without blocking, so stale releases do not wake the loop later for items
        // already handled; if the count is already zero this simply returns false.
        _available.Wait(0);
        return true;
    }

    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        _available.WaitAsync(delay, cancellationToken);
}

public sealed class FirebirdInventoryAdjustmentSyncWorker(
    FirebirdInventoryAdjustmentService service,
    FirebirdInventoryAdjustmentWriteBackSignal signals,
    EdgeDatabase database,
    IOptions<EdgeOptions> options,
    ILogger<FirebirdInventoryAdjustmentSyncWorker> logger) : BackgroundService
{
    private readonly EdgeOptions _options = options.Value;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        string? previousError = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Drains the whole queue before the store-wide flush, so specific records go out
                // first and in enqueue order.
                while (signals.TryDequeue(out var item) && item is not null)
                {
                    await service.FlushQueuedAsync(
                        item.OrganizationId,
                        item.StoreId,
                        item.RecordId,
                        stoppingToken);
                }
                if (await database.IsInitialSystemSetupCompletedAsync())
                {
                    var setup = await database.GetSystemNodeConfigurationAsync();

                    // A removed secondary must not keep resending Firebird
                    // rows after the shared parent has deleted its node identity.
                    if (setup.Role == "primary"
                        && Guid.TryParse(setup.OrganizationId, out _)
                        && Guid.TryParse(setup.StoreId, out _))
                    {
                        // A null record id is passed here, unlike the per-item flushes above.
                        await service.FlushQueuedAsync(
                            setup.OrganizationId,
                            setup.StoreId,
                            null,
                            stoppingToken);
                    }
                }
                // Clearing the last message means the same error is logged again if it comes back
                // after a successful pass.
                previousError = null;
            }
            catch (Exception error) when (!stoppingToken.IsCancellationRequested)
            {
                // A repeating failure is logged once, not on every retry; exceptions thrown while
                // stopping skip this handler.
                if (previousError != error.Message)
                {
                    logger.LogWarning(
                        error,
                        "Firebird inventory adjustment synchronization will retry in the background.");
                    previousError = error.Message;
                }
            }

            // Wakes early on any Enqueue; the poll base is clamped to 3–60 seconds, so PollSeconds
            // 1 gives 3 and 120 gives 60.
            await signals.WaitAsync(
                FirebirdBackgroundRefreshPolicy.WaitDelay(
                    _options,
                    TimeSpan.FromSeconds(Math.Clamp(_options.PollSeconds, 3, 60))),
                stoppingToken);
        }
    }
}
