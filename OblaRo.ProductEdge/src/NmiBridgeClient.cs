/*
 * Pairs one local store with a remote Market back office, delivers a sandbox payment-gateway
 * configuration to it, and registers restaurant QR stations, keeping the pairing secret in a
 * per-store protected file. Each public method takes the shared semaphore, reads that file, and
 * checks that a fresh origin read still matches the origin captured at enrollment. It then calls
 * the remote endpoint with the stored link token, checks the reply against the stored enrollment,
 * and saves only records that changed. Enrollment must exist and be approved as "active" remotely
 * before configuration can be published. QR station confirmation further requires a confirmed
 * configuration for the current source revision and no staged one.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OblaRo.Core;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed class NmiBridgeClient : IRestaurantQrRegistry
{
    /// <summary>
    /// The trailing slash is trimmed so a configured URL with or without "/" yields exactly one
    /// separator before the fixed path; only enrollment posts here.
    /// </summary>
    string Central => options.Value.NmiCloudUrl.TrimEnd('/') + "/functions/v1/market-nmi-bridge";
    /// <summary>
    /// Base for the status, configuration and station calls, all authenticated with the stored link
    /// token as a bearer credential.
    /// </summary>
    string Market => options.Value.NmiMarketUrl.TrimEnd('/') + "/api/nmi-backoffice";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options serialize
    /// the persisted state and the request bodies.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly INmiBridgeSource source;
    readonly NmiSetup setup;
    readonly IDataProtectionProvider protection;
    readonly IOptions<EdgeOptions> options;
    readonly IHttpClientFactory clients;
    /// <summary>
    /// A single permit shared by every store, so each read-check-send-save cycle runs alone and two
    /// calls can't overwrite each other's saved state.
    /// </summary>
    readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Body posted to the central endpoint: it carries only the SHA-256 hex of the link token, not
    /// the token, and an expiry ten minutes after creation.
    /// </summary>
    sealed record Enrollment(int Format, string Action, string OperationId, string MarketStoreId,
        NmiBridgeOriginView Origin, string LinkTokenHash, DateTimeOffset ExpiresAtUtc);
    /// <summary>
    /// Everything persisted per store. PendingConfiguration is a staged configuration body not yet
    /// confirmed by a receipt, Remote is the last verified envelope, and Code is the status shown
    /// in views.
    /// </summary>
    sealed record PrivateState(Enrollment Enrollment, string LinkToken, NmiBridgeEnvelope? Remote, string? PendingConfiguration, string Code)
    {
        /// <summary>
        /// Records otherwise print every member, which would expose the token and any staged keys
        /// if the state were logged.
        /// </summary>
        public override string ToString() => "Protected NMI association (redacted)";
    }
    public NmiBridgeClient(INmiBridgeSource source, NmiSetup setup, IDataProtectionProvider protection,
        IOptions<EdgeOptions> options, IHttpClientFactory clients)
    { this.source = source; this.setup = setup; this.protection = protection; this.options = options; this.clients = clients; }
    /// <summary>
    /// The org and store sub-purposes bind each file to its store: a file copied to another store's
    /// path fails to unprotect and Read reports it.
    /// </summary>
    IDataProtector Protector(string org, string store) =>
        protection.CreateProtector("OblaRo.NMI.Bridge.v1", org, store);
    string PathFor(string org, string store)
    {
        // Requiring GUIDs on both sides also keeps separators and other path characters out of the
        // file name.
        if (!Guid.TryParse(org, out _) || !Guid.TryParse(store, out _)) throw new InvalidOperationException("Invalid NMI store identity.");
        // Lowercasing both ids before hashing "org:store" maps differently cased ids to one
        // 64-character hex name.
        var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(org.ToLowerInvariant() + ":" + store.ToLowerInvariant()))).ToLowerInvariant();
        return Path.Combine(options.Value.DataDirectory, "protected", "nmi-bridge", name + ".protected");
    }
    /// <summary>
    /// Returns null only when no file exists; an existing file must decrypt, deserialize and hold a
    /// token of the generated shape, or this throws.
    /// </summary>
    async Task<PrivateState?> Read(string org, string store, CancellationToken ct)
    {
        var path = PathFor(org, store);
        if (!File.Exists(path)) return null;
        try
        {
            var p = Protector(org, store);
            var state = JsonSerializer.Deserialize<PrivateState>(
                p.Unprotect(await File.ReadAllTextAsync(path, ct)), Json)
                ?? throw new InvalidOperationException("The original NMI association is unavailable.");
            // The pattern is "nmi_link_" plus 43 URL-safe base64 characters, exactly what
            // EnrollAsync produces from 32 random bytes.
            if (!Regex.IsMatch(state.LinkToken, "^nmi_link_[A-Za-z0-9_-]{43}$")) throw new InvalidOperationException("The original NMI association is unavailable.");
            return state;
        }
        catch (Exception e) when (e is CryptographicException or JsonException)
        {
            // Only decryption and JSON failures are rewritten; the InvalidOperationExceptions
            // thrown above pass the filter unchanged. The message steers toward restoring the
            // file, since a new pairing would mint a different token.
            throw new InvalidOperationException("Restore the original server's protected NMI association. Do not create another pairing.");
        }
    }
    /// <summary>
    /// Writes the whole state to a ".pending" sibling and then moves it over the target, so a
    /// reader keeps seeing the previous complete file until the move.
    /// </summary>
    async Task Save(string org, string store, PrivateState state, CancellationToken ct)
    {
        var path = PathFor(org, store);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".pending";
        // Protect yields a string, stored as UTF-8 text to match ReadAllTextAsync in Read.
        var bytes = Encoding.UTF8.GetBytes(Protector(org, store).Protect(JsonSerializer.Serialize(state, Json)));
        await using (var file = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            // FlushAsync empties the stream buffer; Flush(true) also asks the OS to push the bytes
            // to disk before the move.
            await file.WriteAsync(bytes, ct); await file.FlushAsync(ct); file.Flush(true);
        }
        File.Move(tmp, path, true);
    }
    /// <summary>
    /// A staged configuration outranks the server's view; otherwise an active grant with a
    /// configuration reads as confirmed, and any other grant state, such as "pending_approval", is
    /// shown as is.
    /// </summary>
    static string StateCode(PrivateState state, NmiBridgeEnvelope remote)
    {
        if (state.PendingConfiguration is not null) return "configuration_unconfirmed";
        if (remote.Grant.State == "active" && remote.Configuration is not null) return "configuration_confirmed";
        return remote.Grant.State;
    }
    static bool ConfirmedForCurrent(NmiBridgeConfiguration? receipt, NmiBridgeOriginView current)
    {
        // "D" accepts only the hyphenated 36-character form, and the empty GUID is rejected.
        static bool Valid(string? value, out Guid id) =>
            Guid.TryParseExact(value, "D", out id) && id != Guid.Empty;
        // A receipt counts only for the local revision it was made for: its operation id and
        // revision must both equal the source's current revision, so any new local revision makes
        // an older receipt stale.
        return receipt is not null
            && current.CredentialState == "configured"
            && receipt.CredentialState == "configured"
            && receipt.Environment == "SANDBOX"
            && current.Environment == "SANDBOX"
            && receipt.Gateway == current.Gateway
            && Valid(receipt.OperationId, out var operation)
            && Valid(current.NmiRevision, out var sourceRevision)
            && operation == sourceRevision
            && Valid(receipt.NmiRevision, out var receiptRevision)
            && receiptRevision == sourceRevision
            && Valid(receipt.MarketRevision, out _)
            && Regex.IsMatch(receipt.ConfigurationHash ?? "", "^[a-f0-9]{64}$");
    }
    static bool ConfirmsPending(NmiBridgeConfiguration receipt, string pendingBody)
    {
        // Each GetProperty throws if the field is absent; the staged bodies built in PublishAsync
        // always contain all four.
        using var pending = JsonDocument.Parse(pendingBody);
        var p = pending.RootElement;
        return p.GetProperty("operationId").GetString() == receipt.OperationId
            && p.GetProperty("nmiRevision").GetString() == receipt.NmiRevision
            && p.GetProperty("gateway").GetString() == receipt.Gateway
            && p.GetProperty("environment").GetString() == receipt.Environment;
    }
    /// <summary>
    /// Both origins must be format 1, sandbox and non-live, so even identical origins stop matching
    /// once live payments are enabled or the environment changes.
    /// </summary>
    internal static bool SameOrigin(NmiBridgeOriginView a, NmiBridgeOriginView b) =>
        a.Format == 1
        && b.Format == 1
        && a.BackOfficeOrganizationId == b.BackOfficeOrganizationId
        && a.BackOfficeStoreId == b.BackOfficeStoreId
        && a.ServerInstanceId == b.ServerInstanceId
        && a.FirebirdProfileFingerprint == b.FirebirdProfileFingerprint
        && a.SetupId == b.SetupId
        && a.Environment == "SANDBOX"
        && b.Environment == "SANDBOX"
        && !a.LivePaymentsEnabled
        && !b.LivePaymentsEnabled;
    /// <summary>
    /// Unenrolled stores get only the "not_enrolled" code; enrolled views include a setup link
    /// keyed by the operation id, and the seventh argument is always false here.
    /// </summary>
    NmiBridgeView View(PrivateState? state) => state is null
        ? new(false, "not_enrolled", null, null, null, false, false, null, null)
        : new(true, state.Code, state.Remote?.Grant, state.Remote?.Configuration,
            $"{options.Value.NmiMarketUrl.TrimEnd('/')}/nmi-backoffice-setup?association={state.Enrollment.OperationId}",
            state.PendingConfiguration is not null, false, state.Enrollment.OperationId, state.Enrollment.MarketStoreId);
    /// <summary>
    /// Nothing in this class rewrites Enrollment.Origin after creation, so once the source reports
    /// a different origin every operation that reaches this check fails.
    /// </summary>
    async Task RequireOrigin(string org, string store, PrivateState state, CancellationToken ct)
    {
        var before = state.Enrollment.Origin;
        var current = await source.ReadAsync(org, store, ct);
        if (!SameOrigin(before, current))
            throw new InvalidOperationException("NMI origin changed. Preserve this association and review its original server/store/profile.");
    }
    static void Verify(NmiBridgeEnvelope result, PrivateState state)
    {
        var grant = result.Grant;
        // The association id and its revision must both equal the operation id chosen at
        // enrollment, and the origin must match both by SameOrigin and by record equality.
        var modern = result.Format == 1
            && grant is not null
            && grant.AssociationId == state.Enrollment.OperationId
            && grant.AssociationRevision == state.Enrollment.OperationId
            && grant.MarketStoreId == state.Enrollment.MarketStoreId
            && SameOrigin(grant.Origin, state.Enrollment.Origin)
            && grant.Origin == state.Enrollment.Origin;
        // Anything outside the four known grant states is rejected along with a mismatched grant.
        if (!modern || grant?.State is not ("pending_approval" or "active" or "expired" or "revoked"))
            throw new InvalidOperationException("The original NMI association was not confirmed.");
    }
    async Task<NmiBridgeEnvelope> Send(HttpRequestMessage request, CancellationToken ct)
    {
        // Reading headers first streams the body, so the size cap below applies while downloading.
        using var response = await clients.CreateClient("NmiBridge").SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Non-success fails before any body is read; 409 gets its own message so a conflict is not
        // mistaken for a transient failure.
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(
            response.StatusCode == HttpStatusCode.Conflict
                ? "NMI configuration conflict. Existing account and original operation are preserved."
                : "NMI bridge request is unconfirmed. Retry only the original association/configuration operation.");
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var data = new MemoryStream();
        var buffer = new byte[4096]; int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            // The cap is 64 KiB, checked before a chunk is kept: 65,000 bytes buffered plus a
            // 4,096-byte read gives 69,096 and is rejected.
            if (data.Length + read > 65536) throw new InvalidOperationException("NMI bridge response is invalid.");
            await data.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        // A literal "null" body deserializes to null and is treated as invalid, like malformed
        // JSON.
        try { return JsonSerializer.Deserialize<NmiBridgeEnvelope>(data.ToArray(), Json) ?? throw new InvalidOperationException("NMI bridge response is invalid."); }
        catch (JsonException) { throw new InvalidOperationException("NMI bridge response is invalid."); }
    }
    /// <summary>
    /// Both ids are checked before the semaphore is taken, and a repeat call with the same ids
    /// resumes the stored enrollment instead of creating another.
    /// </summary>
    public async Task<NmiBridgeView> EnrollAsync(string org, string store, NmiBridgeEnroll input, CancellationToken ct)
    {
        if (!Guid.TryParseExact(input.MarketStoreId, "D", out var destination) || destination == Guid.Empty || !Guid.TryParseExact(input.OperationId, "D", out var operation) || operation == Guid.Empty)
            throw new InvalidOperationException("A Market store and original association operation are required.");
        await gate.WaitAsync(ct);
        try
        {
            var origin = await source.ReadAsync(org, store, ct);
            var state = await Read(org, store, ct);
            if (state is null)
            {
                // 32 bytes encode to 44 base64 characters ending in one "=", which is trimmed to
                // 43, then "+" and "/" become "-" and "_".
                var token = "nmi_link_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                var enrollment = new Enrollment(1, "enroll", operation.ToString("D"), destination.ToString("D"), origin,
                    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant(), DateTimeOffset.UtcNow.AddMinutes(10));
                // Saved before any request, so if the server accepts the hash and the reply is
                // lost, a retry resends the same enrollment and token.
                state = new(enrollment, token, null, null, "enrollment_unconfirmed"); await Save(org, store, state, ct);
            }
            // A different operation or Market store id for an existing association is refused
            // rather than replacing the stored token.
            if (state.Enrollment.OperationId != operation.ToString("D") || state.Enrollment.MarketStoreId != destination.ToString("D"))
                throw new InvalidOperationException("An original NMI association already exists. Reload it; do not replace its identity or credential.");
            await RequireOrigin(org, store, state, ct);
            // An already active association returns without contacting the server.
            if (state.Remote?.Grant.State == "active") return View(state);
            // The registered cloud URL must equal the NMI cloud URL, ignoring case, surrounding
            // whitespace and a trailing slash, and a device token must be set.
            if (!string.Equals(options.Value.SupabaseUrl?.Trim().TrimEnd('/'), options.Value.NmiCloudUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(options.Value.DeviceToken))
                throw new InvalidOperationException("Register the original primary Product Edge installation with this cloud before NMI association.");
            using var request = new HttpRequestMessage(HttpMethod.Post, Central) { Content = JsonContent.Create(state.Enrollment, options: Json) };
            request.Headers.Add("X-OblaRo-Device-Token", options.Value.DeviceToken);
            if (!string.IsNullOrEmpty(options.Value.PublishableKey)) request.Headers.Add("apikey", options.Value.PublishableKey);
            var remote = await Send(request, ct); Verify(remote, state);
            var next = state with { Remote = remote, Code = StateCode(state, remote) };
            // Saving is skipped when the new record compares equal to the stored one.
            if (next != state) await Save(org, store, next, ct);
            return View(next);
        }
        finally { gate.Release(); }
    }
    public async Task<NmiBridgeView> StatusAsync(string org, string store, bool refresh, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // With no file, the not-enrolled view is returned without an origin check.
            var state = await Read(org, store, ct); if (state is null) return View(null);
            await RequireOrigin(org, store, state, ct);
            // Without refresh the stored view is returned after the origin check; refresh fetches,
            // verifies and persists the Market status.
            if (refresh)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, Market + "/status");
                request.Headers.Authorization = new("Bearer", state.LinkToken);
                var remote = await Send(request, ct); Verify(remote, state);
                var next = state with { Remote = remote, Code = StateCode(state, remote) };
                if (next != state) await Save(org, store, next, ct); state = next;
            }
            return View(state);
        }
        finally { gate.Release(); }
    }
    public async Task<NmiBridgeView> PublishAsync(string org, string store, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            // Publishing refreshes status, returns early if a receipt already covers the current
            // source, and otherwise stages, preflights, saves and PUTs a configuration.
            var state = await Read(org, store, ct) ?? throw new InvalidOperationException("Associate the original NMI server first.");
            // The on-disk version is kept so later branches save only when something actually
            // changed.
            var stored = state;
            await RequireOrigin(org, store, state, ct);
            using (var status = new HttpRequestMessage(HttpMethod.Get, Market + "/status"))
            {
                status.Headers.Authorization = new("Bearer", state.LinkToken);
                var remote = await Send(status, ct); Verify(remote, state);
                // Configuration is sent only after Market reports the association as active.
                if (remote.Grant.State != "active")
                    throw new InvalidOperationException("Approve the exact NMI association in Market before sending configuration.");
                // This refreshed state is persisted only if a later branch saves it.
                state = state with { Remote = remote, Code = StateCode(state, remote) };
            }
            var current = await source.ReadAsync(org, store, ct);
            // A receipt for the current source ends the call, provided it also matches any staged
            // body; the stale staged body is then cleared.
            if (ConfirmedForCurrent(state.Remote?.Configuration, current)
                && (state.PendingConfiguration is null || ConfirmsPending(state.Remote!.Configuration!, state.PendingConfiguration)))
            {
                var confirmed = state with { PendingConfiguration = null, Code = "configuration_confirmed" };
                if (confirmed != stored) await Save(org, store, confirmed, ct);
                return View(confirmed);
            }
            if (state.PendingConfiguration is null)
            {
                // Current v1 persistent provider is the CygnusPay test endpoint.
                // Refuse any value that could make Market hosted fields target a live processor.
                if (current.Gateway != "https://cygnuspay.transactiongateway.com")
                    throw new InvalidOperationException("This Market integration currently supports only the configured CygnusPay test gateway.");
                // Credentials are read for the source revision captured just above, then the
                // source is read again so keys and revision belong to one snapshot.
                var keys = await setup.ReadBridgeCredentialsAsync(org, store, current.NmiRevision, ct);
                var unchanged = await source.ReadAsync(org, store, ct);
                if (current != unchanged) throw new InvalidOperationException("NMI source changed before delivery. No configuration was sent.");
                // operationId is set to the local revision because ConfirmedForCurrent requires
                // the receipt's operation id to equal that revision; the Market revision is empty
                // when none was confirmed before.
                var pending = JsonSerializer.Serialize(new
                {
                    format = 1, operationId = current.NmiRevision, nmiRevision = current.NmiRevision,
                    marketRevision = state.Remote?.Configuration?.MarketRevision ?? "",
                    gateway = current.Gateway, environment = "SANDBOX", tokenizationKey = keys.TokenizationKey,
                    privateApiKey = keys.PrivateApiKey
                }, Json);
                // Once staged, this branch is skipped on later calls, so a retry after an
                // unconfirmed PUT resends the identical body and keys.
                state = state with { PendingConfiguration = pending, Code = "configuration_unconfirmed" };
            }
            // Parses whichever body is staged, new or from an earlier attempt, for the preflight
            // and the receipt comparison.
            using var transition = JsonDocument.Parse(state.PendingConfiguration!);
            var preflight = await setup.VerifyBridgeAccountAsync(
                transition.RootElement.GetProperty("gateway").GetString()!,
                transition.RootElement.GetProperty("privateApiKey").GetString()!,
                ct);
            // The gateway and private key are checked with the processor before anything reaches
            // Market.
            if (!preflight.GatewayVerified)
                throw new InvalidOperationException("NMI did not verify a dedicated test account. No Market configuration was sent and real payments remain disabled.");
            // Saved before the PUT, so a lost reply leaves the staged body in place for an exact
            // retry.
            if (state != stored) await Save(org, store, state, ct);
            using var request = new HttpRequestMessage(HttpMethod.Put, Market + "/configuration")
            { Content = new StringContent(state.PendingConfiguration!, Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new("Bearer", state.LinkToken);
            var result = await Send(request, ct); Verify(result, state);
            var receipt = result.Configuration;
            // The receipt must echo the staged operation, revision and gateway, report sandbox,
            // carry a parseable Market revision and a 64-character hash; otherwise the staged body
            // stays.
            if (receipt?.OperationId != transition.RootElement.GetProperty("operationId").GetString()
                || receipt.NmiRevision != transition.RootElement.GetProperty("nmiRevision").GetString()
                || receipt.Gateway != transition.RootElement.GetProperty("gateway").GetString()
                || receipt.Environment != "SANDBOX"
                || !Guid.TryParse(receipt.MarketRevision, out _)
                || receipt.ConfigurationHash?.Length != 64)
                throw new InvalidOperationException("NMI configuration receipt is unconfirmed. The original operation is retained.");
            // Only a matching receipt clears the staged body and marks the configuration
            // confirmed.
            state = state with { Remote = result, PendingConfiguration = null, Code = "configuration_confirmed" };
            await Save(org, store, state, ct); return View(state);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Checks that QR work is allowed; the fresh remote envelope is returned in memory only and
    /// nothing is saved.
    /// </summary>
    async Task<PrivateState> RestaurantAuthority(string org, string store, CancellationToken ct)
    {
        var state = await Read(org, store, ct) ?? throw new RestaurantConfigurationException("qr_original_association_required", 409);
        await RequireOrigin(org, store, state, ct);
        using var request = new HttpRequestMessage(HttpMethod.Get, Market + "/status");
        request.Headers.Authorization = new("Bearer", state.LinkToken);
        var remote = await Send(request, ct);
        Verify(remote, state);
        var current = await source.ReadAsync(org, store, ct);
        // Requires an active grant, no staged configuration and a receipt valid for the current
        // source, each failure reported as a 409 code.
        if (remote.Grant.State != "active" || state.PendingConfiguration is not null
            || !ConfirmedForCurrent(remote.Configuration, current))
            throw new RestaurantConfigurationException("qr_confirmed_sandbox_configuration_required", 409);
        return state with { Remote = remote };
    }
    public async Task<NmiBridgeGrant> GrantAsync(string org, string store, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try { return (await RestaurantAuthority(org, store, ct)).Remote!.Grant; }
        finally { gate.Release(); }
    }
    public async Task ConfirmAsync(string org, string store, RestaurantQrStationDelivery original,
        string registerHex, string registerHash, CancellationToken ct)
    {
        // The identity shape is validated before the semaphore is taken.
        RestaurantQrConfiguration.ValidateIdentity(original.Identity);
        await gate.WaitAsync(ct);
        try
        {
            var state = await RestaurantAuthority(org, store, ct);
            var grant = state.Remote!.Grant;
            var identity = original.Identity;
            // This snapshot is compared again at the end, so a source change during the
            // registration is reported.
            var sourceBefore = await source.ReadAsync(org, store, ct);
            // The supplied station delivery came from an earlier snapshot.
            // Only the still-confirmed Market sandbox generation may be applied.
            if (!ConfirmedForCurrent(state.Remote.Configuration, sourceBefore))
                throw new RestaurantConfigurationException("qr_original_configuration_changed", 409);
            // The station identity must name the same organization, store, Market store and
            // association revision as the freshly verified grant.
            if (identity.OrganizationId != grant.Origin.BackOfficeOrganizationId
                || identity.StoreId != grant.Origin.BackOfficeStoreId
                || identity.MarketStoreId != grant.MarketStoreId
                || identity.AssociationId != grant.AssociationId
                || identity.AssociationRevision != grant.AssociationRevision)
                throw new RestaurantConfigurationException("qr_original_association_changed", 409);
            // "retainLocal" verifies an existing station with identity alone; "sealed" registers a
            // new encoded payload; any other mode is rejected.
            var retain = original.Mode == "retainLocal";
            if (!retain && original.Mode != "sealed")
                throw new RestaurantConfigurationException("qr_original_delivery_invalid", 409);
            if (original.Format != 1
                || (retain && original.Envelope is not null)
                || (!retain && (original.Envelope is null
                    || original.Envelope.Identity != identity
                    || original.Envelope.Format != 1)))
                throw new RestaurantConfigurationException("qr_original_delivery_invalid", 409);
            // A retained station must come with empty registration strings.
            if (retain && (registerHex.Length != 0 || registerHash.Length != 0))
                throw new RestaurantConfigurationException("qr_retained_registration_invalid", 409);
            if (!retain)
            {
                // The decoded registration must carry the same identity before it is validated and
                // sent.
                var registration = RestaurantQrContract.Decode<RestaurantQrRegistration>(registerHex, registerHash);
                if (registration.Identity != identity)
                    throw new RestaurantConfigurationException("qr_original_registration_mismatch", 409);
                RestaurantQrContract.ValidateRegistration(registration);
            }
            using var request = new HttpRequestMessage(HttpMethod.Post,
                Market + (retain ? "/restaurant-stations/verify-existing" : "/restaurant-stations/register"));
            request.Headers.Authorization = new("Bearer", state.LinkToken);
            request.Content = retain
                ? JsonContent.Create(new { identity }, options: Json)
                : JsonContent.Create(new { format = 1, payloadHash = registerHash, registration = registerHex }, options: Json);
            // Sent directly rather than through Send because failures map to restaurant codes: 409
            // or 403 need review (409), anything else is retryable (503).
            using var response = await clients.CreateClient("NmiBridge").SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
            {
                // A conflict is meaningful: the same station/revision exists with a
                // different envelope. Never replace that identity automatically.
                var review = response.StatusCode is HttpStatusCode.Conflict or HttpStatusCode.Forbidden;
                throw new RestaurantConfigurationException(
                    review ? "qr_registration_requires_review" : "qr_registration_unconfirmed",
                    review ? 409 : 503);
            }
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            using var data = new MemoryStream();
            var buffer = new byte[4096];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                // Station receipts are capped at 32 KiB, half the limit used by Send.
                if (data.Length + read > 32_768)
                    throw new RestaurantConfigurationException("qr_registration_receipt_invalid", 409);
                data.Write(buffer, 0, read);
            }
            var receipt = RestaurantCentralConfiguration.ReadExact<RestaurantQrRegistryReceipt>(data.ToArray(), 2000000);
            // The receipt must echo the identity, device and Market store, carry the payload hash
            // for a registration and none for a retained station, be active sandbox, and report no
            // live payments and no returned keys.
            if (receipt.Format != 1
                || receipt.Identity != identity
                || receipt.PayloadHash != (retain ? null : registerHash)
                || receipt.DeviceId != identity.DeviceId
                || receipt.MarketStoreId != identity.MarketStoreId
                || receipt.Environment != "SANDBOX"
                || !receipt.Active
                || receipt.LivePaymentsEnabled
                || receipt.KeysReturned)
                throw new RestaurantConfigurationException("qr_registration_receipt_invalid", 409);
            // Origin and source are checked again after Market accepted, so a change during the
            // call surfaces as a 409 instead of success.
            await RequireOrigin(org, store, state, ct);
            if (sourceBefore != await source.ReadAsync(org, store, ct))
                throw new RestaurantConfigurationException("qr_original_configuration_changed", 409);
        }
        finally { gate.Release(); }
    }
}
