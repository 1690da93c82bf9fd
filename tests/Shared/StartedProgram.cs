using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge.Testing;

/// <summary>
/// A program of 004 started as its own process from its build output on a free loopback port (its ListenUrl), with the
/// test's environment and the settings given, as it runs beside the program under test on one data folder; killed on dispose.
/// </summary>
public sealed class StartedProgram : IAsyncDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new();
    public HttpClient Client { get; }
    /// <summary>The settings naming the cloud services the programs call, which tests point at the cloud stand-in.</summary>
    public static readonly string[] CloudUrlSettings = ["SupabaseUrl", "GalaxyMarketUrl", "NmiCloudUrl", "NmiMarketUrl", "NmiGatewayUrl", "PhotoHostUrl", "GoUpcUrl", "UpcItemDbUrl",
        "ProviderGatewayUrl", "OpenAiUrl", "InvoiceCloudUrl", "KitchenHubApiUrl"];

    private StartedProgram(Process process, HttpClient client) => (this.process, Client) = (process, client);

    /// <summary>P1 (OblaRo.ProductEdge.dll beside the tests) or a host of OblaRo.ProductEdge/hosts in the tests' own configuration.</summary>
    public static string Dll(string name) => name == "OblaRo.ProductEdge" ? Path.Combine(AppContext.BaseDirectory, name + ".dll")
        : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../..", $"OblaRo.ProductEdge/hosts/{name}/bin/{new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name}/net10.0/{name}.dll"));

    public static async Task<StartedProgram> StartAsync(string name, IDictionary<string, string> settings)
    {
        var port = FreePort(SocketType.Stream, ProtocolType.Tcp);
        var start = new ProcessStartInfo("dotnet", Dll(name)) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(Dll(name)) };
        foreach (var (key, value) in settings) start.Environment[key] = value;
        start.Environment["ListenUrl"] = $"http://127.0.0.1:{port}";
        start.Environment["DiscoveryPort"] = FreePort(SocketType.Dgram, ProtocolType.Udp).ToString();
        var started = new StartedProgram(Process.Start(start)!, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") });
        started.process.OutputDataReceived += (_, line) => { lock (started.output) started.output.AppendLine(line.Data); };
        started.process.ErrorDataReceived += (_, line) => { lock (started.output) started.output.AppendLine(line.Data); };
        started.process.BeginOutputReadLine();
        started.process.BeginErrorReadLine();
        for (var attempt = 0; ; attempt++, await Task.Delay(250))
        {
            try { if ((await started.Client.GetAsync("/health")).IsSuccessStatusCode) return started; }
            catch (HttpRequestException) when (attempt < 240 && !started.process.HasExited) { }
            catch (HttpRequestException) { throw new InvalidOperationException(name + " did not start:\n" + started.output); }
        }
    }

    /// <summary>
    /// The store's Galaxy Market token saved as its back office saves it: through P1's admin route (admin token from
    /// runtime.json, a station of the store bound as the POS binds it), P1 started on the data folder given.
    /// </summary>
    public static async Task SaveMarketTokenThroughP1Async(string data, string programData, string organization, string store, string token, IDictionary<string, string> settings)
    {
        var bindings = Directory.CreateDirectory(Path.Combine(data, "station-bindings")).FullName;
        await File.WriteAllTextAsync(Path.Combine(bindings, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("market-station"))) + ".json"),
            JsonSerializer.Serialize(new { organizationId = organization, storeId = store, stationId = 1, menuKeys = new[] { "management.store_setup" } }));
        await using var p1 = await StartAsync("OblaRo.ProductEdge", new Dictionary<string, string>(settings) { ["DataDirectory"] = data, ["ProgramData"] = programData });
        var runtime = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(programData, "OblaRo", "ProductEdge", "runtime.json")));
        using var request = new HttpRequestMessage(HttpMethod.Post, $"/api/v1/admin/galaxy-market/{organization}/{store}") { Content = JsonContent.Create(new { token }) };
        request.Headers.Authorization = new("Bearer", runtime.RootElement.GetProperty("SecureToken").GetString());
        request.Headers.Add("X-Edge-Station-Token", "market-station");
        using var saved = await p1.Client.SendAsync(request);
        var answer = await saved.Content.ReadAsStringAsync();
        if (!saved.IsSuccessStatusCode || !answer.Contains("\"ready\"")) throw new InvalidOperationException($"P1 did not save the market token: {(int)saved.StatusCode} {answer}\n{p1.output}");
    }

    public async ValueTask DisposeAsync()
    {
        Client.Dispose();
        process.Kill(entireProcessTree: true);
        await process.WaitForExitAsync();
    }

    private static int FreePort(SocketType type, ProtocolType protocol)
    {
        using var socket = new Socket(AddressFamily.InterNetwork, type, protocol);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }
}
