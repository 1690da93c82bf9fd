namespace OblaRo.ProductEdge;

/// <summary>
/// DatabasePath is nullable while PelravelDatPath is not, so a discovery can exist with a located
/// configuration file but no resolved database.
/// </summary>
public sealed record LegacyFirebirdDiscovery(
    string? DatabasePath,
    string PelravelDatPath,
    LegacyPelravelConfiguration Configuration,
    IReadOnlyList<string> RelatedDatabasePaths,
    IReadOnlyList<string> Warnings);

public sealed record LegacyPelravelDiscoveryRequest(string? PelravelDatPath = null);

/// <summary>
/// User and Charset default to "SYSDBA" and "NONE" when not supplied.
/// </summary>
public sealed record LegacyOblaRoConnectionSuggestion(
    string Mode,
    string Database,
    string Host,
    int Port,
    string User = "SYSDBA",
    string Charset = "NONE");

/// <summary>
/// Firebird stays null when no connection suggestion was produced.
/// </summary>
public sealed record LegacyOblaRoConfigurationDetection(
    bool Detected,
    string Status,
    string Message,
    string? PelravelDatPath,
    string? PelravelDatChecksum,
    IReadOnlyDictionary<string, string> Tags,
    LegacyOblaRoConnectionSuggestion? Firebird,
    string? SalesDatabase,
    string? LogServerDatabase,
    IReadOnlyList<string> Warnings);
