using System.IO.Compression;
using System.Text.Json;

namespace OblaRo.ProductEdge;

public enum LegacyAppUpdateStart { Ready, Missing, Busy, StagingBusy, Unavailable }

public enum LegacyAppVerifierResult { Verified, ControlUnavailable }

public sealed record LegacyAppPreparation(string Method, string? Query, string? ContentType, string? Reviewer, string? Ticket, string InstanceId, string DeviceId, string Artifact);

/// <summary>
/// One staging of a legacy update: its folder, and the lock that keeps a second one out until
/// the update is prepared.
/// </summary>
public sealed record LegacyUpdateStaging(string Folder, string LockPath);

/// <summary>
/// Takes the legacy POS application update from the installer-created Update link
/// (RuntimeConfiguration.LegacyServerSoftwarePath) for this activated installation only. Its
/// working folder is legacy-update in the data folder.
/// </summary>
public sealed class LegacyAppUpdateVerifier(Action<string> error)
{
    internal static string Root(RuntimeConfiguration runtime) => Path.Combine(runtime.DataDirectory, "legacy-update");

    /// <summary>
    /// Ready only with the Update link present, no update waiting or being staged, and an
    /// activation the licence service confirmed.
    /// </summary>
    public static LegacyAppUpdateStart TryCreateRequest(RuntimeConfiguration runtime, LicenseStore store, out LicenseRecord? existing, out string? notFound, out string? unavailable)
    {
        (existing, notFound, unavailable) = (null, null, null);
        if (string.IsNullOrWhiteSpace(runtime.LegacyServerSoftwarePath) || !Directory.Exists(runtime.LegacyServerSoftwarePath))
        {
            notFound = "The installer-created Update link is missing.";
            return LegacyAppUpdateStart.Missing;
        }
        if (File.Exists(Path.Combine(Root(runtime), "prepared.json"))) return LegacyAppUpdateStart.Busy;
        if (File.Exists(Path.Combine(Root(runtime), "staging.lock"))) return LegacyAppUpdateStart.StagingBusy;
        var license = store.Evaluate();
        if (license.State != LicenseState.Valid)
        {
            unavailable = $"The activation is {license.State}.";
            return LegacyAppUpdateStart.Unavailable;
        }
        existing = license.Record;
        return LegacyAppUpdateStart.Ready;
    }

    /// <summary>
    /// Copies the newest update package (*.zip) from the Update link to a temporary file.
    /// </summary>
    public static async Task<string> DownloadAsync(string folder, CancellationToken aborted, CancellationToken shutdown)
    {
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(aborted, shutdown);
        var package = new DirectoryInfo(folder).GetFiles("*.zip").OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault()
            ?? throw new FileNotFoundException("The Update link holds no update package.", folder);
        var path = Path.Combine(Path.GetTempPath(), $"oblaro-legacy-update-{Guid.NewGuid():N}.zip");
        await using (var source = package.OpenRead())
        await using (var target = File.Create(path))
            await source.CopyToAsync(target, cancellation.Token);
        return path;
    }

    /// <summary>
    /// The package must be a readable archive, and the management certificate it is applied under
    /// must not be a blocked one.
    /// </summary>
    public LegacyAppVerifierResult Verify(RuntimeConfiguration runtime, LicenseRecord existing, string path, string? certificateFingerprint, IReadOnlyList<string> blockedFingerprints)
    {
        string? reason = null;
        if (certificateFingerprint != null && blockedFingerprints.Contains(certificateFingerprint, StringComparer.OrdinalIgnoreCase))
            reason = "The management certificate is blocked.";
        else
            try { using var archive = ZipFile.OpenRead(path); if (archive.Entries.Count == 0) reason = "The update package is empty."; }
            catch (InvalidDataException) { reason = "The update package is not a readable archive."; }
        if (reason is null) return LegacyAppVerifierResult.Verified;
        error($"The legacy update for installation {existing.InstanceId} was rejected: {reason}");
        return LegacyAppVerifierResult.ControlUnavailable;
    }

    public static LegacyUpdateStaging BeginStagingTransaction(RuntimeConfiguration runtime)
    {
        var root = Root(runtime);
        Directory.CreateDirectory(root);
        var lockPath = Path.Combine(root, "staging.lock");
        File.WriteAllText(lockPath, DateTimeOffset.UtcNow.ToString("O"));
        return new(Directory.CreateDirectory(Path.Combine(root, $"staging-{DateTime.UtcNow:yyyyMMddHHmmss}")).FullName, lockPath);
    }
}

/// <summary>
/// Hands a prepared update to the legacy POS updater: the package moves into the staging folder
/// and prepared.json names it, until the updater takes it.
/// </summary>
public sealed class LegacyUpdateGuard
{
    public void StagePrepared(LegacyUpdateStaging staging, LegacyAppPreparation preparation)
    {
        try
        {
            var artifact = Path.Combine(staging.Folder, Path.GetFileName(preparation.Artifact));
            File.Move(preparation.Artifact, artifact);
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(staging.LockPath)!, "prepared.json"), JsonSerializer.Serialize(preparation with { Artifact = artifact }));
        }
        finally { File.Delete(staging.LockPath); }
    }
}

/// <summary>
/// Media uploads need the item maintenance permission for the store their query names.
/// </summary>
public sealed class UploadAuthorizationMiddleware(RequestDelegate next)
{
    public async Task InvokeAsync(HttpContext context)
    {
        var denied = await global::Program.AdminAccessAsync(context.Request, context.Request.Query["organizationId"], context.Request.Query["storeId"], "inventory.items");
        if (denied is null) await next(context);
        else await denied.ExecuteAsync(context);
    }
}
