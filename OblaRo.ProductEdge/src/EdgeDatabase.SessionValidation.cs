/*
 * Validates a local access token by hashing it and looking up the matching employee session
 * together with its credential flags and stored employee record, then builds a LocalAuthResult
 * from them. If no employee session matches, the same token is passed to the administrator-session
 * check. If the session has expired, store access is disabled, the record is marked inactive or
 * its JSON cannot be parsed, the session is revoked before null is returned. A successful check
 * also stamps the session's last-seen time.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// Returns null for any token that fails a check; expired, inactive or unreadable sessions are
    /// also revoked so later calls fail at the hash lookup. A token with no employee session is
    /// checked against the local administrator sessions.
    /// </summary>
    public async Task<LocalAuthResult?> ValidateLocalSessionAsync(string accessToken)
    {
        // Only exactly 64 lowercase hex characters pass, so uppercase hex and any other text
        // return null without touching the database.
        if (string.IsNullOrWhiteSpace(accessToken) || accessToken.Length != 64 ||
            !Regex.IsMatch(accessToken, "^[0-9a-f]{64}$")) return null;
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText =
@"SELECT session.store_id,session.employee_id,session.expires_utc,credential.username,
       credential.store_access_enabled,credential.clock_time_enabled,credential.point_of_sale_enabled,
       record.payload_json
FROM local_sessions session
JOIN local_credentials credential ON credential.store_id=session.store_id AND credential.employee_id=session.employee_id
JOIN local_records record ON record.entity='store_employees' AND record.store_id=session.store_id AND record.record_id=session.employee_id
WHERE session.token_hash=$hash
LIMIT 1;";
        // The lookup compares the token's hash against token_hash; the raw token is not used in
        // the query.
        command.Parameters.AddWithValue("$hash", HashAccessToken(accessToken));
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            await reader.DisposeAsync();
            // No employee session matched, so the same token is tried as a local administrator
            // session.
            return await ValidateLocalAdministratorSessionAsync(accessToken);
        }

        var storeId = reader.GetString(0);
        var employeeId = reader.GetString(1);
        // Rejection covers three cases: expiry text that does not parse, an expiry at or before
        // now (an expiry equal to the current instant fails), or store access disabled in column
        // 4.
        if (!DateTimeOffset.TryParse(reader.GetString(2), out var expiresUtc) || expiresUtc <= DateTimeOffset.UtcNow ||
            !reader.GetBoolean(4))
        {
            await reader.DisposeAsync();
            await RevokeLocalSessionAsync(accessToken);
            return null;
        }

        // A null username becomes empty text; the other columns are read without null checks.
        var username = reader.IsDBNull(3) ? "" : reader.GetString(3);
        var accessEnabled = reader.GetBoolean(4);
        var clockEnabled = reader.GetBoolean(5);
        var posEnabled = reader.GetBoolean(6);
        var payloadText = reader.GetString(7);
        // All columns are copied out first so the reader can be closed before the payload is
        // parsed and the session is updated.
        await reader.DisposeAsync();
        try
        {
            using var payload = JsonDocument.Parse(payloadText);
            var root = payload.RootElement;
            // Only an explicit JSON false deactivates; a missing is_active or any other value
            // counts as active.
            if (root.TryGetProperty("is_active", out var active) && active.ValueKind == System.Text.Json.JsonValueKind.False)
            {
                await RevokeLocalSessionAsync(accessToken);
                return null;
            }
            // Missing fields default to empty text.
            var organizationId = root.TryGetProperty("organization_id", out var org) ? org.GetString() ?? "" : "";
            var firstName = root.TryGetProperty("first_name", out var first) ? first.GetString() ?? "" : "";
            var lastName = root.TryGetProperty("last_name", out var last) ? last.GetString() ?? "" : "";
            var occupation = root.TryGetProperty("occupation", out var occ) ? occ.GetString() ?? "other" : "other";
            // Non-string items are dropped and duplicates removed, so ["a",1,"a","b"] gives a and
            // b.
            var permissions = root.TryGetProperty("permissions", out var perms) && perms.ValueKind == System.Text.Json.JsonValueKind.Array
                ? perms.EnumerateArray().Where(item => item.ValueKind == System.Text.Json.JsonValueKind.String).Select(item => item.GetString()!).Distinct().ToArray()
                : Array.Empty<string>();

            await using var update = connection.CreateCommand();
            update.CommandText = "UPDATE local_sessions SET last_seen_utc=$now WHERE token_hash=$hash;";
            // The round-trip "O" format stores the last-use time as ISO 8601 text with its offset.
            update.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
            update.Parameters.AddWithValue("$hash", HashAccessToken(accessToken));
            await update.ExecuteNonQueryAsync();

            var config = await GetSystemNodeConfigurationAsync();
            // Store name and code are filled only when this node's configured store is the
            // session's store; otherwise both stay empty.
            var localStoreName = config.StoreId == storeId ? config.StoreName ?? "" : "";
            var localStoreCode = config.StoreId == storeId ? config.StoreCode ?? "" : "";
            return new LocalAuthResult(
                employeeId, storeId, organizationId, localStoreName, localStoreCode, username, firstName, lastName,
                occupation, permissions, accessEnabled, clockEnabled, posEnabled, accessToken, expiresUtc);
        }
        catch (JsonException)
        {
            // A payload that cannot be parsed revokes the session, just as an expired one does.
            await RevokeLocalSessionAsync(accessToken);
            return null;
        }
    }
}
