/*
 * Immutable records hold a restaurant station's QR configuration: an identity block, the
 * connection settings and an envelope that pairs the identity with wrapped key, nonce, tag and
 * payload strings. The two records that carry secrets override ToString so that their values never
 * appear in text output.
 */
namespace OblaRo.Core;

public sealed record RestaurantQrConfigurationIdentity(
  int Format,
  string OrganizationId,
  string StoreId,
  string MarketStoreId,
  string AssociationId,
  string AssociationRevision,
  string ClientId,
  string TargetId,
  string ServerTargetId,
  int Station,
  string RequestId,
  string KeyFingerprint,
  string? DeviceId,
  string? OperationId,
  string Revision,
  string Environment);

/// ConnectionKey remains a bearer credential and therefore has
/// no default text projection that could expose it accidentally.
public sealed record RestaurantQrConnection(
  string ConnectionKey,
  string MarketStoreId,
  string DeviceId,
  string StoreName,
  string Revision)
{
  /// <summary>
  /// Replaces the record's built-in ToString, which would print every property, ConnectionKey
  /// included; equality and with-expressions still use all the fields.
  /// </summary>
  public override string ToString() => "Scoped restaurant station connection (redacted)";
}

public sealed record RestaurantQrConfigurationEnvelope(
  int Format,
  RestaurantQrConfigurationIdentity Identity,
  string WrappedKey,
  string Nonce,
  string Tag,
  string Payload)
{
  /// <summary>
  /// Fixed text keeps the identity, wrapped key, nonce, tag and payload out of string rendering.
  /// </summary>
  public override string ToString() => "Encrypted restaurant station configuration";
}
