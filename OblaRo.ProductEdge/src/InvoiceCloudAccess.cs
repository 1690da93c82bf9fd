/*
 * Creates and keeps a random invoice cloud access key, encrypted with ASP.NET Core Data Protection
 * in a file under the data directory. ProvisionAsync returns only the key's SHA-256 hex digest,
 * while ReadAsync decrypts and returns the key itself.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed record InvoiceCloudAccessStatus(bool Ready, string AccessMode);

public sealed class InvoiceAiKeyStore
{
    private readonly IDataProtector protector;
    private readonly string path;

    public InvoiceAiKeyStore(IDataProtectionProvider provider, IOptions<EdgeOptions> options)
    {
        protector = provider.CreateProtector("OblaRo.ProductEdge.InvoiceCloud.v1");
        path = Path.Combine(options.Value.DataDirectory, "protected", "invoice-cloud.key");
    }

    public async Task<string?> ProvisionAsync(CancellationToken ct = default)
    {
        var current = await ReadAsync(ct);
        // An existing key is kept, so repeated calls return the same digest.
        if (current is not null) return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(current))).ToLowerInvariant();
        // 32 random bytes become a 64-character lowercase hex key.
        var key = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing a uniquely named temporary file and then moving it keeps partial writes out of
        // the key file. File.Move throws if a key file appeared meanwhile.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, protector.Protect(key), ct);
            File.Move(temporary, path);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
    }

    public async Task<string?> ReadAsync(CancellationToken ct = default)
    {
        if (!File.Exists(path)) return null;
        // A CryptographicException from Unprotect is rethrown as an InvalidOperationException with
        // a message for the user.
        try { return protector.Unprotect(await File.ReadAllTextAsync(path, ct)); }
        catch (CryptographicException) { throw new InvalidOperationException("Invoice cloud access cannot be opened on this computer. Contact your administrator."); }
    }
}
