using System.Net;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>The routes on Windows's own firewall and payment devices, which are not here.</summary>
[Collection(nameof(EdgeHost))]
public sealed class WindowsDeviceTests(EdgeHost host)
{
    [Fact] // Starts behind the Windows call: with no Windows Firewall here the rule reads as missing, saying why
    public async Task FirewallStatusNamesTheRuleSetupCreates() => Assert.Contains(
        "\"ruleName\":\"OblaRo Product Edge\",\"service\":\"OblaRoProductEdge\",\"localPort\":47831,\"protocol\":\"TCP\",\"displayGroup\":\"OblaRo Product Edge\",\"enabled\":\"False\",\"profile\":\"None\",\"action\":\"None\",\"edgeTraversalPolicy\":\"DeferToUser\",\"status\":\"Windows Firewall is not available on this computer.\"",
        await host.Client.GetStringAsync("/api/v1/firewall"));

    [Fact] // Starts behind the Windows call: with no Windows device manager here the read is refused
    public async Task PaymentDeviceReadIsRefusedWithTheReason()
    {
        StationScopeTests.Bind("p10049", EdgeHost.Store, "management.server_payment");
        var request = new HttpRequestMessage(HttpMethod.Get, $"/api/v1/admin/payments/{EdgeHost.Organization}/{EdgeHost.Store}?emv=true");
        request.Headers.Authorization = new("Bearer", host.Service<ProductEdgeRuntimeConfiguration>().SecureToken);
        request.Headers.Add("X-Edge-Station-Token", "p10049");
        var response = await host.Client.SendAsync(request);
        Assert.Equal((HttpStatusCode.BadRequest, "{\"error\":\"Windows payment devices are not available on this computer.\"}"), (response.StatusCode, await response.Content.ReadAsStringAsync()));
    }
}
