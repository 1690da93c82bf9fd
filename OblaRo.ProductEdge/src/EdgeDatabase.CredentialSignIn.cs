/*
 * Checks a local administrator's username and password against credentials kept in the edge node's
 * SQLite database and, if they match, issues a session that is valid only on this node. Input is
 * checked first, then the requested store is matched against the node's configured store. The
 * credential row is looked up by normalized username, the password is verified with PBKDF2-SHA256,
 * and the employee's JSON record supplies organization, names, occupation and permissions. A
 * random token is created and only its hash is written to local_sessions. The raw token is
 * returned with a twelve-hour expiry.
 */
using OblaRo.PrinterDiscovery;
using System;
using System.Buffers.Binary;
using System.Buffers;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.IO.Enumeration;
using System.IO.Compression;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SQLitePCL;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// Returns null for every rejection, so callers cannot tell a bad password from a missing or
    /// inactive account.
    /// </summary>
    public async Task<LocalAuthResult?> AuthenticateLocalAdministratorAsync(LocalAuthRequest input)
    {
        // A blank StoreId means no store filter, not an invalid request.
        var storeId = string.IsNullOrWhiteSpace(input.StoreId) ? null : input.StoreId;
        // Only the username is rejected when whitespace; a password of spaces passes this check
        // and goes to hashing.
        if ((storeId is not null && !Guid.TryParse(storeId, out _)) || string.IsNullOrWhiteSpace(input.Username) || string.IsNullOrEmpty(input.Password))
        {
            return null;
        }
        // The configured node's store is authoritative.
        var configuration = await GetSystemNodeConfigurationAsync();
        if (!string.IsNullOrWhiteSpace(configuration.StoreId))
        {
            // For example, if the caller asks for store A on a node configured for store B, the
            // result is null. A caller that gives no store is bound to B.
            if (storeId is not null && !string.Equals(storeId, configuration.StoreId, StringComparison.Ordinal))
            {
                return null;
            }
            storeId = configuration.StoreId;
        }
        await using var connection = new SqliteConnection(ConnectionString);
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        // A local credential is valid only for its assigned store. Querying by username/store first
        // keeps this edge lookup independent of the operator-provided password hash work.
        command.CommandText = "SELECT store_id,employee_id,username,password_hash,password_salt,store_access_enabled,clock_time_enabled,point_of_sale_enabled FROM local_credentials WHERE username=$username AND store_access_enabled=1 AND ($store IS NULL OR store_id=$store) LIMIT 2;";
        // When storeId is null, DBNull makes "$store IS NULL" true, so credentials from any store
        // match. LIMIT 2 returns just enough rows to spot an ambiguous username.
        command.Parameters.AddWithValue("$store", (object?)storeId ?? DBNull.Value);
        // Stored usernames are matched after trimming and lowercasing, so "  Admin" finds "admin".
        command.Parameters.AddWithValue("$username", input.Username.Trim().ToLowerInvariant());
        await using var reader = await command.ExecuteReaderAsync();
        // The reader is disposed before the two-argument call so that no open reader is left on
        // this connection. That call receives the store id already resolved above.
        if (!await reader.ReadAsync() || reader.IsDBNull(3) || reader.IsDBNull(4))
        {
            await reader.DisposeAsync();
            return await AuthenticateLocalAdministratorAsync(input, storeId);
        }
        var storeIdentifier = reader.GetString(0);
        var employee = reader.GetString(1);
        var username = reader.GetString(2);
        var hash = reader.GetString(3);
        var salt = reader.GetString(4);
        var storeAccess = reader.GetBoolean(5);
        var clockAccess = reader.GetBoolean(6);
        var pointOfSaleAccess = reader.GetBoolean(7);
        // The second row is read only when no store was resolved. With a store filter, the first
        // row is used.
        if (storeId is null && await reader.ReadAsync())
        {
            // Without a configured store, refuse an ambiguous match so a duplicate credential
            // cannot be activated for the wrong store by accident.
            return null;
        }
        byte[] expectedHash;
        byte[] salty;
        try
        {
            // Malformed base64 in either column is handled as a failed sign-in, not thrown.
            expectedHash = Convert.FromBase64String(hash);
            salty = Convert.FromBase64String(salt);
        }
        catch (FormatException)
        {
            return null;
        }
        // The output length follows the stored hash, so a 32-byte stored hash gives a 32-byte
        // derivation. The iteration count and algorithm must match those used when the hash was
        // created.
        var actualHash = Rfc2898DeriveBytes.Pbkdf2(input.Password, salty, 210_000, HashAlgorithmName.SHA256, expectedHash.Length);
        // The comparison takes constant time whatever the content, which avoids leaking how many
        // leading bytes matched.
        if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
        {
            return null;
        }
        // The credential reader must be closed before the next command runs on the same
        // connection.
        await reader.DisposeAsync();

        await using var employeeCommand = connection.CreateCommand();
        // Synced admin credentials authenticate the account, but the local employee record owns
        // organization assignment, name, and store-design permissions. Missing records
        // fail closed so a stale credential cannot acquire unexpected administrator authority.
        employeeCommand.CommandText = "SELECT payload_json FROM local_records WHERE entity='store_employees' AND store_id=$store AND record_id=$employee;";
        employeeCommand.Parameters.AddWithValue("$store", storeIdentifier);
        employeeCommand.Parameters.AddWithValue("$employee", employee);
        // A missing row, a non-string value or an empty payload all reject the sign-in.
        if (await employeeCommand.ExecuteScalarAsync() is not string payload || string.IsNullOrWhiteSpace(payload))
        {
            return null;
        }
        string organization;
        string[] permissions;
        string first;
        string last;
        string occupation;
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            // Only an explicit false rejects the account; a missing is_active property counts as
            // active.
            if (root.TryGetProperty("is_active", out var activeElement) && activeElement.ValueKind == JsonValueKind.False)
            {
                return null;
            }
            // Missing or JSON-null fields become empty strings. Occupation falls back to "other"
            // instead.
            organization = root.TryGetProperty("organization_id", out var organizationElement) ? organizationElement.GetString() ?? "" : "";
            first = root.TryGetProperty("first_name", out var firstElement) ? firstElement.GetString() ?? "" : "";
            last = root.TryGetProperty("last_name", out var lastElement) ? lastElement.GetString() ?? "" : "";
            occupation = root.TryGetProperty("occupation", out var occupationElement) ? occupationElement.GetString() ?? "other" : "other";
            // Non-string entries are dropped and duplicates removed, so ["a","a",1] becomes ["a"].
            permissions = root.TryGetProperty("permissions", out var permissionsElement) && permissionsElement.ValueKind == JsonValueKind.Array
                ? permissionsElement.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.String).Select(item => item.GetString()!).Distinct().ToArray()
                : Array.Empty<string>();
        }
        catch (JsonException)
        {
            return null;
        }
        // This local node issues its own session so later admin-only local actions keep working
        // on the LAN/offline.
        var localSessionToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var localSessionUtc = DateTimeOffset.UtcNow;
        var localSessionExpiresUtc = localSessionUtc.AddHours(12);
        await using var localSessionCommand = connection.CreateCommand();
        // Persist only the hash. The raw token is returned to the caller once and
        // is never stored in its raw form.
        localSessionCommand.CommandText = "INSERT INTO local_sessions(token_hash,store_id,employee_id,created_utc,expires_utc,last_seen_utc) VALUES($hash,$store,$employee,$now,$expires,$now);";
        localSessionCommand.Parameters.AddWithValue("$hash", HashAccessToken(localSessionToken));
        localSessionCommand.Parameters.AddWithValue("$store", storeIdentifier);
        localSessionCommand.Parameters.AddWithValue("$employee", employee);
        // Timestamps are stored as round-trip ISO 8601 strings.
        localSessionCommand.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        localSessionCommand.Parameters.AddWithValue("$expires", localSessionExpiresUtc.ToString("O"));
        await localSessionCommand.ExecuteNonQueryAsync();
        // The configuration is read again, and store name and code are filled in only when the
        // node's configured store is the authenticated store. Otherwise they are empty strings.
        var systemNode = await GetSystemNodeConfigurationAsync();
        return new LocalAuthResult(employee, storeIdentifier, organization, systemNode.StoreId == storeIdentifier ? systemNode.StoreName ?? "" : "", systemNode.StoreId == storeIdentifier ? systemNode.StoreCode ?? "" : "", username, first, last, occupation, permissions, storeAccess, clockAccess, pointOfSaleAccess, localSessionToken, localSessionExpiresUtc);
    }
}
