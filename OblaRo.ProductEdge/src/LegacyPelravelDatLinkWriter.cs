/*
 * Inserts or updates a linking token in a PELRAVEL.DAT file found through the path resolver,
 * keeping the file's text encoding and byte-order mark. WriteAsync lets one write run at a time
 * per instance. It reads and hashes the original file, then replaces an XML-style or key=value
 * token entry or appends a new one. It writes the result to a temporary file, checks that the
 * original is unchanged, writes and verifies a backup, moves the temporary file over the original,
 * and re-reads it to confirm the token. A failure after that move makes it restore the backup.
 * Every file read is capped at one mebibyte.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace OblaRo.ProductEdge;

/// <summary>
/// Returned by WriteAsync; the checksums and TokenHash are lowercase hex SHA-256, and Added is true
/// when no token entry existed and one was appended.
/// </summary>
public sealed record LegacyPelravelTokenWriteResult(
    string PelravelDatPath,
    string BackupPath,
    string OriginalChecksum,
    string UpdatedChecksum,
    string TokenHash,
    bool Added);

public class LegacyPelravelDatLinkWriter
{
    /// <summary>
    /// The lazy value group makes each open/close pair match separately, and Singleline lets the
    /// value span lines; for example "&lt;ProductEdgeToken&gt; abc &lt;/ProductEdgeToken&gt;"
    /// captures " abc ".
    /// </summary>
    private static readonly Regex XmlToken = new("(?<prefix><\\s*PRODUCTEDGETOKEN\\s*>)(?<value>.*?)(?<suffix><\\s*/\\s*PRODUCTEDGETOKEN\\s*>)", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    /// <summary>
    /// In multiline mode $ matches before "\n", so on CRLF lines the value stops before "\r" and
    /// the suffix group captures it; replacement therefore keeps the line ending.
    /// </summary>
    private static readonly Regex LineToken = new("(?im)^(?<prefix>\\s*PRODUCTEDGETOKEN\\s*(?:=|:)\\s*)(?<value>[^\\r\\n]*)(?<suffix>\\s*)$", RegexOptions.CultureInvariant);
    /// <summary>
    /// 1,048,576 bytes; applies to files read from disk and to the encoded output.
    /// </summary>
    private const int MaximumBytes = 1024 * 1024;
    private readonly LegacyFirebirdPathResolver _resolver;
    /// <summary>
    /// Serializes WriteAsync calls on this instance only; the read and restore methods do not take
    /// it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public LegacyPelravelDatLinkWriter(LegacyFirebirdPathResolver resolver) => _resolver = resolver;

    public async Task<LegacyPelravelTokenWriteResult> WriteAsync(string databasePath, string token, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length < 32) throw new InvalidOperationException("Product Edge generated an invalid linking token.");
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var discovery = await _resolver.DiscoverAsync(databasePath, cancellationToken);
            var path = discovery.PelravelDatPath ?? throw new InvalidOperationException("PELRAVEL.DAT was not detected for the selected DATABLANK.FDB.");
            var file = new FileInfo(path);
            if ((file.Attributes & FileAttributes.ReadOnly) != 0) throw new InvalidOperationException("PELRAVEL.DAT is read-only. Correct its permissions and retry.");
            var original = await ReadBytesAsync(path, cancellationToken);
            var originalHash = Hash(original);
            var document = Decode(original);
            // Added is true only when neither token form is present, which is exactly when
            // AppendToken is used below.
            var added = !XmlToken.IsMatch(document.Text) && !LineToken.IsMatch(document.Text);
            // The XML form wins over the line form, and Replace rewrites every match, so several
            // entries all receive the new token.
            var updated = XmlToken.IsMatch(document.Text) ? XmlToken.Replace(document.Text, match => match.Groups["prefix"].Value + token + match.Groups["suffix"].Value) : LineToken.IsMatch(document.Text) ? LineToken.Replace(document.Text, match => match.Groups["prefix"].Value + token + match.Groups["suffix"].Value) : AppendToken(document.Text, token);
            var bytes = document.Encode(updated);
            if (bytes.Length <= 0 || bytes.Length > MaximumBytes) throw new InvalidOperationException("The updated PELRAVEL.DAT has an unsupported size.");
            var directory = Path.GetDirectoryName(path)!;
            // A UTC millisecond timestamp plus a GUID keeps temporary and backup names unique; the
            // backup prefix is what RestoreAsync later requires.
            var stamp = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}";
            // The temporary file sits beside the target with a leading dot so the later move stays
            // within one directory.
            var temporary = Path.Combine(directory, "." + Path.GetFileName(path) + ".product-edge-" + stamp + ".tmp");
            var backup = Path.Combine(directory, Path.GetFileName(path) + ".product-edge-backup-" + stamp + ".bak");
            var replaced = false;
            try
            {
                await WriteBytesAsync(temporary, bytes, cancellationToken);
                // Re-reading and comparing hashes rejects the write if another program changed the
                // file since the first read.
                var current = await ReadBytesAsync(path, cancellationToken);
                if (!string.Equals(originalHash, Hash(current), StringComparison.Ordinal)) throw new InvalidOperationException("PELRAVEL.DAT changed while the link was being prepared. Retry without another editor open.");
                // The backup is written and verified before the move, so a restore source exists
                // before the original is replaced.
                await WriteBytesAsync(backup, original, cancellationToken);
                var backupBytes = await ReadBytesAsync(backup, cancellationToken);
                if (!string.Equals(originalHash, Hash(backupBytes), StringComparison.Ordinal)) throw new IOException("The PELRAVEL.DAT recovery backup could not be verified.");
                File.Move(temporary, path, true);
                replaced = true;
                // Runs after the replacement and before verification; an exception from an
                // override triggers the restore below.
                await AfterReplaceAsync(path, cancellationToken);
                var verify = await ReadBytesAsync(path, cancellationToken);
                // ExtractRawToken trims whitespace and quotes, then the result must equal the
                // token exactly.
                if (!string.Equals(ExtractRawToken(Decode(verify).Text), token, StringComparison.Ordinal)) throw new IOException("PELRAVEL.DAT token verification failed.");
                // Only a SHA-256 hash of the token's UTF-8 bytes is returned, not the token
                // itself.
                return new LegacyPelravelTokenWriteResult(path, backup, originalHash, Hash(verify), Hash(Encoding.UTF8.GetBytes(token)), added);
            }
            catch
            {
                // If the failure happened before the replacing move, the original file was
                // never replaced, so there is nothing to restore.
                if (replaced) await RestoreAsync(path, backup, CancellationToken.None);
                // The restore uses CancellationToken.None so a cancelled write still rolls back;
                // the caught exception is then rethrown.
                throw;
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns null when the resolver reports no PELRAVEL.DAT for the database.
    /// </summary>
    public async Task<string?> ReadTokenAsync(string databasePath, CancellationToken cancellationToken = default)
    {
        var discovery = await _resolver.DiscoverAsync(databasePath, cancellationToken);
        return discovery.PelravelDatPath is null ? null : await ReadTokenFromPelravelDatAsync(discovery.PelravelDatPath, cancellationToken);
    }

    public async Task<string?> ReadTokenFromPelravelDatAsync(string pelravelDatPath, CancellationToken cancellationToken = default)
    {
        // Trims whitespace and surrounding double quotes, and refuses any other file name; a
        // missing file gives null, while an empty file throws in ReadBytesAsync.
        var path = Path.GetFullPath(pelravelDatPath.Trim().Trim('"'));
        if (!string.Equals(Path.GetFileName(path), "PELRAVEL.DAT", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The Product Edge link must be read from PELRAVEL.DAT.");
        if (!File.Exists(path)) return null;
        var bytes = await ReadBytesAsync(path, cancellationToken);
        return ExtractRawToken(Decode(bytes).Text);
    }

    /// <summary>
    /// The backup must be in the same directory and named with the prefix WriteAsync uses, compared
    /// case-insensitively; bytes go through a temporary file and move, then the result is checked
    /// by hash. The backup is left in place.
    /// </summary>
    public async Task RestoreAsync(string path, string backupPath, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        var backup = Path.GetFullPath(backupPath);
        if (!string.Equals(Path.GetDirectoryName(fullPath), Path.GetDirectoryName(backup), StringComparison.OrdinalIgnoreCase) ||
            !Path.GetFileName(backup).StartsWith(Path.GetFileName(fullPath) + ".product-edge-backup-", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("The PELRAVEL.DAT recovery backup is not valid.");
        var bytes = await ReadBytesAsync(backup, cancellationToken);
        var temporary = Path.Combine(Path.GetDirectoryName(fullPath)!, "." + Path.GetFileName(fullPath) + ".restore-" + Guid.NewGuid().ToString("N") + ".tmp");
        await WriteBytesAsync(temporary, bytes, cancellationToken);
        File.Move(temporary, fullPath, true);
        var expected = Hash(bytes);
        var restored = await ReadBytesAsync(fullPath, cancellationToken);
        if (!string.Equals(expected, Hash(restored), StringComparison.Ordinal)) throw new IOException("PELRAVEL.DAT recovery verification failed.");
    }

    /// <summary>
    /// Hook for subclasses; the default does nothing.
    /// </summary>
    protected virtual Task AfterReplaceAsync(string path, CancellationToken cancellationToken) => Task.CompletedTask;
    /// <summary>
    /// Uses CRLF if the text contains any CRLF, otherwise LF, and adds a separator only when the
    /// text doesn't already end with a line break; for example "A=1" becomes
    /// "A=1\nPRODUCTEDGETOKEN=abc\n".
    /// </summary>
    private static string AppendToken(string text, string token) { var newLine = text.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : "\n"; return text + (text.Length > 0 && !text.EndsWith('\n') && !text.EndsWith('\r') ? newLine : "") + "PRODUCTEDGETOKEN=" + token + newLine; }
    /// <summary>
    /// Takes only the first match, preferring the XML form, and strips all leading and trailing
    /// whitespace and quote characters; returns null if neither form is present.
    /// </summary>
    private static string? ExtractRawToken(string text) { var xml = XmlToken.Match(text); if (xml.Success) return xml.Groups["value"].Value.Trim().Trim('"', '\''); var line = LineToken.Match(text); return line.Success ? line.Groups["value"].Value.Trim().Trim('"', '\'') : null; }
    /// <summary>
    /// Checks byte-order marks in the order UTF-8, UTF-16 LE, UTF-16 BE. Without one it tries
    /// strict UTF-8 and falls back to Latin-1, which decodes any byte sequence.
    /// </summary>
    private static TextDocument Decode(byte[] bytes) { if (bytes.Length > MaximumBytes) throw new InvalidOperationException("PELRAVEL.DAT has an unsupported size."); if (bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble)) return WithEncoding(bytes, 3, new UTF8Encoding(true)); if (bytes.AsSpan().StartsWith(Encoding.Unicode.Preamble)) return WithEncoding(bytes, 2, new UnicodeEncoding(false, true)); if (bytes.AsSpan().StartsWith(Encoding.BigEndianUnicode.Preamble)) return WithEncoding(bytes, 2, new UnicodeEncoding(true, true)); try { return WithEncoding(bytes, 0, new UTF8Encoding(false, true)); } catch (DecoderFallbackException) { return WithEncoding(bytes, 0, Encoding.Latin1); } }
    /// <summary>
    /// The Encode closure adds the preamble back only when the source had one, so a file without a
    /// BOM stays without one.
    /// </summary>
    private static TextDocument WithEncoding(byte[] bytes, int preambleLength, Encoding encoding) { var text = encoding.GetString(bytes, preambleLength, bytes.Length - preambleLength); return new TextDocument(text, value => { var payload = encoding.GetBytes(value); var preamble = preambleLength == 0 ? Array.Empty<byte>() : encoding.GetPreamble(); return [.. preamble, .. payload]; }); }
    /// <summary>
    /// Rejects empty files and files over MaximumBytes. FileShare.Read lets others read but not
    /// write during the read.
    /// </summary>
    private static async Task<byte[]> ReadBytesAsync(string path, CancellationToken cancellationToken) { await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan); if (stream.Length <= 0 || stream.Length > MaximumBytes) throw new InvalidOperationException("PELRAVEL.DAT has an unsupported size."); var bytes = new byte[checked((int)stream.Length)]; await stream.ReadExactlyAsync(bytes, cancellationToken); return bytes; }
    /// <summary>
    /// CreateNew throws if the path already exists; WriteThrough and the flush push the bytes out
    /// before the caller moves or re-reads the file.
    /// </summary>
    private static async Task WriteBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken) { await using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous | FileOptions.WriteThrough); await stream.WriteAsync(bytes, cancellationToken); await stream.FlushAsync(cancellationToken); }
    /// <summary>
    /// Produces 64 lowercase hex characters, compared ordinally throughout.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    /// <summary>
    /// Pairs the decoded text with a function that re-encodes text in the file's original encoding.
    /// </summary>
    private sealed record TextDocument(string Text, Func<string, byte[]> Encode);
}
