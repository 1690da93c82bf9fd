/*
 * Exercises two device setups against a fresh local store. Bluetooth printer pairing handoffs must
 * be created and claimed before a selected target can be authorized and completed. CAS scale
 * setups are saved through a Firebird profile, and a TCP reachability check runs against a scale
 * address. ClaimedAsync supplies the created-and-claimed handoff that each pairing test starts
 * from.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace OblaRo.ProductEdge.Tests;

/// <summary>Bluetooth printer pairing handoffs and CAS scale setups.</summary>
public sealed class DeviceTests
{
    [Fact]
    public async Task PairedBluetoothTargetIsNormalizedAndVerified()
    {
        var (handoff, ticket) = await ClaimedAsync();

        // The selected target comes back trimmed and upper-cased, with its dashes turned to
        // colons: " bt:00-11-22-33-44-aa " becomes the "BT:00:11:22:33:44:AA" that the completion
        // then reports.
        Assert.True(await handoff.AuthorizeSelectedAsync(ticket, " bt:00-11-22-33-44-aa "));
        Assert.True(await handoff.CompleteAsync(ticket, new("verified", "BT:00:11:22:33:44:AA")));

        var result = await handoff.ReadAsync(ticket, "owner");
        Assert.Equal(("verified", "BT:00:11:22:33:44:AA"), (result!.State, result.Target));
    }

    /// <summary>
    /// Refused in turn: a target without the BT prefix, one with only five octets, and one whose
    /// octets are all zero.
    /// </summary>
    [Theory]
    [InlineData("00:11:22:33:44:55")]
    [InlineData("BT:00:11:22:33:44")]
    [InlineData("BT:00:00:00:00:00:00")]
    public async Task MalformedBluetoothTargetIsRefused(string target)
    {
        var (handoff, ticket) = await ClaimedAsync();

        Assert.False(await handoff.AuthorizeSelectedAsync(ticket, target));
        // A refused authorization leaves the handoff in the claimed state.
        Assert.Equal("claimed", (await handoff.ReadAsync(ticket, "owner"))!.State);
    }

    [Fact]
    public async Task CasSetupIsSavedAndListed()
    {
        string org = Guid.NewGuid().ToString("D"), store = Guid.NewGuid().ToString("D");
        var options = TestStore.Options();
        var profiles = await RestaurantConfigurationTests.ProfilesAsync(options, org, store, $"DB=127.0.0.1:{TestStore.MainDatabase}\n");
        var service = new FirebirdCasSetupService(profiles, options);

        // Description and Ip are sent with surrounding spaces, and the saved record returns them
        // trimmed.
        var saved = await service.SaveAsync(org, store, new() { Description = " Deli scale ", Ip = " 10.0.0.5 ", TcpPort = 20304, Department = 3 });
        try
        {
            Assert.Equal(("Deli scale", "10.0.0.5"), (saved.Description, saved.Ip));
            Assert.Contains(await service.ReadAsync(org, store), record => record.Id == saved.Id && record.Checksum == saved.Checksum);
        }
        finally { await service.DeleteAsync(org, store, saved.Id!.Value, saved.Checksum); }
    }

    [Fact]
    public async Task CasConnectionTestReachesAnOpenPortOnly()
    {
        // Port 0 has the operating system pick a free loopback port; it is read back from
        // LocalEndpoint so the same port can be tried before and after Stop.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        Assert.True((await FirebirdCasSetupService.TestConnectionAsync(new("127.0.0.1", port))).Connected);
        listener.Stop();
        // Once the listener stops, nothing accepts on that port, so the same check reports
        // Connected false instead of throwing.
        Assert.False((await FirebirdCasSetupService.TestConnectionAsync(new("127.0.0.1", port))).Connected);
    }

    /// <summary>
    /// A host name, an IPv6 address and port 0 are refused outright with an exception instead of a
    /// failed connection result.
    /// </summary>
    [Theory]
    [InlineData("scale-1", 20304)]
    [InlineData("::1", 20304)]
    [InlineData("127.0.0.1", 0)]
    public async Task CasConnectionTestIsRefusedOnABadAddress(string ip, int port)
    {
        await Assert.ThrowsAsync<InvalidOperationException>(() => FirebirdCasSetupService.TestConnectionAsync(new(ip, port)));
    }

    /// <summary>A station's handoff after the desktop helper has claimed its ticket.</summary>
    private static async Task<(BluetoothPairingHandoff, string)> ClaimedAsync()
    {
        var database = new EdgeDatabase(TestStore.Options());
        await database.InitializeAsync();
        var handoff = new BluetoothPairingHandoff(database);
        // CreateAsync's result is serialized to JSON so the ticket can be taken from its "ticket"
        // property.
        var ticket = JsonSerializer.SerializeToElement(await handoff.CreateAsync("owner", "org", "store", 9501)).GetProperty("ticket").GetString()!;
        Assert.NotNull(await handoff.ClaimAsync(ticket));
        return (handoff, ticket);
    }
}
