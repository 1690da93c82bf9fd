extern alias cloud;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using cloud::OblaRo.CloudStandIn;
using OblaRo.ProductEdge.Testing;

namespace OblaRo.ProductEdge.Store.Tests;

/// <summary>
/// The store host started in-process on a loopback port, paired with one store whose PELRAVEL.DAT
/// names fresh POS and LOGSERVER databases from the shipped schema, set up (Firebird profile, archive
/// support) by P5 started on the same data folder, its market the cloud stand-in's, the cloud's
/// permission check out of reach, and a Store User signed in with P2's permissions.
/// </summary>
public sealed class StoreHost : IAsyncLifetime
{
    /// <summary>The store P5's setup derives from the PELRAVEL.DAT.</summary>
    public static string Organization { get; private set; } = "";
    public static string Store { get; private set; } = "";
    private static readonly string Folder = Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_DIR") ?? "/var/lib/firebird/3.0/data/oblaro-test";
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "oblaro-store-tests", Guid.NewGuid().ToString("N"));
    public string Main { get; } = Path.Combine(Folder, $"P2-{Guid.NewGuid():N}.FDB");
    public string Log { get; } = Path.Combine(Folder, $"P2LOG-{Guid.NewGuid():N}.FDB");
    public static readonly string Pictures = Path.Combine(Data, "pictures");
    public WebApplicationFactory<global::Program> Factory { get; private set; } = null!;
    public WebApplication Cloud { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public string Administrator { get; private set; } = "";
    public T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        await SchemaDatabase.CreateAsync(Main, "main.sql");
        await SchemaDatabase.CreateAsync(Log, "logserver.sql");
        Directory.CreateDirectory(Pictures);
        // The product root (OBLARO_PRODUCTEDGE_ROOT, here the data folder) holds the runtime's bin folder, served under /runtime/bin.
        Directory.CreateDirectory(Path.Combine(Data, "bin"));
        await File.WriteAllTextAsync(Path.Combine(Data, "bin", "runtime.txt"), "bin");
        await SqlAsync("INSERT INTO SETUP (ID,IMAGE_PATH) VALUES (1,@p0)", Pictures);
        Environment.SetEnvironmentVariable("OBLARO_PRODUCTEDGE_DATA", Data);
        Environment.SetEnvironmentVariable("OBLARO_PRODUCTEDGE_ROOT", Data);
        Environment.SetEnvironmentVariable("ProgramData", Data);
        var cloud = WebApplication.CreateBuilder();
        cloud.WebHost.UseUrls("http://127.0.0.1:0");
        cloud.Services.AddSingleton<CloudState>();
        Cloud = cloud.Build();
        Market.Map(Cloud);
        Supabase.Map(Cloud);
        await Cloud.StartAsync();
        // P2 has no Firebird setup of its own: P5, started on this data folder, sets the store up from its PELRAVEL.DAT.
        var pelravel = Path.Combine(Data, "PELRAVEL.DAT");
        await File.WriteAllTextAsync(pelravel, $"DB=127.0.0.1/3050:{Main}\nDBSALE=127.0.0.1/3050:{Path.Combine(Folder, "DATASALE.FDB")}\nLOGSERVER=127.0.0.1/3050:{Log}\nSTATION=1\nIDPARTNET={Guid.NewGuid():N}\n");
        await using (var p5 = await StartedProgram.StartAsync("OblaRo.ProductEdge.Server", CloudSettings()))
        {
            using var setup = await p5.Client.PostAsJsonAsync("/system/local-firebird/setup", new { workstationName = "p2-edge", pelravelDatPath = pelravel,
                firebird = new { mode = "server", database = Main, host = "127.0.0.1", port = 3050, user = "SYSDBA", password = "masterkey", charset = "UTF8" } });
            var node = JsonDocument.Parse(await setup.Content.ReadAsStringAsync()).RootElement.GetProperty("node");
            (Organization, Store) = (node.GetProperty("organizationId").GetString()!, node.GetProperty("storeId").GetString()!);
        }
        await EdgeConfigurationStore.SaveAsync(new(new Uri("http://127.0.0.1:9/"), Organization, Store, DateTimeOffset.UtcNow));
        var port = FreePort();
        Factory = new WebApplicationFactory<global::Program>().WithWebHostBuilder(host => host
            .UseSetting("urls", $"http://127.0.0.1:{port}").UseSetting("GalaxyMarketUrl", Cloud.Urls.First())
            .UseSetting("SupabaseUrl", "http://127.0.0.1:9/").UseSetting("PublishableKey", "publishable"));
        Factory.UseKestrel(port);
        Factory.StartServer();
        // The Store User signs in with the access code of her EMPLOYEE record (management, customers, inventory, POS); a wrong code is 401.
        await SqlAsync("INSERT INTO EMPLOYEE (ID,DESCRIP,PASSWORD,BACKOFFICE,MAN00,CUS00,INV00,POS00) VALUES (9601,'P2','960101',1,1,1,1,1)");
        Client = Factory.CreateClient();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client.PostAsJsonAsync("/api/local-auth/access-code", new { accessCode = "960109" })).StatusCode);
        var session = (await (await Client.PostAsJsonAsync("/api/local-auth/access-code", new { accessCode = "960101" })).Content.ReadFromJsonAsync<LocalAuthResult>())!;
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        Administrator = (await Service<LoopbackAdministrationCredentialProvider>().ReadAsync()).Secret;
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        await Cloud.DisposeAsync();
        FbConnection.ClearAllPools();
        foreach (var file in new[] { Main, Log }) await FbConnection.DropDatabaseAsync(Connection(file));
    }

    /// <summary>The cloud addresses of a program started beside P2, all the stand-in's, and this data folder.</summary>
    public Dictionary<string, string> CloudSettings()
    {
        var settings = new Dictionary<string, string> { ["DataDirectory"] = Data, ["ProgramData"] = Data };
        foreach (var name in StartedProgram.CloudUrlSettings)
            settings[name] = Cloud.Urls.First();
        return settings;
    }

    public static string Q(string path) => path + (path.Contains('?') ? "&" : "?") + $"organizationId={Organization}&storeId={Store}";

    public async Task<JsonElement> JsonAsync(HttpMethod method, string path, object? body = null, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var response = await Client.SendAsync(new HttpRequestMessage(method, Q(path)) { Content = body is null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        return text.StartsWith('{') || text.StartsWith('[') ? JsonDocument.Parse(text).RootElement.Clone() : default;
    }

    public static string Connection(string file) => SchemaDatabase.Connection(file);

    public async Task<object?> SqlAsync(string sql, params object[] values)
    {
        await using var db = new FbConnection(Connection(Main));
        await db.OpenAsync();
        await using var command = new FbCommand(sql, db);
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
        return await command.ExecuteScalarAsync();
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }
}
