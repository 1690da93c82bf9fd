/*
 * Builds the NMI bridge origin view for an organization and store. It checks that this server's
 * Node is the primary bound to that same store, and it requires the Firebird connection profile to
 * compare equal before and after the setup source is read. It then returns canonical GUID strings
 * and a SHA-256 fingerprint of the Node id combined with the normalized profile.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge;

public sealed record NmiBridgeOriginView(
    int Format,
    string BackOfficeOrganizationId,
    string BackOfficeStoreId,
    string ServerInstanceId,
    string FirebirdProfileFingerprint,
    int SetupId,
    string NmiRevision,
    string Environment,
    string Gateway,
    string CredentialState,
    string AssociationState = "association_not_verified",
    bool LivePaymentsEnabled = false);

public sealed class NmiBridgeOrigin(
    EdgeDatabase database,
    FirebirdConnectionProfileStore profiles,
    NmiSetup setup) : INmiBridgeSource
{
    /// <summary>Reads the NMI bridge source, then re-checks the Firebird origin and the Node
    /// and fingerprints the origin.</summary>
    public async Task<NmiBridgeOriginView> ReadAsync(string org, string store, CancellationToken ct)
    {
        SystemNodeConfiguration node = await database.GetSystemNodeConfigurationAsync();
        RequireNode(node, org, store);
        ProtectedFirebirdConnectionProfile before = await profiles.RequireAsync(org, store, ct);
        NmiBridgeSource source = await setup.ReadBridgeSourceAsync(org, store, ct);
        ProtectedFirebirdConnectionProfile after = await profiles.RequireAsync(org, store, ct);
        // Comparing the profile read before and after the setup read rejects a result that was
        // assembled while the Firebird origin was being changed.
        if (before != after)
            throw new InvalidOperationException("The Firebird origin changed. Read the original " +
                "NMI configuration again.");

        // The setup must have completed entirely under the same singleton Node and profile.
        RequireNode(await database.GetSystemNodeConfigurationAsync(), org, store);
        // The "D" format gives lowercase hyphenated GUIDs, so ids stored in other formats produce
        // the same strings. These parses succeed because RequireNode has already validated every
        // id.
        return new NmiBridgeOriginView(1,
            Guid.Parse(org).ToString("D"), Guid.Parse(store).ToString("D"),
            Guid.Parse(node.NodeId).ToString("D"), Fingerprint(node.NodeId, before),
            SetupId: source.SetupId, NmiRevision: source.Revision, Environment: source.Environment,
            Gateway: source.Gateway, CredentialState: source.CredentialState);
    }

    internal static void RequireNode(SystemNodeConfiguration node, string org, string store)
    {
        // The ids are compared as parsed GUIDs, so differences in case or braces between the
        // stored and requested ids still match. Any unparseable id or a role other than exactly
        // "primary" throws.
        if (!string.Equals(node.Role, "primary", StringComparison.Ordinal) ||
            !Guid.TryParse(node.NodeId, out _) ||
            !Guid.TryParse(org, out Guid orgId) || !Guid.TryParse(store, out Guid storeId) ||
            !Guid.TryParse(node.OrganizationId, out Guid nodeOrgId) ||
            !Guid.TryParse(node.StoreId, out Guid nodeStoreId) ||
            orgId != nodeOrgId || storeId != nodeStoreId)
            throw new InvalidOperationException("NMI association is limited to the original " +
                "store configured on this server.");
    }

    internal static string Fingerprint(string serverId, ProtectedFirebirdConnectionProfile profile)
    {
        // Canonicalize the origin: Windows paths are case-insensitive and either separator
        // is accepted by Firebird. The stored, and still returned, path is never rewritten.
        string database = profile.Database;
        // For example, "c:/data/x.fdb" becomes "C:\DATA\X.FDB", while "/var/x.fdb" is hashed
        // unchanged.
        bool dosPath = database.Length > 2 && char.IsAsciiLetter(database[0]) &&
            database[1] == ':' && (database[2] is '/' or '\\');
        if (dosPath) database = database.Replace('/', '\\').ToUpperInvariant();

        // Serializing an array of strings keeps field boundaries unambiguous, and the leading
        // version tag separates this hash from any other format.
        string origin = JsonSerializer.Serialize(new[]
        {
            "OblaRo.NmiOrigin.v1", Guid.Parse(serverId).ToString("D"),
            profile.Mode.ToLowerInvariant(), profile.Host.ToUpperInvariant(),
            profile.Port.ToString(CultureInfo.InvariantCulture), database,
            profile.Charset.ToUpperInvariant()
        });
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(origin));
        // The result is 64 lowercase hex characters.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }
}
