using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// P1 (OblaRo.ProductEdge) started from its build output on the address the helper calls, its
/// SupabaseUrl on the cloud stand-in started beside it, its node the primary one of a test store
/// whose owner signed in at the stand-in.
/// </summary>
public sealed class StartedP1 : IDisposable
{
    public const string Org = "5b1c0d2e-3f4a-4b5c-8d6e-7f8091a2b3c4", Store = "6c2d1e3f-4a5b-4c6d-9e7f-8091a2b3c4d5";
    /// <summary>
    /// Static, so every instance in one test run uses the same folder under the temp path.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "oblaro-helper-p1", Guid.NewGuid().ToString("N"));
    private readonly Process cloud, p1;
    /// <summary>
    /// FreePort picks this port when the instance is built; the cloud is then told to listen on it.
    /// </summary>
    private readonly string cloudUrl = "http://127.0.0.1:" + FreePort();
    private readonly string ownerToken;

    public StartedP1()
    {
        // Walks up from the test output folder to the one holding OblaRo.sln; both build outputs
        // are found relative to it.
        string solution = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(solution, "OblaRo.sln"))) solution = Path.GetDirectoryName(solution.TrimEnd('/'));
        cloud = Start(Path.Combine(solution, "stubs", "CloudStandIn", "bin", "Debug", "net10.0", "CloudStandIn.dll"), "--urls " + cloudUrl, new Dictionary<string, string> { ["Logging__LogLevel__Default"] = "Warning" });
        // Blocks until the cloud answers its health route, so the sign-up is not sent too early.
        Wait(cloudUrl + "/auth/v1/health");
        Send(cloudUrl + "/auth/v1/signup", "POST", new { email = "owner@helper.test", password = "owner-password" }, null, out string user);
        // The id from the sign-up reply links the new user to Org with the owner role.
        Send(cloudUrl + "/rest/v1/organization_users", "POST", new { user_id = (string)Parse(user)["id"], organization_id = Org, role = "owner" }, null, out _);
        Send(cloudUrl + "/auth/v1/token?grant_type=password", "POST", new { email = "owner@helper.test", password = "owner-password" }, null, out string session);
        // The owner's bearer token, sent by Owner on the node setup call.
        ownerToken = (string)Parse(session)["access_token"];
        // Settings reach the server as environment variables; data and program data go under Root,
        // where this class later reads runtime.json and writes the bindings.
        p1 = Start(Path.Combine(solution, "OblaRo.ProductEdge", "bin", "Debug", "net10.0", "OblaRo.ProductEdge.dll"), "", new Dictionary<string, string>
        {
            ["DataDirectory"] = Path.Combine(Root, "data"), ["ProgramData"] = Path.Combine(Root, "programdata"), ["ListenUrl"] = "http://127.0.0.1:47831",
            ["SupabaseUrl"] = cloudUrl, ["PublishableKey"] = "publishable", ["DiscoveryPort"] = FreePort().ToString(), ["Logging__LogLevel__Default"] = "Warning"
        });
        // Any HTTP reply counts as ready; see Wait.
        Wait("http://127.0.0.1:47831/health");
        // Makes this node the primary one of Org and Store, with discovery off.
        Send(P1Url("/api/setup/node"), "POST", new { workstationName = "HELPER-EDGE", role = "primary", discoveryEnabled = false }, Owner, out _);
        // The station's binding, written as the POS writes it: named by the SHA-256 of its token.
        string bindings = Directory.CreateDirectory(System.IO.Path.Combine(Root, "data", "station-bindings")).FullName;
        string name;
        // Lowercase hex of the SHA-256 of the token's UTF-8 bytes, with BitConverter's dashes
        // removed; the binding file takes this name, so the token sent in X-Edge-Station-Token
        // leads to it.
        using (SHA256 sha = SHA256.Create()) name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(stationToken))).Replace("-", "").ToLowerInvariant();
        // Binds station 3 of Org and Store, with one menu key.
        File.WriteAllText(System.IO.Path.Combine(bindings, name + ".json"), new JavaScriptSerializer().Serialize(new { organizationId = Org, storeId = Store, stationId = 3, menuKeys = new[] { "management.stations" } }));
    }

    public void Dispose()
    {
        // Kills the server first, then the cloud; a process that has already gone throws
        // InvalidOperationException, which is ignored so cleanup goes on.
        foreach (Process process in new[] { p1, cloud }) { try { process.Kill(); process.WaitForExit(); } catch (InvalidOperationException) { } }
        Directory.Delete(Root, true);
    }

    /// <summary>The admin page's request for a Bluetooth pairing ticket of a station; returns the ticket.</summary>
    public string CreateBluetoothTicket(int stationId)
    {
        // A POST with an empty body; the reply's ticket field is returned.
        Send("http://127.0.0.1:47831/api/v1/admin/printers/" + Org + "/" + Store + "/" + stationId + "/clipboard", "POST", null, AdminHeaders, out string created);
        return (string)Parse(created)["ticket"];
    }

    /// <summary>The admin page's poll of the ticket's outcome.</summary>
    public Dictionary<string, object> ReadBluetoothTicket(string ticket)
    {
        Send("http://127.0.0.1:47831/api/v1/admin/printers/" + Org + "/" + Store + "/clipboard/" + ticket, "GET", null, AdminHeaders, out string result);
        return Parse(result);
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this is already set when the
    /// constructor names the binding file after it.
    /// </summary>
    private readonly string stationToken = Guid.NewGuid().ToString("N");

    private void Owner(WebHeaderCollection headers) => headers[HttpRequestHeader.Authorization] = "Bearer " + ownerToken;

    private void AdminHeaders(WebHeaderCollection headers)
    {
        // runtime.json is read on each call, so the bearer is whatever SecureToken the running
        // server last wrote there.
        string runtime = File.ReadAllText(System.IO.Path.Combine(Root, "programdata", "OblaRo", "ProductEdge", "runtime.json"));
        headers[HttpRequestHeader.Authorization] = "Bearer " + (string)Parse(runtime)["SecureToken"];
        headers["X-Edge-Clipboard-Image"] = "true";
        headers["X-Edge-Station-Token"] = stationToken;
    }

    private static string P1Url(string path) => "http://127.0.0.1:47831" + path + "?organizationId=" + Org + "&storeId=" + Store;

    private static Dictionary<string, object> Parse(string json) => new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);

    private static void Send(string url, string method, object body, Action<WebHeaderCollection> headers, out string reply)
    {
        using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
        {
            client.Headers["apikey"] = "publishable";
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            headers?.Invoke(client.Headers);
            // GET downloads; any other method uploads the JSON body, or an empty string when body
            // is null. A non-2xx reply throws WebException.
            reply = method == "GET" ? client.DownloadString(url) : client.UploadString(url, method, body == null ? "" : new JavaScriptSerializer().Serialize(body));
        }
    }

    private static Process Start(string dll, string arguments, Dictionary<string, string> environment)
    {
        // The working directory is the dll's own folder, so the app starts from beside its files.
        ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + arguments) { UseShellExecute = false, WorkingDirectory = System.IO.Path.GetDirectoryName(dll) };
        foreach (KeyValuePair<string, string> setting in environment) start.EnvironmentVariables[setting.Key] = setting.Value;
        return Process.Start(start);
    }

    private static void Wait(string url)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (true)
        {
            // Any HTTP error response still proves the server is up and ends the wait; failures
            // without a response retry every 250 ms, and after 60 seconds the exception escapes.
            try { using (WebClient client = new WebClient()) client.DownloadString(url); return; }
            catch (WebException error) when (error.Response is HttpWebResponse) { return; }
            catch (WebException) when (clock.Elapsed < TimeSpan.FromSeconds(60)) { Thread.Sleep(250); }
        }
    }

    private static int FreePort()
    {
        // Binding to port 0 and reading the assigned port gives one that is free at that moment;
        // the listener is stopped so a child process can take it.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
