using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>The routes on Windows's own firewall and payment devices, which are not here.</summary>
[Collection(nameof(EdgeHost))]
public sealed class WindowsDeviceTests(EdgeHost host)
{
    [Fact] // P1-50: starts behind the Windows call: with no Windows Firewall here the rule reads as missing, saying why
    public async Task FirewallStatusNamesTheRuleSetupCreates()
    {
        var text = await host.Client.GetStringAsync("/api/v1/firewall");
        Assert.Contains("\"ruleName\":\"OblaRo Product Edge\",\"service\":\"OblaRoProductEdge\",\"localPort\":47831", text);
        Assert.Contains("\"status\":\"Windows Firewall is not available on this computer.\"", text);
    }

    [Fact] // P1-49: starts behind the Windows call: with no Windows device manager here the read is refused
    public async Task PaymentDeviceReadIsRefusedWithTheReason()
    {
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(EdgeHost.Data, "edge", "station-bindings")).FullName, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("p10049"))) + ".json"),
            JsonSerializer.Serialize(new { organizationId = EdgeHost.Organization, storeId = EdgeHost.Store, stationId = 4, menuKeys = new[] { "management.server_payment" } }));
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/admin/payments/{EdgeHost.Organization}/{EdgeHost.Store}?emv=true");
        request.Headers.Authorization = new("Bearer", host.Service<ProductEdgeRuntimeConfiguration>().SecureToken);
        request.Headers.Add("X-Edge-Station-Token", "p10049");
        var response = await host.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Windows payment devices are not available on this computer.", await response.Content.ReadAsStringAsync());
    }
}
