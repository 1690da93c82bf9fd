/*
 * Runs the bridge executable under mono, writes one item as JSON to its stdin and reads its JSON
 * verdict from stdout. One test opens a loopback TCP listener that plays the scale, so both the
 * line the bridge sends and the reply it acts on can be checked. The other test feeds items that
 * break the bridge's limits, aims them at port 9 and expects each failure message.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Xunit;

public class CasBridgeTests
{
    // The item as 004's CasItemTransferService writes it to the bridge's stdin.
    private static string Item(int port, string barcode = "4711", string description = "Café apples", decimal price = 2.49m)
        => JsonSerializer.Serialize(new { Barcode = barcode, Description = description, Serial = 1, Price = price, Model = "CL5500",
            Ip = "127.0.0.1", TcpPort = port, Department = 3, UnitWeight = 0, SellByDate = 0, SellByTime = 0, PackedDate = 0 });

    private static async Task<JsonElement> RunBridge(string input)
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "cas", "OblaRo.CasBridge.exe");
        using var process = Process.Start(new ProcessStartInfo("mono", exe) { RedirectStandardInput = true, RedirectStandardOutput = true })!;
        await process.StandardInput.WriteAsync(input);
        // Closing stdin gives the bridge end of input; stdout is read to the end before waiting,
        // so a full pipe cannot stall the child.
        process.StandardInput.Close();
        var stdout = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        // A refused item still exits 0; success and failure differ only in Status.
        Assert.Equal(0, process.ExitCode);
        return JsonDocument.Parse(stdout).RootElement;
    }

    [Fact]
    public async Task Item_sent_to_the_scale_is_confirmed_by_its_reply()
    {
        // The scale: reads the PLU line and answers state 1 for that department and PLU.
        var scale = new TcpListener(IPAddress.Loopback, 0);
        scale.Start();
        var received = Task.Run(async () =>
        {
            using var client = await scale.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var line = await new StreamReader(stream, Encoding.Latin1).ReadLineAsync();
            var fields = line!.Split(',');
            // Echoes the first field, then state 1, then the department and PLU fields of the
            // received line.
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"{fields[0]},1,{fields[1]},{fields[2]}\n"));
            return line;
        });
        var result = await RunBridge(Item(((IPEndPoint)scale.LocalEndpoint).Port));
        scale.Stop();
        // Department 3 and barcode 4711 follow the leading 1000, price 2.49 goes as 249
        // hundredths, and the text is read as Latin-1, where 'é' is the same single byte as in
        // Windows-1252.
        Assert.Equal("1000,3,4711,249,Café apples", await received);
        Assert.Equal("confirmed", result.GetProperty("Status").GetString());
    }

    /// <summary>
    /// Each row breaks one limit: 100000 is above 99999, an empty description has 0 bytes, and
    /// 12.345 has three decimals.
    /// </summary>
    [Theory]
    [InlineData("100000", "Café apples", "2.49", "CAS PLU must be a numeric barcode between 1 and 99999.")]
    [InlineData("4711", "", "2.49", "CAS description must contain 1 to 40 Windows-1252 bytes.")]
    [InlineData("4711", "Café apples", "12.345", "CAS price must be between 0.00 and 9999.99 with at most two decimals.")]
    public async Task Item_the_bridge_rejects_fails_with_its_message(string barcode, string description, string price, string message)
    {
        // Invariant culture makes "2.49" parse the same under any locale.
        var result = await RunBridge(Item(9, barcode, description, decimal.Parse(price, System.Globalization.CultureInfo.InvariantCulture)));
        Assert.Equal("failed", result.GetProperty("Status").GetString());
        Assert.Equal(message, result.GetProperty("Message").GetString());
    }
}
