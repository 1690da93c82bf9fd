/*
 * Starts a second copy of the server on real Kestrel sockets, with an HTTPS endpoint that demands
 * client certificates, and takes one device enrollment through it. The provisioning store is built
 * from its schema file, and throwaway self-signed certificates are made for the server and two
 * devices. The device certificates are added to the current user's root store. The new host gets
 * its configuration from environment variables that exist only while it starts. An administrator
 * signs in on the fixture's server, approves an enrollment bound to one device's certificate hash,
 * and only that device can redeem it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge.Server.Tests;

/// <summary>
/// P5 started a second time over the fixture's data, with its AndroidProvisioning section on and a
/// Kestrel:Endpoints HTTPS endpoint on loopback that requires client certificates.
/// </summary>
[Collection(nameof(ServerFixture))]
public sealed class AndroidEnrollmentTests(ServerFixture server)
{
    [Fact]
    public async Task ApprovedEnrollmentIsRedeemedOverMutualTlsByItsDeviceOnly()
    {
        // A fresh folder per run under the fixture's data directory keeps this host's SQLite store
        // and key file apart from earlier runs.
        var folder = Path.Combine(server.DataDirectory, "android-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var store = Path.Combine(folder, "android-provisioning.db");
        // The store is laid down from the schema file, as its header tells.
        var schema = Path.Combine(AppContext.BaseDirectory, "OblaRo.ProductEdge/schema/android-provisioning.sql");
        // Walks up from the test binaries' folder one parent at a time until the relative schema
        // path exists, so the schema is found wherever the build output sits.
        for (var up = new DirectoryInfo(AppContext.BaseDirectory); !File.Exists(schema); up = up.Parent!) schema = Path.Combine(up.FullName, "OblaRo.ProductEdge/schema/android-provisioning.sql");
        // Pooling=False releases the file when the connection is disposed, so the server opens a
        // store nothing else holds.
        await using (var sqlite = new SqliteConnection($"Data Source={store};Pooling=False"))
        {
            await sqlite.OpenAsync();
            await using var command = sqlite.CreateCommand();
            command.CommandText = await File.ReadAllTextAsync(schema);
            await command.ExecuteNonQueryAsync();
        }
        // Station 9210 must exist in the POS data before the approval names it.
        await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO STATION (ID) VALUES (9210) MATCHING (ID)");
        using var serverCertificate = Certificate("127.0.0.1", "1.3.6.1.5.5.7.3.1");
        using var clientCertificate = Certificate("android-9210", "1.3.6.1.5.5.7.3.2");
        using var otherCertificate = Certificate("android-9211", "1.3.6.1.5.5.7.3.2");
        // Only the server certificate is written out, as a PFX with the password the Kestrel
        // settings below give.
        await File.WriteAllBytesAsync(Path.Combine(folder, "server.pfx"), serverCertificate.Export(X509ContentType.Pfx, "p5"));
        // Each device's self-signed certificate is its own trusted root, as a local CA would be.
        using var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        roots.Open(OpenFlags.ReadWrite);
        // Copies loaded from the raw bytes hold only the public certificate, and these same
        // instances are removed again in the finally block.
        var trusted = new[] { clientCertificate, otherCertificate }.Select(x => X509CertificateLoader.LoadCertificate(x.RawData)).ToArray();
        foreach (var certificate in trusted) roots.Add(certificate);
        var (http, https) = (FreePort(), FreePort());
        var settings = new Dictionary<string, string?>
        {
            ["ListenUrl"] = $"http://127.0.0.1:{http}",
            ["Kestrel__Endpoints__Android__Url"] = $"https://127.0.0.1:{https}",
            ["Kestrel__Endpoints__Android__ClientCertificateMode"] = "RequireCertificate",
            ["Kestrel__Endpoints__Android__Certificate__Path"] = Path.Combine(folder, "server.pfx"),
            ["Kestrel__Endpoints__Android__Certificate__Password"] = "p5",
            ["AndroidProvisioning__Enabled"] = "true",
            ["AndroidProvisioning__DatabasePath"] = store,
        };
        // Records each variable's value before the test, null where it was unset, so it can be put
        // back; setting null removes the variable.
        var previous = settings.Keys.ToDictionary(key => key, Environment.GetEnvironmentVariable);
        var host = new WebApplicationFactory<global::Program>();
        try
        {
            // The host reads these double-underscore variables as nested configuration keys when
            // it builds, so they only need to exist during StartServer.
            foreach (var (key, value) in settings) Environment.SetEnvironmentVariable(key, value);
            // Mutual TLS happens on a real socket, so the host must run on Kestrel rather than in
            // memory.
            host.UseKestrel();
            host.StartServer();
            // Restored as soon as the host runs so the rest of the process does not see them; the
            // finally block restores them again in case starting threw.
            foreach (var (key, value) in previous) Environment.SetEnvironmentVariable(key, value);

            // An administrator with the stations right signs in with the access code of her EMPLOYEE
            // record; a code that matches no employee is refused.
            await ServerFixture.ExecuteAsync("UPDATE OR INSERT INTO EMPLOYEE (ID,DESCRIP,OCCUPATION,PASSWORD,BACKOFFICE,MAN02) VALUES (9210,'Ada Admin','administrator','921001',1,1) MATCHING (ID)");
            // These sign-ins go to the fixture's own server; only the device calls below use the
            // second host.
            var signIn = await server.Client.PostAsJsonAsync("/system/local-auth/access-code", new { accessCode = "921001" });
            Assert.True(signIn.IsSuccessStatusCode, await signIn.Content.ReadAsStringAsync());
            var administrator = (await signIn.Content.ReadFromJsonAsync<LocalAuthResult>())!;
            // 921009 matches no EMPLOYEE row, so that sign-in gets 401.
            Assert.Equal(401, (int)(await server.Client.PostAsJsonAsync("/system/local-auth/access-code", new { accessCode = "921009" })).StatusCode);
            // The owner, signed in at the cloud, sets the local administrator login, who then signs in; a wrong password is refused.
            using (var bootstrap = server.Owner(HttpMethod.Post, "/system/local-auth/administrator/bootstrap", new { username = "p5.owner", password = "p5-local-secret" }))
                Assert.Equal(204, (int)(await server.Client.SendAsync(bootstrap)).StatusCode);
            Assert.True((await server.Client.PostAsJsonAsync("/system/local-auth/administrator", new { storeId = server.Store, username = "p5.owner", password = "p5-local-secret" })).IsSuccessStatusCode);
            Assert.Equal(401, (int)(await server.Client.PostAsJsonAsync("/system/local-auth/administrator", new { storeId = server.Store, username = "p5.owner", password = "wrong" })).StatusCode);
            using var client = Device(clientCertificate, serverCertificate, https);
            using var other = Device(otherCertificate, serverCertificate, https);
            var enrollment = Guid.NewGuid();
            // The approval carries the approved device's SHA-256 certificate hash and the hex
            // SHA-256 of the fixture's PELRAVEL file, and it is sent over that device's own
            // connection.
            var approve = new HttpRequestMessage(HttpMethod.Post, "/v1/system/android-devices/enrollment-grants")
            {
                Content = JsonContent.Create(new AndroidEnrollmentApproval(enrollment, Guid.NewGuid(), Guid.Parse(server.Organization), Guid.Parse(server.Store), 9210, null,
                    clientCertificate.GetCertHashString(HashAlgorithmName.SHA256), "import_existing_pelravel", Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(server.Pelravel))), true, "edge.p5.test"))
            };
            approve.Headers.Authorization = new AuthenticationHeaderValue("Bearer", administrator.AccessToken);
            using var approved = await client.SendAsync(approve);
            Assert.True(approved.IsSuccessStatusCode, await approved.Content.ReadAsStringAsync());

            // Redeeming sends only the enrollment id; which device may redeem it is decided by the
            // certificate on the connection, as the refusal below shows.
            using var redeemed = await client.PostAsJsonAsync("/v1/android-devices/enroll", new AndroidEnrollmentRedeem(enrollment));
            var configuration = await redeemed.Content.ReadFromJsonAsync<JsonObject>();
            Assert.True(redeemed.IsSuccessStatusCode, configuration?.ToJsonString());
            // The host name given in the approval comes back as configuration.mainDatabase.host.
            Assert.Equal("edge.p5.test", (string?)configuration!["configuration"]!["mainDatabase"]!["host"]);
            // The grant is bound to the approved device's certificate: another device is refused.
            using var again = await other.PostAsJsonAsync("/v1/android-devices/enroll", new AndroidEnrollmentRedeem(enrollment));
            Assert.Equal(403, (int)again.StatusCode);
        }
        finally
        {
            foreach (var (key, value) in previous) Environment.SetEnvironmentVariable(key, value);
            // Removes the added copies from the current user's root store so they do not outlast
            // the test.
            foreach (var certificate in trusted) roots.Remove(certificate);
            await host.DisposeAsync();
        }
    }

    private static X509Certificate2 Certificate(string name, string usage)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(usage)], false));
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(System.Net.IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
    }

    /// <summary>
    /// Manual mode makes the handler send the certificate added to it. The callback accepts the
    /// server only when it presents the exact test certificate, compared by thumbprint, so chain
    /// building plays no part.
    /// </summary>
    private static HttpClient Device(X509Certificate2 certificate, X509Certificate2 server, int port)
    {
        var handler = new HttpClientHandler
        {
            ClientCertificateOptions = ClientCertificateOption.Manual,
            ServerCertificateCustomValidationCallback = (_, presented, _, _) => presented?.Thumbprint == server.Thumbprint
        };
        handler.ClientCertificates.Add(certificate);
        return new HttpClient(handler) { BaseAddress = new Uri($"https://127.0.0.1:{port}") };
    }

    /// <summary>
    /// Port 0 lets the OS pick a free loopback port; the listener stops straight away so Kestrel
    /// can bind the number it reported.
    /// </summary>
    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
