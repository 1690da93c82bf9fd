using System.Collections.Concurrent;

namespace OblaRo.ProductEdge;

public sealed record FirebirdDepartmentWriteBackSignalItem(string OrganizationId, string StoreId, string RecordId);

/// <summary>
/// Queue plus counting semaphore, like FirebirdCategoryWriteBackSignal: each enqueue stores the
/// item and can wake a waiting worker.
/// </summary>
public sealed class FirebirdDepartmentWriteBackSignal
{
    private readonly ConcurrentQueue<FirebirdDepartmentWriteBackSignalItem> _queue = new();
    private readonly SemaphoreSlim _available = new(0);

    public void Enqueue(string organizationId, string storeId, string recordId)
    {
        _queue.Enqueue(new FirebirdDepartmentWriteBackSignalItem(organizationId, storeId, recordId));
        _available.Release();
    }

    public bool TryDequeue(out FirebirdDepartmentWriteBackSignalItem? item)
    {
        if (!_queue.TryDequeue(out item)) return false;
        _available.Wait(0);
        return true;
    }

    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        _available.WaitAsync(delay, cancellationToken);
}

public sealed record FirebirdItemWriteBackSignalItem(string OrganizationId, string StoreId, string RecordId);

/// <summary>The same signal for ITEMS write-backs.</summary>
public sealed class FirebirdItemWriteBackSignal
{
    private readonly ConcurrentQueue<FirebirdItemWriteBackSignalItem> _queue = new();
    private readonly SemaphoreSlim _available = new(0);

    public void Enqueue(string organizationId, string storeId, string recordId)
    {
        _queue.Enqueue(new FirebirdItemWriteBackSignalItem(organizationId, storeId, recordId));
        _available.Release();
    }

    public bool TryDequeue(out FirebirdItemWriteBackSignalItem? item)
    {
        if (!_queue.TryDequeue(out item)) return false;
        _available.Wait(0);
        return true;
    }

    public Task WaitAsync(TimeSpan delay, CancellationToken cancellationToken) =>
        _available.WaitAsync(delay, cancellationToken);
}
