/*
 * Tells tests where the test Firebird databases are (the OBLARO_TEST_FIREBIRD_DIR environment
 * variable, or a default folder), builds connection strings to them, and runs single statements
 * against POS.FDB. It also makes Product Edge options whose data folder is new for each call. Each
 * ExecuteAsync opens its own connection and disposes it when done.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge.Tests;

/// <summary>
/// The test Firebird databases that scripts/test.sh creates, and a fresh Product Edge data folder
/// per test.
/// </summary>
internal static class TestStore
{
    internal static string FirebirdDirectory =>
        Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_DIR") ?? "/var/lib/firebird/3.0/data/oblaro-test";

    internal static string MainDatabase => Path.Combine(FirebirdDirectory, "POS.FDB");

    /// <summary>
    /// With pooling off, disposing a connection closes it at the server instead of keeping it in a
    /// pool.
    /// </summary>
    internal static string ConnectionString(string file = "POS.FDB") => new FbConnectionStringBuilder
    {
        DataSource = "127.0.0.1", Port = 3050, Database = Path.Combine(FirebirdDirectory, file),
        UserID = "SYSDBA", Password = "masterkey", Charset = "UTF8", Pooling = false
    }.ConnectionString;

    internal static async Task ExecuteAsync(string sql, params (string Name, object? Value)[] parameters)
    {
        await using var connection = new FbConnection(ConnectionString());
        await connection.OpenAsync();
        await using var command = new FbCommand(sql, connection);
        // A null value is sent as DBNull.Value, so it binds as SQL NULL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    internal static IOptions<EdgeOptions> Options()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call gets its own empty
        // folder and tests share no data.
        var folder = Path.Combine(Path.GetTempPath(), "oblaro-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return Microsoft.Extensions.Options.Options.Create(new EdgeOptions { DataDirectory = folder, ListenUrl = "http://127.0.0.1:47831" });
    }
}
