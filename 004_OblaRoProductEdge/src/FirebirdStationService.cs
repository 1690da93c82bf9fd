using System.Globalization;
using System.Reflection;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>
/// Reads the STATION rows. Each column fills the document property of the same name (case
/// ignored); columns without a property are skipped and missing columns keep the defaults.
/// </summary>
public sealed class FirebirdStationService(FirebirdConnectionProfileStore profiles)
{
    public Task<IReadOnlyList<FirebirdStationDocument>> ReadAsync(string organizationId, string storeId, CancellationToken ct)
        => FirebirdDocumentRows.ReadAsync<FirebirdStationDocument>(profiles, organizationId, storeId, "STATION", ct);
}

/// <summary>
/// Reads the PAYSERVER rows the same way as FirebirdStationService.
/// </summary>
public sealed class FirebirdPaymentServerService(FirebirdConnectionProfileStore profiles)
{
    public Task<IReadOnlyList<FirebirdPaymentServerDocument>> ReadAsync(string organizationId, string storeId, CancellationToken ct)
        => FirebirdDocumentRows.ReadAsync<FirebirdPaymentServerDocument>(profiles, organizationId, storeId, "PAYSERVER", ct);
}

internal static class FirebirdDocumentRows
{
    internal static async Task<IReadOnlyList<T>> ReadAsync<T>(FirebirdConnectionProfileStore profiles, string organizationId, string storeId, string table, CancellationToken ct) where T : new()
    {
        var p = await profiles.RequireAsync(organizationId, storeId, ct);
        await using var db = new FbConnection(new FbConnectionStringBuilder { Database = p.Database, DataSource = p.Host, Port = p.Port, UserID = p.User, Password = p.Password, Charset = p.Charset, Pooling = false, NoDatabaseTriggers = true, ConnectionTimeout = 10, CommandTimeout = 30 }.ToString());
        await db.OpenAsync(ct);
        await using var tx = await db.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency }, ct);
        // Soft-deleted rows are left out where the table is archivable and has the DELETED column.
        var deleted = FirebirdSoftDelete.Entities.Values.Contains(table) && await FirebirdSoftDelete.HasColumnAsync(db, tx, table, ct) ? " WHERE COALESCE(DELETED,0)=0" : "";
        await using var command = new FbCommand("SELECT * FROM " + table + deleted + " ORDER BY ID", db, tx);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(x => x.CanWrite)
            .ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
        var rows = new List<T>();
        while (await reader.ReadAsync(ct))
        {
            var row = new T();
            for (var i = 0; i < reader.FieldCount; i++)
            {
                if (reader.IsDBNull(i) || !properties.TryGetValue(reader.GetName(i).Trim(), out var property)) continue;
                var value = reader.GetValue(i);
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                // Flags are stored as numbers, so any non-zero value reads as true.
                property.SetValue(row, type == typeof(bool) ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) != 0
                    : type == typeof(string) ? Convert.ToString(value, CultureInfo.InvariantCulture)!.Trim()
                    : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            }
            rows.Add(row);
        }
        return rows;
    }
}
