using System.Security.Cryptography;
using System.Text;

namespace OblaRo.ProductEdge;

/// <summary>
/// The management host's settings: appsettings.json beside the program, then the environment
/// variables, which win (the same flat keys as EdgeOptions, so DataDirectory is shared).
/// </summary>
public sealed class RuntimeConfiguration
{
    public static RuntimeConfiguration Load() => new ConfigurationBuilder()
        .SetBasePath(AppContext.BaseDirectory)
        .AddJsonFile("appsettings.json", optional: true)
        .AddEnvironmentVariables()
        .Build()
        .Get<RuntimeConfiguration>() ?? new RuntimeConfiguration();

    /// <summary>
    /// Null: as a Windows service the host listens on http://*:8001, otherwise where ASP.NET Core's
    /// own settings say.
    /// </summary>
    public string? ListenUrl { get; set; }

    public string DataDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "OblaRo", "ProductEdge");

    private string? licensePath;

    /// <summary>
    /// The activation record; a backup is kept beside it with the extension .bak.
    /// </summary>
    public string LicensePath { get => licensePath ?? Path.Combine(DataDirectory, "license.json"); set => licensePath = value; }

    public string? LicenseQuarantineDirectory { get; set; }

    /// <summary>
    /// The licence service the activation record is checked against.
    /// </summary>
    public string LicenseUrl { get; set; } = "https://license-service.example/license";

    /// <summary>
    /// The role the installer gave this installation ("management"); none before it ran.
    /// </summary>
    public string? Role { get; set; }

    /// <summary>
    /// The installer-created Update link: the folder or share holding the legacy POS application update.
    /// </summary>
    public string? LegacyServerSoftwarePath { get; set; }

    public string? FirebirdDataDirectory { get; set; }

    /// <summary>
    /// Whether the legacy POS may go on syncing after this installation moved to other hardware.
    /// </summary>
    public bool AllowsLegacyHardwareSync { get; set; }

    public string FirebirdHost { get; set; } = "127.0.0.1";

    public int FirebirdPort { get; set; } = 3050;

    public string? ManagementCertificatePath { get; set; }

    public string? BlockedCertificatesPath { get; set; }
}

/// <summary>
/// This installation's identity: an instance id kept in the data folder, and a device id derived
/// from the machine's hardware GUID (Windows MachineGuid, elsewhere /etc/machine-id).
/// </summary>
public sealed class LocalIdentity
{
    public LocalIdentity(RuntimeConfiguration runtime)
    {
        var path = Path.Combine(runtime.DataDirectory, "instance-id");
        if (!File.Exists(path))
        {
            Directory.CreateDirectory(runtime.DataDirectory);
            File.WriteAllText(path, Guid.NewGuid().ToString("N"));
        }
        InstanceId = File.ReadAllText(path).Trim();
        var hardware = HardwareGuid();
        HardwareGuidAvailable = hardware != null;
        DeviceId = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(hardware ?? InstanceId)))[..32];
    }

    public string InstanceId { get; }

    public string DeviceId { get; }

    public bool HardwareGuidAvailable { get; }

    private static string? HardwareGuid()
    {
        if (OperatingSystem.IsWindows())
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
        return File.Exists("/etc/machine-id") && File.ReadAllText("/etc/machine-id").Trim() is { Length: > 0 } id ? id : null;
    }
}
