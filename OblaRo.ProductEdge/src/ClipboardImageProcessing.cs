using System.Diagnostics;

namespace OblaRo.ProductEdge;

/// <summary>
/// --clipboard-image-helper oblaro-image://paste/{ticket}: runs the desktop image helper (003's
/// OblaRo.ImageHelper.exe, found at the ImageHelperPath setting or beside this program) for that
/// link in this user session, under Mono where Windows is absent, and waits for it to close.
/// </summary>
public static class ClipboardImageProcessing
{
    public static void RunHelper()
    {
        var link = Environment.GetCommandLineArgs().FirstOrDefault(argument => argument.StartsWith("oblaro-image://", StringComparison.Ordinal));
        if (link is null)
        {
            Console.Error.WriteLine("Pass the oblaro-image:// link after --clipboard-image-helper.");
            Environment.ExitCode = 2;
            return;
        }
        var helper = Environment.GetEnvironmentVariable("ImageHelperPath") is { Length: > 0 } configured
            ? configured
            : Path.Combine(AppContext.BaseDirectory, "OblaRo.ImageHelper.exe");
        var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(helper) : new ProcessStartInfo("mono") { ArgumentList = { helper } };
        start.ArgumentList.Add(link);
        using var process = Process.Start(start)!;
        process.WaitForExit();
        Environment.ExitCode = process.ExitCode;
    }
}
