/*
 * Runs the background loop that keeps department discounts synchronized. Records signalled for
 * write-back are flushed first, one at a time. A full refresh with queueing follows when the
 * refresh policy allows it, setup is complete, and this node is a primary whose organization and
 * store ids parse as Guids. The signal object pairs a queue with a counting semaphore, so the loop
 * sleeps until a signal arrives or the poll delay passes.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed record FirebirdDepartmentDiscountWriteBackSignalItem(
    string OrganizationId,
    string StoreId,
    string RecordId);

/// <summary>
/// Each Enqueue adds one permit, and each successful TryDequeue takes one back without blocking,
/// keeping the permit count near the queue length so WaitAsync wakes early only when work is
/// waiting.
/// </summary>
public sealed class FirebirdDepartmentDiscountWriteBackSignal
{
    private readonly ConcurrentQueue<FirebirdDepartmentDiscountWriteBackSignalItem> _queue = new();
    private readonly SemaphoreSlim _available = new(0);
    public void Enqueue(string organizationId, string storeId, string recordId)
    {
        _queue.Enqueue(new FirebirdDepartmentDiscountWriteBackSignalItem(organizationId, storeId, recordId));
        _available.Release();
    }

    public bool TryDequeue(out FirebirdDepartmentDiscountWriteBackSignalItem item)
    {
        if (!_queue.TryDequeue(out item))
            return false;
        _available.Wait(0);
        return true;
    }

    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        _available.WaitAsync(delay, cancellationToken);
}

public sealed class FirebirdDepartmentDiscountSyncWorker : BackgroundService
{
    private FirebirdDepartmentDiscountService service;
    private FirebirdDepartmentDiscountWriteBackSignal signals;
    private EdgeDatabase database;
    private ILogger<FirebirdDepartmentDiscountSyncWorker> logger;
    private readonly EdgeOptions _options;

    public FirebirdDepartmentDiscountSyncWorker(
        FirebirdDepartmentDiscountService service,
        FirebirdDepartmentDiscountWriteBackSignal signals,
        EdgeDatabase database,
        IOptions<EdgeOptions> options,
        ILogger<FirebirdDepartmentDiscountSyncWorker> logger)
    {
        this.service = service;
        this.signals = signals;
        this.database = database;
        this.logger = logger;
        _options = options.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Holds the message of the last logged failure, so a failure that repeats with the same
        // message is logged once; a successful pass clears it.
        string? previousError = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            // The catch filter lets exceptions raised after stop is requested leave the loop
            // instead of being logged and retried.
            try
            {
                // Signalled records are flushed before the periodic refresh, so single edits go
                // out ahead of the full scan.
                while (signals.TryDequeue(out var queued) && queued is not null)
                {
                    await service.FlushRecordAsync(
                        queued.OrganizationId,
                        queued.StoreId,
                        queued.RecordId,
                        stoppingToken);
                }
                if (FirebirdBackgroundRefreshPolicy.ShouldScanFirebird(_options)
                    && await database.IsInitialSystemSetupCompletedAsync())
                {
                    var node = await database.GetSystemNodeConfigurationAsync();
                    if (node.Role == "primary"
                        && Guid.TryParse(node.OrganizationId, out _)
                        && Guid.TryParse(node.StoreId, out _))
                    {
                        await service.RefreshAsync(
                            node.OrganizationId,
                            node.StoreId,
                            true,
                            stoppingToken);
                    }
                }
                previousError = null;
            }
            catch (Exception exception) when (!stoppingToken.IsCancellationRequested)
            {
                if (previousError != exception.Message)
                {
                    logger.LogWarning(
                        exception,
                        "Firebird department discount synchronization will retry in the background.");
                    previousError = exception.Message;
                }
            }
            // PollSeconds is clamped to 3..60 before the policy picks the delay, so a setting of 1
            // waits 3 seconds; an Enqueue ends the wait early.
            await signals.WaitAsync(
                FirebirdBackgroundRefreshPolicy.WaitDelay(
                    _options,
                    TimeSpan.FromSeconds(Math.Clamp(_options.PollSeconds, 3, 60))),
                stoppingToken);
        }
    }
}
