/*
 * Record of refreshed tax tables plus a queued-change count; WrittenBack defaults to zero.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdTaxTableRefreshResult(
    IReadOnlyList<FirebirdTaxTablePreview> TaxTables,
    int QueuedChanges,
    int WrittenBack = 0);
