/*
 * Holds three counts from a department discount write-back: applied, conflicting and failed.
 */
namespace OblaRo.ProductEdge;
public sealed record FirebirdDepartmentDiscountWriteBackResult(int Applied, int Conflicts, int Failed);
