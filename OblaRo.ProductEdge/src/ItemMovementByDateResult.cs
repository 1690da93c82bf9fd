namespace OblaRo.ProductEdge;

/// <summary>
/// One date-bucket of the "Item Movement by Date" section. Columns in order:
/// Start, Stop, Price, Items Sold, Quantity, Cost, Amount, Markup, Profit.
/// </summary>
public sealed record ItemMovementPeriod(
    DateOnly Start,
    DateOnly Stop,
    decimal Price,
    decimal ItemsSold,
    decimal Quantity,
    decimal Cost,
    decimal Amount,
    decimal Markup,
    decimal Profit);

/// <summary>
/// Result of an "Item Movement by Date" section. <c>Rows</c> holds the date
/// buckets inside [<c>DateFrom</c>, <c>DateTo</c>] for the chosen
/// <c>Period</c>; <c>Totals</c> holds the aggregate over the buckets.
/// </summary>
public sealed record ItemMovementByDateResult(
    int ItemId,
    string Period,
    DateOnly DateFrom,
    DateOnly DateTo,
    IReadOnlyList<ItemMovementPeriod> Rows,
    ItemMovementPeriod Totals);
