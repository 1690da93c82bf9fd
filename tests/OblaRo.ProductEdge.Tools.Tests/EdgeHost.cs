using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using OblaRo.CloudStandIn;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>
/// P1 started in-process on a loopback port, with the cloud stand-in's providers on another, one
/// store whose Firebird profile names a fresh POS database from the shipped schema (its SETUP row
/// pointing at a picture folder), and a Store User session holding the permissions the jobs use.
/// </summary>
public sealed class EdgeHost : IAsyncLifetime
{
    public const string Organization = "7d2e3f4a-0000-4000-8000-000000001001", Store = "7d2e3f4a-0000-4000-8000-000000001002";
    public static readonly string Data = Path.Combine(Path.GetTempPath(), "oblaro-tools-tests", Guid.NewGuid().ToString("N"));
    public string Main { get; } = Path.Combine(Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_DIR") ?? "/var/lib/firebird/3.0/data/oblaro-test", $"P1T-{Guid.NewGuid():N}.FDB");
    public string Pictures { get; } = Path.Combine(Data, "pictures");
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public WebApplication Cloud { get; private set; } = null!;
    public T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        var cloud = WebApplication.CreateBuilder();
        cloud.WebHost.UseUrls("http://127.0.0.1:0");
        cloud.Services.AddSingleton<CloudState>();
        Cloud = cloud.Build();
        Providers.Map(Cloud);
        await Cloud.StartAsync();
        var cloudUrl = Cloud.Urls.First();

        var connection = new FbConnectionStringBuilder { DataSource = "127.0.0.1", Port = 3050, Database = Main, UserID = "SYSDBA", Password = "masterkey", Charset = "UTF8", Pooling = false }.ConnectionString;
        await FbConnection.CreateDatabaseAsync(connection);
        var folder = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "004_OblaRoProductEdge", "schema"))) folder = Path.GetDirectoryName(folder)!;
        await using (var db = new FbConnection(connection))
        {
            await db.OpenAsync();
            var script = new FbScript(await File.ReadAllTextAsync(Path.Combine(folder, "004_OblaRoProductEdge", "schema", "main.sql")));
            script.Parse();
            var batch = new FbBatchExecution(db);
            batch.AppendSqlStatements(script);
            await batch.ExecuteAsync();
            await using var setup = new FbCommand("INSERT INTO SETUP (ID,IMAGE_PATH) VALUES (1,@path)", db);
            setup.Parameters.AddWithValue("@path", Pictures);
            await setup.ExecuteNonQueryAsync();
        }
        Directory.CreateDirectory(Pictures);

        Environment.SetEnvironmentVariable("ProgramData", Data);
        var port = FreePort();
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
            .UseSetting("DataDirectory", Path.Combine(Data, "edge")).UseSetting("ListenUrl", $"http://127.0.0.1:{port}").UseSetting("DiscoveryPort", FreePort().ToString())
            .UseSetting("GoUpcUrl", cloudUrl).UseSetting("UpcItemDbUrl", cloudUrl).UseSetting("OpenAiUrl", cloudUrl).UseSetting("PhotoHostUrl", cloudUrl));
        Factory.UseKestrel(port);
        Factory.StartServer();
        await Service<FirebirdConnectionProfileStore>().SaveAsync(Organization, Store, new("server", Main, "127.0.0.1", 3050, "SYSDBA", "masterkey", "UTF8"));
        var database = Service<EdgeDatabase>();
        await database.SaveSystemNodeConfigurationAsync(new("Server1", "primary", true, "Store", "S1"), Organization, Store);
        var session = await database.CreateFirebirdEmployeeSessionAsync(new(10001, "P1", "manager", ["inventory.items", "management.store_setup"], true, true, false));
        Client = Factory.CreateClient();
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        await Cloud.DisposeAsync();
        FbConnection.ClearAllPools();
        await FbConnection.DropDatabaseAsync(new FbConnectionStringBuilder { DataSource = "127.0.0.1", Port = 3050, Database = Main, UserID = "SYSDBA", Password = "masterkey", Pooling = false }.ConnectionString);
    }

    /// <summary>The path with this store's organizationId and storeId in its query.</summary>
    public static string Q(string path) => path + (path.Contains('?') ? "&" : "?") + $"organizationId={Organization}&storeId={Store}";

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
    }
}
