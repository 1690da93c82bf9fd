/*
 * Manages Android device enrollments in a SQLite database. An administrator approval stores a
 * data-protected native configuration with a grant that expires within minutes. The device redeems
 * that grant once by presenting a matching certificate hash, can then fetch the configuration
 * while enrolled, and an administrator can revoke it. Every public method checks the feature flag
 * and opens its own connection after verifying the schema version. Each one writes inside an
 * immediate transaction and records audit events next to the state changes. A repeated approval
 * with the same enrollment id is recognised by a SHA-256 digest of the normalised request.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public sealed class AndroidDeviceProvisioning
{
    public AndroidDeviceProvisioning(
        AndroidProvisioningOptions options,
        IDataProtectionProvider protection,
        IAndroidProvisioningSource source,
        TimeProvider clock)
    {
        _options = options;
        _source = source;
        _clock = clock;
        // Payloads can only be unprotected under this exact purpose string. If it changes, stored
        // rows fail in Unprotect with protected_configuration_unavailable.
        _protector = protection.CreateProtector("OblaRo.AndroidProvisioning.Snapshot.v1");
    }

    public async Task<AndroidEnrollmentReceipt> ApproveAsync(
        AndroidProvisioningActor actor,
        AndroidEnrollmentApproval input,
        CancellationToken ct)
    {
        EnsureEnabled();
        Authorize(actor, input.OrganizationId, input.StoreId);
        // && binds tighter than ||. The call fails when approval is not explicit, or when a
        // payment server is requested by an actor who cannot approve payments.
        if (!input.ExplicitlyApproved || input.PaymentServerId is not null && !actor.CanApprovePayments)
            throw Fail("explicit_administrator_approval_required", 403);
        Validate(input);
        await _source.ValidateScopeAsync(input.OrganizationId, input.StoreId, ct);

        // Both hashes are uppercased before the digest and the insert. This makes the same request
        // in a different hex case produce the same digest and the same stored certificate string,
        // which the conflict query and Unprotect compare exactly.
        input = input with
        {
            CertificateSha256 = input.CertificateSha256.ToUpperInvariant(),
            PelravelSha256 = input.PelravelSha256.ToUpperInvariant()
        };
        // The digest covers every field of the normalised input as serialized with Json. If any
        // field differs under a reused enrollment id, ReconcileApproval rejects it with
        // approval_identity_conflict.
        string digest = Convert.ToHexString(
            SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(input, Json)));
        // This first lookup runs without a transaction and before the source is asked for a
        // snapshot. A retried approval therefore returns its receipt without fetching
        // configuration again.
        await using (var existingDb = await OpenAsync(ct))
        {
            var existing = await ReadAsync(existingDb, null, input.EnrollmentId, ct);
            if (existing is not null)
                return ReconcileApproval(existing, digest, actor);
        }

        AndroidConfigurationSnapshot snapshot = await _source.ReadAsync(input, ct);
        // The source must echo exactly the requested scope, including a null PaymentServerId when
        // none was asked for.
        if (snapshot.OrganizationId != input.OrganizationId ||
            snapshot.StoreId != input.StoreId ||
            snapshot.StationId != input.StationId ||
            snapshot.PaymentServerId != input.PaymentServerId)
            throw Fail("source_scope_mismatch", 409);
        ValidateSnapshot(snapshot);
        DateTimeOffset now = _clock.GetUtcNow();
        // The lifetime is clamped to 1 to 15 minutes. For example, a setting of 60 yields now+15
        // min and a setting of 0 yields now+1 min.
        DateTimeOffset expiry = now.AddMinutes(
            Math.Clamp(_options.GrantLifetimeMinutes, 1, 15));
        var native = new AndroidNativeConfiguration(
            1,
            input.EnrollmentId, input.DeviceId, input.CertificateSha256,
            input.PelravelSourceMode, input.PelravelSha256, now, snapshot, false, false);
        // The configuration is serialized and protected before the write transaction begins.
        string protectedPayload = _protector.Protect(
            JsonSerializer.Serialize(native, Json));

        await using var db = await OpenAsync(ct);
        // deferred: false starts an immediate transaction, taking the write lock up front so the
        // re-read, conflict checks and insert cannot interleave with another writer.
        await using var tx = db.BeginTransaction(deferred: false);
        // This is re-read under the lock because another approval may have inserted the same
        // enrollment id since the first lookup.
        var current = await ReadAsync(db, tx, input.EnrollmentId, ct);
        if (current is not null)
            return ReconcileApproval(current, digest, actor);
        // This counts rows in any state that use this device or certificate under a different
        // organization or store. One such row is enough to refuse the approval.
        await using (var conflicts = Command(db, tx,
            "SELECT COUNT(*) FROM android_enrollments WHERE (device_id=$device OR certificate_sha256=$cert) " +
            "AND (organization_id<>$org OR store_id<>$store)",
            ("$device", input.DeviceId.ToString()), ("$cert", input.CertificateSha256),
            ("$org", input.OrganizationId.ToString()), ("$store", input.StoreId.ToString())))
        {
            object? value = await conflicts.ExecuteScalarAsync(ct);
            if (Convert.ToInt64(value) != 0)
                throw Fail("device_scope_conflict", 409);
        }
        // Expire lapsed approved grants before inserting, so an abandoned
        // enrollment cannot strand a device.
        await using (var conflicts = Command(db, tx,
            "SELECT enrollment_id FROM android_enrollments WHERE state='approved' AND expires_ms<=$now",
            ("$now", now.ToUnixTimeMilliseconds())))
        {
            // The ids are collected and the reader is disposed before any update runs on the same
            // connection.
            var ids = new List<string>();
            using (SqliteDataReader reader = await conflicts.ExecuteReaderAsync(ct))
                while (await reader.ReadAsync(ct)) ids.Add(reader.GetString(0));
            foreach (string id in ids)
            {
                await ExecuteAsync(db, tx,
                    "UPDATE android_enrollments SET state='expired' WHERE enrollment_id=$id",
                    ct, ("$id", id));
                // Expiries found during approval are audited with "system" as the actor.
                await AuditAsync(db, tx, id, "system", "grant_expired", now, ct);
            }
        }
        try
        {
            await ExecuteAsync(db, tx,
                "INSERT INTO android_enrollments(enrollment_id,device_id,organization_id,store_id,station_id,certificate_sha256,\n" +
                "    request_sha256,state,expires_ms,approved_by,protected_payload)\n" +
                "VALUES($id,$device,$org,$store,$station,$cert,$digest,'approved',$expires,$actor,$payload)",
                ct, ("$id", input.EnrollmentId.ToString()),
                ("$device", input.DeviceId.ToString()), ("$org", input.OrganizationId.ToString()),
                ("$store", input.StoreId.ToString()), ("$station", input.StationId),
                ("$cert", input.CertificateSha256), ("$digest", digest),
                ("$expires", expiry.ToUnixTimeMilliseconds()), ("$actor", actor.Id),
                ("$payload", protectedPayload));
        }
        catch (SqliteException exception) when (exception.SqliteErrorCode == 19)
        {
            // SQLite result code 19 is a constraint violation on the insert. It is reported as the
            // device or station already being assigned.
            throw Fail("device_or_station_already_assigned", 409);
        }
        await AuditAsync(db, tx, input.EnrollmentId.ToString(), actor.Id,
            "administrator_approved", now, ct);
        // Commit comes after the audit row. Any exception before this point disposes the
        // transaction uncommitted, which rolls back the expiries, the insert and the audit
        // together.
        tx.Commit();
        return new AndroidEnrollmentReceipt(
            input.EnrollmentId, input.DeviceId, "approved", expiry);
    }

    public async Task<AndroidNativeConfiguration> RedeemAsync(
        Guid id, string certificateSha256, CancellationToken ct)
    {
        EnsureEnabled();
        await using var db = await OpenAsync(ct);
        await using var tx = db.BeginTransaction(deferred: false);
        // row may be null here. RequireDeviceAsync rejects a null row, so the row! dereferences
        // below only run on an existing row.
        Row? row = await ReadAsync(db, tx, id, ct);
        DateTimeOffset now = _clock.GetUtcNow();
        await RequireDeviceAsync(db, tx, row, id, certificateSha256, now, ct);
        await _source.ValidateScopeAsync(Guid.Parse(row!.Org), Guid.Parse(row.Store), ct);
        // A lapsed approval is marked expired and committed before the throw, so the state change
        // and its audit persist even though the call fails with 410.
        if (row.State == "approved" && row.ExpiresMs <= now.ToUnixTimeMilliseconds())
        {
            await ExecuteAsync(db, tx,
                "UPDATE android_enrollments SET state='expired' WHERE enrollment_id=$id",
                ct, ("$id", id.ToString()));
            await AuditAsync(db, tx, id.ToString(), "device", "grant_expired", now, ct);
            tx.Commit();
            throw Fail("enrollment_expired", 410);
        }
        // Revoked and expired rows were already refused by RequireDeviceAsync. This refuses any
        // other state.
        if (row.State is not ("approved" or "enrolled"))
            throw Fail("device_not_authorized", 403);
        // Decryption happens before the state update. A corrupt payload throws 503 and the
        // transaction rolls back, so the row stays approved.
        AndroidNativeConfiguration native = Unprotect(row);
        // Only the first redemption writes and commits. An already enrolled device gets the
        // configuration back without any write.
        if (row.State == "approved")
        {
            // The state guard in the WHERE clause keeps the update from touching a row that is no
            // longer approved.
            await ExecuteAsync(db, tx,
                "UPDATE android_enrollments SET state='enrolled' WHERE enrollment_id=$id AND state='approved'",
                ct, ("$id", id.ToString()));
            await AuditAsync(db, tx, id.ToString(), "device", "enrollment_confirmed", now, ct);
            tx.Commit();
        }
        return native;
    }

    public async Task<AndroidNativeConfiguration> ConfigurationAsync(
        Guid id, string certificateSha256, CancellationToken ct)
    {
        EnsureEnabled();
        await using var db = await OpenAsync(ct);
        await using var tx = db.BeginTransaction(deferred: false);
        var row = await ReadAsync(db, tx, id, ct);
        await RequireDeviceAsync(db, tx, row, id, certificateSha256, _clock.GetUtcNow(), ct);
        await _source.ValidateScopeAsync(Guid.Parse(row!.Org), Guid.Parse(row.Store), ct);
        // An approved but not yet redeemed device is refused here. It must call RedeemAsync first.
        if (row.State != "enrolled")
            throw Fail("device_not_enrolled", 403);
        return Unprotect(row);
    }

    public async Task RevokeAsync(AndroidProvisioningActor actor, Guid deviceId,
        AndroidDeviceRevoke input, CancellationToken ct)
    {
        EnsureEnabled();
        Authorize(actor, input.OrganizationId, input.StoreId);
        if (!input.ExplicitlyApproved)
            throw Fail("explicit_administrator_approval_required", 403);
        await _source.ValidateScopeAsync(input.OrganizationId, input.StoreId, ct);
        await using var db = await OpenAsync(ct);
        await using var tx = db.BeginTransaction(deferred: false);
        // Only approved or enrolled rows for this device inside the actor's own organization and
        // store are revoked. If none match, the commit changes nothing.
        var ids = new List<string>();
        await using (var command = Command(db, tx,
            "SELECT enrollment_id FROM android_enrollments WHERE device_id=$device AND organization_id=$org " +
            "AND store_id=$store AND state IN ('approved','enrolled')",
            ("$device", deviceId.ToString()), ("$org", input.OrganizationId.ToString()),
            ("$store", input.StoreId.ToString())))
        using (SqliteDataReader reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct)) ids.Add(reader.GetString(0));
        foreach (string id in ids)
        {
            await ExecuteAsync(db, tx,
                "UPDATE android_enrollments SET state='revoked' WHERE enrollment_id=$id",
                ct, ("$id", id));
            await AuditAsync(db, tx, id, actor.Id, "administrator_revoked", _clock.GetUtcNow(), ct);
        }
        tx.Commit();
    }

    private AndroidEnrollmentReceipt ReconcileApproval(
        Row row, string digest, AndroidProvisioningActor actor)
    {
        // The row is compared with the actor's scope. Authorize has already required the input
        // scope to equal it.
        if (row.Org != actor.OrganizationId.ToString() || row.Store != actor.StoreId.ToString() ||
            row.Digest != digest)
            throw Fail("approval_identity_conflict", 409);
        // An enrolled row returns a receipt carrying state "enrolled". A lapsed approved row
        // yields 410 here without being marked expired.
        if (row.State is "revoked" or "expired" ||
            row.State == "approved" && row.ExpiresMs <= _clock.GetUtcNow().ToUnixTimeMilliseconds())
            throw Fail("enrollment_not_active", 410);
        return new AndroidEnrollmentReceipt(Guid.Parse(row.Id), Guid.Parse(row.Device),
            row.State, DateTimeOffset.FromUnixTimeMilliseconds(row.ExpiresMs));
    }

    private async Task RequireDeviceAsync(SqliteConnection db, SqliteTransaction tx,
        Row? row, Guid id, string certificate, DateTimeOffset now, CancellationToken ct)
    {
        // IsHash runs first, so FromHexString is only called on a well-formed 64-hex value.
        // Comparing decoded bytes in fixed time makes hex case irrelevant.
        if (row is null || !IsHash(certificate) ||
            !CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(row.Certificate), Convert.FromHexString(certificate)) ||
            row.State is "revoked" or "expired")
        {
            // Denials are audited even for an unknown enrollment id. The commit makes that audit
            // row persist before the exception is thrown.
            await AuditAsync(db, tx, id.ToString(), "device", "device_access_denied", now, ct);
            tx.Commit();
            throw Fail("device_not_authorized", 403);
        }
    }

    private AndroidNativeConfiguration Unprotect(Row row)
    {
        try
        {
            var native = JsonSerializer.Deserialize<AndroidNativeConfiguration>(
                _protector.Unprotect(row.Payload), Json);
            // The decrypted configuration must match the row's own identity, scope, station and
            // certificate columns. Any mismatch is reported as 503 rather than returned.
            if (native is null || native.EnrollmentId.ToString() != row.Id ||
                native.DeviceId.ToString() != row.Device ||
                native.Configuration.OrganizationId.ToString() != row.Org ||
                native.Configuration.StoreId.ToString() != row.Store ||
                native.Configuration.StationId != row.Station ||
                native.CertificateSha256 != row.Certificate)
                throw Fail("protected_configuration_invalid", 503);
            return native;
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException)
        {
            throw Fail("protected_configuration_unavailable", 503);
        }
    }

    private void EnsureEnabled()
    {
        // A disabled feature reports 404.
        if (!_options.Enabled)
            throw Fail("android_provisioning_disabled", 404);
    }

    private static void Authorize(
        AndroidProvisioningActor actor, Guid org, Guid store)
    {
        // The actor must have an id and exactly match a non-empty organization and store.
        if (string.IsNullOrWhiteSpace(actor.Id) ||
            org == Guid.Empty || store == Guid.Empty ||
            actor.OrganizationId != org || actor.StoreId != store)
            throw Fail("administrator_scope_denied", 403);
    }

    private static void Validate(AndroidEnrollmentApproval value)
    {
        // PaymentServerId is <= 0 does not match null, so an absent payment server passes. The
        // source mode must be one of the two listed strings.
        if (value.EnrollmentId == Guid.Empty || value.DeviceId == Guid.Empty ||
            value.StationId <= 0 || value.PaymentServerId is <= 0 ||
            !IsHash(value.CertificateSha256) || !IsHash(value.PelravelSha256) ||
            value.PelravelSourceMode is not "import_existing_pelravel" and not "generate_new_android_pelravel")
            throw Fail("invalid_enrollment_request", 400);
    }

    private static void ValidateSnapshot(AndroidConfigurationSnapshot value)
    {
        if (value.MainDatabase is null || value.SalesDatabase is null)
            throw Fail("native_configuration_incomplete", 409);
        // LogServer is optional: OfType drops it when null, while the main and sales databases
        // were required just above.
        foreach (AndroidDatabaseDestination destination in new[]
            { value.MainDatabase, value.SalesDatabase, value.LogServer }
            .OfType<AndroidDatabaseDestination>())
        {
            // 253 is the longest DNS host name. Ports outside 1 to 65535 and control characters in
            // the host or database name are rejected.
            if (string.IsNullOrWhiteSpace(destination.Host) || destination.Host.Length > 253 ||
                destination.Host.Any(char.IsControl) || destination.Port is < 1 or > 65535 ||
                string.IsNullOrWhiteSpace(destination.Database) || destination.Database.Length > 1024 ||
                destination.Database.Any(char.IsControl))
                throw Fail("invalid_destination", 409);
        }
        // A CodePay app id is required, up to 128 characters, only when a payment server is
        // present. The next check forbids one when it is absent.
        if (!IsHash(value.ServerPelravelSha256) ||
            value.PaymentServerId.HasValue && (string.IsNullOrWhiteSpace(value.CodePayAppId) ||
                value.CodePayAppId.Length > 128 || value.CodePayAppId.Any(char.IsControl)))
            throw Fail("native_configuration_incomplete", 409);
        if (!value.PaymentServerId.HasValue && value.CodePayAppId is not null)
            throw Fail("unrequested_payment_configuration", 409);
    }

    /// <summary>
    /// This is true only for exactly 64 hex digits in either case. For example, a 63-character
    /// value or one containing "g" is false, and null is false.
    /// </summary>
    internal static bool IsHash(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);
    internal static AndroidProvisioningException Fail(string code, int status) => new(code, status);

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct)
    {
        // The file must already exist at a fully qualified path, since ReadWrite mode does not
        // create it. A file named product-edge.db is refused.
        if (!Path.IsPathFullyQualified(_options.DatabasePath) || !File.Exists(_options.DatabasePath) ||
            string.Equals(Path.GetFileName(_options.DatabasePath), "product-edge.db", StringComparison.OrdinalIgnoreCase))
            throw Fail("android_schema_not_installed", 503);
        // With pooling off, each call gets its own connection. DefaultTimeout sets the command
        // timeout to 3 seconds.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = _options.DatabasePath,
            Mode = SqliteOpenMode.ReadWrite,
            Pooling = false,
            DefaultTimeout = 3
        };
        var db = new SqliteConnection(builder.ToString());
        try
        {
            await db.OpenAsync(ct);
            await using (var version = Command(db, null,
                "SELECT version FROM android_provisioning_schema WHERE id=1"))
            {
                object? value = await version.ExecuteScalarAsync(ct);
                // A null version converts to 0, so a missing id=1 row is treated the same as a
                // wrong version.
                if (Convert.ToInt32(value) != 1)
                    throw Fail("android_schema_not_installed", 503);
                // The synchronous setting applies only to this connection, so it is set every time
                // a connection is opened.
                await using var durability = Command(db, null, "PRAGMA synchronous=FULL;");
                await durability.ExecuteNonQueryAsync(ct);
                return db;
            }
        }
        catch
        {
            // On any failure the connection is disposed before rethrowing, so callers only ever
            // receive a verified, open connection.
            await db.DisposeAsync();
            throw;
        }
    }

    private static async Task<Row?> ReadAsync(
        SqliteConnection db, SqliteTransaction? tx, Guid id, CancellationToken ct)
    {
        await using var command = Command(db, tx,
            "SELECT enrollment_id,device_id,organization_id,store_id,station_id,certificate_sha256," +
            "request_sha256,state,expires_ms,protected_payload FROM android_enrollments WHERE enrollment_id=$id",
            ("$id", id.ToString()));
        using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
        // At most one row is read, and the column order in the SELECT maps positionally onto the
        // Row fields.
        return await reader.ReadAsync(ct)
            ? new Row(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
                reader.GetInt32(4), reader.GetString(5), reader.GetString(6), reader.GetString(7),
                reader.GetInt64(8), reader.GetString(9))
            : null;
    }

    /// <summary>
    /// The enrollment id is stored as operation_id, and the component is always
    /// 'AndroidProvisioning'.
    /// </summary>
    private static Task AuditAsync(SqliteConnection db, SqliteTransaction tx, string id,
        string actor, string outcome, DateTimeOffset now, CancellationToken ct) =>
        ExecuteAsync(db, tx,
            "INSERT INTO android_provisioning_events(operation_id,actor_id,component,outcome,occurred_ms) " +
            "VALUES($id,$actor,'AndroidProvisioning',$outcome,$now)", ct,
            ("$id", id), ("$actor", actor), ("$outcome", outcome), ("$now", now.ToUnixTimeMilliseconds()));

    private static SqliteCommand Command(
        SqliteConnection db, SqliteTransaction? tx, string sql,
        params (string Name, object? Value)[] parameters)
    {
        var command = db.CreateCommand();
        // tx is null only for reads made outside a transaction. Microsoft.Data.Sqlite requires
        // commands to carry the active transaction when one is open on the connection.
        command.Transaction = tx;
        command.CommandText = sql;
        foreach ((string name, object? value) in parameters)
            command.Parameters.AddWithValue(name, value);
        return command;
    }

    private static async Task ExecuteAsync(SqliteConnection db, SqliteTransaction tx,
        string sql, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        await using var command = Command(db, tx, sql, parameters);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Web defaults use camelCase names. The approval digest depends on these settings, so changing
    /// them changes the digests of retried approvals.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Each field mirrors one android_enrollments column. Ids, scope and timestamps are kept as the
    /// stored strings and Unix milliseconds.
    /// </summary>
    private sealed record Row(string Id, string Device, string Org, string Store, int Station,
        string Certificate, string Digest, string State, long ExpiresMs, string Payload);

    private AndroidProvisioningOptions _options;
    private IAndroidProvisioningSource _source;
    private TimeProvider _clock;
    private readonly IDataProtector _protector;
}
