/*
 * Adds the item publication columns to a local Firebird catalog, but only after a verified backup
 * and a rehearsal on a restored copy. PrepareAsync returns early when PUBLISH_ONLINE and
 * PUBLISH_KITCHENHUB both exist. Otherwise it checks that the server and database file are local,
 * checks disk space, takes an exclusive lock file and runs an online gbak backup. It then restores
 * that backup to a new file and applies the schema change there first. Proof JSON files and log
 * entries record each phase in a per-operation recovery directory. A hash of the ADJUST table's
 * metadata is compared at every stage, and the live database is altered only after the profile and
 * that hash are rechecked.
 */
using System.Globalization;
using System.Data.Common;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;

namespace OblaRo.ProductEdge;

/// <summary>
/// No per-call state lives in fields, so each PrepareAsync call gets its own operation id and
/// recovery directory. Concurrent runs on one machine are serialized only by the lock file under
/// the shared backup root.
/// </summary>
public sealed class ItemPublicationPreparation(
    FirebirdConnectionProfileStore profiles,
    Microsoft.Extensions.Options.IOptions<EdgeOptions> options,
    EdgeDatabase database)
{
    /// <summary>
    /// Fixed headroom that RequiredBytes adds on top of the multiple of the source database size.
    /// </summary>
    private const long GiB = 1024L * 1024L * 1024L;
    /// <summary>
    /// Web defaults produce camelCase property names in the proof files, and indentation keeps them
    /// readable by hand.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };
    /// <summary>
    /// Catalog queries covering the ADJUST relation's fields (type, length, scale, nullability,
    /// default, computed source), constraints, index segments and triggers. InspectAsync hashes
    /// their text and result rows, so the ORDER BY clauses matter: without a stable row order,
    /// identical metadata could produce different hashes and fail the unchanged-ADJUST checks.
    /// </summary>
    private static readonly string[] AdjustMetadataQueries =
    [
        """
        SELECT r.RDB$FIELD_NAME,r.RDB$FIELD_POSITION,f.RDB$FIELD_TYPE,f.RDB$FIELD_SUB_TYPE,f.RDB$FIELD_LENGTH,
          f.RDB$CHARACTER_LENGTH,f.RDB$FIELD_SCALE,COALESCE(r.RDB$NULL_FLAG,f.RDB$NULL_FLAG,0),
          COALESCE(r.RDB$DEFAULT_SOURCE,f.RDB$DEFAULT_SOURCE),f.RDB$COMPUTED_SOURCE
        FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE
        WHERE r.RDB$RELATION_NAME='ADJUST' ORDER BY r.RDB$FIELD_POSITION,r.RDB$FIELD_NAME
        """,
        """
        SELECT RDB$CONSTRAINT_NAME,RDB$CONSTRAINT_TYPE,RDB$INDEX_NAME
        FROM RDB$RELATION_CONSTRAINTS WHERE RDB$RELATION_NAME='ADJUST' ORDER BY RDB$CONSTRAINT_NAME
        """,
        """
        SELECT i.RDB$INDEX_NAME,i.RDB$UNIQUE_FLAG,i.RDB$INDEX_INACTIVE,i.RDB$INDEX_TYPE,
          i.RDB$EXPRESSION_SOURCE,s.RDB$FIELD_POSITION,s.RDB$FIELD_NAME
        FROM RDB$INDICES i LEFT JOIN RDB$INDEX_SEGMENTS s ON s.RDB$INDEX_NAME=i.RDB$INDEX_NAME
        WHERE i.RDB$RELATION_NAME='ADJUST' ORDER BY i.RDB$INDEX_NAME,s.RDB$FIELD_POSITION
        """,
        """
        SELECT RDB$TRIGGER_NAME,RDB$TRIGGER_TYPE,RDB$TRIGGER_SEQUENCE,RDB$TRIGGER_INACTIVE,RDB$TRIGGER_SOURCE
        FROM RDB$TRIGGERS WHERE RDB$RELATION_NAME='ADJUST' ORDER BY RDB$TRIGGER_NAME
        """,
    ];

    /// <summary>
    /// Returns success with the operation id when the columns already exist or were added and
    /// confirmed. Known failures throw ItemPublicationException with their code and status 409.
    /// Unexpected errors are wrapped with status 503. Cancellation is rethrown as is after logging.
    /// </summary>
    public async Task<ItemPublicationPreparationResult> PrepareAsync(
        string organizationId,
        string storeId,
        CancellationToken ct = default)
    {
        // Names the recovery directory and tags every log entry for this run.
        var operationId = Guid.NewGuid().ToString("D");
        // Updated before each step, so failure.json and the error log report where the run
        // stopped.
        var phase = "inspect-existing-schema";
        // Both start empty so the catch block can tell that no recovery directory was created yet,
        // and so Redact leaves text untouched while no password is loaded.
        var directory = "";
        var password = "";
        // Set just before the live schema change. After that point, unclassified errors are
        // reported as activation_unconfirmed rather than preparation_failed.
        var liveChangeStarted = false;
        string? backupHash = null;
        try
        {
            var profile = await profiles.RequireAsync(organizationId, storeId, ct);
            password = profile.Password;
            // A cheap first check on a short-lived connection. If both columns are present,
            // nothing else runs: no Windows check, no lock and no backup.
            using (var existing = await ConnectAsync(profile, ct))
            {
                if (await IsReadyAsync(existing, ct))
                {
                    return new ItemPublicationPreparationResult(true, operationId);
                }
            }

            phase = "local-server-preflight";
            if (!OperatingSystem.IsWindows())
            {
                throw Failure("item_publication_windows_setup_required");
            }
            await RequireLocalServerAsync(profile, ct);
            // Throws unless the database is a fully qualified drive-letter path. The normalized
            // form is reused for every later path comparison.
            var sourcePath = NormalizeLocalPath(profile.Database);
            RequireOrdinaryFile(sourcePath);
            // Root is created and locked down by ProtectDirectory only after its ancestors are
            // shown to contain no reparse points.
            var root = Path.Combine(
                NormalizeLocalPath(options.Value.DataDirectory),
                "backups",
                "item-publication");
            RequireLocalAncestors(root);
            // Needs four times the source file size plus one GiB free on the root's drive. For
            // example, a 10 GiB database needs 41 GiB available.
            RequireFreeSpace(root, new FileInfo(sourcePath).Length);
            ProtectDirectory(root);
            // Held until the method exits. A second run that reaches this line while the file is
            // open gets preparation_busy (409).
            await using var lease = AcquireLease(root);
            // Opened after the lock is taken. Its MON$DATABASE_NAME must equal sourcePath, so the
            // file that was measured is the one being backed up and later changed.
            using var live = await ConnectAsync(profile, ct);
            await RequireConnectedPathAsync(live, sourcePath, ct);
            // Readiness is rechecked under the lock because another run may have finished between
            // the first check and acquiring the lease.
            if (await IsReadyAsync(live, ct))
            {
                return new ItemPublicationPreparationResult(true, operationId);
            }
            // Baseline snapshot. Its ADJUST hash is the reference for the restore comparison and
            // for the final pre-activation recheck.
            var before = await InspectAsync(live, ct);
            var fingerprint = TargetFingerprint(organizationId, storeId, profile);
            directory = Path.Combine(root, operationId);
            // operationId is a fresh Guid, yet any existing file or directory with that name is
            // still refused, so leftover recovery data is never reused or overwritten.
            if (Directory.Exists(directory) || File.Exists(directory))
            {
                throw Failure("item_publication_recovery_destination_exists");
            }
            ProtectDirectory(directory);
            var backupPath = Path.Combine(directory, "catalog-before.fbk");
            var strictPath = Path.Combine(directory, "catalog-strict.fdb");
            var recoveryPath = Path.Combine(directory, "catalog-recovery.fdb");
            // Written with CreateNew before any backup work, so the directory holds evidence of
            // the attempt even if the next step fails.
            await WriteProofAsync(
                Path.Combine(directory, "01-started.json"),
                new
                {
                    operationId,
                    phase,
                    fingerprint,
                    catalog = before,
                    utc = DateTimeOffset.UtcNow,
                },
                ct);
            await database.WriteLogAsync(
                "Information",
                "ItemPublicationSetup",
                $"phase={phase}; outcome=started; recovery={directory}",
                operationId);
            // Backup runs against the live database over the services API. It skips garbage
            // collection and database triggers, matching the connection settings.
            phase = "online-backup";
            var settings = ConnectionSettings(profile);
            RequireNewFile(backupPath);
            var backup = new FbBackup { ConnectionString = settings.ConnectionString };
            backup.Options = FbBackupFlags.NoGarbageCollect | FbBackupFlags.NoDatabaseTriggers;
            backup.Verbose = true;
            backup.BackupFiles.Add(new FbBackupFile(backupPath));
            // Service output is written, redacted, to backup.log. Lines starting with "gbak:
            // ERROR" mark the run as failed even when Execute itself does not throw.
            using (var diagnostic = new ServiceDiagnostic(Path.Combine(directory, "backup.log"), password))
            {
                backup.ServiceOutput += (_, output) => diagnostic.Record(output.Message);
                var backupResult = await RunServiceAsync(backup.Execute, diagnostic, ct);
                if (!backupResult.Success)
                {
                    throw Failure("item_publication_backup_failed");
                }
            }
            // A reported success still counts as a failure if the backup file is absent or empty.
            if (!File.Exists(backupPath) || new FileInfo(backupPath).Length == 0)
            {
                throw Failure("item_publication_backup_missing");
            }
            phase = "strict-restore-verification";
            // The first restore goes to a separate new file with full validity checks, proving the
            // backup can be restored as it is.
            var strictRestore = await RestoreAsync(settings, backupPath, strictPath, false, directory, password, ct);
            var restoredPath = strictPath;
            var relaxed = false;
            if (!strictRestore.Success)
            {
                // Falling back is allowed only when the collected errors are exactly the known
                // NULL APPLY_REPORT validation failure and its follow-up messages. Any other
                // restore error stops the run.
                if (!CanRelaxLegacyRestore(strictRestore.Diagnostic))
                {
                    throw Failure("item_publication_restore_failed");
                }
                relaxed = true;
                phase = "legacy-recovery-copy-verification";
                // Second space check at twice the source size plus one GiB, taken after the strict
                // restore file already occupies space. A 10 GiB database needs 21 GiB here.
                RequireFreeSpace(root, new FileInfo(sourcePath).Length, true);
                // NoValidity restores the data without enforcing the failing constraint, and only
                // into the recovery copy.
                var relaxedRestore = await RestoreAsync(settings, backupPath, recoveryPath, true, directory, password, ct);
                if (!relaxedRestore.Success)
                {
                    throw Failure("item_publication_recovery_restore_failed");
                }
                restoredPath = recoveryPath;
            }
            phase = "schema-rehearsal";
            // Same credentials and options as the live profile, but pointed at whichever restored
            // file succeeded.
            var restoredSettings = new FbConnectionStringBuilder(settings.ConnectionString)
            {
                Database = restoredPath,
            };
            using var restored = new FbConnection(restoredSettings.ConnectionString);
            await restored.OpenAsync(ct);
            var restoredBefore = await InspectAsync(restored, ct);
            // Item counts and column presence must match the live baseline. The ADJUST hash
            // comparison is skipped when the relaxed restore was used.
            RequireMatchingBackup(before, restoredBefore, relaxed);
            // Schema change is rehearsed on the restored copy first. RequireValidRehearsal then
            // checks that item counts and ADJUST metadata are unchanged and the expected publish
            // defaults are present.
            await FirebirdItemPublication.EnsureSchemaAsync(restored, true, ct);
            var rehearsed = await InspectAsync(restored, ct);
            RequireValidRehearsal(restoredBefore, rehearsed);
            phase = "durable-backup-proof";
            // Hashed only after the rehearsal succeeded. FileShare.Read lets readers in but blocks
            // writers while the SHA-256 is computed.
            using var backupFile = new FileStream(
                       backupPath,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.Read,
                       1024 * 1024,
                       FileOptions.Asynchronous | FileOptions.SequentialScan);
            backupHash = Convert.ToHexString(await SHA256.HashDataAsync(backupFile, ct)).ToLowerInvariant();
            // Verification is "strict" or "relaxed-no-validity". The explanatory note is present
            // only for the relaxed path.
            var proof = new ItemPublicationBackupProof(
                operationId,
                fingerprint,
                backupPath,
                backupFile.Length,
                backupHash,
                restoredPath,
                relaxed ? "relaxed-no-validity" : "strict",
                relaxed
                    ? "Existing GALAXY_SYNC_SALE_ACK.APPLY_REPORT NULL required NoValidity on a separate recovery test copy. Live constraints and rows are unchanged."
                    : null,
                restoredBefore,
                rehearsed,
                DateTimeOffset.UtcNow);
            await WriteProofAsync(
                Path.Combine(directory, "02-verified-backup.json"),
                proof,
                ct);
            await database.WriteLogAsync(
                "Information",
                "ItemPublicationSetup",
                $"phase={phase}; outcome=backup-and-rehearsal-verified; verification={proof.Verification}; backupSha256={backupHash}; recovery={directory}",
                operationId);
            phase = "recheck-live-target";
            // The profile is reloaded and must match the original in every compared field,
            // including the password, before anything live is changed.
            var current = await profiles.RequireAsync(organizationId, storeId, ct);
            if (!SameProfile(profile, current))
            {
                throw Failure("item_publication_target_changed");
            }
            await RequireLocalServerAsync(current, ct);
            // Confirms the existing live connection still points at the same file and that the
            // server host still resolves locally.
            await RequireConnectedPathAsync(live, sourcePath, ct);
            var immediatelyBefore = await InspectAsync(live, ct);
            // Any ADJUST metadata change since the first inspection aborts before activation,
            // because the rehearsal was done against the older metadata.
            if (immediatelyBefore.AdjustMetadataHash != before.AdjustMetadataHash)
            {
                throw Failure("item_publication_source_schema_changed");
            }
            // Last point where caller cancellation is honored. From here on,
            // CancellationToken.None is passed so the live change and its confirmation are not
            // abandoned midway.
            ct.ThrowIfCancellationRequested();
            phase = "activate-publication-columns";
            liveChangeStarted = true;
            await FirebirdItemPublication.EnsureSchemaAsync(live, true, CancellationToken.None);
            var after = await InspectAsync(live, CancellationToken.None);
            // Activation counts as confirmed only if both columns now exist and ADJUST metadata is
            // identical to the pre-activation snapshot.
            if (!after.Ready
                || after.AdjustMetadataHash != immediatelyBefore.AdjustMetadataHash)
            {
                throw Failure("item_publication_activation_unconfirmed");
            }
            await WriteProofAsync(
                Path.Combine(directory, "03-activated.json"),
                new
                {
                    operationId,
                    fingerprint,
                    backupSha256 = backupHash,
                    before = immediatelyBefore,
                    after,
                    outcome = "ready",
                    utc = DateTimeOffset.UtcNow,
                },
                CancellationToken.None);
            await database.WriteLogAsync(
                "Information",
                "ItemPublicationSetup",
                $"phase={phase}; outcome=ready; verification={proof.Verification}; adjustMetadataUnchanged=true; recovery={directory}",
                operationId);
            return new ItemPublicationPreparationResult(true, operationId);
        }
        catch (Exception error)
        {
            // Known codes pass through unchanged. For other errors, the code depends on whether
            // the live change had begun.
            var code = error is ItemPublicationException enriched
                ? enriched.Code
                : liveChangeStarted
                    ? "item_publication_activation_unconfirmed"
                    : "item_publication_preparation_failed";
            // The password is removed from the full exception text before it reaches failure.json.
            var log = Redact(error.ToString(), password);
            // Recording the failure is best effort: an error while writing failure.json is
            // swallowed so the original error is what the caller sees.
            try
            {
                // Nothing is written before the recovery directory exists, for example when the
                // run fails during the local preflight checks.
                if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                {
                    await WriteProofAsync(
                        Path.Combine(directory, "failure.json"),
                        new
                        {
                            operationId,
                            phase,
                            outcome = code,
                            diagnostic = log,
                            liveChangeStarted,
                            productionRollback = "unconfirmed",
                            utc = DateTimeOffset.UtcNow,
                        },
                        CancellationToken.None);
                }
            }
            catch
            {
            }

            try
            {
                await database.WriteLogAsync(
                    "Error",
                    "ItemPublicationSetup",
                    $"phase={phase}; outcome={code}; liveChangeStarted={liveChangeStarted}; recovery={directory}; reason={Redact(error.Message, password)}",
                    operationId);
            }
            catch
            {
            }
            // Cancellation reaches the caller unchanged after being logged, instead of being
            // wrapped as a 503.
            if (error is OperationCanceledException)
            {
                throw;
            }
            // Wrapped errors keep the status of a known ItemPublicationException. Anything else
            // becomes 503, with the original kept as the inner exception.
            throw new ItemPublicationException(
                code,
                error is ItemPublicationException known ? known.Status : 503,
                inner: error);
        }
    }

    /// <summary>
    /// Free space required: four times the source size plus one GiB, or twice the size plus one GiB
    /// for the recovery-only check. A zero or negative size is rejected.
    /// </summary>
    internal static long RequiredBytes(long sourceBytes, bool recoveryOnly = false)
    {
        if (sourceBytes <= 0)
        {
            throw Failure("item_publication_source_size_invalid");
        }
        try
        {
            // checked turns overflow into an exception. For example, a size near long.MaxValue / 4
            // fails here instead of wrapping to a negative requirement.
            return checked(sourceBytes * (recoveryOnly ? 2 : 4) + GiB);
        }
        catch (OverflowException)
        {
            throw Failure("item_publication_source_size_invalid");
        }
    }

    /// <summary>
    /// Accepts only fully qualified, non-UNC paths and returns their full normalized form.
    /// </summary>
    internal static string NormalizeLocalPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
        {
            throw Failure("item_publication_local_path_required");
        }
        var normalized = Path.GetFullPath(path);
        // On Windows the result must start with a drive letter, colon and backslash, with no
        // further colon. That rejects forms such as C:\data\db.fdb:stream.
        if (OperatingSystem.IsWindows() && (normalized.Length < 3 || normalized[1] != ':' || normalized[2] != '\\' || normalized.AsSpan(2).Contains(':')))
        {
            throw Failure("item_publication_local_path_required");
        }
        return normalized;
    }

    /// <summary>
    /// Local only when at least one address was resolved and every resolved address is loopback or
    /// equals a local interface address. An empty resolution is treated as not local.
    /// </summary>
    internal static bool IsLocalResolution(
        IReadOnlyCollection<IPAddress> resolved,
        IReadOnlyCollection<IPAddress> local)
    {
        return resolved.Count > 0 && resolved.All(address =>
            IPAddress.IsLoopback(address)
            || local.Any(own => NormalizeAddress(own).Equals(NormalizeAddress(address))));
    }

    private static IPAddress NormalizeAddress(IPAddress address)
    {
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }

    /// <summary>
    /// Accepts a diagnostic made only of the known APPLY_REPORT NULL validation error plus the
    /// allowed follow-up lines. The input is ServiceDiagnostic.Errors, so each line has already
    /// been classified as an error.
    /// </summary>
    internal static bool CanRelaxLegacyRestore(string? diagnostic)
    {
        if (string.IsNullOrWhiteSpace(diagnostic))
        {
            return false;
        }
        var sawOnlyPublicationValdError = false;
        foreach (var raw in diagnostic.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            // Strips a leading "gbak:" and an optional "ERROR:" so the remaining message can be
            // matched exactly.
            var line = System.Text.RegularExpressions.Regex.Replace(
                raw.Trim(),
                @"^gbak:\s*(?:ERROR:\s*)?",
                "",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (System.Text.RegularExpressions.Regex.IsMatch(
                    line,
                    @"^validation error for column ""?GALAXY_SYNC_SALE_ACK""?\.""?APPLY_REPORT""?,\s*value\s*""?(?:\*{3}\s*)?null(?:\s*\*{3})?""?$",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                    | System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            {
                sawOnlyPublicationValdError = true;
                continue;
            }
            // A follow-up line is accepted only after a validation line has been seen. A "record
            // could not be restored" line arriving first, or any unrelated line such as
            // "diagnostic_truncated" or "Restored file missing.", returns false.
            if (!sawOnlyPublicationValdError
                || !(line.Equals("Exiting before completion due to errors", StringComparison.OrdinalIgnoreCase)
                    || line.Equals("warning -- record could not be restored", StringComparison.OrdinalIgnoreCase)
                    || System.Text.RegularExpressions.Regex.IsMatch(
                        line,
                        @"^1 record failed during insert into table ""?GALAXY_SYNC_SALE_ACK""?$",
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase
                        | System.Text.RegularExpressions.RegexOptions.CultureInvariant)))
            {
                return false;
            }
        }
        // True only when at least one validation line was found and nothing unexpected appeared.
        return sawOnlyPublicationValdError;
    }

    /// <summary>
    /// Host, database path and charset are compared case-insensitively. Ids, mode, port, user and
    /// password must match exactly, so a credential change between checks blocks activation.
    /// </summary>
    internal static bool SameProfile(
        ProtectedFirebirdConnectionProfile before,
        ProtectedFirebirdConnectionProfile after)
    {
        return before.OrganizationId == after.OrganizationId
            && before.StoreId == after.StoreId
            && before.Mode == after.Mode
            && before.Host.Equals(after.Host, StringComparison.OrdinalIgnoreCase)
            && before.Port == after.Port
            && before.Database.Equals(after.Database, StringComparison.OrdinalIgnoreCase)
            && before.User == after.User
            && before.Password == after.Password
            && before.Charset.Equals(after.Charset, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares item count, column presence and enabled counts. Nullable counts compare equal when
    /// both are null. The ADJUST hash is ignored when relaxed is set.
    /// </summary>
    internal static void RequireMatchingBackup(
        ItemPublicationCatalogSnapshot live,
        ItemPublicationCatalogSnapshot restored,
        bool relaxed = false)
    {
        if (live.ItemCount != restored.ItemCount
            || live.OnlinePresent != restored.OnlinePresent
            || live.KitchenHubPresent != restored.KitchenHubPresent
            || live.OnlineEnabled != restored.OnlineEnabled
            || live.KitchenHubEnabled != restored.KitchenHubEnabled
            || (!relaxed && live.AdjustMetadataHash != restored.AdjustMetadataHash))
        {
            throw Failure("item_publication_backup_catalog_mismatch");
        }
    }

    /// <summary>
    /// After the rehearsal, the item count and ADJUST hash must be unchanged and both columns must
    /// exist. A newly added online column must enable no items, and a newly added kitchen hub
    /// column must enable every item.
    /// </summary>
    internal static void RequireValidRehearsal(
        ItemPublicationCatalogSnapshot before,
        ItemPublicationCatalogSnapshot after)
    {
        if (!after.Ready
            || before.ItemCount != after.ItemCount
            || after.OnlineEnabled != (before.OnlinePresent ? before.OnlineEnabled : 0)
            || after.KitchenHubEnabled != (before.KitchenHubPresent ? before.KitchenHubEnabled : after.ItemCount)
            || before.AdjustMetadataHash != after.AdjustMetadataHash)
        {
            throw Failure("item_publication_rehearsal_failed");
        }
    }

    /// <summary>
    /// Resolves the profile host and compares the result with all unicast addresses on this
    /// machine's interfaces. It then revalidates the database path as a local drive path.
    /// </summary>
    private static async Task RequireLocalServerAsync(
        ProtectedFirebirdConnectionProfile profile,
        CancellationToken ct)
    {
        var resolved = await Dns.GetHostAddressesAsync(profile.Host, ct);
        var local = NetworkInterface.GetAllNetworkInterfaces()
            .SelectMany(network => network.GetIPProperties().UnicastAddresses)
            .Select(address => address.Address)
            .ToArray();
        if (!IsLocalResolution(resolved, local))
        {
            throw Failure("item_publication_local_server_required");
        }
        _ = NormalizeLocalPath(profile.Database);
    }

    /// <summary>
    /// The target drive must be ready and of type Fixed, so network, removable and unmounted drives
    /// are rejected regardless of free space.
    /// </summary>
    private static void RequireFreeSpace(string destination, long sourceBytes, bool recoveryOnly = false)
    {
        var drive = new DriveInfo(Path.GetPathRoot(destination)!);
        if (!drive.IsReady || drive.DriveType != DriveType.Fixed || drive.AvailableFreeSpace < RequiredBytes(sourceBytes, recoveryOnly))
        {
            throw Failure("item_publication_backup_space_required");
        }
    }

    /// <summary>
    /// Rejects a missing path, a directory or a reparse point, and then any reparse point in the
    /// file's ancestor directories.
    /// </summary>
    private static void RequireOrdinaryFile(string path)
    {
        if (!File.Exists(path) || (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw Failure("item_publication_local_database_required");
        }
        RequireLocalAncestors(Path.GetDirectoryName(path)!);
    }

    /// <summary>
    /// Walks from the path up to its root. Missing entries are skipped, so this also works before
    /// the directory is created.
    /// </summary>
    private static void RequireLocalAncestors(string path)
    {
        for (var item = new DirectoryInfo(path); item is not null; item = item.Parent)
        {
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw Failure("item_publication_local_path_required");
            }
        }
    }

    /// <summary>
    /// Creates the directory if needed, then replaces its ACL with a protected one that drops
    /// inherited rules. Only SYSTEM, Administrators and the current user get full control,
    /// inherited by new children.
    /// </summary>
    private static void ProtectDirectory(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw Failure("item_publication_windows_setup_required");
        }
        RequireLocalAncestors(path);
        var info = Directory.CreateDirectory(path);
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        using var identity = WindowsIdentity.GetCurrent();
        var sids = new[]
        {
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
            identity.User ?? throw Failure("item_publication_setup_identity_unavailable"),
        };
        // Distinct removes a duplicate entry when the current user is one of the fixed identities,
        // such as SYSTEM.
        foreach (var sid in sids.Distinct())
        {
            security.AddAccessRule(new FileSystemAccessRule(
                sid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));
        }
        info.SetAccessControl(security);
    }

    /// <summary>
    /// The lock is the open handle with FileShare.None, not the file's existence. The file stays on
    /// disk, and the lock ends when the returned stream is disposed.
    /// </summary>
    private static FileStream AcquireLease(string root)
    {
        try
        {
            var path = Path.Combine(root, ".activation.lock");
            if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw Failure("item_publication_local_path_required");
            }
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException error)
        {
            // An IOException, most commonly a sharing violation from another run holding the lock,
            // is reported as busy with status 409.
            throw new ItemPublicationException("item_publication_preparation_busy", 409, inner: error);
        }
    }

    /// <summary>
    /// Pooling is off, so disposing a connection closes its attachment. Garbage collection and
    /// database triggers are suppressed for every connection and service call built from these
    /// settings.
    /// </summary>
    private static FbConnectionStringBuilder ConnectionSettings(ProtectedFirebirdConnectionProfile profile)
    {
        return new FbConnectionStringBuilder
        {
            Database = profile.Database,
            DataSource = profile.Host,
            Port = profile.Port,
            UserID = profile.User,
            Password = profile.Password,
            Charset = profile.Charset,
            Dialect = 3,
            Pooling = false,
            NoDatabaseTriggers = true,
            NoGarbageCollect = true,
            ConnectionTimeout = 15,
            CommandTimeout = 45,
        };
    }

    /// <summary>
    /// Disposes the connection if opening fails, so a failed attempt leaves no open handle behind.
    /// </summary>
    private static async Task<FbConnection> ConnectAsync(ProtectedFirebirdConnectionProfile profile, CancellationToken ct)
    {
        var db = new FbConnection(ConnectionSettings(profile).ConnectionString);
        try
        {
            await db.OpenAsync(ct);
            return db;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Reads the file name the server actually attached and requires it to equal the normalized
    /// source path, ignoring case.
    /// </summary>
    private static async Task RequireConnectedPathAsync(FbConnection db, string source, CancellationToken ct)
    {
        using var command = new FbCommand("SELECT MON$DATABASE_NAME FROM MON$DATABASE", db);
        var actual = Convert.ToString(await command.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture)?.Trim();
        if (string.IsNullOrWhiteSpace(actual) || !NormalizeLocalPath(actual).Equals(source, StringComparison.OrdinalIgnoreCase))
        {
            throw Failure("item_publication_connected_database_mismatch");
        }
    }

    /// <summary>
    /// Ready only when both columns exist. The non-short-circuit &amp; still queries both before
    /// combining.
    /// </summary>
    private static async Task<bool> IsReadyAsync(FbConnection db, CancellationToken ct)
    {
        using var tx = ReadTransaction(db);
        var online = await FirebirdItemPublication.HasColumnAsync(db, tx, "PUBLISH_ONLINE", ct);
        var kitchen = await FirebirdItemPublication.HasColumnAsync(db, tx, "PUBLISH_KITCHENHUB", ct);
        return online & kitchen;
    }

    /// <summary>
    /// Read-only snapshot transaction with no wait. All counts and metadata read in it come from
    /// one consistent point in time.
    /// </summary>
    private static FbTransaction ReadTransaction(FbConnection connection)
    {
        return connection.BeginTransaction(new FbTransactionOptions
        {
            TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait,
        });
    }

    /// <summary>
    /// Counts items and enabled flags and hashes ADJUST metadata in one snapshot. A column holding
    /// NULL or a value other than 0 or 1 throws value_incompatible. Enabled counts stay null when
    /// their column is absent.
    /// </summary>
    private static async Task<ItemPublicationCatalogSnapshot> InspectAsync(FbConnection db, CancellationToken ct)
    {
        using var tx = ReadTransaction(db);
        var online = await FirebirdItemPublication.HasColumnAsync(db, tx, "PUBLISH_ONLINE", ct);
        var kitchen = await FirebirdItemPublication.HasColumnAsync(db, tx, "PUBLISH_KITCHENHUB", ct);
        // Appends the given WHERE clause to a count of ITEMS inside the shared transaction.
        async Task<long> Count(string condition = "")
        {
            using var count = new FbCommand("SELECT COUNT(*) FROM ITEMS" + condition, db, tx);
            return Convert.ToInt64(await count.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture);
        }
        var items = await Count();
        long? enabledOnline = null;
        long? enabledKitchen = null;
        if (online)
        {
            if (await Count(" WHERE PUBLISH_ONLINE IS NULL OR PUBLISH_ONLINE NOT IN (0,1)") != 0)
            {
                throw Failure("item_publication_value_incompatible");
            }
            enabledOnline = await Count(" WHERE PUBLISH_ONLINE=1");
        }
        if (kitchen)
        {
            if (await Count(" WHERE PUBLISH_KITCHENHUB IS NULL OR PUBLISH_KITCHENHUB NOT IN (0,1)") != 0)
            {
                throw Failure("item_publication_value_incompatible");
            }
            enabledKitchen = await Count(" WHERE PUBLISH_KITCHENHUB=1");
        }
        var metadata = new List<string[]>();
        foreach (var query in AdjustMetadataQueries)
        {
            using var command = new FbCommand(query, db, tx);
            await using var reader = await command.ExecuteReaderAsync(ct);
            // Adding the query text as a marker row keeps rows from one query from being
            // indistinguishable from rows of a neighbouring query in the hashed data.
            metadata.Add([query]);
            while (await reader.ReadAsync(ct))
            {
                metadata.Add(Enumerable.Range(0, reader.FieldCount)
                    .Select(index => reader.IsDBNull(index) ? null : MetadataValue(reader.GetValue(index)))
                    .ToArray());
            }
        }
        // The hash covers the JSON of every marker row and result row in order, so any added,
        // removed or altered ADJUST metadata row changes it.
        var hash = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(metadata))).ToLowerInvariant();
        return new ItemPublicationCatalogSnapshot(items, online, kitchen, enabledOnline, enabledKitchen, hash);
    }

    /// <summary>
    /// Binary values become base64. Other values are converted invariantly with trailing spaces
    /// trimmed, so space padding does not alter the hash.
    /// </summary>
    private static string? MetadataValue(object value)
    {
        return value is byte[] bytes ? Convert.ToBase64String(bytes) : Convert.ToString(value, CultureInfo.InvariantCulture)?.TrimEnd();
    }

    /// <summary>
    /// Identifies the target by organization, store, host, port, normalized database path, user and
    /// charset. The password and mode are left out.
    /// </summary>
    private static string TargetFingerprint(string org, string store, ProtectedFirebirdConnectionProfile profile)
    {
        var material = JsonSerializer.SerializeToUtf8Bytes(new object?[]{
            org,
            store,
            profile.Host,
            profile.Port,
            NormalizeLocalPath(profile.Database),
            profile.User,
            profile.Charset,
        });
        return Convert.ToHexString(SHA256.HashData(material)).ToLowerInvariant();
    }

    /// <summary>
    /// Restores into a path that must not exist yet. NoValidity is applied only on the relaxed
    /// path, and each mode writes its own log file.
    /// </summary>
    private static async Task<ServiceResult> RestoreAsync(
        FbConnectionStringBuilder settings,
        string backupPath,
        string restoredPath,
        bool relaxed,
        string directory,
        string password,
        CancellationToken ct)
    {
        RequireNewFile(restoredPath);
        var restore = new FbRestore
        {
            ConnectionString = new FbConnectionStringBuilder(settings.ConnectionString)
            {
                Database = restoredPath,
            }.ConnectionString,
            Options = FbRestoreFlags.Create
                | (relaxed ? FbRestoreFlags.NoValidity : 0),
            Verbose = true,
        };
        restore.BackupFiles.Add(new FbBackupFile(backupPath));
        using var diagnostic = new ServiceDiagnostic(
            Path.Combine(directory, relaxed ? "restore-recovery.log" : "restore-strict.log"),
            password);
        restore.ServiceOutput += (_, output) => diagnostic.Record(output.Message);
        var result = await RunServiceAsync(restore.Execute, diagnostic, ct);
        // A reported success is turned into a failure, with a note appended to the diagnostic,
        // when the restored file is missing or empty.
        return result.Success && (!File.Exists(restoredPath) || new FileInfo(restoredPath).Length == 0)
            ? new ServiceResult(false, result.Diagnostic + "\nRestored file missing.")
            : result;
    }

    private static async Task<ServiceResult> RunServiceAsync(
        Action execute,
        ServiceDiagnostic diagnostic,
        CancellationToken ct)
    {
        // Cancellation is checked before starting and again after the service finishes, never
        // while it runs.
        ct.ThrowIfCancellationRequested();
        Exception? failure = null;
        try
        {
            // The Firebird services API has no reliable caller cancellation.
            // Always honor an adopted operation so a late gbak.exe cannot
            // outlive cancellation and continue against recovery files after
            // setup has returned “canceled” and updated proof files.
            await Task.Run(execute, CancellationToken.None);
        }
        catch (Exception error)
        {
            failure = error;
            diagnostic.RecordException(error);
        }
        diagnostic.Flush();
        ct.ThrowIfCancellationRequested();
        // Success requires both no exception from Execute and no error line in the recorded
        // output. The collected error text is returned for CanRelaxLegacyRestore.
        return new ServiceResult(failure is null && !diagnostic.ReportedError, diagnostic.Errors);
    }

    private sealed record ServiceResult(bool Success, string Diagnostic);

    /// <summary>
    /// Writes every service message, redacted, to its log file and keeps only error lines in
    /// memory. It must be disposed to release the file.
    /// </summary>
    private sealed class ServiceDiagnostic : IDisposable
    {
        private readonly FileStream file;
        private readonly StreamWriter writer;
        private readonly StringBuilder errors = new();
        private readonly string password;
        private bool errorsTruncated;

        public bool ReportedError { get; private set; }
        public string Errors => errors.ToString();

        public ServiceDiagnostic(string path, string password)
        {
            this.password = password;
            // CreateNew makes an existing log file an error, and WriteThrough sends writes
            // straight to disk.
            file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 16 * 1024, FileOptions.WriteThrough);
            writer = new StreamWriter(file, new UTF8Encoding(false), leaveOpen: true);
        }

        public void Record(string? message, bool isError = false)
        {
            var safe = Redact(message ?? "", password);
            writer.WriteLine(safe);
            if (isError || safe.TrimStart().StartsWith("gbak: ERROR", StringComparison.OrdinalIgnoreCase))
            {
                ReportedError = true;
                // Error text is capped at 128 KiB. The first line that would exceed it replaces
                // the buffer with "diagnostic_truncated", later errors are dropped, and
                // ReportedError still becomes true.
                if (!errorsTruncated && errors.Length + safe.Length <= 128 * 1024)
                {
                    errors.AppendLine(safe);
                }
                else if (!errorsTruncated)
                {
                    errorsTruncated = true;
                    errors.Clear();
                    errors.Append("diagnostic_truncated");
                }
            }
        }

        /// <summary>
        /// Writes the full redacted exception to the log, then records each message in the
        /// inner-exception chain as an error line.
        /// </summary>
        public void RecordException(Exception error)
        {
            writer.WriteLine(Redact(error.ToString(), password));
            for (var current = error; current is not null; current = current.InnerException)
            {
                Record(current.Message, true);
            }
        }

        /// <summary>
        /// Flush(true) asks the operating system to persist the log to disk, not just to its cache.
        /// </summary>
        public void Flush()
        {
            writer.Flush();
            file.Flush(true);
        }

        public void Dispose()
        {
            writer.Dispose();
            file.Dispose();
        }
    }

    /// <summary>
    /// Refuses to use a path already taken by either a file or a directory.
    /// </summary>
    private static void RequireNewFile(string path)
    {
        if (File.Exists(path) || Directory.Exists(path))
        {
            throw Failure("item_publication_recovery_destination_exists");
        }
    }

    /// <summary>
    /// CreateNew makes sure a proof file is never overwritten. The final Flush(true) pushes the
    /// JSON to disk before the next phase begins.
    /// </summary>
    private static async Task WriteProofAsync(string path, object proof, CancellationToken ct)
    {
        await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 16 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous);
        await JsonSerializer.SerializeAsync(file, proof, JsonOptions, ct);
        await file.FlushAsync(ct);
        file.Flush(true);
    }

    /// <summary>
    /// An empty password skips replacement, since Replace rejects an empty search string. Only
    /// exact, case-sensitive occurrences are redacted.
    /// </summary>
    private static string Redact(string value, string password)
    {
        return string.IsNullOrEmpty(password)
            ? value
            : value.Replace(password, "[redacted]", StringComparison.Ordinal);
    }

    /// <summary>
    /// Every failure raised through this helper carries status 409.
    /// </summary>
    private static ItemPublicationException Failure(string code)
    {
        return new ItemPublicationException(code, 409);
    }
}
