using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using OblaRo.CloudStandIn;
using OblaRo.ProductEdge.Testing;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>
/// P1 started in-process on a loopback port, with the cloud stand-in's providers, market and Supabase (where P1 is a
/// registered sync device, its device token kept in PELRAVEL.DAT as the cloud link keeps it) on another, one
/// store whose Firebird profile and PELRAVEL.DAT name fresh POS and LOGSERVER databases from the shipped schema (its SETUP row
/// pointing at a picture folder), its setup completed by the owner through P1, and a Store User signed in with her access code.
/// One P1 per test run: its start keeps the running store in static fields.
/// </summary>
[CollectionDefinition(nameof(EdgeHost))]
public sealed class EdgeHostCollection : ICollectionFixture<EdgeHost>;

public sealed class EdgeHost : IAsyncLifetime
{
    public const string Organization = "7d2e3f4a-0000-4000-8000-000000001001", Store = "7d2e3f4a-0000-4000-8000-000000001002";
    public const string DeviceToken = "p1-tools-tests-device-token-00000001";
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "oblaro-tools-tests", Guid.NewGuid().ToString("N"));
    public string Main { get; } = Path.Combine(Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_DIR") ?? "/var/lib/firebird/3.0/data/oblaro-test", $"P1T-{Guid.NewGuid():N}.FDB");
    public string Log { get; } = Path.Combine(Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_DIR") ?? "/var/lib/firebird/3.0/data/oblaro-test", $"P1TLOG-{Guid.NewGuid():N}.FDB");
    public string Pictures { get; } = Path.Combine(Data, "pictures");
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public WebApplication Cloud { get; private set; } = null!;
    /// <summary>Whether the cloud stand-in could bind 127.0.0.1:443 (root here) to serve its product pictures over https.</summary>
    public bool PicturesOverHttps { get; private set; }
    public string CloudUrl => Cloud.Urls.First(url => url.StartsWith("http:"));
    public T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        var cloud = WebApplication.CreateBuilder();
        cloud.WebHost.UseUrls("http://127.0.0.1:0");
        cloud.Services.AddSingleton<CloudState>();
        // Its product pictures also over https on 127.0.0.1:443, its certificate trusted by this process (P1 runs in it) alone;
        // OpenSSL reads SSL_CERT_FILE from the process environment when .NET first builds a chain, which is still to come.
        var certificate = Path.Combine(Directory.CreateDirectory(Data).FullName, "cloud-certificate.pem");
        if (PicturesOverHttps = Providers.ServePicturesOverHttps(cloud, certificate)) setenv("SSL_CERT_FILE", certificate, 1);
        Cloud = cloud.Build();
        Providers.Map(Cloud);
        Market.Map(Cloud);
        Supabase.Map(Cloud);
        await Cloud.StartAsync();
        var cloudUrl = CloudUrl;
        Cloud.Services.GetRequiredService<CloudState>().Devices[DeviceToken] = (Organization, Store);

        await SchemaDatabase.CreateAsync(Log, "logserver.sql");
        await SchemaDatabase.CreateAsync(Main, "main.sql");
        await using (var db = new FbConnection(Connection(Main)))
        {
            await db.OpenAsync();
            await using var setup = new FbCommand("INSERT INTO SETUP (ID,IMAGE_PATH) VALUES (1,@path)", db);
            setup.Parameters.AddWithValue("@path", Pictures);
            await setup.ExecuteNonQueryAsync();
            await new FbCommand("INSERT INTO EMPLOYEE (ID,DESCRIP,PASSWORD,BACKOFFICE,INV06,MAN03) VALUES (10001,'P1','100011',1,1,1)", db).ExecuteNonQueryAsync();
            await new FbCommand("INSERT INTO DPTO (ID,DESCRIP) VALUES (1,'P1 GROCERY')", db).ExecuteNonQueryAsync();
        }
        Directory.CreateDirectory(Pictures);

        Environment.SetEnvironmentVariable("ProgramData", Data);
        var port = FreePort();
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
            .UseSetting("DataDirectory", Path.Combine(Data, "edge")).UseSetting("ListenUrl", $"http://127.0.0.1:{port}").UseSetting("DiscoveryPort", FreePort().ToString())
            .UseSetting("GoUpcUrl", cloudUrl).UseSetting("UpcItemDbUrl", cloudUrl).UseSetting("OpenAiUrl", cloudUrl).UseSetting("ProviderGatewayUrl", cloudUrl).UseSetting("PhotoHostUrl", cloudUrl).UseSetting("GalaxyMarketUrl", cloudUrl)
            .UseSetting("SupabaseUrl", cloudUrl).UseSetting("PublishableKey", "publishable"));
        Factory.UseKestrel(port);
        Factory.StartServer();
        await Service<FirebirdConnectionProfileStore>().SaveAsync(Organization, Store, new("server", Main, "127.0.0.1", 3050, "SYSDBA", "masterkey", "UTF8"));
        var pelravel = Path.Combine(Data, "PELRAVEL.DAT");
        await File.WriteAllTextAsync(pelravel, $"DB=127.0.0.1:{Main}\nLOGSERVER=127.0.0.1:{Log}\nPRODUCTEDGETOKEN={DeviceToken}\n");
        await File.WriteAllTextAsync(Path.Combine(Data, "edge", "protected", "firebird", "pelravel-dat.path"), pelravel);
        var database = Service<EdgeDatabase>();
        await database.SaveSystemNodeConfigurationAsync(new("Server1", "primary", true, "Store", "S1"), Organization, Store);
        // The owner completes P1's setup on the DPTO preview; it installs the archive support in the POS database.
        using (var owner = Factory.CreateClient())
        {
            owner.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", await OwnerTokenAsync("setup@tools.test"));
            (await owner.GetAsync(Q("/api/firebird/departments"))).EnsureSuccessStatusCode();
            var completed = await owner.PostAsJsonAsync(Q("/api/setup/complete"), new { storeName = "Store", storeCode = "S1" });
            Assert.True(completed.IsSuccessStatusCode, await completed.Content.ReadAsStringAsync());
        }
        // P1 takes its cloud link's device token from PELRAVEL.DAT, as on every start.
        for (var tries = 0; Service<IOptions<EdgeOptions>>().Value.DeviceToken != DeviceToken && tries < 100; tries++) await Task.Delay(100);
        Client = Factory.CreateClient();
        // The Store User signs in with the access code of her EMPLOYEE record (items, store setup); a wrong code is 401.
        var signIn = await Client.PostAsJsonAsync("/api/v1/local-auth/access-code", new { accessCode = "100011" });
        var session = (await signIn.Content.ReadFromJsonAsync<LocalAuthResult>())!;
        Assert.Equal(HttpStatusCode.Unauthorized, (await Client.PostAsJsonAsync("/api/v1/local-auth/access-code", new { accessCode = "100019" })).StatusCode);
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
    }

    /// <summary>The access token of a new owner of the organization, signed in at the stand-in's Supabase.</summary>
    public async Task<string> OwnerTokenAsync(string email)
    {
        using var cloud = new HttpClient { BaseAddress = new Uri(CloudUrl) };
        cloud.DefaultRequestHeaders.Add("apikey", "publishable");
        var login = new { email, password = "owner-password" };
        var user = await (await cloud.PostAsJsonAsync("/auth/v1/signup", login)).Content.ReadFromJsonAsync<System.Text.Json.JsonElement>();
        (await cloud.PostAsJsonAsync("/rest/v1/organization_users", new { user_id = user.GetProperty("id").GetString(), organization_id = Organization, role = "owner" })).EnsureSuccessStatusCode();
        return (await (await cloud.PostAsJsonAsync("/auth/v1/token?grant_type=password", login)).Content.ReadFromJsonAsync<System.Text.Json.JsonElement>()).GetProperty("access_token").GetString()!;
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        await Cloud.DisposeAsync();
        FbConnection.ClearAllPools();
        foreach (var file in new[] { Main, Log }) await FbConnection.DropDatabaseAsync(Connection(file));
    }

    /// <summary>The path with this store's organizationId and storeId in its query.</summary>
    public static string Q(string path) => path + (path.Contains('?') ? "&" : "?") + $"organizationId={Organization}&storeId={Store}";

    public static string Connection(string file) => SchemaDatabase.Connection(file);

    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }
}
