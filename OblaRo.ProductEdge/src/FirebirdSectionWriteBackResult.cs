/*
 * Holds three counts, applied, conflicting and failed, and compares them by value.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdSectionWriteBackResult(int Applied, int Conflicts, int Failed);
