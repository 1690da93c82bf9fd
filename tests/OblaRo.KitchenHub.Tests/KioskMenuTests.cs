/*
 * Tests the kiosk menu path in two layers: a Firebird reader that compiles the menu from seeded
 * catalog tables, and the pure KioskMenuSelection logic that excludes products, picks display
 * prices and resolves menu codes. The small factories give every selection test the same baseline,
 * so each test row states only the one field it changes. The integration test seeds rows under ids
 * built from 9201 and deletes them before and after the run. Its assertions compare the compiled
 * categories, prices, modifiers, photos and issues against that seed.
 */
using FirebirdSql.Data.FirebirdClient;
using OblaRo.KitchenHub.Extraction;

namespace OblaRo.KitchenHub.Tests;

public class KioskMenuTests
{
    /// <summary>
    /// Baseline product: levels 1 to 5 cost 5, 4, 3, 2 and 1, and only the fifth entry of the
    /// second array is zero, which the level-5 price case depends on.
    /// </summary>
    static KioskMenuProduct Product(int id, string barcode = "", string apl = "") =>
        new(id, "Item " + id, barcode, apl, 10, 1, false, true, true, 0, false, false, false, 0, "", [5m, 4m, 3m, 2m, 1m], [1m, 1m, 1m, 1m, 0m], null, []);
    /// <summary>
    /// Station id 7 is the source id the station issues report as "station:7". Flag "20" makes
    /// 13-digit codes starting with 20 resolve through their deli form, so "2001234012503" finds
    /// product 2 (barcode "1234").
    /// </summary>
    static KioskMenuStation Station(int? level = 1) => new(7, level, 0m, false, 90, 91, 92, new BarcodeRules(Flag: "20"));
    /// <summary>
    /// Omitted lists default to empty and the clock is fixed at the Unix epoch; a non-null level
    /// overrides the station's price level.
    /// </summary>
    static KioskMenuSelectionResult Select(KioskMenuStation station, KioskMenuProduct[] products, KioskMenuNode[]? menu = null, KioskMenuNode[]? items = null, KioskMenuAlias[]? aliases = null, int? level = null) =>
        KioskMenuSelection.Select("pos", new(station, [], menu ?? [], items ?? [], products, aliases ?? []), DateTimeOffset.UnixEpoch, level);

    [Fact]
    public async Task ReaderCompilesTheKioskMenuFromTheCatalogDatabase()
    {
        // The database lives on a local Firebird server; the environment variable lets another
        // machine point at its own test folder.
        var dir = Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_DIR") ?? "/var/lib/firebird/3.0/data/oblaro-test";
        var connection = $"DataSource=localhost;Database={dir}/POS.FDB;User=SYSDBA;Password=masterkey;Charset=UTF8";
        await using var db = new FbConnection(connection);
        await db.OpenAsync();
        // Values bind positionally as @p0, @p1 and so on, and a C# null becomes DBNull.Value so
        // the column receives SQL NULL.
        async Task Exec(string sql, params object?[] values)
        {
            await using var command = new FbCommand(sql, db);
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            await command.ExecuteNonQueryAsync();
        }
        // SETUP is the one table written with UPDATE OR INSERT, so its row with ID 1 is
        // overwritten when it already exists; every other table gets a plain insert.
        Task Insert(string table, string columns, params object?[] values) =>
            Exec($"{(table == "SETUP" ? "UPDATE OR " : "")}INSERT INTO {table} ({columns}) VALUES ({string.Join(",", values.Select((_, i) => "@p" + i))})", values);
        async Task Clean()
        {
            // Each key turns into a statement such as "DELETE FROM ITEMS WHERE ID/100=9201". The
            // /100 form catches every id from 920100 to 920199 through integer division, for
            // example 920191/100 = 9201.
            foreach (var key in new[] { "ITEMS ID/100", "ITEMS_AUX ID/100", "TOITEM IDMENU/100", "ITEMS_MODI IDITEM/100", "TOMODIFIER IDMENU/100", "DPTO ID", "SECTION ID", "STATION ID", "TOMENU IDMENU", "MODIFIER ID" })
                await Exec($"DELETE FROM {key.Replace(" ", " WHERE ")}=@p0", 9201);
        }
        // Cleaning first as well as in finally removes rows left behind by a run that was aborted
        // before its own cleanup.
        await Clean();
        try
        {
            // IMAGE_PATH here becomes the folder in the expected photo reference for the burger.
            await Insert("SETUP", "ID,SECTTOUCH,PAYINDPTO,PAYOUTDPTO,COUPONDPTO,VALUEFEEC,IMAGE_PATH", 1, 0, 9291, 9292, 9293, 0m, "/srv/photos");
            // PRICEDEF 2 puts the station on price level 2, so the burger shows PRICE2 = 4.5.
            await Insert("STATION", "ID,PRICEDEF", 9201, 2);
            await Insert("DPTO", "ID,VIEWPOS,AGECHECK", 9201, 1, 0);
            await Insert("SECTION", "ID,DESCRIP,VIEW_POS,CHARGEHOUR", 9201, "Burgers", 1, 0m);
            const string item = "ID,BARCODE,DESCRIP,DPTO,SECTION,DELI,PRICE_ASK,QTY_ASK,CONTROLLED,IMAGE_PATH,KDS,MIX,PRICE2,PRICE3,VPRICE2";
            await Insert("ITEMS", item, 920101, "920101", "Burger", 9201, 9201, 0, 0, 0, 0, "burger.jpg", 0, 0, 4.5m, 4m, 1m);
            await Insert("ITEMS", item, 920103, "920103", "Fries", 9201, 9201, 0, 0, 0, 0, null, 0, 0, 2.25m, 2m, 1m);
            // The alias A920103 carries presentation 3, so the fries resolved through it show
            // PRICE3 = 2 and not their level-2 price.
            await Insert("ITEMS_AUX", "ID,BARCODE,UNITPRICE", 920103, "A920103", 3m);
            await Insert("TOMENU", "IDMENU,DESCRIP,CMD,CODMENU,LISTMENU,LOTTERY", 9201, "Burgers", "", 0, 9201, 0);
            // Three menu entries: one by direct barcode, one through the alias, and X920199, which
            // matches no product and yields the unresolved-code issue.
            foreach (var (id, code) in new[] { (920101, "920101"), (920102, "A920103"), (920103, "X920199") })
                await Insert("TOITEM", "IDMENU,DESCRIP,CMD,CODMENU", id, "Entry " + id, code, 9201);
            await Insert("MODIFIER", "ID,DESCRIP,MINSELECT,MAXSELECT,XSORT,XACTIVE,OPTIONBOX", 9201, "Sauce", 0, 1, 1, 1, 0);
            await Insert("ITEMS_MODI", "IDMODIFIER,IDITEM", 9201, 920101);
            await Insert("TOMODIFIER", "CODMENU,IDMENU,DESCRIP,PRICE,XCHECK,CKAWAL,MODI,XACTIVE,XSORT", 9201, 920191, "Ketchup", 0.25m, 0, 0, 0, 1, 1);

            var menu = await new FirebirdKioskMenuReader(connection).ReadAsync("pos-test", 9201);

            // The category lists only the two resolved items; the entry with the unknown code is
            // left out.
            Assert.Equal(["item:920101", "item:920103"], menu.Payload.Categories.Single(c => c.PartnerId == "category:menu:9201").PartnerItems);
            // Station level 2 for the plain burger; alias presentation 3 for the fries.
            Assert.Equal([4.5m, 2m], menu.Payload.Items.Where(i => i.PartnerId.StartsWith("item:9201")).OrderBy(i => i.PartnerId).Select(i => i.Price));
            // Modifier and option ids are nested under the item id, so the same group attached to
            // another item would get distinct partner ids.
            Assert.Equal(["item:920101:modifier:9201:option:920191"], menu.Payload.Modifiers.Single(m => m.PartnerId == "item:920101:modifier:9201").PartnerOptions);
            Assert.Contains(new MenuPhotoReference(920101, "/srv/photos", "burger.jpg"), menu.PhotoReferences);
            // Only the burger has an image file, so only it needs a public URL; the fries have a
            // null image and raise no photo issue.
            Assert.Equal(["photo_needs_public_url item:920101", "unresolved_configured_menu_code menu:9201/entry:920103"],
                menu.Issues.Where(i => i.SourceId.Contains("9201")).Select(i => $"{i.Code} {i.SourceId}").Order());
        }
        finally { await Clean(); }
    }

    /// <summary>
    /// Opening a database file that does not exist must surface as IOException rather than as the
    /// provider's own exception type.
    /// </summary>
    [Fact]
    public async Task ReaderReportsADatabaseFailureAsIOException() =>
        await Assert.ThrowsAsync<IOException>(() => new FirebirdKioskMenuReader("DataSource=localhost;Database=/nonexistent/POS.FDB;User=SYSDBA;Password=masterkey").ReadAsync("pos", 1));

    /// <summary>
    /// Maps a scenario name to a record edit; "" and any unknown name leave the product unchanged.
    /// "deleted" also nulls DepartmentVisible, so that row proves only the first failing rule is
    /// reported.
    /// </summary>
    static KioskMenuProduct Change(KioskMenuProduct p, string change) => change switch
    {
        "deleted" => p with { Deleted = true, DepartmentVisible = null }, "unpublished" => p with { PublishKitchenHub = false },
        "department-null" => p with { DepartmentVisible = null }, "section-hidden" => p with { SectionVisible = false },
        "weighted" => p with { Deli = 1 }, "no-weight-mode" => p with { Deli = null }, "coupon" => p with { Department = 92 },
        "ask-price" => p with { AskPrice = null }, "ask-quantity" => p with { AskQuantity = true }, "adult" => p with { MinimumAge = 18 },
        "controlled-unknown" => p with { Controlled = null }, "free" => p with { Prices = [0m, 0m, 0m, 0m, 0m] },
        "four-prices" => p with { Prices = [5m, 4m, 3m, 2m] }, _ => p,
    };

    /// <summary>
    /// An excluded product appears only in Evidence.Excluded with its reason. A selected one
    /// appears in the snapshot as "id:reasons", with an empty reason list when nothing needs
    /// review.
    /// </summary>
    [Theory]
    [InlineData("", null, "1:")]
    [InlineData("deleted", "deleted_product", "")] // first failing rule only
    [InlineData("unpublished", "kitchenhub_publication_disabled", "")]
    [InlineData("department-null", "department_visibility_null_kiosk_hidden", "")]
    [InlineData("section-hidden", "section_not_visible", "")]
    [InlineData("weighted", "weighted_excluded_by_kiosk", "")]
    [InlineData("coupon", "non_merchandise_department", "")]
    [InlineData("ask-price", null, "1:open_or_unknown_price_requires_mapping")]
    [InlineData("adult", null, "1:restricted_product_requires_mapping")]
    [InlineData("no-weight-mode", null, "1:null_weight_mode_requires_review")]
    [InlineData("free", null, "1:base_price_requires_review")]
    public void ProductsAreExcludedOrSelectedWithReviewReasons(string change, string? excluded, string selected)
    {
        var result = Select(Station(), [Change(Product(1), change)]);
        Assert.Equal(excluded is null ? [] : [new MenuSelectionExclusion(1, excluded)], result.Evidence.Excluded);
        Assert.Equal(selected, string.Concat(result.Snapshot.Products.Select(p => p.Id + ":" + string.Join(",", p.ReviewReasons))));
    }

    /// <summary>
    /// The expected value is a price from the baseline list. Level 2 gives 4, and presentation 3 at
    /// level 1 gives 3. A value fee, a zero fifth flag at level 5, a quantity prompt, or unknown
    /// Controlled even with presentation 3 all fall back to PRICE1 = 5. A product with only four
    /// prices yields null.
    /// </summary>
    [Theory]
    [InlineData(2, 0, 0, "", 4)] // station level on a plain item
    [InlineData(2, 1.5, 0, "", 5)] // a checkout value fee forces PRICE1
    [InlineData(5, 0, 0, "", 5)] // VPRICE5 is zero
    [InlineData(2, 0, 0, "ask-quantity", 5)]
    [InlineData(1, 0, 3, "", 3)] // alias presentation
    [InlineData(2, 0, 3, "controlled-unknown", 5)]
    [InlineData(1, 0, 0, "four-prices", null)]
    public void DisplayPriceFollowsFeeAliasAndStationLevel(int level, double fee, int presentation, string change, int? price) =>
        Assert.Equal(price, KioskMenuSelection.DisplayPrice(Change(Product(1), change), Station(level) with { ValueFeeC = (decimal)fee }, presentation));

    /// <summary>
    /// Every row keeps entry 11 resolving product 1 at 5 and varies entry 12. "A1" points at
    /// product 1 again at presentation 3, so it is listed twice with prices 5 and 3. "DUP" has two
    /// targets and is reported both as ambiguous and as unresolved.
    /// </summary>
    [Theory]
    [InlineData("2001234012503", null, "1:5,2:5", "")] // deli form of the barcode
    [InlineData("A4", null, "1:5,4:3", "")] // alias with presentation 3
    [InlineData("A4", 2, "1:4,4:4", "")] // an explicit price level ignores the alias presentation
    [InlineData("2345", null, "1:5,3:5", "")] // APL number pattern
    [InlineData("DUP", null, "1:5", "ambiguous_menu_alias,unresolved_configured_menu_code")]
    [InlineData("999", null, "1:5", "unresolved_configured_menu_code")]
    [InlineData("A1", null, "1:5,1:3", "one_product_has_multiple_menu_prices")]
    public void MenuCodesResolveToProducts(string code, int? level, string selected, string issues)
    {
        // Product 3 has no barcode and is reachable only by its APL field.
        KioskMenuProduct[] products = [Product(1, "111"), Product(2, "1234"), Product(3, apl: "0000000000992345"), Product(4, "444")];
        var result = Select(Station(), products, [new(1, "Burgers", "", 0, 5, false, "")], [new(11, "a", "111", 5, 0, false, ""), new(12, "b", code, 5, 0, false, "")],
            [new("A1", 1, 3), new("A4", 4, 3), new("DUP", 1, 0), new("DUP", 2, 0)], level);
        Assert.Equal(selected, string.Join(",", result.Evidence.Selected.Select(s => $"{s.ProductId}:{s.Price}")));
        Assert.Equal(issues, string.Join(",", result.Issues.Select(i => i.Code)));
    }

    /// <summary>
    /// Each case yields exactly one station issue. A null level requires review, level 6 lies
    /// outside the five price levels, and a nonzero value fee is reported without blocking.
    /// </summary>
    [Theory]
    [InlineData(null, 0, "station_menu_configuration_requires_review", true)]
    [InlineData(6, 0, "invalid_station_price_configuration", true)]
    [InlineData(2, 3.5, "catalog_price_is_price1_checkout_credit_fee_separate", false)]
    public void StationConfigurationIssues(int? level, double fee, string code, bool blocks) =>
        Assert.Equal([new MenuIssue(code, "station:7", blocks)], Select(Station(level) with { ValueFeeC = (decimal)fee }, [Product(1)]).Issues);
}
