/*
 * Registers the program as an automatically starting Windows service and removes it again. sc.exe
 * does the create, description and delete steps, and ServiceController checks for the service,
 * starts it and stops it. Install works out the .exe from the given assembly path, refuses when
 * the service already exists, builds a quoted command line from the runtime's service arguments,
 * creates the service, then starts it. Uninstall stops a running service before deleting it. Both
 * return process-style exit codes: 0 on success, 1 on a local refusal, otherwise the exit code of
 * sc.exe.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace OblaRo.ProductEdge;

/// <summary>
/// Installs and removes the store host as a Windows service through the service control manager
/// (sc.exe, which needs an elevated prompt). Elsewhere there is no service manager to talk to, and
/// both switches say so and fail.
/// </summary>
public static class ProductEdgeServiceManager
{
    /// <summary>
    /// Both existence checks and every sc.exe call use this exact name, and the checks compare it
    /// case-sensitively.
    /// </summary>
    public const string ServiceName = "OblaRoProductEdgeStore";

    private const string DisplayName = "OblaRo Product Edge Store";

    public static int Install(string assemblyPath, RuntimeOptions runtime)
    {
        if (!OperatingSystem.IsWindows())
            return Unsupported("install");
        // The service starts the program's own .exe; Location names the .dll beside it.
        var executable = Path.ChangeExtension(assemblyPath, ".exe");
        if (!File.Exists(executable))
        {
            Console.Error.WriteLine($"The service program {executable} was not found.");
            return 1;
        }
        // An existing entry with this name ends the install with exit code 1 before sc.exe is run
        // at all.
        if (ServiceController.GetServices().Any(service => service.ServiceName == ServiceName))
        {
            Console.Error.WriteLine($"The {ServiceName} service is already installed. Uninstall it first.");
            return 1;
        }
        // The executable comes first, then each service argument, joined by spaces. Quote wraps
        // only values that contain a space or a quote, so a path under "Program Files" is quoted
        // while a bare switch stays as it is.
        var command = string.Join(' ', new[] { executable }.Concat(runtime.ServiceArguments).Select(Quote));
        // Each option name ending in "=" is passed as its own argument, with its value as the next
        // one. A non-zero exit from create is returned unchanged, and nothing is started.
        var created = RunServiceControl("create", ServiceName, "binPath=", command, "start=", "auto", "DisplayName=", DisplayName);
        if (created != 0)
            return created;
        // The exit code of the description step is ignored, so a failed description still leaves
        // the service to be started.
        RunServiceControl("description", ServiceName, "Galaxy Market store host: terminal portal, local printers and POS master files.");
        using var controller = new ServiceController(ServiceName);
        controller.Start();
        // WaitForStatus throws if Running is not reached within 30 seconds, so a service that
        // starts slowly fails the install after it has been created.
        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
        Console.WriteLine($"{ServiceName} installed and started; data folder {runtime.DataDirectory}.");
        return 0;
    }

    public static int Uninstall(RuntimeOptions runtime)
    {
        if (!OperatingSystem.IsWindows())
            return Unsupported("uninstall");
        using var controller = ServiceController.GetServices().FirstOrDefault(service => service.ServiceName == ServiceName);
        if (controller is null)
        {
            Console.WriteLine($"The {ServiceName} service is not installed.");
            // A service that is not installed counts as success, so repeated uninstalls return 0.
            return 0;
        }
        // Stop is only requested when the service is not already stopped, and the wait again
        // allows 30 seconds.
        if (controller.Status != ServiceControllerStatus.Stopped)
        {
            controller.Stop();
            controller.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
        var deleted = RunServiceControl("delete", ServiceName);
        // The data folder stays, so a reinstall keeps the store's configuration.
        if (deleted == 0)
            Console.WriteLine($"{ServiceName} removed; data folder {runtime.DataDirectory} kept.");
        return deleted;
    }

    private static int Unsupported(string action)
    {
        Console.Error.WriteLine($"Cannot {action} the {ServiceName} service: the Windows service manager is not available on this system. Run the program directly instead.");
        return 1;
    }

    /// <summary>
    /// Each argument is passed separately through ArgumentList. Standard output is read to the end
    /// before WaitForExit, and on a non-zero exit the combined output and error text goes to the
    /// error stream.
    /// </summary>
    private static int RunServiceControl(params string[] arguments)
    {
        var start = new ProcessStartInfo("sc.exe") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new InvalidOperationException("sc.exe could not be started.");
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            Console.Error.WriteLine(output.Trim());
        return process.ExitCode;
    }

    /// <summary>
    /// Embedded quotes are backslash-escaped inside the added quotes, so a"b becomes "a\"b". A
    /// value with neither spaces nor quotes is returned unchanged.
    /// </summary>
    private static string Quote(string value) => value.Contains(' ') || value.Contains('"') ? "\"" + value.Replace("\"", "\\\"") + "\"" : value;
}
