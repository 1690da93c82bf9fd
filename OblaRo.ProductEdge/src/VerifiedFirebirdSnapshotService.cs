using System.Security.Cryptography;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// A private copy of a local Firebird file whose SHA-256 matched the source before and after the
/// copy. Disposing it deletes the copy's folder.
/// </summary>
public sealed record VerifiedFirebirdSnapshot(string Path, string Checksum) : IAsyncDisposable
{
    public ValueTask DisposeAsync()
    {
        try { Directory.Delete(System.IO.Path.GetDirectoryName(Path)!, true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Copies a local database file so it can be read without attaching the live file. Returns null
/// when the file cannot be copied (for example while the engine holds it exclusively) or changed
/// during the copy; the caller then reads the source through the server.
/// </summary>
public sealed class VerifiedFirebirdSnapshotService(IOptions<EdgeOptions> options)
{
    private readonly string _root = Path.Combine(options.Value.DataDirectory, "firebird-snapshots");

    public async Task<VerifiedFirebirdSnapshot?> CreateAsync(string database, string fileName, CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(_root, Guid.NewGuid().ToString("N"));
        var snapshot = new VerifiedFirebirdSnapshot(Path.Combine(folder, Path.GetFileName(fileName)), "");
        try
        {
            Directory.CreateDirectory(folder);
            var before = await HashAsync(database, cancellationToken);
            await using (var source = new FileStream(database, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, true))
            await using (var target = new FileStream(snapshot.Path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                await source.CopyToAsync(target, cancellationToken);
            var copied = await HashAsync(snapshot.Path, cancellationToken);
            var after = await HashAsync(database, cancellationToken);
            if (before == copied && copied == after) return snapshot = snapshot with { Checksum = copied };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            if (snapshot.Checksum.Length == 0) await snapshot.DisposeAsync();
        }
        return null;
    }

    private static async Task<string> HashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken));
    }
}
