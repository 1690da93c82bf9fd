// Stand-in for the Supabase project: sign-in (a plain stand-in: sign-up and password tokens),
// the PostgREST tables and RPCs SupabaseSyncClient reads, the device registry, the sync function
// (SupabaseSyncClient.ExchangeAsync), invoice AI (InvoiceAiService; its OpenAI billing answers
// unpaid) and the shared provider gateway (ManagedProviderGateway).
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OblaRo.CloudStandIn;

public static class Supabase
{
    static readonly HashSet<string> StoreProduced = ["paid_outs", "system_events", "inventory_balances", "sales", "sale_lines", "payments", "shifts", "eod_closures", "pos_health"];

    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<CloudState>();
        var syncFunction = app.Configuration["SyncFunction"] ?? "product-edge-sync";

        app.MapPost("/auth/v1/signup", async (HttpRequest request) =>
        {
            var body = await CloudState.Body(request);
            var email = body?["email"]?.GetValue<string>()?.Trim().ToLowerInvariant();
            var password = body?["password"]?.GetValue<string>();
            if (string.IsNullOrEmpty(email) || !email.Contains('@') || string.IsNullOrEmpty(password) || password.Length < 6) return CloudState.Error(422, "validation_failed");
            lock (state.Gate)
            {
                if (state.Logins.ContainsKey(email)) return CloudState.Error(422, "user_already_exists");
                // The user this stub keeps and returns holds only id, email and user_metadata,
                // whereas a Supabase user object also carries fields such as aud, role and
                // created_at.
                var user = new JsonObject { ["id"] = Guid.NewGuid().ToString("D"), ["email"] = email, ["user_metadata"] = body!["data"]?.DeepClone() ?? new JsonObject() };
                state.Users[user["id"]!.GetValue<string>()] = user;
                state.Logins[email] = (user["id"]!.GetValue<string>(), CloudState.Sha256(password));
                return Results.Ok(user);
            }
        });
        app.MapPost("/auth/v1/token", async (HttpRequest request, string grant_type) =>
        {
            var body = await CloudState.Body(request);
            lock (state.Gate)
            {
                if (grant_type != "password" || !state.Logins.TryGetValue(body?["email"]?.GetValue<string>()?.Trim() ?? "", out var login)
                    || login.Password != CloudState.Sha256(body?["password"]?.GetValue<string>() ?? "")) return CloudState.Error(400, "invalid_grant");
                // The access token is 32 random bytes in base64, not a signed JWT as Supabase
                // issues, and the answer has no refresh_token. This stub never expires or revokes
                // the token, whatever expires_in says.
                var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
                state.AccessTokens[token] = login.UserId;
                return Results.Ok(new { access_token = token, token_type = "bearer", expires_in = 3600, user = state.Users[login.UserId] });
            }
        });
        app.MapGet("/auth/v1/user", (HttpRequest request) =>
        {
            lock (state.Gate) return User(state, request) is { } user ? Results.Ok(state.Users[user]) : CloudState.Error(401, "bad_jwt");
        });

        // PostgREST: rows are posted by the back office (here, a test); a user reads only its own.
        app.MapPost("/rest/v1/{table}", async (HttpRequest request, string table) =>
        {
            // Only the presence of an apikey header is checked here, not its value. Rows are taken
            // only for the three tables below, each with the fields it checks. The Prefer header
            // is ignored, so a successful post answers an empty 201, whereas PostgREST inserts
            // into any exposed table and can return the rows.
            if (!request.Headers.ContainsKey("apikey")) return CloudState.Error(401, "no_api_key");
            var rows = await JsonNode.ParseAsync(request.Body) switch { JsonArray array => array.OfType<JsonObject>().ToList(), JsonObject row => [row], _ => [] };
            lock (state.Gate)
            {
                foreach (var row in rows)
                    switch (table)
                    {
                        case "organization_users" when Guid.TryParse((string?)row["user_id"], out _) && Guid.TryParse((string?)row["organization_id"], out _) && row["role"] is not null:
                            row["is_active"] ??= true; state.Memberships.Add((JsonObject)row.DeepClone()); break;
                        case "organization_user_permissions" when row["user_id"] is not null && row["store_id"] is not null && row["permission"] is not null:
                            state.Permissions.Add((JsonObject)row.DeepClone()); break;
                        case "product_edge_devices" when ((string?)row["device_token"])?.Length >= 32 && Guid.TryParse((string?)row["organization_id"], out _) && Guid.TryParse((string?)row["store_id"], out _):
                            state.Devices[(string)row["device_token"]!] = ((string)row["organization_id"]!, (string)row["store_id"]!); break;
                        // A bad row ends the request after the rows before it are already kept,
                        // whereas PostgREST inserts a batch in one transaction.
                        default: return CloudState.Error(400, "invalid_row");
                    }
                return Results.StatusCode(201);
            }
        });
        app.MapGet("/rest/v1/organization_users", (HttpRequest request) =>
        {
            lock (state.Gate)
            {
                if (User(state, request) is not { } user) return CloudState.Error(401, "bad_jwt");
                var query = request.Query;
                // Only eq. filters on user_id, organization_id and is_active, plus limit and a
                // plain comma list in select, are honoured. Other PostgREST operators and
                // parameters are ignored, and a selected column the row lacks comes back as null
                // rather than an error.
                string? Eq(string name) => query[name].ToString() is { Length: > 3 } value && value.StartsWith("eq.") ? value[3..] : null;
                var rows = state.Memberships.Where(m => (string?)m["user_id"] == user
                    && (Eq("user_id") is not { } id || (string?)m["user_id"] == id)
                    && (Eq("organization_id") is not { } org || (string?)m["organization_id"] == org)
                    && (Eq("is_active") is not { } active || m["is_active"]?.GetValue<bool>().ToString().ToLowerInvariant() == active));
                if (int.TryParse(query["limit"], out var limit)) rows = rows.Take(limit);
                var columns = query["select"].ToString() is { Length: > 0 } select && select != "*" ? select.Split(',') : null;
                return Results.Json(rows.Select(m => columns is null ? m.DeepClone() : new JsonObject(columns.Select(c => KeyValuePair.Create(c, m[c]?.DeepClone())))).ToArray());
            }
        });
        app.MapPost("/rest/v1/rpc/{name}", async (HttpRequest request, string name) =>
        {
            var body = await CloudState.Body(request);
            lock (state.Gate)
            {
                if (User(state, request) is not { } user) return CloudState.Error(401, "bad_jwt");
                var permission = name switch { "can_manage_store_employees" => "management.employees", "has_organization_user_permission" => (string?)body?["p_permission"], _ => null };
                if (permission is null) return CloudState.Error(404, "function_not_found");
                string? org = (string?)body?["p_organization_id"], store = (string?)body?["p_store_id"];
                var member = state.Memberships.FirstOrDefault(m => (string?)m["user_id"] == user && (string?)m["organization_id"] == org && m["is_active"]?.GetValue<bool>() == true);
                return Results.Json(member is not null && ((string?)member["role"] is "owner" or "organization_admin"
                    || state.Permissions.Any(p => (string?)p["user_id"] == user && (string?)p["store_id"] == store && (string?)p["permission"] == permission)));
            }
        });

        // The sync function: acknowledges each operation, keeps it in the store's change log, and
        // hands back the other devices' changes after the caller's revision.
        app.MapPost("/functions/v1/" + syncFunction, async (HttpRequest request) =>
        {
            var body = await CloudState.Body(request);
            var token = request.Headers["X-OblaRo-Device-Token"].ToString();
            lock (state.Gate)
            {
                if (!request.Headers.ContainsKey("apikey") || !state.Devices.TryGetValue(token, out var device)) return CloudState.Error(401, "device_not_registered");
                if ((int?)body?["response_schema"] != 4 || body["operations"] is not JsonArray operations || body["after_revision"] is null) return CloudState.Error(400, "invalid_sync_request");
                if (operations.Any(o => o is not JsonObject op || new[] { "id", "entity", "action", "recordId", "payloadJson", "checksum" }.Any(f => string.IsNullOrEmpty((string?)op[f])) || op["sequence"] is null))
                    return CloudState.Error(400, "invalid_operation");
                var log = state.Changes.TryGetValue(device.Store, out var found) ? found : state.Changes[device.Store] = [];
                var acknowledgements = new JsonArray();
                foreach (JsonObject op in operations!)
                {
                    if (!log.Any(c => (string?)c["id"] == (string?)op["id"]))
                        log.Add(new JsonObject { ["id"] = (string?)op["id"], ["revision"] = (long)log.Count + 1, ["device"] = token, ["receivedUtc"] = DateTimeOffset.UtcNow, ["op"] = op.DeepClone() });
                    acknowledgements.Add(new JsonObject { ["operationId"] = (string?)op["id"], ["recordId"] = (string?)op["recordId"], ["sequence"] = (long)op["sequence"]!, ["checksum"] = (string?)op["checksum"] });
                }
                long after = (long)body["after_revision"]!; int limit = Math.Clamp((int?)body["limit"] ?? 100, 1, 500);
                var others = log.Where(c => (long)c["revision"]! > after && (string?)c["device"] != token).ToList();
                var changes = others.Take(limit).Select(c => (JsonObject)c["op"]! is var op ? new JsonObject
                {
                    ["revision"] = (long)c["revision"]!, ["entity"] = (string?)op["entity"], ["action"] = (string?)op["action"], ["recordId"] = (string?)op["recordId"],
                    ["storeId"] = device.Store, ["payloadJson"] = (string?)op["payloadJson"], ["checksum"] = (string?)op["checksum"]
                } : null).ToArray();
                JsonObject? reconciliation = null;
                if (body["reconciliation"]?["offset"] is { } offsetNode)
                {
                    // The latest version of each maintenance record the store holds, paged from the caller's offset: of the
                    // entities the caller names in entity_schemas, all but those the store alone produces (reports, balances).
                    var schemas = body["entity_schemas"] as JsonObject;
                    var latest = log.Where(c => (string?)c["op"]!["entity"] is { } entity && schemas?.ContainsKey(entity) == true && !StoreProduced.Contains(entity))
                        .GroupBy(c => ((string?)c["op"]!["entity"], (string?)c["op"]!["recordId"])).Select(g => (Count: g.Count(), Last: g.Last())).ToList();
                    int offset = Math.Max(0, (int)offsetNode), next = Math.Min(latest.Count, offset + limit);
                    reconciliation = new JsonObject
                    {
                        ["offset"] = offset, ["nextOffset"] = next, ["hasMore"] = next < latest.Count,
                        ["snapshots"] = new JsonArray(latest.Skip(offset).Take(next - offset).Select(r => (JsonObject)r.Last["op"]! is var op ? (JsonNode)new JsonObject
                        {
                            ["messageId"] = (string?)op["id"], ["entity"] = (string?)op["entity"], ["action"] = (string?)op["action"], ["recordId"] = (string?)op["recordId"], ["storeId"] = device.Store,
                            ["schemaVersion"] = (int?)op["schemaVersion"] ?? (int?)schemas?[(string)op["entity"]!] ?? 1, ["recordVersion"] = (long?)op["recordVersion"] ?? r.Count,
                            ["payloadJson"] = (string?)op["payloadJson"], ["checksum"] = (string?)op["checksum"], ["sourceMessageId"] = (string?)op["cloudMessageId"] ?? (string?)op["id"],
                            ["sourceUpdatedUtc"] = op["sourceUpdatedUtc"]?.DeepClone() ?? r.Last["receivedUtc"]!.DeepClone()
                        } : null).ToArray())
                    };
                }
                return Results.Json(new JsonObject
                {
                    ["contractVersion"] = 4, ["acknowledgements"] = acknowledgements, ["changes"] = new JsonArray(changes), ["commands"] = new JsonArray(),
                    ["nextRevision"] = changes.Length > 0 ? (long)changes[^1]!["revision"]! : after, ["hasMore"] = others.Count > changes.Length,
                    ["producerSequenceBaseline"] = log.Where(c => (string?)c["device"] == token).Select(c => (long)c["op"]!["sequence"]!).DefaultIfEmpty(0).Max(),
                    ["reconciliation"] = reconciliation
                });
            }
        });

        // Invoice AI: the installation must be a registered device; reading an invoice needs the
        // central OpenAI billing, which this stand-in answers as unpaid.
        app.MapPost("/functions/v1/invoice-ai", async (HttpRequest request) =>
        {
            var body = await CloudState.Body(request);
            lock (state.Gate)
                if (!state.Devices.ContainsKey(Installation(request))) return CloudState.Error(401, "installation_not_registered");
            if ((string?)body?["action"] == "status") return Results.Ok(new { configured = true });
            if (!Regex.IsMatch((string?)body?["image_data_url"] ?? "", "^data:image/(jpeg|png);base64,[A-Za-z0-9+/=]{12,}$")) return CloudState.Error(400, "invalid_invoice_image");
            return CloudState.Error(503, "openai_billing_unpaid");
        });

        // The shared provider gateway relays go-upc, upcitemdb and OpenAI requests for a
        // registered installation.
        app.MapPost("/functions/v1/shared-providers", async (HttpRequest request) =>
        {
            var body = await CloudState.Body(request);
            lock (state.Gate)
                if (!state.Devices.ContainsKey(Installation(request))) return CloudState.Error(401, "installation_not_registered");
            if ((string?)body?["action"] == "status") return Results.Ok(new { providers = new Dictionary<string, bool> { ["openai"] = true, ["go-upc"] = true, ["upcitemdb"] = true } });
            if ((string?)body?["action"] != "request") return CloudState.Error(400, "unknown_action");
            return ((string?)body["provider"], (string?)body["operation"]) switch
            {
                ("go-upc", "lookup") => Providers.GoUpc(state, (string?)body["upc"] ?? ""),
                ("upcitemdb", "lookup") => Providers.UpcItemDb(state, (string?)body["upc"] ?? ""),
                ("openai", "responses") => Providers.OpenAiResponse(JsonNode.Parse((string?)body["body"] ?? "{}") as JsonObject),
                ("openai", "image") => Providers.OpenAiImage(JsonNode.Parse((string?)body["body"] ?? "{}") as JsonObject),
                _ => CloudState.Error(400, "unsupported_provider")
            };
        });
    }

    static string Installation(HttpRequest request) =>
        request.Headers["X-OblaRo-Installation-Token"].ToString() is { Length: > 0 } token ? token : request.Headers["X-OblaRo-Invoice-Token"].ToString();

    /// <summary>
    /// Any apikey value is accepted, where the Supabase gateway checks the key.
    /// </summary>
    static string? User(CloudState state, HttpRequest request) =>
        request.Headers.ContainsKey("apikey") && CloudState.Bearer(request) is { } token && state.AccessTokens.TryGetValue(token, out var user) ? user : null;
}
