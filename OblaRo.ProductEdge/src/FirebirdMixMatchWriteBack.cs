/*
 * Carries Mix & Match record identifiers to a background worker that writes them back through
 * FirebirdMixMatchService and then may refresh from Firebird. Enqueue adds an item and releases
 * one semaphore token. On each pass the worker drains the queue, flushing each record. It then
 * refreshes only when the scan policy allows it, initial setup is complete, and the node is a
 * primary with GUID organization and store ids. Finally it waits on the semaphore, so a new
 * enqueue wakes it before the poll delay ends.
 */
using Microsoft.Extensions.Logging;

namespace OblaRo.ProductEdge;

public sealed record FirebirdMixMatchWriteBackSignalItem(
    string OrganizationId,
    string StoreId,
    string RecordId);

public sealed class FirebirdMixMatchWriteBackSignal
{
    /// <summary>
    /// The queue and the semaphore stay in step: each enqueue adds one item and one token, and each
    /// successful dequeue takes one of each.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<FirebirdMixMatchWriteBackSignalItem> _queue = new();
    private readonly SemaphoreSlim _available = new(0);

    public void Enqueue(string organizationId, string storeId, string recordId)
    {
        _queue.Enqueue(new FirebirdMixMatchWriteBackSignalItem(
            organizationId,
            storeId,
            recordId));
        // Releasing only after the item is queued means a woken waiter always finds something to
        // dequeue.
        _available.Release();
    }

    /// <summary>
    /// Returns false without touching the semaphore when the queue is empty.
    /// </summary>
    public bool TryDequeue(out FirebirdMixMatchWriteBackSignalItem item)
    {
        if (!_queue.TryDequeue(out item!))
        {
            return false;
        }

        // The semaphore releases one wake-up per enqueue. If another queued
        // record wins this dequeue, consuming the matching token prevents the
        // worker from spinning over an already-empty queue.
        _ = _available.Wait(0);
        return true;
    }

    /// <summary>
    /// Completes when a token is taken or the delay passes, whichever comes first; cancellation
    /// makes it throw OperationCanceledException.
    /// </summary>
    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        return _available.WaitAsync(delay, cancellationToken);
    }
}

public sealed class FirebirdMixMatchSyncWorker : Microsoft.Extensions.Hosting.BackgroundService
{
    private readonly FirebirdMixMatchService _service;
    private readonly FirebirdMixMatchWriteBackSignal _signals;
    private readonly EdgeDatabase _database;
    private readonly Microsoft.Extensions.Logging.ILogger<FirebirdMixMatchSyncWorker> _logger;
    private readonly EdgeOptions _options;

    public FirebirdMixMatchSyncWorker(
        FirebirdMixMatchService service,
        FirebirdMixMatchWriteBackSignal signals,
        EdgeDatabase database,
        Microsoft.Extensions.Options.IOptions<EdgeOptions> options,
        Microsoft.Extensions.Logging.ILogger<FirebirdMixMatchSyncWorker> logger)
    {
        _service = service;
        _signals = signals;
        _database = database;
        _logger = logger;
        _options = options.Value;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Holds the last logged message, so the same repeated failure is logged once rather than
        // on every retry.
        string? previousError = null;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Queued write-backs are flushed before any Firebird scan, so pending local
                // changes are sent first.
                while (
                    _signals.TryDequeue(out var signal)
                    && signal is not null)
                {
                    await _service.FlushRecordAsync(
                        signal.OrganizationId,
                        signal.StoreId,
                        signal.RecordId,
                        stoppingToken);
                }

                if (
                    FirebirdBackgroundRefreshPolicy.ShouldScanFirebird(_options)
                    && await _database.IsInitialSystemSetupCompletedAsync())
                {
                    var node = await _database.GetSystemNodeConfigurationAsync();
                    // A secondary node, or ids that are not GUIDs, skip the refresh but still keep
                    // flushing write-backs.
                    if (
                        node.Role == "primary"
                        && Guid.TryParse(node.OrganizationId, out _)
                        && Guid.TryParse(node.StoreId, out _))
                    {
                        await _service.RefreshAsync(
                            node.OrganizationId,
                            node.StoreId,
                            scanUpdatedRecords: true,
                            stoppingToken);
                    }
                }
                // Cleared after a clean pass, so a later recurrence of the same error is logged
                // again.
                previousError = null;
            }
            catch (Exception exception) when (
                !stoppingToken.IsCancellationRequested)
            {
                if (previousError != exception.Message)
                {
                    _logger.LogWarning(
                        exception,
                        "Firebird Mix & Match synchronization will retry in the background.");
                    previousError = exception.Message;
                }
            }

            // PollSeconds is clamped to 3 to 60 seconds, so 0 gives 3s and 120 gives 60s;
            // WaitDelay then decides the actual delay from that fallback.
            await _signals.WaitAsync(
                FirebirdBackgroundRefreshPolicy.WaitDelay(
                    _options,
                    TimeSpan.FromSeconds(Math.Clamp(
                        _options.PollSeconds,
                        3,
                        60))),
                stoppingToken);
        }
    }
}
