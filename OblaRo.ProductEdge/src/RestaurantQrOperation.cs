/*
 * Pairs a configuration publication with its request id and register encoding.
 */
namespace OblaRo.ProductEdge;

public sealed record RestaurantQrOperation(
    RestaurantConfigurationOperation Publication,
    string RequestId,
    string RegisterHex,
    string RegisterHash)
    {
    /// <summary>
    /// Decoded again on each read from the publication's original payload hex and hash.
    /// </summary>
    public OblaRo.Core.RestaurantQrStationDelivery Delivery =>
        RestaurantQrContract.Decode<OblaRo.Core.RestaurantQrStationDelivery>(
            Publication.Original.PayloadHex,
            Publication.Original.PayloadHash);
    }
