/*
 * Immutable records that carry an item's movement history over a date range: the individual
 * movement rows, quantity and amount totals, counts per movement kind, a truncation flag, and the
 * database and tables it came from.
 */
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed record FirebirdTrackingMovement(
    DateOnly Date,
    string Type,
    string Document,
    string Time,
    int UserId,
    decimal Price,
    decimal Quantity,
    decimal Total);

public sealed record FirebirdTrackingHistory(
    FirebirdTrackingItem Item,
    DateOnly DateFrom,
    DateOnly DateTo,
    IReadOnlyList<FirebirdTrackingMovement> Rows,
    decimal QuantityTotal,
    decimal AmountTotal,
    int MovementCount,
    int SaleCount,
    int ReceivingCount,
    int ReturnCount,
    int AdjustmentCount,
    bool IsTruncated,
    string? SalesDatabase,
    IReadOnlyList<string> SourceTables);
