using System.Security.Cryptography;

namespace OblaRo.ProductEdge;

/// <summary>Single-use, browser-authorized clipboard image exchange with a 5 MB binary ceiling.</summary>
public sealed class ClipboardImageTransfer
{
    /// <summary>
    /// The cap is 5,242,880 bytes (5 × 1024 × 1024), checked against the decoded binary before the
    /// lock is taken.
    /// </summary>
    public const int MaxBytes = 5 * 1024 * 1024;
    private readonly Dictionary<string, Transfer> transfers = [];
    private readonly object gate = new();
    /// <summary>Derives an owner digest without retaining the raw authorization.</summary>
    public static string Owner(string authorization, string organization, string store) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{authorization}\n{organization}\n{store}")));
    /// <summary>Creates a single unpredictable handle after pruning expired requests and replacing the owner's earlier ones.</summary>
    public string Create(string owner)
    {
        lock (gate)
        {
            Prune();
            // Only one pending request per owner survives, so a repeated Create invalidates any
            // handle the browser still holds.
            foreach (string old in transfers.Where(x => x.Value.Owner == owner).Select(x => x.Key).ToArray()) transfers.Remove(old);
            // The limit of 16 is checked after pruning and after removing this owner's requests,
            // so a single owner cannot fill the table alone.
            if (transfers.Count >= 16) throw new InvalidOperationException("Too many pending image requests. Try again shortly.");
            // The 32 random bytes become a 64-character lowercase hex handle.
            string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            transfers.Add(id, new(owner, DateTimeOffset.UtcNow.AddMinutes(2), null));
            return id;
        }
    }
    /// <summary>Reports whether a request is still waiting for its image.</summary>
    public bool Pending(string id)
    {
        lock (gate) { Prune(); return transfers.TryGetValue(id, out var t) && t.Image is null; }
    }
    /// <summary>Accepts one hard-capped PNG for a pending request.</summary>
    public bool Supply(string id, byte[] image)
    {
        // An image shorter than 8 bytes is rejected before the slice, because AsSpan(0, 8) would
        // throw on it.
        if (image.Length is > MaxBytes or < 8 || !image.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
        {
            return false;
        }
        lock (gate)
        {
            Prune();
            // A second Supply for the same handle fails, so the first image is never replaced.
            if (!transfers.TryGetValue(id, out var t) || t.Image is not null) return false;
            transfers[id] = t with { Image = image };
            return true;
        }
    }
    /// <summary>Consumes one supplied request, returning the same owner-mismatch result as an unknown handle.</summary>
    public (bool Found, byte[]? Image) Take(string id, string owner)
    {
        lock (gate)
        {
            Prune();
            // A wrong owner and an unknown handle give the same result, so a caller cannot learn
            // that another owner's handle exists.
            if (!transfers.TryGetValue(id, out var t) || t.Owner != owner) return (false, null);
            // A request with no image yet stays in place and returns (true, null), so the caller
            // can poll again until it expires.
            if (t.Image is not null) transfers.Remove(id);
            return (true, t.Image);
        }
    }
    /// <summary>
    /// Cancel skips pruning, and a wrong owner is silently ignored.
    /// </summary>
    public void Cancel(string id, string owner)
    {
        lock (gate) if (transfers.TryGetValue(id, out var t) && t.Owner == owner) transfers.Remove(id);
    }
    private void Prune()
    {
        foreach (string id in transfers.Where(x => x.Value.Expires <= DateTimeOffset.UtcNow).Select(x => x.Key).ToArray()) transfers.Remove(id);
    }
    private sealed record Transfer(string Owner, DateTimeOffset Expires, byte[]? Image);
}
