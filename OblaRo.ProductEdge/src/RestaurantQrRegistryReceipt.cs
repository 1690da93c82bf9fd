using OblaRo.Core;

namespace OblaRo.ProductEdge;

/// <summary>
/// A sanitized receipt returned after a Simple QR configuration is stored or replaced.
/// </summary>
public sealed record RestaurantQrRegistryReceipt(
    int Format,
    RestaurantQrConfigurationIdentity Identity,
    string PayloadHash,
    string DeviceId,
    string MarketStoreId,
    string Environment,
    bool Active,
    bool LivePaymentsEnabled,
    bool KeysReturned);
