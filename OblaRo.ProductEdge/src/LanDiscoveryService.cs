/*
 * Runs a background loop that, while the node's discovery flag is on, sends this node's LanPeer as
 * JSON to the discovery port every 30 seconds, and a parallel receive task that records each
 * announcement it hears. Both share one UdpClient and the self node id, which the send loop sets
 * before each send so the receiver drops the node's own announcements. GetPeers reads the shared
 * concurrent dictionary.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed record LanPeer(string NodeId, string WorkstationName, string Role, string Address, int Port, DateTimeOffset LastSeenUtc);

/// <summary>
/// Finds the other Product Edge nodes on the LAN: while the node's discovery flag is on, it
/// announces itself on the discovery port every 30 seconds and keeps the announcements it hears
/// (for 2 minutes). A node listening on loopback announces on loopback only.
/// </summary>
public sealed class LanDiscoveryService(EdgeDatabase database, IOptions<EdgeOptions> options, ILogger<LanDiscoveryService> logger) : BackgroundService
{
    private readonly ConcurrentDictionary<string, LanPeer> _peers = new(StringComparer.Ordinal);

    /// <summary>
    /// Stale entries stay in the dictionary but are filtered here: a peer last heard 3 minutes ago
    /// is not returned.
    /// </summary>
    public IReadOnlyList<LanPeer> GetPeers() => _peers.Values
        .Where(peer => peer.LastSeenUtc > DateTimeOffset.UtcNow.AddMinutes(-2))
        .OrderBy(peer => peer.WorkstationName, StringComparer.OrdinalIgnoreCase).ToArray();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listen = new Uri(options.Value.ListenUrl);
        var loopback = IPAddress.TryParse(listen.Host, out var host) && IPAddress.IsLoopback(host) || listen.Host == "localhost";
        using var udp = new UdpClient(new IPEndPoint(loopback ? IPAddress.Loopback : IPAddress.Any, options.Value.DiscoveryPort)) { EnableBroadcast = !loopback };
        var target = new IPEndPoint(loopback ? IPAddress.Loopback : IPAddress.Broadcast, options.Value.DiscoveryPort);
        var self = "";
        _ = Task.Run(async () =>
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    var received = await udp.ReceiveAsync(stoppingToken);
                    var peer = JsonSerializer.Deserialize<LanPeer>(received.Buffer);
                    // The sender's endpoint address replaces the empty Address announced, and
                    // LastSeenUtc takes the local clock, not the sender's.
                    if (peer is { NodeId.Length: > 0 } && peer.NodeId != self)
                        _peers[peer.NodeId] = peer with { Address = received.RemoteEndPoint.Address.ToString(), LastSeenUtc = DateTimeOffset.UtcNow };
                }
                catch (Exception exception) when (exception is JsonException or SocketException) { }
                catch (OperationCanceledException) { }
            }
        }, stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var node = await database.GetSystemNodeConfigurationAsync();
                self = node.NodeId;
                if (node.DiscoveryEnabled)
                    await udp.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new LanPeer(node.NodeId, node.WorkstationName, node.Role, "", options.Value.Port, DateTimeOffset.UtcNow)), target, stoppingToken);
            }
            catch (SocketException exception) { logger.LogWarning(exception, "Product Edge LAN announcement failed."); }
            // ContinueWith absorbs the cancellation from Task.Delay, so the loop ends through its
            // condition instead of throwing.
            await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken).ContinueWith(_ => { });
        }
    }
}
