namespace OblaRo.ProductEdge;

/// <summary>
/// A moved installation (the activation's device is not this machine's): locked, unless the legacy
/// POS may sync across the move and its sync can run here (local database validated, its service and
/// the Firebird server answering).
/// </summary>
public static class LegacyHardwareChangePolicy
{
    public static string? Evaluate(LicenseEvaluation license, bool localServiceReady, bool firebirdReady, ManagementHardwareStatus hardware, bool allowsLegacyHardwareSync, bool legacySyncStopped)
    {
        if (license.Record is null || hardware.Status != "mismatch") return null;
        if (!allowsLegacyHardwareSync) return "hardware_changed";
        return legacySyncStopped || !localServiceReady || !firebirdReady ? "legacy_hardware_sync_stopped" : null;
    }
}

/// <summary>
/// The update routes (/api/updates) need a valid licence.
/// </summary>
public sealed class UpdateGate
{
    public static string? RequestLockReason(PathString path, LicenseState state)
        => path.StartsWithSegments("/api/updates") && state != LicenseState.Valid ? "update_requires_license" : null;
}
