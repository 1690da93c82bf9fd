/*
 * Plays the helper's side of each bridge ticket. The browser side first opens the ticket, through
 * a route for the clipboard and through the BluetoothPairingHandoff service for pairing. The tests
 * then check that each step of the ticket is accepted only once and in order.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>
/// The 003 helper's loopback bridge (/v1/clipboard-image-native, /v1/bluetooth-pair-native) as the
/// helper calls it, between the browser's side of each ticket.
/// </summary>
[Collection(nameof(EdgeHost))]
public sealed class HelperBridgeTests(EdgeHost host)
{
    [Fact]
    public async Task ClipboardPictureAboveKestrelsCapIsSuppliedOnceAndTakenOnce()
    {
        var created = await host.Client.PostAsync(EdgeHost.Q("/api/firebird/clipboard-image-transfers"), null);
        var ticket = (await created.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ticket").GetString();
        var native = "/v1/clipboard-image-native/" + ticket;
        // The picture is 300 × 1024 = 307200 bytes, and only its first eight bytes are set.
        var png = new byte[300 * 1024];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }.CopyTo(png, 0);

        // The sequence is: a GET before supply answers 200, the first POST answers 204, then a
        // second GET answers 404 and a second POST answers 400, so a ticket takes one picture
        // only.
        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync(native)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.PostAsync(native, new ByteArrayContent(png))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync(native)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await host.Client.PostAsync(native, new ByteArrayContent(png))).StatusCode);
        var image = $"/api/firebird/clipboard-image-transfers/{ticket}/image";
        // The browser receives the exact bytes once, and a second read of the same ticket answers
        // 404.
        Assert.Equal(png, await host.Client.GetByteArrayAsync(EdgeHost.Q(image)));
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync(EdgeHost.Q(image))).StatusCode);
    }

    [Theory]
    [InlineData("/v1/clipboard-image-native/not-a-ticket")]
    [InlineData("/v1/clipboard-image-native/0000000000000000000000000000000000000000000000000000000000000000")]
    public async Task UnknownOrMalformedTicketIsNotFound(string path)
        => Assert.Equal(HttpStatusCode.NotFound, (await host.Client.GetAsync(path)).StatusCode);

    [Theory]
    [InlineData("verified", "BT:00:11:22:33:44:55", null, "verified")]
    [InlineData("review", null, 1168, "review")]
    public async Task BluetoothTicketIsClaimedAuthorizedAndCompleted(string state, string? target, int? error, string outcome)
    {
        var handoff = host.Service<BluetoothPairingHandoff>();
        var owner = ClipboardImageTransfer.Owner("Bearer browser", EdgeHost.Organization, EdgeHost.Store);
        // The ticket is created in-process for the owner built from the browser's bearer and
        // scope, and that same owner must be given again to read the result.
        var ticket = JsonSerializer.SerializeToElement(await handoff.CreateAsync(owner, EdgeHost.Organization, EdgeHost.Store, state.Length)).GetProperty("ticket").GetString();
        var native = $"/v1/bluetooth-pair-native/{ticket}";

        var claim = await (await host.Client.PostAsJsonAsync(native + "/claim", new { })).Content.ReadFromJsonAsync<JsonElement>();
        // The claim returns the machine name and an "organization/store" scope, and a second claim
        // of the same ticket answers 404.
        Assert.Equal(Environment.MachineName, claim.GetProperty("host").GetString());
        Assert.Equal($"{EdgeHost.Organization}/{EdgeHost.Store}", claim.GetProperty("scope").GetString());
        Assert.Equal(HttpStatusCode.NotFound, (await host.Client.PostAsJsonAsync(native + "/claim", new { })).StatusCode);
        // The authorized target is written with dashes, but the result holds it with colons, even
        // when complete sends no target (the review case).
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.PostAsJsonAsync(native + "/authorize", new { operation = "pairing", target = "BT:00-11-22-33-44-55" })).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.PostAsJsonAsync(native + "/complete", new { state, target, nativeErrorCode = error })).StatusCode);

        var result = await handoff.ReadAsync(ticket!, owner);
        // The operation id that the claim handed out comes back as the result's OperationId.
        Assert.Equal((outcome, "BT:00:11:22:33:44:55", claim.GetProperty("operation").GetString()), (result!.State, result.Target, result.OperationId));
        // A ticket that is already completed refuses another completion with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await host.Client.PostAsJsonAsync(native + "/complete", new { state = "cancelled" })).StatusCode);
    }
}
