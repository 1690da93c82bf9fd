/*
 * Reads a PELRAVEL.DAT configuration file, decodes it to text and returns the recognized tags in a
 * case-insensitive dictionary, together with a SHA-256 hash of the raw bytes. ParseAsync checks
 * the file name and size, then reads the bytes. Decode chooses an encoding from a byte-order mark,
 * or else tries strict UTF-8 and falls back to Latin-1. ParseTags scans the text twice, once for
 * XML-style tags and once for key/value lines. Both passes send every match through Add, which
 * filters, normalizes and conflict-checks the pair before storing it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace OblaRo.ProductEdge;

public sealed partial class LegacyPelravelDatParser
{
    /// <summary>
    /// This is 1,048,576 bytes; empty files and anything larger are rejected before the file is
    /// opened.
    /// </summary>
    private const int MaximumBytes = 1024 * 1024;

    public async Task<LegacyPelravelConfiguration> ParseAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        string fullPath = Path.GetFullPath(path);
        var file = new FileInfo(fullPath);
        if (!file.Exists)
        {
            throw new InvalidOperationException("PELRAVEL.DAT was not found.");
        }

        if (!string.Equals(file.Name, "PELRAVEL.DAT", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The selected configuration file must be PELRAVEL.DAT.");
        }

        long length = file.Length;
        if (length <= 0 || length > MaximumBytes)
        {
            throw new InvalidOperationException("PELRAVEL.DAT has an unsupported size.");
        }

        byte[] bytes;
        // Sharing ReadWrite and Delete lets the read succeed while another process still holds the
        // file open.
        await using (var stream = new FileStream(
                         fullPath,
                         FileMode.Open,
                         FileAccess.Read,
                         FileShare.ReadWrite | FileShare.Delete,
                         bufferSize: 64 * 1024,
                         options: FileOptions.Asynchronous | FileOptions.SequentialScan))
        {
            // The buffer is sized from the open stream, not the earlier FileInfo length; the
            // checked cast throws instead of truncating, and ReadExactlyAsync throws if fewer
            // bytes arrive.
            bytes = new byte[checked((int)stream.Length)];
            await stream.ReadExactlyAsync(bytes, cancellationToken);
        }

        string text = Decode(bytes);
        IReadOnlyDictionary<string, string> values = ParseTags(text);
        // The hash covers the raw bytes, including any byte-order mark, as 64 lowercase hex
        // characters.
        string sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        return new LegacyPelravelConfiguration(fullPath, sha256, values);
    }

    private static string Decode(byte[] bytes)
    {
        // Checked in UTF-8, UTF-16 little-endian, UTF-16 big-endian order; the mark is stripped
        // before decoding.
        if (bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble))
        {
            return Encoding.UTF8.GetString(bytes.AsSpan(Encoding.UTF8.Preamble.Length));
        }

        if (bytes.AsSpan().StartsWith(Encoding.Unicode.Preamble))
        {
            return Encoding.Unicode.GetString(bytes.AsSpan(Encoding.Unicode.Preamble.Length));
        }

        if (bytes.AsSpan().StartsWith(Encoding.BigEndianUnicode.Preamble))
        {
            return Encoding.BigEndianUnicode.GetString(
                bytes.AsSpan(Encoding.BigEndianUnicode.Preamble.Length));
        }

        // Without a mark, many zero bytes point to binary data or mark-less UTF-16: a 300-byte
        // file with 101 zeros exceeds 300 / 3 = 100 and is rejected.
        int zeroBytes = bytes.Count(value => value == 0);
        if (zeroBytes > bytes.Length / 3)
        {
            throw new InvalidOperationException("PELRAVEL.DAT is not a supported text configuration file.");
        }

        var strictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        try
        {
            return strictUtf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps every byte to a character, so this fallback cannot fail.
            return Encoding.Latin1.GetString(bytes);
        }
    }

    private static IReadOnlyDictionary<string, string> ParseTags(string text)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Turning NUL characters into line breaks lets NUL-separated entries be split apart by the
        // line pass.
        text = text.Replace('\0', '\n');

        // Singleline lets a tag's value span several lines; \k<key> requires the closing tag to
        // repeat the opening name.
        foreach (Match match in XmlTagPattern().Matches(text))
        {
            Add(values, match.Groups["key"].Value, match.Groups["value"].Value);
        }

        // Both passes feed the same dictionary, so a tag found twice with different values throws
        // in Add.
        foreach (string rawLine in text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n'))
        {
            string line = rawLine.Trim();
            if (line.Length == 0 ||
                line.StartsWith('#') ||
                line.StartsWith(';') ||
                line.StartsWith("//", StringComparison.Ordinal))
            {
                continue;
            }

            Match match = LinePattern().Match(line);
            if (match.Success)
            {
                Add(values, match.Groups["key"].Value, match.Groups["value"].Value);
            }
        }

        // The returned dictionary holds eight asterisks instead of the token itself.
        if (values.ContainsKey("PRODUCTEDGETOKEN"))
        {
            values["PRODUCTEDGETOKEN"] = "********";
        }

        return values;
    }

    private static void Add(IDictionary<string, string> values, string rawKey, string rawValue)
    {
        // Unknown keys are dropped silently rather than rejected.
        string key = rawKey.Trim().ToUpperInvariant();
        if (!LegacyFirebirdConstants.SupportedPelravelTags.Contains(key))
        {
            return;
        }

        // Surrounding quotes are removed, so '  "abc"  ' becomes abc; values left empty are
        // skipped and never stored.
        string value = rawValue.Trim().Trim('"', '\'').Trim();
        if (value.Length == 0)
        {
            return;
        }

        if (value.Length > 2048)
        {
            throw new InvalidOperationException("PELRAVEL.DAT tag " + key + " is too long.");
        }

        // Repeats that differ only in case, such as DB=abc and <DB>ABC</DB>, are accepted, and the
        // later spelling is stored.
        if (values.TryGetValue(key, out string? previous) &&
            !string.Equals(previous, value, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("PELRAVEL.DAT contains conflicting values for " + key + ".");
        }

        // The token is kept while tags are read so repeats compare against it, and is masked afterwards.
        values[key] = value;
    }

    [GeneratedRegex(
        @"<\s*(?<key>PRODUCTEDGETOKEN|SOCKETSERVER|DBSALE|LOGSERVER|STATION|STATUS|IPSERVER|RDBSALE|IDPARTNET|DB|RDB)\s*>(?<value>.*?)<\s*/\s*\k<key>\s*>",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex XmlTagPattern();

    /// <summary>
    /// This matches KEY=value, KEY: value or KEY value only at the start of a trimmed line, and the
    /// lazy value leaves out trailing whitespace.
    /// </summary>
    [GeneratedRegex(
        @"^(?<key>PRODUCTEDGETOKEN|SOCKETSERVER|DBSALE|LOGSERVER|STATION|STATUS|IPSERVER|RDBSALE|IDPARTNET|DB|RDB)(?:\s*(?:=|:)\s*|\s+)(?<value>.+?)\s*$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LinePattern();
}
