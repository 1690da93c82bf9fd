/*
 * Tests printer discovery and ESC/POS diagnostics against a fake printer on loopback. Run starts
 * the fake server, calls EscPosDiagnostics.RunAsync, and returns the result together with the hex
 * of every byte the printer received. That lets the tests assert both the decoded signals and the
 * exact commands sent. Parsing of discovery replies and the address cache are tested directly.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace OblaRo.PrinterDiscovery.Tests;

public class PrinterDiscoveryTests
{
    /// <summary>
    /// The diagnostics connect to this IP, and the expected Mac in every result comes from this
    /// record.
    /// </summary>
    static readonly XpPrinter Printer = new("127.0.0.1", "00-11-22-33-44-55");

    // One character per signal in SignalKeys order: 1 true, 0 false, - unknown.
    static string Flags(PrinterSignal[] signals)
    {
        Assert.Equal(EscPosDiagnostics.SignalKeys, signals.Select(s => s.Key));
        return string.Concat(signals.Select(s => s.Active switch { true => '1', false => '0', null => '-' }));
    }

    // Acts as the printer on loopback TCP 9100: answers each 3-byte status query with the next reply
    // byte, then reads until the caller closes. Returns every byte received.
    static async Task<string> Serve(TcpListener listener, byte[] replies)
    {
        using var client = await listener.AcceptTcpClientAsync();
        var stream = client.GetStream(); var received = new MemoryStream(); var buffer = new byte[256];
        foreach (var reply in replies)
        {
            await stream.ReadExactlyAsync(buffer.AsMemory(0, 3)); received.Write(buffer, 0, 3);
            await stream.WriteAsync(new[] { reply });
        }
        // Reading until the caller closes also captures bytes sent without a query, such as the
        // drawer command.
        for (int count; (count = await stream.ReadAsync(buffer)) > 0;) received.Write(buffer, 0, count);
        return Convert.ToHexString(received.ToArray());
    }

    static async Task<(PrinterDiagnosticResult Result, string Received)> Run(string action, string replies)
    {
        // Port 9100 is the port the diagnostics dial, so the fake printer must own it for the
        // duration of the run.
        var listener = new TcpListener(IPAddress.Loopback, 9100); listener.Start();
        try
        {
            // The server task starts before the diagnostics run and is awaited only afterward, so
            // both sides proceed at once.
            var printer = Serve(listener, Convert.FromHexString(replies));
            var result = await EscPosDiagnostics.RunAsync(Printer, action, CancellationToken.None);
            // The five-second bound turns a server that never sees the connection close into a
            // test failure instead of a hang.
            return (result, await printer.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Each query is 10 04 n for n = 1 to 4. The first row answers all four; in the second, the
    /// malformed 17 stops the queries after two; with no replies, one query is sent and every
    /// signal stays unknown.
    /// </summary>
    [Theory]
    [InlineData("16121212", "100401100402100403100404", "10000000001-")]
    [InlineData("1617", "100401100402", "1---------1-")] // a malformed reply ends the queries
    [InlineData("", "100401", "------------")] // no reply within 900 ms
    public async Task StatusQueriesThePrinterAndDecodesItsReplies(string replies, string queries, string flags)
    {
        var (result, received) = await Run("status", replies);
        Assert.Equal(queries, received);
        Assert.Equal(flags, Flags(result.Signals));
        Assert.Equal(("status", "00-11-22-33-44-55"), (result.Action, result.Mac));
    }

    [Fact]
    public async Task DrawerSendsTheKickCommandOnly()
    {
        var (result, received) = await Run("drawer", "");
        // ESC p 0 followed by two pulse times (25 and 250) is the ESC/POS cash-drawer kick.
        Assert.Equal("1B700019FA", received);
        Assert.Empty(result.Signals);
    }

    [Fact]
    public async Task UnknownActionIsRefusedBeforeConnecting() =>
        await Assert.ThrowsAsync<ArgumentException>(() => EscPosDiagnostics.RunAsync(Printer, "reboot", CancellationToken.None));

    /// <summary>
    /// Decode takes nullable bytes in query order; a byte with wrong fixed bits or a missing byte
    /// leaves its signals unknown instead of false.
    /// </summary>
    [Theory]
    [InlineData(new byte[] { 0x12, 0x12, 0x12, 0x12 }, "10000000000-")]
    [InlineData(new byte[] { 0x1E, 0x5E, 0x7E, 0x7E }, "01111111111-")]
    [InlineData(new byte[] { 0x17, 0x12 }, "-0--0----0--")] // fixed bits wrong; bytes 3 and 4 missing
    public void DecodeReadsOnlyBytesWithValidFixedBits(byte[] values, string flags) =>
        Assert.Equal(flags, Flags(EscPosDiagnostics.Decode([.. values.Select(v => (byte?)v)])));

    /// <summary>
    /// A valid reply is at least 34 bytes, starts with "XP0001FOUND" and carries the MAC at offset
    /// 11. A MAC with the multicast bit set in its first byte, or an all-zero MAC, is rejected.
    /// </summary>
    [Theory]
    [InlineData("XP0001FOUND", "001122AABBCC", 34, "00-11-22-AA-BB-CC")]
    [InlineData("XP0001FOUND", "001122AABBCC", 33, null)]
    [InlineData("XP0001FIND!", "001122AABBCC", 34, null)]
    [InlineData("XP0001FOUND", "011122AABBCC", 34, null)] // multicast MAC
    [InlineData("XP0001FOUND", "000000000000", 34, null)]
    public void TryParseAcceptsOnlyFoundRepliesWithAUnicastMac(string marker, string mac, int length, string? expected)
    {
        var packet = new byte[length];
        Encoding.ASCII.GetBytes(marker).CopyTo(packet, 0); Convert.FromHexString(mac).CopyTo(packet, 11);
        Assert.Equal(expected is not null, XpPrinterDiscovery.TryParse(packet, IPAddress.Loopback, out var printer));
        Assert.Equal(expected is null ? null : new XpPrinter("127.0.0.1", expected), printer);
    }

    /// <summary>
    /// One printer is remembered under "store-1". The lower-case lookup still finds it, another
    /// scope does not, it is gone two minutes later, and Forget removes it even when given the MAC
    /// in lower case.
    /// </summary>
    [Theory]
    [InlineData("store-1", "aa-bb-cc-00-11-22", 1, false, true)]
    [InlineData("store-2", "AA-BB-CC-00-11-22", 1, false, false)]
    [InlineData("store-1", "AA-BB-CC-00-11-22", 2, false, false)] // kept for two minutes
    [InlineData("store-1", "AA-BB-CC-00-11-22", 1, true, false)]
    public void AddressCacheFindsByScopeAndMacUntilExpiryOrForget(string scope, string mac, int minutes, bool forget, bool found)
    {
        var cache = new PrinterAddressCache(); var now = DateTimeOffset.UnixEpoch;
        var printer = new XpPrinter("127.0.0.1", "AA-BB-CC-00-11-22");
        cache.Remember("store-1", [printer], now);
        if (forget) cache.Forget("store-1", "aa-bb-cc-00-11-22");
        Assert.Equal(found ? printer : null, cache.Find(scope, mac, now.AddMinutes(minutes)));
    }
}
