using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>
/// Reads the STATION rows. Each column fills the document property of the same name (case
/// ignored), or the one whose [Column] names it; columns without a property are skipped and
/// missing columns keep the defaults.
/// </summary>
public sealed class FirebirdStationService(FirebirdConnectionProfileStore profiles)
{
    /// <summary>Each row carries the checksum SaveAsync and ArchiveAsync compare with.</summary>
    public Task<IReadOnlyList<FirebirdStationDocument>> ReadAsync(string organizationId, string storeId, CancellationToken ct)
        => FirebirdDocumentRows.ReadAsync<FirebirdStationDocument>(profiles, organizationId, storeId, "STATION", ct);

    /// <summary>Inserts a station (no id) or updates the one read with the expected checksum.</summary>
    public Task<FirebirdStationDocument> SaveAsync(string organizationId, string storeId, FirebirdStationDocument input, CancellationToken ct)
        => FirebirdDocumentRows.SaveAsync(profiles, organizationId, storeId, "STATION", input, input.Id, input.ExpectedChecksum, ct);

    /// <summary>Archives the station read with the expected checksum; a station changed since is refused.</summary>
    public async Task ArchiveAsync(string organizationId, string storeId, FirebirdArchiveRequest input, CancellationToken ct)
        => await FirebirdSoftDelete.ArchiveAsync(await profiles.RequireAsync(organizationId, storeId, ct), "STATION", input.Id, input.ExpectedChecksum,
            async (_, _) => (await ReadAsync(organizationId, storeId, ct)).SingleOrDefault(row => row.Id == input.Id)?.Checksum, ct);
}

/// <summary>
/// Reads the PAYSERVER rows the same way as FirebirdStationService, and saves a document into the
/// columns named as its properties.
/// </summary>
public sealed class FirebirdPaymentServerService(FirebirdConnectionProfileStore profiles)
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    public Task<IReadOnlyList<FirebirdPaymentServerDocument>> ReadAsync(string organizationId, string storeId, CancellationToken ct)
        => FirebirdDocumentRows.ReadAsync<FirebirdPaymentServerDocument>(profiles, organizationId, storeId, "PAYSERVER", ct);

    public async Task<FirebirdPaymentServerDocument> SaveAsync(string organizationId, string storeId, FirebirdPaymentServerDocument input, CancellationToken ct)
    {
        if (input.IpPort is < 0 or > 65535) throw new InvalidOperationException("Enter a valid payment server port.");
        await _gate.WaitAsync(ct);
        try
        {
            return await FirebirdDocumentRows.SaveAsync(profiles, organizationId, storeId, "PAYSERVER", input, input.Id, input.ExpectedChecksum, ct);
        }
        finally
        {
            _gate.Release();
        }
    }
}

internal static class FirebirdDocumentRows
{
    private static readonly string[] Keys = ["Id", "Checksum", "ExpectedChecksum"];

    internal static async Task<IReadOnlyList<T>> ReadAsync<T>(FirebirdConnectionProfileStore profiles, string organizationId, string storeId, string table, CancellationToken ct) where T : new()
    {
        await using var db = await OpenAsync(profiles, organizationId, storeId, ct);
        await using var tx = await db.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency }, ct);
        return await ReadRowsAsync<T>(db, tx, table, null, ct);
    }

    /// <summary>
    /// Inserts (no id: the next AUTOSEQ id) or updates the row; an update must carry the checksum
    /// the caller read. Each writable property goes to the column of the same name where the table
    /// has one; flags are stored as 1 or 0.
    /// </summary>
    internal static async Task<T> SaveAsync<T>(FirebirdConnectionProfileStore profiles, string organizationId, string storeId, string table, T input, int? id, string expectedChecksum, CancellationToken ct) where T : new()
    {
        await using var db = await OpenAsync(profiles, organizationId, storeId, ct);
        await using var tx = await FirebirdCustomerSql.WriteTransactionAsync(db, ct);
        var update = id is > 0;
        var key = update ? id!.Value : await FirebirdCustomerSql.NextIdAsync(db, tx, table, ct);
        var current = (await ReadRowsAsync<T>(db, tx, table, key, ct)).SingleOrDefault();
        if (update)
        {
            if (current is null) throw new InvalidOperationException($"The {table} record no longer exists. Refresh the list.");
            if (string.IsNullOrWhiteSpace(expectedChecksum)) throw new InvalidOperationException($"Reopen the {table} record before changing it.");
            FirebirdCustomerSql.EnsureNotChanged(Checksum(current), expectedChecksum, table);
        }
        else if (current is not null) throw new InvalidOperationException($"The assigned {table} ID already exists. Refresh and try again.");
        var columns = await ColumnsAsync(db, tx, table, ct);
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(x => x.CanWrite && !Keys.Contains(x.Name) && columns.Contains(Column(x))).ToArray();
        var names = properties.Select(x => FirebirdCustomerSql.Quote(columns.First(column => string.Equals(column, Column(x), StringComparison.OrdinalIgnoreCase)))).ToArray();
        await using (var command = new FbCommand(update
            ? $"UPDATE {table} SET " + (names.Length == 0 ? "ID=ID" : string.Join(',', names.Select((name, i) => $"{name}=@p{i}"))) + " WHERE ID=@id"
            : $"INSERT INTO {table} (ID" + string.Concat(names.Select(name => "," + name)) + ") VALUES (@id" + string.Concat(names.Select((_, i) => $",@p{i}")) + ")", db, tx))
        {
            command.Parameters.AddWithValue("@id", key);
            for (var i = 0; i < properties.Length; i++)
            {
                var value = properties[i].GetValue(input);
                command.Parameters.AddWithValue($"@p{i}", value is bool flag ? (short)(flag ? 1 : 0) : value is string text ? text.Trim() : value ?? DBNull.Value);
            }
            if (await command.ExecuteNonQueryAsync(ct) != 1)
                throw new InvalidOperationException($"Firebird did not save exactly one {table} record.");
        }
        var saved = (await ReadRowsAsync<T>(db, tx, table, key, ct)).Single();
        await tx.CommitAsync(ct);
        return saved;
    }

    /// <summary>The column a property is stored in: its [Column] name, or else its own name.</summary>
    private static string Column(PropertyInfo property) => property.GetCustomAttribute<ColumnAttribute>()?.Name ?? property.Name;

    private static async Task<FbConnection> OpenAsync(FirebirdConnectionProfileStore profiles, string organizationId, string storeId, CancellationToken ct)
    {
        var p = await profiles.RequireAsync(organizationId, storeId, ct);
        var db = new FbConnection(new FbConnectionStringBuilder { Database = p.Database, DataSource = p.Host, Port = p.Port, UserID = p.User, Password = p.Password, Charset = p.Charset, Pooling = false, NoDatabaseTriggers = true, ConnectionTimeout = 10, CommandTimeout = 30 }.ToString());
        await db.OpenAsync(ct);
        return db;
    }

    private static async Task<HashSet<string>> ColumnsAsync(FbConnection db, FbTransaction tx, string table, CancellationToken ct)
    {
        await using var command = new FbCommand("SELECT TRIM(RDB$FIELD_NAME) FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME=@table", db, tx);
        command.Parameters.AddWithValue("@table", table);
        HashSet<string> columns = new(StringComparer.OrdinalIgnoreCase);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) columns.Add(reader.GetString(0).Trim());
        return columns;
    }

    /// <summary>
    /// The checksum covers the row as read, with both checksum properties blank.
    /// </summary>
    private static string Checksum<T>(T row) => typeof(T).GetProperty("Checksum")?.GetValue(row) as string ?? "";

    private static async Task<IReadOnlyList<T>> ReadRowsAsync<T>(FbConnection db, FbTransaction tx, string table, int? id, CancellationToken ct) where T : new()
    {
        // Soft-deleted rows are left out where the table is archivable and has the DELETED column.
        var deleted = FirebirdSoftDelete.Entities.Values.Contains(table) && await FirebirdSoftDelete.HasColumnAsync(db, tx, table, ct) ? " AND COALESCE(DELETED,0)=0" : "";
        await using var command = new FbCommand("SELECT * FROM " + table + " WHERE " + (id is null ? "1=1" : "ID=@id") + deleted + " ORDER BY ID", db, tx);
        if (id is not null) command.Parameters.AddWithValue("@id", id.Value);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => x.CanWrite)
            .ToDictionary(Column, StringComparer.OrdinalIgnoreCase);
        var rows = new List<T>();
        while (await reader.ReadAsync(ct))
        {
            var row = new T();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (reader.IsDBNull(i) || !properties.TryGetValue(reader.GetName(i).Trim(), out var property) || Keys.Skip(1).Contains(property.Name)) continue;
                var value = reader.GetValue(i);
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                // Flags are stored as numbers, so any non-zero value reads as true.
                property.SetValue(row, type == typeof(bool) ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0
                    : type == typeof(string) ? Convert.ToString(value, CultureInfo.InvariantCulture)!.Trim()
                    : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }
            typeof(T).GetProperty("Checksum")?.SetValue(row, FirebirdCustomerSql.Checksum(row));
            rows.Add(row);
        }
        return rows;
    }
}
