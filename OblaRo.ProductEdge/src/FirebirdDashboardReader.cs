/*
 * Declares immutable value records that carry dashboard figures: overall KPIs, plus per-day,
 * per-hour, per-payment-method and per-cashier sales rows.
 */
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>
/// Counts are typed decimal, like the money fields. AverageTicket is stored as supplied; nothing
/// here derives it from the other values.
/// </summary>
public sealed record FirebirdDashboardKpis(decimal GrossSales, decimal NetSales, decimal Taxes, decimal TransactionCount, decimal AverageTicket);
public sealed record FirebirdDashboardDailySale(DateOnly Date, decimal GrossSales, decimal NetSales, decimal Taxes, decimal Transactions);
public sealed record FirebirdDashboardHourlySale(int Hour, string Label, decimal Sales, decimal Transactions);
public sealed record FirebirdDashboardPaymentMethod(string Key, string Label, decimal Amount, decimal Count, decimal Percent);
public sealed record FirebirdDashboardCashierSale(int CashierId, string Name, decimal Sales, decimal Transactions, decimal AverageTicket, decimal Percent);
