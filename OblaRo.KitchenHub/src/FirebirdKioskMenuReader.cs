/*
 * Reads a kiosk menu catalog from a Firebird database and compiles it into a PreparedMenu, using
 * one read-only transaction that is rolled back at the end. ReadAsync turns driver failures into
 * IOException. ReadCoreAsync first reads which columns exist, so optional columns can fall back to
 * constants. It then loads setup, station, sections, products, aliases and touch-menu nodes and
 * passes them to KioskMenuSelection. For each selected product it walks modifier groups
 * recursively before compiling. Every query goes through a local helper that accepts only SELECT
 * text and caps the row count.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.KitchenHub.Extraction;

namespace OblaRo.KitchenHub;

public sealed class FirebirdKioskMenuReader
{
    /// <summary>
    /// Each ReadAsync call opens its own connection from this string, so no connection state is
    /// shared between calls.
    /// </summary>
    private readonly string _connectionString;
    public FirebirdKioskMenuReader(string connectionString) => _connectionString = connectionString;

    /// <summary>
    /// When priceLevel is given it replaces the station's default level and must be 1 to 5; null
    /// lets the station row decide.
    /// </summary>
    public async Task<PreparedMenu> ReadAsync(string catalogId, int stationId, CancellationToken cancellation = default, int? priceLevel = null)
    {
        // Only FbException is converted; argument errors, InvalidDataException and cancellation
        // propagate unchanged.
        try { return await ReadCoreAsync(catalogId, stationId, cancellation, priceLevel); }
        catch (FbException) { throw new IOException("The menu catalog could not be read. Check the configured catalog connection and schema."); }
    }

    private async Task<PreparedMenu> ReadCoreAsync(string catalogId, int stationId, CancellationToken cancellation, int? priceLevel)
    {
        if (string.IsNullOrWhiteSpace(catalogId)) throw new ArgumentException("Catalog identity required.", nameof(catalogId));
        if (stationId <= 0) throw new ArgumentOutOfRangeException(nameof(stationId));
        // A null priceLevel does not match the pattern, so only an explicit value outside 1 to 5
        // is rejected.
        if (priceLevel is < 1 or > 5) throw new ArgumentOutOfRangeException(nameof(priceLevel));
        using var db = new FbConnection(_connectionString);
        await db.OpenAsync(cancellation);
        // Concurrency mode gives every query below the same snapshot. NoWait makes a lock conflict
        // fail at once instead of blocking.
        using var tx = db.BeginTransaction(new FbTransactionOptions() { TransactionBehavior = FbTransactionBehavior.Read | FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait });
        // Parameter names are passed without the @ prefix. Each row becomes a case-insensitive
        // dictionary with DBNull stored as null.
        async Task<List<Row>> Q(string sql, params (string, object?)[] args)
        {
            if (!sql.TrimStart().StartsWith("SELECT ", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Read-only menu query required.");
            using var command = new FbCommand(sql, db, tx) { CommandTimeout = 20 }; foreach (var (n, v) in args) command.Parameters.AddWithValue("@" + n, v);
            using var reader = await command.ExecuteReaderAsync(cancellation); var rows = new List<Row>();
            // The check runs after each add, so the 100,001st row throws.
            while (await reader.ReadAsync(cancellation)) { var value = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase); for (int i = 0; i < reader.FieldCount; i++) value.Add(reader.GetName(i), reader.IsDBNull(i) ? null : reader.GetValue(i)); rows.Add(new(value)); if (rows.Count > 100_000) throw new InvalidDataException("The menu source exceeds the supported snapshot size."); }
            return rows;
        }
        // Column metadata for the five tables lets later queries name optional columns only when
        // they exist.
        var fields = await Q("SELECT TRIM(RDB$RELATION_NAME) AS TABLE_NAME, TRIM(RDB$FIELD_NAME) AS FIELD_NAME FROM RDB$RELATION_FIELDS WHERE RDB$RELATION_NAME IN ('SETUP','STATION','ITEMS','DPTO','SECTION')");
        bool Has(string table, string field) => fields.Any(r => r.Text("TABLE_NAME") == table && r.Text("FIELD_NAME") == field);
        // For example, Opt("ITEMS","i","KDS") yields "i.KDS" when the column exists and "NULL AS
        // KDS" otherwise. Either way the Row key is present.
        string Opt(string table, string a, string field, string fallback = "NULL") => Has(table, field) ? $"{a}.{field}" : fallback + " AS " + field;
        // A table without a DELETED column reports every row as not deleted ("0 AS output").
        string Deleted(string table, string a, string output) => (Has(table, "DELETED") ? a + ".DELETED" : "0") + " AS " + output;
        // FIRST 2 is enough for One to tell a single SETUP row from several without reading the
        // whole table.
        var setup = One(await Q("SELECT FIRST 2 s.SECTTOUCH,s.PAYINDPTO,s.PAYOUTDPTO,s.COUPONDPTO,s.FLAGST,s.FLAGEND,s.CODEFLAG,s.CODEST,s.CODEND,s.PRICEST,s.PRICEND,s.ZEROADD,s.EAN13," + Opt("SETUP", "s", "VALUEFEEC", "0") + "," + Opt("SETUP", "s", "IMAGE_PATH", "''") + " FROM SETUP s"), "SETUP");
        // An explicit priceLevel skips the station query entirely. Otherwise exactly one
        // non-deleted station row with this ID must exist, and a null PRICEDEF stays null.
        var defaultLevel = priceLevel ?? One(await Q("SELECT ID,PRICEDEF FROM STATION s WHERE ID=@station AND " + (Has("STATION", "DELETED") ? "COALESCE(s.DELETED,0)=0" : "1=1"), ("station", stationId)), "station").Int("PRICEDEF");
        var barcodeRules = new OblaRo.KitchenHub.Extraction.BarcodeRules(false, false, false, false, false, setup.Flag("EAN13") ?? false, setup.Int("FLAGST") ?? 0, setup.Int("FLAGEND") ?? 0, setup.Text("CODEFLAG"), setup.Int("CODEST") ?? 0, setup.Int("CODEND") ?? 0, setup.Int("PRICEST") ?? 0, setup.Int("PRICEND") ?? 0, setup.Flag("ZEROADD") ?? false);
        var station = new KioskMenuStation(stationId, defaultLevel, setup.Number("VALUEFEEC"), setup.Flag("SECTTOUCH"), setup.Int("PAYINDPTO"), setup.Int("PAYOUTDPTO"), setup.Int("COUPONDPTO"), barcodeRules);
        var sections = (await Q("SELECT s.ID,s.DESCRIP,s.VIEW_POS," + Deleted("SECTION", "s", "IS_DELETED") + " FROM SECTION s ORDER BY s.ID")).Select(r => new KioskMenuSection(r.RequiredInt("ID"), r.Text("DESCRIP"), r.OneFlag("VIEW_POS"), r.Flag("IS_DELETED") ?? false)).ToArray();
        // The column list expands to PRICE1,VPRICE1 through PRICE5,VPRICE5. LEFT JOINs keep
        // products whose department or section is missing, with null visibility and AGECHECK.
        var products = (await Q("SELECT i.ID,i.BARCODE,i.APLNO,i.DESCRIP,i.DPTO,i.SECTION,i.DELI,i.PRICE_ASK,i.QTY_ASK,i.CONTROLLED,i.IMAGE_PATH," + string.Join(",", Enumerable.Range(1, 5).SelectMany(n => new[] { $"i.PRICE{n}", $"i.VPRICE{n}" })) + ",d.VIEWPOS AS DPTO_VISIBLE,s.VIEW_POS AS SECTION_VISIBLE,d.AGECHECK," + Deleted("ITEMS", "i", "IS_DELETED") + "," + Opt("ITEMS", "i", "FPRICE1") + "," + Opt("ITEMS", "i", "PUBLISH_KITCHENHUB", "1") + "," + Opt("ITEMS", "i", "KDS") + "," + Opt("ITEMS", "i", "MIX") + "," + Opt("SECTION", "s", "CHARGEHOUR") + " FROM ITEMS i LEFT JOIN DPTO d ON d.ID=i.DPTO LEFT JOIN SECTION s ON s.ID=i.SECTION ORDER BY i.DESCRIP,i.ID")).Select(r =>
        {
            var unavailable = new List<string>();
            // A missing KDS or MIX column becomes NULL through Opt, so every product is then
            // flagged. A product without a matching section gets a null CHARGEHOUR and is flagged
            // as well.
            if (r.Int("KDS") is null || r.Int("MIX") is null || r.Number("CHARGEHOUR") is null) unavailable.Add("null_checkout_pricing_rule_requires_review");
            if ((r.Int("KDS") ?? 0) > 0) unavailable.Add("container_deposit_requires_mapping");
            if ((r.Int("MIX") ?? 0) > 0) unavailable.Add("mix_match_checkout_rule_requires_review");
            if ((r.Number("CHARGEHOUR") ?? 0) > 0) unavailable.Add("time_based_section_charge_requires_review");
            // PublishKitchenHub defaults to true both when the column is absent (fallback 1) and
            // when its value is null.
            return new KioskMenuProduct(r.RequiredInt("ID"), r.Text("DESCRIP"), r.Text("BARCODE"), r.Text("APLNO"), r.Int("DPTO") ?? 0, r.Int("SECTION") ?? 0, r.Flag("IS_DELETED") ?? false, r.OneFlag("DPTO_VISIBLE"), r.OneFlag("SECTION_VISIBLE"), r.Int("DELI"), r.OneFlag("PRICE_ASK"), r.OneFlag("QTY_ASK"), r.OneFlag("CONTROLLED"), r.Int("AGECHECK"), r.Text("IMAGE_PATH"), Enumerable.Range(1, 5).Select(n => r.Number($"PRICE{n}")).ToArray(), Enumerable.Range(1, 5).Select(n => r.Number($"VPRICE{n}")).ToArray(), r.Number("FPRICE1"), unavailable)
                { PublishKitchenHub = r.Flag("PUBLISH_KITCHENHUB") ?? true };
        }).ToArray();
        var aliases = (await Q("SELECT ID,BARCODE,UNITPRICE FROM ITEMS_AUX ORDER BY ID,BARCODE")).Select(r => new KioskMenuAlias(r.Text("BARCODE"), r.RequiredInt("ID"), r.Int("UNITPRICE"))).ToArray();
        // When the setup enables section touch, TOMENU and TOITEM are not queried and both node
        // lists are empty.
        var rootNodes = station.SectionTouch == true ? [] : (await Q("SELECT IDMENU,DESCRIP,CMD,CODMENU,LISTMENU,LOTTERY,IMG FROM TOMENU ORDER BY IDMENU")).Select(r => Node(r, true)).ToArray();
        var itemNodes = station.SectionTouch == true ? [] : (await Q("SELECT IDMENU,DESCRIP,CMD,CODMENU,IMG FROM TOITEM ORDER BY DESCRIP,IDMENU")).Select(r => Node(r, false)).ToArray();
        var selection = KioskMenuSelection.Select(catalogId, new(station, sections, rootNodes, itemNodes, products, aliases), DateTimeOffset.UtcNow, priceLevel);
        var modifierIssues = new List<MenuIssue>();
        // ancestors holds the item IDs on the current recursion path. count is one Counter shared
        // by a product's whole modifier tree, capping its total options.
        async Task<IReadOnlyList<SourceModifier>> Modifiers(int itemId, int rootId, int depth, HashSet<int> ancestors, Counter count)
        {
            // The check returns before the try block, so a rejected ID is never removed by the
            // finally. A failed Add has added nothing.
            if (depth > 8 || !ancestors.Add(itemId)) { modifierIssues.Add(new("modifier_cycle_or_excessive_depth", "item:" + rootId, true)); return []; }
            try
            {
                var groups = await Q("SELECT m.ID,m.DESCRIP,m.MINSELECT,m.MAXSELECT,m.OPTIONBOX FROM MODIFIER m JOIN ITEMS_MODI a ON a.IDMODIFIER=m.ID WHERE a.IDITEM=@id AND COALESCE(m.XACTIVE,0)=1 ORDER BY m.XSORT,m.ID", ("id", itemId));
                // More than 64 groups or a repeated group ID discards every group at this level
                // and records one issue.
                if (groups.Count > 64 || groups.Select(r => r.RequiredInt("ID")).Distinct().Count() != groups.Count) { modifierIssues.Add(new("invalid_modifier_group_identity_or_count", "item:" + rootId, true)); return []; }
                var answer = new List<SourceModifier>();
                foreach (var group in groups)
                {
                    // Fetching at most 257 rows is enough to detect more than 256 without reading
                    // a whole oversized group.
                    var rows = await Q("SELECT FIRST 257 IDMENU,DESCRIP,PRICE,XCHECK,CKAWAL,MODI FROM TOMODIFIER WHERE CODMENU=@id AND COALESCE(XACTIVE,0)=1 ORDER BY XSORT,IDMENU", ("id", group.RequiredInt("ID")));
                    // The total is cumulative. Groups of 200 and 60 options give 260 at the second
                    // group, which empties this level's list. The counter stays above 256, so
                    // later groups fail the same way.
                    if (rows.Count > 256 || (count.Value += rows.Count) > 256) { modifierIssues.Add(new("too_many_modifier_options", "item:" + rootId, true)); return []; }
                    if (group.Int("MINSELECT") is null || group.Int("MAXSELECT") is null || group.Flag("OPTIONBOX") is null) modifierIssues.Add(new("null_modifier_limits_require_review", "item:" + rootId + "/modifier:" + group.RequiredInt("ID"), true));
                    var options = new List<SourceOption>();
                    foreach (var option in rows)
                    {
                        if (option.Number("PRICE") is null || option.Flag("XCHECK") is null || option.Flag("CKAWAL") is null || option.Flag("MODI") is null) modifierIssues.Add(new("null_modifier_option_requires_review", "item:" + rootId + "/option:" + option.RequiredInt("IDMENU"), true));
                        // XCHECK and MODI count only the value 1 as true, while CKAWAL treats any
                        // non-zero value as true. Nested groups load only when MODI is 1.
                        options.Add(new(option.RequiredInt("IDMENU"), option.Text("DESCRIP"), option.Number("PRICE") ?? 0m, option.OneFlag("XCHECK") ?? false, option.Flag("CKAWAL") ?? false, option.OneFlag("MODI") ?? false ? await Modifiers(option.RequiredInt("IDMENU"), rootId, depth + 1, ancestors, count) : []));
                    }
                    answer.Add(new(group.RequiredInt("ID"), group.Text("DESCRIP"), group.Int("MINSELECT") ?? 0, group.Int("MAXSELECT") ?? 0, group.Flag("OPTIONBOX") ?? false, options));
                }
                return answer;
            }
            finally { ancestors.Remove(itemId); }
        }
        var sourceProducts = new List<SourceProduct>();
        // ToDictionary throws if two product rows share an ID.
        var photos = products.ToDictionary(product => product.Id, product => product.Image);
        foreach (var product in selection.Snapshot.Products)
        {
            // Each product starts with an empty path and a fresh counter, so the 256-option cap
            // applies per product.
            sourceProducts.Add(product with { PhotoPath = photos.GetValueOrDefault(product.Id, ""), Modifiers = await Modifiers(product.Id, product.Id, 0, new(), new()) });
        }
        // Every read is done by this point; rolling back ends the read-only transaction.
        await tx.RollbackAsync(cancellation);
        var prepared = MenuCompiler.Prepare(selection.Snapshot with { Products = sourceProducts });
        // Photo references pair the setup IMAGE_PATH with each non-blank product photo path.
        // Selection issues coded photo_variant_requires_review are dropped, and the merged list is
        // de-duplicated with Distinct.
        return prepared with { SelectionEvidence = selection.Evidence, PhotoReferences = sourceProducts.Where(p => !string.IsNullOrWhiteSpace(p.PhotoPath)).Select(p => new MenuPhotoReference(p.Id, setup.Text("IMAGE_PATH"), p.PhotoPath)).ToArray(), Issues = prepared.Issues.Concat(selection.Issues.Where(issue => issue.Code != "photo_variant_requires_review")).Concat(modifierIssues).Distinct().ToArray() };
    }

    /// <summary>
    /// LISTMENU and LOTTERY are read only for TOMENU rows. TOITEM queries do not select them, and
    /// reading them would throw on the missing key.
    /// </summary>
    private static KioskMenuNode Node(Row row, bool menu) => new(row.RequiredInt("IDMENU"), row.Text("DESCRIP"), row.Text("CMD"), row.Int("CODMENU") ?? 0, menu ? row.Int("LISTMENU") ?? 0 : 0, menu && row.Flag("LOTTERY") == true, row.Text("IMG"));
    /// <summary>
    /// The indexer throws KeyNotFoundException for a column absent from the SELECT list, which is
    /// why optional columns go through Opt.
    /// </summary>
    sealed record Row(IReadOnlyDictionary<string, object?> Values)
    {
        /// <summary>
        /// Null becomes an empty string, and other values are converted with invariant culture and
        /// trimmed.
        /// </summary>
        public string Text(string key) => Convert.ToString(Values[key], System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? "";
        public int? Int(string key) => Values[key] is null ? null : Convert.ToInt32(Values[key], System.Globalization.CultureInfo.InvariantCulture);
        public int RequiredInt(string key) => Int(key) ?? throw new InvalidDataException("The menu source has a missing identity.");
        public decimal? Number(string key) => Values[key] is null ? null : Convert.ToDecimal(Values[key], System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// For a stored value of 2, Flag returns true but OneFlag returns false. Both return null
        /// for a null column.
        /// </summary>
        public bool? Flag(string key) => Int(key) is { } n ? n != 0 : null;
        public bool? OneFlag(string key) => Int(key) is { } n ? n == 1 : null;
    }
    /// <summary>
    /// A reference type, so every recursive Modifiers call for one product updates the same total.
    /// </summary>
    private sealed class Counter { public int Value; }
    /// <summary>
    /// Zero rows and more than one row both throw, naming the record kind in the message.
    /// </summary>
    private static Row One(IReadOnlyList<Row> rows, string name) => rows.Count == 1 ? rows[0] : throw new InvalidDataException($"Expected one {name} record; review the configured catalog and station.");
}
