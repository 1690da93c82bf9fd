/*
 * Validates an employee insert or update together with its local credentials, then records it in
 * one SQLite transaction: it upserts the credential row, deletes the employee's sessions unless
 * nothing that affects login changed, bumps the `sequence` counter in edge_state, queues a pending
 * outbox row and writes the employee payload into local_records. Every check that needs no
 * database runs before the connection opens. Reads of the existing employee row and credential row
 * happen inside the transaction, before any write, because they decide the outbox action, the
 * employee number, the created_at value and whether sessions are revoked. CredentialProfileFields
 * turns the old and new payloads into comparable sets for that revocation decision. After commit
 * the sync signal is pulsed, a log entry is written and the stored payload is returned.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge
{
    public sealed partial class EdgeDatabase
    {
        /// <summary>
        /// Returns the queued outbox item plus the exact JSON that was stored. Any rejection
        /// surfaces as InvalidOperationException, before any database write or inside the
        /// transaction that is then never committed.
        /// </summary>
        public async Task<ProductEdgeEmployeeSaveResult> SaveEmployeeAsync(
            ProductEdgeEmployeeWrite input)
        {
            EnsureSchemaCompatible();
            var mutation = input.Mutation;
            var credential = input.Credential;

            // Only insert and update are accepted here. The action written to the outbox is chosen
            // later from whether a stored row already exists, not from this value.
            if (mutation.Entity != "store_employees"
                || mutation.Action is not ("insert" or "update"))
            {
                throw new InvalidOperationException(
                    "Unsupported Product Edge employee mutation.");
            }

            // TryParse checks only the format. Later checks compare these strings exactly, so two
            // spellings of the same GUID (for example upper and lower case) still fail those
            // comparisons.
            if (!Guid.TryParse(input.OrganizationId, out _)
                || !Guid.TryParse(mutation.RecordId, out _)
                || !Guid.TryParse(mutation.StoreId, out _))
            {
                throw new InvalidOperationException(
                    "Organization, store, and employee identifiers are invalid.");
            }

            // The credential must target the same store and employee as the mutation, compared as
            // exact strings. Later statements use the credential ids and the mutation ids
            // interchangeably.
            if (credential.StoreId != mutation.StoreId
                || credential.EmployeeId != mutation.RecordId)
            {
                throw new InvalidOperationException(
                    "Local credentials do not belong to this employee.");
            }

            var systemNode = await GetSystemNodeConfigurationAsync();
            // A blank StoreId means the installation is not yet bound to a store, so any store is
            // accepted. Otherwise only the bound store may save employees.
            if (!string.IsNullOrWhiteSpace(systemNode.StoreId)
                && !string.Equals(
                    systemNode.StoreId,
                    mutation.StoreId,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "This Product Edge installation belongs to another store.");
            }

            var storeName = input.StoreName?.Trim();
            var storeCode = input.StoreCode?.Trim();
            // A null name or code passes, because the lifted comparison with null is false. The
            // limits apply after trimming, so a 161-character name is rejected.
            if (storeName?.Length > 160 || storeCode?.Length > 32)
                throw new InvalidOperationException("The store identity is invalid.");

            // The limit is 256 × 1024 = 262,144 UTF-16 characters of the raw string, not bytes.
            if (mutation.PayloadJson.Length > 262_144)
                throw new InvalidOperationException("Employee data is too large.");

            JsonObject entity;
            try
            {
                // The literal "null", arrays and primitives are all rejected here. This exception
                // is not a JsonException, so it passes through the catch below unchanged.
                if (JsonNode.Parse(mutation.PayloadJson) is not JsonObject parsed)
                    throw new InvalidOperationException("Employee data must be a JSON object.");
                entity = parsed;
            }
            catch (JsonException)
            {
                throw new InvalidOperationException("Employee data is not valid JSON.");
            }

            // A missing key yields null, which never equals the already-validated id, so missing
            // and mismatched fields get the same rejection.
            if (entity["id"]?.GetValue<string>() != mutation.RecordId
                || entity["store_id"]?.GetValue<string>() != mutation.StoreId)
            {
                throw new InvalidOperationException(
                    "Employee data is outside the selected store.");
            }

            if (entity["organization_id"]?.GetValue<string>() != input.OrganizationId)
            {
                throw new InvalidOperationException(
                    "Employee data is outside the selected organization.");
            }

            // Runs before any credential check. The entity is serialized later from this same
            // object, so whatever it leaves in entity is what gets stored and queued.
            ValidateAndNormalizeEmployeePayload(entity, credential);
            // With store access disabled the username becomes null. That skips the duplicate check
            // and writes NULL into the credential row.
            var username = credential.StoreAccessEnabled
                ? credential.Username?.Trim().ToLowerInvariant()
                : null;
            if (credential.StoreAccessEnabled)
            {
                // Applied after lowercasing, so "Alice.B" becomes "alice.b" and passes. The result
                // must be 3 to 100 characters of a–z, 0–9, dot, underscore, at-sign or hyphen.
                if (string.IsNullOrWhiteSpace(username) || !Regex.IsMatch(
                    username,
                    "^[a-z0-9._@-]{3,100}$"))
                {
                    throw new InvalidOperationException("A valid local username is required.");
                }
            }

            // An empty password is allowed and means "keep the stored hash", through the COALESCE
            // in the credential upsert.
            if (!string.IsNullOrEmpty(credential.Password) && credential.Password.Length < 8)
            {
                throw new InvalidOperationException(
                    "The local password must contain at least 8 characters.");
            }

            // Only ASCII digits count: "1234" passes, while "12a4" and "123" are rejected. An
            // empty PIN keeps the stored one.
            if (!string.IsNullOrEmpty(credential.Pin)
                && !Regex.IsMatch(credential.Pin, "^[0-9]{4,8}$"))
            {
                throw new InvalidOperationException(
                    "The local PIN must contain 4 to 8 digits.");
            }

            // Every statement from here to CommitAsync shares this transaction. An exception
            // before commit disposes it uncommitted, so nothing below is persisted.
            await using var connection = new SqliteConnection(ConnectionString);
            await connection.OpenAsync();
            await using var transaction = connection.BeginTransaction();

            await using var exists = connection.CreateCommand();
            exists.Transaction = transaction;
            exists.CommandText = "SELECT payload_json FROM local_records WHERE entity='store_employees' AND record_id=$employee AND store_id=$store;";
            exists.Parameters.AddWithValue(
                "$employee",
                mutation.RecordId);
            exists.Parameters.AddWithValue(
                "$store",
                mutation.StoreId);
            var existingPayload = await exists.ExecuteScalarAsync() as string;
            // True whenever a stored payload exists for this employee in this store. It selects
            // the "update" outbox action and lets the stored employee_number and created_at be
            // reused.
            var legacyUpdate = !string.IsNullOrWhiteSpace(existingPayload);

            await using var existingCredentialCommand =
                connection.CreateCommand();
            existingCredentialCommand.Transaction = transaction;
            // The stored username and store-access flag feed both the password requirement and the
            // session revocation test below.
            existingCredentialCommand.CommandText = "SELECT username,store_access_enabled FROM local_credentials WHERE store_id=$store AND employee_id=$employee;";
            existingCredentialCommand.Parameters.AddWithValue(
                "$store",
                mutation.StoreId);
            existingCredentialCommand.Parameters.AddWithValue(
                "$employee",
                mutation.RecordId);

            string? existingUsername = null;
            var existingStoreAccess = false;
            var hasExistingCredential = false;
            await using (var credentialReader =
                await existingCredentialCommand.ExecuteReaderAsync())
            {
                if (await credentialReader.ReadAsync())
                {
                    hasExistingCredential = true;
                    existingUsername = credentialReader.IsDBNull(0)
                        ? null
                        : credentialReader.GetString(0);
                    existingStoreAccess = credentialReader.GetBoolean(1);
                }
            }

            // A password is mandatory only when enabling access for an employee who has no
            // credential row yet. An existing row lets an empty password keep its stored hash.
            if (credential.StoreAccessEnabled
                && string.IsNullOrEmpty(credential.Password)
                && !hasExistingCredential)
            {
                throw new InvalidOperationException(
                    "A password is required when local store access is enabled.");
            }

            if (username is not null)
            {
                await using var dup = connection.CreateCommand();
                dup.Transaction = transaction;
                // Counts the name on any other employee or store. This employee's own row is
                // excluded, so re-saving an unchanged username passes.
                dup.CommandText = "SELECT COUNT(*) FROM local_credentials WHERE username=$username AND (store_id<>$store OR employee_id<>$employee);";
                dup.Parameters.AddWithValue("$username", username);
                dup.Parameters.AddWithValue("$store", mutation.StoreId);
                dup.Parameters.AddWithValue("$employee", mutation.RecordId);
                if (Convert.ToInt64(await dup.ExecuteScalarAsync()) > 0)
                {
                    throw new InvalidOperationException(
                        "This local username already exists on this installed machine.");
                }
            }

            // One round-trip ("O") UTC timestamp is shared by the payload, the credential, outbox
            // and record rows.
            var timestamp = DateTimeOffset.UtcNow.ToString("O");

            JsonObject? existingEntity = null;
            if (legacyUpdate)
            {
                try
                {
                    existingEntity = JsonNode.Parse(existingPayload!)
                        as JsonObject;
                }
                catch (JsonException)
                {
                    throw new InvalidOperationException(
                        "The existing local employee record is damaged.");
                }
            }

            // For a new record this is false, so only the username, store access, password and
            // is_active checks can trigger revocation.
            var credentialProfileChanged = legacyUpdate
                && !CredentialProfileFields(existingEntity!)
                    .SetEquals(CredentialProfileFields(entity));

            var number = existingEntity?["employee_number"]?.GetValue<long?>();
            long employeeNumber;
            // A positive stored number is kept. Zero, negative or missing values get a freshly
            // allocated one.
            if (number is > 0)
            {
                employeeNumber = number.Value;
            }
            else
            {
                await using var numberCommand = connection.CreateCommand();
                numberCommand.Transaction = transaction;
                // Allocates the next number within this store: a highest number of 7 gives 8, and
                // no employees gives COALESCE(NULL,0)+1 = 1.
                numberCommand.CommandText = "SELECT COALESCE(MAX(CAST(json_extract(payload_json,'$.employee_number') AS INTEGER)),0)+1 FROM local_records WHERE entity='store_employees' AND store_id=$store;";
                numberCommand.Parameters.AddWithValue("$store", mutation.StoreId);
                employeeNumber = Convert.ToInt64(await numberCommand.ExecuteScalarAsync());
            }

            entity["employee_number"] = employeeNumber;
            // created_at survives from the stored record, while updated_at always becomes the
            // current timestamp.
            entity["created_at"] = existingEntity?["created_at"]?.GetValue<string>()
                ?? timestamp;
            entity["updated_at"] = timestamp;

            // The compact string is hashed, queued and materialized as-is, so the checksum matches
            // the stored payload byte for byte.
            var payload = entity.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = false
            });

            // Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters.
            var checksum = Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(payload)))
                .ToLowerInvariant();
            // Any null hash or salt returned here becomes a NULL parameter, and the upsert's
            // COALESCE then keeps the stored value instead of clearing it.
            var passwordHash = HashEmployeeSecret(credential.Password, out var passwordSalt);
            var pinHash = HashEmployeeSecret(credential.Pin, out var pinSalt);

            await using var credentialCommand = connection.CreateCommand();
            credentialCommand.Transaction = transaction;
            // The upsert is keyed by (store_id, employee_id). The username and the three flags are
            // always overwritten, so a null username clears it, while hashes and salts change only
            // when new values are supplied.
            credentialCommand.CommandText = """
                INSERT INTO local_credentials(store_id,employee_id,username,password_hash,password_salt,pin_hash,pin_salt,store_access_enabled,clock_time_enabled,point_of_sale_enabled,updated_utc)
                VALUES($store,$employee,$username,$passwordHash,$passwordSalt,$pinHash,$pinSalt,$storeAccess,$clock,$pos,$updated)
                ON CONFLICT(store_id,employee_id) DO UPDATE SET username=$username,
                  password_hash=COALESCE($passwordHash,password_hash),password_salt=COALESCE($passwordSalt,password_salt),
                  pin_hash=COALESCE($pinHash,pin_hash),pin_salt=COALESCE($pinSalt,pin_salt),
                  store_access_enabled=$storeAccess,clock_time_enabled=$clock,point_of_sale_enabled=$pos,updated_utc=$updated;
                """;
            credentialCommand.Parameters.AddWithValue("$store", credential.StoreId);
            credentialCommand.Parameters.AddWithValue(
                "$employee",
                credential.EmployeeId);
            credentialCommand.Parameters.AddWithValue("$username", (object?)username 
                ?? DBNull.Value);
            credentialCommand.Parameters.AddWithValue("$passwordHash", (object?)passwordHash 
                ?? DBNull.Value);
            credentialCommand.Parameters.AddWithValue("$passwordSalt", (object?)passwordSalt
                ?? DBNull.Value);
            credentialCommand.Parameters.AddWithValue("$pinHash", (object?)pinHash 
                ?? DBNull.Value);
            credentialCommand.Parameters.AddWithValue("$pinSalt", (object?)pinSalt 
                ?? DBNull.Value);
            credentialCommand.Parameters.AddWithValue(
                "$storeAccess",
                credential.StoreAccessEnabled);
            credentialCommand.Parameters.AddWithValue(
                "$clock",
                credential.ClockTimeEnabled);
            credentialCommand.Parameters.AddWithValue(
                "$pos",
                credential.PointOfSaleEnabled);
            credentialCommand.Parameters.AddWithValue("$updated", timestamp);
            await credentialCommand.ExecuteNonQueryAsync();

            // A missing is_active counts as active. Deactivating an employee therefore always
            // revokes sessions.
            var isActive = entity["is_active"]?.GetValue<bool>() ?? true;
            // Sessions survive only if no new password is given, the username matches (ordinal,
            // and two nulls count as equal), the store-access flag is unchanged, the profile
            // fields are unchanged and the employee is active. A new PIN alone does not enter this
            // test.
            if (string.IsNullOrEmpty(credential.Password)
                && string.Equals(
                    existingUsername,
                    username,
                    StringComparison.Ordinal)
                && existingStoreAccess == credential.StoreAccessEnabled
                && !credentialProfileChanged
                && isActive)
            {
                // Profile edits do not rotate passwords. Preserve existing
                // local sessions/devices; removing store access still revokes
                // the employee's local authentication state.
            }
            else
            {
                await using var revoke = connection.CreateCommand();
                revoke.Transaction = transaction;
                // Deletes every session of this employee in this store.
                revoke.CommandText = "DELETE FROM local_sessions WHERE store_id=$store AND employee_id=$employee;";
                revoke.Parameters.AddWithValue("$store", credential.StoreId);
                revoke.Parameters.AddWithValue("$employee", credential.EmployeeId);
                await revoke.ExecuteNonQueryAsync();
            }

            await using var sequence = connection.CreateCommand();
            sequence.Transaction = transaction;
            // One counter row in edge_state. The first call stores '1' and returns 1, and later
            // calls increment it, so a stored '41' returns 42. RETURNING yields the value after
            // either path.
            sequence.CommandText = "INSERT INTO edge_state(key,value) VALUES('sequence','1') ON CONFLICT(key) DO UPDATE SET value=CAST(value AS INTEGER)+1 RETURNING value;";
            var mutationSequence = Convert.ToInt64(await sequence.ExecuteScalarAsync());

            // The action reflects whether a stored row existed, so an "insert" mutation for an
            // already-stored employee is queued as "update".
            var outbox = new OutboxItem(
                Guid.NewGuid().ToString(),
                "store_employees",
                legacyUpdate ? "update" : "insert",
                mutation.RecordId,
                payload,
                checksum,
                mutationSequence,
                0);

            await using var queue = connection.CreateCommand();
            queue.Transaction = transaction;
            // Each save adds a new pending row with a fresh id, even if earlier rows for the same
            // record are still pending.
            queue.CommandText = "INSERT INTO outbox(id,entity,action,record_id,payload_json,checksum,sequence,status,created_utc) VALUES($id,$entity,$action,$record,$payload,$checksum,$sequence,'pending',$created);";
            queue.Parameters.AddWithValue("$id", outbox.Id);
            queue.Parameters.AddWithValue("$entity", outbox.Entity);
            queue.Parameters.AddWithValue("$action", outbox.Action);
            queue.Parameters.AddWithValue("$record", outbox.RecordId);
            queue.Parameters.AddWithValue("$payload", outbox.PayloadJson);
            queue.Parameters.AddWithValue("$checksum", outbox.Checksum);
            queue.Parameters.AddWithValue("$sequence", outbox.Sequence);
            queue.Parameters.AddWithValue("$created", timestamp);
            await queue.ExecuteNonQueryAsync();

            await using var materializeEmployee = connection.CreateCommand();
            materializeEmployee.Transaction = transaction;
            // Keyed by (entity, record_id), so an existing row is overwritten including its
            // store_id.
            materializeEmployee.CommandText = "INSERT INTO local_records(entity,record_id,store_id,payload_json,updated_utc) VALUES('store_employees',$record,$store,$payload,$updated) ON CONFLICT(entity,record_id) DO UPDATE SET store_id=$store,payload_json=$payload,updated_utc=$updated;";
            materializeEmployee.Parameters.AddWithValue(
                "$record",
                mutation.RecordId);
            materializeEmployee.Parameters.AddWithValue(
                "$store",
                mutation.StoreId);
            materializeEmployee.Parameters.AddWithValue(
                "$payload",
                payload);
            materializeEmployee.Parameters.AddWithValue(
                "$updated",
                timestamp);
            await materializeEmployee.ExecuteNonQueryAsync();

            // The installation is bound to a store only when a store name was supplied. A missing
            // code is stored as an empty string, and existing values are overwritten.
            if (!string.IsNullOrWhiteSpace(storeName))
            {
                foreach (var (key, value) in new[]
                {
                    ("system_organization_id",input.OrganizationId),
                    ("system_store_id",mutation.StoreId),
                    ("system_store_name",storeName),
                    ("system_store_code",storeCode ?? "")
                })
                {
                    await using var stateCommand = connection.CreateCommand();
                    stateCommand.Transaction = transaction;
                    stateCommand.CommandText = "INSERT INTO edge_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=$value;";
                    stateCommand.Parameters.AddWithValue("$key", key);
                    stateCommand.Parameters.AddWithValue("$value", value);
                    await stateCommand.ExecuteNonQueryAsync();
                }
            }

            // The signal, the log entry and the return happen after commit, so a failure in them
            // does not undo the saved data.
            await transaction.CommitAsync();
            _cloudSyncSignal?.Pulse();
            await WriteLogAsync(
                "Information",
                "User",
                $"Employee {mutation.RecordId} saved locally and queued as sequence {mutationSequence}.",
                outbox.Id);
            // Clone detaches the element from the document, which is disposed when the method
            // returns.
            using var document = JsonDocument.Parse(payload);
            return new ProductEdgeEmployeeSaveResult(
                outbox,
                document.RootElement.Clone());
        }

        /// <summary>
        /// The employee fields a local session is built from: organization, store, occupation,
        /// active flag, access flags and each permission. Key order and permission order do not
        /// matter when two sets are compared.
        /// </summary>
        private static HashSet<string> CredentialProfileFields(JsonObject employee)
        {
            // Each entry is "key=" plus the value's JSON text. A missing key and an explicit JSON
            // null both give "is_active=", while the string "true" and the boolean true differ.
            var fields = new HashSet<string>(StringComparer.Ordinal);
            foreach (var key in new[] { "organization_id", "store_id", "occupation", "is_active", "clock_time_enabled", "point_of_sale_enabled" })
                fields.Add(key + "=" + employee[key]?.ToJsonString());
            // A non-array permissions value contributes nothing. Duplicate permissions collapse,
            // so ["a","a"] compares equal to ["a"].
            if (employee["permissions"] is JsonArray permissions)
                foreach (var permission in permissions)
                    fields.Add("permission=" + permission?.ToJsonString());
            return fields;
        }
    }
}
