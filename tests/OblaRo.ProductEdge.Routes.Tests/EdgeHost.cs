using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using OblaRo.ProductEdge.Testing;

namespace OblaRo.ProductEdge.Routes.Tests;

/// <summary>
/// P1 started in-process, its data folder fresh, its PELRAVEL.DAT naming POS, sales and log-server
/// databases made from the shipped schema in $OBLARO_TEST_FIREBIRD_DIR, its node the primary one of a test store, and
/// a Store User signed in through P1's access-code route with the permissions of the catalog, inventory and management routes.
/// </summary>
public sealed class EdgeHost : IAsyncLifetime
{
    /// <summary>
    /// These fixed IDs go into every request's query by way of Q, and into the saved connection
    /// profile.
    /// </summary>
    public const string Organization = "7c2d3e4f-0000-4000-8000-000000009901", Store = "7c2d3e4f-0000-4000-8000-000000009902";
    public static readonly string Folder = Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_DIR") ?? "/var/lib/firebird/3.0/data/oblaro-test";
    /// <summary>
    /// A fresh data folder for each process, because these fields are static.
    /// </summary>
    private static readonly string Data = Path.Combine(Path.GetTempPath(), "oblaro-routes-tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The random key makes the database file names unique per run, so separate runs never share
    /// files.
    /// </summary>
    private static readonly string Key = Guid.NewGuid().ToString("N");
    private static readonly Dictionary<string, string> Files = new()
    {
        ["POS.FDB"] = $"P1R-{Key}.FDB", ["DATASALE.FDB"] = $"P1RSALE-{Key}.FDB", ["LOGSERVER.FDB"] = $"P1RLOG-{Key}.FDB"
    };
    public WebApplicationFactory<Program> Factory { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;
    public T Service<T>() where T : notnull => Factory.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        // The databases are created before the host starts because PELRAVEL.DAT names them.
        await SchemaDatabase.CreateAsync(File("POS.FDB"), "main.sql");
        await SchemaDatabase.CreateAsync(File("DATASALE.FDB"), "sales.sql");
        await SchemaDatabase.CreateAsync(File("LOGSERVER.FDB"), "logserver.sql");
        Directory.CreateDirectory(Path.Combine(Data, "protected", "firebird"));
        var pelravel = Path.Combine(Data, "PELRAVEL.DAT");
        await System.IO.File.WriteAllTextAsync(pelravel, $"DB=127.0.0.1:{File("POS.FDB")}\nDBSALE=127.0.0.1:{File("DATASALE.FDB")}\nLOGSERVER=127.0.0.1:{File("LOGSERVER.FDB")}\n");
        await System.IO.File.WriteAllTextAsync(Path.Combine(Data, "protected", "firebird", "pelravel-dat.path"), pelravel);
        Factory = new WebApplicationFactory<Program>().WithWebHostBuilder(host => host
            .UseSetting("DataDirectory", Data).UseSetting("ListenUrl", "http://127.0.0.1:0"));
        // Set after the factory is built but before CreateClient starts the host.
        Environment.SetEnvironmentVariable("ProgramData", Path.Combine(Data, "programdata"));
        Client = Factory.CreateClient();
        // Service needs the started host, so this call comes after CreateClient.
        await Service<FirebirdConnectionProfileStore>().SaveAsync(Organization, Store, new("server", File("POS.FDB"), "127.0.0.1", 3050, "SYSDBA", "masterkey", "UTF8"));
        await CompleteSetupAsync();
        // The Store User signs in with her EMPLOYEE record's access code (inventory, purchasing, management).
        await using (var db = new FbConnection(SchemaDatabase.Connection(File("POS.FDB"))))
        {
            await db.OpenAsync();
            // The access code posted below is this row's PASSWORD. The flag columns give the
            // permissions the routes need.
            await new FbCommand("INSERT INTO EMPLOYEE (ID,DESCRIP,PASSWORD,BACKOFFICE,INV00,PUR00,MAN00) VALUES (9901,'Routes','990101',1,1,1,1)", db).ExecuteNonQueryAsync();
        }
        var session = await (await Client.PostAsJsonAsync("/api/v1/local-auth/access-code", new { accessCode = "990101" })).Content.ReadFromJsonAsync<LocalAuthResult>();
        // Every later request on Client carries this bearer token.
        Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session!.AccessToken);
    }

    /// <summary>
    /// Also used by tests to restore a completed setup after resetting it.
    /// </summary>
    public Task CompleteSetupAsync() => Service<EdgeDatabase>().SaveSystemNodeConfigurationAsync(new("Server1", "primary", true, "Store", "S1"), Organization, Store);

    public async Task DisposeAsync()
    {
        // The host is disposed and the pools cleared first, so no pooled connection is still open
        // on a file when it is dropped.
        await Factory.DisposeAsync();
        FbConnection.ClearAllPools();
        foreach (var file in Files.Keys) await FbConnection.DropDatabaseAsync(Connection(file));
    }

    public static string File(string name) => Path.Combine(Folder, Files[name]);

    private static string Connection(string name) => SchemaDatabase.Connection(File(name));

    /// <summary>The path with this store's organizationId and storeId in its query.</summary>
    public static string Q(string path) => path + (path.Contains('?') ? "&" : "?") + $"organizationId={Organization}&storeId={Store}";

    /// <summary>
    /// Fails with the method, path, status and body when the status differs from expected. A body
    /// that is not a JSON object or array yields default. Clone lets the element outlive its
    /// document.
    /// </summary>
    public async Task<JsonElement> JsonAsync(HttpMethod method, string path, object? body = null, HttpStatusCode expected = HttpStatusCode.OK)
    {
        using var response = await Client.SendAsync(new HttpRequestMessage(method, Q(path)) { Content = body is null ? null : JsonContent.Create(body) });
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(expected == response.StatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
        return text.StartsWith('{') || text.StartsWith('[') ? JsonDocument.Parse(text).RootElement.Clone() : default;
    }

    public static async Task<object?> SqlAsync(string file, string sql, params object?[] values)
    {
        await using var db = new FbConnection(Connection(file));
        await db.OpenAsync();
        await using var command = new FbCommand(sql, db);
        // The values bind as @p0, @p1 and so on, in order. A null value is sent as DBNull.
        for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        return await command.ExecuteScalarAsync();
    }
}
