/*
 * Keeps a local SQLite copy of synced records and the login credentials for store employees and
 * local administrators. UpsertRemoteRecordAsync applies one remote change inside the caller's
 * transaction. A store change also rewrites edge_state settings, and an employee change whose
 * access fields differ deletes that employee's local sessions. The read methods each open their
 * own connection and return JSON text, a small view or a flag. Credential writes check their input
 * first, then store salted hashes. The password reset and the administrator refresh also delete
 * matching sessions in the same transaction. Setting an initial password relies on
 * RequiresInitialPasswordAsync finding exactly one row with a null hash and salt, and the update
 * then reuses that same filter.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// Every command here joins the caller's transaction, so a rollback undoes the record, settings
    /// and session changes together. The old payload is read before the upsert because the upsert
    /// overwrites it, and the employee comparison further down needs both versions.
    /// </summary>
    private static async Task UpsertRemoteRecordAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        RemoteChange change,
        SystemNodeConfiguration node,
        CancellationToken cancellationToken)
    {
        var previous = connection.CreateCommand();
        previous.Transaction = transaction;
        previous.CommandText = "SELECT payload_json FROM local_records WHERE entity=$entity AND record_id=$record;";
        previous.Parameters.AddWithValue("$entity", change.Entity);
        previous.Parameters.AddWithValue("$record", change.RecordId);
        // This is null when the record is new, because ExecuteScalar finds no row. The cast also
        // gives null for a stored SQL NULL.
        var previousPayload = await previous.ExecuteScalarAsync(cancellationToken) as string;

        var upsert = connection.CreateCommand();
        upsert.Transaction = transaction;
        upsert.CommandText = """
INSERT INTO local_records(entity,record_id,store_id,payload_json,updated_utc)
VALUES($entity,$record,$store,$payload,$updated)
ON CONFLICT(entity,record_id) DO UPDATE SET
  store_id=$store,payload_json=$payload,updated_utc=$updated;
""";
        upsert.Parameters.AddWithValue("$entity", change.Entity);
        upsert.Parameters.AddWithValue("$record", change.RecordId);
        upsert.Parameters.AddWithValue("$store", change.StoreId);
        upsert.Parameters.AddWithValue("$payload", change.PayloadJson);
        // This writes fixed-width UTC round-trip text, so the ORDER BY updated_utc clauses in the
        // readers sort by time when they compare these strings.
        upsert.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        await upsert.ExecuteNonQueryAsync(cancellationToken);
        // A stores payload must be a JSON object with name and code properties. GetProperty throws
        // when either is missing, and Parse throws on bad JSON. That exception reaches the caller
        // while the transaction is still open.
        if (change.Entity == "stores")
        {
            using var document = JsonDocument.Parse(change.PayloadJson);
            var root = document.RootElement;
            // Four edge_state keys are written on each store change. The organization id comes
            // from the node configuration and the store id from the change itself. A null
            // organization, name or code is stored as an empty string.
            foreach (var item in new[]
            {
                ("system_organization_id", node.OrganizationId ?? ""),
                ("system_store_id", change.StoreId),
                ("system_store_name", root.GetProperty("name").GetString() ?? ""),
                ("system_store_code", root.GetProperty("code").GetString() ?? "")
            })
            {
                var setting = connection.CreateCommand();
                setting.Transaction = transaction;
                // The upsert is keyed on key alone, so a later store change overwrites the earlier
                // values instead of adding rows.
                setting.CommandText = "INSERT INTO edge_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=$value;";
                setting.Parameters.AddWithValue("$key", item.Item1);
                setting.Parameters.AddWithValue("$value", item.Item2);
                await setting.ExecuteNonQueryAsync(cancellationToken);
            }
        }
        else if (change.Entity == "store_employees" && EmployeeAccessChanged(previousPayload, change.PayloadJson))
        {
            // This runs only when a previous payload existed and at least one access field
            // differs, so inserting a new employee keeps any sessions. The record id is used as
            // the employee id in the delete.
            var clear = connection.CreateCommand();
            clear.Transaction = transaction;
            clear.CommandText = "DELETE FROM local_sessions WHERE store_id=$store AND employee_id=$employee;";
            clear.Parameters.AddWithValue("$store", change.StoreId);
            clear.Parameters.AddWithValue("$employee", change.RecordId);
            await clear.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Compares the raw JSON text of five access properties using ordinal comparison. A missing
    /// property counts as the text "null", so an absent property and an explicit null compare
    /// equal. The same value written differently, such as 1 against 1.0 or extra spacing inside
    /// permissions, counts as a change. Example: previous {"is_active":true} against next
    /// {"is_active":false} gives "true" versus "false", so the result is true.
    /// </summary>
    private static bool EmployeeAccessChanged(string? previousPayload, string nextPayload)
    {
        // With no earlier payload there are no prior access rights to compare, so no sessions are
        // revoked.
        if (string.IsNullOrWhiteSpace(previousPayload))
            return false;

        try
        {
            using var previous = JsonDocument.Parse(previousPayload);
            using var next = JsonDocument.Parse(nextPayload);
            var properties = new[]
            {
                "is_active",
                "occupation",
                "clock_time_enabled",
                "point_of_sale_enabled",
                "permissions"
            };
            foreach (var property in properties)
            {
                var first = previous.RootElement.TryGetProperty(property, out var left)
                    ? left.GetRawText()
                    : "null";
                var second = next.RootElement.TryGetProperty(property, out var right)
                    ? right.GetRawText()
                    : "null";
                if (!string.Equals(first, second, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }
        catch (JsonException)
        {
            // If either payload cannot be parsed, the result is treated as a change, and the
            // caller then clears the employee's sessions.
            return true;
        }
    }

    /// <summary>
    /// Joins the stored payload strings with commas without parsing them, oldest first. The result
    /// is valid JSON only as far as each stored payload is. No matching rows gives "[]".
    /// </summary>
    public async Task<string> ReadLocalRecordsJsonAsync(string entity, string storeId)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT payload_json FROM local_records WHERE entity=$entity AND store_id=$store ORDER BY updated_utc;";
        command.Parameters.AddWithValue("$entity", entity);
        command.Parameters.AddWithValue("$store", storeId);
        var records = new List<string>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) records.Add(reader.GetString(0));
        return "[" + string.Join(',', records) + "]";
    }
    public async Task<string> ReadLocalReplicaRecordsJsonAsync(
        string entity,
        string storeId,
        string? query = null,
        int limit = 50)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        // A null or blank query becomes an empty string, which the $query='' test in the SQL
        // treats as no filter.
        var normalizedQuery = query?.Trim() ?? "";
        var command = connection.CreateCommand();
        // The LEFT JOIN lets records without a replica_versions row report version 0. The pending
        // flag is true when any outbox row for the same entity and record has status
        // waiting_firebird. The search is a substring match on the record id or the raw payload
        // text. Percent signs or underscores in the query act as LIKE wildcards because nothing
        // escapes them.
        command.CommandText = """
SELECT r.record_id,
       COALESCE(v.record_version,0),
       r.payload_json,
       EXISTS(
           SELECT 1
           FROM outbox o
           WHERE o.entity=r.entity
             AND o.record_id=r.record_id
             AND o.status='waiting_firebird'
       )
FROM local_records r
LEFT JOIN replica_versions v ON v.entity=r.entity AND v.record_id=r.record_id
WHERE r.entity=$entity
  AND r.store_id=$store
  AND (
        $query=''
        OR r.record_id LIKE $pattern COLLATE NOCASE
        OR r.payload_json LIKE $pattern COLLATE NOCASE
      )
ORDER BY r.updated_utc DESC
LIMIT $limit;
""";
        command.Parameters.AddWithValue("$entity", entity);
        command.Parameters.AddWithValue("$store", storeId);
        command.Parameters.AddWithValue("$query", normalizedQuery);
        command.Parameters.AddWithValue("$pattern", $"%{normalizedQuery}%");
        // The limit is held between 1 and 50: 0 or -5 becomes 1, and 200 becomes 50.
        command.Parameters.AddWithValue("$limit", Math.Clamp(limit, 1, 50));

        var records = new JsonArray();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // Parsing the payload into a JsonNode nests it as an object instead of a quoted
            // string. EXISTS yields 0 or 1, which becomes the boolean pending flag.
            records.Add(new JsonObject
            {
                ["recordKey"] = reader.GetString(0),
                ["recordVersion"] = reader.GetInt64(1),
                ["payload"] = JsonNode.Parse(reader.GetString(2)),
                ["pending"] = reader.GetInt64(3) != 0
            });
        }
        return records.ToJsonString();
    }
    /// <summary>
    /// Returns null when the employee has no credential row. The username can be null because
    /// SaveCredentialAsync stores NULL whenever store access is off. Hashes and salts are never
    /// read here.
    /// </summary>
    public async Task<LocalCredentialView?> ReadCredentialAsync(string storeId, string employeeId)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT username,store_access_enabled,clock_time_enabled,point_of_sale_enabled FROM local_credentials WHERE store_id=$store AND employee_id=$employee;";
        command.Parameters.AddWithValue("$store", storeId);
        command.Parameters.AddWithValue("$employee", employeeId);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync()) return null;
        return new LocalCredentialView(reader.IsDBNull(0) ? null : reader.GetString(0), reader.GetBoolean(1), reader.GetBoolean(2), reader.GetBoolean(3));
    }
    /// <summary>
    /// Counts rows with the trimmed, lowercased username in every store on the device. When an
    /// employee id is given, only that employee's own row in storeId is excluded. Example: checking
    /// "ana" for store S and employee E skips row (S,E) but still counts a row (S2,E).
    /// </summary>
    public async Task<bool> IsUsernameTakenAsync(string storeId, string username, string? exceptEmployeeId)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM local_credentials WHERE username=$username AND ($exceptStore IS NULL OR store_id<>$exceptStore OR employee_id<>$exceptEmployee);";
        command.Parameters.AddWithValue("$username", username.Trim().ToLowerInvariant());
        // A null or blank exceptEmployeeId sets $exceptStore to NULL, which makes the exclusion
        // clause true for every row, so all matches are counted.
        command.Parameters.AddWithValue("$exceptStore", (object?)(string.IsNullOrWhiteSpace(exceptEmployeeId) ? null : storeId) ?? DBNull.Value);
        command.Parameters.AddWithValue("$exceptEmployee", (object?)exceptEmployeeId ?? DBNull.Value);
        var value = await command.ExecuteScalarAsync();
        return Convert.ToInt64(value) > 0;
    }
    public async Task SaveCredentialAsync(LocalCredentialWrite input)
    {
        // A username is kept only when store access is enabled. Otherwise NULL is stored, which
        // clears any earlier username on update.
        var username = input.StoreAccessEnabled ? input.Username?.Trim().ToLowerInvariant() : null;
        if (!Guid.TryParse(input.StoreId, out _) || !Guid.TryParse(input.EmployeeId, out _)) throw new InvalidOperationException("Store and employee identifiers are invalid.");
        // The pattern runs on the lowercased value: 3 to 100 characters drawn from a-z, 0-9, dot,
        // underscore, @ and hyphen.
        if (input.StoreAccessEnabled && (string.IsNullOrWhiteSpace(username) || !System.Text.RegularExpressions.Regex.IsMatch(username, "^[a-z0-9._@-]{3,100}$"))) throw new InvalidOperationException("A valid local username is required.");
        // Passing the employee's own id stops a re-save of the same username from counting as a
        // clash with itself.
        if (username is not null && await IsUsernameTakenAsync(input.StoreId, username, input.EmployeeId)) throw new InvalidOperationException("This local username already exists on this device.");
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var existing = connection.CreateCommand(); existing.CommandText = "SELECT COUNT(*) FROM local_credentials WHERE store_id=$store AND employee_id=$employee;"; existing.Parameters.AddWithValue("$store", input.StoreId); existing.Parameters.AddWithValue("$employee", input.EmployeeId);
        var exists = Convert.ToInt64(await existing.ExecuteScalarAsync()) > 0;
        // A null or empty password or PIN skips these length and digit checks.
        if (!string.IsNullOrEmpty(input.Password) && input.Password.Length < 8) throw new InvalidOperationException("The local password must contain at least 8 characters.");
        // Only the ASCII digits 0-9 are accepted, from 4 to 8 of them.
        if (!string.IsNullOrEmpty(input.Pin) && !System.Text.RegularExpressions.Regex.IsMatch(input.Pin, "^[0-9]{4,8}$")) throw new InvalidOperationException("The local PIN must contain 4 to 8 digits.");
        var passwordHash = HashEmployeeSecret(input.Password, out var passwordSalt); var pinHash = HashEmployeeSecret(input.Pin, out var pinSalt);
        // On insert, null hashes and salts are stored as they are. That leaves password_hash NULL,
        // which is what RequiresInitialPasswordAsync looks for. On update, COALESCE keeps the
        // stored hash and salt whenever the new value is null, while the username and the three
        // flags are always overwritten.
        var command = connection.CreateCommand(); command.CommandText = """
INSERT INTO local_credentials(store_id,employee_id,username,password_hash,password_salt,pin_hash,pin_salt,store_access_enabled,clock_time_enabled,point_of_sale_enabled,updated_utc)
VALUES($store,$employee,$username,$passwordHash,$passwordSalt,$pinHash,$pinSalt,$storeAccess,$clock,$pos,$updated)
ON CONFLICT(store_id,employee_id) DO UPDATE SET username=$username,
  password_hash=COALESCE($passwordHash,password_hash),password_salt=COALESCE($passwordSalt,password_salt),
  pin_hash=COALESCE($pinHash,pin_hash),pin_salt=COALESCE($pinSalt,pin_salt),
  store_access_enabled=$storeAccess,clock_time_enabled=$clock,point_of_sale_enabled=$pos,updated_utc=$updated;
""";
        command.Parameters.AddWithValue("$store", input.StoreId); command.Parameters.AddWithValue("$employee", input.EmployeeId); command.Parameters.AddWithValue("$username", (object?)username ?? DBNull.Value);
        command.Parameters.AddWithValue("$passwordHash", (object?)passwordHash ?? DBNull.Value); command.Parameters.AddWithValue("$passwordSalt", (object?)passwordSalt ?? DBNull.Value);
        command.Parameters.AddWithValue("$pinHash", (object?)pinHash ?? DBNull.Value); command.Parameters.AddWithValue("$pinSalt", (object?)pinSalt ?? DBNull.Value);
        command.Parameters.AddWithValue("$storeAccess", input.StoreAccessEnabled); command.Parameters.AddWithValue("$clock", input.ClockTimeEnabled); command.Parameters.AddWithValue("$pos", input.PointOfSaleEnabled); command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        // The log entry records only the employee id and includes no secret values.
        await command.ExecuteNonQueryAsync(); await WriteLogAsync("Information", "User", $"Local credentials updated for employee {input.EmployeeId}.");
    }
    /// <summary>
    /// Returns true only when exactly one row matches. A storeId that is not a GUID, or a username
    /// that fails the case-insensitive pattern, returns false without querying. A store id
    /// configured on the node replaces the caller's value. If neither is set, $store is NULL and
    /// every store counts, so the same username in two stores gives a count of 2 and therefore
    /// false.
    /// </summary>
    public async Task<bool> RequiresInitialPasswordAsync(string? storeId, string username)
    {
        if (storeId is not null && !Guid.TryParse(storeId, out _))
            return false;
        if (!System.Text.RegularExpressions.Regex.IsMatch(username.Trim(), "^[a-z0-9._@-]{3,100}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            return false;

        var node = await GetSystemNodeConfigurationAsync();
        if (!string.IsNullOrWhiteSpace(node.StoreId))
            storeId = node.StoreId;

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM local_credentials WHERE username=$username AND store_access_enabled=1 AND password_hash IS NULL AND password_salt IS NULL AND ($store IS NULL OR store_id=$store);";
        command.Parameters.AddWithValue("$username", username.Trim().ToLowerInvariant());
        command.Parameters.AddWithValue("$store", (object?)storeId ?? DBNull.Value);
        return Convert.ToInt64(await command.ExecuteScalarAsync()) == 1;
    }

    public async Task<bool> SetInitialPasswordAsync(LocalPasswordSetupRequest input)
    {
        // Accepts 8 to 1024 characters. The upper bound keeps the key derivation input bounded.
        if (input.NewPassword.Length < 8 || input.NewPassword.Length > 1024)
            throw new InvalidOperationException("The new password must contain at least 8 characters.");
        // This check guarantees exactly one candidate row before any hashing is done.
        if (!await RequiresInitialPasswordAsync(input.StoreId, input.Username))
            return false;

        var node = await GetSystemNodeConfigurationAsync();
        // This uses the same store override as RequiresInitialPasswordAsync, so the update targets
        // the same set of rows the check counted.
        var storeId = string.IsNullOrWhiteSpace(node.StoreId) ? input.StoreId : node.StoreId;

        // A fresh 16-byte random salt is combined with PBKDF2-SHA256 at 210,000 iterations to
        // produce a 32-byte key. Both are stored as Base64, which is 24 and 44 characters.
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var passwordSalt = Convert.ToBase64String(salt);
        var passwordHash = Convert.ToBase64String(System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            input.NewPassword,
            salt,
            210_000,
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            32));

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        var command = connection.CreateCommand();
        // The null-hash conditions repeat the check, so the update changes nothing if another call
        // set the password after the check ran. Success means exactly one row changed.
        command.CommandText = "UPDATE local_credentials SET password_hash=$hash,password_salt=$salt,updated_utc=$updated WHERE username=$username AND store_access_enabled=1 AND password_hash IS NULL AND password_salt IS NULL AND ($store IS NULL OR store_id=$store);";
        command.Parameters.AddWithValue("$hash", passwordHash);
        command.Parameters.AddWithValue("$salt", passwordSalt);
        command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$username", input.Username.Trim().ToLowerInvariant());
        command.Parameters.AddWithValue("$store", (object?)storeId ?? DBNull.Value);
        var changed = await command.ExecuteNonQueryAsync() == 1;
        if (changed)
            await WriteLogAsync("Information", "User", $"Initial local password established for {input.Username.Trim().ToLowerInvariant()}.");
        return changed;
    }
    public async Task<bool> ResetLocalPasswordAsync(LocalPasswordResetRequest input)
    {
        // Ids that are not GUIDs return false without opening the database.
        if (!Guid.TryParse(input.StoreId, out _) || !Guid.TryParse(input.EmployeeId, out _))
            return false;
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Clearing the hash and salt returns the employee to the initial-password state that
        // RequiresInitialPasswordAsync detects. Rows with store access disabled are left
        // unchanged.
        command.CommandText = "UPDATE local_credentials SET password_hash=NULL,password_salt=NULL,updated_utc=$updated WHERE store_id=$store AND employee_id=$employee AND store_access_enabled=1;";
        command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        command.Parameters.AddWithValue("$store", input.StoreId);
        command.Parameters.AddWithValue("$employee", input.EmployeeId);
        // Sessions are deleted in the same transaction only when exactly one credential row
        // changed. The commit runs either way, and the log entry is written only after it
        // succeeds.
        var changed = await command.ExecuteNonQueryAsync() == 1;
        if (changed)
        {
            var sessions = connection.CreateCommand();
            sessions.Transaction = transaction;
            sessions.CommandText = "DELETE FROM local_sessions WHERE store_id=$store AND employee_id=$employee;";
            sessions.Parameters.AddWithValue("$store", input.StoreId);
            sessions.Parameters.AddWithValue("$employee", input.EmployeeId);
            await sessions.ExecuteNonQueryAsync();
        }
        await transaction.CommitAsync();
        if (changed)
            await WriteLogAsync("Information", "User", $"Local password reset requested for employee {input.EmployeeId}.");
        return changed;
    }
    public async Task SaveLocalAdministratorAsync(LocalAdministratorCredentialWrite input)
    {
        // All three ids must be GUIDs, and the role must be exactly owner or organization_admin.
        // The username is checked case-insensitively but stored lowercased. The password must be 8
        // to 1024 characters.
        if (!Guid.TryParse(input.PrincipalId, out _)
            || !Guid.TryParse(input.OrganizationId, out _)
            || !Guid.TryParse(input.StoreId, out _)
            || input.Role is not ("owner" or "organization_admin")
            || string.IsNullOrWhiteSpace(input.Username)
            || !System.Text.RegularExpressions.Regex.IsMatch(
                input.Username.Trim(),
                "^[a-z0-9._@-]{3,100}$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            || input.Password.Length is < 8 or > 1024)
        {
            throw new InvalidOperationException("The local administrator identity is invalid.");
        }

        var node = await GetSystemNodeConfigurationAsync();
        // This is an ordinal text comparison against the node configuration. GUID text that
        // differs only in letter case or format is rejected, and a null configured id never
        // matches.
        if (!string.Equals(node.OrganizationId, input.OrganizationId, StringComparison.Ordinal)
            || !string.Equals(node.StoreId, input.StoreId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The local administrator does not belong to this Product Edge store.");
        }
        // Passing null for the employee counts every employee credential on the device, so an
        // administrator cannot reuse any employee's username. Other administrator rows are not
        // checked here.
        if (await IsUsernameTakenAsync(input.StoreId, input.Username, null))
        {
            throw new InvalidOperationException("This OblaRo username is already assigned to a store employee on this device.");
        }

        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var passwordSalt = Convert.ToBase64String(salt);
        var passwordHash = Convert.ToBase64String(
            System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
                input.Password,
                salt,
                210_000,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                32));

        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var transaction = connection.BeginTransaction();
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        // The upsert is keyed by principal id. Unlike the employee credential upsert, it always
        // replaces the hash and salt.
        command.CommandText = """
INSERT INTO local_administrator_credentials(
  principal_id,organization_id,store_id,username,password_hash,password_salt,
  first_name,last_name,role,updated_utc)
VALUES($principal,$organization,$store,$username,$hash,$salt,$first,$last,$role,$updated)
ON CONFLICT(principal_id) DO UPDATE SET
  organization_id=$organization,store_id=$store,username=$username,password_hash=$hash,
  password_salt=$salt,first_name=$first,last_name=$last,role=$role,updated_utc=$updated;
""";
        command.Parameters.AddWithValue("$principal", input.PrincipalId);
        command.Parameters.AddWithValue("$organization", input.OrganizationId);
        command.Parameters.AddWithValue("$store", input.StoreId);
        command.Parameters.AddWithValue("$username", input.Username.Trim().ToLowerInvariant());
        command.Parameters.AddWithValue("$hash", passwordHash);
        command.Parameters.AddWithValue("$salt", passwordSalt);
        command.Parameters.AddWithValue("$first", input.FirstName.Trim());
        command.Parameters.AddWithValue("$last", input.LastName.Trim());
        command.Parameters.AddWithValue("$role", input.Role);
        command.Parameters.AddWithValue("$updated", DateTimeOffset.UtcNow.ToString("O"));
        await command.ExecuteNonQueryAsync();

        // Stored sessions for this principal are removed in the same transaction as the credential
        // write. A failure before commit keeps both the old credential and its sessions.
        var sessions = connection.CreateCommand();
        sessions.Transaction = transaction;
        sessions.CommandText = "DELETE FROM local_administrator_sessions WHERE principal_id=$principal;";
        sessions.Parameters.AddWithValue("$principal", input.PrincipalId);
        await sessions.ExecuteNonQueryAsync();

        await transaction.CommitAsync();
        // The log entry names neither the principal nor the username.
        await WriteLogAsync("Information", "User", "OblaRo local administrator access was refreshed.");
    }
}
