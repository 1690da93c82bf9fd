namespace OblaRo.ProductEdge;

/// <summary>Stops the periodic Firebird scan in local-only mode and stretches the wait to the reconciliation interval.</summary>
public static class FirebirdBackgroundRefreshPolicy
{
    public static bool ShouldScanFirebird(EdgeOptions options) => !options.LocalOnlyMode;

    /// <summary>
    /// In local-only mode the wait is the reconciliation interval clamped to 1..60 minutes, so 0
    /// becomes 1 minute and 90 becomes 60.
    /// </summary>
    public static TimeSpan WaitDelay(EdgeOptions options, TimeSpan normalDelay) =>
        options.LocalOnlyMode ? TimeSpan.FromMinutes(Math.Clamp(options.ReconciliationMinutes, 1, 60)) : normalDelay;
}
