/*
 * Defines the records for QR station state and views, plus helpers that turn values into uppercase
 * hex JSON with a lowercase SHA-256 hash, check such pairs, and validate registration and
 * station-selection input. Decode accepts only the uppercase hex that Encode produces and rejects
 * bytes whose hash differs. Failures throw RestaurantConfigurationException with a code and a
 * status of 409 or 400.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OblaRo.ProductEdge;

public sealed record RestaurantQrStation(
    int Station,
    string RequestHex,
    string Revision,
    string OperationId,
    string PayloadHash,
    string AppliedRevision,
    string AppliedHash,
    bool Enabled);

public sealed record RestaurantQrStationView(
    int Station,
    string RequestId,
    string RequestHash,
    string KeyFingerprint,
    string Mode,
    string Revision,
    string OperationId,
    string PayloadHash,
    bool Enabled,
    bool Applied,
    string State,
    string ErrorCode,
    bool OriginalSourceChanged,
    string PendingOperationId);

public sealed record RestaurantQrView(
    bool SchemaReady,
    string OriginHash,
    RestaurantQrStationView[] Stations);

public sealed record RestaurantQrResult(RestaurantConfigurationReceipt Receipt, RestaurantQrView Current);

public static class RestaurantQrContract
{
    /// <summary>
    /// Yields 64 lowercase hex characters, the same form the "^[a-f0-9]{64}$" checks below require.
    /// </summary>
    public static string Hash(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static (string Hex, string Hash) Encode<T>(T value)
    {
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(value, RestaurantConfigurationContract.Json);
        return (Convert.ToHexString(bytes), Hash(bytes));
    }

    public static T Decode<T>(string hex, string hash)
    {
        // Lowercase hex digits are rejected, and 2 to 65536 characters means 1 to 32768 bytes.
        if (hex.Length is < 2 or > 65536 || hex.Length % 2 != 0 || hex.Any(c =>
            !((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))))
            throw new RestaurantConfigurationException("qr_original_payload_invalid", 409);
        byte[] bytes = Convert.FromHexString(hex);
        // Ordinal string comparison, so an uppercase stored hash never matches even for identical
        // bytes.
        if (Hash(bytes) != hash)
            throw new RestaurantConfigurationException("qr_original_hash_mismatch", 409);
        return Core.RestaurantCentralConfiguration.ReadExact<T>(bytes, 2000000);
    }

    public static Core.RestaurantQrStationRequest Request(string hex)
    {
        // The cap of 16384 characters allows at most 8192 bytes. No hash is checked here, and
        // Validate is the only check on the content.
        if (hex.Length is < 2 or > 16384 || hex.Length % 2 != 0 || hex.Any(c =>
            !((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))))
            throw new RestaurantConfigurationException("qr_verified_request_invalid", 409);
        var request = Core.RestaurantCentralConfiguration.ReadExact<Core.RestaurantQrStationRequest>(Convert.FromHexString(hex), 2000000);
        Core.RestaurantQrStationProvisioning.Validate(request);
        return request;
    }

    public static void ValidateRegistration(RestaurantQrRegistration r)
    {
        Core.RestaurantQrConfiguration.ValidateIdentity(r.Identity);
        if (!Regex.IsMatch(r.CredentialHash ?? "", "^[a-f0-9]{64}$") ||
            string.IsNullOrWhiteSpace(r.StoreName) ||
            r.StoreName.Length > 120 ||
            r.StoreName.Any(char.IsControl))
            throw new RestaurantConfigurationException("qr_registration_invalid", 409);
    }

    public static void Selection(RestaurantQrSelection s)
    {
        if (!RestaurantConfigurationContract.Uuid(s.OperationId) ||
            s.Station is < 1 or > 99 ||
            !RestaurantConfigurationContract.Uuid(s.RequestId) ||
            !Regex.IsMatch(s.RequestHash ?? "", "^[a-f0-9]{64}$") ||
            s.ExpectedRevision is null ||
            (s.ExpectedRevision.Length > 0 && !RestaurantConfigurationContract.Uuid(s.ExpectedRevision)) ||
            string.IsNullOrWhiteSpace(s.StoreName) ||
            s.StoreName.Length > 120 ||
            s.StoreName.Any(char.IsControl))
            throw new RestaurantConfigurationException("qr_selection_invalid", 400);
    }
}
