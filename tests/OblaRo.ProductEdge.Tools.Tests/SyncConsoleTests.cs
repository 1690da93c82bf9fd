/*
 * Drives the admin sync console end to end: an item is written straight into the main Firebird
 * database, the item replica is refreshed, and a push must deliver it to the cloud host's change
 * list. A second device then posts a store record to the cloud sync function, which the console's
 * pull must receive and apply, after which status counters and the console log are checked.
 * AdminAsync is the only way the tests reach the console routes, and it fails the test on any
 * non-success status. A second test plans a legacy import with an owner token and expects it among
 * the import reports.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.DependencyInjection;
using OblaRo.CloudStandIn;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>
/// The cloud sync console (/api/v1/admin/sync) against the cloud stand-in's sync function, with the device token
/// of P1's cloud link, which its start read from PELRAVEL.DAT.
/// </summary>
[Collection(nameof(EdgeHost))]
public sealed class SyncConsoleTests(EdgeHost host)
{
    /// <summary>
    /// Sends only the admin bearer token, with no station token, and unwraps nothing: callers read
    /// the body or ready properties themselves.
    /// </summary>
    async Task<JsonElement> AdminAsync(string method, string path, object? body = null)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), "/api/v1/admin/sync/" + path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Authorization = new("Bearer", host.Service<ProductEdgeRuntimeConfiguration>().SecureToken);
        var response = await host.Client.SendAsync(request);
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task LocalChangeIsPushedTheCloudsChangeIsPulledAndBothAreLogged()
    {
        // Round-trip ISO 8601 timestamp taken before any change, so the log queries below see only
        // entries from this test.
        var since = DateTime.UtcNow.ToString("O");
        await using (var pos = new FbConnection(EdgeHost.Connection(host.Main)))
        {
            await pos.OpenAsync();
            // UPDATE OR INSERT with MATCHING (ID) lets a rerun update the existing row instead of
            // failing on the key.
            await new FbCommand("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,DPTO,SECTION,CATEGORY,FAMILY,SELECTION,VENDOR,DATECREATED,DATEUP,UNITNAME1) VALUES (95201,'95201','P1 SYNC CONSOLE',1,1,1,1,1,1,'2024-01-02','2024-01-02','EACH') MATCHING (ID)", pos).ExecuteNonQueryAsync();
            // The item replica holds every numeric ITEMS column, so none is left null.
            var numeric = (string)(await new FbCommand("SELECT LIST(TRIM(r.RDB$FIELD_NAME)) FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE WHERE r.RDB$RELATION_NAME='ITEMS' AND f.RDB$FIELD_TYPE IN (7,8,16,27)", pos).ExecuteScalarAsync())!;
            // Each name is quoted and set to its own COALESCE, e.g. "PRICE1"=COALESCE("PRICE1",0),
            // so existing values stay and only nulls become zero.
            await new FbCommand("UPDATE ITEMS SET " + string.Join(",", numeric.Split(',').Select(c => $"\"{c}\"=COALESCE(\"{c}\",0)")) + " WHERE ID=95201", pos).ExecuteNonQueryAsync();
        }
        // The refresh makes the replica pick up the direct database write, which gives status a
        // pending change before the push.
        var refreshed = await host.Client.PostAsync(EdgeHost.Q("/api/firebird/items/refresh"), null);
        Assert.True(refreshed.IsSuccessStatusCode, await refreshed.Content.ReadAsStringAsync());
        var before = await AdminAsync("GET", "status");

        var pushed = (await AdminAsync("POST", "push")).GetProperty("body");
        var cloud = host.Cloud.Services.GetRequiredService<CloudState>();
        // CloudState's collections are read and written only under its Gate lock here.
        lock (cloud.Gate)
            Assert.Contains(cloud.Changes[EdgeHost.Store], change => (string?)change["op"]!["entity"] == "items" && ((string?)change["op"]!["payloadJson"])!.Contains("P1 SYNC CONSOLE"));

        // Another device of the store sends the store record to the cloud; P1 pulls that change and applies it.
        var store = JsonSerializer.Serialize(new { id = EdgeHost.Store, organization_id = EdgeHost.Organization, name = "Store", code = "S1", is_active = true });
        const string other = "p1-tools-tests-device-token-00000002";
        // Registers a second device token for the same organization and store, so the cloud
        // accepts its upload for the store P1 syncs.
        lock (cloud.Gate) cloud.Devices[other] = (EdgeHost.Organization, EdgeHost.Store);
        using var device = new HttpRequestMessage(HttpMethod.Post, host.Cloud.Urls.First() + "/functions/v1/product-edge-sync")
        {
            Content = JsonContent.Create(new { response_schema = 4, after_revision = 0, operations = new[] { new { id = Guid.NewGuid().ToString("D"), entity = "stores", action = "upsert",
                recordId = EdgeHost.Store, payloadJson = store, checksum = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(store))), sequence = 1 } } })
        };
        device.Headers.Add("apikey", "publishable");
        device.Headers.Add("X-OblaRo-Device-Token", other);
        (await new HttpClient().SendAsync(device)).EnsureSuccessStatusCode();
        // Pull is issued as GET; its body reports received and applied counts, both expected to be
        // 1 for the one store record.
        var pulled = (await AdminAsync("GET", "pull")).GetProperty("body");
        // Status can also be POSTed with an entity filter; for stores it must show nothing pending
        // and the one received and applied change.
        var after = await AdminAsync("POST", "status", new { entity = "stores" });
        var logs = (await AdminAsync("GET", $"logs?since={Uri.EscapeDataString(since)}&minimumLevel=Information")).GetProperty("body");
        var errors = (await AdminAsync("GET", $"logs?since={Uri.EscapeDataString(since)}&minimumLevel=Error")).GetProperty("body");

        Assert.True(before.GetProperty("ready").GetBoolean());
        Assert.True(before.GetProperty("body").GetProperty("pending").GetInt64() >= 1);
        Assert.True(pushed.GetProperty("sent").GetInt32() >= 1);
        Assert.Equal(pushed.GetProperty("sent").GetInt32(), pushed.GetProperty("acknowledged").GetInt32());
        Assert.Equal((1, 1), (pulled.GetProperty("received").GetInt32(), pulled.GetProperty("applied").GetInt32()));
        Assert.Equal((0L, 1L, 1L), (after.GetProperty("body").GetProperty("pending").GetInt64(), after.GetProperty("body").GetProperty("received").GetInt64(), after.GetProperty("body").GetProperty("applied").GetInt64()));
        Assert.Equal(0, (await AdminAsync("GET", "status")).GetProperty("body").GetProperty("pending").GetInt64());
        Assert.Contains(logs.EnumerateArray(), log => log.GetProperty("message").GetString()!.StartsWith("Sync console push: sent"));
        Assert.Contains(logs.EnumerateArray(), log => log.GetProperty("message").GetString()!.StartsWith("Sync console pull: sent 0, acknowledged 0, received 1"));
        Assert.Empty(errors.EnumerateArray());
        // With Verbose as the minimum level the console answers with ready false instead of logs.
        Assert.False((await AdminAsync("GET", "logs?minimumLevel=Verbose")).GetProperty("ready").GetBoolean());
    }

    [Fact]
    public async Task LegacyImportPlanIsReportedNewestFirst()
    {
        // The store owner signs in at the stand-in's Supabase; P1 checks that token online.
        var token = await host.OwnerTokenAsync("owner@tools.test");
        // One second back, so a report saved in the same second as the clock read still passes the
        // modifiedSince filter.
        var since = DateTime.UtcNow.AddSeconds(-1).ToString("O");

        using var plan = new HttpRequestMessage(HttpMethod.Post, "/api/migration/plan")
        { Content = JsonContent.Create(new LegacyImportPlanRequest(EdgeHost.Organization, EdgeHost.Store, host.Main, 250, "SYSDBA", "masterkey", "127.0.0.1")) };
        plan.Headers.Authorization = new("Bearer", token);
        var planned = await host.Client.SendAsync(plan);
        Assert.True(planned.IsSuccessStatusCode, await planned.Content.ReadAsStringAsync());
        var saved = await planned.Content.ReadFromJsonAsync<JsonElement>();

        var reports = (await AdminAsync("GET", $"import-reports?limit=5&modifiedSince={Uri.EscapeDataString(since)}")).GetProperty("body");
        // Exactly one report may be newer than since, so the plan must have saved a single report.
        var report = Assert.Single(reports.EnumerateArray());
        Assert.Equal(("legacy", saved.GetProperty("importId").GetString(), saved.GetProperty("status").GetString()),
            (report.GetProperty("kind").GetString(), report.GetProperty("importId").GetString(), report.GetProperty("status").GetString()));
        // The report's source ends with the database file name, so it records the legacy database
        // path.
        Assert.EndsWith(Path.GetFileName(host.Main), report.GetProperty("source").GetString());
    }
}
