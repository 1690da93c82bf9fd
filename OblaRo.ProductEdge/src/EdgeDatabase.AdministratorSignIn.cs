/*
 * Signs a local administrator in against credentials stored in SQLite and opens a session for
 * them. One credential row is found by username, optionally limited to a store, and the supplied
 * password is checked with PBKDF2 and a fixed-time comparison. On success a random token is
 * created, and a row keyed by its hashed form is inserted with a twelve-hour expiry.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace OblaRo.ProductEdge;

public sealed partial class EdgeDatabase
{
    /// <summary>
    /// Returns null for an unknown user, malformed stored Base64 or a wrong password, without
    /// telling which.
    /// </summary>
    public async Task<LocalAuthResult?> AuthenticateLocalAdministratorAsync(LocalAuthRequest input, string? storeId)
    {
        await using SqliteConnection connection = new(ConnectionString);
        // Username is trimmed and lowercased, so " Admin " matches "admin"; a null storeId binds
        // DBNull, making the store filter match any row.
        await connection.OpenAsync();SqliteCommand command = connection.CreateCommand();command.CommandText="SELECT principal_id,organization_id,store_id,username,password_hash,password_salt,\n       first_name,last_name,role\nFROM local_administrator_credentials\nWHERE username=$username AND ($store IS NULL OR store_id=$store)\nLIMIT 1;";command.Parameters.AddWithValue("$username",input.Username.Trim().ToLowerInvariant());command.Parameters.AddWithValue("$store",(object?)storeId ?? DBNull.Value);await using SqliteDataReader reader=await command.ExecuteReaderAsync();
if(!await reader.ReadAsync())return null;byte[] expected,salt;try{expected=Convert.FromBase64String(reader.GetString(4));salt=Convert.FromBase64String(reader.GetString(5));}catch(FormatException){return null;}
// The derived length equals the stored hash length, so both arrays compared have equal length.
byte[] supplied=Rfc2898DeriveBytes.Pbkdf2(input.Password,salt,210000,HashAlgorithmName.SHA256,expected.Length);if(!CryptographicOperations.FixedTimeEquals(supplied,expected))return null;
// The reader is disposed here so the same connection can run the insert.
string principal=reader.GetString(0);string org=reader.GetString(1);string store=reader.GetString(2);string username=reader.GetString(3);string first=reader.GetString(6);string last=reader.GetString(7);await reader.DisposeAsync();
// 32 random bytes become 64 lowercase hex characters.
string token=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();DateTimeOffset expires=DateTimeOffset.UtcNow.AddHours(12);string nowText=DateTimeOffset.UtcNow.ToString("O");
command=connection.CreateCommand();command.CommandText="INSERT INTO local_administrator_sessions(token_hash,principal_id,created_utc,expires_utc,last_seen_utc)\nVALUES($hash,$principal,$now,$expires,$now);";command.Parameters.AddWithValue("$hash",HashAccessToken(token));command.Parameters.AddWithValue("$principal",principal);command.Parameters.AddWithValue("$now",nowText);command.Parameters.AddWithValue("$expires",expires.ToString("O"));await command.ExecuteNonQueryAsync();
SystemNodeConfiguration cfg=await GetSystemNodeConfigurationAsync();
// With configured store "S1" and credential store "S2", store name and code are empty.
return new(principal,store,org,cfg.StoreId==store?cfg.StoreName??"":"",cfg.StoreId==store?cfg.StoreCode??"":"",username,first,last,"administrator",AdministratorPermissions(),true,false,false,token,expires);
}
}
