/*
 * Declares immutable records for credit settlements: a saved closeout with totals and a details
 * string, and versioned details holding per-rate breakdown rows.
 */
namespace OblaRo.ProductEdge;

internal sealed record SavedCreditSettlement(
    string CloseNumber,
    int Version,
    int RateCount,
    decimal Collected,
    decimal Refunded,
    decimal Fee,
    decimal Deposit,
    string Details);

internal sealed record CreditSettlementRate(
    decimal Collected,
    decimal Refunded,
    decimal Rate,
    decimal ProcessingFees,
    decimal NetDeposit);

/// <summary>
/// The records do no validation, so a null or empty Rates array is accepted.
/// </summary>
internal sealed record CreditSettlementDetails(
    int Version,
    CreditSettlementRate[] Rates);
