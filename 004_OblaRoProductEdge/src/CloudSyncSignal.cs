namespace OblaRo.ProductEdge;

public sealed class CloudSyncSignal
{
    /// <summary>
    /// Capacity 1 makes repeated pulses collapse into one pending wake-up.
    /// </summary>
    private readonly SemaphoreSlim _available = new(0, 1);

    public void Pulse()
    {
        // Skipping Release at count 1 avoids SemaphoreFullException; two concurrent pulses can
        // still race past this check.
        if (_available.CurrentCount == 0)
            _available.Release();
    }

    /// <summary>
    /// Completes with false after maximumDelay, so waiters still wake periodically without a pulse.
    /// </summary>
    public Task WaitAsync(TimeSpan maximumDelay, CancellationToken cancellationToken) =>
        _available.WaitAsync(maximumDelay, cancellationToken);
}
