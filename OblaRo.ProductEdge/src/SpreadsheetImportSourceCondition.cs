/*
 * Checks allocation preconditions for Firebird import writes. Resolve turns either allocation
 * marker into null after confirming that the target row is absent and the action is an upsert, and
 * it passes any other expected value through unchanged. ReserveSequenceFloorAsync runs inside the
 * caller's transaction and accepts only ID 1 on three catalog tables. It confirms that row is
 * free, then raises that table's column in SEQ from 0 to 1 when the column is still below 1.
 */
using System.Threading;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>Shared exact preconditions for allocated Firebird import IDs.</summary>
public static class SpreadsheetImportSourceCondition
{
    public const string RequireAbsent = "import:require-absent";
    public const string RequireReservedOne = "import:require-reserved-one";

    /// <summary>Returns any other condition unchanged; for an allocation condition rejects occupancy and returns null.</summary>
    public static string Resolve(string? expected, bool exists, string action)
    {
        // Null and any other string come back unchanged.
        if (expected != RequireAbsent && expected != RequireReservedOne)
        {
            return expected!;
        }
        if (exists || action != "upsert")
        {
            throw new InvalidOperationException("The allocated source ID is already in use or the import action is invalid. Existing Firebird data was not overwritten; review the original counter/operation.");
        }
        return null!;
    }

    /// <summary>Allows only reserved catalog ID 1 and raises the native counter to at least 1.</summary>
    internal static async Task ReserveSequenceFloorAsync(string? expected, string table, int code,
        FbConnection connection, FbTransaction tx, CancellationToken ct)
    {
        if (expected != RequireReservedOne)
        {
            return;
        }
        // The table name is interpolated into SQL, so only these three literal names are accepted.
        if (code != 1 || table is not ("DPTO" or "SECTION" or "VENDOR"))
        {
            throw new InvalidOperationException("Only reserved catalog ID 1 is supported.");
        }
        await using (var occupied = new FbCommand($"SELECT FIRST 1 ID FROM {table} WHERE ID=1", connection, tx))
        {
            if (await occupied.ExecuteScalarAsync(ct) is not null)
            {
                throw new InvalidOperationException("Reserved catalog ID 1 is already occupied; existing Firebird data was not overwritten.");
            }
        }
        // FIRST 2 lets the second ReadAsync detect a SEQ table with more than one row.
        await using (var select = new FbCommand($"SELECT FIRST 2 {table} FROM SEQ", connection, tx))
        await using (var rows = await select.ExecuteReaderAsync(ct))
        {
            if (!await rows.ReadAsync(ct) || rows.IsDBNull(0))
            {
                throw new InvalidOperationException("The native catalog counter is unavailable.");
            }
            var value = Convert.ToInt64(rows.GetValue(0), System.Globalization.CultureInfo.InvariantCulture);
            if (value < 0 || await rows.ReadAsync(ct))
            {
                throw new InvalidOperationException("The native catalog counter is invalid or ambiguous.");
            }
            // A counter that is already 1 or above needs no change.
            if (value >= 1)
            {
                return;
            }
        }
        // The WHERE clause makes the update touch no row if the counter is no longer 0, and that
        // case throws. For example, a counter read as 0 and still 0 updates exactly one row.
        await using var update = new FbCommand($"UPDATE SEQ SET {table}=1 WHERE {table}=0", connection, tx);
        if (await update.ExecuteNonQueryAsync(ct) != 1)
        {
            throw new InvalidOperationException("Firebird could not reserve catalog ID 1 safely.");
        }
    }
}
