/*
 * Tests the edge host's admin API for one organization and store. The tests add and change
 * discounts and coupons in the Firebird POS database, stream an entertainment video only to a
 * paired digital menu player, and keep one local root certificate. Every admin call goes through
 * SendAsync, which attaches the host's admin token and retries rate-limited calls. JsonAsync adds
 * the route prefix and requires a success status before parsing. The tests share the EdgeHost
 * collection, and with it the data folder, database and token.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>The admin tools of /api/v1/admin scoped by the organizationId and storeId query values, and the local root certificate.</summary>
[Collection(nameof(EdgeHost))]
public sealed class AdminToolTests(EdgeHost host)
{
    /// <summary>
    /// An admin call with the admin token. The admin API lets one token make 30 calls in 20 seconds and the
    /// tests share that token, so a call refused for that (429) is made again once the window moves on.
    /// </summary>
    async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null, string? range = null)
    {
        // At most six attempts, five seconds apart; attempt 5's response is returned even if it is
        // still 429. A new request is built each time because an HttpRequestMessage can be sent
        // only once.
        for (var attempt = 0; ; attempt++)
        {
            var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
            request.Headers.Authorization = new("Bearer", host.Service<ProductEdgeRuntimeConfiguration>().SecureToken);
            if (range is not null) request.Headers.Range = System.Net.Http.Headers.RangeHeaderValue.Parse(range);
            var response = await host.Client.SendAsync(request);
            // Any status other than 429 returns at once, failures included.
            if (response.StatusCode != HttpStatusCode.TooManyRequests || attempt == 5) return response;
            await Task.Delay(TimeSpan.FromSeconds(5));
        }
    }

    async Task<JsonElement> JsonAsync(HttpMethod method, string path, object? body = null)
    {
        var response = await SendAsync(method, "/api/v1/admin/" + path, body);
        // The response body is the assertion message, so a failed call shows the server's answer.
        Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task DiscountAndCouponAreAddedChangedAndListed()
    {
        await using var db = new FbConnection(EdgeHost.Connection(host.Main));
        await db.OpenAsync();
        foreach (var (route, name, code) in new[] { ("discounts", "discount", (string?)null), ("coupons", "coupon", "C10044") })
        {
            // Discounts are sent without a code and coupons with one. The new row's id is read
            // from the response under "discount" or "coupon".
            var id = (await JsonAsync(HttpMethod.Post, EdgeHost.Q(route), new { code, description = "Lunch 10044", percent = 10 })).GetProperty(name).GetProperty("id").GetInt32();
            // Posting with ?id= changes the row to an amount of 1.5, and the list then shows
            // percent 0, so setting an amount clears the percent.
            Assert.True((await JsonAsync(HttpMethod.Post, EdgeHost.Q($"{route}?id={id}"), new { code, description = "Dinner 10044", amount = 1.5 })).GetProperty("ready").GetBoolean());
            var row = Assert.Single((await JsonAsync(HttpMethod.Get, EdgeHost.Q(route))).GetProperty(route).EnumerateArray(), row => row.GetProperty("id").GetInt32() == id);
            // The description comes back upper-cased.
            Assert.Equal(("DINNER 10044", 1.5m, 0m), (row.GetProperty("description").GetString(), row.GetProperty("amount").GetDecimal(), row.GetProperty("percent").GetDecimal()));
            // The table is the entity name upper-cased, DISCOUNT or COUPON, and the row is read
            // straight from Firebird.
            await using var command = new FbCommand($"SELECT DESCRIP FROM {name.ToUpperInvariant()} WHERE ID=@id", db);
            command.Parameters.AddWithValue("@id", id);
            Assert.Equal("DINNER 10044", await command.ExecuteScalarAsync());
        }

        // Refused: no description, both an amount and a percent, an id that is not there, a store whose POS database is not configured.
        foreach (var (path, body, message) in new (string, object, string)[] {
            (EdgeHost.Q("discounts"), new { description = " ", amount = 1 }, "Description is required."),
            (EdgeHost.Q("coupons"), new { code = "C2", description = "Both", amount = 1, percent = 5 }, "either an amount or a percent"),
            (EdgeHost.Q("discounts?id=99044"), new { description = "Gone", amount = 1 }, "was not found"),
            ($"coupons?organizationId={EdgeHost.Organization}&storeId=7d2e3f4a-0000-4000-8000-000000001099", new { code = "C3", description = "Other", amount = 1 }, "Configure and test the Firebird connection") })
        {
            // Refusals still return a success status, with ready false and a message, so JsonAsync
            // does not fail on them.
            var refused = await JsonAsync(HttpMethod.Post, path, body);
            Assert.False(refused.GetProperty("ready").GetBoolean());
            Assert.Contains(message, refused.GetProperty("message").GetString());
        }
    }

    [Fact]
    public async Task EntertainmentVideoStreamsOnlyToThisStoresPlayer()
    {
        const string other = "7d2e3f4a-0000-4000-8000-000000001055";
        var access = host.Service<DigitalMenuPlayerAccess>();
        // Creates a pairing token for the store and pairs a player with it. The player's access
        // token is what serves as the video ticket.
        async Task<string> PairAsync(string store) => (await access.Pair(new() { AccessToken = JsonSerializer.SerializeToElement(await access.Create(EdgeHost.Organization, store, default)).GetProperty("accessToken").GetString()! }, default)).AccessToken;
        var ticket = await PairAsync(EdgeHost.Store);
        // The store's image folder is named by the upper-case hex SHA-256 of the JSON array
        // holding the organization and store ids.
        var folder = Directory.CreateDirectory(Path.Combine(EdgeHost.Data, "edge", "digital-menu-images", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new[] { EdgeHost.Organization, EdgeHost.Store })))))).FullName;
        await File.WriteAllBytesAsync(Path.Combine(folder, "entertainment.mp4"), [0, 0, 0, 24, 102, 116, 121, 112, 105, 115, 111, 109]);

        // Asking for bytes 4 to 7 must return partial content of type video/mp4 with exactly those
        // four bytes.
        var video = await SendAsync(HttpMethod.Get, EdgeHost.Q("/api/v1/admin/digital-menu/att?ticket=" + ticket), range: "bytes=4-7");
        Assert.Equal((HttpStatusCode.PartialContent, "video/mp4"), (video.StatusCode, video.Content.Headers.ContentType?.MediaType));
        Assert.Equal("ftyp"u8.ToArray(), await video.Content.ReadAsByteArrayAsync());
        // An unknown ticket, and this store's ticket used for another store, are both refused with
        // 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, EdgeHost.Q("/api/v1/admin/digital-menu/att?ticket=" + new string('A', 64)))).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, $"/api/v1/admin/digital-menu/att?organizationId={EdgeHost.Organization}&storeId={other}&ticket={ticket}")).StatusCode);
        // The other store's own player is let in, but that store has no entertainment.
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, $"/api/v1/admin/digital-menu/att?organizationId={EdgeHost.Organization}&storeId={other}&ticket={await PairAsync(other)}")).StatusCode);
    }

    [Fact]
    public async Task LocalRootCertificateIsMadeOnceAndKept()
    {
        // The root certificate is fetched twice and must come back byte for byte the same.
        var first = await host.Client.GetByteArrayAsync("/api/v1" + CertificateTrustService.RootCertificateRoute);
        Assert.Equal(first, await host.Client.GetByteArrayAsync("/api/v1" + CertificateTrustService.RootCertificateRoute));
        using var root = X509CertificateLoader.LoadCertificate(first);
        // The root is a certificate authority and self-signed: its subject equals its issuer.
        Assert.True(root.Extensions.OfType<X509BasicConstraintsExtension>().Single().CertificateAuthority);
        Assert.Equal(root.Subject, root.Issuer);

        // What a restarted P1 has: a new service over the same data folder and keys reads the same root, and its
        // private key, kept protected, is the certificate's.
        Assert.Equal(first, ActivatorUtilities.CreateInstance<CertificateTrustService>(host.Factory.Services).ReadRootCertificateForDerDownload().CertificateDer);
        // The private key is stored protected under this purpose string. Unprotecting it with the
        // host's provider and importing it as PKCS#8 must give the certificate's public key.
        var key = host.Service<IDataProtectionProvider>().CreateProtector("OblaRo.ProductEdge.LocalRootCertificate.v1")
            .Unprotect(await File.ReadAllBytesAsync(Path.Combine(EdgeHost.Data, "edge", "protected", "certificates", "local-root.key")));
        using var rsa = RSA.Create();
        rsa.ImportPkcs8PrivateKey(key, out _);
        Assert.Equal(root.GetRSAPublicKey()!.ExportSubjectPublicKeyInfo(), rsa.ExportSubjectPublicKeyInfo());
    }
}
