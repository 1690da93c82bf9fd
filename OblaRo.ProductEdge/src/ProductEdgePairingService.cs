/*
 * Issues short-lived pairing codes and lets each be redeemed once, keeping pending challenges in a
 * thread-safe in-memory dictionary keyed by pairing id. Create stores only a SHA-256 hash of each
 * code and hands the plaintext back once. BeginRedeem checks expiry, code, organization, store and
 * the replacement flag, then marks the challenge as redeeming so a second attempt fails. The
 * caller then calls Complete to drop the challenge on success, or Release to let it be redeemed
 * again.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace OblaRo.ProductEdge;

public sealed class ProductEdgePairingService
{
    /// <summary>
    /// Values are immutable records, so a change means swapping in a new record with TryUpdate.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProductEdgePairingChallenge> _challenges = new(StringComparer.Ordinal);

    internal ProductEdgePairingChallenge Create(ProductEdgeLocalStoreIdentity identity, ProductEdgeCloudLinkPairingRequest request)
    {
        PurgeExpired();
        // The code is "PE-" followed by 16 uppercase hex characters made from 8 random bytes.
        var code = "PE-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        var challenge = new ProductEdgePairingChallenge(
            Guid.NewGuid().ToString(),
            Hash(code),
            DateTimeOffset.UtcNow.AddMinutes(5),
            identity,
            request.OrganizationId,
            request.StoreId,
            request.RemoteStoreName.Trim(),
            request.RemoteStoreCode.Trim(),
            request.ReplaceExisting);
        // The stored copy keeps the hash, while the returned copy carries the plaintext code in
        // CodeHash for the caller to show once.
        return _challenges.TryAdd(challenge.PairingId, challenge)
            ? challenge with { CodeHash = code }
            : throw new InvalidOperationException("Product Edge could not create a pairing code.");
    }

    internal ProductEdgePairingChallenge BeginRedeem(ProductEdgeCloudLinkConfirmationRequest request)
    {
        if (!_challenges.TryGetValue(request.PairingId, out var challenge))
        {
            throw new InvalidOperationException("The pairing code is invalid or was already used.");
        }
        if (challenge.ExpiresUtc <= DateTimeOffset.UtcNow)
        {
            _challenges.TryRemove(challenge.PairingId, out _);
            throw new InvalidOperationException("The pairing code expired. Create a new one.");
        }
        // The submitted code is hashed and compared in fixed time; both sides are 64-character
        // SHA-256 hex strings, so each decodes to 32 bytes.
        if (challenge.Redeeming || !FixedEquals(challenge.CodeHash, Hash(request.PairingCode)))
        {
            throw new InvalidOperationException("The pairing code is invalid or was already used.");
        }
        if (!string.Equals(challenge.OrganizationId, request.OrganizationId, StringComparison.Ordinal)
            || !string.Equals(challenge.StoreId, request.StoreId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The selected remote store does not match this pairing code.");
        }
        if (challenge.ReplaceExisting != request.ReplaceExisting)
        {
            throw new InvalidOperationException("The replacement confirmation does not match this pairing code.");
        }
        var redeeming = challenge with { Redeeming = true };
        // TryUpdate succeeds only if the stored record still equals the one read, so when two
        // redeems race only one of them wins.
        return _challenges.TryUpdate(challenge.PairingId, redeeming, challenge)
            ? redeeming
            : throw new InvalidOperationException("The pairing code is already being redeemed.");
    }

    internal void Complete(string pairingId) => _challenges.TryRemove(pairingId, out _);

    internal void Release(string pairingId)
    {
        // Expired challenges are left in place here and are removed later by BeginRedeem or by the
        // purge in the next Create.
        if (_challenges.TryGetValue(pairingId, out var challenge) && challenge.ExpiresUtc > DateTimeOffset.UtcNow)
        {
            _challenges.TryUpdate(pairingId, challenge with { Redeeming = false }, challenge);
        }
    }

    private void PurgeExpired()
    {
        foreach (var challenge in _challenges.Values.Where(value => value.ExpiresUtc <= DateTimeOffset.UtcNow))
        {
            _challenges.TryRemove(challenge.PairingId, out _);
        }
    }

    private static string Hash(string value)
    {
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }

    private static bool FixedEquals(string left, string right)
    {
        var leftBytes = Convert.FromHexString(left);
        var rightBytes = Convert.FromHexString(right);
        return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }
}
