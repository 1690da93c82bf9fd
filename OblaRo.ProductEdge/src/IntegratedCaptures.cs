using System.Globalization;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public partial class Program
{
    /// <summary>
    /// How a POS caller is known on the routes that take one: the caller scheme, added to the running
    /// program's schemes (ConfigureServices names it the default one).
    /// </summary>
    static void CallerContextAuthorization(IEndpointRouteBuilder group)
        => group.ServiceProvider.GetRequiredService<IAuthenticationSchemeProvider>().AddScheme(
            new AuthenticationScheme(CallerContextAuthentication.SchemeName, null, typeof(CallerContextAuthentication)));
}

/// <summary>
/// The POS station a request comes from: the store and station of its station token's binding, on
/// this machine (the device).
/// </summary>
public sealed record ProductCallerContext(String OrganizationId, String StoreId, Guid DeviceId, Int32 StationId)
{
    public static ValueTask<ProductCallerContext?> BindAsync(HttpContext context) => ValueTask.FromResult(context.User.ProductCaller());
}

public static class ProductCallerClaims
{
    public static ProductCallerContext? ProductCaller(this ClaimsPrincipal user)
        => user.FindFirst("organization_id")?.Value is { } organization && user.FindFirst("store_id")?.Value is { } store &&
           Guid.TryParse(user.FindFirst("device_id")?.Value, out Guid device) && Int32.TryParse(user.FindFirst("station_id")?.Value, out Int32 station)
            ? new ProductCallerContext(organization, store, device, station) : null;
}

/// <summary>
/// Signs in a request by its X-Edge-Station-Token: the binding the POS wrote for the token (read as
/// the station-scoped admin routes read it) and this machine's identity.
/// </summary>
public sealed class CallerContextAuthentication(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const String SchemeName = "ProductCaller";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        String token = Request.Headers.TryGetValue("X-Edge-Station-Token", out var values) ? values.ToString().Trim() : "";
        if (token.Length == 0) return AuthenticateResult.NoResult();
        EdgeMachineIdentity machine = new EdgeMachineIdentityStore(Request).GetOrCreate();
        if (!machine.ArePresenceBindingsContractCompliant() || await new StationBindingStore(Request).ReadFileBackedAsync(token) is not { } binding)
            return AuthenticateResult.Fail("The station token has no binding on this machine.");
        Claim[] claims =
        [
            new("organization_id", binding.OrganizationId), new("store_id", binding.StoreId),
            new("device_id", machine.Id.ToString("D")), new("station_id", binding.StationId.ToString(CultureInfo.InvariantCulture))
        ];
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, SchemeName)), SchemeName));
    }
}

public sealed class CallerContextAccessRequirement : IAuthorizationRequirement;

/// <summary>Admits a request whose user carries a POS caller context.</summary>
public sealed class CallerContextAccessHandler : AuthorizationHandler<CallerContextAccessRequirement>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, CallerContextAccessRequirement requirement)
    {
        if (context.User.ProductCaller() != null) context.Succeed(requirement);
        return Task.CompletedTask;
    }
}

/// <summary>One POS event of one station, captured as a sample.</summary>
public sealed record StoreApiEvent(Guid SampleId, String OrganizationId, String StoreId, Int32 StationId, String Kind, DateTimeOffset OccurredAt, JsonElement Payload)
{
    public Boolean Matches(ProductCallerContext caller)
        => OrganizationId == caller.OrganizationId && StoreId == caller.StoreId && StationId == caller.StationId;
}

public sealed record StoreApiEventReceipt(StoreApiEvent Event);

public static class StoreApiProofEvents
{
    /// <summary>
    /// A batch is a publication (<c>{"events":[…]}</c>) or the POS's synchronous local copies (the array
    /// itself). An empty batch, or an event without its sample, store, kind or payload object, throws.
    /// </summary>
    public static StoreApiEvent[] ParsePublicationOrSynchronousLocalCopies(Byte[] bytes)
    {
        using JsonDocument document = JsonDocument.Parse(bytes);
        JsonElement events = document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.GetProperty("events") : document.RootElement;
        StoreApiEvent[] batch = events.Deserialize<StoreApiEvent[]>(JsonSerializerOptions.Web) ?? [];
        if (batch.Length == 0 || batch.Any(value => value.SampleId == Guid.Empty || String.IsNullOrWhiteSpace(value.OrganizationId) ||
                String.IsNullOrWhiteSpace(value.StoreId) || String.IsNullOrWhiteSpace(value.Kind) || value.Payload.ValueKind != JsonValueKind.Object))
            throw new FormatException("The Store API batch holds no events or an incomplete event.");
        return batch;
    }
}

/// <summary>The POS sale an accepted decision names: its receipt number and total, in cents.</summary>
public sealed record PosStoreApiCaptureDecision(String ReceiptNumber, Decimal Total)
{
    /// <summary>Null when the decision names no receipt or no numeric total.</summary>
    public static PosStoreApiCaptureDecision? Normalize(JsonElement decision)
        => decision.TryGetProperty("receiptNumber", out JsonElement receipt) && receipt.ValueKind == JsonValueKind.String && !String.IsNullOrWhiteSpace(receipt.GetString()) &&
           decision.TryGetProperty("total", out JsonElement total) && total.TryGetDecimal(out Decimal amount)
            ? new PosStoreApiCaptureDecision(receipt.GetString()!.Trim(), Math.Round(amount, 2, MidpointRounding.AwayFromZero)) : null;
}

public sealed record IntegratedCaptureSample(
    Guid SampleId, Int32 StationId, String Kind, DateTimeOffset OccurredAt, JsonElement Payload, String State, String? Lock,
    Boolean? Accepted, String? SubmissionStatus, String? ReceiptNumber, Decimal? Total, Boolean Durable);

public sealed record SamplePage(Guid SampleId, String State, String? Lock);

public sealed record StoreApiTransferReceipt(Guid SampleId, Boolean Accepted, String? ReceiptNumber, Boolean Durable);

/// <summary>
/// The captured samples, in the program's own database: captured, locked for review (or a transfer
/// plan), decided, journaled, then committed or cancelled. Every read and write is of the caller's
/// store, device and station: another caller's sample is not found.
/// </summary>
public sealed class IntegratedCaptureStore(IOptions<EdgeOptions> options)
{
    const String OfCaller = "sample_id=$sample AND organization_id=$organization AND store_id=$store AND device_id=$device AND station_id=$station";

    async Task<SqliteConnection> OpenAsync(CancellationToken token)
    {
        SqliteConnection connection = new(new SqliteConnectionStringBuilder { DataSource = Path.Combine(options.Value.DataDirectory, "product-edge.db"), Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString());
        await connection.OpenAsync(token);
        return connection;
    }

    static SqliteCommand Command(SqliteConnection connection, String sql, String organizationId, String storeId, Guid deviceId, Int32 stationId, Guid sampleId)
    {
        SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$sample", sampleId.ToString("D"));
        command.Parameters.AddWithValue("$organization", organizationId);
        command.Parameters.AddWithValue("$store", storeId);
        command.Parameters.AddWithValue("$device", deviceId.ToString("D"));
        command.Parameters.AddWithValue("$station", stationId);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        return command;
    }

    async Task<Int32> UpdateAsync(ProductCallerContext caller, Guid sampleId, String set, String when, CancellationToken token, params (String Name, Object? Value)[] values)
    {
        await using SqliteConnection connection = await OpenAsync(token);
        await using SqliteCommand command = Command(connection, $"UPDATE integrated_capture_samples SET {set}, updated_utc=$now WHERE {OfCaller} AND {when};",
            caller.OrganizationId, caller.StoreId, caller.DeviceId, caller.StationId, sampleId);
        foreach ((String name, Object? value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return await command.ExecuteNonQueryAsync(token);
    }

    /// <summary>Stores each event as a captured sample; a sample sent again by its own caller is accepted again, one of another caller is not.</summary>
    public async Task<IReadOnlyList<StoreApiEventReceipt>> IngestAsync(ProductCallerContext caller, IEnumerable<StoreApiEvent> events, CancellationToken token)
    {
        List<StoreApiEventReceipt> receipts = [];
        await using SqliteConnection connection = await OpenAsync(token);
        await using SqliteTransaction transaction = connection.BeginTransaction();
        foreach (StoreApiEvent value in events)
        {
            await using SqliteCommand insert = Command(connection, $"""
INSERT INTO integrated_capture_samples (sample_id, organization_id, store_id, device_id, station_id, kind, occurred_utc, payload_json, state, updated_utc)
VALUES ($sample, $organization, $store, $device, $station, $kind, $occurred, $payload, 'captured', $now)
ON CONFLICT(sample_id) DO UPDATE SET sample_id=excluded.sample_id WHERE {OfCaller};
""", caller.OrganizationId, caller.StoreId, caller.DeviceId, caller.StationId, value.SampleId);
            insert.Transaction = transaction;
            insert.Parameters.AddWithValue("$kind", value.Kind);
            insert.Parameters.AddWithValue("$occurred", value.OccurredAt.ToString("O"));
            insert.Parameters.AddWithValue("$payload", value.Payload.GetRawText());
            if (await insert.ExecuteNonQueryAsync(token) == 1) receipts.Add(new StoreApiEventReceipt(value));
        }
        await transaction.CommitAsync(token);
        return receipts;
    }

    public async Task<IntegratedCaptureSample?> ReadAsync(String organizationId, String storeId, Guid deviceId, Int32 stationId, Guid sampleId, CancellationToken token)
    {
        await using SqliteConnection connection = await OpenAsync(token);
        await using SqliteCommand select = Command(connection,
            $"SELECT station_id, kind, occurred_utc, payload_json, state, lock_kind, accepted, submission_status, receipt_number, total, durable FROM integrated_capture_samples WHERE {OfCaller};",
            organizationId, storeId, deviceId, stationId, sampleId);
        await using SqliteDataReader reader = await select.ExecuteReaderAsync(token);
        if (!await reader.ReadAsync(token)) return null;
        return new IntegratedCaptureSample(sampleId, reader.GetInt32(0), reader.GetString(1), DateTimeOffset.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
            JsonSerializer.Deserialize<JsonElement>(reader.GetString(3)), reader.GetString(4), reader.IsDBNull(5) ? null : reader.GetString(5),
            reader.IsDBNull(6) ? null : reader.GetBoolean(6), reader.IsDBNull(7) ? null : reader.GetString(7), reader.IsDBNull(8) ? null : reader.GetString(8),
            reader.IsDBNull(9) ? null : Decimal.Parse(reader.GetString(9), CultureInfo.InvariantCulture), reader.GetBoolean(10));
    }

    /// <summary>Takes the samples the envelope's sampleIds name out of capture, for a review; the answer holds those now locked.</summary>
    public Task<Dictionary<Guid, SamplePage>> ReserveForReviewAsync(ProductCallerContext caller, JsonElement envelope, CancellationToken token)
        => LockAsync(caller, envelope, "review", token);

    /// <summary>As ReserveForReviewAsync, locking the samples for a transfer plan.</summary>
    public Task<Dictionary<Guid, SamplePage>> CreateTransferPlansAsync(ProductCallerContext caller, JsonElement envelope, CancellationToken token)
        => LockAsync(caller, envelope, "transfer-plan", token);

    async Task<Dictionary<Guid, SamplePage>> LockAsync(ProductCallerContext caller, JsonElement envelope, String lockKind, CancellationToken token)
    {
        Dictionary<Guid, SamplePage> locked = [];
        foreach (Guid sampleId in envelope.GetProperty("sampleIds").EnumerateArray().Select(value => value.GetGuid()).Distinct())
            if (await UpdateAsync(caller, sampleId, "state='reviewing', lock_kind=$lock", "state='captured'", token, ("$lock", lockKind)) == 1)
                locked[sampleId] = new SamplePage(sampleId, "reviewing", lockKind);
        return locked;
    }

    /// <summary>Records the POS sale of an accepted decision on a locked sample; it is durable once the decision is completed.</summary>
    public Task RecordPosDecisionAsync(ProductCallerContext caller, Guid sampleId, String submissionStatus, Boolean durable, PosStoreApiCaptureDecision decision, CancellationToken token)
        => UpdateAsync(caller, sampleId, "submission_status=$status, receipt_number=$receipt, total=$total, durable=$durable", "state='reviewing'", token,
            ("$status", submissionStatus), ("$receipt", decision.ReceiptNumber), ("$total", decision.Total.ToString(CultureInfo.InvariantCulture)), ("$durable", durable));

    /// <summary>Decides a locked sample (accepted or not); null when the sample is not the caller's or not locked.</summary>
    public async Task<StoreApiTransferReceipt?> CompleteDecisionAsync(String organizationId, String storeId, Guid deviceId, Int32 stationId, Guid sampleId, JsonElement decision, CancellationToken token)
    {
        Boolean accepted = decision.GetProperty("accepted").GetBoolean();
        await using SqliteConnection connection = await OpenAsync(token);
        await using SqliteCommand update = Command(connection, $"""
UPDATE integrated_capture_samples SET state='decided', lock_kind=NULL, accepted=$accepted, decision_json=$decision,
  durable=CASE WHEN $accepted AND receipt_number IS NOT NULL THEN 1 ELSE 0 END, updated_utc=$now
WHERE {OfCaller} AND state='reviewing' RETURNING receipt_number, durable;
""", organizationId, storeId, deviceId, stationId, sampleId);
        update.Parameters.AddWithValue("$accepted", accepted);
        update.Parameters.AddWithValue("$decision", decision.GetRawText());
        await using SqliteDataReader reader = await update.ExecuteReaderAsync(token);
        return await reader.ReadAsync(token) ? new StoreApiTransferReceipt(sampleId, accepted, reader.IsDBNull(0) ? null : reader.GetString(0), reader.GetBoolean(1)) : null;
    }

    /// <summary>Marks a decided, durable sale journaled at the journal file; false when it is not one.</summary>
    public async Task<Boolean> JournalAsync(ProductCallerContext caller, Guid sampleId, String journalPath, CancellationToken token)
        => await UpdateAsync(caller, sampleId, "state='journaled', journal_path=$path", "state IN ('decided', 'journaled') AND durable=1", token, ("$path", journalPath)) == 1;

    /// <summary>Commits a journaled sample; throws when it is not one (not journaled yet, or committed or cancelled already).</summary>
    public async Task<SamplePage> CommitSampleAsync(ProductCallerContext caller, Guid sampleId, CancellationToken token)
        => await UpdateAsync(caller, sampleId, "state='committed'", "state='journaled'", token) == 1
            ? new SamplePage(sampleId, "committed", null)
            : throw new InvalidOperationException("The sample is not journaled, or is committed or cancelled already.");

    /// <summary>Cancels a sample not yet committed; null when it is committed, cancelled or not the caller's.</summary>
    public async Task<SamplePage?> CancelAsync(ProductCallerContext caller, Guid sampleId, CancellationToken token)
        => await UpdateAsync(caller, sampleId, "state='cancelled', lock_kind=NULL", "state NOT IN ('committed', 'cancelled')", token) == 1
            ? new SamplePage(sampleId, "cancelled", null) : null;
}

public sealed record IntegratedJournalRequest(Guid SampleId);

public sealed record IntegratedJournalEntry(Guid SampleId, Int32 StationId, String ReceiptNumber, Decimal Total, String? SubmissionStatus, DateTimeOffset OccurredAt, String Kind, JsonElement Payload);

/// <summary>
/// The POS journal of an integrated capture: the durable sale of a decided sample, written to
/// integrated-journal/&lt;sampleId&gt;.json in the data directory for the POS to post.
/// </summary>
public sealed class IntegratedPosJournal(IntegratedCaptureStore store, IOptions<EdgeOptions> options)
{
    public async Task<IntegratedJournalEntry> PrepareAsync(ProductCallerContext caller, IntegratedJournalRequest request, CancellationToken token)
    {
        IntegratedCaptureSample sample = await store.ReadAsync(caller.OrganizationId, caller.StoreId, caller.DeviceId, caller.StationId, request.SampleId, token)
            ?? throw new ArgumentException("The sample is not this station's.");
        if (!sample.Durable || sample.State is not ("decided" or "journaled")) throw new InvalidOperationException("The sale has not been made durable yet.");
        IntegratedJournalEntry entry = new(sample.SampleId, sample.StationId, sample.ReceiptNumber!, sample.Total!.Value, sample.SubmissionStatus, sample.OccurredAt, sample.Kind, sample.Payload);
        String path = Path.Combine(Directory.CreateDirectory(Path.Combine(options.Value.DataDirectory, "integrated-journal")).FullName, sample.SampleId.ToString("D") + ".json");
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(entry, JsonSerializerOptions.Web), token);
        if (!await store.JournalAsync(caller, sample.SampleId, path, token)) throw new InvalidOperationException("The sale has not been made durable yet.");
        return entry;
    }
}
