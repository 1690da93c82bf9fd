/*
 * Holds the service's shared vocabulary and settings: two records for a Firebird setup write and a
 * discovered node, string constants with membership checks for node roles, sync node kinds,
 * message types and message states, and an options class. Stored role strings pass through
 * NormalizePersisted to land on one of the two supported roles, and SyncRoute then picks the
 * upstream path from that role. EdgeOptions is bound from appsettings.json and environment
 * variables, and derives Port and DatabasePath from ListenUrl and DataDirectory instead of storing
 * them.
 */
namespace OblaRo.ProductEdge;

public sealed record FirebirdSetupCompleteWrite(string StoreName, string StoreCode);

public sealed record DiscoveredProductEdgeNode(
    string NodeId,
    string WorkstationName,
    string Role,
    string Address,
    DateTimeOffset LastSeenUtc);

public static class ProductEdgeRoles
{
    public const string Primary = "primary";
    public const string Workstation = "workstation";

    /// <summary>
    /// The match is exact and case-sensitive, so "Primary" or "backup" both return false.
    /// </summary>
    public static bool IsSupported(string role) => role is Primary or Workstation;

    /// <summary>
    /// Maps a stored role onto a supported one: "standard" becomes primary, "backup" and
    /// "contingency" become workstation, and any other value, including null or unknown text, falls
    /// back to primary.
    /// </summary>
    public static string NormalizePersisted(string role)
    {
        return role switch
        {
            Primary or Workstation => role,
            "standard" => Primary,
            "backup" or "contingency" => Workstation,
            _ => Primary
        };
    }

    /// <summary>
    /// Only the two exact role strings route anywhere; an unnormalized value such as "backup"
    /// yields "disabled", so pass stored roles through NormalizePersisted first.
    /// </summary>
    public static string SyncRoute(string role) => role switch
    {
        Primary => "supabase",
        Workstation => "gateway",
        _ => "disabled"
    };
}

public static class StoreSyncNodeKinds
{
    public const string MainServer = "main_server";
    public const string Pos = "pos";
    public const string Backoffice = "backoffice";

    public static bool IsSupported(string value) => value is MainServer or Pos or Backoffice;
}

public static class StoreSyncMessageTypes
{
    public const string Change = "change";
    public const string Ack = "ack";
    public const string ReportRequest = "report_request";
    public const string ReportResponse = "report_response";
    public const string Telemetry = "telemetry";

    public static bool IsSupported(string value) =>
        value is Change or Ack or ReportRequest or ReportResponse or Telemetry;
}

public static class StoreSyncMessageStates
{
    public const string Pending = "pending";
    public const string Processing = "processing";
    public const string Applied = "applied";
    public const string Rejected = "rejected";
    public const string Conflict = "conflict";

    /// <summary>
    /// Pending and processing are the only supported states that are not terminal.
    /// </summary>
    public static bool IsTerminal(string value) => value is Applied or Rejected or Conflict;

    public static bool IsSupported(string value) =>
        value is Pending or Processing or Applied or Rejected or Conflict;
}

/// <summary>
/// When binding produces null, for example because no matching keys exist, Load returns an instance
/// with the defaults below.
/// </summary>
public sealed class EdgeOptions
{
    /// <summary>
    /// Reads appsettings.json beside the program, then the environment variables, which win.
    /// </summary>
    public static EdgeOptions Load() => new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json", optional: true)
        .AddEnvironmentVariables()
        .Build()
        .Get<EdgeOptions>() ?? new EdgeOptions();

    public string ListenUrl { get; set; } = "http://0.0.0.0:47831";

    /// <summary>
    /// Parsed from ListenUrl on every read, so the default gives 47831; a ListenUrl that is not an
    /// absolute URI makes this throw UriFormatException.
    /// </summary>
    public int Port => new Uri(ListenUrl).Port;

    /// <summary>
    /// Follows DataDirectory, so changing that setting also moves the database file.
    /// </summary>
    public string DatabasePath => Path.Combine(DataDirectory, "product-edge.db");

    /// <summary>
    /// The application origins KitchenHub may redirect back to; none by default.
    /// </summary>
    public string[] KitchenHubAllowedOrigins { get; set; } = [];

    /// <summary>
    /// The KitchenHub partner API that KitchenHubService calls.
    /// </summary>
    public string KitchenHubApiUrl { get; set; } = "https://api.kitchenhub.app";

    /// <summary>
    /// Resolves to an OblaRo\ProductEdge folder under the machine-wide application data directory.
    /// </summary>
    public string DataDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "OblaRo", "ProductEdge");

    public string DefaultRole { get; set; } = ProductEdgeRoles.Primary;

    public string SupabaseUrl { get; set; } = "";

    public string PublishableKey { get; set; } = "";

    public string DeviceToken { get; set; } = "";

    public string SyncFunction { get; set; } = "product-edge-sync";

    /// <summary>
    /// Where the other cloud services are reached; each defaults to the address its client names.
    /// NmiGatewayUrl, when set, is where the store's selected NMI gateway origin is reached.
    /// </summary>
    public string GalaxyMarketUrl { get; set; } = "https://catalog-api.example";

    public string NmiCloudUrl { get; set; } = "https://cloud-project.example";

    public string NmiMarketUrl { get; set; } = "https://market.pos-vendor.example";

    public string NmiGatewayUrl { get; set; } = "";

    public string PhotoHostUrl { get; set; } = CloudflareProductPhotos.Origin;

    public string GoUpcUrl { get; set; } = "https://go-upc.com";

    public string UpcItemDbUrl { get; set; } = "https://api.upcitemdb.com";

    public string ProviderGatewayUrl { get; set; } = "https://edge-functions.example";

    public string OpenAiUrl { get; set; } = "https://api.openai.com";

    public string InvoiceCloudUrl { get; set; } = InvoiceInstallationAccess.CentralCloud;

    public bool LocalOnlyMode { get; set; }

    public int BatchSize { get; set; } = 100;

    public int PollSeconds { get; set; } = 1;

    public int IdlePollSeconds { get; set; } = 5;

    public int ReconciliationMinutes { get; set; } = 5;

    /// <summary>
    /// Sits one above the default listen port 47831, so both ports must be free on the host.
    /// </summary>
    public int DiscoveryPort { get; set; } = 47832;

    public string LegacyFirebirdUser { get; set; } = "SYSDBA";

    public string LegacyFirebirdPassword { get; set; } = "";

    public string LegacyFirebirdDataSource { get; set; } = "";

    public int LegacyFirebirdPort { get; set; } = 3050;

    public int LegacyFirebirdCommandTimeoutSeconds { get; set; } = 60;

    /// <summary>
    /// These entries are literal strings, so a changed ListenUrl port is not reflected here and
    /// must be added by configuration.
    /// </summary>
    public string[] AllowedOrigins { get; set; } =
    [
        "http://127.0.0.1:47831",
        "http://localhost:47831",
        "http://127.0.0.1:5173",
        "http://localhost:5173",
        "https://backoffice.pos-vendor.example"
    ];
}
