using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;

namespace OblaRo.ProductEdge.LocalConsole.Tests;

/// <summary>
/// The built local console (P4) started on a free loopback port over its own data folder: a primary
/// node of a new store whose Firebird profile and PELRAVEL.DAT point at the test databases, a manager
/// signed in through its access-code route, and a loopback stand-in of the Product Edge API it bridges to
/// (the cloud stand-in's side kitchens, icon search and player menu copies).
/// </summary>
public sealed class LocalConsoleHost : IAsyncLifetime
{
    private Process? process;
    private readonly System.Text.StringBuilder output = new();
    private WebApplication? api;
    public string Organization { get; } = Guid.NewGuid().ToString();
    public string Store { get; } = Guid.NewGuid().ToString();
    public string Data { get; private set; } = "";
    public EdgeDatabase Database { get; private set; } = null!;
    public FirebirdConnectionProfileStore Profiles { get; private set; } = null!;
    public IOptions<EdgeOptions> Options { get; private set; } = null!;
    public HttpClient Client { get; } = new();
    public string Session { get; private set; } = "";
    public string ApiUrl { get; private set; } = "";
    public string Scope => $"organizationId={Organization}&storeId={Store}";

    public static string FirebirdDirectory => Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_DIR") ?? "/var/lib/firebird/3.0/data/oblaro-test";

    public async Task InitializeAsync()
    {
        var home = Path.Combine(Path.GetTempPath(), "oblaro-p4-tests", Guid.NewGuid().ToString("N"));
        Data = Path.Combine(home, "OblaRo", "ProductEdge");
        Options = Microsoft.Extensions.Options.Options.Create(new EdgeOptions { DataDirectory = Data });
        Database = new EdgeDatabase(Options);
        await Database.InitializeAsync();
        await Database.SaveSystemNodeConfigurationAsync(new SystemNodeConfigurationWrite("Server1", "primary", true, "Store", "S1"), Organization, Store);
        Profiles = new FirebirdConnectionProfileStore(DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(Data, "product-edge", "keys")),
            builder => builder.SetApplicationName(ProductInformation.Name)), new LegacyFirebirdPathResolver(), Options);
        await Profiles.SaveAsync(Organization, Store, new FirebirdConnectionProfileWrite("server", Path.Combine(FirebirdDirectory, "POS.FDB"), "127.0.0.1", 3050, "SYSDBA", "masterkey", "UTF8"));
        var pelravel = Path.Combine(Data, "PELRAVEL.DAT");
        await File.WriteAllTextAsync(pelravel, $"DB=127.0.0.1:{Path.Combine(FirebirdDirectory, "POS.FDB")}\nLOGSERVER=127.0.0.1:{Path.Combine(FirebirdDirectory, "LOGSERVER.FDB")}\n");
        await File.WriteAllTextAsync(Path.Combine(Data, "protected", "firebird", "pelravel-dat.path"), pelravel);
        var token = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        await File.WriteAllTextAsync(Path.Combine(Data, "local-console.token"), token);

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSingleton<OblaRo.CloudStandIn.CloudState>();
        api = builder.Build();
        OblaRo.CloudStandIn.SideKitchens.Map(api);
        OblaRo.CloudStandIn.Supabase.Map(api);
        await api.StartAsync();

        var port = FreePort();
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var start = new ProcessStartInfo("dotnet", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../..",
            $"OblaRo.ProductEdge/hosts/OblaRo.ProductEdge.LocalConsole/bin/{configuration}/net10.0/OblaRo.ProductEdge.LocalConsole.dll")))
        { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["XDG_DATA_HOME"] = start.Environment["ProgramData"] = home;
        start.Environment["OBLARO_LOCAL_CONSOLE_URL"] = $"http://127.0.0.1:{port}";
        start.Environment["OblaRo__ProductEdgeApiUrl"] = ApiUrl = api.Urls.First();
        start.Environment["SupabaseUrl"] = ApiUrl;
        start.Environment["PublishableKey"] = "publishable";
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, line) => output.AppendLine(line.Data);
        process.ErrorDataReceived += (_, line) => output.AppendLine(line.Data);
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        Client.BaseAddress = new Uri($"http://127.0.0.1:{port}");
        Client.DefaultRequestHeaders.Add(TokenHeader, token);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                if ((await Client.GetAsync("/api/digital-menu/player")).IsSuccessStatusCode) break;
            }
            catch (HttpRequestException) when (attempt < 100 && !process.HasExited)
            {
            }
            catch (HttpRequestException exception)
            {
                throw new InvalidOperationException("The local console did not start: " + output, exception);
            }
            await Task.Delay(200);
        }
        // A manager of the store signs in with her EMPLOYEE record's access code (items, stations,
        // time clock, reports and dashboard).
        await ExecuteAsync("UPDATE OR INSERT INTO EMPLOYEE (ID,DESCRIP,PASSWORD,BACKOFFICE,DAS00,INV00,MAN00,CLO00,REP00) VALUES (9811,'P4','981101',1,1,1,1,1,1) MATCHING (ID)");
        Session = await SignInAsync("981101");
    }

    /// <summary>Signs in through the console's access-code route; the session's token, or "" when refused.</summary>
    public async Task<string> SignInAsync(string accessCode)
    {
        using var response = await Client.PostAsJsonAsync("/api/local-auth/access-code", new { accessCode });
        return response.IsSuccessStatusCode ? (await response.Content.ReadFromJsonAsync<LocalAuthResult>())!.AccessToken : "";
    }

    /// <summary>ProductEdgeDefaults.LocalTokenHeader of the host.</summary>
    public const string TokenHeader = "X-ProductEdge-Header";

    public HttpRequestMessage Request(HttpMethod method, string path, object? body = null, string? bearer = null)
    {
        var message = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer ?? Session);
        return message;
    }

    /// <summary>Runs one statement on the POS database; a query's first value, or else null.</summary>
    public static async Task<object?> ExecuteAsync(string sql)
    {
        await using var connection = new FirebirdSql.Data.FirebirdClient.FbConnection($"DataSource=127.0.0.1;Port=3050;Database={Path.Combine(FirebirdDirectory, "POS.FDB")};User=SYSDBA;Password=masterkey;Charset=UTF8;Pooling=false");
        await connection.OpenAsync();
        return await new FirebirdSql.Data.FirebirdClient.FbCommand(sql, connection).ExecuteScalarAsync();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async Task DisposeAsync()
    {
        if (process is { HasExited: false }) { process.Kill(true); await process.WaitForExitAsync(); }
        if (api is not null) await api.DisposeAsync();
    }
}

[CollectionDefinition(nameof(LocalConsoleHost))]
public sealed class LocalConsoleCollection : ICollectionFixture<LocalConsoleHost>;
