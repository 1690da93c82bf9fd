/*
 * Reports the edge node's sync health, keeps its SQLite log and key/value state, and offers static
 * helpers for classifying cloud errors and for cleaning or hashing employee fields. GetStatusAsync
 * counts outbox rows by status and adds pending department writebacks stored as edge_state keys.
 * It reads timestamps and the remote contract state through GetStateAsync, then picks one status
 * word by a fixed precedence. WriteLogAsync and ReadLogsAsync share the sync_log table, which is
 * trimmed to the newest 5000 rows on each write. SetStateAsync and GetStateAsync each open their
 * own connection, so every call stands alone.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// Allowed occupation values, matched case-sensitively with ordinal comparison.
    /// </summary>
    private static readonly HashSet<string> Occupations = new(StringComparer.Ordinal)
    {
        "administrator", "store_user", "cashier", "other"
    };
    /// <summary>
    /// Allowed biometric enrollment states, also matched ordinally and case-sensitively.
    /// </summary>
    private static readonly HashSet<string> BiometricStatuses = new(StringComparer.Ordinal)
        { "not_enrolled", "pending", "enrolled", "revoked" };
    /// <summary>
    /// Accepts only ten digits in the 3-3-4 hyphenated form, e.g. 555-123-4567; spaces, parentheses
    /// or a country prefix fail.
    /// </summary>
    private static readonly Regex PhonePattern = new(@"^[0-9]{3}-[0-9]{3}-[0-9]{4}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A loose shape check: one @, no whitespace, and at least one dot after the @.
    /// </summary>
    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// A lower-case letter, then 2 to 99 lower-case letters, digits, underscores, dots or hyphens,
    /// so total length is 3 to 100.
    /// </summary>
    private static readonly Regex PermissionPattern =
        new(@"^[a-z][a-z0-9_.-]{2,99}$", RegexOptions.CultureInvariant);
    public async Task<EdgeStatus> GetStatusAsync()
    {
        var node = await GetSystemNodeConfigurationAsync();
        var setupCompleted = await IsInitialSystemSetupCompletedAsync();
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // SUM over an empty outbox yields NULL, hence the IsDBNull checks below; waiting_firebird
        // rows count toward pending and are also counted on their own.
        command.CommandText = """
            SELECT
              SUM(CASE WHEN status IN ('pending','waiting_firebird') THEN 1 ELSE 0 END),
              SUM(CASE WHEN status = 'processing' THEN 1 ELSE 0 END),
              SUM(CASE WHEN status IN ('failed','blocked') THEN 1 ELSE 0 END),
              SUM(CASE WHEN status = 'waiting_firebird' THEN 1 ELSE 0 END)
            FROM outbox;
            """;
        await using var r = await command.ExecuteReaderAsync();
        await r.ReadAsync();
        var pending = r.IsDBNull(0) ? 0L : r.GetInt64(0);
        var processing = r.IsDBNull(1) ? 0L : r.GetInt64(1);
        var failed = r.IsDBNull(2) ? 0L : r.GetInt64(2);
        var waitingFirebird = r.IsDBNull(3) ? 0L : r.GetInt64(3);
        // Closes the reader before the next command runs on the same connection.
        await r.DisposeAsync();
        await using var departmentCommand = connection.CreateCommand();
        departmentCommand.CommandText = """
            SELECT COUNT(*) FROM edge_state
            WHERE key LIKE 'firebird:departments:writeback:v1:%';
            """;
        var pendingDepartmentWritebacks =
            Convert.ToInt64(await departmentCommand.ExecuteScalarAsync());
        // Subtracts writebacks already counted as waiting_firebird outbox rows; e.g. 5 keys and 3
        // waiting rows add 2, while 1 key and 3 waiting rows add 0 because of Math.Max.
        pending += Math.Max(0, pendingDepartmentWritebacks - waitingFirebird);
        var lastSuccess = DateTimeOffset.TryParse(
            await GetStateAsync("last_success_utc"), out var success) ? success : (DateTimeOffset?)null;
        var lastError = await GetStateAsync("last_error");
        // Cloud sync counts as configured only when the URL, publishable key and device token are
        // all non-blank.
        var configured = !string.IsNullOrWhiteSpace(_options.SupabaseUrl) && !string.IsNullOrWhiteSpace(_options.PublishableKey) && !string.IsNullOrWhiteSpace(_options.DeviceToken);
        var contractValue = await GetStateAsync("remote_contract_version");
        var remoteContractVersion = int.TryParse(contractValue, out var contract) ? contract : (int?)null;
        var remoteContractState = await GetStateAsync("remote_contract_state");
        // Only whether each timestamp parses matters; the parsed values are discarded.
        var reconciliationStarted = DateTimeOffset.TryParse(
            await GetStateAsync("replica_reconciliation_started_utc"), out _);
        var reconciliationCompleted = DateTimeOffset.TryParse(
            await GetStateAsync("replica_reconciliation_completed_utc"), out _);
        // Precedence is top to bottom. Schema incompatibility beats all. Local-only mode looks
        // only at setup and Firebird or processing work. A workstation node is always local_only.
        // After that come configuration, remote contract state, failures with a recorded error,
        // outstanding work and an unfinished reconciliation, then ready or synchronized by whether
        // any success was recorded. E.g. failed=2 with a blank last_error falls through to
        // working.
        var status = !_schemaCompatibility.IsCompatible ? "incompatible"
            : _options.LocalOnlyMode
                ? (!setupCompleted
                    ? "not_configured"
                    : waitingFirebird + processing > 0 ? "working" : "ready")
            : node.Role == "workstation"
                ? "local_only"
            : !configured ? "not_configured"
            : string.Equals(remoteContractState, "unavailable", StringComparison.Ordinal)
                ? "contingency"
            : string.Equals(remoteContractState, "error", StringComparison.Ordinal)
                ? "error"
            : failed > 0 && !string.IsNullOrWhiteSpace(lastError) ? "error"
            : pending + processing + failed > 0
                ? "working"
            : (reconciliationStarted && !reconciliationCompleted) ? "working"
            : lastSuccess is null ? "ready" : "synchronized";
        // In local-only mode only Firebird-bound rows are shown as pending, and the route reported
        // below is firebird.
        var visiblePending = _options.LocalOnlyMode ? waitingFirebird : pending;
        return new EdgeStatus(status, visiblePending, processing, failed, lastSuccess,
            string.IsNullOrWhiteSpace(lastError) ? null : lastError,
            _schemaCompatibility.ContractVersion, _schemaCompatibility.LocalSchemaVersion,
            _schemaCompatibility.IsCompatible ? "compatible" : "incompatible",
            _schemaCompatibility.Issues, remoteContractVersion, node.Role,
            _options.LocalOnlyMode
                ? "firebird"
                : ProductEdgeRoles.SyncRoute(node.Role));
    }
    /// <summary>
    /// Returns at most limit entries, newest first by row id; timestamps are parsed from stored
    /// strings and operation_id may be null.
    /// </summary>
    public async Task<IReadOnlyList<EdgeLog>> ReadLogsAsync(int limit)
    {
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT timestamp_utc,level,phase,message,operation_id FROM sync_log ORDER BY id DESC LIMIT $limit;";
        command.Parameters.AddWithValue("$limit", limit);
        var logs = new List<EdgeLog>();
        await using var reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync()) logs.Add(new EdgeLog(DateTimeOffset.Parse(reader.GetString(0)), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.IsDBNull(4) ? null : reader.GetString(4)));
        return logs;
    }
    /// <summary>
    /// Stores a UTC round-trip timestamp and, in the same command, deletes all but the newest 5000
    /// rows, so the log stays at that size; a null operationId is stored as SQL NULL.
    /// </summary>
    public async Task WriteLogAsync(string level,string phase,string message,string? operationId=null){await using var connection=new SqliteConnection(ConnectionString);await connection.OpenAsync();await using var command=connection.CreateCommand();command.CommandText="INSERT INTO sync_log(timestamp_utc,level,phase,message,operation_id) VALUES($time,$level,$phase,$message,$operation); DELETE FROM sync_log WHERE id NOT IN (SELECT id FROM sync_log ORDER BY id DESC LIMIT 5000);";command.Parameters.AddWithValue("$time",DateTimeOffset.UtcNow.ToString("O"));command.Parameters.AddWithValue("$level",level);command.Parameters.AddWithValue("$phase",phase);command.Parameters.AddWithValue("$message",message);command.Parameters.AddWithValue("$operation",operationId??(object)DBNull.Value);await command.ExecuteNonQueryAsync();}
    /// <summary>
    /// Uses the caller's open connection rather than opening its own.
    /// </summary>
    private async Task RecoverInterruptedAsync(SqliteConnection connection)
    {
        // Marks outbox rows stuck in processing with a lease older than two minutes as failed and
        // clears the lease; the comparison is between ISO 8601 strings, so leased_utc must be
        // stored in the same format.
        await using var command=connection.CreateCommand();command.CommandText="UPDATE outbox SET status='failed', leased_utc=NULL, last_error='Recovered after service interruption' WHERE status='processing' AND leased_utc < $stale;";command.Parameters.AddWithValue("$stale",DateTimeOffset.UtcNow.AddMinutes(-2).ToString("O"));await command.ExecuteNonQueryAsync();
    }
    private async Task SetStateAsync(string key,string value)
    {
        await using var connection=new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command=connection.CreateCommand();
        // Upsert: inserts a new key or overwrites its value, so each key holds one value.
        command.CommandText="INSERT INTO edge_state(key,value) VALUES($key,$value) ON CONFLICT(key) DO UPDATE SET value=$value;";
        command.Parameters.AddWithValue("$key",key);
        command.Parameters.AddWithValue("$value",value);
        await command.ExecuteNonQueryAsync();
    }
    private async Task<string?> GetStateAsync(string key)
    {
        await using var connection=new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command=connection.CreateCommand();
        command.CommandText="SELECT value FROM edge_state WHERE key=$key;";
        command.Parameters.AddWithValue("$key",key);
        // Yields null when the key is absent or the stored value is not text.
        return await command.ExecuteScalarAsync() as string;
    }
    /// <summary>
    /// Cancellations, timeouts, I/O errors, HTTP errors without a status code, and 408, 429, 500,
    /// 502, 503 or 504 count as transient; any other exception or status, such as 400 or 401, does
    /// not.
    /// </summary>
    private static bool IsTransientCloudFailure(Exception error)
    {
        if (error is TaskCanceledException or TimeoutException or IOException)
            return true;
        if (error is not HttpRequestException httpError) return false;
        if (!httpError.StatusCode.HasValue)
            return true;
        return httpError.StatusCode.Value is
            System.Net.HttpStatusCode.RequestTimeout
            or System.Net.HttpStatusCode.TooManyRequests
            or System.Net.HttpStatusCode.InternalServerError
            or System.Net.HttpStatusCode.BadGateway
            or System.Net.HttpStatusCode.ServiceUnavailable
            or System.Net.HttpStatusCode.GatewayTimeout;
    }
    /// <summary>
    /// Collects the distinct string entries of the permissions array, skipping non-string items; a
    /// missing or non-array property gives an empty set.
    /// </summary>
    internal static HashSet<string> ValidateEmployeePermissions(JsonObject source)
    {
        var permissions = new HashSet<string>(StringComparer.Ordinal);
        if (source?["permissions"] is not JsonArray array) return permissions;
        foreach (var node in array)
        {
            if (node is not JsonValue value || !value.TryGetValue<string>(out var text)) continue;
            permissions.Add(text);
        }

        return permissions;
    }

    /// <summary>
    /// Derives a 32-byte PBKDF2-SHA256 hash with 210,000 iterations and a fresh 16-byte random
    /// salt, both returned as Base64; a null or empty secret gives a null hash and salt. The random
    /// salt makes the same secret hash differently on each call.
    /// </summary>
    internal static string? HashEmployeeSecret(string? secret, out string? salt)
    {
        if (string.IsNullOrEmpty(secret)) { salt = null; return null; }
        var bytes = RandomNumberGenerator.GetBytes(16);
        salt = Convert.ToBase64String(bytes);
        return Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
            secret, bytes, 210_000, HashAlgorithmName.SHA256, 32));
    }

    /// <summary>
    /// Trims a string field and writes the result back into source. A missing or JSON null field
    /// gives null, and blank text becomes an explicit null. A non-string value, or text longer than
    /// maximum after trimming, throws.
    /// </summary>
    internal static string? CleanEmployeeField(JsonObject source, string key, int maximum)
    {
        if (source[key] is null) return null;
        if (source[key] is not JsonValue value || !value.TryGetValue<string>(out var text))
            throw new InvalidOperationException($"Employee field '{key}' is invalid.");
        text = text.Trim();
        if (text.Length == 0) { source[key] = null; return null; }
        if (text.Length > maximum)
            throw new InvalidOperationException($"Employee field '{key}' cannot exceed {maximum} characters.");
        source[key] = text;
        return text;
    }

    /// <summary>
    /// Uses the same derivation as HashEmployeeSecret: a random 16-byte salt, 210,000 PBKDF2-SHA256
    /// iterations and a 32-byte Base64 result, with null for empty input.
    /// </summary>
    internal static string? HashEmployeeSalt(string? secret, out string? salt)
    {
        if (string.IsNullOrEmpty(secret)) { salt = null; return null; }
        var bytes = RandomNumberGenerator.GetBytes(16);
        salt = Convert.ToBase64String(bytes);
        return Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
            secret, bytes, 210_000, HashAlgorithmName.SHA256, 32));
    }

}
