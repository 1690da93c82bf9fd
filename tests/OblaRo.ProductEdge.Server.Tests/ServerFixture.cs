extern alias cloud;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using cloud::OblaRo.CloudStandIn;
using OblaRo.ProductEdge.Testing;

namespace OblaRo.ProductEdge.Server.Tests;

/// <summary>
/// P5 started in-process with its settings (environment, as EdgeOptions.Load reads them) pointed at
/// the cloud stand-in on a free loopback port, set up through its own setup route against the test
/// Firebird databases, and a store owner signed in at the stand-in's Supabase.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    public static string FirebirdDirectory =>
        Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_DIR") ?? "/var/lib/firebird/3.0/data/oblaro-test";
    /// <summary>This run's own POS database: P5's setup changes its schema (archive support), which no other test project may see half done (left in the folder: P5 keeps it attached to the end).</summary>
    public static readonly string Main = Path.Combine(FirebirdDirectory, $"P5-{Guid.NewGuid():N}.FDB");
    public WebApplication Cloud = null!;
    public WebApplicationFactory<global::Program> Host = null!;
    public HttpClient Client = null!;
    public string CloudUrl = "", DataDirectory = "", Pelravel = "", Organization = "", Store = "", Token = "", DeviceToken = "p5" + Guid.NewGuid().ToString("N");
    public JsonObject Setup = null!;
    /// <summary>The store's one market token: the connector binds the store to the market company the first token opens.</summary>
    public readonly string MarketToken = "gm_" + Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public async Task InitializeAsync()
    {
        var cloud = WebApplication.CreateBuilder();
        cloud.WebHost.UseUrls("http://127.0.0.1:0");
        cloud.Services.AddSingleton<CloudState>();
        Cloud = cloud.Build();
        cloud::OblaRo.CloudStandIn.Supabase.Map(Cloud);
        Market.Map(Cloud);
        Providers.Map(Cloud);
        cloud::OblaRo.CloudStandIn.KitchenHub.Map(Cloud);
        await Cloud.StartAsync();
        CloudUrl = Cloud.Urls.First();

        DataDirectory = Path.Combine(Path.GetTempPath(), "oblaro-p5-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(DataDirectory, "pos"));
        Pelravel = Path.Combine(DataDirectory, "pos", "PELRAVEL.DAT");
        string Db(string file) => "127.0.0.1/3050:" + Path.Combine(FirebirdDirectory, file);
        await OblaRo.ProductEdge.Testing.SchemaDatabase.CreateAsync(Main, "main.sql", "main-restaurant.sql");
        // A fresh IDPARTNET per run gives this run its own organization and store; the cloud-link
        // tag gives the edge its device token.
        await File.WriteAllTextAsync(Pelravel, $"DB=127.0.0.1/3050:{Main}\nDBSALE={Db("DATASALE.FDB")}\nLOGSERVER={Db("LOGSERVER.FDB")}\nSTATION=1\nIDPARTNET={Guid.NewGuid():N}\nPRODUCTEDGETOKEN={DeviceToken}\n");
        await ExecuteAsync("UPDATE OR INSERT INTO COMPANY (ID, DESCRIP) VALUES (1, 'P5 Test Market') MATCHING (ID)");
        // The market needs the store's one tax setup row (ID 1) to give an item its tax profile.
        await ExecuteAsync("UPDATE OR INSERT INTO TAXTABLE (ID, NAMETAX1, VALUETAX1, NAMETAX2, VALUETAX2, NAMETAX3, VALUETAX3, NAMETAX4, VALUETAX4, NAMETAX5, VALUETAX5) "
            + "VALUES (1, 'State', 8.25, 'City', 1, 'Tax 3', 0, 'Tax 4', 0, 'Tax 5', 0) MATCHING (ID)");
        foreach (var setting in StartedProgram.CloudUrlSettings)
            Environment.SetEnvironmentVariable(setting, CloudUrl);
        Environment.SetEnvironmentVariable("DataDirectory", DataDirectory);
        Environment.SetEnvironmentVariable("ProgramData", DataDirectory);
        Environment.SetEnvironmentVariable("PublishableKey", "publishable");
        // Kestrel on a free loopback port, so the setup routes see a loopback caller.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        Environment.SetEnvironmentVariable("ListenUrl", $"http://127.0.0.1:{port}");
        Host = new WebApplicationFactory<global::Program>();
        Host.UseKestrel();
        Host.StartServer();
        Client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        var setup = await Client.PostAsJsonAsync("/system/local-firebird/setup", SetupRequest());
        Setup = (await setup.Content.ReadFromJsonAsync<JsonObject>())!;
        Assert.True(setup.IsSuccessStatusCode, Setup.ToJsonString());
        Organization = (string)Setup["node"]!["organizationId"]!;
        Store = (string)Setup["node"]!["storeId"]!;

        // The store owner signs in at the stand-in's Supabase, as the back office does.
        using var cloudClient = new HttpClient { BaseAddress = new Uri(CloudUrl) };
        cloudClient.DefaultRequestHeaders.Add("apikey", "publishable");
        var email = $"owner-{Guid.NewGuid():N}@p5.test";
        var user = await (await cloudClient.PostAsJsonAsync("/auth/v1/signup", new { email, password = "p5-secret" })).Content.ReadFromJsonAsync<JsonObject>();
        await cloudClient.PostAsJsonAsync("/rest/v1/organization_users", new { user_id = (string)user!["id"]!, organization_id = Organization, role = "owner" });
        var session = await (await cloudClient.PostAsJsonAsync("/auth/v1/token?grant_type=password", new { email, password = "p5-secret" })).Content.ReadFromJsonAsync<JsonObject>();
        Token = (string)session!["access_token"]!;
        await cloudClient.PostAsJsonAsync("/rest/v1/product_edge_devices", new { device_token = DeviceToken, organization_id = Organization, store_id = Store });
        // The store's market token is saved by P1 (no P5 route saves it), started on P5's data folder and key ring.
        await StartedProgram.SaveMarketTokenThroughP1Async(DataDirectory, DataDirectory, Organization, Store, MarketToken, new Dictionary<string, string>());
    }

    public object SetupRequest(string password = "masterkey") => new
    {
        workstationName = "p5-edge",
        pelravelDatPath = Pelravel,
        firebird = new { mode = "server", database = Main, host = "127.0.0.1", port = 3050, user = "SYSDBA", password, charset = "NONE" },
    };

    /// <summary>A request as the signed-in owner sends it; /v1/system routes take the store in the query.</summary>
    public HttpRequestMessage Owner(HttpMethod method, string path, object? body = null)
    {
        var separator = path.Contains('?') ? "&" : "?";
        var request = new HttpRequestMessage(method, path.StartsWith("/v1/system/") ? $"{path}{separator}organizationId={Organization}&storeId={Store}" : path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body is not null) request.Content = JsonContent.Create(body);
        return request;
    }

    /// <summary>Restaurant and QR writes also name the origin the caller read.</summary>
    public async Task<(int Status, JsonNode? Body)> SendAsync(HttpMethod method, string path, object? body = null, string? origin = null)
    {
        using var request = Owner(method, path, body);
        if (origin is not null) request.Headers.Add("X-OblaRo-Restaurant-Origin", origin);
        using var response = await Client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return ((int)response.StatusCode, text.Length == 0 ? null : JsonNode.Parse(text));
    }

    /// <summary>An item chosen for (or withdrawn from) the online store with the revision just read, as the back office sends it.</summary>
    public async Task<(int Status, JsonNode? Body)> ChooseOnlineAsync(int itemId, Guid operation, bool enabled = true)
    {
        var (_, current) = await SendAsync(HttpMethod.Get, $"/v1/system/items/{itemId}/publication");
        return await SendAsync(HttpMethod.Put, $"/v1/system/items/{itemId}/publication", new { operationId = operation.ToString(), channel = "onlineStore", enabled, expectedRevision = (string?)current!["revision"] });
    }

    /// <summary>The market sync's answer for a publication once it is no longer pending (30 s at most).</summary>
    public async Task<JsonNode> SyncOutcomeAsync(int itemId, Guid operation)
    {
        var sync = (await SendAsync(HttpMethod.Get, $"/v1/system/items/{itemId}/publication/sync/{operation}")).Body!;
        for (var i = 0; i < 60 && (bool)sync["pending"]!; i++, await Task.Delay(500))
            sync = (await SendAsync(HttpMethod.Get, $"/v1/system/items/{itemId}/publication/sync/{operation}")).Body!;
        return sync;
    }

    /// <summary>The POS picture folder (SETUP.IMAGE_PATH) under the data folder, holding a 1x1 PNG under each name given.</summary>
    public async Task<string> PhotoFolderAsync(params string[] pngs)
    {
        var folder = Path.Combine(DataDirectory, "photos");
        Directory.CreateDirectory(folder);
        foreach (var png in pngs)
            await File.WriteAllBytesAsync(Path.Combine(folder, png), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));
        await ExecuteAsync("UPDATE OR INSERT INTO SETUP (ID, IMAGE_PATH) VALUES (1, @root) MATCHING (ID)", ("root", folder));
        return folder;
    }

    public static async Task<object?> ExecuteAsync(string sql, params (string Name, object? Value)[] parameters)
    {
        await using var connection = new FbConnection(new FbConnectionStringBuilder
        {
            DataSource = "127.0.0.1", Port = 3050, Database = Main,
            UserID = "SYSDBA", Password = "masterkey", Charset = "NONE", Pooling = false
        }.ConnectionString);
        await connection.OpenAsync();
        await using var command = new FbCommand(sql, connection);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return await command.ExecuteScalarAsync();
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await Host.DisposeAsync();
        await Cloud.DisposeAsync();
    }
}

[CollectionDefinition(nameof(ServerFixture))]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;
