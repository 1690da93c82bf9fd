namespace OblaRo.ProductEdge;

/// <summary>
/// Aggregated drawer close-out totals for one station and cashier, summed
/// across <see cref="SourceCount"/> source files.
/// </summary>
internal sealed record CloseOutAggregate(
    int Station,
    int Cashier,
    int SourceCount,

    // Sales
    decimal SaleCount,
    decimal TotalSale,

    // Payment types
    decimal CashCount,
    decimal CashAmount,
    decimal DebitCount,
    decimal DebitAmount,
    decimal CreditCount,
    decimal CreditAmount,
    decimal EbtCount,
    decimal EbtAmount,
    decimal EbtCashCount,
    decimal EbtCashAmount,
    decimal GiftCount,
    decimal GiftAmount,
    decimal CheckCount,
    decimal CheckAmount,
    decimal WicCount,
    decimal WicAmount,
    decimal AccountCount,
    decimal AccountAmount,
    decimal ReturnedCount,
    decimal ReturnedAmount,

    // Paid Outs
    decimal CancelCount,
    decimal CancelAmount,
    decimal PaidOutCount,
    decimal PaidOutAmount,

    // Adjustments
    decimal DiscountCount,
    decimal DiscountAmount,
    decimal VoidCount,
    decimal VoidAmount,
    decimal Tax1,
    decimal Tax2,
    decimal Tax3,
    decimal NonTax,

    // Taxable detail
    decimal Taxable1,
    decimal Taxable2,
    decimal Taxable3,

    // Tender detail
    decimal TenderCount,
    decimal TenderAmount,
    decimal DebitCashBackCount,
    decimal EbtCashBackCount,
    decimal DebitCashBackAmount,
    decimal EbtCashBackAmount,

    // Deposits
    decimal ContainerDepositCount,
    decimal ContainerDepositAmount)
{
    /// <summary>
    /// All-zero aggregate.
    /// </summary>
    internal static readonly CloseOutAggregate Empty =
        new(0, 0, 0,
            0m, 0m,
            0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m,
            0m, 0m, 0m, 0m,
            0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m,
            0m, 0m, 0m,
            0m, 0m, 0m, 0m, 0m, 0m,
            0m, 0m);

    /// <summary>
    /// Sales plus returns.
    /// </summary>
    internal decimal TransactionCount => SaleCount + ReturnedCount;

    /// <summary>
    /// Sum of every tender channel and the tender bucket, net of cash-back
    /// amounts.
    /// </summary>
    internal decimal PaymentTotal =>
        CashAmount + DebitAmount + CreditAmount + EbtAmount + EbtCashAmount +
        GiftAmount + WicAmount + CheckAmount + AccountAmount + TenderAmount -
        DebitCashBackAmount - EbtCashBackAmount;

    /// <summary>
    /// Return count for the merged close-out total rows.
    /// </summary>
    internal decimal ReturnCount => ReturnedCount;

    /// <summary>
    /// Return amount for the merged close-out total rows.
    /// </summary>
    internal decimal ReturnAmount => ReturnedAmount;
}
