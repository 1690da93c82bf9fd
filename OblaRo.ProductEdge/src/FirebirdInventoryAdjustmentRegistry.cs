/*
 * Immutable records for inventory adjustments: a source-table mapping, an adjustment request, and
 * an item's balance with per-category quantities and amounts.
 */
namespace OblaRo.ProductEdge;
/// <summary>
/// Write-back counts as approved unless false is passed.
/// </summary>
public sealed record FirebirdInventoryAdjustmentMapping(string SourceTable, bool WriteBackApproved = true);
/// <summary>
/// FirebirdUserId is zero when not supplied.
/// </summary>
public sealed record FirebirdInventoryAdjustmentRequest(string CommandId, int ItemId, decimal Quantity, string Operation, int Account, int FirebirdUserId = 0);
/// <summary>
/// Scalable stays null when not supplied.
/// </summary>
public sealed record FirebirdInventoryAdjustmentItem(int ItemId, string Barcode, string Description, decimal Cost, decimal Price, decimal Balance, decimal TheftQuantity, decimal TheftAmount, decimal StoreUseQuantity, decimal StoreUseAmount, decimal GeneralQuantity, decimal GeneralAmount, bool? Scalable = null);
