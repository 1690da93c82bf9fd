/*
 * Declares immutable dashboard rows for top-selling items and for per-department sales totals.
 */
namespace OblaRo.ProductEdge;

/// <summary>
/// ItemsSold defaults to 0 when omitted.
/// </summary>
public sealed record FirebirdDashboardTopItem(int ItemId, string Upc, string Description, int DepartmentId, string DepartmentName, decimal Quantity, decimal Sales, decimal ItemsSold = 0);
public sealed record FirebirdDashboardDepartmentSale(int DepartmentId, string Name, decimal Quantity, decimal NetSales, decimal Taxes, decimal GrossSales, decimal Percent);
