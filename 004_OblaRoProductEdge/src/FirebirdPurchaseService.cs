namespace OblaRo.ProductEdge;

/// <summary>
/// Purchase and sales-history reads. The sales detail lives in the sales database that PELRAVEL.DAT
/// names (DBSALE, or RDBSALE in OFFLINE mode), on the same server as the main database.
/// </summary>
public sealed partial class FirebirdPurchaseService(FirebirdConnectionProfileStore profiles)
{
    private readonly LegacyPelravelDatParser _parser = new();

    internal async Task<string> ResolveSalesDatabaseAsync(ProtectedFirebirdConnectionProfile profile, CancellationToken ct)
    {
        // With no selected PELRAVEL.DAT location, the fixed default path is read, as for the main profile.
        var path = await profiles.ReadPelravelDatPathAsync(ct) ?? @"C:\OblaRo\PELRAVEL.DAT";
        var pelravel = await _parser.ParseAsync(path, ct);
        return ResolveSalesDatabaseValue(profile.Mode, pelravel.Path ?? path, pelravel.Tags);
    }

    /// <summary>
    /// A "host:path" value gives its path, since the caller keeps its own host and port. A local
    /// value in file mode is taken relative to the PELRAVEL.DAT folder.
    /// </summary>
    public static string ResolveSalesDatabaseValue(string mode, string pelravelDatPath, IReadOnlyDictionary<string, string> tags)
    {
        var offline = string.Equals(tags.GetValueOrDefault("STATUS")?.Trim(), "OFFLINE", StringComparison.OrdinalIgnoreCase);
        var value = offline && !string.IsNullOrWhiteSpace(tags.GetValueOrDefault("RDBSALE"))
            ? tags["RDBSALE"] : tags.GetValueOrDefault("DBSALE");
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException("PELRAVEL.DAT does not contain the sales database (DBSALE).");
        value = value.Trim();
        if (LegacyFirebirdServerPath.TryParse(value) is { } server) return server.Database;
        return string.Equals(mode, "file", StringComparison.OrdinalIgnoreCase)
            ? Path.GetFullPath(value, Path.GetDirectoryName(Path.GetFullPath(pelravelDatPath))!)
            : value;
    }
}
