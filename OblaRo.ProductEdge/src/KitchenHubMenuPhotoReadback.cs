/*
 * Checks that a partner's read-back menu matches what was sent, allowing only one difference:
 * photo URLs the partner replaced with its own storage links. A subset comparison is tried first.
 * If it fails, each expected item is paired by index with the remote item, and allowed URL swaps
 * are collected. The remote copy is rewritten back to the source URL and the whole document is
 * compared again. Only then is each swapped photo's hash fetched through the caller's delegate and
 * checked against the hash embedded in the source file name.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OblaRo.ProductEdge;

/// <summary>
/// One hash check for a swapped photo: the expected hash comes from the source file name and the
/// observed hash from the delegate.
/// </summary>
internal sealed record MenuPhotoReadback(
    string ItemId,
    string SourceUrl,
    string RemoteUrl,
    string ExpectedSha256,
    string ObservedSha256,
    DateTimeOffset At);

internal sealed record MenuReadbackResult(bool Matches, IReadOnlyList<MenuPhotoReadback> Photos);

internal static class KitchenHubMenuPhotoReadback
{
    /// <summary>
    /// Subset comparison: extra properties in actual are ignored, but arrays must have equal length
    /// and order. Numbers are compared as decimals, so {"a":1} matches {"a":1.0,"b":2}. Once kinds
    /// are equal, true, false and null need no further check.
    /// </summary>
    internal static bool ExpectedFieldsEqual(JsonElement expected, JsonElement actual) => expected.ValueKind != actual.ValueKind ? false : expected.ValueKind switch
    {
        JsonValueKind.Object => expected.EnumerateObject().All(p => actual.TryGetProperty(p.Name, out var a) && ExpectedFieldsEqual(p.Value, a)),
        JsonValueKind.Array => expected.GetArrayLength() == actual.GetArrayLength()
            && expected.EnumerateArray().Zip(actual.EnumerateArray()).All(pair => ExpectedFieldsEqual(pair.First, pair.Second)),
        JsonValueKind.Number => expected.TryGetDecimal(out var e) && actual.TryGetDecimal(out var a) ? e == a : expected.GetRawText() == actual.GetRawText(),
        JsonValueKind.String => expected.GetString() == actual.GetString(),
        JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null => true,
        _ => false
    };

    internal static async Task<MenuReadbackResult> VerifyAsync(
        JsonElement expected,
        JsonElement actual,
        string photoHost,
        string photoNamespace,
        Func<Uri, CancellationToken, Task<string>> readHash,
        CancellationToken ct)
    {
        if (ExpectedFieldsEqual(expected, actual)) return new(true, Array.Empty<MenuPhotoReadback>());
        if (expected.ValueKind != JsonValueKind.Object || actual.ValueKind != JsonValueKind.Object
            || !expected.TryGetProperty("items", out var expectedItems) || expectedItems.ValueKind != JsonValueKind.Array)
            return new(false, Array.Empty<MenuPhotoReadback>());

        // Parses a mutable copy so the rewrites below never touch the caller's element.
        var remoteNode = JsonNode.Parse(actual.GetRawText());
        if (remoteNode?["items"] is not JsonArray remoteItems || expectedItems.GetArrayLength() != remoteItems.Count)
            return new(false, Array.Empty<MenuPhotoReadback>());

        var urls = new List<(string Id, string Source, Uri Remote, string Hash)>();
        var index = 0;
        foreach (var item in expectedItems.EnumerateArray())
        {
            // Each expected item must be an object and pairs with the remote item at the same
            // index; the lengths were already checked to be equal.
            if (item.ValueKind != JsonValueKind.Object || remoteItems[index++] is not JsonObject remoteItem)
                return new(false, Array.Empty<MenuPhotoReadback>());
            if (!item.TryGetProperty("media_url", out var mediaProperty))
                continue;
            // The node indexer yields null both for a missing key and for JSON null, so
            // ContainsKey makes sure the remote item really holds null.
            if (mediaProperty.ValueKind == JsonValueKind.Null && remoteItem["media_url"] == null && remoteItem.ContainsKey("media_url"))
                continue;
            if (mediaProperty.ValueKind != JsonValueKind.String
                || remoteItem["media_url"] is not JsonValue remoteMedia
                || !remoteMedia.TryGetValue<string>(out var remoteUrl))
                return new(false, Array.Empty<MenuPhotoReadback>());

            var sourceUrl = mediaProperty.GetString()!;
            if (remoteUrl == sourceUrl)
                continue;
            // A swap is accepted only when both sides carry the same string partner_id, which also
            // becomes the proof's item id.
            if (item.TryGetProperty("partner_id", out var partnerProperty) is false
                || partnerProperty.ValueKind != JsonValueKind.String
                || remoteItem["partner_id"] is not JsonValue remotePartner
                || !remotePartner.TryGetValue<string>(out var remotePartnerId)
                || remotePartnerId != partnerProperty.GetString())
                return new(false, Array.Empty<MenuPhotoReadback>());

            // The source must be photoHost/p/photoNamespace/ followed by 64 lowercase hex
            // characters and .jpg or .png. Group 1, the hex, is the expected hash.
            var sourceMatch = Regex.Match(
                sourceUrl,
                "^" + Regex.Escape(photoHost + "/p/" + photoNamespace + "/") + "([a-f0-9]{64})\\.(jpg|png)$");
            // The remote URL must be https on port 443, with no user info or fragment, and its
            // host, path and query must match the fixed patterns.
            if (!sourceMatch.Success || !Uri.TryCreate(remoteUrl, UriKind.Absolute, out var mediaUri)
                || mediaUri.Scheme != Uri.UriSchemeHttps || mediaUri.Host != "www.googleapis.com" || mediaUri.Port != 443
                || mediaUri.UserInfo.Length != 0 || mediaUri.Fragment.Length != 0
                || !Regex.IsMatch(mediaUri.AbsolutePath, "^/download/storage/v1/b/kitchenhub-production-menu-images/o/[a-fA-F0-9-]{36}\\.(jpeg|jpg|png)$")
                || !Regex.IsMatch(mediaUri.Query, "^\\?generation=[0-9]{1,25}&alt=media$"))
                return new(false, Array.Empty<MenuPhotoReadback>());

            urls.Add((partnerProperty.GetString()!, sourceUrl, mediaUri, sourceMatch.Groups[1].Value));
            // Restoring the source URL makes the final comparison ignore this accepted swap while
            // still catching any other field difference.
            remoteItem["media_url"] = sourceUrl;
        }

        if (!ExpectedFieldsEqual(expected, JsonSerializer.SerializeToElement(remoteNode)))
            return new(false, Array.Empty<MenuPhotoReadback>());

        var proofs = new List<MenuPhotoReadback>();
        foreach (var (id, source, remote, hash) in urls)
        {
            var observed = await readHash(remote, ct);
            proofs.Add(new(id, source, remote.AbsoluteUri, hash, observed, DateTimeOffset.UtcNow));
            // Ordinal comparison, so the observed hash must be lowercase hex. Reading stops at the
            // first mismatch and returns the proofs gathered so far.
            if (!string.Equals(hash, observed, StringComparison.Ordinal)) return new(false, proofs);
        }
        return new(true, proofs);
    }
}
