/*
 * Finds printers on the local IPv4 network by broadcasting a UDP query on port 9000 and turning
 * fixed-format replies into address and MAC records. It then talks to a chosen printer over TCP
 * 9100, either sending one of a few command byte sequences or polling four status bytes. The
 * polled bytes are decoded into named signals, and a signal stays null when its byte is missing or
 * malformed. A cache keyed by scope and upper-cased MAC lets a recent discovery be reused for two
 * minutes without another search.
 */
using System.Net;
using System.Text;

namespace OblaRo.PrinterDiscovery;

public sealed record XpPrinter(string Address, string Mac);
public sealed record XpDiscoveryResult(XpPrinter[] Devices, string[] Warnings);
/// <summary>
/// Active is null when the state could not be read, and for Busy, which Decode never derives.
/// </summary>
public sealed record PrinterSignal(string Key, bool? Active);
public sealed record PrinterDiagnosticResult(string Mac, string Address, string Action, string Message,
    DateTimeOffset CheckedAt, PrinterSignal[] Signals);

/// <summary>
/// Entries live two minutes from their last Remember. Expired ones are purged only inside Remember,
/// so Find checks the expiry time itself and leaves stale entries in place.
/// </summary>
public sealed class PrinterAddressCache
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(string Scope, string Mac), (XpPrinter Printer, DateTimeOffset Expires)> entries = new();
    public void Remember(string scope, IEnumerable<XpPrinter> printers, DateTimeOffset now)
    {
        // ToArray snapshots the expired entries before removal, so the dictionary is not changed
        // while it is being enumerated.
        foreach (var expired in entries.Where(e => e.Value.Expires <= now).ToArray()) entries.TryRemove(expired.Key, out _);
        // A MAC seen again overwrites the earlier printer and restarts its two-minute window.
        // Upper-casing the key makes lookups match regardless of MAC case.
        foreach (var printer in printers)
            entries[(scope, printer.Mac.ToUpperInvariant())] = (printer, now.AddMinutes(2));
    }
    public XpPrinter? Find(string scope, string mac, DateTimeOffset now) =>
        entries.TryGetValue((scope, mac.ToUpperInvariant()), out var item) && item.Expires > now ? item.Printer : null;
    public void Forget(string scope, string mac) => entries.TryRemove((scope, mac.ToUpperInvariant()), out _);
}

public static class EscPosDiagnostics
{
    /// <summary>
    /// Holds the same names in the same order as the signals Decode returns.
    /// </summary>
    public static readonly string[] SignalKeys = ["Online","CoverOpen","NoPaper","PaperNearEnd","Error","RecoverableError","FatalError","AutoRecoverableError","CutterError","FeedPaper","DrawerPinHigh","Busy"];

    public static PrinterSignal[] Decode(byte?[] values)
    {
        // A byte counts only if its bits under mask 0x93 equal 0x12. Otherwise, or when the slot
        // is absent or null, the signal is null. Example: 0x16 passes because 0x16 & 0x93 = 0x12,
        // and its 0x08 bit is clear, so Online comes out true, since that bit is inverted.
        bool? Bit(int index, int mask) => values.Length > index && values[index] is byte value && (value & 0x93) == 0x12 ? (value & mask) != 0 : null;
        return
        [
            new("Online", Bit(0, 0x08) is bool online ? !online : null),
            new("CoverOpen", Bit(1, 0x04)),
            new("NoPaper", Bit(3, 0x60)),
            new("PaperNearEnd", Bit(3, 0x0C)),
            new("Error", Bit(1, 0x40)),
            new("RecoverableError", Bit(2, 0x04)),
            new("FatalError", Bit(2, 0x20)),
            new("AutoRecoverableError", Bit(2, 0x40)),
            new("CutterError", Bit(2, 0x08)),
            new("FeedPaper", Bit(1, 0x08)),
            new("DrawerPinHigh", Bit(0, 0x04)),
            new("Busy", null)
        ];
    }

    /// <summary>
    /// Any action other than the three listed throws, and RunAsync relies on this to reject unknown
    /// actions.
    /// </summary>
    public static byte[] Command(string action) => action switch
    {
        "drawer" => [0x1B, 0x70, 0x00, 0x19, 0xFA],
        "beep" => [0x1B, 0x42, 0x01, 0x02],
        "test-cut" => new byte[] { 0x1B, 0x40 }.Concat(Encoding.ASCII.GetBytes("OBLARO\nPRINTER TEST\n--------------------------------\nNetwork connection OK\n0123456789 ABCDEFGHIJKLMNOP\nEnd of test\n\n\n\n")).Concat<byte>([0x1D,0x56,0x01]).ToArray(),
        _ => throw new ArgumentException("Printer action not allowed.")
    };

    public static async Task<PrinterDiagnosticResult> RunAsync(XpPrinter printer, string action, CancellationToken token)
    {
        // Calling Command first throws for a disallowed action before any connection is opened.
        // Its result is discarded here.
        if (action != "status") Command(action);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // One six-second deadline covers connecting, writing and all status reads together, and it
        // also ends early on the caller's token.
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        using var socket = new System.Net.Sockets.TcpClient(System.Net.Sockets.AddressFamily.InterNetwork);
        await socket.ConnectAsync(IPAddress.Parse(printer.Address), 9100, deadline.Token);
        var stream = socket.GetStream();
        if (action != "status")
        {
            await stream.WriteAsync(Command(action), deadline.Token);
            // No reply is read after the write, so returning here only means the bytes were sent.
            return new(printer.Mac, printer.Address, action, "Command sent to TCP 9100. Check the physical result; sending does not confirm execution. No automatic retry.", DateTimeOffset.UtcNow, []);
        }
        var values = new byte?[4];
        // Queries status types 1 to 4 in order, storing each reply at index minus one. The first
        // missing, short or malformed reply stops the loop and leaves that slot and all later ones
        // null.
        for (byte index = 1; index <= 4; index++)
        {
            using var read = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
            // Each read gets at most 900 ms inside the overall deadline, so a silent printer ends
            // polling without waiting out the full six seconds.
            read.CancelAfter(TimeSpan.FromMilliseconds(900));
            await stream.WriteAsync(new byte[] { 0x10, 0x04, index }, deadline.Token);
            var buffer = new byte[1];
            // A timeout of the per-read or overall deadline ends polling quietly. Cancellation by
            // the caller's token propagates.
            try
            {
                if (await stream.ReadAsync(buffer, read.Token) != 1 || (buffer[0] & 0x93) != 0x12) break;
                values[index - 1] = buffer[0];
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { break; }
        }
        return new(printer.Mac, printer.Address, action, "ESC/POS status. No valid reply means unavailable. Sensors and drawer polarity depend on the model.", DateTimeOffset.UtcNow, Decode(values));
    }
}

public static class XpPrinterDiscovery
{
    public const int DiscoveryPort = 9000;

    public static byte[] CreateQuery() => "XP0001FIND"u8.ToArray();

    public static bool TryParse(ReadOnlySpan<byte> packet, IPAddress sender, out XpPrinter? printer)
    {
        printer = null;
        // A reply must be exactly 34 bytes and start with the 11-byte FOUND tag. The MAC is bytes
        // 11 to 16, and the remaining bytes are ignored.
        if (packet.Length != 34 || !packet[..11].SequenceEqual("XP0001FOUND"u8)) return false;
        var mac = packet.Slice(11, 6);
        // Rejects a MAC whose first byte has its low bit set, or whose six bytes are all zero.
        if ((mac[0] & 1) != 0 || mac.ToArray().All(b => b == 0)) return false;
        // The address comes from the datagram's sender, not from the packet. The MAC is written as
        // six upper-case hex pairs joined by hyphens.
        printer = new XpPrinter(sender.ToString(), string.Join("-", mac.ToArray().Select(b => b.ToString("X2"))));
        return true;
    }

    public static async Task<XpDiscoveryResult> SearchAsync(CancellationToken token = default)
    {
        // Keyed by MAC, so repeated replies from one printer collapse to the last one received.
        var found = new Dictionary<string, XpPrinter>();
        var warnings = new List<string>();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The receive loop has no other exit. This five-second timeout ending it is the normal
        // path, and it is swallowed below unless the caller cancelled.
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            using var udp = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork);
            // With an exclusive bind, another program holding port 9000 causes a SocketException,
            // which is reported as the in-use warning.
            udp.ExclusiveAddressUse = true;
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
            udp.EnableBroadcast = true;
            // Each interface's directed broadcast is its address OR the inverted mask, byte by
            // byte. For example, host byte 20 with mask byte 0 gives 255, and with mask byte 255
            // it stays 20. The limited broadcast is appended, duplicates are dropped and at most
            // nine targets are kept, so with many interfaces the limited broadcast can be cut off.
            var targets = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                    n.NetworkInterfaceType is System.Net.NetworkInformation.NetworkInterfaceType.Ethernet or System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => new IPAddress(a.Address.GetAddressBytes().Zip(a.IPv4Mask.GetAddressBytes()).Select(x => (byte)(x.First | ~x.Second)).ToArray()))
                .Append(IPAddress.Broadcast)
                .Distinct().Take(9).ToArray();
            foreach (var target in targets)
                await udp.SendAsync(CreateQuery(), new IPEndPoint(target, DiscoveryPort), timeout.Token);
            while (!timeout.IsCancellationRequested)
            {
                var datagram = await udp.ReceiveAsync(timeout.Token);
                // Only datagrams from source port 9000 that parse are kept. Others are ignored
                // without a warning.
                if (datagram.RemoteEndPoint.Port == DiscoveryPort && TryParse(datagram.Buffer, datagram.RemoteEndPoint.Address, out var printer))
                    found[printer!.Mac] = printer;
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        catch (System.Net.Sockets.SocketException ex)
        {
            warnings.Add(ex.SocketErrorCode == System.Net.Sockets.SocketError.AddressAlreadyInUse
                ? "Close POS Printer Test: UDP port 9000 is in use."
                : "UDP 9000 discovery could not complete. Check the network and firewall.");
        }
        // Printers found before a socket error are still returned alongside the warning, ordered
        // by MAC string.
        return new([.. found.Values.OrderBy(p => p.Mac)], [.. warnings]);
    }
}
