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
        // still race past this check, so the second release's exception is absorbed.
        if (_available.CurrentCount == 0)
        {
            try { _available.Release(); }
            catch (SemaphoreFullException) { }
        }
    }

    /// <summary>
    /// Completes with false after maximumDelay, so waiters still wake periodically without a pulse.
    /// </summary>
    public Task WaitAsync(TimeSpan maximumDelay, CancellationToken cancellationToken) =>
        _available.WaitAsync(maximumDelay, cancellationToken);
}
