/*
 * Exercises first-time setup of this PC against the fixture's POS install. It covers finding and
 * browsing its PELRAVEL.DAT, detecting the Firebird mode, repair, identity refresh, unlink and a
 * second setup, the per-store Firebird profile, reading departments, and the sign-in gate on /v1.
 * Several setup-time routes answer 409 because the fixture has already completed setup.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace OblaRo.ProductEdge.Server.Tests;

// First-time setup of this PC against the POS (PELRAVEL.DAT and its Firebird
// databases), its repair, unlink and profile, the department preview, and the /v1 gate.
[Collection(nameof(ServerFixture))]
public sealed class SetupTests(ServerFixture server)
{
    [Fact]
    public async Task The_POS_install_is_found_and_browsed_and_discovery_closes_after_setup()
    {
        var folder = Path.GetDirectoryName(server.Pelravel)!;
        // Browsing the file's own folder lists that file first, by its full path.
        var browse = await server.Client.GetFromJsonAsync<JsonObject>($"/system/local-pelravel-dat/browse?directory={Uri.EscapeDataString(folder)}");
        Assert.Equal(server.Pelravel, (string?)browse!["files"]![0]!["fullPath"]);
        var detection = await (await server.Client.PostAsJsonAsync("/system/legacy-firebird/oblaro-configuration", new { pelravelDatPath = server.Pelravel })).Content.ReadFromJsonAsync<JsonObject>();
        // Detection reads the file and reports a server-mode Firebird.
        Assert.Equal(("detected", "server"), ((string?)detection!["status"], (string?)detection["firebird"]!["mode"]));
        var discovery = await server.Client.GetAsync($"/system/legacy-firebird?databasePath={Uri.EscapeDataString(ServerFixture.Main)}");
        // Discovery is closed once setup is done, so it answers 409.
        Assert.Equal(409, (int)discovery.StatusCode);
    }

    [Fact]
    public async Task Setup_validates_all_three_databases_then_repair_refresh_unlink_and_setup_again_keep_the_store()
    {
        // The setup result kept by the fixture names what was checked in the sales and log server
        // databases.
        Assert.Equal(("DETSALE", "LOGSQL"), ((string?)server.Setup["salesFirebird"]!["procedure"], (string?)server.Setup["logServerFirebird"]!["table"]));
        var repair = await server.Client.PostAsJsonAsync("/system/local-firebird/repair", server.SetupRequest(password: ""));
        Assert.True(repair.IsSuccessStatusCode, await repair.Content.ReadAsStringAsync());
        // Refresh reads the store's name and code from the POS again.
        var identity = await (await server.Client.PostAsync("/system/local-firebird/refresh-identity", null)).Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal(("P5 Test Market", "1"), ((string?)identity!["storeName"], (string?)identity["storeCode"]));

        var (unlinked, _) = await server.SendAsync(HttpMethod.Post, $"/system/store/{server.Organization}/{server.Store}/pelravel-dat/unlink");
        Assert.Equal(200, unlinked);
        // Unlinking marks setup as not completed.
        Assert.False((bool)(await server.Client.GetFromJsonAsync<JsonObject>("/system/setup-status"))!["setupCompleted"]!);
        var again = await (await server.Client.PostAsJsonAsync("/system/local-firebird/setup", server.SetupRequest())).Content.ReadFromJsonAsync<JsonObject>();
        // Setting up again gives the same store id as before.
        Assert.Equal(server.Store, (string?)again!["node"]!["storeId"]);
    }

    [Fact]
    public async Task The_Firebird_profile_is_saved_without_its_password_and_only_for_this_store()
    {
        var profile = new { mode = "server", database = ServerFixture.Main, host = "127.0.0.1", port = 3050, user = "SYSDBA", password = "masterkey", charset = "NONE" };
        var saved = await server.Client.PutAsJsonAsync($"/system/store/{server.Organization}/{server.Store}/firebird", profile);
        var view = await saved.Content.ReadFromJsonAsync<JsonObject>();
        Assert.True((bool)view!["passwordConfigured"]!);
        // The password is stored but not echoed back; the view only reports that one is set.
        Assert.Null(view["password"]);
        var other = await server.Client.PutAsJsonAsync($"/system/store/{server.Organization}/{Guid.NewGuid()}/firebird", profile);
        // The same profile for an unknown store id in this organization is refused with 403.
        Assert.Equal(403, (int)other.StatusCode);
    }

    [Fact]
    public async Task The_POS_departments_are_read_for_preview_and_refresh()
    {
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO DPTO (ID, DESCRIP, FOODSTAMP, WIC, TAX_TABLE, TAX1, TAX2, TAX3, TAX4, TAX5) VALUES (9501, 'P5 Bakery', 0, 0, 1, 0, 0, 0, 0, 0) MATCHING (ID)");
        var analysis = await (await server.Client.PostAsync($"/system/store/{server.Organization}/{server.Store}/firebird/analyze", null)).Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal(server.Store, (string?)analysis!["connection"]!["storeId"]);
        // Refresh returns the departments, including the one seeded above, matched by code and
        // name.
        var departments = await (await server.Client.PostAsync($"/system/store/{server.Organization}/{server.Store}/department-photos/refresh", null)).Content.ReadFromJsonAsync<JsonArray>();
        Assert.Contains(departments!, department => (string?)department!["code"] == "9501" && (string?)department["name"] == "P5 Bakery");
        // The setup-time analysis closes once setup is complete.
        Assert.Equal(409, (int)(await server.Client.PostAsync($"/system/department-photos/analyze?organizationId={server.Organization}&storeId={server.Store}", null)).StatusCode);
    }

    [Theory]
    [InlineData(false, false, 401)]
    [InlineData(true, false, 403)]
    [InlineData(true, true, 200)]
    public async Task The_v1_routes_need_a_signed_in_user_of_this_store(bool signedIn, bool ownStore, int expected)
    {
        // A random organization id makes the request one for another store.
        var organization = ownStore ? server.Organization : Guid.NewGuid().ToString();
        using var request = new HttpRequestMessage(HttpMethod.Get, $"/v1/system/kitchenhub/settings?organizationId={organization}&storeId={server.Store}");
        if (signedIn) request.Headers.Authorization = new("Bearer", server.Token);
        // No token gives 401, a token with another organization gives 403, and the fixture's own
        // store gives 200.
        Assert.Equal(expected, (int)(await server.Client.SendAsync(request)).StatusCode);
    }
}
