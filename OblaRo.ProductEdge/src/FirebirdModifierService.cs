/*
 * Reads and writes modifier classes in table MODIFIER and their option rows in table TOMODIFIER in
 * a store's Firebird database, and searches ITEMS for items to use as options. Every public method
 * resolves the store's connection profile and runs its work inside InTransaction, which commits on
 * success and rolls back on any exception. Writes use optimistic concurrency: the caller sends
 * back the checksum it loaded, and RequireChecksum rejects any mismatch. After writing, the code
 * rereads the rows and compares a freshly computed checksum to confirm the database holds what was
 * sent. The optional XTRAADONS column is probed in each transaction and, when present, is added to
 * every class projection and write.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;
using System.Text.Json;
using System.Data;
using System.Data.Common;

namespace OblaRo.ProductEdge;

/// <summary>Transactional classic-modifier class, detail and item-search operations.</summary>
public sealed class FirebirdModifierService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
{
    /// <summary>
    /// Column order matters here. ID must stay first because ClassWriteSql skips the first column
    /// to build the UPDATE SET list and uses ID in the WHERE clause. The same names serve as SQL
    /// parameter names, matching the tuples from ClassValues.
    /// </summary>
    internal static readonly string[] ClassColumns = ["ID", "DESCRIP", "MAXSELECT", "MINSELECT", "XSORT", "XACTIVE", "PICTURE", "JUMPGMS", "OPTIONBOX"];
    /// <summary>
    /// This column is optional. It is appended after ClassColumns only when
    /// ReadExtraAddonsCapabilityAsync finds it with the expected field type.
    /// </summary>
    internal const string ExtraAddonsColumn = "XTRAADONS";
    /// <summary>
    /// Serves both as the SELECT projection in ReadDetailsAsync and as the INSERT column and
    /// parameter list in SaveDetailsAsync, so every name here needs a matching tuple in
    /// DetailValues.
    /// </summary>
    internal static readonly string[] DetailColumns = ["CODMENU", "NAMEMENU", "IDMENU", "DESCRIP", "CMD", "BTNCOLOR", "IMG", "TYPE", "PRICE", "COST", "PIZZA", "QTY", "XSORT", "XACTIVE", "XCHECK", "TAX1", "TAX2", "TAX3", "MODI", "CKAWAL"];
    /// <summary>
    /// Runs one unit of work on a new connection and transaction built from the store's profile;
    /// write selects the write or the read transaction helper. Read transactions are committed too,
    /// so both paths end the same way.
    /// </summary>
    private async Task<T> InTransaction<T>(string organizationId, string storeId, bool write, Func<FbConnection, FbTransaction, Task<T>> action, CancellationToken ct)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, ct);
        await using var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, options.Value).ConnectionString);
        await connection.OpenAsync(ct);
        await using var tx = write ? await FirebirdCustomerSql.WriteTransactionAsync(connection, ct) : await FirebirdCustomerSql.ReadTransactionAsync(connection, ct);
        try
        {
            var result = await action(connection, tx);
            await tx.CommitAsync(ct);
            return result;
        }
        catch
        {
            // Rollback ignores the caller's token so a cancelled request still rolls back. Any
            // rollback error is swallowed so that the original exception is the one rethrown.
            try { await tx.RollbackAsync(CancellationToken.None); } catch { }
            throw;
        }
    }
    public async Task<IReadOnlyList<FirebirdModifierClass>> ReadClassesAsync(string organizationId, string storeId, CancellationToken ct) =>
        await InTransaction(organizationId, storeId, false, async (connection, tx) =>
        {
            // EnsureSchemaAsync gets only the base columns; XTRAADONS is checked separately
            // because it may be absent.
            await FirebirdCustomerSql.EnsureSchemaAsync(connection, tx, "MODIFIER", ClassColumns, ct);
            var extraAddonsAvailable = await ReadExtraAddonsCapabilityAsync(connection, tx, ct);
            var result = new List<FirebirdModifierClass>();
            // Sorting by position, then description, then ID keeps rows with equal positions in a
            // stable order.
            await using var command = new FbCommand("SELECT " + FirebirdCustomerSql.Projection(ClassColumnsFor(extraAddonsAvailable)) + " FROM MODIFIER ORDER BY XSORT,DESCRIP,ID", connection, tx);
            await using var reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) result.Add(ReadClass(reader, extraAddonsAvailable));
            return result;
        }, ct);
    /// <summary>
    /// Validates and canonicalizes a class before any database access, so bad input fails without
    /// opening a transaction. Limits use Int16.MaxValue (32767) so IDs and selection counts fit
    /// 16-bit columns. A maximum of 0 skips the min-versus-max check: minimum 3 with maximum 0
    /// passes, while minimum 3 with maximum 2 throws.
    /// </summary>
    internal static FirebirdModifierClass NormalizeClass(FirebirdModifierClass value)
    {
        if (value.Id is < 0 or > System.Int16.MaxValue)
            throw new InvalidOperationException("Modifier class ID must fit the existing detail table (1–32767).");
        if (value.MinimumSelections is < 0 || value.MaximumSelections < 0 || value.MinimumSelections > System.Int16.MaxValue || value.MaximumSelections > System.Int16.MaxValue)
            throw new InvalidOperationException("Selection limits must be from 0 through 32767.");
        if (value.MaximumSelections > 0 && value.MinimumSelections > value.MaximumSelections)
            throw new InvalidOperationException("Minimum selections cannot exceed maximum selections.");
        if (value.Position < 0)
            throw new InvalidOperationException("Menu position cannot be negative.");
        // Upper gets a 20-character limit and a label for its messages. The empty check afterwards
        // catches a description that normalizes to nothing.
        var name = FirebirdCustomerSql.Upper(value.Description, 20, "Modifier class description");
        if (name.Length == 0)
            throw new InvalidOperationException("Modifier class description is required.");
        var picture = value.Picture.Trim();
        // A picture name must be empty, or at most 20 characters and already equal to its
        // NormalizeName form. A name that NormalizeName would change is rejected rather than
        // rewritten.
        if (picture.Length > 0 && (picture.Length > 20 || FirebirdItemImageService.NormalizeName(picture) != picture))
            throw new InvalidOperationException("Modifier class picture name must be at most 20 characters.");
        // Checksum fields are cleared so client-supplied values cannot leak into the written
        // value; the expected checksum is read from the original input instead.
        return value with { Description = name, Picture = picture, Checksum = "", ExpectedChecksum = "" };
    }
    public async Task<FirebirdModifierClass> SaveClassAsync(string organizationId, string storeId, FirebirdModifierClass input, CancellationToken ct)
    {
        var normalized = NormalizeClass(input);
        return await InTransaction(organizationId, storeId, true, async (connection, tx) =>
        {
            await FirebirdCustomerSql.EnsureSchemaAsync(connection, tx, "MODIFIER", ClassColumns, ct);
            var extraAddonsAvailable = await ReadExtraAddonsCapabilityAsync(connection, tx, ct);
            // A positive ID means update, and the existing row is read WITH LOCK so a concurrent
            // save of the same class waits for this transaction. ID 0 means insert.
            var current = input.Id > 0 ? await RequireClassAsync(connection, tx, input.Id, ct, true, extraAddonsAvailable) : null;
            if (current is not null) RequireChecksum(current.Checksum, input.ExpectedChecksum);
            // Resolved after loading current so that an omitted ExtraAddons keeps the stored value
            // instead of clearing it.
            var resolved = ResolveExtraAddons(normalized, current, extraAddonsAvailable);
            // New IDs come from NextIdAsync and are checked against 32767 again, because
            // NormalizeClass only checked the client-supplied ID.
            var id = current?.Id ?? await FirebirdCustomerSql.NextIdAsync(connection, tx, "MODIFIER", ct);
            if (id > System.Int16.MaxValue) throw new InvalidOperationException("Modifier class ID must fit the existing detail table (1–32767).");
            var value = resolved with { Id = id };
            // current being null selects INSERT, otherwise UPDATE. Exactly one affected row is
            // required, so an update that matched no row aborts the transaction.
            var sql = ClassWriteSql(current is null, extraAddonsAvailable);
            await using (var command = new FbCommand(sql, connection, tx))
            {
                Add(command, ClassValues(value));
                if (await command.ExecuteNonQueryAsync(ct) != 1) throw new InvalidOperationException("Firebird did not save exactly one modifier class.");
            }
            // Option rows and item links store a copy of the class name. A rename is therefore
            // pushed to TOMODIFIER.NAMEMENU and ITEMS_MODI.DESCRIP in the same transaction.
            if (current is not null && current.Description != value.Description)
            {
                await ExecuteAsync(connection, tx, "UPDATE TOMODIFIER SET NAMEMENU=@name WHERE CODMENU=@id", [("name", value.Description), ("id", id)], ct);
                await ExecuteAsync(connection, tx, "UPDATE ITEMS_MODI SET DESCRIP=@name WHERE IDMODIFIER=@id", [("name", value.Description), ("id", id)], ct);
            }
            // The reread row's checksum must equal the checksum of the value written. Any
            // difference, such as a value the database truncated or converted, throws and rolls
            // back the whole save.
            var saved = await RequireClassAsync(connection, tx, id, ct, false, extraAddonsAvailable);
            if (ClassChecksum(value) != saved.Checksum)
                throw new InvalidOperationException("Firebird did not return the modifier class exactly as saved.");
            return saved;
        }, ct);
    }
    /// <summary>
    /// Deletes a class only when its locked row still matches the caller's checksum and no option
    /// rows or item links reference it.
    /// </summary>
    public async Task<bool> DeleteClassAsync(string organizationId, string storeId, int id, string expectedChecksum, CancellationToken ct) =>
        await InTransaction(organizationId, storeId, true, async (connection, tx) =>
        {
            var current = await RequireClassAsync(connection, tx, id, ct, true);
            RequireChecksum(current.Checksum, expectedChecksum);
            // FIRST 1 stops each probe at the first reference. Finding a row in either table
            // aborts before DELETE runs.
            foreach (var (table, column) in new[] { ("TOMODIFIER", "CODMENU"), ("ITEMS_MODI", "IDMODIFIER") })
            {
                await using var command = new FbCommand($"SELECT FIRST 1 {column} FROM {table} WHERE {column}=@id", connection, tx);
                command.Parameters.AddWithValue("@id", id);
                if (await command.ExecuteScalarAsync(ct) is not null)
                    throw new InvalidOperationException("This class has options or is assigned to items. Remove those links before deleting it, or make the class inactive.");
            }
            await FirebirdCustomerSql.DeleteAsync(connection, tx, "MODIFIER", id, ct);
            return true;
        }, ct);
    /// <summary>
    /// RequireClassAsync runs without a lock here, so reading options does not block other
    /// stations.
    /// </summary>
    public async Task<FirebirdModifierDetails> ReadDetailsAsync(string organizationId, string storeId, int classId, CancellationToken ct) =>
        await InTransaction(organizationId, storeId, false, async (connection, tx) => await ReadDetailsAsync(connection, tx, await RequireClassAsync(connection, tx, classId, ct), ct), ct);
    public async Task<FirebirdModifierDetails> SaveDetailsAsync(string organizationId, string storeId, int classId, FirebirdModifierDetailsWrite input, CancellationToken ct) =>
        await InTransaction(organizationId, storeId, true, async (connection, tx) =>
        {
            // A class is one protected unit: lock its parent row before reading its
            // options so two stations cannot save from the same checksum and erase
            // one another’s reorder/price/link changes.
            var parent = await RequireClassAsync(connection, tx, classId, ct, locked: true);
            // The checksum covers the class ID, its name and every option row, so any change since
            // the caller loaded them is rejected.
            var current = await ReadDetailsAsync(connection, tx, parent, ct);
            RequireChecksum(current.Checksum, input.ExpectedChecksum);
            var rows = NormalizeDetails(input.Rows);
            // Each distinct item ID is checked once; two options pointing at item 5 cost a single
            // query.
            foreach (var item in rows.Select(r => r.ItemId).Distinct())
            {
                await using var exists = new FbCommand("SELECT ID FROM ITEMS WHERE ID=@id", connection, tx);
                exists.Parameters.AddWithValue("@id", item);
                if (await exists.ExecuteScalarAsync(ct) is null)
                    throw new InvalidOperationException("A modifier option refers to an item that no longer exists. Reload the options.");
            }
            // Options are replaced wholesale: all rows for the class are deleted and the
            // normalized list inserted, so an empty list removes every option.
            await ExecuteAsync(connection, tx, "DELETE FROM TOMODIFIER WHERE CODMENU=@id", [("id", classId)], ct);
            foreach (var row in rows)
            {
                // Column names and parameter names both come from DetailColumns. Each row also
                // stores the parent's current description as NAMEMENU.
                await using var command = new FbCommand($"INSERT INTO TOMODIFIER ({FirebirdCustomerSql.Projection(DetailColumns)}) VALUES ({string.Join(',', DetailColumns.Select(column => "@" + column))})", connection, tx);
                Add(command, DetailValues(classId, parent.Description, row));
                if (await command.ExecuteNonQueryAsync(ct) != 1) throw new InvalidOperationException("Firebird did not save exactly one modifier option.");
            }
            var saved = await ReadDetailsAsync(connection, tx, parent, ct);
            // Snapshot sorts its rows, so the expected checksum does not depend on the order in
            // which the caller sent them.
            if (Snapshot(classId, parent.Description, rows).Checksum != saved.Checksum)
                throw new InvalidOperationException("Firebird did not return the modifier options exactly as saved.");
            return saved;
        }, ct);
    public async Task<IReadOnlyList<FirebirdModifierDetail>> SearchItemsAsync(string organizationId, string storeId, string search, CancellationToken ct) =>
        await InTransaction<IReadOnlyList<FirebirdModifierDetail>>(organizationId, storeId, false, async (connection, tx) =>
        {
            // A null or blank search returns an empty list without querying. A term longer than 60
            // characters after trimming is rejected.
            var term = search?.Trim() ?? "";
            if (term.Length == 0) return [];
            if (term.Length > 60) throw new InvalidOperationException("Item search is too long.");
            // Any values SearchAlternativesAsync returns are matched exactly against BARCODE with
            // IN. They rank between an exact barcode match and the substring matches.
            var alternatives = await FirebirdBarcodePolicy.SearchAlternativesAsync(term, connection, tx, ct);
            var alternativeClause = alternatives.Length == 0 ? "" : "BARCODE IN (" + FirebirdCatalogSearch.AlternativeParameters(alternatives.Length) + ")";
            // CONTAINING is Firebird's case-insensitive substring test. Rows rank as exact barcode
            // 0, alternative barcode 1 and everything else 2, then by description and ID, with at
            // most 40 rows returned. One @search parameter serves every comparison, including the
            // match on ID cast to text.
            await using var command = new FbCommand("SELECT FIRST 40 ID,BARCODE,DESCRIP,IMAGE_PATH,PRICE1,COST,TAX1,TAX2,TAX3 FROM ITEMS WHERE BARCODE CONTAINING @search OR DESCRIP CONTAINING @search OR CAST(ID AS VARCHAR(20))=@search " + (alternativeClause.Length == 0 ? "" : "OR " + alternativeClause + " ") + "ORDER BY CASE WHEN BARCODE=@search THEN 0 " + (alternativeClause.Length == 0 ? "" : "WHEN " + alternativeClause + " THEN 1 ") + "ELSE 2 END,DESCRIP,ID", connection, tx);
            command.Parameters.AddWithValue("@search", term);
            FirebirdCatalogSearch.AddBarcodeParameters(command, alternatives);
            var items = new List<FirebirdModifierDetail>();
            await using var reader = await command.ExecuteReaderAsync(ct);
            // Results are shaped as option rows, with PRICE1 as the option price. Descriptions are
            // clipped to 40 characters, the same limit NormalizeDetails applies.
            while (await reader.ReadAsync(ct)) items.Add(new()
            {
                ItemId = FirebirdCustomerSql.Integer(reader, "ID"), Barcode = FirebirdCustomerSql.Text(reader, "BARCODE"),
                Description = Clip(FirebirdCustomerSql.Text(reader, "DESCRIP"), 40), Image = FirebirdCustomerSql.Text(reader, "IMAGE_PATH"),
                Price = FirebirdCustomerSql.Decimal(reader, "PRICE1"), Cost = FirebirdCustomerSql.Decimal(reader, "COST"),
                Tax1 = FirebirdCustomerSql.Integer(reader, "TAX1"), Tax2 = FirebirdCustomerSql.Integer(reader, "TAX2"), Tax3 = FirebirdCustomerSql.Integer(reader, "TAX3")
            });
            return items;
        }, ct);
    /// <summary>
    /// Validates a full replacement list of options. A null list means the options were never
    /// loaded and is rejected, as is a list of more than 1000 rows. Each row needs a positive item
    /// ID and a non-blank barcode.
    /// </summary>
    internal static FirebirdModifierDetail[] NormalizeDetails(IReadOnlyList<FirebirdModifierDetail>? input)
    {
        if (input is null) throw new InvalidOperationException("Load the modifier options before saving.");
        if (input.Count > 1000) throw new InvalidOperationException("A modifier class supports up to 1000 options.");
        return input.Select(row =>
        {
            if (row.ItemId <= 0 || string.IsNullOrWhiteSpace(row.Barcode)) throw new InvalidOperationException("Choose an existing item for every modifier option.");
            if (row.Position < 0) throw new InvalidOperationException("Menu position cannot be negative.");
            // These integer fields must fit the 16-bit range -32768 through 32767; for example, a
            // ButtonColor of 40000 throws.
            foreach (var value in new[] { row.ButtonColor, row.Type, row.Pizza, row.Quantity, row.Tax1, row.Tax2, row.Tax3 })
                CheckSmallInt(value, "A modifier option value is outside the supported range.");
            // Description is trimmed, uppercased and cut to 40 characters. Barcode goes through
            // Upper with a 20-character limit, and price and cost go through Money.
            return row with
            {
                Description = Clip(row.Description.Trim().ToUpperInvariant(), 40),
                Barcode = FirebirdCustomerSql.Upper(row.Barcode, 20, "Barcode"),
                Image = Clip(row.Image.Trim(), 40),
                Price = FirebirdCustomerSql.Money(row.Price, "Price"),
                Cost = FirebirdCustomerSql.Money(row.Cost, "Cost")
            };
        }).ToArray();
    }

    /// <summary>
    /// Both checksum fields are cleared before hashing, so the checksum depends only on the class
    /// data and never on itself.
    /// </summary>
    internal static string ClassChecksum(FirebirdModifierClass value) => FirebirdCustomerSql.Checksum(value with { Checksum = "", ExpectedChecksum = "" });
    /// <summary>
    /// Builds the canonical form of a class's options. Rows are ordered by position, then item ID,
    /// then their JSON text compared ordinally, so the same rows in any order give the same array
    /// and checksum. The checksum covers the class ID and name as well as the rows.
    /// </summary>
    internal static FirebirdModifierDetails Snapshot(int id, string name, IReadOnlyList<FirebirdModifierDetail> rows)
    {
        var sorted = rows.OrderBy(row => row.Position).ThenBy(row => row.ItemId).ThenBy(row => System.Text.Json.JsonSerializer.Serialize(row), StringComparer.Ordinal).ToArray();
        return new(id, name, FirebirdCustomerSql.Checksum(new { id, name, sorted }), sorted);
    }
    /// <summary>
    /// A blank expected checksum counts as a mismatch, so a save must follow a load.
    /// </summary>
    internal static void RequireChecksum(string current, string? expected)
    {
        if (string.IsNullOrWhiteSpace(expected) || current != expected) throw new InvalidOperationException("Modifier data changed or was not loaded. Reopen it before saving.");
    }
    /// <summary>
    /// Loads one class or throws; IDs of 0 or below are rejected before any query. locked adds WITH
    /// LOCK, holding the row for the rest of the transaction. Passing extraAddonsAvailable skips a
    /// second capability probe when the caller already made one.
    /// </summary>
    internal static async Task<FirebirdModifierClass> RequireClassAsync(FbConnection connection, FbTransaction tx, int id, CancellationToken ct, bool locked = false, bool? extraAddonsAvailable = null)
    {
        if (id <= 0) throw new InvalidOperationException("Choose a modifier class.");
        var available = extraAddonsAvailable ?? await ReadExtraAddonsCapabilityAsync(connection, tx, ct);
        await using var command = new FbCommand("SELECT " + FirebirdCustomerSql.Projection(ClassColumnsFor(available)) + " FROM MODIFIER WHERE ID=@id" + (locked ? " WITH LOCK" : ""), connection, tx);
        command.Parameters.AddWithValue("@id", id);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) throw new InvalidOperationException("The modifier class no longer exists. Reload the classes.");
        return ReadClass(reader, available);
    }
    /// <summary>
    /// Maps one MODIFIER row. ExtraAddons is read only when the column was projected and is false
    /// otherwise. The checksum is computed over the mapped values.
    /// </summary>
    internal static FirebirdModifierClass ReadClass(DbDataReader reader, bool extraAddonsAvailable)
    {
        FirebirdModifierClass value = new()
        {
            Id = FirebirdCustomerSql.Integer(reader, "ID"), Description = FirebirdCustomerSql.Text(reader, "DESCRIP"), MaximumSelections = FirebirdCustomerSql.Integer(reader, "MAXSELECT"),
            MinimumSelections = FirebirdCustomerSql.Integer(reader, "MINSELECT"), Position = FirebirdCustomerSql.Integer(reader, "XSORT"), Active = FirebirdCustomerSql.Integer(reader, "XACTIVE") != 0,
            Picture = FirebirdCustomerSql.Text(reader, "PICTURE"), JumpWhenMaximum = FirebirdCustomerSql.Integer(reader, "JUMPGMS") != 0, OptionBox = FirebirdCustomerSql.Integer(reader, "OPTIONBOX") != 0,
            ExtraAddons = extraAddonsAvailable && ReadExtraAddons(reader[ExtraAddonsColumn]), ExtraAddonsAvailable = extraAddonsAvailable
        };
        return value with { Checksum = ClassChecksum(value) };
    }
    /// <summary>
    /// Probes Firebird's system tables for MODIFIER.XTRAADONS. If no row comes back, the column is
    /// absent and false is returned. A field type other than 7 or a scale other than 0, which the
    /// message describes as not a SMALLINT flag, throws instead of ignoring the column.
    /// </summary>
    private static async Task<bool> ReadExtraAddonsCapabilityAsync(FbConnection connection, FbTransaction tx, CancellationToken ct)
    {
        await using var command = new FbCommand("""
SELECT F.RDB$FIELD_TYPE,F.RDB$FIELD_SCALE
FROM RDB$RELATION_FIELDS R JOIN RDB$FIELDS F ON F.RDB$FIELD_NAME=R.RDB$FIELD_SOURCE
WHERE TRIM(R.RDB$RELATION_NAME)='MODIFIER' AND TRIM(R.RDB$FIELD_NAME)='XTRAADONS'
""", connection, tx);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return false;
        if (Convert.ToInt32(reader.GetValue(0)) != 7 || Convert.ToInt32(reader.GetValue(1)) != 0)
            throw new InvalidOperationException("MODIFIER.XTRAADONS must be a SMALLINT flag (0 or 1). No modifier data was changed.");
        return true;
    }
    /// <summary>
    /// Accepts only integer-typed or decimal values equal to exactly 0 or 1. Anything else,
    /// including DBNull or a stored 2, throws, so a bad flag stops the read rather than being
    /// guessed.
    /// </summary>
    internal static bool ReadExtraAddons(object value)
    {
        if (value is byte or sbyte or short or ushort or int or uint or long or ulong or decimal)
        {
            var number = Convert.ToDecimal(value);
            if (number == 0) return false;
            if (number == 1) return true;
        }
        throw new InvalidOperationException("MODIFIER.XTRAADONS contains an invalid flag; expected 0 or 1. No modifier data was changed.");
    }
    internal static FirebirdModifierClass ResolveExtraAddons(FirebirdModifierClass input, FirebirdModifierClass? current, bool available)
    {
        // An explicit input value wins, then the stored value, then false. A new class with no
        // choice gets false, while an update that omits the flag keeps the stored value.
        // Requesting true when the column is absent throws.
        var requested = input.ExtraAddons ?? current?.ExtraAddons ?? false;
        if (requested && !available) throw new InvalidOperationException("Extra addons is not available: MODIFIER.XTRAADONS has not been enabled for this database. No modifier data was changed.");
        return input with { ExtraAddons = requested, ExtraAddonsAvailable = available };
    }
    /// <summary>
    /// XTRAADONS is appended last, which keeps ID first for ClassWriteSql.
    /// </summary>
    internal static string[] ClassColumnsFor(bool extraAddonsAvailable) => extraAddonsAvailable ? [.. ClassColumns, ExtraAddonsColumn] : ClassColumns;
    internal static string ClassWriteSql(bool insert, bool extraAddonsAvailable)
    {
        var columns = ClassColumnsFor(extraAddonsAvailable);
        return insert
            ? $"INSERT INTO MODIFIER ({FirebirdCustomerSql.Projection(columns)}) VALUES ({string.Join(',', columns.Select(c => "@" + c))})"
            : "UPDATE MODIFIER SET " + string.Join(',', columns.Skip(1).Select(c => FirebirdCustomerSql.Quote(c) + "=@" + c)) + " WHERE ID=@ID";
    }
    /// <summary>
    /// Reads every option row of the parent class, ordered by position then item ID, and wraps them
    /// in a Snapshot that computes the checksum callers must send back. The parent's ID and
    /// description, not the stored NAMEMENU, go into that checksum.
    /// </summary>
    private static async Task<FirebirdModifierDetails> ReadDetailsAsync(FbConnection connection, FbTransaction tx, FirebirdModifierClass parent, CancellationToken ct)
    {
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, tx, "TOMODIFIER", DetailColumns, ct);
        var rows = new List<FirebirdModifierDetail>();
        await using var command = new FbCommand("SELECT " + FirebirdCustomerSql.Projection(DetailColumns) + " FROM TOMODIFIER WHERE CODMENU=@id ORDER BY XSORT,IDMENU", connection, tx);
        command.Parameters.AddWithValue("@id", parent.Id);
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct)) rows.Add(new()
            {
                ItemId = FirebirdCustomerSql.Integer(reader, "IDMENU"), Description = FirebirdCustomerSql.Text(reader, "DESCRIP"), Barcode = FirebirdCustomerSql.Text(reader, "CMD"),
                ButtonColor = FirebirdCustomerSql.Integer(reader, "BTNCOLOR"), Image = FirebirdCustomerSql.Text(reader, "IMG"), Type = FirebirdCustomerSql.Integer(reader, "TYPE"),
                Price = FirebirdCustomerSql.Decimal(reader, "PRICE"), Cost = FirebirdCustomerSql.Decimal(reader, "COST"), Pizza = FirebirdCustomerSql.Integer(reader, "PIZZA"),
                Quantity = FirebirdCustomerSql.Integer(reader, "QTY"), Position = FirebirdCustomerSql.Integer(reader, "XSORT"), Active = FirebirdCustomerSql.Integer(reader, "XACTIVE") != 0,
                Checked = FirebirdCustomerSql.Integer(reader, "XCHECK") != 0, Tax1 = FirebirdCustomerSql.Integer(reader, "TAX1"), Tax2 = FirebirdCustomerSql.Integer(reader, "TAX2"),
                Tax3 = FirebirdCustomerSql.Integer(reader, "TAX3"), Modifier = FirebirdCustomerSql.Integer(reader, "MODI") != 0, CheckAlways = FirebirdCustomerSql.Integer(reader, "CKAWAL") != 0
            });
        return Snapshot(parent.Id, parent.Description, rows);
    }
    /// <summary>
    /// Produces the parameter tuples for ClassWriteSql, writing booleans as 1 or 0 with null
    /// counting as 0. The XTRAADONS tuple is appended only when ExtraAddonsAvailable is set,
    /// matching the columns ClassColumnsFor adds.
    /// </summary>
    internal static (string, object)[] ClassValues(FirebirdModifierClass r)
    {
        var values = new (string, object)[] {
            ("ID", r.Id), ("DESCRIP", r.Description), ("MAXSELECT", r.MaximumSelections), ("MINSELECT", r.MinimumSelections), ("XSORT", r.Position), ("XACTIVE", r.Active == true ? 1 : 0),
            ("PICTURE", r.Picture), ("JUMPGMS", r.JumpWhenMaximum == true ? 1 : 0), ("OPTIONBOX", r.OptionBox == true ? 1 : 0)
        };
        return r.ExtraAddonsAvailable ? [.. values, (ExtraAddonsColumn, r.ExtraAddons == true ? 1 : 0)] : values;
    }
    /// <summary>
    /// Names match DetailColumns. The class ID and name come from the caller rather than from the
    /// row.
    /// </summary>
    internal static (string, object)[] DetailValues(int id, string name, FirebirdModifierDetail r) => [
        ("CODMENU", id), ("NAMEMENU", name), ("IDMENU", r.ItemId), ("DESCRIP", r.Description), ("CMD", r.Barcode), ("BTNCOLOR", r.ButtonColor), ("IMG", r.Image), ("TYPE", r.Type),
        ("PRICE", r.Price), ("COST", r.Cost), ("PIZZA", r.Pizza), ("QTY", r.Quantity), ("XSORT", r.Position), ("XACTIVE", r.Active == true ? 1 : 0), ("XCHECK", r.Checked == true ? 1 : 0),
        ("TAX1", r.Tax1), ("TAX2", r.Tax2), ("TAX3", r.Tax3), ("MODI", r.Modifier == true ? 1 : 0), ("CKAWAL", r.CheckAlways == true ? 1 : 0)];
    /// <summary>
    /// Prefixes each name with @ to match the placeholders built from the column lists.
    /// </summary>
    private static void Add(FbCommand command, (string, object)[] values) { foreach (var (name, value) in values) command.Parameters.AddWithValue("@" + name, value); }
    /// <summary>
    /// The affected-row count is ignored here, so a rename or delete that touches no rows still
    /// succeeds.
    /// </summary>
    private static async Task ExecuteAsync(FbConnection connection, FbTransaction tx, string sql, (string, object)[] values, CancellationToken ct)
    {
        await using var command = new FbCommand(sql, connection, tx);
        Add(command, values); await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Cuts a value to at most length characters; Clip("ABCDEF", 4) gives "ABCD".
    /// </summary>
    private static string Clip(string value, int length) => value.Length <= length ? value : value[..length];
    private static void CheckSmallInt(int value, string message) { if (value is < short.MinValue or > short.MaxValue) throw new InvalidOperationException(message); }
}
