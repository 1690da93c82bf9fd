/*
 * Drives a capture sample through its whole life as a station-bound POS would: ingest, read,
 * review lock, decision, integrated journal, commit or cancel. Every call carries a station token,
 * and the store bound to that token decides what it may see. The sample states are then read
 * straight from the SQLite store.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>The integrated POS captures (/api/v1/integrated-captures), called by a station-bound POS.</summary>
[Collection(nameof(EdgeHost))]
public sealed class IntegratedCaptureTests(EdgeHost host)
{
    /// <summary>
    /// A string body is sent as is, a null body sends no content, and anything else is serialized
    /// as JSON. The token defaults to the one bound to the test store.
    /// </summary>
    async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, string token = "c10057")
    {
        var request = new HttpRequestMessage(method, ProductApiRoutes.IntegratedCaptures + path) { Content = body is string raw ? new StringContent(raw) : body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("X-Edge-Station-Token", token);
        return await host.Client.SendAsync(request);
    }

    [Fact]
    public async Task SampleIsCapturedLockedDecidedJournaledAndCommittedOnce()
    {
        StationScopeTests.Bind("c10057", EdgeHost.Store);
        // The second token is bound to a different store, so it can neither ingest for the test
        // store (403) nor see its samples (404).
        StationScopeTests.Bind("x10057", "7d2e3f4a-0000-4000-8000-000000001099");
        Guid sale = Guid.NewGuid(), other = Guid.NewGuid();
        var events = new { events = new[] { sale, other }.Select(id => new { sampleId = id, organizationId = EdgeHost.Organization, storeId = EdgeHost.Store, stationId = 4, kind = "sale", occurredAt = DateTimeOffset.UtcNow, payload = new { lines = 2 } }) };
        // Ingest is a GET that carries the events as its body, and both samples are accepted.
        var ingest = await SendAsync(HttpMethod.Get, "/events", events);
        Assert.Equal(2, (await ingest.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("accepted").GetArrayLength());
        // A raw "[]" is not a valid ingest body and is answered 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Get, "/events", "[]")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Get, "/events", events, "x10057")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await SendAsync(HttpMethod.Get, $"/samples/{sale}", null, "x10057")).StatusCode);
        // A token that was never bound is answered 401, before any scope check.
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendAsync(HttpMethod.Get, $"/samples/{sale}", null, "unbound")).StatusCode);

        Assert.Equal("captured", (await (await SendAsync(HttpMethod.Get, $"/samples/{sale}", null)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("state").GetString());
        var locked = await (await SendAsync(HttpMethod.Post, "/samples/review-lock", new { sampleIds = new[] { sale, other } })).Content.ReadFromJsonAsync<JsonElement>();
        // The review-lock answer holds its samples as an object with one property per locked
        // sample.
        Assert.Equal(2, locked.GetProperty("samples").EnumerateObject().Count());
        // The total 12.345 appears in the journal file as 12.35, rounded to two decimals.
        var decided = await SendAsync(HttpMethod.Post, $"/samples/{sale}/decision", new { accepted = true, submissionStatus = "submitted", receiptNumber = "R-10057", total = 12.345 });
        Assert.True((await decided.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("durable").GetBoolean());
        await SendAsync(HttpMethod.Post, $"/samples/{other}/decision", new { accepted = false });
        // The journal is written only after an accepted decision, so the rejected sample is
        // refused.
        Assert.Equal(HttpStatusCode.Conflict, (await SendAsync(HttpMethod.Post, $"/samples/{other}/integrated-journal", new { sampleId = other })).StatusCode); // refused: no durable sale
        Assert.Equal(HttpStatusCode.Conflict, (await SendAsync(HttpMethod.Post, $"/samples/{sale}/commit", null)).StatusCode); // not journaled yet

        (await SendAsync(HttpMethod.Post, $"/samples/{sale}/integrated-journal", new { sampleId = sale })).EnsureSuccessStatusCode();
        Assert.Contains("\"total\":12.35", await File.ReadAllTextAsync(Path.Combine(EdgeHost.Data, "edge", "integrated-journal", $"{sale}.json")));
        (await SendAsync(HttpMethod.Post, $"/samples/{sale}/commit", null)).EnsureSuccessStatusCode();
        // A committed sample can be neither committed again nor cancelled, while the rejected one
        // can still be cancelled.
        Assert.Equal(HttpStatusCode.Conflict, (await SendAsync(HttpMethod.Post, $"/samples/{sale}/commit", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await SendAsync(HttpMethod.Post, $"/samples/{sale}/cancel", null)).StatusCode);
        (await SendAsync(HttpMethod.Post, $"/samples/{other}/cancel", null)).EnsureSuccessStatusCode();

        // Pooling=False makes the connection release the database file when it is disposed.
        await using var db = new SqliteConnection($"Data Source={Path.Combine(EdgeHost.Data, "edge", "product-edge.db")};Pooling=False");
        await db.OpenAsync();
        var rows = db.CreateCommand();
        // The rows are ordered by state, and "cancelled" sorts before "committed", so the joined
        // string has a fixed order. A null receipt is shown as "-".
        rows.CommandText = "SELECT group_concat(state || ':' || ifnull(receipt_number, '-'), ',') FROM (SELECT state, receipt_number FROM integrated_capture_samples WHERE sample_id IN ($a, $b) ORDER BY state)";
        rows.Parameters.AddWithValue("$a", sale.ToString("D"));
        rows.Parameters.AddWithValue("$b", other.ToString("D"));
        Assert.Equal("cancelled:-,committed:R-10057", await rows.ExecuteScalarAsync());
    }
}
