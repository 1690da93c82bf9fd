/*
 * Mirrors a source directory tree into a destination, touching only files whose content differs.
 * Calling Preflight before Copy lets a locked file abort the run before any file is replaced. Copy
 * then overwrites each differing file and rechecks it by hash.
 */
using System.Security.Cryptography;

namespace OblaRo.ProductEdge.Setup;

internal static class ApplicationFiles
{
    internal static bool Same(string source, string destination)
    {
        if (!File.Exists(destination)) return false;
        using var left = File.OpenRead(source);
        using var right = File.OpenRead(destination);
        // Different lengths short-circuit the check, so only equal-size files are hashed and
        // compared by SHA-256 digest.
        return left.Length == right.Length && SHA256.HashData(left).SequenceEqual(SHA256.HashData(right));
    }

    internal static void Preflight(string source, string destination)
    {
        foreach (var input in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var output = Path.Combine(destination, Path.GetRelativePath(source, input));
            if (!File.Exists(output) || Same(input, output)) continue;
            // An exclusive read-write open throws IOException while another process holds the
            // file. Missing or identical outputs are skipped because they cannot conflict.
            try { using var _ = new FileStream(output, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) { throw new IOException("The application file is in use: " + output + ". No application files have been replaced. Close the program using it and retry.", ex); }
        }
    }

    internal static void Copy(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var input in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var output = Path.Combine(destination, Path.GetRelativePath(source, input));
            if (Same(input, output)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            File.Copy(input, output, true);
            // Hashing again after the copy makes an incomplete or altered write throw.
            if (!Same(input, output)) throw new IOException("Application file verification failed: " + output);
        }
    }
}
