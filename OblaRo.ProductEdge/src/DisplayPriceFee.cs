/*
 * Asks the Firebird catalog which of the two fee columns exist, builds a query that puts NULL in
 * place of any missing one, reads the lowest-ID SETUP row, and passes both values to Resolve. It
 * returns zero when neither column exists or SETUP has no rows.
 */
using FirebirdSql.Data.FirebirdClient;
using System.Data.Common;
using System.Globalization;
using FbReader = FirebirdSql.Data.FirebirdClient.FbDataReader;

namespace OblaRo.ProductEdge;

/// <summary>
/// Reads the display price fee from the SETUP table. Either of the fee columns
/// VALUEFEEC and VALUEFEE may be missing; VALUEFEEC wins when it holds a value.
/// </summary>
internal static class DisplayPriceFee
{
    /// <summary>
    /// A negative result is clamped to zero: Resolve(-1, 3) gives 0, because a non-null VALUEFEEC
    /// wins before the clamp, while Resolve(null, 2.5) gives 2.5.
    /// </summary>
    internal static decimal Resolve(decimal? valueFeeC, decimal? valueFee) =>
        Math.Max(0m, valueFeeC ?? valueFee ?? 0m);

    internal static async Task<decimal> ReadAsync(FbConnection db, FbTransaction tx, CancellationToken ct)
    {
        var columns = new HashSet<string>(StringComparer.Ordinal);
        // TRIM removes the padding of the fixed-width catalog name, so the ordinal Contains checks
        // below match exactly.
        FbCommand columnSchema = new(
            "SELECT TRIM(RDB$FIELD_NAME) FROM RDB$RELATION_FIELDS " +
            "WHERE RDB$RELATION_NAME='SETUP' AND RDB$FIELD_NAME IN ('VALUEFEEC','VALUEFEE')", db, tx);
        await using (columnSchema)
        {
            FbDataReader reader = await columnSchema.ExecuteReaderAsync(ct);
            await using (reader)
                while (await reader.ReadAsync(ct))
                    columns.Add(reader.GetString(0));
        }

        if (columns.Count == 0) return 0m;
        // Only the two literal column names or NULL ever enter the interpolated SQL.
        string valueFeeC = columns.Contains("VALUEFEEC") ? "VALUEFEEC" : "NULL";
        string valueFee = columns.Contains("VALUEFEE") ? "VALUEFEE" : "NULL";
        FbCommand stored = new(
            $"SELECT FIRST 1 {valueFeeC}, {valueFee} FROM SETUP ORDER BY ID",
            db, tx);
        await using (stored)
        {
            FbDataReader values = await stored.ExecuteReaderAsync(ct);
            await using (values)
            {
                if (!await values.ReadAsync(ct)) return 0m;
                // The value is converted from whatever numeric type the column holds, independent
                // of culture.
                decimal? percent = values.IsDBNull(0) ? null : Convert.ToDecimal(values.GetValue(0), CultureInfo.InvariantCulture);
                decimal? flat = values.IsDBNull(1) ? null : Convert.ToDecimal(values.GetValue(1), CultureInfo.InvariantCulture);
                return Resolve(percent, flat);
            }
        }
    }
}
