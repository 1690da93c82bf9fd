// Stand-in for the cloud services the 004 programs call, which can't be reached from here. One
// loopback web program serves them all, each under the path its client uses:
//   Supabase.cs   Supabase sign-in (auth), PostgREST tables and RPCs, the product-edge sync
//                 function, the device registry, invoice AI (billing answers unpaid) and the
//                 shared provider gateway.
//   Market.cs     the market catalogue and its print jobs, the NMI bridge, market back office and
//                 card gateway (declines unless a test account was opened), the cloud scan relay
//                 and the licence service (always refuses).
//   Providers.cs  the product photo host, go-upc, upcitemdb and OpenAI.
//   KitchenHub.cs the KitchenHub partner API: stores, delivery providers and menus.
//   SideKitchens.cs the Product Edge API's side kitchens and menu-builder icon search (P4).
// Everything is kept in memory while it runs. Start: dotnet run --project stubs/CloudStandIn
// (listens on http://127.0.0.1:47900 unless --urls says otherwise, and where it may bind that port,
// on https://127.0.0.1:443 for the product pictures).
using OblaRo.CloudStandIn;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:47900");
var certificate = Path.Combine(Path.GetTempPath(), "oblaro-cloud-standin.pem");
if (Providers.ServePicturesOverHttps(builder, certificate))
    Console.WriteLine($"Product pictures also on https://127.0.0.1; start the programs that download them with SSL_CERT_FILE={certificate}");
builder.Services.AddSingleton<CloudState>();
var app = builder.Build();
Supabase.Map(app);
Market.Map(app);
Providers.Map(app);
KitchenHub.Map(app);
SideKitchens.Map(app);
app.Run();

namespace OblaRo.CloudStandIn
{
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.Json.Nodes;

    /// <summary>What the stand-in holds while it runs; every route takes this lock.</summary>
    public sealed class CloudState
    {
        public readonly object Gate = new();
        public readonly Dictionary<string, JsonObject> Users = new();              // id -> user
        public readonly Dictionary<string, (string UserId, string Password)> Logins = new(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> AccessTokens = new();           // token -> user id
        public readonly List<JsonObject> Memberships = new();                      // organization_users
        public readonly List<JsonObject> Permissions = new();                      // organization_user_permissions
        public readonly Dictionary<string, (string Org, string Store)> Devices = new(); // device token -> store
        public readonly Dictionary<string, List<JsonObject>> Changes = new();       // store -> change log
        public readonly Dictionary<string, JsonObject> MarketStores = new();        // market token -> store
        public readonly Dictionary<string, List<JsonObject>> MarketBatches = new(); // market token -> accepted batches
        public readonly List<JsonObject> MarketProducts = new();                    // every product the accepted batches carried
        public readonly Dictionary<string, JsonObject> PrintJobs = new();           // job id -> last state
        public readonly Dictionary<string, JsonObject> Associations = new();        // NMI operation id -> association
        public readonly Dictionary<string, JsonObject> Stations = new();            // station identity -> receipt
        public readonly HashSet<string> GatewayTestAccounts = new();
        public readonly Dictionary<string, JsonObject> ScanSessions = new();
        public readonly Dictionary<string, string> PhotoTokens = new();             // namespace -> token hash
        public readonly Dictionary<string, (byte[] Bytes, string Type)> Photos = new();
        public Func<Task>? PhotoUploadHold;                                          // set by a test: awaited before a photo is stored
        public readonly Dictionary<string, JsonObject> Products = new();            // upc -> product
        public readonly Dictionary<string, string> KitchenHubClients = new();        // client id -> secret hash
        public readonly Dictionary<string, string> KitchenHubTokens = new();         // token -> client id
        public readonly Dictionary<string, JsonObject> KitchenHubStores = new();     // store id -> store, providers, menus, changes

        public static string Sha256(string text) => Sha256(Encoding.UTF8.GetBytes(text));
        public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        public static string? Bearer(HttpRequest request)
        {
            var value = request.Headers.Authorization.ToString();
            return value.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && value.Length > 7 ? value[7..].Trim() : null;
        }
        public static async Task<JsonObject?> Body(HttpRequest request)
        {
            try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
            catch (System.Text.Json.JsonException) { return null; }
        }
        public static IResult Error(int status, string code) => Results.Json(new { error = code, message = code }, statusCode: status);
    }
}
