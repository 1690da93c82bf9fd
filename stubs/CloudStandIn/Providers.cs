// Stand-in for the product data providers: the product photo host (CloudflareProductPhotos),
// go-upc (GoUpcService), upcitemdb (UpcItemDbService) and OpenAI (OpenAiPluService,
// DigitalMenuPhotos). The UPC look-ups answer from the products posted to /upc/products; OpenAI
// names a product from its description and draws a picture of the requested size. A product
// posted without a picture gets one drawn here, which the look-ups answer; where this process may
// bind 127.0.0.1:443 the pictures are also served, and answered, over https (the programs take
// only https pictures on port 443), with a certificate made at the start.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace OblaRo.CloudStandIn;

public static class Providers
{
    const string Barcode = "^(?:[0-9]{8}|[0-9]{12,14})$";

    const string HttpsPictures = "https://127.0.0.1";

    /// <summary>
    /// Serves the product pictures also on https://127.0.0.1:443 where this process may bind that
    /// port, with a self-signed certificate made now and written as PEM to certificateFile (the
    /// programs that download the pictures trust it through SSL_CERT_FILE). Answers whether it does.
    /// Called before the builder is built, after its http address is set.
    /// </summary>
    public static bool ServePicturesOverHttps(WebApplicationBuilder builder, string certificateFile)
    {
        try { var probe = new TcpListener(IPAddress.Loopback, 443); probe.Start(); probe.Stop(); }
        catch (SocketException) { return false; }
        var request = new CertificateRequest("CN=127.0.0.1", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(certificateFile, certificate.ExportCertificatePem());
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));
        builder.WebHost.UseUrls(builder.WebHost.GetSetting(WebHostDefaults.ServerUrlsKey) + ";" + HttpsPictures + ":443");
        builder.Configuration["PicturesUrl"] = HttpsPictures;
        return true;
    }

    public static void Map(WebApplication app)
    {
        var state = app.Services.GetRequiredService<CloudState>();
        var pictures = app.Configuration["PicturesUrl"];

        // The photo host: the first token that writes to a namespace owns it; a photo is stored
        // under its own SHA-256 and read back byte for byte.
        app.MapPut("/p/{space}/{file}", async (HttpRequest request, string space, string file) =>
        {
            var match = Regex.Match(file, "^([a-f0-9]{64})\\.(png|jpg)$");
            if (!Regex.IsMatch(space, "^[a-f0-9]{32}$") || !match.Success) return Results.NotFound();
            if (CloudState.Bearer(request) is not { } token) return CloudState.Error(401, "token_required");
            if (state.PhotoUploadHold is { } hold) await hold();
            var type = match.Groups[2].Value == "png" ? "image/png" : "image/jpeg";
            using var buffer = new MemoryStream();
            await request.Body.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            if (request.ContentType != type || CloudState.Sha256(bytes) != match.Groups[1].Value) return CloudState.Error(400, "photo_content_mismatch");
            lock (state.Gate)
            {
                if (state.PhotoTokens.TryGetValue(space, out var owner) && owner != CloudState.Sha256(token)) return CloudState.Error(403, "namespace_token_mismatch");
                state.PhotoTokens[space] = CloudState.Sha256(token);
                state.Photos[space + "/" + file] = (bytes, type);
            }
            return Results.StatusCode(201);
        });
        app.MapGet("/p/{space}/{file}", (string space, string file) =>
        {
            lock (state.Gate) return state.Photos.TryGetValue(space + "/" + file, out var photo) ? Results.Bytes(photo.Bytes, photo.Type) : Results.NotFound();
        });

        app.MapPost("/upc/products", async (HttpRequest request) =>
        {
            var product = await CloudState.Body(request);
            if (!Regex.IsMatch((string?)product?["upc"] ?? "", Barcode) || string.IsNullOrWhiteSpace((string?)product!["name"])) return CloudState.Error(400, "invalid_product");
            if (product["imageUrl"] is null && pictures is not null) product["imageUrl"] = $"{pictures}/upc/products/{product["upc"]}.png";
            lock (state.Gate) state.Products[(string)product["upc"]!] = product;
            return Results.StatusCode(201);
        });
        app.MapGet("/upc/products/{upc}.png", (string upc) =>
        {
            lock (state.Gate)
                return state.Products.TryGetValue(upc, out var product) ? Results.File(Picture((string)product["name"]!, 512, 512, true), "image/png") : Results.NotFound();
        });
        app.MapGet("/api/v1/code/{code}", (HttpRequest request, string code) =>
            CloudState.Bearer(request) is null ? CloudState.Error(401, "api_key_required") : GoUpc(state, code));
        app.MapPost("/prod/v1/lookup", async (HttpRequest request) =>
        {
            var body = await CloudState.Body(request);
            return string.IsNullOrEmpty(request.Headers["user_key"]) ? CloudState.Error(401, "INVALID_KEY") : UpcItemDb(state, (string?)body?["upc"] ?? "");
        });

        app.MapPost("/v1/responses", async (HttpRequest request) =>
            CloudState.Bearer(request) is null ? CloudState.Error(401, "invalid_api_key") : OpenAiResponse(await CloudState.Body(request)));
        app.MapPost("/v1/images/generations", async (HttpRequest request) =>
            CloudState.Bearer(request) is null ? CloudState.Error(401, "invalid_api_key") : OpenAiImage(await CloudState.Body(request)));
    }

    internal static IResult GoUpc(CloudState state, string code)
    {
        if (!Regex.IsMatch(code, Barcode)) return CloudState.Error(400, "invalid_code");
        lock (state.Gate)
            return state.Products.TryGetValue(code, out var p)
                ? Results.Json(new { code, codeType = code.Length == 12 ? "UPC" : "EAN", product = new { name = (string?)p["name"], brand = (string?)p["brand"] ?? "", description = (string?)p["description"] ?? "", imageUrl = (string?)p["imageUrl"] ?? "" } })
                : CloudState.Error(404, "code_not_found");
    }

    internal static IResult UpcItemDb(CloudState state, string upc)
    {
        if (!Regex.IsMatch(upc, Barcode)) return CloudState.Error(400, "INVALID_UPC");
        lock (state.Gate)
        {
            var items = state.Products.TryGetValue(upc, out var p)
                ? new[] { new { ean = upc, title = (string?)p["name"], brand = (string?)p["brand"] ?? "", description = (string?)p["description"] ?? "", size = (string?)p["size"] ?? "",
                    images = p["imageUrl"] is { } image ? new[] { (string)image! } : [] } }
                : [];
            return Results.Json(new { code = "OK", total = items.Length, offset = 0, items });
        }
    }

    // Names the product from the JSON the caller appends to its instructions: the description,
    // without its PLU note, becomes the title. Any other input is answered "OK".
    internal static IResult OpenAiResponse(JsonObject? body)
    {
        var input = (string?)body?["input"] ?? "";
        var at = input.LastIndexOf("JSON: ", StringComparison.Ordinal);
        var query = at < 0 ? null : (string?)(JsonNode.Parse(input[(at + 6)..]) as JsonObject)?["query"];
        if (string.IsNullOrWhiteSpace((string?)body?["model"]) || string.IsNullOrWhiteSpace(query ?? input)) return CloudState.Error(400, "invalid_request");
        var title = Regex.Replace(query ?? "", @"\s*\(PLU [0-9]+\)$", "").Trim();
        var text = query is null ? "OK" : new JsonObject { ["title"] = title, ["description"] = title }.ToJsonString();
        return Results.Json(new { id = "resp_" + Guid.NewGuid().ToString("N"), model = (string?)body!["model"], output = new[] { new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text } } } } });
    }

    // Draws the subject named in the prompt's JSON on a canvas of the requested size, transparent
    // unless an opaque background is asked for.
    internal static IResult OpenAiImage(JsonObject? body)
    {
        var size = Regex.Match((string?)body?["size"] ?? "", "^([0-9]{2,4})x([0-9]{2,4})$");
        var prompt = (string?)body?["prompt"] ?? "";
        if (!size.Success || prompt.Length == 0 || ((int?)body!["n"] ?? 1) != 1) return CloudState.Error(400, "invalid_request");
        var subject = prompt.LastIndexOf('{') is var at and >= 0 && JsonNode.Parse(prompt[at..]) is JsonObject json ? (string?)json["subject"] ?? "" : prompt;
        var png = Picture(subject, int.Parse(size.Groups[1].Value), int.Parse(size.Groups[2].Value), (string?)body["background"] == "opaque");
        return Results.Json(new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data = new[] { new { b64_json = Convert.ToBase64String(png) } } });
    }

    // A PNG of the subject's name on a circle.
    static byte[] Picture(string subject, int width, int height, bool opaque)
    {
        using var bitmap = new SKBitmap(width, height, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.Default, bitmap.Height / 12f))
        using (var paint = new SKPaint { Color = SKColors.DarkGreen, IsAntialias = true })
        {
            canvas.Clear(opaque ? SKColors.Beige : SKColors.Transparent);
            canvas.DrawCircle(bitmap.Width / 2f, bitmap.Height / 2f, Math.Min(bitmap.Width, bitmap.Height) / 3f, paint);
            paint.Color = SKColors.White;
            canvas.DrawText(subject, bitmap.Width / 2f, bitmap.Height / 2f, SKTextAlign.Center, font, paint);
        }
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
