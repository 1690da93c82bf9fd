using System.Net.Http.Json;
using System.Text.Json;

namespace OblaRo.ProductEdge;

/// <summary>
/// --cloud-connect: links this edge to a cloud store once, through the running Product Edge
/// service's cloud-link routes, asking on the console for what they need; then the process exits.
/// The service is reached at the ListenUrl setting (EdgeOptions.ListenUrl by default).
/// </summary>
public static class CloudConnectUtility
{
    public static bool TryHandleOneShot(bool requested)
    {
        if (!requested) return false;
        var address = new UriBuilder(Environment.GetEnvironmentVariable("ListenUrl") is { Length: > 0 } configured ? configured : new EdgeOptions().ListenUrl);
        if (address.Host is "0.0.0.0" or "*" or "+" or "[::]") address.Host = "127.0.0.1";
        using var client = new HttpClient { BaseAddress = address.Uri };
        client.DefaultRequestHeaders.Authorization = new("Bearer", Ask("System administrator token"));
        var organizationId = Ask("Organization id");
        var storeId = Ask("Store id");
        var pairing = Send(client, "pairing", new ProductEdgeCloudLinkPairingRequest(organizationId, storeId, Ask("Cloud store name"), Ask("Cloud store code")));
        if (pairing is not { } challenge) return true;
        Console.WriteLine($"Pairing {challenge.GetProperty("pairingId")} expires {challenge.GetProperty("expiresUtc")}.");
        if (!string.Equals(Ask("Link this edge to that store (yes/no)"), "yes", StringComparison.OrdinalIgnoreCase)) return true;
        if (Send(client, "confirm", new ProductEdgeCloudLinkConfirmationRequest(
                challenge.GetProperty("pairingId").GetString()!, challenge.GetProperty("pairingCode").GetString()!, organizationId, storeId, true)) is { } link)
            Console.WriteLine($"Linked. Cloud registration is {link.GetProperty("cloudRegistrationStatus")}.");
        return true;
    }

    static string Ask(string label)
    {
        Console.Write(label + ": ");
        return Console.ReadLine()?.Trim() ?? "";
    }

    // A refusal is printed and ends the one-shot with exit code 1.
    static JsonElement? Send(HttpClient client, string step, object body)
    {
        using var response = client.PostAsJsonAsync("/api/product-edge/cloud-link/" + step, body).GetAwaiter().GetResult();
        var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        if (response.IsSuccessStatusCode) return JsonDocument.Parse(text).RootElement.Clone();
        Console.Error.WriteLine($"Cloud link {step} failed ({(int)response.StatusCode}): {text}");
        Environment.ExitCode = 1;
        return null;
    }
}
