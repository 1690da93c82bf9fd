/*
 * Serves live store status over a WebSocket in two formats that share one loop. The portal form
 * wraps each snapshot as a status message and answers pings; the legacy form sends the snapshot
 * unchanged and ignores what it receives. RunAsync polls StatusCache once a second and sends
 * whenever the cache holds a different snapshot object. A background task reads the socket for
 * close frames and pings, and a semaphore keeps pongs and status messages from being sent at the
 * same time.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace OblaRo.ProductEdge;

/// <summary>
/// A terminal portal's live session on /ws/portal: the status on connect and whenever it changes,
/// {"type":"status",...} messages; a {"type":"ping"} from the terminal is answered with
/// {"type":"pong"}.
/// </summary>
public static class PortalSession
{
    public static Task HandleAsync(HttpContext context, CancellationToken stopping)
        => PortalSocket.RunAsync(context, stopping, status => new { type = "status", status }, true);
}

/// <summary>
/// The older terminals' session on /ws: the bare status object, with no message types and no
/// replies to what the terminal sends.
/// </summary>
public static class LegacyPortalSession
{
    public static Task HandleAsync(HttpContext context, CancellationToken stopping)
        => PortalSocket.RunAsync(context, stopping, status => status, false);
}

internal static class PortalSocket
{
    internal static async Task RunAsync(HttpContext context, CancellationToken stopping, Func<StatusSnapshot, object> message, bool answerPings)
    {
        // A plain HTTP request to the socket path gets 400, and nothing else is done.
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        var cache = context.RequestServices.GetRequiredService<StatusCache>();
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        // Linking the tokens means that host shutdown or the client dropping the request cancels
        // both the send loop and the receive loop.
        using var session = CancellationTokenSource.CreateLinkedTokenSource(stopping, context.RequestAborted);
        // A WebSocket allows only one send at a time, and pongs from the receive task can coincide
        // with status sends, so every send takes this semaphore.
        var send = new SemaphoreSlim(1, 1);
        async Task SendAsync(object value)
        {
            await send.WaitAsync(session.Token);
            try { await socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value, ProductEdgeJson.Options), WebSocketMessageType.Text, true, session.Token); }
            finally { send.Release(); }
        }
        var receiving = Task.Run(async () =>
        {
            var buffer = new byte[4096];
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, session.Token);
                if (received.MessageType == WebSocketMessageType.Close)
                    break;
                // Only a complete text frame is checked, and any text containing the quoted word
                // ping, such as {"type":"ping"}, gets a pong.
                if (answerPings && received.MessageType == WebSocketMessageType.Text && received.EndOfMessage
                    && Encoding.UTF8.GetString(buffer, 0, received.Count).Contains("\"ping\"", StringComparison.Ordinal))
                    await SendAsync(new { type = "pong" });
            }
        }, session.Token);
        try
        {
            StatusSnapshot? sent = null;
            while (!receiving.IsCompleted)
            {
                // The snapshot is compared by reference. Because sent starts as null, the current
                // status goes out as soon as the socket connects. After that, a send follows each
                // time StatusCache swaps in a new snapshot.
                if (!ReferenceEquals(sent, cache.Snapshot))
                    await SendAsync(message(sent = cache.Snapshot));
                // Waits up to one second or until the receive task ends, whichever comes first. A
                // cancelled delay throws OperationCanceledException, which is caught below.
                await Task.WhenAny(receiving, Task.Delay(TimeSpan.FromSeconds(1), session.Token));
            }
            // The close handshake is attempted only while the socket can still send. It uses
            // CancellationToken.None because the session token may already be cancelled.
            if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception exception) when (exception is OperationCanceledException or WebSocketException)
        {
        }
        finally
        {
            // Cancelling here stops the receive task on every exit path, including the swallowed
            // cancellation and socket errors.
            session.Cancel();
        }
    }
}
