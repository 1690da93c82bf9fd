using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using OblaRo.CloudStandIn;

namespace OblaRo.ProductEdge.App.Tests;

/// <summary>
/// P1 started from this output (OblaRo.ProductEdge.dll) on a free loopback port with its own data
/// folders, its SupabaseUrl pointed at the cloud stand-in run here, where the test user owns the
/// organization; beside it a copy of the test POS.FDB with the PELRAVEL.DAT an installed POS keeps.
/// </summary>
public sealed class P1Host : IAsyncLifetime
{
    public const string Org = "7d0c5e1a-3b2f-4c8e-9a61-0f1e2d3c4b5a", Store = "c3e1a2b4-5d6f-4a7b-8c9d-0e1f2a3b4c5d";
    public static string FirebirdDirectory =>
        System.Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_DIR") ?? "/var/lib/firebird/3.0/data/oblaro-test";
    public static string MainDatabase => Path.Combine(FirebirdDirectory, "POS.FDB");

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "oblaro-p1", Guid.NewGuid().ToString("N"));
    public string PosCopy => Path.Combine(Root, "pos", "POS.FDB");
    public string PelravelDat => Path.Combine(Root, "pos", "PELRAVEL.DAT");
    public string Url { get; private set; } = "";
    public string Token { get; private set; } = "";
    public int DiscoveryPort { get; } = FreePort(SocketType.Dgram, ProtocolType.Udp);
    public HttpClient Http { get; } = new();
    readonly StringBuilder log = new();
    WebApplication cloud = null!;
    Process p1 = null!;

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSingleton<CloudState>();
        cloud = builder.Build();
        Supabase.Map(cloud);
        await cloud.StartAsync();
        var cloudUrl = cloud.Urls.First();
        Token = await SignInOwnerAsync(cloudUrl);

        Directory.CreateDirectory(Path.GetDirectoryName(PosCopy)!);
        // The Firebird server holds the live database open (and locked) while other tests use it.
        await using (var source = new FileStream(MainDatabase, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        await using (var copy = File.Create(PosCopy)) await source.CopyToAsync(copy);
        await File.WriteAllTextAsync(PelravelDat, $"DB=127.0.0.1:{MainDatabase}\nSTATION=3\nIDPARTNET=9301\n");
        // Where Windows is absent there is no C:\OblaRo\PELRAVEL.DAT: the location is the one setup records.
        Directory.CreateDirectory(Path.Combine(Root, "data", "protected", "firebird"));
        await File.WriteAllTextAsync(Path.Combine(Root, "data", "protected", "firebird", "pelravel-dat.path"), PelravelDat);

        Url = "http://127.0.0.1:" + FreePort(SocketType.Stream, ProtocolType.Tcp);
        await StartAsync();
    }

    /// <summary>P1 stopped and started again on the same folders and port.</summary>
    public async Task RestartAsync()
    {
        p1.Kill(entireProcessTree: true);
        await p1.WaitForExitAsync();
        await StartAsync();
    }

    async Task StartAsync()
    {
        var start = Start([], Settings());
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        p1 = Process.Start(start)!;
        p1.OutputDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
        p1.ErrorDataReceived += (_, line) => { lock (log) log.AppendLine(line.Data); };
        p1.BeginOutputReadLine();
        p1.BeginErrorReadLine();
        for (var tries = 0; ; tries++)
        {
            try { if ((await Http.GetAsync(Url + "/health")).IsSuccessStatusCode) break; }
            catch (HttpRequestException) when (tries < 120 && !p1.HasExited) { }
            await Task.Delay(500);
            if (p1.HasExited || tries >= 120) throw new InvalidOperationException("P1 did not start:\n" + log);
        }
    }

    public async Task DisposeAsync()
    {
        p1.Kill(entireProcessTree: true);
        await p1.WaitForExitAsync();
        await cloud.DisposeAsync();
        Directory.Delete(Root, true);
    }

    public Dictionary<string, string> Settings() => new()
    {
        ["DataDirectory"] = Path.Combine(Root, "data"), ["ProgramData"] = Path.Combine(Root, "programdata"), ["ListenUrl"] = Url,
        ["SupabaseUrl"] = cloud.Urls.First(), ["PublishableKey"] = "publishable",
        ["DiscoveryPort"] = DiscoveryPort.ToString(), ["Logging__LogLevel__Default"] = "Warning"
    };

    public string AdminToken => JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "programdata", "OblaRo", "ProductEdge", "runtime.json")))
        .RootElement.GetProperty("SecureToken").GetString()!;

    /// <summary>Calls P1 as the admin page does: bearer token, and the organization and store in the query.</summary>
    public async Task<(HttpStatusCode Status, JsonElement Body)> SendAsync(HttpMethod method, string path, object? body = null, string? token = null)
    {
        using var request = new HttpRequestMessage(method, $"{Url}{path}{(path.Contains('?') ? '&' : '?')}organizationId={Org}&storeId={Store}");
        request.Headers.Authorization = new("Bearer", token ?? Token);
        if (body is not null) request.Content = JsonContent.Create(body);
        using var response = await Http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        return (response.StatusCode, text.Length > 0 ? JsonDocument.Parse(text).RootElement.Clone() : default);
    }

    /// <summary>This workstation as the store's primary node, its legacy database the POS copy.</summary>
    public async Task ConfigureNodeAsync() => Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, "/api/setup/node",
        new SystemNodeConfigurationWrite("P1T-EDGE", "primary", false, "Main Street", "MS1", PosCopy))).Status);

    /// <summary>The Firebird profile of the test database, tested and saved through P1.</summary>
    public Task<(HttpStatusCode Status, JsonElement Body)> SaveFirebirdProfileAsync(string password = "masterkey") => SendAsync(HttpMethod.Post,
        "/api/setup/firebird/test", new FirebirdConnectionProfileWrite("server", MainDatabase, "127.0.0.1", 3050, "SYSDBA", password));

    /// <summary>Runs P1 with a start switch and returns its exit code and output.</summary>
    public static async Task<(int Exit, string Output, string Error)> RunAsync(string[] args, Dictionary<string, string>? environment = null, string input = "")
    {
        var start = Start(args, environment ?? []);
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.StandardInput.WriteAsync(input);
        process.StandardInput.Close();
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(60)).Token);
        return (process.ExitCode, await output, await error);
    }

    static ProcessStartInfo Start(string[] args, Dictionary<string, string> environment)
    {
        var start = new ProcessStartInfo("dotnet") { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "OblaRo.ProductEdge.dll"));
        foreach (var argument in args) start.ArgumentList.Add(argument);
        foreach (var (name, value) in environment) start.Environment[name] = value;
        return start;
    }

    static int FreePort(SocketType type, ProtocolType protocol)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, protocol);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    // The store owner signs up at the stand-in's Supabase, the back office makes them owner of the
    // organization, and they sign in: P1 checks that token online.
    static async Task<string> SignInOwnerAsync(string cloudUrl)
    {
        using var http = new HttpClient { BaseAddress = new Uri(cloudUrl) };
        http.DefaultRequestHeaders.Add("apikey", "publishable");
        var login = new { email = "owner@p1.test", password = "owner-password" };
        var user = await (await http.PostAsJsonAsync("/auth/v1/signup", login)).Content.ReadFromJsonAsync<JsonElement>();
        (await http.PostAsJsonAsync("/rest/v1/organization_users", new { user_id = user.GetProperty("id").GetString(), organization_id = Org, role = "owner" }))
            .EnsureSuccessStatusCode();
        var session = await (await http.PostAsJsonAsync("/auth/v1/token?grant_type=password", login)).Content.ReadFromJsonAsync<JsonElement>();
        return session.GetProperty("access_token").GetString()!;
    }
}
