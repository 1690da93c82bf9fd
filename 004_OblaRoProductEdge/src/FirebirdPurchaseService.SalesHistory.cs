using System.Globalization;
using FirebirdSql.Data.FirebirdClient;
using static OblaRo.ProductEdge.FirebirdCustomerSql;

namespace OblaRo.ProductEdge;

public sealed partial class FirebirdPurchaseService
{
    /// <summary>
    /// The item's quantity sold (DETSALE.CANT) over the last 7, 15, 21, 30, 45 and 60 days and in
    /// all, read from the sales database that PELRAVEL.DAT names.
    /// </summary>
    public async Task<FirebirdPurchaseSalesHistory> ReadSalesHistoryAsync(string organizationId, string storeId, int itemId, CancellationToken cancellationToken = default)
    {
        if (itemId <= 0) throw new InvalidOperationException("Select a saved item.");
        var profile = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        var builder = BuildConnection(profile, new EdgeOptions());
        builder.Database = await ResolveSalesDatabaseAsync(profile, cancellationToken);
        await using var connection = new FbConnection(builder.ConnectionString);
        await connection.OpenAsync(cancellationToken);
        await using var transaction = await ReadTransactionAsync(connection, cancellationToken);
        int[] periods = [7, 15, 21, 30, 45, 60];
        await using var command = new FbCommand("SELECT " + string.Join(",", periods.Select(days => $"COALESCE(SUM(CASE WHEN D.XDATE>@d{days} THEN D.CANT ELSE 0 END),0)"))
            + ",COALESCE(SUM(D.CANT),0) FROM DETSALE D WHERE D.ID=@itemId", connection, transaction);
        command.Parameters.AddWithValue("@itemId", itemId);
        var today = DateTime.Today;
        foreach (var days in periods) command.Parameters.Add(new FbParameter($"@d{days}", FbDbType.Date) { Value = today.AddDays(-days) });
        var sold = new decimal[periods.Length + 1];
        await using (var reader = await command.ExecuteReaderAsync(cancellationToken))
        {
            await reader.ReadAsync(cancellationToken);
            for (var index = 0; index < sold.Length; index++) sold[index] = Convert.ToDecimal(reader.GetValue(index), CultureInfo.InvariantCulture);
        }
        await transaction.CommitAsync(cancellationToken);
        return new(sold[0], sold[1], sold[2], sold[3], sold[4], sold[5], sold[6], builder.Database);
    }
}
