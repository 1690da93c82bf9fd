using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed partial class GalaxyMarketConnector(IHttpClientFactory clients,
    IDataProtectionProvider protection,
    IOptions<EdgeOptions> options,
    EdgeDatabase database,
    FirebirdConnectionProfileStore profiles,
    CombinedUpcService? lookup = null,
    UpcPhotos? upcPhotos = null,
    IParentPhotoPublisher? photoPublisher = null,
    IOnlineItemPhotoUrlStore? onlinePhotoStore = null) : BackgroundService
{
    public string Endpoint => options.Value.GalaxyMarketUrl.TrimEnd('/') + "/functions/v1/galaxy-market-catalog";
    private readonly IDataProtector protector = protection.CreateProtector("OblaRo.GalaxyMarket.Connection.v1");
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly SemaphoreSlim syncRequested = new(0, 1);
    private string PrintEndpoint => options.Value.GalaxyMarketUrl.TrimEnd('/') + "/functions/v1/galaxy-market-print";
    private readonly SemaphoreSlim printGate = new(1, 1);
    private DateTimeOffset printLastError;
    internal Func<string, string, int, CancellationToken, Task<(MarketProduct[] Products, MarketDepartment[] Departments)>>? CatalogReaderForTests { get; init; }

    /// <summary>
    /// The scope is a lowercase hex SHA-256 of "org:store". It keeps raw identifiers out of file
    /// names and state keys, and it gives each org/store pair its own key.
    /// </summary>
    private static string Scope(string org, string store) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(org + ":" + store))).ToLowerInvariant();
    private string ConfigPath(string org, string store) => Path.Combine(options.Value.DataDirectory, "protected", "galaxy-market-" + Scope(org, store) + ".key");

    /// <summary>
    /// A token must be "gm_" followed by exactly 43 URL-safe base64 characters; whitespace or any
    /// other length is rejected.
    /// </summary>
    private static bool ValidToken(string? token) => token is not null && Regex.IsMatch(token, @"^gm_[A-Za-z0-9_-]{43}$");

    private async Task<State> ReadState(string org, string store, CancellationToken ct)
    {
        await using SqliteConnection db = await Open(ct);
        await using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = "SELECT value FROM edge_state WHERE key=$key";
        cmd.Parameters.AddWithValue("$key", "galaxy_market:" + Scope(org, store));
        return await cmd.ExecuteScalarAsync(ct) is string value
            ? JsonSerializer.Deserialize<State>(value, Json) ?? throw new InvalidOperationException("galaxy_market_state_unreadable")
            : new();
    }

    private async Task SaveState(string org, string store, State state, CancellationToken ct)
    {
        await using SqliteConnection db = await Open(ct);
        await using SqliteCommand cmd = db.CreateCommand();
        cmd.CommandText = "INSERT INTO edge_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=excluded.value";
        cmd.Parameters.AddWithValue("$key", "galaxy_market:" + Scope(org, store));
        cmd.Parameters.AddWithValue("$value", JsonSerializer.Serialize(state, Json));
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private async Task<SqliteConnection> Open(CancellationToken ct)
    {
        // Pooling is off and mode is ReadWrite, so the database file must already exist and each
        // call gets its own connection.
        SqliteConnection db = new(new SqliteConnectionStringBuilder { DataSource = Path.Combine(options.Value.DataDirectory, "product-edge.db"), Mode = SqliteOpenMode.ReadWrite, Pooling = false }.ToString());
        try
        {
            await db.OpenAsync(ct);
            await using SqliteCommand durability = db.CreateCommand();
            // FULL synchronous makes each committed state write durable across power loss.
            durability.CommandText = "PRAGMA synchronous=FULL;";
            await durability.ExecuteNonQueryAsync(ct);
            return db;
        }
        catch { await db.DisposeAsync(); throw; }
    }

    private async Task<JsonElement> Send(string token, string? originalBody, CancellationToken ct)
    {
        using HttpRequestMessage request = new(originalBody is null ? HttpMethod.Get : HttpMethod.Post, Endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (originalBody is not null) request.Content = new StringContent(originalBody, Encoding.UTF8, "application/json");
        using HttpResponseMessage response = await clients.CreateClient("GalaxyMarket").SendAsync(request, ct);
        string body = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            string? code = null; long? sequence = null;
            // Error details are best effort. A body that is not JSON, or a body of the wrong
            // shape, still yields a RemoteError carrying just the status code.
            try { using JsonDocument error = JsonDocument.Parse(body); if (error.RootElement.TryGetProperty("error", out JsonElement failed) && failed.ValueKind == JsonValueKind.String) code = failed.GetString(); if (error.RootElement.TryGetProperty("currentSequence", out JsonElement current) && current.TryGetInt64(out long value) && value >= 0) sequence = value; } catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
            throw new RemoteError((int)response.StatusCode, code, sequence);
        }
        using JsonDocument document = JsonDocument.Parse(body);
        // Clone is needed because the returned element must outlive the disposed document.
        return document.RootElement.Clone();
    }

    private async Task<RemoteStore> ReadRemote(string token, CancellationToken ct)
    {
        JsonElement root = await Send(token, null, ct);
        // Setup is refused unless the API is version 1, allows batches of at least 500, and
        // returns a store object.
        if (!root.TryGetProperty("apiVersion", out JsonElement version) || !version.TryGetInt32(out int apiVersion) || apiVersion != 1
            || !root.TryGetProperty("maxBatchSize", out JsonElement size) || !size.TryGetInt32(out int batchSize) || batchSize < 500
            || !root.TryGetProperty("store", out JsonElement store) || store.ValueKind != JsonValueKind.Object) throw new InvalidOperationException("galaxy_market_api_incompatible");
        string id = store.GetProperty("id").GetString()!, name = store.GetProperty("name").GetString()!, address = store.TryGetProperty("address", out JsonElement a) && a.ValueKind == JsonValueKind.String ? a.GetString()! : "";
        // The remote store must have a GUID id, a non-blank name and a non-negative catalog
        // sequence. Otherwise the identity counts as unconfirmed.
        if (!Guid.TryParse(id, out _) || string.IsNullOrWhiteSpace(name) || !store.GetProperty("catalog_sequence").TryGetInt64(out long sequence) || sequence < 0) throw new InvalidOperationException("galaxy_market_identity_unconfirmed");
        return new(id, name, address, sequence);
    }

#if DUPLICATE_REMOTE_STORE // Out of the build: GalaxyMarketConnector.State.cs holds the same RemoteStore.
    private sealed record RemoteStore(string Id, string Name, string Address, long Sequence);
#endif

    private static bool HasWork(State state) => state.Known.Count > 0 || state.Pending.Count > 0 || state.Ignored.Count > 0
        || state.Accepted.Count > 0 || state.Departments.Length > 0;

    private static void CheckCompany(State state, Configuration? previous, string id)
    {
        // The company bound in sync state takes precedence over the one saved in configuration.
        // Once bound, a token for a different company is refused.
        string? expected = state.BoundCompanyId ?? previous?.CompanyId;
        if (expected is not null && !string.Equals(expected, id, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("galaxy_market_company_mismatch");
        // With no known company but leftover queued or known work, binding a new company could
        // push another company's batches, so setup is refused until the previous company is
        // confirmed.
        if (expected is null && HasWork(state)) throw new InvalidOperationException("galaxy_market_previous_company_required");
    }

    private static void Bind(State state, RemoteStore remote)
    {
        // ??= keeps the first bound id permanently; name, address and verification time are
        // refreshed on each successful check.
        state.BoundCompanyId ??= remote.Id;
        state.BoundCompanyName = remote.Name;
        state.BoundCompanyAddress = remote.Address;
        state.LastVerifiedAt = DateTimeOffset.UtcNow;
    }

    private GalaxyMarketView View(ConfigurationRead read, State state, bool verified = false)
    {
        Configuration? config = read.Value;
        // When the configuration names a different company from the bound one, the view hides it
        // and reports the credential as unreadable.
        bool mismatch = config is not null && state.BoundCompanyId is not null
            && !string.Equals(config.CompanyId, state.BoundCompanyId, StringComparison.OrdinalIgnoreCase);
        bool exists = config is not null && !mismatch, pausedSetup = config?.Enabled == true && !mismatch;
        return new(exists, pausedSetup, state.BoundCompanyId ?? config?.CompanyId,
            state.BoundCompanyName ?? config?.CompanyName, config?.PriceLevel ?? 1, state.Pending.Count,
            state.Ignored.Count(batch => IsManualRejection(state, batch)), state.LastCode, state.LastSuccess, Endpoint,
            state.BoundCompanyAddress, mismatch ? "unreadable" : read.CredentialState,
            mismatch ? "galaxy_market_company_mismatch" : read.Code, verified && !mismatch, state.LastVerifiedAt);
    }

    public async Task<GalaxyMarketView> ViewAsync(string org, string store, CancellationToken ct)
        => View(await ReadConfiguration(org, store, ct), await ReadState(org, store, ct));

    public async Task<GalaxyMarketView> ValidateAsync(string org, string store, string? token, CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            ConfigurationRead read = await ReadConfiguration(org, store, ct);
            State state = await ReadState(org, store, ct);
            string? value = string.IsNullOrWhiteSpace(token) ? read.Value?.Token : token.Trim();
            if (!ValidToken(value)) throw new InvalidOperationException(read.Code ?? "galaxy_market_token_required");
            RemoteStore remote = await ReadRemote(value!, ct);
            CheckCompany(state, read.Value, remote.Id); DateTimeOffset at = DateTimeOffset.UtcNow;
            // State is bound only when the checked token is the one already saved. Testing a new,
            // unsaved token must leave stored state untouched.
            if (value == read.Value?.Token) { Bind(state, remote); await SaveState(org, store, state, ct); }
            return View(read, state, verified: true) with {
                CompanyId = remote.Id, CompanyName = remote.Name, CompanyAddress = remote.Address,
                LastVerifiedAt = at, ConnectionVerified = true };
        }
        finally { gate.Release(); }
    }

    public async Task<GalaxyMarketView> ConfigureAsync(string org, string store, GalaxyMarketSetup input, CancellationToken ct)
    {
        // Price level must be 1 through 5. It is checked before taking the gate, so invalid input
        // never waits.
        if (input.PriceLevel is < 1 or > 5) throw new InvalidOperationException("galaxy_market_invalid_price_level");
        await gate.WaitAsync(ct);
        try
        {
            ConfigurationRead read = await ReadConfiguration(org, store, ct);
            State state = await ReadState(org, store, ct);
            Configuration? previous = read.Value;
            string? token = string.IsNullOrWhiteSpace(input.Token) ? previous?.Token : input.Token.Trim();
            if (!ValidToken(token)) throw new InvalidOperationException(read.Code ?? "galaxy_market_token_required");
            bool verified = false;
            Configuration config;
            // Pausing without a new token skips the remote call, so it works offline. It still
            // checks the company and records the bound id from the saved configuration.
            if (!input.Enabled && previous is not null && string.IsNullOrWhiteSpace(input.Token))
            {
                CheckCompany(state, previous, previous.CompanyId);
                state.BoundCompanyId ??= previous.CompanyId; state.BoundCompanyName ??= previous.CompanyName;
                config = previous with { Enabled = false, PriceLevel = input.PriceLevel };
            }
            else
            {
                RemoteStore remote = await ReadRemote(token!, ct);
                CheckCompany(state, previous, remote.Id);
                Bind(state, remote); verified = true;
                config = new(token!, input.Enabled, input.PriceLevel, remote.Id, remote.Name);
            }
            // State is saved before the key file is written, so the company binding is durable
            // even if writing the key file fails afterwards.
            await SaveState(org, store, state, ct);
            string path = ConfigPath(org, store);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // An unreadable existing key file is copied aside under a random name before it is
            // replaced, so it is not lost.
            if (read.CredentialState == "unreadable" && File.Exists(path)) File.Copy(path, path + ".unreadable." + Guid.NewGuid().ToString("N") + ".bak");
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            byte[] data = Encoding.UTF8.GetBytes(protector.Protect(JsonSerializer.Serialize(config, Json)));
            try
            {
                // The key is written to a unique temp file with write-through and flushed to disk,
                // then moved over the target. Readers therefore see either the old or the new
                // complete file, never a partial one.
                await using (FileStream file = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
                { await file.WriteAsync(data, ct); file.Flush(flushToDisk: true); }
                File.Move(temporary, path, overwrite: true);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            await database.WriteLogAsync("Information", "GalaxyMarket", "Catalog connection saved; company=" + config.CompanyId + "; enabled=" + input.Enabled, Guid.NewGuid().ToString());
            if (config.Enabled) Signal();
            return View(new(config, "ready", null), state, verified);
        }
        finally { gate.Release(); }
    }

    private void Signal()
    {
        // The semaphore's maximum is 1, so repeated requests collapse into a single pending
        // wake-up. The catch covers a race between the count check and Release.
        try { if (syncRequested.CurrentCount == 0) syncRequested.Release(); }
        catch (SemaphoreFullException) { }
    }

    public void RequestModifierRefresh() => Signal();

    public async Task<GalaxyMarketView> RequestSyncAsync(string org, string store, CancellationToken ct)
    {
        ConfigurationRead read = await ReadConfiguration(org, store, ct);
        State state = await ReadState(org, store, ct);
        if (read.Value is null) throw new InvalidOperationException(read.Code ?? "galaxy_market_token_required");
        CheckCompany(state, read.Value, read.Value.CompanyId);
        if (!read.Value.Enabled) throw new InvalidOperationException("galaxy_market_paused");
        await RequestOnlinePhotos(org, store, ct); Signal();
        return View(read, state) with { LastCode = "catalog_sync_requested" };
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                SystemNodeConfiguration node = await database.GetSystemNodeConfigurationAsync();
                if (node.Role == "primary" && node.OrganizationId is not null && node.StoreId is not null)
                    await SynchronizeAsync(node.OrganizationId, node.StoreId, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch { try { await database.WriteLogAsync("Error", "GalaxyMarket", "Background catalog check unavailable; local POS remains available.", Guid.NewGuid().ToString()); } catch { } }
            // The loop wakes on a signal or after one minute, whichever comes first. Only primary
            // nodes with an org and store actually sync.
            try { await syncRequested.WaitAsync(TimeSpan.FromMinutes(1), stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// A batch counts as manually rejected unless its rejection notice records a superseding batch.
    /// A batch with no notice at all also counts.
    /// </summary>
    private static bool IsManualRejection(State state, MarketBatch batch) => !state.Rejections.TryGetValue(batch.BatchId, out RejectedBatch? notice) || notice.SupersededBy is null;

    private static void AddPending(State state, MarketBatch batch)
    {
        state.Pending.Add(batch);
        string body = JsonSerializer.Serialize(batch, Json);
        // Add throws on a duplicate BatchId, so each batch can be queued only once.
        state.PendingBodies.Add(batch.BatchId, body);
    }

    /// <summary>
    /// Remote error codes are echoed only when they are short lowercase snake case; anything else
    /// becomes a generic code.
    /// </summary>
    private static string SafeErrorCode(string? value) => value is not null && Regex.IsMatch(value, "^[a-z_]{1,60}$") ? value : "remote_rejection";

    internal static bool SameMarketProduct(MarketProduct first, MarketProduct second) => JsonSerializer.Serialize(first, Json) == JsonSerializer.Serialize(second, Json);

    private Task RowWarning(string message, int id, string org, string store) => database.WriteLogAsync("Warning", "GalaxyMarket", message + "; item=" + id.ToString(CultureInfo.InvariantCulture), org + ":" + store + ":" + id.ToString(CultureInfo.InvariantCulture));
    private static bool IsRowError(Exception error) => error is InvalidOperationException or InvalidCastException or FormatException or OverflowException or ArgumentException;
    /// <summary>
    /// Only this connector's own "galaxy_market_" messages are exposed as row codes; other
    /// exception text is hidden.
    /// </summary>
    private static string SafeRowCode(Exception error) => error is InvalidOperationException operation && operation.Message.StartsWith("galaxy_market_", StringComparison.Ordinal) ? operation.Message : "invalid_source_value";
    /// <summary>
    /// Text is trimmed, must be non-empty and no longer than max, and must contain no control
    /// characters.
    /// </summary>
    private static string Text(string value, int max) { value = value.Trim(); if (value.Length <= 0 || value.Length > max || value.Any(char.IsControl)) throw new InvalidOperationException("galaxy_market_invalid_text"); return value; }

    internal static MarketProduct MapProduct(int id, string? sku, string? name, string departmentId, string? unit, decimal amount,
        bool active, string? imageUrl, string org, string store, MarketSimpleSpecial? special = null)
    {
        if (id <= 0) throw new InvalidOperationException("galaxy_market_invalid_item_id");
        int regular = ToCents(amount);
        // A special is kept only when it is strictly below the regular price; an equal or higher
        // special price sends no special fields at all.
        bool hasSpecial = special != null && special.Price < regular;
        return new MarketProduct(
            id.ToString(CultureInfo.InvariantCulture),
            Text(string.IsNullOrWhiteSpace(sku) ? id.ToString(CultureInfo.InvariantCulture) : sku!, 120),
            Text(name ?? "", 200), departmentId, Text(string.IsNullOrWhiteSpace(unit) ? "Each" : unit!, 60), regular,
            hasSpecial ? special!.Price : null, hasSpecial ? special!.Start : null,
            hasSpecial ? special!.End : null, active, PhotoUrl(imageUrl, org, store), null, null, null, null);
    }

    /// <summary>
    /// The photo host (PhotoHostUrl) whose links the market accepts, as the photo publisher builds
    /// them; a connector sets it from its options when it is built.
    /// </summary>
    internal static string PhotoHost { get; private set; } = CloudflareProductPhotos.Origin;
    private readonly string photoHost = PhotoHost = options.Value.PhotoHostUrl.TrimEnd('/');

    internal static string? PhotoUrl(string? value, string org, string store)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Only URLs on the photo host, with no user info, query or fragment, pass. The path must
        // sit under this org/store namespace and name a 64-hex-digit file ending in .png or .jpg. Anything else throws, so a bad link fails the row instead
        // of being dropped silently.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? uri) || uri.UserInfo.Length != 0
            || uri.GetLeftPart(UriPartial.Authority) != PhotoHost
            || uri.Query.Length != 0 || uri.Fragment.Length != 0
            || !Regex.IsMatch(uri.AbsolutePath, "^/p/" + Regex.Escape(CloudflareProductPhotos.NamespaceFor(org, store)) + "/[a-f0-9]{64}\\.(png|jpg)$"))
            throw new InvalidOperationException("galaxy_market_photo_url_invalid");
        return uri.AbsoluteUri;
    }
    internal static MarketSimpleSpecial? MapSpecial(decimal amount, DateTime start, DateTime end, string split, decimal minimum, decimal limit, bool loyalty)
    {
        // Minimum quantity, purchase limit and loyalty specials have no counterpart in a simple
        // special, so they are dropped instead of being sent with altered meaning.
        if (minimum != 0 || limit != 0 || loyalty) return null;
        // A non-empty split is accepted only when it parses with invariant culture and equals the
        // amount; any other split, including unparsable text, drops the special rather than
        // failing the row.
        if (!string.IsNullOrWhiteSpace(split) && !(decimal.TryParse(split, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal percentage) && percentage == amount)) return null;
        if (end.Date < start.Date) throw new InvalidOperationException("galaxy_market_invalid_special_dates");
        // The special runs from local midnight of the start day up to local midnight after the end
        // day, so an end date is inclusive. A one-day special has start and end on the same date
        // and still spans a full day.
        return new(ToCents(amount), ToUtc(start.Date), ToUtc(end.Date.AddDays(1)));
    }
    /// <summary>
    /// Prices must lie between 0 and 1,000,000 inclusive and become whole cents rounded half away
    /// from zero, so 12.345 becomes 1235 and 0.005 becomes 1. The upper bound keeps amount * 100
    /// inside int range.
    /// </summary>
    internal static int ToCents(decimal amount)
    { if (amount < 0 || amount > 1000000) throw new InvalidOperationException("galaxy_market_price_out_of_range"); return (int)decimal.Round(amount * 100, 0, MidpointRounding.AwayFromZero); }
    /// <summary>
    /// Dates are treated as wall-clock times in the machine's local zone, then written in
    /// round-trip "O" format in UTC.
    /// </summary>
    private static string ToUtc(DateTime date) => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), TimeZoneInfo.Local).ToString("O");
}
