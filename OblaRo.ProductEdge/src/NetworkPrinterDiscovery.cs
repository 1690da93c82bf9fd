/*
 * Discovers network printers by sending DNS-SD queries over UDP multicast from each active
 * Ethernet or Wi-Fi IPv4 address and parsing the replies. SearchAsync opens one socket per address
 * and sends a PTR query for each entry in Services. It then follows PTR answers with SRV queries
 * and SRV answers with A queries, collecting records until a deadline or a record cap is reached.
 * Printers joins SRV and A records into DiscoveredPrinter entries, which are kept only if on that
 * address's subnet. Gate lets one search run at a time, and a socket failure on one address
 * becomes a warning.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace OblaRo.ProductEdge;

/// <summary>
/// Name is the SRV owner name with the service suffix removed, and Protocol is the service's first
/// label, so "Office._ipp._tcp.local" gives Name "Office" and Protocol "_ipp".
/// </summary>
public sealed record DiscoveredPrinter(string Name, string Address, int Port, string Protocol);

/// <summary>
/// Interfaces counts the IPv4 addresses queried (at most 8), not adapters; Warnings holds distinct
/// non-empty messages.
/// </summary>
public sealed record PrinterDiscoveryResult(
    DiscoveredPrinter[] Devices,
    int Interfaces,
    string[] Warnings);

/// <summary>
/// mDNS/DNS-SD printer discovery: it never opens a TCP connection to the devices found.
/// </summary>
public static class NetworkPrinterDiscovery
{
    internal static readonly string[] Services = [
        "_pdl-datastream._tcp.local",
        "_ipp._tcp.local",
        "_ipps._tcp.local",
        "_printer._tcp.local"
    ];
    /// <summary>
    /// A single-slot semaphore that SearchAsync takes with a zero timeout, so a concurrent caller
    /// fails at once instead of waiting.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Builds a one-question DNS message in which each dot-separated label is length-prefixed, so
    /// "_ipp._tcp.local" becomes 4 "_ipp" 4 "_tcp" 5 "local" 0; type is written big-endian, so 33
    /// becomes 0x00 0x21.
    /// </summary>
    internal static byte[] Query(string name, int type)
    {
        var bytes = new List<byte>
        {
            // Fixed transaction id, standard query flags.
            0x47, 0x50, 0x00, 0x00,
            0x00, 0x01,       // one question
            0x00, 0x00,       // no answers to suppress
            0x00, 0x00, 0x00, 0x00
        };
        foreach (var label in name.Split('.'))
        {
            var part = Encoding.UTF8.GetBytes(label);
            if (part.Length > 63) throw new FormatException();
            bytes.Add((byte)part.Length);
            bytes.AddRange(part);
        }
        bytes.AddRange([
            // Root label, question type, class IN.
            0x00, (byte)(type >> 8), (byte)type, 0x00, 0x01
        ]);
        return bytes.ToArray();
    }

    internal sealed record Record(string Name, int Type, string Target, int Port);

    /// <summary>
    /// Returns an empty list for buffers under 12 bytes or with the response bit clear. It skips
    /// the questions, then reads the answer, authority and additional sections as one run. Only
    /// class IN PTR (12), SRV (33) and A (1) records are kept, and truncated or malformed data
    /// throws FormatException.
    /// </summary>
    internal static List<Record> Parse(byte[] b)
    {
        if (b.Length < 12 || (b[2] & 0x80) == 0) return [];
        // p is the read cursor shared with U16 and Name, and Name advances it.
        int p = 12, questions = U16(4);
        var records = new List<Record>();
        for (var i = 0; i < questions; i++)
        {
            Name();
            p += 4;
        }
        var rest = U16(6) + U16(8) + U16(10);
        if (rest > 1024) throw new FormatException();
        for (var i = 0; i < rest; i++)
        {
            var record = Name();
            var type = U16(p);
            // The top class bit is masked off because mDNS uses it as a cache-flush flag, so
            // flushed IN records still compare as class 1.
            var cacheClass = U16(p + 2) & 0x7FFF;
            // The name is followed by type (2 bytes), class (2), TTL (4) and rdata length (2), so
            // the length sits at p+8 and rdata starts at p+10.
            var length = U16(p + 8);
            p += 10;
            // ok marks the end of rdata; p is reset to it after every record, so skipped types and
            // compressed names inside rdata cannot shift the cursor.
            var ok = p + length;
            if (ok > b.Length) throw new FormatException();
            if (cacheClass == 1)
            {
                if (type == 12)
                {
                    var target = Name();
                    if (p > ok) throw new FormatException();
                    records.Add(new(record, type, target, 0));
                }
                else if (type == 33 && length >= 7)
                {
                    // SRV rdata holds priority, weight, port and target, so the port is at offset
                    // 4; length >= 7 ensures the six fixed bytes plus at least one name byte.
                    var port = U16(p + 4);
                    p += 6;
                    var target = Name();
                    if (p > ok) throw new FormatException();
                    records.Add(new(record, type, target, port));
                }
                else if (type == 1 && length == 4)
                {
                    records.Add(new(record, type, new IPAddress(b.AsSpan(p, 4)).ToString(), 0));
                }
            }
            p = ok;
        }
        return records;

        int U16(int q)
        {
            if (q < 0 || q + 2 > b.Length) throw new FormatException();
            return (b[q] << 8) | b[q + 1];
        }

        // Decodes a possibly compressed name starting at p. Only the first pointer or the
        // terminating zero moves p, so p lands just past the name as stored inline. The root name
        // yields "".
        string Name()
        {
            var parts = new List<string>();
            var q = p;
            var aliased = false;
            // The loop counts both labels and pointer jumps, so a pointer cycle ends in
            // FormatException after 128 steps.
            for (var jumps = 0; jumps < 128; jumps++)
            {
                if (q >= b.Length) throw new FormatException();
                var n = b[q++];
                if (n == 0)
                {
                    if (!aliased) p = q;
                    return string.Join('.', parts);
                }
                if ((n & 0xC0) == 0xC0)
                {
                    if (q >= b.Length) throw new FormatException();
                    // The offset takes 14 bits from the low six bits of the first byte plus the
                    // next byte, so 0xC0 0x0C points to byte 12.
                    var next = ((n & 0x3F) << 8) | b[q++];
                    if (!aliased) p = q;
                    aliased = true;
                    q = next;
                    continue;
                }
                if (n > 63 || q + n > b.Length) throw new FormatException();
                parts.Add(Encoding.UTF8.GetString(b, q, n));
                q += n;
            }
            throw new FormatException();
        }
    }


    internal static DiscoveredPrinter[] Printers(IEnumerable<Record> records)
    {
        var all = records.ToArray();
        return all.Where(r => r.Type == 33 && r.Port > 0)
            .SelectMany(srv => Services.Where(s => srv.Name.EndsWith("." + s, StringComparison.OrdinalIgnoreCase))
                .SelectMany(s => all.Where(a => a.Type == 1 && a.Name.Equals(srv.Target, StringComparison.OrdinalIgnoreCase))
                    .Select(a => new DiscoveredPrinter(srv.Name[..^(s.Length + 1)], a.Target, srv.Port, s.Split('.')[0]))))
            .Distinct().OrderBy(p => p.Name).ToArray();
    }

    /// <summary>Candidates are deduplicated across adapters and interfaces.</summary>
    public static async Task<PrinterDiscoveryResult> SearchAsync(CancellationToken cancellationToken)
    {
        if (!await Gate.WaitAsync(0, cancellationToken))
            throw new InvalidOperationException("Ya hay una búsqueda de impresoras en curso.");
        // The finally block releases Gate only after a successful acquire, because the rejection
        // throws before the try.
        try
        {
            // Each of the first eight qualifying IPv4 addresses is queried concurrently.
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && (
                    n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                    n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                .Take(8).ToArray();
            var results = await Task.WhenAll(adapters.Select(async adapter =>
            {
                var records = new List<Record>();
                // A per-address 6-second timer linked to the caller's token. A timeout is
                // swallowed so the records gathered so far are still used, while caller
                // cancellation propagates and fails the whole search.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                deadline.CancelAfter(6_000);
                try
                {
                    using var udp = new UdpClient(new IPEndPoint(adapter.Address, 0));
                    // This makes multicast queries leave through this adapter rather than the
                    // default route.
                    udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, adapter.Address.GetAddressBytes());
                    var destination = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
                    var asked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    async Task Ask(string name, int type)
                    {
                        // Bound the burst on a LAN with many devices while still covering the
                        // advertised services and DNS-SD hosts discovered by their reply chain.
                        if (asked.Count >= 128 || !asked.Add($"{name}:{type}")) return;
                        await udp.SendAsync(Query(name, type), destination, deadline.Token);
                    }
                    foreach (var service in Services) await Ask(service, 12);
                    // The loop stops at the deadline or at 2048 records; on a timeout,
                    // ReceiveAsync throws OperationCanceledException.
                    while (!deadline.IsCancellationRequested && records.Count < 2_048)
                    {
                        var r = await udp.ReceiveAsync(deadline.Token);
                        if (r.RemoteEndPoint.Port != 5353) continue;
                        List<Record> parsed;
                        try { parsed = Parse(r.Buffer); }
                        catch (FormatException) { continue; }
                        records.AddRange(parsed);
                        // PTR answers for a known service trigger SRV queries for the instance,
                        // and SRV answers trigger A queries for the target host; asked suppresses
                        // repeats.
                        foreach (var service in parsed.Where(r => r.Type == 12 && Services.Contains(r.Name, StringComparer.OrdinalIgnoreCase)))
                            await Ask(service.Target, 33);
                        foreach (var service in parsed.Where(r => r.Type == 33 && Services.Any(s => r.Name.EndsWith("." + s, StringComparison.OrdinalIgnoreCase))))
                            await Ask(service.Target, 1);
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { }
                catch (SocketException) { return (Array.Empty<DiscoveredPrinter>(), "No se pudo consultar una interfaz de red; revisa el firewall o la conexión."); }
                // Only printers on the adapter's own subnet are offered.
                return (Printers(records).Where(p => IPAddress.TryParse(p.Address, out var ip) && PrinterConnectionProbe.IsLocalTarget(ip, adapter.Address, adapter.IPv4Mask)).ToArray(), "");
            }));
            // Distinct merges a printer seen from several addresses into one entry, and the same
            // warning from several addresses appears once.
            return new(results.SelectMany(o => o.Item1).Distinct().ToArray(), adapters.Length, results.Select(o => o.Item2).Where(w => w.Length > 0).Distinct().ToArray());
        }
        finally { Gate.Release(); }
    }
}
