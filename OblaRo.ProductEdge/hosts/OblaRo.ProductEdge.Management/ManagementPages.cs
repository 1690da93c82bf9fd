using System.Net;
using System.Text.Json;

namespace OblaRo.ProductEdge;

/// <summary>
/// This installation's activation on this machine, as the management pages show it.
/// </summary>
public sealed record ManagementHardwareStatus(string Status, string InstanceId, string DeviceId, bool HardwareGuidAvailable,
    bool RecoveryPossible = false, string? RecoveryInstruction = null, string? QuarantineDirectory = null, IReadOnlyList<string>? QuarantinedFiles = null);

public enum InstallerRoleManagementState { NotInstalled, Installed, Unsafe }

/// <summary>
/// The role the installer wrote decides whether management opens: "management" is installed,
/// none is a fresh installation unless an activation record already exists, anything else is unsafe.
/// </summary>
public static class INSTALLER_ROLE_MANAGEMENT
{
    public const string Role = "management";

    public static InstallerRoleManagementState Resolve(string? role, bool licenseExists, out string? errorMessage, out string? reasonCode)
    {
        (errorMessage, reasonCode) = (null, null);
        if (string.Equals(role?.Trim(), Role, StringComparison.OrdinalIgnoreCase)) return InstallerRoleManagementState.Installed;
        if (string.IsNullOrWhiteSpace(role) && !licenseExists) return InstallerRoleManagementState.NotInstalled;
        (errorMessage, reasonCode) = string.IsNullOrWhiteSpace(role)
            ? ("This installation has an activation but no installer role. Run repair before opening management.", "missing_role")
            : ($"This installation has the unknown role \"{role!.Trim()}\". Run repair before opening management.", "unknown_role");
        return InstallerRoleManagementState.Unsafe;
    }

    public static bool BlocksManagement(InstallerRoleManagementState state) => state == InstallerRoleManagementState.Unsafe;
}

/// <summary>
/// A customer address is "&lt;tenant&gt;.customers.&lt;domain&gt;"; any other host is the store's own management.
/// </summary>
public static class CustomerContext
{
    public static void FromHost(string host, out string? tenant, out string audience)
    {
        var labels = host.Split('.');
        var customer = !IPAddress.TryParse(host, out _) && labels.Length > 2 && labels[1].Equals("customers", StringComparison.OrdinalIgnoreCase);
        (tenant, audience) = customer ? (labels[0].ToLowerInvariant(), "customers") : (null, "management");
    }

    public static bool Matches(string audience, string? tenant) => audience == "customers" && !string.IsNullOrEmpty(tenant);
}

/// <summary>
/// Writes one JSON line per management access decision to audit.log in the data folder.
/// </summary>
public static class AuditLog
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<bool> TryRecordAsync(string? tenant, ManagementHardwareStatus hardware, string action, string message)
    {
        await Gate.WaitAsync();
        try
        {
            var directory = RuntimeConfiguration.Load().DataDirectory;
            Directory.CreateDirectory(directory);
            await File.AppendAllTextAsync(Path.Combine(directory, "audit.log"), JsonSerializer.Serialize(new { atUtc = DateTimeOffset.UtcNow, tenant, hardware.InstanceId, hardware.Status, action, message }) + Environment.NewLine);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        finally { Gate.Release(); }
    }
}

/// <summary>
/// The management pages. The management app reads its start state from the JSON block
/// "management-state"; each page also says its state in plain text.
/// </summary>
public static class Management
{
    public static string Build(bool installed, ManagementHardwareStatus hardware, LicenseEvaluation? license, string? tenant, string? audience, DatabaseSetupStatus database, string path = "/management", bool active = true)
        => Page(installed ? "OblaRo Product Edge Management" : "Activate OblaRo Product Edge",
            installed ? $"Activation: {license?.State.ToString() ?? "preserved"}." : "This installation is not activated yet.",
            new { page = installed ? "management" : "activation", installed, active, path, licenseState = license?.State.ToString(), hardware, tenant, audience, database });

    public static string BuildUpdateSetup(ManagementHardwareStatus hardware, string? tenant, string? audience, UpdateSnapshotStatus update)
        => Page("Update in progress", "An update snapshot must be completed by the owner before management opens.", new { page = "update-setup", hardware, tenant, audience, update });

    public static string BuildUpdateSetupBlocked(ManagementHardwareStatus hardware, string? tenant, string? audience, UpdateSnapshotStatus update, DatabaseSetupStatus database)
        => Page("Update blocked", "The local database setup must be repaired before the update can continue.", new { page = "update-blocked", hardware, tenant, audience, update, database });

    public static string SetupFault(string message, string? reasonCode)
        => Page("Setup needs repair", message, new { page = "setup-fault", reasonCode });

    internal static string Page(string title, string message, object state)
        => $$"""
<!doctype html>
<html lang="en"><head><meta charset="utf-8"><title>{{WebUtility.HtmlEncode(title)}}</title></head>
<body><main><h1>{{WebUtility.HtmlEncode(title)}}</h1><p>{{WebUtility.HtmlEncode(message)}}</p></main>
<script type="application/json" id="management-state">{{JsonSerializer.Serialize(state, JsonSerializerOptions.Web).Replace("<", "\\u003c")}}</script></body></html>
""";
}

public static class Customers
{
    public static string Build(string? tenant, string audience)
        => Management.Page("Customers", "Customer pages open on the customer's own address.", new { page = "customers", tenant, audience });
}

public static class ActivationPage
{
    public static string Html(bool useTls)
        => Management.Page("OblaRo Product Edge", "Open Management to activate and set up this installation.", new { page = "start", management = "/management", useTls });
}
