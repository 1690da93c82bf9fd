namespace OblaRo.ProductEdge;

/// <summary>
/// Stand-in for the payment providers: none is reachable from this build, so none is offered and
/// every charge answers unpaid.
/// </summary>
public static class PaymentProviders
{
    public static IReadOnlyList<string> Available() => [];

    public static object Charge(string paymentId, PaymentChargeRequest request)
        => new { paymentId, paid = false, amount = request.Amount, message = "No payment provider is available; the charge was not made." };
}
