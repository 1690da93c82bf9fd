using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed record DatabaseTableSummary(String Name, Int64 Rows);
public sealed record DatabaseCatalogPage(Int32 Page, Int32 PageSize, Int32 Pages, Int32 Total, DatabaseTableSummary[] Tables);
public sealed record DatabaseColumn(String Name, String Type, Boolean Nullable);
public sealed record DatabaseTablePage(String Name, DatabaseColumn[] Columns, Int32 Page, Int32 PageSize, Int32 Pages, Int64 Total, Dictionary<String, Object?>[] Rows);

/// <summary>
/// The page arithmetic of the admin listings: pages count from 1, a page holds 1 to 500 rows.
/// </summary>
public sealed class PaginationService
{
    public (Int32 Page, Int32 PageSize) Normalize(Int32 page, Int32 pageSize) => (Math.Max(1, page), Math.Clamp(pageSize, 1, 500));

    public Int64 Skip(Int32 page, Int32 pageSize) => (Int64)(page - 1) * pageSize;

    public Int32 Pages(Int64 total, Int32 pageSize) => (Int32)((total + pageSize - 1) / pageSize);
}

/// <summary>
/// Reads the user tables of the store's POS database (the configured Firebird profile of this
/// node's store). Table and column names are only ever taken from the database's own lists, never
/// from the request.
/// </summary>
public sealed class DatabaseBrowserService(EdgeDatabase database, FirebirdConnectionProfileStore profiles, PaginationService pagination, IOptions<EdgeOptions> options)
{
    public async Task<DatabaseCatalogPage> CatalogAsync(Int32 page, Int32 pageSize, CancellationToken ct)
    {
        (page, pageSize) = pagination.Normalize(page, pageSize);
        await using var connection = await OpenAsync(ct);
        String[] names = await TablesAsync(connection, ct);
        var tables = new List<DatabaseTableSummary>();
        foreach (String name in names.Skip((Int32)pagination.Skip(page, pageSize)).Take(pageSize))
            tables.Add(new(name, await CountAsync(connection, name, ct)));
        return new(page, pageSize, pagination.Pages(names.Length, pageSize), names.Length, [.. tables]);
    }

    /// <summary>Null when the database has no user table of that name.</summary>
    public async Task<DatabaseTablePage?> TableAsync(String name, Int32 page, Int32 pageSize, CancellationToken ct)
    {
        (page, pageSize) = pagination.Normalize(page, pageSize);
        await using var connection = await OpenAsync(ct);
        String? table = await FindTableAsync(connection, name, ct);
        if (table is null) return null;
        DatabaseColumn[] columns = await ColumnsAsync(connection, table, ct);
        Int64 total = await CountAsync(connection, table, ct);
        await using var command = new FbCommand($"SELECT * FROM {Quote(table)} ROWS @first TO @last", connection);
        command.Parameters.AddWithValue("@first", pagination.Skip(page, pageSize) + 1);
        command.Parameters.AddWithValue("@last", pagination.Skip(page, pageSize) + pageSize);
        var rows = new List<Dictionary<String, Object?>>();
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct))
            {
                var row = new Dictionary<String, Object?>(StringComparer.Ordinal);
                for (Int32 index = 0; index < reader.FieldCount; index++)
                    row[reader.GetName(index)] = reader.IsDBNull(index) ? null : reader.GetValue(index);
                rows.Add(row);
            }
        return new(table, columns, page, pageSize, pagination.Pages(total, pageSize), total, [.. rows]);
    }

    internal async Task<FbConnection> OpenAsync(CancellationToken ct)
    {
        var node = await database.GetSystemNodeConfigurationAsync();
        if (String.IsNullOrEmpty(node.OrganizationId) || String.IsNullOrEmpty(node.StoreId))
            throw new InvalidOperationException("Complete the store setup before browsing the POS database.");
        var profile = await profiles.RequireAsync(node.OrganizationId, node.StoreId, ct);
        var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, options.Value).ConnectionString);
        try { await connection.OpenAsync(ct); return connection; }
        catch { await connection.DisposeAsync(); throw; }
    }

    private static async Task<String[]> TablesAsync(FbConnection connection, CancellationToken ct)
    {
        await using var command = new FbCommand("SELECT TRIM(RDB$RELATION_NAME) FROM RDB$RELATIONS WHERE COALESCE(RDB$SYSTEM_FLAG,0)=0 AND RDB$VIEW_BLR IS NULL ORDER BY 1", connection);
        var names = new List<String>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) names.Add(reader.GetString(0));
        return [.. names];
    }

    /// <summary>The database's own spelling of a user table, matched without regard to case.</summary>
    internal static async Task<String?> FindTableAsync(FbConnection connection, String name, CancellationToken ct) =>
        (await TablesAsync(connection, ct)).FirstOrDefault(table => String.Equals(table, name.Trim(), StringComparison.OrdinalIgnoreCase));

    internal static async Task<DatabaseColumn[]> ColumnsAsync(FbConnection connection, String table, CancellationToken ct)
    {
        await using var command = new FbCommand("SELECT TRIM(RF.RDB$FIELD_NAME), F.RDB$FIELD_TYPE, RF.RDB$NULL_FLAG FROM RDB$RELATION_FIELDS RF JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME=RF.RDB$FIELD_SOURCE WHERE RF.RDB$RELATION_NAME=@table ORDER BY RF.RDB$FIELD_POSITION", connection);
        command.Parameters.AddWithValue("@table", table);
        var columns = new List<DatabaseColumn>();
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            columns.Add(new(reader.GetString(0), TypeName(Convert.ToInt32(reader.GetValue(1))), reader.IsDBNull(2) || Convert.ToInt32(reader.GetValue(2)) == 0));
        return [.. columns];
    }

    private static async Task<Int64> CountAsync(FbConnection connection, String table, CancellationToken ct)
    {
        await using var command = new FbCommand($"SELECT COUNT(*) FROM {Quote(table)}", connection);
        return Convert.ToInt64(await command.ExecuteScalarAsync(ct));
    }

    /// <summary>Only for names read from the database's own lists.</summary>
    internal static String Quote(String identifier) => "\"" + identifier.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";

    private static String TypeName(Int32 type) => type switch
    {
        7 => "SMALLINT", 8 => "INTEGER", 10 => "FLOAT", 12 => "DATE", 13 => "TIME", 14 => "CHAR", 16 => "BIGINT", 23 => "BOOLEAN",
        27 => "DOUBLE PRECISION", 35 => "TIMESTAMP", 37 => "VARCHAR", 261 => "BLOB", _ => type.ToString(System.Globalization.CultureInfo.InvariantCulture)
    };
}
