/*
 * Exercises the station-scoped admin routes through the test host's HTTP client, each request
 * carrying the admin bearer token plus a station token whose binding file the constructor writes
 * first. Bind names that file by the SHA-256 hex of the token, so the host finds a token's store
 * and menu keys by hashing it. SendAsync assembles the headers, and JsonAsync asserts success
 * before parsing. The tests then check results over HTTP and, where it matters, directly in the
 * main and log Firebird databases. Three tokens cover the cases: full access, a binding for
 * another store, and one without the stations menu key.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>
/// The station-scoped admin routes (/api/v1/admin), called with the admin token and a station
/// token whose binding file is written as the POS writes it.
/// </summary>
[Collection(nameof(EdgeHost))]
public sealed class StationScopeTests
{
    /// <summary>
    /// Path suffix shared by every route: organization then store, joined with a slash.
    /// </summary>
    const string Scope = EdgeHost.Organization + "/" + EdgeHost.Store;
    readonly EdgeHost host;

    /// <summary>
    /// The bindings are rewritten for each test instance; WriteAllText replaces an existing file,
    /// so repeated runs keep one file per token.
    /// </summary>
    public StationScopeTests(EdgeHost host)
    {
        this.host = host;
        Bind("s10043", EdgeHost.Store, "management.stations", "inventory.items", "management.store_setup");
        // Grants the stations menu key but binds another store id than EdgeHost.Store, so only the
        // store check can refuse it.
        Bind("o10043", "7d2e3f4a-0000-4000-8000-000000001099", "management.stations");
        // Right store but no management.stations key, so the stations route is refused on menu
        // scope.
        Bind("i10043", EdgeHost.Store, "inventory.items");
    }

    /// <summary>
    /// Creates the station-bindings directory if it is absent, then writes the JSON binding; every
    /// binding uses station id 4, the station the Bluetooth clipboard route below targets.
    /// </summary>
    internal static void Bind(string token, string store, params string[] menuKeys) => File.WriteAllText(
        Path.Combine(Directory.CreateDirectory(Path.Combine(EdgeHost.Data, "edge", "station-bindings")).FullName, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token))) + ".json"),
        JsonSerializer.Serialize(new { organizationId = EdgeHost.Organization, storeId = store, stationId = 4, menuKeys }));

    /// <summary>
    /// An empty token omits the station header entirely, which is the 401 case. Clipboard defaults
    /// to true so most calls send the clipboard-image header, and passing false lets a test see a
    /// route refuse without it.
    /// </summary>
    async Task<HttpResponseMessage> SendAsync(string method, string path, object? body = null, string token = "s10043", string? grant = null, bool clipboard = true)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), "/api/v1/admin/" + path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new("Bearer", host.Service<ProductEdgeRuntimeConfiguration>().SecureToken);
        if (token.Length > 0) request.Headers.Add("X-Edge-Station-Token", token);
        if (grant is not null) request.Headers.Add("X-Edge-Player-Grant", grant);
        if (clipboard) request.Headers.Add("X-Edge-Clipboard-Image", "true");
        return await host.Client.SendAsync(request);
    }

    /// <summary>
    /// Always uses the full-access token and the clipboard header; a failed status fails the
    /// assertion with the response body as its message.
    /// </summary>
    async Task<JsonElement> JsonAsync(string method, string path, object? body = null, string? grant = null)
    {
        var response = await SendAsync(method, path, body, grant: grant);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task StationIsSavedReadAndMirroredToTheLogServer()
    {
        // Creates a station and keeps the id from the response for the lookups below.
        var id = (await JsonAsync("POST", "stations/" + Scope, new { description = "Lane 10043", scanner = 1, defaultPrice = 2 })).GetProperty("id").GetInt32();
        var station = Assert.Single((await JsonAsync("GET", "stations/" + Scope)).EnumerateArray(), s => s.GetProperty("id").GetInt32() == id);
        Assert.Equal(("Lane 10043", 1, 2), (station.GetProperty("description").GetString(), station.GetProperty("scanner").GetInt32(), station.GetProperty("defaultPrice").GetInt32()));
        // Checks the saved row directly in the main POS database instead of relying on the GET
        // response alone.
        await using var pos = new FbConnection(EdgeHost.Connection(host.Main));
        await pos.OpenAsync();
        var priceLevel = new FbCommand("SELECT PRICEDEF FROM STATION WHERE ID=@id", pos); // the kiosk menu's default price level
        priceLevel.Parameters.AddWithValue("@id", id);
        Assert.Equal(2, Convert.ToInt32(await priceLevel.ExecuteScalarAsync()));
        await using var log = new FbConnection(EdgeHost.Connection(host.Log));
        await log.OpenAsync();
        // After the save, exactly one STATION entry must be in the log database's LOGSQL table.
        Assert.Equal(1, Convert.ToInt32(await new FbCommand("SELECT COUNT(*) FROM LOGSQL WHERE SOURCE='STATION'", log).ExecuteScalarAsync()));
    }

    [Fact] // The pairing itself is the 003 helper's (HelperBridgeTests); here the admin's side of its ticket
    public async Task BluetoothTicketCompletedByTheHelperIsReadByTheAdmin()
    {
        // The admin opens a Bluetooth pairing ticket for station 4; the claim, authorize and
        // complete calls then play the helper's side on the native route, which gets no admin
        // headers.
        var ticket = (await JsonAsync("POST", $"printers/{Scope}/4/clipboard")).GetProperty("ticket").GetString();
        var native = $"/v1/bluetooth-pair-native/{ticket}";
        (await host.Client.PostAsJsonAsync(native + "/claim", new { })).EnsureSuccessStatusCode();
        (await host.Client.PostAsJsonAsync(native + "/authorize", new { operation = "pairing", target = "BT:00:11:22:33:44:66" })).EnsureSuccessStatusCode();
        (await host.Client.PostAsJsonAsync(native + "/complete", new { state = "verified", target = "BT:00:11:22:33:44:66" })).EnsureSuccessStatusCode();
        // Without the clipboard-image header the same read is refused with 403; the next call
        // repeats it with the header and gets the helper's result.
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync("GET", $"printers/{Scope}/clipboard/{ticket}", clipboard: false)).StatusCode);
        var result = await JsonAsync("GET", $"printers/{Scope}/clipboard/{ticket}");
        Assert.Equal(("verified", "BT:00:11:22:33:44:66"), (result.GetProperty("state").GetString(), result.GetProperty("target").GetString()));
    }

    [Fact]
    public async Task ConnectionProbeFindsOnlyTheListeningPrinter()
    {
        // Only one loopback address listens on the port; the probe at the neighbouring address
        // finds nothing, so reachable follows a real listener and not the address form.
        var printer = new TcpListener(IPAddress.Parse("127.0.0.48"), 9100);
        printer.Start();
        // Disposing the listener when the test ends stops it and frees the port.
        using var _ = printer;
        Assert.True((await JsonAsync("GET", $"printers/{Scope}/connection?address=127.0.0.48")).GetProperty("reachable").GetBoolean());
        Assert.False((await JsonAsync("GET", $"printers/{Scope}/connection?address=127.0.0.49")).GetProperty("reachable").GetBoolean());
    }

    [Fact]
    public async Task DigitalMenuIsSavedReadAndPlayedWithAPlayerGrant()
    {
        // The menu id is a string and is escaped below because it goes into a path segment.
        var id = (await JsonAsync("POST", "digital-menu/" + Scope, new { description = "Lunch board 10054" })).GetProperty("id").GetString()!;
        Assert.Contains((await JsonAsync("GET", "digital-menu/" + Scope)).EnumerateArray(), menu => menu.GetProperty("id").GetString() == id);
        // The player grant comes straight from the DigitalMenuPlayerAccess service, serialized to
        // JSON to read its accessToken.
        var grant = JsonSerializer.SerializeToElement(await host.Service<DigitalMenuPlayerAccess>().Create(EdgeHost.Organization, EdgeHost.Store, default)).GetProperty("accessToken").GetString();
        var player = $"digital-menu/{Uri.EscapeDataString(id)}/player";
        var revision = (await JsonAsync("GET", player, grant: grant)).GetProperty("revision").GetString();
        // Asking again with the revision just returned yields 204 No Content, so a player that
        // already holds that revision gets no body.
        Assert.Equal(HttpStatusCode.NoContent, (await SendAsync("GET", player + "?revision=" + revision, grant: grant)).StatusCode);

        // The item search reads ITEMS.DELETED, which the archive support P1's setup installs adds.
        await using (var main = new FbConnection(EdgeHost.Connection(host.Main)))
        {
            await main.OpenAsync();
            // Only a few columns are set; the search below uses a lowercase term against the
            // uppercase description and must still find the row.
            await new FbCommand("INSERT INTO ITEMS (ID,BARCODE,DESCRIP,PRICE1) VALUES (10054,'100540000001','P1 MENU TACO',2.5)", main).ExecuteNonQueryAsync();
        }
        Assert.Contains((await JsonAsync("POST", $"digital-menu/{Scope}/search?term=menu taco")).EnumerateArray(), item => item.GetProperty("itemId").GetInt32() == 10054);
    }

    [Fact]
    public async Task GalaxyMarketTokenIsVerifiedByTheMarket()
    {
        var view = await JsonAsync("POST", $"galaxy-market/{Scope}/validate", new { token = "gm_" + new string('s', 43) });
        Assert.True(view.GetProperty("connectionVerified").GetBoolean());
        Assert.StartsWith("Market store", view.GetProperty("companyName").GetString());
    }

    /// <summary>
    /// Each row gives the station token (null means the full-access one, empty means none), the
    /// method, a path template, the expected status and a fragment the body must contain.
    /// </summary>
    [Theory]
    [InlineData("", "GET", "stations/{0}", 401, "")] // no station token
    [InlineData("o10043", "GET", "stations/{0}", 200, "\"ready\":false")] // refused by its binding, then the POS store, which is not here
    [InlineData("i10043", "GET", "stations/{0}", 200, "\"ready\":false")] // menu key not in the binding
    [InlineData(null, "GET", "printers/{0}/connection?address=printer.local", 400, "IPv4")]
    [InlineData(null, "POST", "printers/{0}/diagnostic", 400, "Search for printers again")] // no XP discovery found it
    [InlineData(null, "GET", "printers/{0}", 200, "[]")] // Windows-only: no print spooler here
    [InlineData(null, "GET", "printers/{0}/bluetooth", 503, "could not be read")] // Windows-only: no Bluetooth radio here
    public async Task RefusalsAndWindowsOnlyAnswers(string? token, string method, string path, int status, string expected)
    {
        // POST rows send a MAC body, the diagnostic route's input; GET rows send none.
        var response = await SendAsync(method, string.Format(path, Scope), method == "POST" ? new { mac = "00-11-22-33-44-55" } : null, token ?? "s10043");
        Assert.Equal((HttpStatusCode)status, response.StatusCode);
        Assert.Contains(expected, await response.Content.ReadAsStringAsync());
    }
}
