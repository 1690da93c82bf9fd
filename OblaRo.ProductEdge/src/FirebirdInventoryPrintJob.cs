using System.ComponentModel;

namespace OblaRo.ProductEdge;

/// <summary>
/// --inventory-print &lt;printer&gt; &lt;file&gt;: sends a prepared inventory print file (labels or a
/// worksheet, as the printer's language expects) raw to a Windows printer in a process of its own,
/// so a stalled spooler never holds the service; then the process exits (1 on failure).
/// </summary>
public static class FirebirdInventoryPrintJob
{
    public static async Task RunAsync(string[] args)
    {
        var rest = args.SkipWhile(argument => argument != "--inventory-print").Skip(1).ToArray();
        if (rest.Length < 2)
        {
            Console.Error.WriteLine("Pass the printer name and the file to print after --inventory-print.");
            Environment.ExitCode = 2;
            return;
        }
        try
        {
            new WindowsPrinterService().PrintRaw(rest[0], await File.ReadAllBytesAsync(rest[1]), "OblaRo inventory " + Path.GetFileName(rest[1]));
            Console.WriteLine($"Sent {Path.GetFileName(rest[1])} to {rest[0]}.");
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine(exception.Message);
            Environment.ExitCode = 1;
        }
    }
}
