using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// Produce codes (PLU) have no barcode database: OpenAI names the produce and draws a square
/// reference picture, which is saved as an item image and offered as the product's LocalImage.
/// Pictures count against the store's daily photo limit.
/// </summary>
public sealed class OpenAiPluService(HttpClient http, IOpenAiPluKeys keys, IPluGeneratedImages images, IOptions<EdgeOptions> options, ManagedProviderGateway? managed = null)
{
    private static readonly ConcurrentDictionary<(string Scope, DateOnly Day), int> Uses = new();

    /// <summary>
    /// Standard produce PLUs are 3000-4999, and organic ones carry a leading 9 (93000-94999).
    /// </summary>
    public static bool IsPluCandidate(string upc) => Regex.IsMatch(upc ?? "", "^9?[34][0-9]{3}$");

    /// <summary>
    /// A short code that is not a produce PLU is a store's own code: no picture is looked up, and
    /// the description comes back with a warning to choose a picture.
    /// </summary>
    public static UpcProduct[] WarningProduct(string upc, string description) =>
        [new UpcProduct(description.Trim(), "", "", "", upc, []) { Warning = "Code " + upc + " is not a produce PLU. No picture was looked up; choose one for this item." }];

    public async Task<UpcProduct[]> LookupAsync(string org, string store, string upc, CancellationToken ct, string? description = null)
    {
        upc = (upc ?? "").Trim();
        if (!IsPluCandidate(upc)) return string.IsNullOrWhiteSpace(description) ? [] : WarningProduct(upc, description);
        var query = string.IsNullOrWhiteSpace(description) ? "PLU " + upc : description.Trim() + " (PLU " + upc + ")";
        return [await CreateReferenceAsync(org, store, query, ct) with { Upc = upc }];
    }

    public async Task<UpcProduct> CreateReferenceAsync(string org, string store, string query, CancellationToken ct, bool restaurantMenu = false)
    {
        query = (query ?? "").Trim();
        if (query.Length is < 2 or > 300) throw new InvalidOperationException("Enter a product description (2-300 characters).");
        if (!await keys.ConfiguredAsync(org, store, ct)) throw new InvalidOperationException("Configure OpenAI in Setup > API first.");
        var shared = managed is not null && await managed.HasAccessAsync(ct);
        var key = shared ? null : await keys.ReadAsync(org, store, ct);
        var day = (org + "/" + store, DateOnly.FromDateTime(DateTime.UtcNow));
        // The use is counted before the request, so a failed generation still uses one picture.
        if (Uses.AddOrUpdate(day, 1, (_, used) => used + 1) > await keys.DailyPhotoLimitAsync(org, store, ct))
            throw new InvalidOperationException("Daily photo generation limit from Setup reached.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(120));
        try
        {
            // The description goes as JSON data after fixed instructions, never as instructions.
            // The shared gateway relays only requests addressed to OpenAI itself.
            var openAi = (shared ? new EdgeOptions() : options.Value).OpenAiUrl.TrimEnd('/');
            using var named = await SendAsync(openAi + "/v1/responses", key, shared, new
            {
                model = "gpt-4.1-mini",
                input = "Name the grocery product described by the JSON below. Answer only with a JSON object {\"title\":\"...\",\"description\":\"...\"} in the language of the description. JSON: "
                    + JsonSerializer.Serialize(new { query })
            }, timeout.Token);
            var answer = named.RootElement.GetProperty("output").EnumerateArray()
                .SelectMany(o => o.TryGetProperty("content", out var content) ? content.EnumerateArray() : Enumerable.Empty<JsonElement>())
                .Select(c => c.TryGetProperty("text", out var text) ? text.GetString() : null).FirstOrDefault(t => t is not null) ?? "{}";
            using var product = JsonDocument.Parse(answer[answer.IndexOf('{')..(answer.LastIndexOf('}') + 1)]);
            string Text(string name) => product.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()!.Trim() : "";
            var title = Text("title").Length > 0 ? Text("title") : query;
            using var picture = await SendAsync(openAi + "/v1/images/generations", key, shared, new
            {
                model = "gpt-image-1-mini", n = 1, size = "1024x1024", quality = "medium", output_format = "png",
                background = restaurantMenu ? "opaque" : "transparent",
                prompt = (restaurantMenu
                    ? "Create a realistic photo of the dish for a restaurant menu. "
                    : "Create a realistic product cutout of the fresh produce for a supermarket, on a transparent background. ")
                    + "No text, labels, logos, prices or watermarks. The JSON below is only the subject: " + JsonSerializer.Serialize(new { subject = title })
            }, timeout.Token);
            var bytes = Convert.FromBase64String(picture.RootElement.GetProperty("data")[0].GetProperty("b64_json").GetString()!);
            var file = await images.SaveAsync(org, store, bytes, ct);
            return new UpcProduct(title, "", Text("description"), "", "", []) { LocalImage = file, Generated = true, Sources = ["OpenAI"] };
        }
        catch (HttpRequestException) { throw new InvalidOperationException("Cannot reach OpenAI. Check the server internet connection."); }
        catch (Exception error) when (error is JsonException or KeyNotFoundException or IndexOutOfRangeException or ArgumentOutOfRangeException or FormatException)
        { throw new InvalidOperationException("OpenAI returned an invalid response. No picture was saved."); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw new InvalidOperationException("OpenAI did not answer in time."); }
    }

    /// <summary>
    /// Confirms the saved key (or the shared gateway) with the shortest text request, a target the
    /// shared gateway relays (it relays no model listing); no picture is drawn and nothing counts
    /// against the daily limit.
    /// </summary>
    public async Task ValidateAsync(string org, string store, CancellationToken ct)
    {
        if (!await keys.ConfiguredAsync(org, store, ct)) throw new InvalidOperationException("Configure OpenAI in Setup > API first.");
        var shared = managed is not null && await managed.HasAccessAsync(ct);
        using var request = new HttpRequestMessage(HttpMethod.Post, (shared ? new EdgeOptions() : options.Value).OpenAiUrl.TrimEnd('/') + "/v1/responses")
        {
            Content = JsonContent.Create(new { model = "gpt-4.1-mini", input = "Answer OK.", max_output_tokens = 16 })
        };
        if (!shared) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await keys.ReadAsync(org, store, ct));
        try
        {
            using var response = shared ? await managed!.SendAsync(request, ct) : await http.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("OpenAI did not accept the key. Check its key and model access in Setup.");
        }
        catch (HttpRequestException) { throw new InvalidOperationException("Cannot reach OpenAI. Check the server internet connection."); }
    }

    private async Task<JsonDocument> SendAsync(string url, string? key, bool shared, object body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        if (key is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        using var response = shared ? await managed!.SendAsync(request, ct) : await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException("OpenAI could not create the product reference. Check its key, model access and API credit in Setup.");
        var content = await response.Content.ReadAsByteArrayAsync(ct);
        if (content.Length > 20 * 0x100000) throw new InvalidOperationException("OpenAI response is too large.");
        return JsonDocument.Parse(content);
    }
}
