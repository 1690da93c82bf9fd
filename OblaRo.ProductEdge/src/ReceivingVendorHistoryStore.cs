/*
 * Writes vendor-history rows for a receiving document into ITEMS_IVENDOR on the caller's
 * connection and transaction, then reads each item's full history back. Candidates turns the
 * document's lines into normalized rows: trimmed, upper-cased vendor name and invoice, the date as
 * yyyy-MM-dd, and the cost rounded to two places. AppendAsync groups these rows by item and locks
 * each item. It inserts only the rows not already stored, then checks that every candidate appears
 * in the rows it reads back. Any missing item, failed insert or failed check throws
 * InvalidOperationException.
 */
using System.Globalization;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

public sealed record ReceivingVendorHistory(int ItemId, IReadOnlyList<FirebirdItemVendor> Vendors);
internal sealed record ReceivingVendorCost(int ItemId, FirebirdItemVendor Vendor);

internal static class ReceivingVendorHistoryStore
{
    /// <summary>
    /// Matches on the date part of XDATE only. A null invoice counts as empty and a null cost as
    /// zero, so a stored row matches when it equals the normalized values from Candidates.
    /// </summary>
    internal const string ExistsSql = """
        SELECT FIRST 1 1 FROM ITEMS_IVENDOR
        WHERE IDITEM=@item AND IDVENDOR=@vendor AND CAST(XDATE AS DATE)=@date
          AND UPPER(TRIM(COALESCE(NOINVOICE,'')))=@invoice AND COALESCE(COSTVENDOR,0)=@cost
        """;
    internal const string InsertSql = """
        INSERT INTO ITEMS_IVENDOR (IDITEM,IDVENDOR,NAMEVENDOR,XDATE,COSTVENDOR,NOINVOICE,BALANCE)
        VALUES (@item,@vendor,@name,@date,@cost,@invoice,0)
        """;

    /// <summary>
    /// Returns one snapshot per item, in ascending item id order. The snapshot holds all of that
    /// item's vendor rows, not only the ones added here.
    /// </summary>
    internal static async Task<IReadOnlyList<ReceivingVendorHistory>> AppendAsync(
        FbConnection connection, FbTransaction transaction, FirebirdStockDocument value,
        CancellationToken ct)
    {
        await FirebirdCustomerSql.EnsureSchemaAsync(
            connection, transaction, "ITEMS_IVENDOR", [
                "IDITEM", "IDVENDOR", "NAMEVENDOR", "XDATE", "COSTVENDOR", "NOINVOICE", "BALANCE"
            ], ct);
        var snapshots = new List<ReceivingVendorHistory>();
        // Grouping by item means each item is locked, written and reread once. The ascending order
        // fixes the order in which the item rows are locked.
        foreach (var group in Candidates(value).GroupBy(entry => entry.ItemId).OrderBy(group => group.Key))
        {
            // WITH LOCK locks the item row for the rest of the transaction. If the item is
            // missing, the whole append stops before any of its rows are written.
            await using (var item = new FbCommand(
                "SELECT ID FROM ITEMS WHERE ID=@id WITH LOCK", connection, transaction))
            {
                item.Parameters.AddWithValue("@id", group.Key);
                if (await item.ExecuteScalarAsync(ct) is null)
                    throw new InvalidOperationException(
                        "Receiving item no longer exists; vendor history was not saved.");
            }
            foreach (var candidate in group)
            {
                await using (var exists = new FbCommand(ExistsSql, connection, transaction))
                {
                    AddParameters(exists, candidate, false);
                    // Skipping rows that already match means running the same receiving again
                    // inserts no duplicates.
                    if (await exists.ExecuteScalarAsync(ct) is not null) continue;
                    await using var add = new FbCommand(InsertSql, connection, transaction);
                    AddParameters(add, candidate, true);
                    if (await add.ExecuteNonQueryAsync(ct) != 1)
                        throw new InvalidOperationException("Firebird did not save the receiving vendor history.");
                }
            }
            var rows = new List<FirebirdItemVendor>();
            await using (var read = new FbCommand(
                "SELECT IDVENDOR,NAMEVENDOR,XDATE,COSTVENDOR,NOINVOICE,BALANCE FROM ITEMS_IVENDOR WHERE IDITEM=@id ORDER BY XDATE,IDVENDOR",
                connection, transaction))
            {
                read.Parameters.AddWithValue("@id", group.Key);
                await using var reader = await read.ExecuteReaderAsync(ct);
                // Null columns become 0, an empty string or zero. XDATE is reformatted as
                // yyyy-MM-dd so it can be compared with the candidates' date strings.
                while (await reader.ReadAsync(ct))
                    rows.Add(new(reader.IsDBNull(0) ? 0 : Convert.ToInt32(reader[0], CultureInfo.InvariantCulture),
                        Text(1, reader), reader.IsDBNull(2) ? "" : Convert.ToDateTime(
                            reader[2], CultureInfo.InvariantCulture).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        Decimal(3, reader), Text(4, reader), Decimal(5, reader)));
            }
            foreach (var candidate in group)
            {
                // Compares vendor id, date string, cost and invoice (ignoring case); the vendor
                // name is not checked. A cost entered as 4.005 was rounded to 4.01 in Candidates,
                // so the stored row must read back as 4.01.
                if (!rows.Any(row => row.VendorId == candidate.Vendor.VendorId
                    && row.Date == candidate.Vendor.Date && row.CaseCost == candidate.Vendor.CaseCost
                    && row.Invoice.Equals(candidate.Vendor.Invoice, StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidOperationException(
                        "The receiving vendor history could not be verified. The receiving was not committed.");
            }
            snapshots.Add(new(group.Key, rows));
        }
        return snapshots;
    }

    internal static IReadOnlyList<ReceivingVendorCost> Candidates(FirebirdStockDocument value)
    {
        if (value.VendorId <= 0 || value.Date is null)
            throw new InvalidOperationException("Receiving vendor and date are required for vendor history.");
        // Lines whose ItemId is zero or negative are dropped. Rounding is away from zero, so 4.005
        // becomes 4.01 and -4.005 becomes -4.01. Every candidate gets a balance of zero.
        return value.Lines.Where(line => line.ItemId > 0)
            .Select(line => new ReceivingVendorCost(line.ItemId,
                new(value.VendorId, value.Vendor.Trim().ToUpperInvariant(),
                    value.Date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                    decimal.Round(line.CaseCost, 2, MidpointRounding.AwayFromZero),
                    value.Invoice.Trim().ToUpperInvariant(), decimal.Zero)))
            .Distinct().ToArray();
    }

    private static void AddParameters(FbCommand command, ReceivingVendorCost value, bool includeName)
    {
        command.Parameters.Add("@item", FbDbType.Integer).Value = value.ItemId;
        command.Parameters.Add("@vendor", FbDbType.Integer).Value = value.Vendor.VendorId;
        // The date string built by Candidates is parsed back with the same format to fill the DATE
        // parameter.
        command.Parameters.Add("@date", FbDbType.Date).Value = DateTime.ParseExact(value.Vendor.Date, "yyyy-MM-dd",
            CultureInfo.InvariantCulture);
        command.Parameters.Add("@cost", FbDbType.Decimal).Value = value.Vendor.CaseCost;
        command.Parameters.Add("@invoice", FbDbType.VarChar, 40).Value = value.Vendor.Invoice;
        if (includeName) command.Parameters.Add("@name", FbDbType.VarChar, 40).Value = value.Vendor.VendorName;
    }

    /// <summary>
    /// A null value becomes an empty string; other values are trimmed.
    /// </summary>
    private static string Text(int index, FbDataReader reader) =>
        reader.IsDBNull(index) ? "" : Convert.ToString(reader[index], CultureInfo.InvariantCulture)?.Trim() ?? "";

    private static decimal Decimal(int index, FbDataReader reader) =>
        reader.IsDBNull(index) ? decimal.Zero : Convert.ToDecimal(reader[index], CultureInfo.InvariantCulture);
}
