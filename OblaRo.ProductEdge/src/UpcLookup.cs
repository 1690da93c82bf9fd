/*
 * Defines the request and result shapes for UPC product lookups and keeps a per-organization,
 * per-store provider API key. The key is encrypted with ASP.NET Core Data Protection before it
 * reaches the credential storage. A managed provider gateway, when present and accessible, decides
 * whether lookups are configured. Reading the key goes only through local storage, and a missing
 * or unreadable key becomes an InvalidOperationException that tells the user to set it up again.
 */
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
namespace OblaRo.ProductEdge;

public sealed record UpcLookupRequest(
    string Upc,
    string? Description = null
);

public sealed record UpcProduct(
    string Title,
    string Brand,
    string Description,
    string Size,
    string Upc,
    string[] Images
)
{
    public string[] Sources { get; init; } = Array.Empty<string>();
    public string LocalImage { get; init; } = "";
    public bool Generated { get; init; }
    public string? Warning { get; init; }
}

public sealed record UpcKeyRequest(string ApiKey);

public sealed record UpcPhotoRequest(string Ticket);

public sealed class UpcItemDbKeys
{
    private readonly Microsoft.AspNetCore.DataProtection.IDataProtector protector;
    private readonly IUpcCredentialStorage storage;
    private readonly ManagedProviderGateway? managed;

    public UpcItemDbKeys(
        IDataProtectionProvider provider,
        IUpcCredentialStorage storage,
        ManagedProviderGateway? managed = null)
    {
        this.storage = storage;
        this.managed = managed;
        // The purpose string isolates these payloads, so data protected under any other purpose
        // cannot be unprotected here. Changing the string would make every stored key fail in
        // ReadAsync.
        protector = provider.CreateProtector("OblaRo.UPCitemDB.v1");
    }

    public async Task<bool> ConfiguredAsync(
        string org,
        string store,
        CancellationToken ct
    )
    {
        // The gateway answers only when it reports access; otherwise any non-blank stored value
        // counts as configured.
        if (managed is not null && await managed.HasAccessAsync(ct))
            return await managed.ConfiguredAsync("upcitemdb", ct);
        return !string.IsNullOrWhiteSpace(
            await storage.ReadAsync(org, store, ct)
        );
    }

    public async Task SaveAsync(
        string org,
        string store,
        string key,
        CancellationToken ct
    )
    {
        // A null key becomes empty and surrounding spaces are removed. The result must be 8–512
        // characters with no control characters, so a 7-character key is rejected before anything
        // is stored.
        key = (key ?? "").Trim();
        if (key.Length is < 8 or > 512 ||
            key.Any(char.IsControl))
            throw new InvalidOperationException(
                "Enter a valid UPCitemDB API key."
            );
        // Only the protected form of the key is handed to storage.
        await storage.SaveAsync(
            org, store, protector.Protect(key), ct
        );
    }

    public async Task<string> ReadAsync(
        string org,
        string store,
        CancellationToken ct
    )
    {
        var protectedKey =
            await storage.ReadAsync(org, store, ct);
        if (string.IsNullOrWhiteSpace(protectedKey))
            throw new InvalidOperationException(
                "Configure UPCitemDB in Store Setup first."
            );
        try
        {
            // Unprotect throws CryptographicException when the stored value was protected with
            // different data-protection keys or has been altered. That case is turned into a
            // message asking for the key to be saved again.
            return protector.Unprotect(protectedKey);
        }
        catch (CryptographicException)
        {
            throw new InvalidOperationException(
                "UPCitemDB key cannot be opened on this server. Save it again in Store Setup."
            );
        }
    }
}
