extern alias standin;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using System.Net.Http.Json;
using standin::OblaRo.CloudStandIn;

namespace OblaRo.ProductEdge.Management.Tests;

/// <summary>
/// P3 started on a loopback port against the test Firebird databases, its cloud settings pointed at
/// the cloud stand-in, a Firebird profile and a primary node saved through its own services, and a
/// local Store User signed in with the purchasing and setup permissions (not inventory.items).
/// </summary>
public sealed class ManagementHost : IAsyncLifetime
{
    internal const string Organization = "6f2d1c9a-4b1e-4e51-9a40-000000009601", Store = "6f2d1c9a-4b1e-4e51-9a40-000000009602";
    private WebApplication cloud = null!;
    internal WebApplicationFactory<global::Program> Factory = null!;
    internal HttpClient Client = null!;
    internal string DataDirectory = Path.Combine(Path.GetTempPath(), "oblaro-p3-tests", Guid.NewGuid().ToString("N"));
    internal static string FirebirdDirectory => Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_DIR") ?? "/var/lib/firebird/3.0/data/oblaro-test";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the system pick a free port. The chosen address is only known from
        // cloud.Urls after StartAsync, so every cloud.Urls use below must come after it.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSingleton<CloudState>();
        cloud = builder.Build();
        Supabase.Map(cloud);
        Market.Map(cloud);
        await cloud.StartAsync();
        var updateLink = Directory.CreateDirectory(Path.Combine(DataDirectory, "update-link")).FullName;
        // These are set before the factory is created because the app reads its configuration when
        // its host is built. A null value removes any ListenUrl inherited from the machine, so the
        // factory's own server address is used.
        foreach (var (name, value) in new[] { ("DataDirectory", DataDirectory), ("LicenseUrl", cloud.Urls.First() + "/license"), ("LegacyServerSoftwarePath", updateLink),
            ("SupabaseUrl", cloud.Urls.First()), ("PublishableKey", "publishable"), ("ProviderGatewayUrl", cloud.Urls.First()), ("InvoiceCloudUrl", cloud.Urls.First()), ("Role", "management"), ("ListenUrl", null), ("ProgramData", DataDirectory) })
            Environment.SetEnvironmentVariable(name, value);
        Factory = new WebApplicationFactory<global::Program>();
        // UseKestrel(0) serves on a real loopback socket with a free port, and it must be called
        // before StartServer.
        Factory.UseKestrel(0);
        Factory.StartServer();
        Client = Factory.CreateClient();
        var services = Factory.Services;
        await services.GetRequiredService<FirebirdConnectionProfileStore>().SaveAsync(Organization, Store,
            new FirebirdConnectionProfileWrite("server", Path.Combine(FirebirdDirectory, "POS.FDB"), "127.0.0.1", 3050, "SYSDBA", "masterkey", "UTF8"));
        var pelravel = Path.Combine(DataDirectory, "PELRAVEL.DAT");
        await File.WriteAllTextAsync(pelravel, $"DB=127.0.0.1:{FirebirdDirectory}/POS.FDB\nDBSALE=127.0.0.1:{FirebirdDirectory}/DATASALE.FDB\n");
        // The protected/firebird directory is not created here, and File.WriteAllTextAsync does
        // not create directories, so it must already exist by this point.
        await File.WriteAllTextAsync(Path.Combine(DataDirectory, "protected", "firebird", "pelravel-dat.path"), pelravel);
        var database = services.GetRequiredService<EdgeDatabase>();
        await database.SaveSystemNodeConfigurationAsync(new SystemNodeConfigurationWrite("Server1", "primary", true, "Store", "S1"), Organization, Store);
        // The Store User signs in with the access code of her EMPLOYEE record; a wrong code is 401.
        await ExecuteAsync("POS.FDB", "UPDATE OR INSERT INTO EMPLOYEE (ID,DESCRIP,PASSWORD,BACKOFFICE,PUR00,MAN03,MAN10) VALUES (9601,'Ana','960101',1,1,1,1) MATCHING (ID)");
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await Client.PostAsJsonAsync("/api/local-auth/access-code", new { accessCode = "960109" })).StatusCode);
        var session = await (await Client.PostAsJsonAsync("/api/local-auth/access-code", new { accessCode = "960101" })).Content.ReadFromJsonAsync<LocalAuthResult>();
        // Every later request on Client carries this Store User session. Tests that need another
        // identity, or none, build their own client from Factory.
        Client.DefaultRequestHeaders.Authorization = new("Bearer", session!.AccessToken);
    }

    public async Task DisposeAsync()
    {
        await Factory.DisposeAsync();
        await cloud.DisposeAsync();
    }

    internal string CloudUrl => cloud.Urls.First();

    /// <summary>
    /// A path that already has a query gets '&amp;', otherwise '?'. For example, "/a?x=1" becomes
    /// "/a?x=1&amp;organizationId=…&amp;storeId=…".
    /// </summary>
    internal static string Query(string path) => $"{path}{(path.Contains('?') ? '&' : '?')}organizationId={Organization}&storeId={Store}";

    internal static async Task ExecuteAsync(string database, string sql)
    {
        await using var connection = new FirebirdSql.Data.FirebirdClient.FbConnection(new FirebirdSql.Data.FirebirdClient.FbConnectionStringBuilder
        { DataSource = "127.0.0.1", Port = 3050, Database = Path.Combine(FirebirdDirectory, database), UserID = "SYSDBA", Password = "masterkey", Charset = "UTF8", Pooling = false }.ConnectionString);
        await connection.OpenAsync();
        await new FirebirdSql.Data.FirebirdClient.FbCommand(sql, connection).ExecuteNonQueryAsync();
    }
}

/// <summary>
/// Every class in the P3 collection shares this one ManagementHost, and xUnit runs them one after
/// another, so database rows and licence files carry over between tests.
/// </summary>
[CollectionDefinition("P3")]
public sealed class ManagementCollection : ICollectionFixture<ManagementHost>;
