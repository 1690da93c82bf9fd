/*
 * Adds any missing NMI columns to the single-row SETUP table of a local Firebird database, but
 * only after a backup, a restore into a rehearsal copy and a successful trial change on that copy.
 * PrepareAsync drives the phases in order: inspect, backup, restore, rehearse, recheck-live and
 * apply-live. It records each phase name so that a failure can be logged against it. InspectAsync
 * builds a hashed snapshot of every SETUP column's definition and value. RequirePreserved compares
 * two such snapshots, and ApplyAsync runs the ALTER statements. Evidence files go into a
 * per-operation directory whose access list is restricted before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Data;
using System.Data.Common;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using OblaRo.ProductEdge;
using Microsoft.Extensions.Options;
namespace OblaRo.ProductEdge;
public sealed class NmiSchemaPreparation
{
    private readonly FirebirdConnectionProfileStore _profiles;
    private readonly IOptions<EdgeOptions> _options;
    private readonly EdgeDatabase _database;
    /// <summary>
    /// Allows one preparation at a time per instance. The wait happens before the try, so a
    /// cancelled wait never reaches the finally that releases the semaphore.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    public NmiSchemaPreparation(FirebirdConnectionProfileStore profiles,
        IOptions<EdgeOptions> options, EdgeDatabase database)
    {
        _profiles = profiles; _options = options; _database = database;
    }
    public async Task<NmiSchemaResult> PrepareAsync(string org, string store,
        CancellationToken ct, string? backupRoot = null)
    {
        await gate.WaitAsync(ct);
        var operation = Guid.NewGuid().ToString("D");
        // The catch block reports phase and directory. Directory stays empty until the evidence
        // directory is chosen, so early failures are logged with no evidence path.
        var phase = "inspect"; var directory = "";
        try
        {
            var profile = await _profiles.RequireAsync(org, store, ct);
            var settings = FirebirdNmiSettings.Connection(profile, 30);
            await using var c = await Connect(settings, ct);
            var initial = await InspectAsync(c, ct);
            // Nothing is missing, so the method returns without taking a backup or creating a
            // directory.
            if (initial.Missing.Length == 0)
                return new(true, operation, Array.Empty<string>());
            // The method continues only on Windows, when every address the host resolves to is
            // loopback, and when the database path is rooted and exists on this machine. The
            // backup and ACL steps below need direct file access.
            if (!OperatingSystem.IsWindows() || (await Dns.GetHostAddressesAsync(profile.Host, ct))
                .Any(a => !IPAddress.IsLoopback(a)) || !Path.IsPathRooted(profile.Database) || !File.Exists(profile.Database))
                throw new InvalidOperationException(
                    "Prepare NMI on the Windows computer that hosts the Firebird database.");
            // Asks the server which file it actually has open. Preparation stops unless that file
            // matches the profile path, compared as full paths without regard to case.
            await using (var ownership = new FbCommand(
                "SELECT MON$DATABASE_NAME FROM MON$DATABASE", c))
            {
                var owner = Convert.ToString(await ownership.ExecuteScalarAsync(ct)) ?? "";
                if (!Path.GetFullPath(owner).Equals(
                    Path.GetFullPath(profile.Database), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "The Firebird database target could not be confirmed.");
            }
            var bases = Path.GetFullPath(backupRoot
                ?? Path.Combine(_options.Value.DataDirectory, "backups", "nmi-setup"));
            // Every existing directory from the backup base up to its root must not be a reparse
            // point.
            RejectLinks(bases);
            var source = new FileInfo(profile.Database);
            var drive = new DriveInfo(Path.GetPathRoot(bases)!);
            // Requires three times the database size plus 512 MiB. For a 2 GiB database that is 6
            // GiB plus 512 MiB, so 6.5 GiB must be free on the backup drive.
            if (drive.AvailableFreeSpace < source.Length * 3L + 512L * 1024 * 1024)
                throw new InvalidOperationException(
                    "Not enough free space for a verified NMI backup and rehearsal.");
            // The operation GUID makes the directory unique. ProtectDirectory refuses it if it
            // already exists.
            directory = Path.Combine(bases, operation);
            ProtectDirectory(directory);
            // The lock file is created exclusively and held open with no sharing until the method
            // exits.
            using var operationLock = new FileStream(
                Path.Combine(directory, "operation.lock"),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            await Log("started", new
            {
                operationId = operation, phase,
                before = initial,
                database = Hash(Path.GetFullPath(profile.Database)),
                at = DateTimeOffset.UtcNow
            });
            var backup = Path.Combine(directory, "catalog-before.fbk");
            var rehearsal = Path.Combine(directory, "catalog-rehearsal.fdb");
            phase = "backup";
            // The backup skips garbage collection and database triggers. Verbose output feeds
            // RunPair's error detection and log.
            var service = new FbBackup { ConnectionString = settings.ConnectionString,
                Options = FbBackupFlags.NoGarbageCollect | FbBackupFlags.NoDatabaseTriggers, Verbose = true };
            service.BackupFiles.Add(new FbBackupFile(backup, null));
            await RunPair(service.Execute, h => service.ServiceOutput += (_, e) => h(e.Message), "backup");
            // A missing or zero-length backup file stops the run before any restore or schema
            // change.
            if (!File.Exists(backup) || new FileInfo(backup).Length == 0)
                throw new InvalidOperationException("NMI backup was not confirmed.");
            phase = "restore";
            // The restore targets the rehearsal path inside the evidence directory through the
            // same server settings, creating a new database there.
            var restore = new FbRestore { ConnectionString = new FbConnectionStringBuilder(
                settings.ConnectionString) { Database = rehearsal }.ConnectionString,
                Options = FbRestoreFlags.Create, Verbose = true };
            restore.BackupFiles.Add(new FbBackupFile(backup, null));
            await RunPair(restore.Execute, h => restore.ServiceOutput += (_, e) => h(e.Message), "restore");
            phase = "rehearse";
            await using (var rehearsed = await Connect(new FbConnectionStringBuilder(
                settings.ConnectionString) { Database = rehearsal }, ct))
            {
                // The restored copy must carry the same column definitions and values as the live
                // snapshot taken at the start. The change is then tried on the copy and checked
                // again.
                var before = await InspectAsync(rehearsed, ct);
                RequirePreserved(initial, before);
                await ApplyAsync(rehearsed, verifiedBackup: true, ct);
                var after = await InspectAsync(rehearsed, ct);
                RequirePreserved(before, after);
                if (after.Missing.Length != 0) throw new InvalidOperationException(
                    "NMI schema rehearsal was not confirmed.");
            }
            // The backup is reopened read-only to record its SHA-256 and size as proof of the
            // exact file that was rehearsed against.
            using var backupProof = new FileStream(
                backup, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(backupProof, ct));
            await Log("verified-backup", new {
                operationId = operation, hash,
                size = backupProof.Length,
                rehearsal,
                before = initial, at = DateTimeOffset.UtcNow
            });
            phase = "recheck-live";
            // The profile is read again and compared with the one used at the start. The live
            // schema is re-inspected because backup and rehearsal take time, and SETUP may have
            // changed meanwhile.
            var current = await _profiles.RequireAsync(org, store, ct);
            if (current != profile) throw new InvalidOperationException(
                "The Firebird profile changed during NMI preparation.");
            var live = await InspectAsync(c, ct);
            RequirePreserved(initial, live);
            phase = "apply-live";
            // Only the live connection opened at the start is altered, after every earlier check
            // has passed.
            await ApplyAsync(c, verifiedBackup: true, ct);
            var final = await InspectAsync(c, ct);
            // The final check compares against the initial snapshot, so added columns are allowed
            // but any changed existing value or definition fails.
            RequirePreserved(initial, final);
            if (final.Missing.Length != 0)
                throw new InvalidOperationException(
                    "NMI schema activation needs inspection by its original operation.");
            await Log("completed", new
            {
                operationId = operation, before = initial,
                after = final, initial.Missing, at = DateTimeOffset.UtcNow
            });
            await _database.WriteLogAsync("Information", "NmiSetupSchema",
                "Backed-up NMI schema preparation confirmed. Added: "
                    + string.Join(",", initial.Missing) + $"; evidence={directory}", operation);
            return new(true, operation, initial.Missing);

            // Each evidence file is created with CreateNew, so a name can be written only once per
            // operation. Flush(true) asks the OS to write the data through to disk.
            async Task Log(string name, object value)
            {
                await using var file = new FileStream(Path.Combine(directory, name + ".json"),
                    FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await JsonSerializer.SerializeAsync(file, value, cancellationToken: ct);
                await file.FlushAsync(ct);
                file.Flush(true);
            }

            // Runs a backup or restore service call and writes its output to a log file. Any
            // message containing "ERROR" in any case marks the run as failed. The password is
            // masked in every logged line.
            async Task RunPair(Action execute, Action<Action<string>> subscribe, string name)
            {
                var error = false;
                using var log = new StreamWriter(new FileStream(
                    Path.Combine(directory, name + ".log"), FileMode.CreateNew));
                subscribe(message =>
                {
                    if (message.Contains("ERROR", StringComparison.OrdinalIgnoreCase)) error = true;
                    log.WriteLine(message.Replace(profile.Password, "[protected]", StringComparison.Ordinal));
                });
                // The service call runs to completion with no token, so it is never stopped
                // halfway. Cancellation is checked only after it returns.
                await Task.Run(execute, CancellationToken.None);
                log.Flush();
                ct.ThrowIfCancellationRequested();
                if (error) throw new InvalidOperationException(
                    "NMI backup/restore reported an error. Live schema was not modified.");
            }
        }
        catch (Exception ex)
        {
            await _database.WriteLogAsync("Error", "NmiSetupSchema",
                "NMI schema preparation unconfirmed; phase=" + phase
                + "; error=" + ex.GetType().Name + "; evidence=" + directory, operation);
            throw new InvalidOperationException(
                "NMI schema preparation is not confirmed (" + phase
                + "). Review System Log and retained backup evidence.");
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// The flag is only a guard that makes callers state a verified backup exists. Missing columns
    /// are recomputed here, so a second call adds nothing.
    /// </summary>
    internal static async Task ApplyAsync(FbConnection c, bool verifiedBackup, CancellationToken ct)
    {
        if (!verifiedBackup)
            throw new InvalidOperationException(
                "A verified backup and restored-copy rehearsal are required.");
        var before = await InspectAsync(c, ct);
        if (before.Missing.Length == 0) return;
        // All ALTER statements share one write transaction and are committed together. With
        // NoWait, a lock conflict fails at once instead of blocking.
        await using var tx = await c.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior =
            FbTransactionBehavior.Write | FbTransactionBehavior.NoWait
            | FbTransactionBehavior.Concurrency }, ct);
        foreach (var missing in before.Missing)
        {
            // Columns and Definitions are read as parallel arrays, so the definition for a column
            // sits at the same index as its name.
            var i = Array.IndexOf(FirebirdNmiSettings.Columns, missing);
            await using var ddl = new FbCommand("ALTER TABLE SETUP ADD " + missing + " "
                + FirebirdNmiSettings.Definitions[i], c, tx);
            await ddl.ExecuteNonQueryAsync(ct);
        }
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Reads column metadata and the single SETUP row inside one read-only concurrency transaction,
    /// so both come from the same point in time.
    /// </summary>
    internal static async Task<NmiSchemaSnapshot> InspectAsync(FbConnection c, CancellationToken ct)
    {
        await using var tx = await c.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior =
            FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait }, ct);
        var columns = new List<NmiColumnSnapshot>();
        var metadata = new List<(string Name, string Hash)>();
        await using (var cmd = new FbCommand(
            "SELECT TRIM(r.RDB$FIELD_NAME),f.RDB$FIELD_TYPE,f.RDB$FIELD_SUB_TYPE,"
            + "f.RDB$CHARACTER_LENGTH,f.RDB$FIELD_SCALE,COALESCE(r.RDB$NULL_FLAG,"
            + "f.RDB$NULL_FLAG,0),COALESCE(r.RDB$DEFAULT_SOURCE,f.RDB$DEFAULT_SOURCE) "
            + "FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f "
            + "ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE WHERE r.RDB$RELATION_NAME='SETUP' "
            + "ORDER BY r.RDB$FIELD_POSITION", c, tx))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            while (await r.ReadAsync(ct))
            {
                var name = r.GetString(0);
                // Shape holds six values: field type, subtype, character length, scale, null flag
                // and default source, each as invariant text with "" for NULL.
                var shape = Enumerable.Range(1, 6).Select(k =>
                    r.IsDBNull(k) ? "" : Convert.ToString(r.GetValue(k), CultureInfo.InvariantCulture)
                ).ToArray();
                var i = Array.IndexOf(FirebirdNmiSettings.Columns, name);
                if (i >= 0)
                {
                    // Known NMI columns at indexes 2 and 3 need type code 261 with subtype 1. The
                    // others need type code 37, not-null flag 1, and length 10 for index 0, 120
                    // for index 1 and 36 for the rest.
                    var binary = i is 2 or 3;
                    int length = i switch { 0 => 10, 1 => 120, _ => 36 };
                    if (binary ? shape[0] != "261" || shape[1] != "1"
                        : shape[0] != "37" || shape[2] != length.ToString(CultureInfo.InvariantCulture)
                        || shape[4] != "1")
                        throw new InvalidOperationException(
                            "An existing NMI column has an incompatible definition: " + name);
                }
                // Every SETUP column is recorded, not only NMI ones, so RequirePreserved also
                // notices changes to unrelated columns.
                metadata.Add((name, Hash(JsonSerializer.Serialize(shape))));
            }
        }
        // The ID column is used as a marker that the SETUP table exists.
        if (!metadata.Any(x => x.Name == "ID")) throw new InvalidOperationException(
            "SETUP table is unavailable.");
        await using (var cmd = new FbCommand("SELECT * FROM SETUP ORDER BY ID", c, tx))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            if (!await r.ReadAsync(ct)) throw new InvalidOperationException(
                "Save the single SETUP record first.");
            foreach (var item in metadata)
            {
                var value = r.GetValue(r.GetOrdinal(item.Name));
                // Values become text before hashing: NULL becomes a literal marker, byte arrays
                // become hex, and everything else uses invariant culture. The snapshot therefore
                // never holds raw values.
                var text = value is DBNull ? "NULL" : value is byte[] b
                    ? Convert.ToHexString(b) : Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                columns.Add(new(item.Name, item.Hash, Hash(text)));
            }
            // A second row fails the check, so SetupRows below can only be 1.
            if (await r.ReadAsync(ct)) throw new InvalidOperationException(
                "SETUP must contain exactly one record.");
        }
        await tx.CommitAsync(ct);
        // Missing lists the expected NMI columns in their defined order that were not found in the
        // metadata.
        return new(columns.ToArray(), FirebirdNmiSettings.Columns.Where(
            x => metadata.All(m => m.Name != x)).ToArray(), 1);
    }
    /// <summary>
    /// Each column snapshot in before must appear unchanged in after. Extra columns in after are
    /// ignored, which is how newly added NMI columns pass.
    /// </summary>
    internal static void RequirePreserved(NmiSchemaSnapshot before, NmiSchemaSnapshot after)
    {
        if (before.SetupRows != after.SetupRows || before.Columns.Any(column =>
            !after.Columns.Contains(column)))
            throw new InvalidOperationException(
                "Existing SETUP values or metadata changed during preparation.");
    }
    private static string Hash(string value) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// If opening fails, the connection is disposed before the exception is rethrown, so callers
    /// receive only open connections.
    /// </summary>
    private static async Task<FbConnection> Connect(FbConnectionStringBuilder settings,
        CancellationToken ct)
    {
        var c = new FbConnection(settings.ConnectionString);
        try { await c.OpenAsync(ct); return c; }
        catch { await c.DisposeAsync(); throw; }
    }
    private static void RejectLinks(string path)
    {
        // Directories that do not exist yet are skipped. Each parent that does exist must not be a
        // reparse point, all the way up to the root.
        for (var dir = new DirectoryInfo(path); dir != null; dir = dir.Parent)
            if (dir.Exists && dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidOperationException(
                    "NMI backup paths cannot traverse links.");
    }
    [SupportedOSPlatform("windows")]
    private static void ProtectDirectory(string path)
    {
        if (Directory.Exists(path) || File.Exists(path))
            throw new InvalidOperationException(
                "NMI backup evidence will not be overwritten.");
        Directory.CreateDirectory(path);
        var acl = new DirectorySecurity();
        // Turns off inherited rules without copying them. Only the rules added below then apply.
        acl.SetAccessRuleProtection(true, false);
        // Grants full control, inherited by subfolders and files, to the current user, LocalSystem
        // and the local Administrators group.
        foreach (var sid in new[] { WindowsIdentity.GetCurrent().User!,
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null) })
            acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(path).SetAccessControl(acl);
    }
}
