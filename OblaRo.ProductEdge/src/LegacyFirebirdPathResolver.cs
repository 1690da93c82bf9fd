namespace OblaRo.ProductEdge;

public static class LegacyFirebirdConstants
{
    /// <summary>
    /// The PELRAVEL.DAT tags Product Edge reads; every other key in the file is ignored.
    /// </summary>
    public static readonly IReadOnlySet<string> SupportedPelravelTags = new HashSet<string>(
        ["PRODUCTEDGETOKEN", "SOCKETSERVER", "DBSALE", "LOGSERVER", "STATION", "STATUS", "IPSERVER", "RDBSALE", "IDPARTNET", "DB", "RDB"],
        StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// One parsed PELRAVEL.DAT: its full path, the SHA-256 of its bytes and its supported tags. A tag
/// that the file leaves out reads as null.
/// </summary>
public sealed record LegacyPelravelConfiguration(string? Path, string? Checksum, IReadOnlyDictionary<string, string> Tags)
{
    public string? DB => Tag("DB");
    public string? RDB => Tag("RDB");
    public string? DBSALE => Tag("DBSALE");
    public string? RDBSALE => Tag("RDBSALE");
    public string? LOGSERVER => Tag("LOGSERVER");
    public string? STATION => Tag("STATION");
    public string? STATUS => Tag("STATUS");
    public string? IPSERVER => Tag("IPSERVER");
    public string? IDPARTNET => Tag("IDPARTNET");

    private string? Tag(string key) => Tags.TryGetValue(key, out var value) ? value : null;
}

public sealed record LegacyFirebirdServerAddress(string Host, int Port, string Database);

/// <summary>
/// Reads Firebird's "host:path" and "host/port:path" forms. A plain local path, including one
/// that starts with a drive letter, is not a server address and gives null.
/// </summary>
public static class LegacyFirebirdServerPath
{
    public static LegacyFirebirdServerAddress? TryParse(string? value, int? defaultPort = null)
    {
        value = value?.Trim();
        if (string.IsNullOrEmpty(value)) return null;
        var separator = value.IndexOf(':');
        // "C:\..." is a drive letter, and a leading "\\" or "/" is a share or a rooted path.
        if (separator <= 0 || (separator == 1 && char.IsLetter(value[0])) || value.StartsWith('\\') || value.StartsWith('/')) return null;
        var server = value[..separator].Trim();
        var database = value[(separator + 1)..].Trim();
        if (server.Length == 0 || database.Length == 0) return null;
        var port = defaultPort ?? 3050;
        var slash = server.IndexOf('/');
        if (slash >= 0)
        {
            if (!int.TryParse(server[(slash + 1)..], out port) || port is < 1 or > 65535) return null;
            server = server[..slash];
        }
        return server.Length == 0 ? null : new LegacyFirebirdServerAddress(server, port, database);
    }
}

/// <summary>
/// Finds and checks the legacy POS files: Firebird database paths picked on this computer, and the
/// PELRAVEL.DAT that names the main, sales and log server databases.
/// </summary>
public sealed class LegacyFirebirdPathResolver
{
    private const string DefaultPelravelDatPath = @"C:\OblaRo\PELRAVEL.DAT";
    private readonly LegacyPelravelDatParser _parser = new();

    public string ValidateDatabasePath(string? database)
    {
        if (string.IsNullOrWhiteSpace(database)) throw new InvalidOperationException("Select the Firebird database file.");
        var path = database.Trim();
        if (!Path.IsPathRooted(path)) throw new InvalidOperationException("The Firebird database path must be a full local path.");
        path = Path.GetFullPath(path);
        var extension = Path.GetExtension(path);
        if (!string.Equals(extension, ".FDB", StringComparison.OrdinalIgnoreCase) && !string.Equals(extension, ".GDB", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The Firebird database must be an .FDB or .GDB file.");
        if (!File.Exists(path)) throw new InvalidOperationException("The Firebird database file was not found.");
        return path;
    }

    public string ValidateReadOnlyDatabasePath(string? database, string expectedDatabaseFileName)
    {
        var path = ValidateDatabasePath(database);
        if (!string.Equals(Path.GetFileName(path), expectedDatabaseFileName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The selected database must be " + expectedDatabaseFileName + ".");
        return path;
    }

    /// <summary>
    /// Looks for PELRAVEL.DAT beside the database, then one folder up; the other Firebird files of
    /// the database's folder are listed as related databases.
    /// </summary>
    public async Task<LegacyFirebirdDiscovery> DiscoverAsync(string databasePath, CancellationToken cancellationToken = default)
    {
        var path = ValidateDatabasePath(databasePath);
        var folder = Path.GetDirectoryName(path)!;
        var warnings = new List<string>();
        var related = Directory.EnumerateFiles(folder)
            .Where(file => Path.GetExtension(file).Equals(".FDB", StringComparison.OrdinalIgnoreCase) && !string.Equals(file, path, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var pelravelDatPath = new[] { folder, Path.GetDirectoryName(folder) }
            .Where(candidate => candidate is not null)
            .Select(candidate => FindPelravelDat(candidate!))
            .FirstOrDefault(candidate => candidate is not null);
        LegacyPelravelConfiguration? configuration = null;
        if (pelravelDatPath is null) warnings.Add("PELRAVEL.DAT was not found beside the selected database.");
        else
        {
            try { configuration = await _parser.ParseAsync(pelravelDatPath, cancellationToken); }
            catch (InvalidOperationException exception) { warnings.Add(exception.Message); }
        }
        return new LegacyFirebirdDiscovery(path, pelravelDatPath!, configuration!, related, warnings);
    }

    /// <summary>
    /// Reads PELRAVEL.DAT (the given path, else the standard location) and suggests the Firebird
    /// connection its DB tag names, RDB when DB is blank. A relative local path is taken from the
    /// PELRAVEL.DAT folder. A configuration the caller has already parsed is used as it is.
    /// </summary>
    public async Task<LegacyOblaRoConfigurationDetection> DetectOblaRoConfigurationAsync(
        string? pelravelDatPath = null,
        LegacyPelravelConfiguration? configuration = null,
        CancellationToken cancellationToken = default)
    {
        var path = string.IsNullOrWhiteSpace(pelravelDatPath) ? DefaultPelravelDatPath : pelravelDatPath.Trim();
        try { configuration ??= await _parser.ParseAsync(path, cancellationToken); }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return new(false, "not_detected", exception.Message, null, null, new Dictionary<string, string>(), null, null, null, []);
        }

        var warnings = new List<string>();
        var folder = Path.GetDirectoryName(configuration.Path)!;
        string? Local(string? value) => string.IsNullOrWhiteSpace(value) || LegacyFirebirdServerPath.TryParse(value) is not null
            ? value?.Trim()
            : Path.GetFullPath(value.Trim(), folder);
        var main = string.IsNullOrWhiteSpace(configuration.DB) ? configuration.RDB : configuration.DB;
        LegacyOblaRoConnectionSuggestion? firebird = null;
        if (string.IsNullOrWhiteSpace(main)) warnings.Add("PELRAVEL.DAT does not contain a DB or RDB database.");
        else if (LegacyFirebirdServerPath.TryParse(main) is { } server)
            firebird = new("server", server.Database, server.Host, server.Port);
        else
            firebird = new("file", Local(main)!, "127.0.0.1", 3050);
        var offline = string.Equals(configuration.STATUS?.Trim(), "OFFLINE", StringComparison.OrdinalIgnoreCase);
        var sales = offline && !string.IsNullOrWhiteSpace(configuration.RDBSALE) ? configuration.RDBSALE : configuration.DBSALE;
        return new(
            firebird is not null,
            firebird is null ? "incomplete" : "detected",
            firebird is null ? "PELRAVEL.DAT was found but names no usable Firebird database." : "PELRAVEL.DAT was found.",
            configuration.Path,
            configuration.Checksum,
            configuration.Tags,
            firebird,
            Local(sales),
            Local(configuration.LOGSERVER),
            warnings);
    }

    private static string? FindPelravelDat(string folder) =>
        Directory.Exists(folder)
            ? Directory.EnumerateFiles(folder).FirstOrDefault(file => string.Equals(Path.GetFileName(file), "PELRAVEL.DAT", StringComparison.OrdinalIgnoreCase))
            : null;
}
