using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Isql;

namespace OblaRo.ProductEdge.Testing;

/// <summary>
/// A test database on this machine's Firebird server (SYSDBA, masterkey), made from the shipped
/// schema files in OblaRo.ProductEdge/schema; compiled into each test project that makes its own.
/// </summary>
internal static class SchemaDatabase
{
    public static string Connection(string file) => new FbConnectionStringBuilder
    { DataSource = "127.0.0.1", Port = 3050, Database = file, UserID = "SYSDBA", Password = "masterkey", Charset = "UTF8", Pooling = false }.ConnectionString;

    public static async Task CreateAsync(string file, params string[] schemas)
    {
        await FbConnection.CreateDatabaseAsync(Connection(file));
        var folder = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(folder, "OblaRo.ProductEdge", "schema"))) folder = Path.GetDirectoryName(folder)!;
        await using var connection = new FbConnection(Connection(file));
        await connection.OpenAsync();
        foreach (var schema in schemas)
        {
            var script = new FbScript(await File.ReadAllTextAsync(Path.Combine(folder, "OblaRo.ProductEdge", "schema", schema)));
            script.Parse();
            var batch = new FbBatchExecution(connection);
            batch.AppendSqlStatements(script);
            await batch.ExecuteAsync();
        }
    }
}
