namespace OblaRo.ProductEdge;

// The local console builds these at its start and, in the visible code, never calls a member of
// them or says what they do beyond their names: they hold only what they are built with. A guard,
// where given, is what a test host passes so that no real device is reached.

public sealed class ReceiptPrinterSession(Action<string>? guard = null)
{
    public Action<string>? Guard { get; } = guard;
}

public sealed class CashDrawerSession;

public sealed class ReceiptPhysicalQueueStore;

public sealed class ReceiptBackupStore;

public sealed class ReceiptRecallSessions;

public sealed class ReportPhysicalQueueStore;

public sealed class RawHardwareSession;

public sealed class PrintTemplateStore(string contentRoot)
{
    public string ContentRoot { get; } = contentRoot;
}

public sealed class FirebirdSnapshotService(EdgeLocalStore store)
{
    public EdgeLocalStore Store { get; } = store;
}
