/*
 * RestaurantQrConfiguration creates a station receiver made of a 3072-bit RSA key pair and a
 * request carrying the public key and its SHA-256 fingerprint. Seal checks that receiver, identity
 * and profile all agree. It then encrypts the profile's JSON with a fresh AES-GCM key, using the
 * identity's length-prefixed encoding as associated data, and wraps that key with RSA-OAEP-SHA256.
 * Open reverses these steps against an expected identity and validates the decrypted profile
 * again. RestaurantQrStationProvisioning accepts a station request that carries either a new
 * receiver or retained store and device ids, and pairs it with a "retainLocal" or "sealed"
 * delivery. Key and plaintext buffers are zeroed in finally blocks.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.Core;

// Encrypts one exact Remote QR profile for one original restaurant receiver key.
public static class RestaurantQrConfiguration
{
	/// <summary>
	/// Accepts exactly 64 hex characters in either case; null fails the property pattern.
	/// </summary>
	private static bool HashId(string value) =>
		value is { Length: 64 } && value.All(Uri.IsHexDigit);

	private static void RequireReceiver(RestaurantQrReceiverRequest r)
	{
		// PublicKey is capped at 2048 characters before it is base64-decoded.
		if (r is null || r.Format != 1 ||
			!RestaurantCentralConfiguration.GuidId(r.RequestId) ||
			!HashId(r.ClientId) || !HashId(r.TargetId) ||
			!HashId(r.ServerTargetId) || r.Station < 1 || r.Station > 99 ||
			!HashId(r.KeyFingerprint) || r.PublicKey is null ||
			r.PublicKey.Length > 2048)
			throw new InvalidDataException("Invalid original QR receiver identity.");
		var key = Convert.FromBase64String(r.PublicKey);
		using var rsa = RSA.Create();
		// A read count below the key length means trailing bytes followed the DER key, which is
		// rejected. The fingerprint is the SHA-256 of those DER bytes and is compared
		// case-insensitively.
		rsa.ImportSubjectPublicKeyInfo(key, out var read);
		if (read != key.Length || rsa.KeySize < 3072 || rsa.KeySize > 4096 ||
			!string.Equals(Convert.ToHexString(SHA256.HashData(key)),
				r.KeyFingerprint, StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("QR receiver public key does not match its fingerprint.");
	}

	/// <summary>
	/// The returned draft pairs the request with a base64 PKCS#8 private key, and Open needs both.
	/// </summary>
	public static RestaurantQrReceiverDraft CreateReceiver(
		string clientId, string targetId, string serverTargetId, int station)
	{
		using var rsa = RSA.Create(3072);
		var publicKey = rsa.ExportSubjectPublicKeyInfo();
		var request = new RestaurantQrReceiverRequest(
			1, Guid.NewGuid().ToString("D"), clientId, targetId,
			serverTargetId, station, Convert.ToBase64String(publicKey),
			Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant());
		// Runs the same checks a sealing side applies, so a station number outside 1..99 or a
		// malformed id throws here.
		RequireReceiver(request);
		var key = rsa.ExportPkcs8PrivateKey();
		// The finally block runs after the base64 string is built, zeroing the raw private key
		// bytes.
		try { return new(request, Convert.ToBase64String(key)); }
		finally { CryptographicOperations.ZeroMemory(key); }
	}

	public static void ValidateRequest(RestaurantQrReceiverRequest request) =>
		RequireReceiver(request);

	public static void ValidateIdentity(RestaurantQrConfigurationIdentity i)
	{
		// Nine GUID fields, four hash ids, a station number in 1..99, and an Environment of
		// exactly "SANDBOX" are required.
		if (i is null || i.Format != 1 ||
			!RestaurantCentralConfiguration.GuidId(i.OrganizationId) ||
			!RestaurantCentralConfiguration.GuidId(i.StoreId) ||
			!RestaurantCentralConfiguration.GuidId(i.MarketStoreId) ||
			!RestaurantCentralConfiguration.GuidId(i.AssociationId) ||
			!RestaurantCentralConfiguration.GuidId(i.AssociationRevision) ||
			!RestaurantCentralConfiguration.GuidId(i.RequestId) ||
			!RestaurantCentralConfiguration.GuidId(i.DeviceId) ||
			!RestaurantCentralConfiguration.GuidId(i.OperationId) ||
			!RestaurantCentralConfiguration.GuidId(i.Revision) ||
			!HashId(i.ClientId) || !HashId(i.TargetId) ||
			!HashId(i.ServerTargetId) || i.Station < 1 || i.Station > 99 ||
			!HashId(i.KeyFingerprint) || i.Environment != "SANDBOX")
			throw new InvalidDataException("Invalid approved QR configuration identity.");
	}

	// Fixed, length-prefixed binding. Every identity field, including the
	// organization, station, original request and key fingerprint, is covered.
	public static byte[] AssociatedData(RestaurantQrConfigurationIdentity i)
	{
		ValidateIdentity(i);
		using var stream = new MemoryStream();
		// The label ending in NUL keeps this encoding distinct from other hashed or bound data.
		stream.Write(Encoding.UTF8.GetBytes("OblaRo.RestaurantQrConfiguration.v1\0"));
		string[] fields =
		[
			i.Format.ToString(CultureInfo.InvariantCulture), i.OrganizationId,
			i.StoreId, i.MarketStoreId, i.AssociationId, i.AssociationRevision,
			i.ClientId, i.TargetId, i.ServerTargetId,
			i.Station.ToString(CultureInfo.InvariantCulture), i.RequestId,
			i.KeyFingerprint, i.DeviceId, i.OperationId, i.Revision, i.Environment
		];
		// Each field gets a 4-byte big-endian length prefix, so "ab"+"c" and "a"+"bc" encode
		// differently. Station 7, for example, becomes 00 00 00 01 followed by '7'. Reordering
		// fields changes the associated data, and existing envelopes would then fail to open.
		Span<byte> length = stackalloc byte[4];
		foreach (var field in fields)
		{
			var value = Encoding.UTF8.GetBytes(field);
			BinaryPrimitives.WriteInt32BigEndian(length, value.Length);
			stream.Write(length); stream.Write(value);
		}
		return stream.ToArray();
	}

	private static void Match(RestaurantQrReceiverRequest r,
		RestaurantQrConfigurationIdentity i)
	{
		RequireReceiver(r); ValidateIdentity(i);
		// These are ordinal comparisons, so the fingerprint's letter case must match exactly here.
		if (r.RequestId != i.RequestId || r.ClientId != i.ClientId ||
			r.TargetId != i.TargetId || r.ServerTargetId != i.ServerTargetId ||
			r.Station != i.Station || r.KeyFingerprint != i.KeyFingerprint)
			throw new InvalidDataException("QR configuration belongs to another original station receiver.");
	}

	public static void ValidateConnection(RestaurantQrConnection c,
		RestaurantQrConfigurationIdentity i)
	{
		ValidateIdentity(i);
		// The connection key must be "rpt_" plus 64 lowercase hex characters, 68 in total. The
		// store name must be 1 to 120 characters with no control characters.
		if (c is null || c.MarketStoreId != i.MarketStoreId ||
			c.DeviceId != i.DeviceId || c.Revision != i.Revision ||
			c.StoreName is null || c.StoreName.Length is < 1 or > 120 ||
			c.StoreName.Any(char.IsControl) || c.ConnectionKey is null ||
			c.ConnectionKey.Length != 68 ||
			!c.ConnectionKey.StartsWith("rpt_", StringComparison.Ordinal) ||
			!c.ConnectionKey[4..].All(x =>
				x is >= '0' and <= '9' or >= 'a' and <= 'f'))
			throw new InvalidDataException("Scoped QR profile does not match its approved identity.");
	}

	public static RestaurantQrConfigurationEnvelope Seal(
		RestaurantQrReceiverRequest receiver,
		RestaurantQrConfigurationIdentity identity,
		RestaurantQrConnection profile)
	{
		Match(receiver, identity); ValidateConnection(profile, identity);
		var plain = JsonSerializer.SerializeToUtf8Bytes(
			profile, RestaurantCentralConfiguration.JsonOptions());
		// Each call draws a new 256-bit key and 96-bit nonce.
		var key = RandomNumberGenerator.GetBytes(32);
		var nonce = RandomNumberGenerator.GetBytes(12);
		var tag = new byte[16]; var encrypted = new byte[plain.Length];
		try
		{
			// Because the identity is bound as associated data, changing any identity field makes
			// decryption fail.
			using var aes = new AesGcm(key, 16);
			aes.Encrypt(nonce, plain, encrypted, tag, AssociatedData(identity));
			using var rsa = RSA.Create();
			// The read count is ignored here because Match already ran RequireReceiver on this
			// key.
			rsa.ImportSubjectPublicKeyInfo(
				Convert.FromBase64String(receiver.PublicKey), out _);
			// A 3072-bit key yields 384 wrapped bytes and a 4096-bit key yields 512, which are the
			// bounds Open enforces.
			var wrapped = rsa.Encrypt(key, RSAEncryptionPadding.OaepSHA256);
			return new(
				1, identity, Convert.ToHexString(wrapped),
				Convert.ToHexString(nonce), Convert.ToHexString(tag),
				Convert.ToHexString(encrypted));
		}
		finally
		{
			// Runs even when encryption or the RSA import throws.
			CryptographicOperations.ZeroMemory(plain);
			CryptographicOperations.ZeroMemory(key);
		}
	}

	/// <summary>
	/// The bounds are in bytes, and only uppercase hex is accepted, which is what
	/// Convert.ToHexString emits. A nonce bounded 12,12 must therefore be exactly 24 characters.
	/// </summary>
	private static byte[] Hex(string value, int min, int max)
	{
		if (value is null || value.Length % 2 != 0 || value.Length < min * 2 ||
			value.Length > max * 2 || !value.All(x =>
				x is >= '0' and <= '9' or >= 'A' and <= 'F'))
			throw new InvalidDataException("Invalid encrypted QR configuration.");
		return Convert.FromHexString(value);
	}

	public static RestaurantQrConnection Open(
		RestaurantQrReceiverDraft draft,
		RestaurantQrConfigurationEnvelope envelope,
		RestaurantQrConfigurationIdentity expected)
	{
		// Record equality compares the identities field by field, so any change of revision or
		// scope is rejected before decryption.
		if (envelope is null || envelope.Format != 1 ||
			envelope.Identity != expected)
			throw new InvalidDataException("QR configuration scope or revision changed.");
		Match(draft.Request, expected);
		var privateKey = Convert.FromBase64String(draft.PrivateKey);
		using var rsa = RSA.Create();
		try
		{
			// The key must consume the whole input and re-derive exactly the request's public key,
			// proving the draft's halves belong together.
			rsa.ImportPkcs8PrivateKey(privateKey, out var read);
			if (read != privateKey.Length ||
				Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()) !=
				draft.Request.PublicKey)
				throw new InvalidDataException("The protected QR receiver key changed.");
		}
		finally { CryptographicOperations.ZeroMemory(privateKey); }
		var key = rsa.Decrypt(Hex(envelope.WrappedKey, 384, 512),
			RSAEncryptionPadding.OaepSHA256);
		var encrypted = Hex(envelope.Payload, 1, 16384);
		var plain = new byte[encrypted.Length];
		try
		{
			using var aes = new AesGcm(key, 16);
			// A mismatched nonce, tag, ciphertext or identity throws a CryptographicException, and
			// nothing is deserialized.
			aes.Decrypt(Hex(envelope.Nonce, 12, 12), encrypted,
				Hex(envelope.Tag, 16, 16), plain, AssociatedData(expected));
			var profile = RestaurantCentralConfiguration.ReadExact<
				RestaurantQrConnection>(plain, 2000000);
			// The decoded profile is checked against the identity again, as Seal did before
			// encrypting.
			ValidateConnection(profile, expected);
			return profile;
		}
		finally
		{
			CryptographicOperations.ZeroMemory(key);
			CryptographicOperations.ZeroMemory(plain);
		}
	}
}

/// <summary>
/// Carries either a new Receiver or the ids of a retained store and device.
/// </summary>
public sealed record RestaurantQrStationRequest(
	int Format, string RequestId, string ClientId, string TargetId,
	string ServerTargetId, int Station,
	RestaurantQrReceiverRequest? Receiver, string? ExistingMarketStoreId,
	string? ExistingDeviceId, string KeyFingerprint);

/// <summary>
/// Mode is "retainLocal" with no envelope or "sealed" with one, as Match enforces.
/// </summary>
public sealed record RestaurantQrStationDelivery(
	int Format, string Mode, RestaurantQrConfigurationIdentity Identity,
	RestaurantQrConfigurationEnvelope? Envelope);

public static class RestaurantQrStationProvisioning
{
	private static bool HashId(string value) =>
		value is { Length: 64 } && value.All(Uri.IsHexDigit);

	/// <summary>
	/// The SHA-256 covers the label plus the NUL-joined fields, rendered as lowercase hex.
	/// string.Join turns null existing ids into empty strings.
	/// </summary>
	public static string RetainedFingerprint(RestaurantQrStationRequest r) =>
		Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
			"OblaRo.RetainedRestaurantQr.v1\0" + string.Join("\0", [
			r.RequestId, r.ClientId, r.TargetId, r.ServerTargetId,
			r.Station.ToString(CultureInfo.InvariantCulture),
			r.ExistingMarketStoreId, r.ExistingDeviceId]))))
			.ToLowerInvariant();

	public static void Validate(RestaurantQrStationRequest r)
	{
		if (r is null || r.Format != 1 ||
			!RestaurantCentralConfiguration.GuidId(r.RequestId) ||
			!HashId(r.ClientId) || !HashId(r.TargetId) ||
			!HashId(r.ServerTargetId) || r.Station < 1 || r.Station > 99 ||
			!HashId(r.KeyFingerprint))
			throw new InvalidDataException("Invalid original QR station request.");
		var w = r.Receiver;
		// With a receiver, both existing ids must be null and every shared field must equal the
		// request's. Without one, both ids must be GUIDs and KeyFingerprint must equal
		// RetainedFingerprint.
		if (w is not null)
		{
			RestaurantQrConfiguration.ValidateRequest(w);
			if (r.ExistingDeviceId is not null || r.ExistingMarketStoreId is not null ||
				w.RequestId != r.RequestId || w.ClientId != r.ClientId ||
				w.TargetId != r.TargetId || w.ServerTargetId != r.ServerTargetId ||
				w.Station != r.Station || w.KeyFingerprint != r.KeyFingerprint)
				throw new InvalidDataException("QR station receiver differs from its original request.");
		}
		else if (!RestaurantCentralConfiguration.GuidId(r.ExistingMarketStoreId) ||
			!RestaurantCentralConfiguration.GuidId(r.ExistingDeviceId) ||
			!string.Equals(r.KeyFingerprint, RetainedFingerprint(r),
				StringComparison.Ordinal))
			throw new InvalidDataException("The retained original QR profile identity is incomplete.");
	}

	public static void Match(RestaurantQrStationRequest r,
		RestaurantQrStationDelivery delivery)
	{
		// The request is checked first, so the delivery is compared only with a well-formed
		// request.
		Validate(r);
		if (delivery is null || delivery.Format != 1) throw new
			InvalidDataException("QR station delivery is unavailable.");
		var i = delivery.Identity;
		RestaurantQrConfiguration.ValidateIdentity(i);
		if (i.RequestId != r.RequestId || i.ClientId != r.ClientId ||
			i.TargetId != r.TargetId || i.ServerTargetId != r.ServerTargetId ||
			i.Station != r.Station || i.KeyFingerprint != r.KeyFingerprint)
			throw new InvalidDataException("QR delivery belongs to another original station.");
		// Retaining forbids a receiver and an envelope and keeps the existing ids. Any other mode
		// must be "sealed" with a receiver and an envelope whose identity equals the delivery's.
		if (delivery.Mode == "retainLocal")
		{
			if (r.Receiver is not null || delivery.Envelope is not null ||
				i.MarketStoreId != r.ExistingMarketStoreId ||
				i.DeviceId != r.ExistingDeviceId)
				throw new InvalidDataException("The active original QR connection must be retained.");
		}
		else if (delivery.Mode != "sealed" || r.Receiver is null ||
			delivery.Envelope is null || delivery.Envelope.Identity != i)
			throw new InvalidDataException("QR station delivery mode is invalid.");
	}
}
