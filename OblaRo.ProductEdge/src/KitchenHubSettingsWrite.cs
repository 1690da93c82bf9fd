/*
 * Carries a KitchenHub settings update; its ToString omits every field, including the client
 * secret.
 */
namespace OblaRo.ProductEdge;

public sealed record KitchenHubSettingsWrite(long ExpectedRevision, string StoreId, string ClientId,
    string ClientSecret, int? StationId = null, int PriceLevel = 1)
{
    public override string ToString() => "KitchenHub settings (credentials redacted)";
}
