using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;

namespace OblaRo.ProductEdge.Setup;

/// <summary>
/// Installs, updates and removes Product Edge: the application files from the payload folder beside
/// Setup, the Windows service, its local-network firewall rule and the shortcuts. The payload,
/// application and data folders can be named with OBLARO_SETUP_PAYLOAD, OBLARO_SETUP_APPLICATION and
/// OBLARO_SETUP_DATA.
/// </summary>
internal sealed class InstallerEngine
{
    internal const string ServiceName = "OblaRoProductEdge";
    private const string DisplayName = "OblaRo Product Edge";
    private const string ShortcutName = "OblaRo Back Office.url";
    private const int Port = 47831;

    internal static string PayloadDirectory => Setting("OBLARO_SETUP_PAYLOAD", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "payload"));
    internal static string ApplicationDirectory => Setting("OBLARO_SETUP_APPLICATION", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "OblaRo", "ProductEdge"));
    /// <summary>
    /// Product Edge's own data folder (EdgeOptions.DataDirectory): saved PELRAVEL.DAT path,
    /// connection settings, local cache and installer backups. The Firebird databases are elsewhere.
    /// </summary>
    internal static string DataDirectory => Setting("OBLARO_SETUP_DATA", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaRo", "ProductEdge"));
    internal static string BackOfficeUrl => Setting("OBLARO_SETUP_BACK_OFFICE", "http://localhost:" + Port + "/");
    private static string ServiceExecutable => Path.Combine(ApplicationDirectory, "ProductEdge.exe");
    private static bool Windows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>
    /// An update-only package is built with the PackageMode assembly metadata set to UpdateOnly.
    /// </summary>
    internal static InstallerPackageMode PackageMode => typeof(InstallerEngine).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .Any(attribute => attribute.Key == "PackageMode" && attribute.Value == nameof(InstallerPackageMode.UpdateOnly)) ? InstallerPackageMode.UpdateOnly : InstallerPackageMode.Complete;

    /// <summary>
    /// The application files are in place.
    /// </summary>
    internal static bool IsInstalled => File.Exists(ServiceExecutable);

    /// <summary>
    /// The complete Setup ran: the application files and the registered Windows service.
    /// </summary>
    internal static bool IsFullyInstalled => IsInstalled && IsRegistered;

    private static bool IsRegistered => Windows && ServiceController.GetServices().Any(service => service.ServiceName.Equals(ServiceName, StringComparison.OrdinalIgnoreCase));

    private static string Version => typeof(InstallerEngine).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? string.Empty;

    /// <summary>
    /// Both open the back office start page; after a first installation it leads into the PELRAVEL.DAT
    /// and Firebird configuration.
    /// </summary>
    internal static void OpenBackOffice(bool firstInstallation) => Process.Start(new ProcessStartInfo(BackOfficeUrl) { UseShellExecute = true });

    /// <summary>
    /// Stops the service, checks that no changed file is locked, backs up what changes, copies and
    /// verifies the payload (restoring the backup on failure), then registers and starts the service;
    /// the complete Setup also opens the private-network firewall port and creates the shortcuts.
    /// </summary>
    internal InstallResult Install(bool desktopShortcut, IProgress<InstallProgress> progress)
    {
        var firstInstallation = !IsInstalled;
        progress.Report(new InstallProgress(10, "Stopping the Product Edge service..."));
        StopService();
        progress.Report(new InstallProgress(20, "Checking the application files..."));
        ApplicationFiles.Preflight(PayloadDirectory, ApplicationDirectory);
        progress.Report(new InstallProgress(35, "Backing up the application files that change..."));
        var backup = Path.Combine(DataDirectory, "installer-backups", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        Backup(PayloadDirectory, ApplicationDirectory, backup);
        progress.Report(new InstallProgress(50, "Copying and verifying the application files..."));
        try
        {
            ApplicationFiles.Copy(PayloadDirectory, ApplicationDirectory);
        }
        catch
        {
            if (Directory.Exists(backup)) ApplicationFiles.Copy(backup, ApplicationDirectory);
            throw;
        }
        progress.Report(new InstallProgress(70, "Registering and starting the Windows service..."));
        if (!Windows)
        {
            throw new PlatformNotSupportedException("The application files were installed and verified in " + ApplicationDirectory + ", but this system has no Windows service manager: the Product Edge service, its firewall rule and the shortcuts were not set up.");
        }
        var binPath = "\"\\\"" + ServiceExecutable + "\\\"\"";
        Run("sc.exe", IsRegistered ? "config " + ServiceName + " binPath= " + binPath : "create " + ServiceName + " binPath= " + binPath + " start= auto DisplayName= \"" + DisplayName + "\"", true);
        // Automatic recovery: the service manager restarts Product Edge a minute after a failure.
        Run("sc.exe", "failure " + ServiceName + " reset= 86400 actions= restart/60000/restart/60000/restart/60000", true);
        using (var service = new ServiceController(ServiceName))
        {
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
        }
        if (PackageMode == InstallerPackageMode.Complete)
        {
            progress.Report(new InstallProgress(85, "Allowing private local-network access..."));
            Run("netsh", "advfirewall firewall delete rule name=\"" + DisplayName + "\"", false);
            Run("netsh", "advfirewall firewall add rule name=\"" + DisplayName + "\" dir=in action=allow protocol=TCP localport=" + Port + " profile=private program=\"" + ServiceExecutable + "\"", true);
            progress.Report(new InstallProgress(92, "Creating shortcuts..."));
            foreach (var folder in ShortcutFolders(desktopShortcut))
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, ShortcutName), "[InternetShortcut]\r\nURL=" + BackOfficeUrl + "\r\n");
            }
        }
        progress.Report(new InstallProgress(100, "Product Edge is installed."));
        return new InstallResult(firstInstallation, Version);
    }

    /// <summary>
    /// Removes the service, firewall rule, shortcuts and application files; the data folder only
    /// with removeData.
    /// </summary>
    internal void Uninstall(bool removeData, IProgress<InstallProgress> progress)
    {
        progress.Report(new InstallProgress(10, "Stopping and removing the Windows service..."));
        StopService();
        if (IsRegistered) Run("sc.exe", "delete " + ServiceName, true);
        progress.Report(new InstallProgress(35, Windows ? "Removing local network and Start menu access..." : "This system has no Windows service, firewall rule or shortcuts to remove."));
        if (Windows)
        {
            Run("netsh", "advfirewall firewall delete rule name=\"" + DisplayName + "\"", false);
            foreach (var shortcut in ShortcutFolders(true).Select(folder => Path.Combine(folder, ShortcutName)).Where(File.Exists)) File.Delete(shortcut);
        }
        progress.Report(new InstallProgress(60, "Removing the application files..."));
        if (Directory.Exists(ApplicationDirectory)) Directory.Delete(ApplicationDirectory, true);
        if (removeData && Directory.Exists(DataDirectory))
        {
            progress.Report(new InstallProgress(85, "Removing local settings and connection data..."));
            Directory.Delete(DataDirectory, true);
        }
        progress.Report(new InstallProgress(100, "Product Edge was removed."));
    }

    private static void StopService()
    {
        if (!IsRegistered) return;
        using var service = new ServiceController(ServiceName);
        if (service.Status == ServiceControllerStatus.Stopped) return;
        service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
    }

    /// <summary>
    /// Copies each application file the payload will replace into the backup folder, keeping
    /// relative paths.
    /// </summary>
    private static void Backup(string source, string destination, string backup)
    {
        foreach (var input in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, input);
            var output = Path.Combine(destination, relative);
            if (!File.Exists(output) || ApplicationFiles.Same(input, output)) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(backup, relative))!);
            File.Copy(output, Path.Combine(backup, relative));
        }
    }

    private static IEnumerable<string> ShortcutFolders(bool desktop)
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), "OblaRo");
        if (desktop) yield return Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
    }

    private static void Run(string file, string arguments, bool required)
    {
        using var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true })!;
        process.WaitForExit();
        if (required && process.ExitCode != 0) throw new InvalidOperationException(file + " " + arguments + " failed with exit code " + process.ExitCode + ".");
    }

    private static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;
}
