using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;

namespace OblaRo.ProductEdge;

public enum LicenseState { None, Valid, Invalid, UnknownVendor, UnknownHardware, HardwareMismatch }

/// <summary>
/// The activation record the licence service issued for this installation. Status and CheckedUtc
/// are the licence service's last answer.
/// </summary>
public sealed record LicenseRecord(string LicenseKey, string InstanceId, string DeviceId, string Vendor, string? OwnerId, string? Status = null, DateTimeOffset? CheckedUtc = null, bool PendingCustomerSettings = false);

/// <summary>
/// Installed: a record for this vendor and this machine is present. Valid: the licence service
/// confirmed it within the last week.
/// </summary>
public sealed record LicenseEvaluation(LicenseState State, bool Installed, LicenseRecord? Record)
{
    public string? InstanceId => Record?.InstanceId;

    public string? DeviceId => Record?.DeviceId;
}

public sealed record LicenseRead(bool Valid, LicenseEvaluation License, string? Active, string? Backup);

public sealed class LicenseStore(string path)
{
    internal const string Vendor = "OblaRo";
    internal static readonly TimeSpan CheckValidity = TimeSpan.FromDays(7);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public string Path { get; } = path;

    public string BackupPath => Path + ".bak";

    public LicenseEvaluation Evaluate() => File.Exists(Path) ? Evaluate(Read(Path)) : new(LicenseState.None, false, null);

    /// <summary>
    /// Reads the active record, or else its backup.
    /// </summary>
    public bool TryReadAny(out LicenseRead read)
    {
        var active = File.Exists(Path) ? Path : null;
        var backup = File.Exists(BackupPath) ? BackupPath : null;
        var record = active is null ? null : Read(active);
        record ??= backup is null ? null : Read(backup);
        read = new(record != null, Evaluate(record), active, backup);
        return active != null || backup != null;
    }

    /// <summary>
    /// Writes the record, keeping the one it replaces as the backup.
    /// </summary>
    public void Save(LicenseRecord record)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        if (File.Exists(Path)) File.Copy(Path, BackupPath, true);
        File.WriteAllText(Path, JsonSerializer.Serialize(record, Json));
    }

    internal LicenseRecord? Read() => File.Exists(Path) ? Read(Path) : null;

    private LicenseEvaluation Evaluate(LicenseRecord? record)
    {
        if (record is null) return new(LicenseState.Invalid, false, null);
        if (record.Vendor != Vendor) return new(LicenseState.UnknownVendor, false, record);
        var identity = new LocalIdentity(new RuntimeConfiguration { DataDirectory = System.IO.Path.GetDirectoryName(Path)! });
        if (!identity.HardwareGuidAvailable) return new(LicenseState.UnknownHardware, false, record);
        if (record.DeviceId != identity.DeviceId) return new(LicenseState.HardwareMismatch, false, record);
        var confirmed = record.Status == "valid" && record.CheckedUtc > DateTimeOffset.UtcNow - CheckValidity;
        return new(confirmed ? LicenseState.Valid : LicenseState.Invalid, true, record);
    }

    private static LicenseRecord? Read(string file)
    {
        try { return JsonSerializer.Deserialize<LicenseRecord>(File.ReadAllText(file), Json) is { LicenseKey.Length: > 0 } record ? record : null; }
        catch (Exception exception) when (exception is JsonException or IOException) { return null; }
    }
}

/// <summary>
/// The licence service (base address: RuntimeConfiguration.LicenseUrl). It answers whether an
/// activation record is valid for this installation.
/// </summary>
public sealed class FirebaseLicenseClient(HttpClient http)
{
    /// <summary>
    /// False when the service refuses the record; an unreachable service throws.
    /// </summary>
    public async Task<bool> VerifyAsync(LicenseRecord record, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsJsonAsync("verify", new { record.LicenseKey, record.InstanceId, record.DeviceId }, cancellationToken);
        if ((int)response.StatusCode is >= 400 and < 500) return false;
        response.EnsureSuccessStatusCode();
        var answer = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        return answer.TryGetProperty("valid", out var valid) && valid.ValueKind == JsonValueKind.True;
    }
}

/// <summary>
/// Checks the installed record with the licence service in the background and stores its answer;
/// one check at a time, and none while the last answer is less than a minute old.
/// </summary>
public sealed class LicenseRefresh(LicenseStore store, FirebaseLicenseClient client, ILogger<LicenseRefresh> logger)
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    private int running;

    public void Kick()
    {
        if (store.Read()?.CheckedUtc > DateTimeOffset.UtcNow - Interval || Interlocked.Exchange(ref running, 1) == 1) return;
        _ = Task.Run(async () =>
        {
            try
            {
                if (store.Read() is not { } record) return;
                var valid = await client.VerifyAsync(record, CancellationToken.None);
                store.Save(record with { Status = valid ? "valid" : "refused", CheckedUtc = DateTimeOffset.UtcNow });
                if (!valid) logger.LogWarning("The licence service refused this installation's activation.");
            }
            catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or IOException)
            {
                logger.LogWarning(exception, "The licence service could not be reached.");
            }
            finally { Volatile.Write(ref running, 0); }
        });
    }
}

public static class License
{
    /// <summary>
    /// The pages that work before activation: the management start page and the activation pages.
    /// </summary>
    public static bool IsActivePath(PathString path) => path == "/management" || path.StartsWithSegments("/management/activation");
}

public static class QuarantinePolicy
{
    /// <summary>
    /// A record of another vendor or another machine is preserved rather than used or overwritten.
    /// </summary>
    public static bool Required(LicenseEvaluation license) => license.State is LicenseState.UnknownVendor or LicenseState.HardwareMismatch;
}

public static class LicenseQuarantineNotice
{
    public const string StateExpected = "The activation records were preserved unchanged.";

    public static string Reason(LicenseState state) => state switch
    {
        LicenseState.UnknownVendor => "The activation record was issued for another product.",
        LicenseState.HardwareMismatch => "The activation record belongs to another computer.",
        _ => "The activation record cannot be used on this installation."
    };

    public static IReadOnlyList<string> Paths(string directory, string? active, string? backup)
        => new[] { active, backup }.OfType<string>().Select(file => System.IO.Path.Combine(directory, System.IO.Path.GetFileName(file))).ToArray();
}

public static class RecoveryInstructions
{
    public static string LicenseQuarantine(string directory, string expected, string reason)
        => $"{reason} {expected} Move the activation files to {directory} and activate this installation again.";
}

public static class ManagementRoutePolicy
{
    public static bool IsAuthenticatedOwner(ClaimsPrincipal user, LicenseEvaluation license)
        => user.Identity?.IsAuthenticated == true && license.Record?.OwnerId is { Length: > 0 } owner && user.FindFirstValue(ClaimTypes.NameIdentifier) == owner;

    public static bool IsValidOwnerSession(ClaimsPrincipal user, LicenseEvaluation license)
        => license.State == LicenseState.Valid && IsAuthenticatedOwner(user, license);
}

public static class ManagementRedirect
{
    public static string? PendingCustomerSettings(LicenseEvaluation license)
        => license.Installed && license.Record!.PendingCustomerSettings ? "/management/customers" : null;
}
