// Stand-in for the market side: the market catalogue and its print jobs (GalaxyMarketConnector),
// the NMI bridge function, the market NMI back office with its approval page and restaurant
// station registry (NmiBridgeClient), the NMI card gateway (NmiSetup; it declines every key but
// the test accounts a test opens), the cloud scan relay (CloudScanRelay) and the licence service,
// which always refuses.
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace OblaRo.CloudStandIn;

/// <summary>
/// All routes share one CloudState and touch it only under state.Gate, after any body has been
/// read. The catalogue route creates a store for an unknown token that passes the pattern check. It
/// replays a known batchId and otherwise accepts only a batch whose sequence is one past the
/// store's. The bridge route keeps an association under its operationId. The back-office routes
/// find that association by comparing CloudState.Sha256 of the bearer token with linkTokenHash.
/// They answer with the view built by Grant, which leaves out the hash and the configuration and
/// shows a pending association past its expiry as expired. Station registration needs an active,
/// configured association and an identity naming the same store and association. Stations are keyed
/// by the identity's JSON text.
/// </summary>
public static class Market
{
    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<CloudState>();

        // The catalogue: a market token opens its store on first use; batches must follow the
        // store's catalogue sequence one by one, and a batch sent again gets its first receipt.
        app.MapMethods("/functions/v1/galaxy-market-catalog", ["GET", "POST"], async (HttpRequest request) =>
        {
            var token = CloudState.Bearer(request);
            if (token is null || !Regex.IsMatch(token, @"^gm_[A-Za-z0-9_-]{43}$")) return CloudState.Error(401, "invalid_token");
            var batch = HttpMethods.IsPost(request.Method) ? await CloudState.Body(request) : null;
            lock (state.Gate)
            {
                if (!state.MarketStores.TryGetValue(token, out var store))
                {
                    state.MarketStores[token] = store = new JsonObject { ["id"] = Guid.NewGuid().ToString("D"), ["name"] = "Market store " + (state.MarketStores.Count + 1), ["address"] = "", ["catalog_sequence"] = 0L };
                    state.MarketBatches[token] = [];
                }
                if (HttpMethods.IsGet(request.Method)) return Results.Json(new JsonObject { ["apiVersion"] = 1, ["maxBatchSize"] = 500, ["store"] = store.DeepClone() });
                if (batch is null || !Guid.TryParse((string?)batch["batchId"], out _) || batch["sequence"] is null || batch["products"] is not JsonArray products || batch["departments"] is not JsonArray)
                    return CloudState.Error(400, "invalid_batch");
                if (products.Count > 500) return CloudState.Error(413, "batch_too_large");
                if (state.MarketBatches[token].FirstOrDefault(b => (string?)b["batchId"] == (string?)batch["batchId"]) is { } earlier) return Results.Json(earlier);
                long current = (long)store["catalog_sequence"]!;
                if ((long)batch["sequence"]! != current + 1) return Results.Json(new { error = "sequence_conflict", currentSequence = current }, statusCode: 409);
                store["catalog_sequence"] = current + 1;
                var receipt = new JsonObject { ["batchId"] = (string?)batch["batchId"], ["sequence"] = current + 1, ["products"] = products.Count, ["departments"] = batch["departments"]!.AsArray().Count, ["acceptedUtc"] = DateTimeOffset.UtcNow };
                state.MarketBatches[token].Add(receipt);
                state.MarketProducts.AddRange(products.OfType<JsonObject>());
                return Results.Json(receipt);
            }
        });
        app.MapPost("/functions/v1/galaxy-market-print", async (HttpRequest request) =>
        {
            var body = await CloudState.Body(request);
            lock (state.Gate)
            {
                if (CloudState.Bearer(request) is not { } token || !state.MarketStores.ContainsKey(token)) return CloudState.Error(401, "invalid_token");
                if ((string?)body?["type"] != "ack" || string.IsNullOrEmpty((string?)body["deviceSecret"]) || string.IsNullOrEmpty((string?)body["id"]) || string.IsNullOrEmpty((string?)body["state"]))
                    return CloudState.Error(400, "invalid_print_request");
                var job = new JsonObject { ["id"] = (string?)body["id"], ["state"] = (string?)body["state"], ["reason"] = (string?)body["reason"] ?? "", ["updatedUtc"] = DateTimeOffset.UtcNow };
                state.PrintJobs[token + "/" + (string?)body["id"]] = job;
                return Results.Json(job);
            }
        });

        // The NMI bridge: a registered device enrols an association, which waits for approval on
        // the back-office page; the back office then answers the link token whose hash it holds.
        app.MapPost("/functions/v1/market-nmi-bridge", async (HttpRequest request) =>
        {
            var body = await CloudState.Body(request);
            lock (state.Gate)
            {
                if (!state.Devices.ContainsKey(request.Headers["X-OblaRo-Device-Token"].ToString())) return CloudState.Error(401, "device_not_registered");
                var operation = (string?)body?["operationId"];
                if ((int?)body?["format"] != 1 || (string?)body["action"] != "enroll" || !Guid.TryParse(operation, out _) || !Guid.TryParse((string?)body["marketStoreId"], out _)
                    || body["origin"] is not JsonObject origin || !Regex.IsMatch((string?)body["linkTokenHash"] ?? "", "^[a-f0-9]{64}$")) return CloudState.Error(400, "invalid_enrollment");
                if (state.Associations.TryGetValue(operation!, out var existing))
                    return (string?)existing["linkTokenHash"] == (string?)body["linkTokenHash"] ? Results.Json(Envelope(existing)) : CloudState.Error(409, "association_exists");
                var association = new JsonObject
                {
                    ["associationId"] = operation, ["associationRevision"] = operation, ["marketStoreId"] = (string?)body["marketStoreId"], ["state"] = "pending_approval",
                    ["expiresAtUtc"] = body["expiresAtUtc"]?.DeepClone(), ["origin"] = origin.DeepClone(), ["linkTokenHash"] = (string?)body["linkTokenHash"]
                };
                state.Associations[operation!] = association;
                return Results.Json(Envelope(association));
            }
        });
        app.MapGet("/nmi-backoffice-setup", (string association) =>
        {
            lock (state.Gate)
                return state.Associations.TryGetValue(association, out var found)
                    ? Results.Content($"<!doctype html><title>NMI association</title><p>Association {association} for market store {found["marketStoreId"]} is {found["state"]}.</p>"
                        + $"<form method=post><button>Approve</button></form>", "text/html")
                    : Results.NotFound();
        });
        app.MapPost("/nmi-backoffice-setup", (string association) =>
        {
            lock (state.Gate)
            {
                if (!state.Associations.TryGetValue(association, out var found)) return Results.NotFound();
                if (Grant(found)["state"]!.GetValue<string>() != "pending_approval") return CloudState.Error(409, "association_not_pending");
                found["state"] = "active";
                return Results.Json(Envelope(found));
            }
        });
        app.MapGet("/api/nmi-backoffice/status", (HttpRequest request) =>
        {
            lock (state.Gate) return Linked(state, request) is { } found ? Results.Json(Envelope(found)) : CloudState.Error(401, "invalid_link_token");
        });
        app.MapPut("/api/nmi-backoffice/configuration", async (HttpRequest request) =>
        {
            var text = await new StreamReader(request.Body).ReadToEndAsync();
            var body = JsonNode.Parse(text) as JsonObject;
            lock (state.Gate)
            {
                if (Linked(state, request) is not { } found) return CloudState.Error(401, "invalid_link_token");
                if ((string?)Grant(found)["state"] != "active") return CloudState.Error(409, "association_not_active");
                if ((int?)body?["format"] != 1 || (string?)body["environment"] != "SANDBOX" || !Guid.TryParse((string?)body["operationId"], out _) || !Guid.TryParse((string?)body["nmiRevision"], out _)
                    || string.IsNullOrEmpty((string?)body["gateway"]) || string.IsNullOrEmpty((string?)body["tokenizationKey"]) || string.IsNullOrEmpty((string?)body["privateApiKey"]))
                    return CloudState.Error(400, "invalid_configuration");
                found["configuration"] = new JsonObject
                {
                    ["operationId"] = (string?)body["operationId"], ["nmiRevision"] = (string?)body["nmiRevision"], ["marketRevision"] = Guid.NewGuid().ToString("D"),
                    ["credentialState"] = "configured", ["gateway"] = (string?)body["gateway"], ["environment"] = "SANDBOX", ["configurationHash"] = CloudState.Sha256(text)
                };
                return Results.Json(Envelope(found));
            }
        });
        app.MapPost("/api/nmi-backoffice/restaurant-stations/{action}", async (HttpRequest request, string action) =>
        {
            var body = await CloudState.Body(request);
            lock (state.Gate)
            {
                if (Linked(state, request) is not { } found) return CloudState.Error(401, "invalid_link_token");
                if ((string?)Grant(found)["state"] != "active" || found["configuration"] is null) return CloudState.Error(403, "association_not_configured");
                JsonObject? identity;
                string? hash = null;
                if (action == "register")
                {
                    var hex = (string?)body?["registration"] ?? "";
                    if ((int?)body?["format"] != 1 || !Regex.IsMatch(hex, "^([0-9A-F]{2})+$")) return CloudState.Error(400, "invalid_registration");
                    var bytes = Convert.FromHexString(hex);
                    hash = (string?)body["payloadHash"];
                    if (CloudState.Sha256(bytes) != hash) return CloudState.Error(400, "registration_hash_mismatch");
                    identity = JsonNode.Parse(bytes)?["identity"] as JsonObject;
                }
                else if (action == "verify-existing") identity = body?["identity"] as JsonObject;
                else return Results.NotFound();
                if (identity is null || (string?)identity["marketStoreId"] != (string?)found["marketStoreId"] || (string?)identity["associationId"] != (string?)found["associationId"])
                    return CloudState.Error(403, "station_outside_association");
                var key = identity.ToJsonString();
                if (action == "verify-existing") return state.Stations.TryGetValue(key, out var kept) ? Results.Json(Retained(kept)) : CloudState.Error(404, "station_not_registered");
                if (state.Stations.TryGetValue(key, out var registered)) return (string?)registered["payloadHash"] == hash ? Results.Json(registered) : CloudState.Error(409, "station_registered_differently");
                var receipt = new JsonObject
                {
                    ["format"] = 1, ["identity"] = identity.DeepClone(), ["payloadHash"] = hash, ["deviceId"] = (string?)identity["deviceId"], ["marketStoreId"] = (string?)found["marketStoreId"],
                    ["environment"] = "SANDBOX", ["active"] = true, ["livePaymentsEnabled"] = false, ["keysReturned"] = false
                };
                state.Stations[key] = receipt;
                return Results.Json(receipt);
            }
        });

        // The card gateway: a test opens a test account by its security key; any other key is
        // refused, as an unpaid or unknown merchant is.
        app.MapPost("/nmi/test-accounts", async (HttpRequest request) =>
        {
            var key = (string?)(await CloudState.Body(request))?["security_key"];
            if (string.IsNullOrWhiteSpace(key)) return CloudState.Error(400, "security_key_required");
            lock (state.Gate) state.GatewayTestAccounts.Add(key);
            return Results.StatusCode(201);
        });
        app.MapPost("/api/query.php", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            bool known;
            lock (state.Gate) known = state.GatewayTestAccounts.Contains(form["security_key"].ToString());
            if (!known) return Results.Content("<nm_response><error_response>Authentication Failed</error_response></nm_response>", "text/xml");
            if (form["report_type"] != "profile") return Results.Content("<nm_response><error_response>Invalid report_type</error_response></nm_response>", "text/xml");
            return Results.Content("<nm_response><account_details><account_status>test</account_status><test_mode_enabled>true</test_mode_enabled></account_details></nm_response>", "text/xml");
        });

        // The cloud scan relay opens a scanner session; validating the scanner licence is refused.
        app.MapPost("/api/sessions", async (HttpRequest request) =>
        {
            var body = await CloudState.Body(request);
            if (CloudState.Bearer(request) is null) return CloudState.Error(401, "relay_secret_required");
            if (body?["validate"]?.GetValue<bool>() == true) return CloudState.Error(403, "license_refused");
            if (string.IsNullOrEmpty((string?)body?["org"]) || string.IsNullOrEmpty((string?)body["store"]) || !Uri.TryCreate((string?)body["origin"], UriKind.Absolute, out _))
                return CloudState.Error(400, "invalid_session_request");
            var session = new JsonObject { ["sessionId"] = Guid.NewGuid().ToString("N"), ["org"] = (string?)body["org"], ["store"] = (string?)body["store"], ["origin"] = (string?)body["origin"], ["expiresUtc"] = DateTimeOffset.UtcNow.AddMinutes(15) };
            lock (state.Gate) state.ScanSessions[(string)session["sessionId"]!] = session;
            return Results.Json(session);
        });

        // The licence service refuses every request.
        app.Map("/license/{**path}", () => Results.Json(new { valid = false, error = "license_refused" }, statusCode: 403));
    }

    // A station kept as it is comes back without a payload hash.
    static JsonObject Retained(JsonObject receipt)
    {
        var copy = (JsonObject)receipt.DeepClone();
        copy["payloadHash"] = null;
        return copy;
    }

    static JsonObject? Linked(CloudState state, HttpRequest request) =>
        CloudState.Bearer(request) is { } token ? state.Associations.Values.FirstOrDefault(a => (string?)a["linkTokenHash"] == CloudState.Sha256(token)) : null;

    // An association not approved before its expiry reads as expired.
    static JsonObject Grant(JsonObject association)
    {
        var grant = new JsonObject(association.Where(p => p.Key is not ("linkTokenHash" or "configuration")).Select(p => KeyValuePair.Create(p.Key, p.Value?.DeepClone())));
        if ((string?)grant["state"] == "pending_approval" && DateTimeOffset.TryParse((string?)grant["expiresAtUtc"], out var expires) && expires < DateTimeOffset.UtcNow) grant["state"] = "expired";
        return grant;
    }

    static JsonObject Envelope(JsonObject association) =>
        new() { ["format"] = 1, ["grant"] = Grant(association), ["configuration"] = association["configuration"]?.DeepClone() };
}
