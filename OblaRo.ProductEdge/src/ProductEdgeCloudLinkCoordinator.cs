/*
 * Links this station's local Firebird installation to a remote organization and store in two
 * steps. BeginAsync validates the chosen remote store, derives the local identity from the node
 * configuration, the database file and its PELRAVEL.DAT, checks existing links on both sides and
 * asks the pairing service for a code. ConfirmAsync redeems that code, re-derives the identity,
 * writes a fresh device token into PELRAVEL.DAT, stores the link and updates the node
 * configuration, restoring the file from its backup if a later step fails. The remaining public
 * methods locate PELRAVEL.DAT and load its token into EdgeOptions.DeviceToken.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Drives pairing: detects this station's identity, issues a confirmation code, then writes the
/// token to PELRAVEL.DAT and records the link.
/// </summary>
public sealed class ProductEdgeCloudLinkCoordinator
{
    private readonly LegacyFirebirdPathResolver resolver;
    private readonly LegacyPelravelDatLinkWriter writer;
    private readonly ProductEdgeCloudLinkRepository repository;
    private readonly ProductEdgePairingService pairing;
    private readonly EdgeDatabase database;
    private readonly FirebirdConnectionProfileStore firebirdProfiles;
    /// <summary>
    /// ConfirmAsync and LoadPersistedTokenAsync assign DeviceToken on this options value directly.
    /// </summary>
    private readonly IOptions<EdgeOptions> options;

    public ProductEdgeCloudLinkCoordinator(LegacyFirebirdPathResolver resolver,LegacyPelravelDatLinkWriter writer,ProductEdgeCloudLinkRepository repository,ProductEdgePairingService pairing,EdgeDatabase database,FirebirdConnectionProfileStore firebirdProfiles,IOptions<EdgeOptions> options)
    { this.resolver = resolver; this.writer = writer; this.repository = repository; this.pairing = pairing; this.database = database; this.firebirdProfiles = firebirdProfiles; this.options = options; }

    /// <summary>
    /// Returns the detected identity with whatever link the repository holds for it, or null when
    /// there is none; the status string is always "pending", and detection failures from
    /// DetectIdentityAsync propagate.
    /// </summary>
    public async Task<ProductEdgeCloudLinkIdentityResult> GetIdentityAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var identity = await DetectIdentityAsync(cancellationToken);
        var link = await repository.GetByLocalAsync(identity.LocalIdentityId, cancellationToken);
        return new(identity,link,"pending");
    }
    public async Task<ProductEdgeCloudLinkPairingResult> BeginAsync(ProductEdgeCloudLinkPairingRequest request, System.Threading.CancellationToken cancellationToken = default)
    {
        ValidateSelection(request.OrganizationId,request.StoreId,request.RemoteStoreName,request.RemoteStoreCode);
        var identity = await DetectIdentityAsync(cancellationToken);
        var current = await repository.GetByLocalAsync(identity.LocalIdentityId, cancellationToken);
        var remote = await repository.GetByRemoteAsync(request.OrganizationId,request.StoreId, cancellationToken);
        // Because && binds tighter than ||, this is a conflict when this station already links to
        // another remote store, or when the chosen remote store is linked to another station;
        // re-pairing the same station with the same store is not a conflict.
        var conflict = current != null && (current.OrganizationId != request.OrganizationId || current.StoreId != request.StoreId) || remote != null && remote.LocalIdentityId != identity.LocalIdentityId;
        if (conflict && !request.ReplaceExisting) throw new InvalidOperationException("The local installation or selected remote store already has another link. Review it and authorize replacement.");
        // Nothing is written to PELRAVEL.DAT or the repository here; the result carries the
        // conflict flag and the current link so the caller can show both before confirming.
        var challenge = pairing.Create(identity,request);
        return new(challenge.PairingId,challenge.CodeHash,challenge.ExpiresUtc,identity,request.OrganizationId,request.StoreId,request.RemoteStoreName.Trim(),request.RemoteStoreCode.Trim(),conflict,current,"local_development");
    }
    public async Task<ProductEdgeCloudLinkConfirmationResult> ConfirmAsync(ProductEdgeCloudLinkConfirmationRequest request, System.Threading.CancellationToken cancellationToken = default)
    {
        if (!request.Confirmed) throw new InvalidOperationException("Review and confirm the local-to-cloud store correspondence.");
        // BeginRedeem runs outside the try, so if it throws there is nothing to release or
        // restore; from here on every failure releases the pairing id.
        var challenge = pairing.BeginRedeem(request);
        LegacyPelravelTokenWriteResult? write = null;
        try
        {
            var identity = await DetectIdentityAsync(cancellationToken);
            // Re-detects the identity so a database or PELRAVEL.DAT that changed since BeginAsync
            // cannot be linked with a stale code.
            if (identity.LocalIdentityId != challenge.Identity.LocalIdentityId || identity.DatabaseChecksum != challenge.Identity.DatabaseChecksum || identity.PelravelDatChecksum != challenge.Identity.PelravelDatChecksum)
                throw new InvalidOperationException("The local store identity changed after pairing began. Review it and create a new code.");
            // 32 random bytes give 44 Base64 characters with one trailing '=', so the token is
            // "pe1_" plus 43 URL-safe characters after trimming and swapping '+' and '/' for '-'
            // and '_'.
            var token = "pe1_" + Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+','-').Replace('/','_');
            // write is assigned only after the file write returns, which is how the catch block
            // tells whether there is a backup to restore.
            write = await writer.WriteAsync(identity.DatabasePath,token,cancellationToken);
            options.Value.DeviceToken = token;
            var now=DateTimeOffset.UtcNow;
            // The stored PELRAVEL.DAT checksum is the one after the token was written, not the checksum
            // captured at detection.
            var link = new ProductEdgeCloudLink(identity.LocalIdentityId,challenge.OrganizationId,challenge.StoreId,identity.DatabasePath,identity.DatabaseChecksum,identity.PelravelDatPath,write.UpdatedChecksum,identity.IdPartnet,identity.Station,identity.LocalStoreName,identity.LocalStoreCode,challenge.RemoteStoreName,challenge.RemoteStoreCode,"PRODUCTEDGETOKEN",write.TokenHash,write.BackupPath,now,now);
            // Passing the challenge's ReplaceExisting lets the repository delete clashing rows;
            // without it the repository repeats the conflict check and throws.
            await repository.SaveAsync(link,challenge.ReplaceExisting,cancellationToken);
            var node=await database.GetSystemNodeConfigurationAsync();
            await database.SaveSystemNodeConfigurationAsync(new(node.WorkstationName,node.Role,node.DiscoveryEnabled,challenge.RemoteStoreName,challenge.RemoteStoreCode,identity.DatabasePath),challenge.OrganizationId,challenge.StoreId);
            // [..12] logs only the first 12 of the 64 hex characters of the identity hash.
            await database.WriteLogAsync("Information","Core",$"Product Edge station {identity.LocalIdentityId[..12]} was linked to store {challenge.RemoteStoreCode}. Cloud registration is pending.");
            pairing.Complete(request.PairingId);
            return new(identity,link,"PRODUCTEDGETOKEN","********","pending");
        }
        catch
        {
            pairing.Release(request.PairingId);
            // CancellationToken.None keeps the restore from being skipped when the failure was
            // itself caused by cancelling the caller's token.
            if (write != null) await writer.RestoreAsync(write.PelravelDatPath,write.BackupPath,System.Threading.CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Returns false and leaves DeviceToken unchanged when no PELRAVEL.DAT is found or it holds no
    /// token.
    /// </summary>
    public async Task<bool> LoadPersistedTokenAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var discovery = await ResolvePelravelDatPathAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(discovery)) return false;
        var token = await writer.ReadTokenFromPelravelDatAsync(discovery, cancellationToken);
        if (string.IsNullOrWhiteSpace(token)) return false;
        options.Value.DeviceToken = token;
        return true;
    }

    /// <summary>
    /// Prefers the PELRAVEL.DAT located beside the configured database, then falls back to the one
    /// setup recorded (else the standard location); null when neither finds one.
    /// </summary>
    public async Task<string?> ResolvePelravelDatPathAsync(System.Threading.CancellationToken cancellationToken = default)
    {
        var node = await database.GetSystemNodeConfigurationAsync();
        var databasePath = await ResolveDatabasePathAsync(node, cancellationToken);
        if (!string.IsNullOrWhiteSpace(databasePath))
        {
            var discovery = await resolver.DiscoverAsync(databasePath,cancellationToken);
            if (!string.IsNullOrWhiteSpace(discovery.PelravelDatPath)) return discovery.PelravelDatPath;
        }
        // Reached only when no database path resolves or discovery beside it found no
        // PELRAVEL.DAT.
        var configuration = await resolver.DetectOblaRoConfigurationAsync(await firebirdProfiles.ReadPelravelDatPathAsync(cancellationToken), cancellationToken: cancellationToken);
        return configuration.Detected ? configuration.PelravelDatPath : null;
    }

    /// <summary>
    /// The id is the lowercase hex SHA-256 of "NodeId|FULLPATH|IDPARTNET|STATION" with the full
    /// path upper-cased, so the same database reached through a relative path or different letter
    /// case gives the same 64-character id; the file checksums, by contrast, change with contents
    /// and feed the staleness check in ConfirmAsync. Throws when no database path resolves or
    /// PELRAVEL.DAT cannot be read.
    /// </summary>
    private async Task<ProductEdgeLocalStoreIdentity> DetectIdentityAsync(System.Threading.CancellationToken cancellationToken)
    {
        var node=await database.GetSystemNodeConfigurationAsync();
        var path = await ResolveDatabasePathAsync(node, cancellationToken);
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Configure the local Firebird database in Product Edge before linking this station.");
        var discovery = await resolver.DiscoverAsync(path,cancellationToken);
        var pelravel = discovery.Configuration ?? throw new InvalidOperationException("Product Edge could not read the detected PELRAVEL.DAT.");
        var databaseChecksum = await FileHashAsync(path,cancellationToken);
        var source = $"{node.NodeId}|{Path.GetFullPath(path).ToUpperInvariant()}|{pelravel.IDPARTNET}|{pelravel.STATION}";
        var localId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source))).ToLowerInvariant();
        return new(localId,node.NodeId,Path.GetFullPath(path),databaseChecksum,pelravel.Path,pelravel.Checksum,pelravel.IDPARTNET,pelravel.STATION,node.StoreName,node.StoreCode);
    }
    /// <summary>
    /// A LegacyDatabasePath on the node wins; otherwise the path comes from the Firebird profile of
    /// the node's organization and store, and null results when either id is blank or no profile is
    /// found.
    /// </summary>
    private async Task<string?> ResolveDatabasePathAsync(SystemNodeConfiguration node,System.Threading.CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(node.LegacyDatabasePath)) return node.LegacyDatabasePath;
        if (string.IsNullOrWhiteSpace(node.OrganizationId) || string.IsNullOrWhiteSpace(node.StoreId)) return null;
        var profile=await firebirdProfiles.ReadViewAsync(node.OrganizationId,node.StoreId,cancellationToken);
        return profile?.Database;
    }
    /// <summary>
    /// Both ids must parse as GUIDs; name and code are measured after trimming, so "  ABC  " counts
    /// as 3 characters against the limits of 160 and 32.
    /// </summary>
    private static void ValidateSelection(string organizationId,string storeId,string name,string code)
    {
        if (!Guid.TryParse(organizationId,out _) || !Guid.TryParse(storeId,out _)) throw new InvalidOperationException("Select an authorized organization and remote store.");
        if (string.IsNullOrWhiteSpace(name) || name.Trim().Length>160 || string.IsNullOrWhiteSpace(code) || code.Trim().Length>32) throw new InvalidOperationException("The selected remote store identity is invalid.");
    }
    private static async Task<string> FileHashAsync(string path,System.Threading.CancellationToken cancellationToken)
    {
        // FileShare.ReadWrite|Delete lets the hash run while other processes hold the file open
        // for writing or deletion; the file is streamed through a 128 KB buffer rather than loaded
        // whole.
        await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete,bufferSize:128*1024,FileOptions.SequentialScan|FileOptions.Asynchronous);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream,cancellationToken)).ToLowerInvariant();
    }
}
