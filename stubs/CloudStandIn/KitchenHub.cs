// Stand-in for the KitchenHub partner API (KitchenHubService): client-credential tokens, the
// client's stores and their delivery providers, provider status and connect links, and each
// store's menu, kept per mode as received, and the menu attached to the providers. A test
// registers a store with its client credentials and providers through POST /kitchenhub/stores.
using System.Text.Json.Nodes;

namespace OblaRo.CloudStandIn;

/// <summary>
/// Every route reads its request body before taking state.Gate, since an await cannot sit inside a
/// lock statement, and then reads and writes the shared CloudState only while holding that lock.
/// Per-store routes first pass through Store, which maps the bearer token to its client and refuses
/// a store owned by another client. Routes that change a store then pass through Change, which
/// replays the kept answer for a repeated Idempotency-Key and keeps an answer only when it carries
/// a value and its status is null or 200.
/// </summary>
public static class KitchenHub
{
    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<CloudState>();

        app.MapPost("/kitchenhub/stores", async (HttpRequest request) =>
        {
            var body = await CloudState.Body(request);
            if (string.IsNullOrEmpty((string?)body?["client_id"]) || string.IsNullOrEmpty((string?)body["client_secret"]) || string.IsNullOrEmpty((string?)body["id"])
                || body["providers"] is not JsonArray providers || providers.Any(p => string.IsNullOrEmpty((string?)p?["provider_id"]))) return CloudState.Error(400, "invalid_store");
            lock (state.Gate)
            {
                if (state.KitchenHubClients.TryGetValue((string)body["client_id"]!, out var secret) && secret != CloudState.Sha256((string)body["client_secret"]!)) return CloudState.Error(409, "client_exists");
                state.KitchenHubClients[(string)body["client_id"]!] = CloudState.Sha256((string)body["client_secret"]!);
                state.KitchenHubStores[(string)body["id"]!] = new JsonObject
                {
                    ["id"] = (string?)body["id"], ["name"] = (string?)body["name"] ?? "", ["location_id"] = (string?)body["location_id"] ?? "", ["client_id"] = (string?)body["client_id"],
                    ["providers"] = providers.DeepClone(), ["menus"] = new JsonObject(), ["configured_menu_id"] = null, ["changes"] = new JsonObject()
                };
            }
            return Results.StatusCode(201);
        });

        app.MapPost("/v2/auth/token", async (HttpRequest request) =>
        {
            var body = await CloudState.Body(request);
            lock (state.Gate)
            {
                if (!state.KitchenHubClients.TryGetValue((string?)body?["client_id"] ?? "", out var secret) || secret != CloudState.Sha256((string?)body!["client_secret"] ?? ""))
                    return CloudState.Error(401, "invalid_client");
                var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                state.KitchenHubTokens[token] = (string)body["client_id"]!;
                return Results.Json(new { access_token = token, access_token_expire = 60 });
            }
        });
        app.MapGet("/v2/stores", (HttpRequest request) =>
        {
            lock (state.Gate)
            {
                if (Client(state, request) is not { } client) return CloudState.Error(401, "invalid_token");
                var stores = state.KitchenHubStores.Values.Where(s => (string?)s["client_id"] == client)
                    .Select(s => new { id = (string?)s["id"], name = (string?)s["name"], location_id = (string?)s["location_id"] });
                return Results.Json(new { stores });
            }
        });
        app.MapGet("/v2/stores/{store}/providers", (HttpRequest request, string store) =>
        {
            lock (state.Gate) return Store(state, request, store, out var found) ?? Results.Json(new JsonObject { ["providers"] = found!["providers"]!.DeepClone() });
        });

        // A provider's status follows the last change; only a connected provider can go online.
        app.MapPut("/v2/stores/{store}/providers/{provider}/status", async (HttpRequest request, string store, string provider) =>
        {
            var body = await CloudState.Body(request);
            lock (state.Gate)
                return Store(state, request, store, out var found) ?? Change(found!, request, () =>
                {
                    if (Provider(found!, provider) is not { } p) return CloudState.Error(404, "provider_not_found");
                    if (body?["online"] is not JsonValue online || !online.TryGetValue<bool>(out var value)) return CloudState.Error(400, "online_required");
                    if (value && (string?)p["status"] != "connected") return CloudState.Error(409, "provider_not_connected");
                    p["online"] = value;
                    p["status_source"] = "partner";
                    p["offline_reason"] = value ? null : "Paused by partner";
                    p["offline_reason_code"] = value ? null : "partner_paused";
                    return Results.Json(new JsonObject { ["provider_id"] = provider, ["online"] = value });
                });
        });
        app.MapPost("/v2/stores/{store}/providers/{provider}/connect", async (HttpRequest request, string store, string provider) =>
        {
            var body = await CloudState.Body(request);
            lock (state.Gate)
                return Store(state, request, store, out var found) ?? Change(found!, request, () =>
                {
                    if (Provider(found!, provider) is null) return CloudState.Error(404, "provider_not_found");
                    if (!Uri.TryCreate((string?)body?["redirect_url"], UriKind.Absolute, out var redirect)) return CloudState.Error(400, "redirect_url_required");
                    return Results.Json(new { connect_url = $"https://manager.kitchenhub.app/connect/{Uri.EscapeDataString(store)}/{Uri.EscapeDataString(provider)}?redirect_url={Uri.EscapeDataString(redirect.AbsoluteUri)}" });
                });
        });

        // The menu is kept per mode exactly as it was sent and read back as it is kept.
        app.MapPut("/v2/stores/{store}/menu", async (HttpRequest request, string store, string mode) =>
        {
            var menu = await CloudState.Body(request);
            lock (state.Gate)
                return Store(state, request, store, out var found) ?? Change(found!, request, () =>
                {
                    if (mode is not ("draft" or "publish")) return CloudState.Error(400, "invalid_mode");
                    if (string.IsNullOrEmpty((string?)menu?["menu"]?["partner_id"]) || menu["items"] is not JsonArray) return CloudState.Error(422, "invalid_menu");
                    found!["menus"]![mode] = menu.DeepClone();
                    return Results.Json(Evidence(found, mode == "draft" ? "draft_saved" : "published"));
                });
        });
        app.MapGet("/v2/stores/{store}/menu", (HttpRequest request, string store, string mode) =>
        {
            lock (state.Gate)
                return Store(state, request, store, out var found)
                    ?? (found!["menus"]![mode] is JsonObject menu ? Results.Json(menu.DeepClone()) : CloudState.Error(404, "menu_not_found"));
        });
        app.MapPost("/v2/stores/{store}/menu/configure", async (HttpRequest request, string store) =>
        {
            var body = await CloudState.Body(request);
            lock (state.Gate)
                return Store(state, request, store, out var found) ?? Change(found!, request, () =>
                {
                    var id = (string?)body?["partner_menu_id"];
                    if (string.IsNullOrEmpty(id) || !found!["menus"]!.AsObject().Any(m => (string?)m.Value?["menu"]?["partner_id"] == id)) return CloudState.Error(404, "menu_not_found");
                    found["configured_menu_id"] = id;
                    return Results.Json(Evidence(found, "configured"));
                });
        });
    }

    static string? Client(CloudState state, HttpRequest request) =>
        CloudState.Bearer(request) is { } token && state.KitchenHubTokens.TryGetValue(token, out var client) ? client : null;

    // Null once the token's client owns the store; otherwise the refusal.
    static IResult? Store(CloudState state, HttpRequest request, string store, out JsonObject? found)
    {
        found = null;
        if (Client(state, request) is not { } client) return CloudState.Error(401, "invalid_token");
        if (!state.KitchenHubStores.TryGetValue(store, out found) || (string?)found["client_id"] != client) return CloudState.Error(404, "store_not_found");
        return null;
    }

    static JsonObject? Provider(JsonObject store, string provider) =>
        store["providers"]!.AsArray().OfType<JsonObject>().FirstOrDefault(p => (string?)p["provider_id"] == provider);

    // A change needs an Idempotency-Key; a key sent again gets the first answer without applying
    // the change twice. Each store keeps its accepted changes by key.
    static IResult Change(JsonObject store, HttpRequest request, Func<IResult> apply)
    {
        var key = request.Headers["Idempotency-Key"].ToString();
        if (key.Length == 0) return CloudState.Error(400, "idempotency_key_required");
        var changes = store["changes"]!.AsObject();
        if (changes[key] is JsonObject earlier) return Results.Json(earlier["answer"]!.DeepClone());
        var result = apply();
        if (result is IValueHttpResult { Value: var value } && result is IStatusCodeHttpResult { StatusCode: null or 200 })
            changes[key] = new JsonObject { ["path"] = request.Path.Value, ["answer"] = System.Text.Json.JsonSerializer.SerializeToNode(value) };
        return result;
    }

    static JsonObject Evidence(JsonObject store, string status) => new()
    {
        ["providers"] = new JsonArray(store["providers"]!.AsArray().OfType<JsonObject>().Select(p => (JsonNode)new JsonObject
        {
            ["provider_id"] = (string?)p["provider_id"], ["restaurant_id"] = (string?)store["location_id"] + ":" + (string?)p["provider_id"],
            ["status"] = status, ["updated_at"] = DateTimeOffset.UtcNow
        }).ToArray())
    };
}
