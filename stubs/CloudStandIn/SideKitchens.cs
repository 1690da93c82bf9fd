// Stand-in for the Product Edge API's side kitchens and menu-builder icon search, which the local
// console (P4, DigitalProductEdgeApi) passes on with the caller's bearer token. Side kitchens are
// kept per token, each with a number given here; a side kitchen needs a name. The icon search
// answers from the icons a test registers through POST /menu-builder/icons (a name, a url and
// optional tags), matching the posted query against the name and tags. A paired player's menu copy
// (GET /api/digital-menu/player/replicate?organizationId=&storeId=) is {"menus":[…]}, the menus a
// test registers for that store through POST /digital-menu/menus (a menu with its organizationId
// and storeId).
using System.Text.Json.Nodes;

namespace OblaRo.CloudStandIn;

public static class SideKitchens
{
    public static void Map(WebApplication app)
    {
        var gate = new object();
        var kitchens = new Dictionary<string, SortedDictionary<int, JsonObject>>(); // token hash -> id -> side kitchen
        var icons = new List<JsonObject>();
        var menus = new List<JsonObject>();
        var nextId = 0;

        SortedDictionary<int, JsonObject>? Caller(HttpRequest request)
        {
            if (CloudState.Bearer(request) is not { } token) return null;
            var key = CloudState.Sha256(token);
            return kitchens.TryGetValue(key, out var own) ? own : kitchens[key] = new();
        }
        static string? Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
        static bool Named(JsonObject? body) => !string.IsNullOrWhiteSpace(Text(body?["name"]));

        app.MapGet("/api/side-kitchens", (HttpRequest request) =>
        {
            lock (gate) return Caller(request) is { } own ? Results.Json(new JsonArray([.. own.Values.Select(k => k.DeepClone())])) : CloudState.Error(401, "token_required");
        });
        app.MapGet("/api/side-kitchens/{id}", (HttpRequest request, string id) =>
        {
            lock (gate)
                return Caller(request) is not { } own ? CloudState.Error(401, "token_required")
                    : int.TryParse(id, out var key) && own.TryGetValue(key, out var kitchen) ? Results.Json(kitchen) : CloudState.Error(404, "side_kitchen_not_found");
        });
        app.MapPost("/api/side-kitchens", async (HttpRequest request) =>
        {
            var body = await CloudState.Body(request);
            lock (gate)
            {
                if (Caller(request) is not { } own) return CloudState.Error(401, "token_required");
                if (!Named(body)) return CloudState.Error(400, "name_required");
                body!["id"] = ++nextId;
                own[nextId] = body;
                return Results.Json(body, statusCode: 201);
            }
        });
        app.MapPut("/api/side-kitchens/{id}", async (HttpRequest request, string id) =>
        {
            var body = await CloudState.Body(request);
            lock (gate)
            {
                if (Caller(request) is not { } own) return CloudState.Error(401, "token_required");
                if (!int.TryParse(id, out var key) || !own.ContainsKey(key)) return CloudState.Error(404, "side_kitchen_not_found");
                if (!Named(body)) return CloudState.Error(400, "name_required");
                body!["id"] = key;
                own[key] = body;
                return Results.Json(body);
            }
        });
        app.MapDelete("/api/side-kitchens/{id}", (HttpRequest request, string id) =>
        {
            lock (gate)
                return Caller(request) is not { } own ? CloudState.Error(401, "token_required")
                    : int.TryParse(id, out var key) && own.Remove(key) ? Results.NoContent() : CloudState.Error(404, "side_kitchen_not_found");
        });

        app.MapPost("/menu-builder/icons", async (HttpRequest request) =>
        {
            var icon = await CloudState.Body(request);
            if (!Named(icon) || !Uri.TryCreate(Text(icon!["url"]), UriKind.Absolute, out _)) return CloudState.Error(400, "invalid_icon");
            lock (gate) icons.Add(icon);
            return Results.StatusCode(201);
        });
        app.MapPost("/digital-menu/menus", async (HttpRequest request) =>
        {
            var menu = await CloudState.Body(request);
            if (!Guid.TryParse(Text(menu?["organizationId"]), out _) || !Guid.TryParse(Text(menu?["storeId"]), out _)) return CloudState.Error(400, "invalid_menu");
            lock (gate) menus.Add(menu!);
            return Results.StatusCode(201);
        });
        app.MapGet("/api/digital-menu/player/replicate", (string organizationId, string storeId) =>
        {
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["menus"] = new JsonArray([.. menus.Where(menu => Text(menu["organizationId"]) == organizationId && Text(menu["storeId"]) == storeId).Select(menu => menu.DeepClone())])
                });
        });
        app.MapPost("/api/products/menu-builder-icon-search", async (HttpRequest request) =>
        {
            var query = Text((await CloudState.Body(request))?["query"])?.Trim();
            if (CloudState.Bearer(request) is null) return CloudState.Error(401, "token_required");
            if (string.IsNullOrEmpty(query)) return CloudState.Error(400, "query_required");
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["icons"] = new JsonArray([.. icons.Where(icon => ((string)icon["name"]!).Contains(query, StringComparison.OrdinalIgnoreCase)
                        || (icon["tags"] as JsonArray ?? []).Any(tag => string.Equals(Text(tag), query, StringComparison.OrdinalIgnoreCase)))
                        .Select(icon => icon.DeepClone())])
                });
        });
    }
}
