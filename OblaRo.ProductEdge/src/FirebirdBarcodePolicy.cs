/*
 * Normalizes a new item's UPC to the 13-digit zero-padded form when the store's Firebird SETUP
 * table has EAN13 set to 1. It also refuses the UPC when a padded or unpadded equivalent already
 * exists in ITEMS or ITEMS_AUX. PrepareNewItemAsync opens a read-only snapshot connection from the
 * store profile and passes it to PrepareAtSourceAsync, which reads the flag through IsEan13Async
 * and checks for collisions through RequireEquivalentFreeAsync before rewriting the payload.
 * Auxiliary codes and search terms reuse the same padding and flag checks.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>
/// Applies the duplicate/aux/EAN13 check to newly created identifiers.
/// Corrections to an existing item (IsNew=false) are left untouched.
/// </summary>
public sealed class FirebirdBarcodePolicy
{
    private readonly FirebirdConnectionProfileStore profiles;
    public FirebirdBarcodePolicy(FirebirdConnectionProfileStore profiles) { this.profiles = profiles; }
    /// <summary>
    /// Accepts 1 to 16 ASCII digits that are not all zeros, so "0000" and "" fail while "0012"
    /// passes; every padding and collision path below depends on this test.
    /// </summary>
    internal static bool PrintableNumeric(string value) => value.Length is >= 1 and <= 16 && value.All(char.IsAsciiDigit) && value.Any(c => c != '0');
    /// <summary>13-digit (EAN) semantics apply to EAN13-enabled stores only.</summary>
    internal static string PadForNewBarcode(string value, bool ean13) => ean13 && value.Length < 13 && PrintableNumeric(value) ? value.PadLeft(13, '0') : value;

    /// <summary>Exact and EAN-equivalent lookup terms.</summary>
    internal static async Task<string[]> SearchAlternativesAsync(string term, FbConnection db, FbTransaction tx, CancellationToken ct)
    {
        // The SETUP lookup runs only for numeric terms with fewer than 8 significant digits;
        // longer terms or text skip the database round trip and pass ean13 as false.
        var ean13 = PrintableNumeric(term) && term.TrimStart('0').Length < 8 && await IsEan13Async(db, tx, ct);
        return FirebirdCatalogSearch.BarcodeAlternatives(term, "barcode", ean13);
    }
    internal static async Task<bool> IsEan13Async(FbConnection db, FbTransaction tx, CancellationToken ct)
    {
        // Checks the system catalog first, so a database whose SETUP table has no EAN13 column
        // yields false instead of a failing select.
        using (var fields = new FbCommand("SELECT FIRST 1 1 FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME='SETUP' AND RDB$FIELD_NAME='EAN13'", db, tx))
        {
            if (await fields.ExecuteScalarAsync(ct) is null) return false;
        }
        // Reads up to two rows so that a second SETUP row can be detected; an empty table returns
        // false, and only a non-null value equal to 1 enables EAN13.
        using var read = new FbCommand("SELECT FIRST 2 EAN13 FROM SETUP", db, tx);
        await using var row = await read.ExecuteReaderAsync(ct);
        if (!await row.ReadAsync(ct)) return false;
        var enabled = !row.IsDBNull(0) && Convert.ToInt32(row.GetValue(0), CultureInfo.InvariantCulture) == 1;
        if (await row.ReadAsync(ct)) throw new InvalidOperationException("Store Setup has more than one EAN13 setting. Review the original store before assigning a barcode.");
        return enabled;
    }

    /// <summary>Normalizes identifiers only when a catalog create confirms insertion.</summary>
    public async Task<ReplicaRecordWrite> PrepareNewItemAsync(ReplicaRecordWrite input, CancellationToken ct)
    {
        // Uses the same filter as PrepareAtSourceAsync, repeated here so that writes which cannot
        // be changed never open a Firebird connection.
        if (input.Entity != "items" || input.Action != "upsert" || !input.IsNew) return input;
        var payload = JsonNode.Parse(input.PayloadJson)?.AsObject();
        if (payload?["upc"] is not JsonValue upc || !upc.TryGetValue<string>(out var barcode)) return input;
        var code = barcode.Trim();
        if (!PrintableNumeric(code) || code.Length > 13) return input;
        var profile = await profiles.RequireAsync(input.OrganizationId, input.StoreId, ct);
        // Pooling is off, database triggers and garbage collection are disabled, and connect and
        // command limits are 10 seconds each.
        var settings = new FbConnectionStringBuilder { Database = profile.Database, DataSource = profile.Host, Port = profile.Port, UserID = profile.User, Password = profile.Password, Charset = profile.Charset, Dialect = 3, Pooling = false, NoDatabaseTriggers = true, NoGarbageCollect = true, ConnectionTimeout = 10, CommandTimeout = 10 };
        await using var db = new FbConnection(settings.ConnectionString);
        await db.OpenAsync(ct);
        // A read-only, no-wait snapshot transaction gives the flag read and the duplicate checks
        // one consistent view; it is only disposed, never committed.
        await using var tx = await db.BeginTransactionAsync(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.Read | FbTransactionBehavior.NoWait }, ct);
        return await PrepareAtSourceAsync(input, db, tx, ct);
    }

    /// <summary>Applies the duplicate/aux/EAN13 check to one requested Product row before the caller commits. The protected catalog EAN13 setting is the sole formatting authority.</summary>
    internal static async Task<ReplicaRecordWrite> PrepareAtSourceAsync(ReplicaRecordWrite input, FbConnection db, FbTransaction tx, CancellationToken ct)
    {
        if (input.Entity != "items" || input.Action != "upsert" || !input.IsNew) return input;
        var payload = JsonNode.Parse(input.PayloadJson)?.AsObject();
        if (payload?["upc"] is not JsonValue upc || !upc.TryGetValue<string>(out var barcode)) return input;
        var code = barcode.Trim();
        if (!PrintableNumeric(code) || code.Length > 13) return input;
        var ean13 = await IsEan13Async(db, tx, ct);
        if (!ean13) return input;
        var prepared = PadForNewBarcode(code, true);
        // Item id 0 together with includeExact true makes the padded value itself count as a
        // collision.
        await RequireEquivalentFreeAsync(db, tx, prepared, 0, includeExact: true, ct);
        payload["upc"] = prepared;
        return input with { PayloadJson = payload.ToJsonString() };
    }
    /// <summary>Pad and reject duplicate auxiliary barcodes before a create is confirmed.</summary>
    internal static FirebirdItemAuxCode[] PrepareAuxiliary(IReadOnlyList<FirebirdItemAuxCode> original, IReadOnlyList<FirebirdItemAuxCode> requested, bool ean13)
    {
        var existing = original.Select(row => row.Barcode).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Barcodes already on the original item keep their stored form (matched
        // case-insensitively); only new ones are padded, and the list is then sorted ordinally.
        var prepared = requested.Select(row => existing.Contains(row.Barcode) ? row : row with { Barcode = PadForNewBarcode(row.Barcode, ean13) })
            .OrderBy(row => row.Barcode, StringComparer.Ordinal).ToArray();
        // Example: requesting "12345" and "0000000012345" pads both to the same value, so this
        // throws.
        if (prepared.Select(row => row.Barcode).Distinct(StringComparer.OrdinalIgnoreCase).Count() != prepared.Length) throw new InvalidOperationException("Auxiliary barcodes cannot be duplicated after applying EAN13.");
        return prepared;
    }
    /// <summary>Rejects exact, zero-padded and unpadded identifiers in ITEMS and ITEMS_AUX.</summary>
    internal static async Task RequireEquivalentFreeAsync(FbConnection db, FbTransaction tx, string barcode, int itemId, bool includeExact, CancellationToken ct)
    {
        if (!PrintableNumeric(barcode) || barcode.Length != 13) return;
        var digits = barcode.TrimStart('0');
        // Builds every zero-padded form from the significant digits up to 16 characters. For
        // "0000000012345" that means lengths 5 through 16, twelve candidates, minus the 13-digit
        // input when includeExact is false.
        var values = Enumerable.Range(digits.Length, 17 - digits.Length).Select(length => digits.PadLeft(length, '0')).Where(candidate => includeExact || candidate != barcode).ToArray();
        var marks = string.Join(',', values.Select((_, i) => "@b" + i));
        if (await Exists("ITEMS")) throw new InvalidOperationException("This UPC / Barcode already exists, with or without leading zeros.");
        // ITEMS_AUX is queried only if that relation exists in the system catalog.
        using var relation = new FbCommand("SELECT FIRST 1 1 FROM RDB$RELATIONS WHERE RDB$RELATION_NAME='ITEMS_AUX'", db, tx);
        if (await relation.ExecuteScalarAsync(ct) is not null && await Exists("ITEMS_AUX")) throw new InvalidOperationException("This UPC / Barcode is already assigned as an auxiliary code, with or without leading zeros.");

        async Task<bool> Exists(string table)
        {
            // Rows whose ID equals itemId are ignored so an item does not collide with itself,
            // while rows with a null ID still count.
            using var query = new FbCommand($"SELECT FIRST 1 1 FROM {table} WHERE BARCODE IN ({marks}) AND (ID<>@id OR ID IS NULL)", db, tx);
            query.Parameters.Add("@id", FbDbType.Integer).Value = itemId;
            for (var i = 0; i < values.Length; i++) query.Parameters.Add("@b" + i, FbDbType.VarChar, 16).Value = values[i];
            return await query.ExecuteScalarAsync(ct) is not null;
        }
    }
}
