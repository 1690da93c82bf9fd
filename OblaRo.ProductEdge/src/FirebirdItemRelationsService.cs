/*
 * Reads and replaces the four kinds of relation rows that an ITEMS row has in a store's Firebird
 * database: promotions in ITEMS_SPECIAL, vendors in ITEMS_IVENDOR, auxiliary barcodes in ITEMS_AUX
 * and modifiers in ITEMS_MODI. Reading returns all four lists with a SHA-256 checksum over them.
 * ReplaceWithChangesAsync accepts a write only while the caller's checksum still matches. It then
 * deletes and reinserts the rows of each kind that differ, inside one snapshot transaction, and
 * re-reads the result before the commit. AuxCodeChanges is a separate pure helper that turns two
 * barcode lists into DELETE, INSERT and UPDATE steps.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>Item relations (promotions, vendors, auxiliary barcodes, modifiers) of ITEMS.</summary>
public sealed class FirebirdItemRelationsService(FirebirdConnectionProfileStore profiles)
{
    /// <summary>
    /// The kind names callers pass in RelationKind. The list of changed kinds that is returned
    /// keeps this order.
    /// </summary>
    private static readonly string[] Kinds = ["promotions", "vendors", "auxCodes", "modifiers"];

    public async Task<FirebirdItemRelationsSnapshot> ReadAsync(string organizationId, string storeId, int itemId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(organizationId, storeId, cancellationToken);
        // A read-only concurrency transaction takes all four lists and the checksum from one
        // snapshot. It writes nothing and is simply disposed.
        await using var tx = await db.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency }, cancellationToken);
        return await ReadAsync(db, tx, itemId, cancellationToken);
    }

    public async Task<IReadOnlyList<FirebirdItemAuxiliarySearchLink>> ReadAuxiliarySearchIndexAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        await using var db = await OpenAsync(organizationId, storeId, cancellationToken);
        await using var tx = await db.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency }, cancellationToken);
        // Rows with a null ID are skipped, and barcodes are trimmed, giving one link per auxiliary
        // barcode ordered by barcode.
        return await RowsAsync(db, tx, "SELECT ID,BARCODE FROM ITEMS_AUX WHERE ID IS NOT NULL ORDER BY BARCODE", null,
            reader => new FirebirdItemAuxiliarySearchLink(reader.GetInt32(0), reader.GetString(1).Trim()), cancellationToken);
    }

    /// <summary>
    /// Replaces the item's relations of input.RelationKind (all four when null) in one transaction,
    /// if they are still as input.ExpectedChecksum saw them. An auxiliary barcode held by another
    /// item is taken from it (ITEMS_AUX.BARCODE is unique).
    /// </summary>
    public async Task<FirebirdItemRelationsReplaceResult> ReplaceWithChangesAsync(string organizationId, string storeId, int itemId, FirebirdItemRelationsWrite input, CancellationToken cancellationToken)
    {
        // A null kind means all four. A kind name must match exactly, so "AuxCodes" is rejected.
        var kinds = input.RelationKind is null ? Kinds : Kinds.Contains(input.RelationKind) ? [input.RelationKind]
            : throw new InvalidOperationException("The requested item relation kind is invalid.");
        await using var db = await OpenAsync(organizationId, storeId, cancellationToken);
        await using var tx = await db.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Write | FbTransactionBehavior.NoWait | FbTransactionBehavior.Concurrency }, cancellationToken);
        // The checksum always covers all four kinds, so a change to vendors also fails a write
        // limited to promotions.
        var before = await ReadAsync(db, tx, itemId, cancellationToken);
        if (!string.Equals(before.Checksum, input.ExpectedChecksum, StringComparison.Ordinal))
            throw new InvalidOperationException("The item relations changed since they were read. Reload the item and try again.");
        // Lists are compared element by element and in order with SequenceEqual, so a different
        // order alone counts as a change. Only the kinds that differ are rewritten.
        var changed = kinds.Where(kind => kind switch
        {
            "promotions" => !before.Promotions.SequenceEqual(input.Promotions),
            "vendors" => !before.Vendors.SequenceEqual(input.Vendors),
            "auxCodes" => !before.AuxCodes.SequenceEqual(input.AuxCodes),
            _ => !before.Modifiers.SequenceEqual(input.Modifiers)
        }).ToArray();
        var reclaimed = new List<FirebirdItemOrphanAuxCode>();
        foreach (var kind in changed)
        {
            // A changed kind is rewritten by deleting all of this item's rows in its table and
            // inserting the input list, so an empty input list leaves no rows.
            var (table, key) = kind switch { "promotions" => ("ITEMS_SPECIAL", "ID"), "vendors" => ("ITEMS_IVENDOR", "IDITEM"), "auxCodes" => ("ITEMS_AUX", "ID"), _ => ("ITEMS_MODI", "IDITEM") };
            await ExecuteAsync(db, tx, $"DELETE FROM {table} WHERE {key}=@item", cancellationToken, ("@item", itemId));
            // A promotion's SplitPrice that is not an integer is stored as NULL, and
            // MinimumPurchase is cast to int. Promotion and vendor dates that do not parse become
            // NULL through Date.
            if (kind == "promotions")
                foreach (var p in input.Promotions)
                    await ExecuteAsync(db, tx, "INSERT INTO ITEMS_SPECIAL(ID,PRICE,SPLITPRICE,DSTARTING,DENDING,LIMITPUR,MINPUR) VALUES(@item,@price,@split,@start,@end,@limit,@minimum)", cancellationToken,
                        ("@item", itemId), ("@price", p.Price), ("@split", int.TryParse(p.SplitPrice, out var split) ? split : (int?)null), ("@start", Date(p.StartingDate)), ("@end", Date(p.EndingDate)), ("@limit", p.LimitPurchase), ("@minimum", (int)p.MinimumPurchase));
            else if (kind == "vendors")
                foreach (var v in input.Vendors)
                    await ExecuteAsync(db, tx, "INSERT INTO ITEMS_IVENDOR(IDITEM,IDVENDOR,NAMEVENDOR,XDATE,COSTVENDOR,NOINVOICE,BALANCE) VALUES(@item,@vendor,@name,@date,@cost,@invoice,@balance)", cancellationToken,
                        ("@item", itemId), ("@vendor", v.VendorId), ("@name", v.VendorName), ("@date", Date(v.Date)), ("@cost", v.CaseCost), ("@invoice", v.Invoice), ("@balance", v.Balance));
            else if (kind == "auxCodes")
                foreach (var a in input.AuxCodes.Select(code => code with { Barcode = code.Barcode.Trim() }))
                {
                    // This item's own rows were already deleted above, so any row found holds the
                    // barcode for another item or for no item. It is kept in reclaimed and then
                    // deleted. If the input lists the same barcode twice, the second pass finds
                    // and reclaims the row just inserted for this item, leaving one row.
                    var owners = await RowsAsync(db, tx, "SELECT ID,UNITPRICE FROM ITEMS_AUX WHERE BARCODE=@barcode", ("@barcode", a.Barcode),
                        reader => new FirebirdItemOrphanAuxCode(a.Barcode, reader.IsDBNull(0) ? null : reader.GetInt32(0), reader.IsDBNull(1) ? 0 : Convert.ToInt32(reader.GetValue(1))), cancellationToken);
                    reclaimed.AddRange(owners);
                    await ExecuteAsync(db, tx, "DELETE FROM ITEMS_AUX WHERE BARCODE=@barcode", cancellationToken, ("@barcode", a.Barcode));
                    await ExecuteAsync(db, tx, "INSERT INTO ITEMS_AUX(ID,BARCODE,UNITPRICE) VALUES(@item,@barcode,@price)", cancellationToken, ("@item", itemId), ("@barcode", a.Barcode), ("@price", a.UnitPrice));
                }
            else
                foreach (var m in input.Modifiers)
                    await ExecuteAsync(db, tx, "INSERT INTO ITEMS_MODI(IDMODIFIER,IDITEM,DESCRIP) VALUES(@modifier,@item,@description)", cancellationToken, ("@modifier", m.ModifierId), ("@item", itemId), ("@description", m.Description));
        }
        // Re-read inside the write transaction, so the returned lists and checksum are what the
        // commit stores.
        var after = await ReadAsync(db, tx, itemId, cancellationToken);
        await tx.CommitAsync(cancellationToken);
        // A recovery operation id is issued only when a barcode was taken from another row.
        // changed lists the kinds that were rewritten and is empty when the input matched.
        return new(after with
        {
            PreviousAuxCodes = before.AuxCodes,
            ReclaimedAuxCodes = reclaimed,
            AuxRecoveryOperationId = reclaimed.Count == 0 ? null : Guid.NewGuid().ToString("D")
        }, changed);
    }

    private static async Task<FirebirdItemRelationsSnapshot> ReadAsync(FbConnection db, FbTransaction tx, int itemId, CancellationToken cancellationToken)
    {
        var item = ("@item", (object)itemId);
        // Each query has a fixed ORDER BY, so the same rows always serialize in the same order and
        // give the same checksum.
        var promotions = await RowsAsync(db, tx, "SELECT DSTARTING,DENDING,SPLITPRICE,LIMITPUR,PRICE,MINPUR FROM ITEMS_SPECIAL WHERE ID=@item ORDER BY DSTARTING", item,
            r => new FirebirdItemPromotion(Day(r, 0), Day(r, 1), r.IsDBNull(2) ? "" : Convert.ToString(r.GetValue(2), CultureInfo.InvariantCulture)!, Int(r, 3), Dec(r, 4), Dec(r, 5)), cancellationToken);
        var vendors = await RowsAsync(db, tx, "SELECT IDVENDOR,NAMEVENDOR,XDATE,COSTVENDOR,NOINVOICE,BALANCE FROM ITEMS_IVENDOR WHERE IDITEM=@item ORDER BY IDVENDOR", item,
            r => new FirebirdItemVendor(Int(r, 0), r.IsDBNull(1) ? "" : r.GetString(1).Trim(), Day(r, 2), Dec(r, 3), r.IsDBNull(4) ? "" : r.GetString(4).Trim(), Dec(r, 5)), cancellationToken);
        var auxCodes = await RowsAsync(db, tx, "SELECT BARCODE,UNITPRICE FROM ITEMS_AUX WHERE ID=@item ORDER BY BARCODE", item,
            r => new FirebirdItemAuxCode(r.GetString(0).Trim(), Int(r, 1)), cancellationToken);
        var modifiers = await RowsAsync(db, tx, "SELECT IDMODIFIER,DESCRIP FROM ITEMS_MODI WHERE IDITEM=@item ORDER BY IDMODIFIER", item,
            r => new FirebirdItemModifier(Int(r, 0), r.IsDBNull(1) ? "" : r.GetString(1).Trim()), cancellationToken);
        // The four lists are serialized to JSON together and hashed with SHA-256 into 64 lowercase
        // hex characters. Any changed field or row order changes the hash.
        var checksum = Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new object[] { promotions, vendors, auxCodes, modifiers })));
        return new(itemId, checksum, true, true, true, true, promotions, vendors, auxCodes, modifiers);
    }

    private async Task<FbConnection> OpenAsync(string organizationId, string storeId, CancellationToken cancellationToken)
    {
        var p = await profiles.RequireAsync(organizationId, storeId, cancellationToken);
        // Builds its own connection string from the profile, with pooling off, a 10-second connect
        // timeout and a 30-second command timeout. The connection is returned open, and the caller
        // disposes it.
        var db = new FbConnection(new FbConnectionStringBuilder { Database = p.Database, DataSource = p.Host, Port = p.Port, UserID = p.User, Password = p.Password, Charset = p.Charset, Pooling = false, ConnectionTimeout = 10, CommandTimeout = 30 }.ToString());
        await db.OpenAsync(cancellationToken);
        return db;
    }

    private static async Task<IReadOnlyList<T>> RowsAsync<T>(FbConnection db, FbTransaction tx, string sql, (string, object)? parameter, Func<FbDataReader, T> row, CancellationToken cancellationToken)
    {
        await using var command = new FbCommand(sql, db, tx);
        // Takes one parameter, or none when it is null.
        if (parameter is { } value) command.Parameters.AddWithValue(value.Item1, value.Item2);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken);
        var rows = new List<T>();
        while (await reader.ReadAsync(cancellationToken)) rows.Add(row(reader));
        return rows;
    }

    private static async Task ExecuteAsync(FbConnection db, FbTransaction tx, string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var command = new FbCommand(sql, db, tx);
        // A null value is sent as DBNull.Value, so the column is set to SQL NULL.
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// A null date reads as an empty string; any other date reads as yyyy-MM-dd.
    /// </summary>
    private static string Day(FbDataReader r, int i) => r.IsDBNull(i) ? "" : r.GetDateTime(i).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    /// <summary>
    /// Parsed with the invariant culture and cut to the date. Text that does not parse gives null,
    /// which ExecuteAsync stores as NULL.
    /// </summary>
    private static object? Date(string value) => DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.Date : null;
    /// <summary>
    /// A null number reads as 0, here and in Dec.
    /// </summary>
    private static int Int(FbDataReader r, int i) => r.IsDBNull(i) ? 0 : Convert.ToInt32(r.GetValue(i), CultureInfo.InvariantCulture);
    private static decimal Dec(FbDataReader r, int i) => r.IsDBNull(i) ? 0m : Convert.ToDecimal(r.GetValue(i), CultureInfo.InvariantCulture);

    /// <summary>
    /// The ITEMS_AUX row changes that turn previous into current, matched by trimmed barcode
    /// ignoring case: DELETE for a barcode that is gone, then INSERT for a new one and UPDATE for
    /// one whose unit price changed.
    /// </summary>
    public static IReadOnlyList<(string Operation, FirebirdItemAuxCode Value)> AuxCodeChanges(
        IReadOnlyList<FirebirdItemAuxCode> previous,
        IReadOnlyList<FirebirdItemAuxCode> current)
    {
        // Keys are trimmed and compared ignoring case. When a list repeats a barcode, only its
        // first entry counts.
        var before = previous.GroupBy(code => code.Barcode.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var after = current.GroupBy(code => code.Barcode.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        var changes = new List<(string, FirebirdItemAuxCode)>();
        // DELETEs are listed before any INSERT or UPDATE.
        changes.AddRange(before.Where(pair => !after.ContainsKey(pair.Key)).Select(pair => ("DELETE", pair.Value)));
        // Example: previous A at 100 and B at 200, current b at 250 and C at 300, gives DELETE A,
        // UPDATE b at 250 and INSERT C. b matches B despite the case, and the current entry is the
        // one returned.
        foreach (var (barcode, value) in after)
        {
            if (!before.TryGetValue(barcode, out var old))
                changes.Add(("INSERT", value));
            else if (old.UnitPrice != value.UnitPrice)
                changes.Add(("UPDATE", value));
        }
        return changes;
    }
}
