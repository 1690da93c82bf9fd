using FirebirdSql.Data.FirebirdClient;
using OblaRo.KitchenHub.Extraction;

namespace OblaRo.KitchenHub.Tests;

public class KioskMenuTests
{
    static readonly DateTimeOffset Now = DateTimeOffset.UnixEpoch;
    static KioskMenuProduct Product(int id, string barcode = "", string apl = "") =>
        new(id, "Item " + id, barcode, apl, 10, 1, false, true, true, 0, false, false, false, 0, "", [5m, 4m, 3m, 2m, 1m], [1m, 1m, 1m, 1m, 0m], null, []);
    static KioskMenuStation Station(int? level = 1) => new(7, level, 0m, false, 90, 91, 92, new BarcodeRules(Flag: "20"));
    static KioskMenuSelectionResult Select(KioskMenuStation station, KioskMenuProduct[] products, KioskMenuNode[]? menu = null, KioskMenuNode[]? items = null, KioskMenuAlias[]? aliases = null, int? level = null) =>
        KioskMenuSelection.Select("pos", new(station, [], menu ?? [], items ?? [], products, aliases ?? []), Now, level);

    [Fact]
    public async Task ReaderCompilesTheKioskMenuFromTheCatalogDatabase()
    {
        var dir = Environment.GetEnvironmentVariable("OBLARO_TEST_FIREBIRD_DIR") ?? "/var/lib/firebird/3.0/data/oblaro-test";
        var connection = $"DataSource=localhost;Database={dir}/POS.FDB;User=SYSDBA;Password=masterkey;Charset=UTF8";
        await using var db = new FbConnection(connection);
        await db.OpenAsync();
        async Task Exec(string sql, params object?[] values)
        {
            await using var command = new FbCommand(sql, db);
            for (int i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            await command.ExecuteNonQueryAsync();
        }
        Task Insert(string table, string columns, params object?[] values) =>
            Exec($"INSERT INTO {table} ({columns}) VALUES ({string.Join(",", values.Select((_, i) => "@p" + i))})", values);
        async Task Clean()
        {
            foreach (var (table, key) in new[] { ("ITEMS", "ID/100"), ("TOITEM", "IDMENU/100"), ("ITEMS_MODI", "IDITEM/100"), ("TOMODIFIER", "IDMENU/100"), ("DPTO", "ID/10"), ("SECTION", "ID"), ("STATION", "ID"), ("TOMENU", "IDMENU"), ("MODIFIER", "ID") })
                await Exec($"DELETE FROM {table} WHERE {key}=@p0", 9201);
            await Exec("DELETE FROM ITEMS_AUX WHERE ID/100=@p0", 9201);
        }
        await Clean();
        try
        {
            await Exec("UPDATE OR INSERT INTO SETUP (ID,SECTTOUCH,PAYINDPTO,PAYOUTDPTO,COUPONDPTO,FLAGST,FLAGEND,CODEFLAG,CODEST,CODEND,PRICEST,PRICEND,ZEROADD,EAN13,VALUEFEEC,IMAGE_PATH) VALUES (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15)",
                1, 0, 9291, 9292, 9293, 1, 2, "20", 3, 5, 8, 4, 0, 0, 0m, "/srv/photos");
            await Insert("STATION", "ID,PRICEDEF", 9201, 2);
            await Insert("DPTO", "ID,DESCRIP,VIEWPOS,AGECHECK", 92010, "Grill", 1, 0);
            await Insert("DPTO", "ID,DESCRIP,VIEWPOS,AGECHECK", 92011, "Back room", 0, 0);
            await Insert("SECTION", "ID,DESCRIP,VIEW_POS,CHARGEHOUR", 9201, "Burgers", 1, 0m);
            const string item = "ID,BARCODE,DESCRIP,DPTO,SECTION,DELI,PRICE_ASK,QTY_ASK,CONTROLLED,IMAGE_PATH,KDS,MIX,PRICE1,PRICE2,PRICE3,PRICE4,PRICE5,VPRICE1,VPRICE2,VPRICE3,VPRICE4,VPRICE5";
            await Insert("ITEMS", item, 920101, "920101", "Burger", 92010, 9201, 0, 0, 0, 0, "burger.jpg", 0, 0, 5m, 4.5m, 4m, 4m, 4m, 1m, 1m, 1m, 1m, 1m);
            await Insert("ITEMS", item, 920102, "920102", "Mop", 92011, 9201, 0, 0, 0, 0, null, 0, 0, 9m, 9m, 9m, 9m, 9m, 1m, 1m, 1m, 1m, 1m);
            await Insert("ITEMS", item, 920103, "920103", "Fries", 92010, 9201, 0, 0, 0, 0, null, 0, 0, 2.5m, 2.25m, 2m, 2m, 2m, 1m, 1m, 1m, 1m, 1m);
            await Insert("ITEMS_AUX", "ID,BARCODE,UNITPRICE", 920103, "A920103", 3m);
            await Insert("TOMENU", "IDMENU,DESCRIP,CMD,CODMENU,LISTMENU,LOTTERY", 9201, "Burgers", "", 0, 9201, 0);
            foreach (var (id, code) in new[] { (920101, "920101"), (920102, "A920103"), (920103, "X920199") })
                await Insert("TOITEM", "IDMENU,DESCRIP,CMD,CODMENU", id, "Entry " + id, code, 9201);
            await Insert("MODIFIER", "ID,DESCRIP,MINSELECT,MAXSELECT,XSORT,XACTIVE,OPTIONBOX", 9201, "Sauce", 0, 1, 1, 1, 0);
            await Insert("ITEMS_MODI", "IDMODIFIER,IDITEM", 9201, 920101);
            await Insert("TOMODIFIER", "CODMENU,IDMENU,DESCRIP,PRICE,XCHECK,CKAWAL,MODI,XACTIVE,XSORT", 9201, 920191, "Ketchup", 0.25m, 0, 0, 0, 1, 1);

            var menu = await new FirebirdKioskMenuReader(connection).ReadAsync("pos-test", 9201);

            Assert.Equal(["item:920101", "item:920103"], menu.Payload.Categories.Single(c => c.PartnerId == "category:menu:9201").PartnerItems);
            // Station level 2 for the plain burger; alias presentation 3 for the fries.
            Assert.Equal([4.5m, 2m], menu.Payload.Items.Where(i => i.PartnerId.StartsWith("item:9201")).OrderBy(i => i.PartnerId).Select(i => i.Price));
            Assert.Equal(["item:920101:modifier:9201:option:920191"], menu.Payload.Modifiers.Single(m => m.PartnerId == "item:920101:modifier:9201").PartnerOptions);
            Assert.Contains(new MenuSelectionExclusion(920102, "department_not_visible"), menu.SelectionEvidence!.Excluded);
            Assert.Contains(new MenuPhotoReference(920101, "/srv/photos", "burger.jpg"), menu.PhotoReferences);
            Assert.Equal(["photo_needs_public_url item:920101", "unresolved_configured_menu_code menu:9201/entry:920103"],
                menu.Issues.Where(i => i.SourceId.Contains("9201")).Select(i => $"{i.Code} {i.SourceId}").Order());
        }
        finally { await Clean(); }
    }

    [Theory]
    [InlineData("", 1, null, typeof(ArgumentException))]
    [InlineData("pos", 0, null, typeof(ArgumentOutOfRangeException))]
    [InlineData("pos", 1, 6, typeof(ArgumentOutOfRangeException))]
    [InlineData("pos", 1, null, typeof(IOException))] // the database file does not exist
    public async Task ReaderRefusesBadRequestsAndReportsDatabaseFailures(string catalog, int station, int? level, Type error) =>
        Assert.IsType(error, await Record.ExceptionAsync(() => new FirebirdKioskMenuReader(
            "DataSource=localhost;Database=/nonexistent/oblaro/POS.FDB;User=SYSDBA;Password=masterkey;Charset=UTF8").ReadAsync(catalog, station, default, level)));

    [Theory]
    [InlineData("deleted", "deleted_product")] // first failing rule only
    [InlineData("unpublished", "kitchenhub_publication_disabled")]
    [InlineData("department-null", "department_visibility_null_kiosk_hidden")]
    [InlineData("section-hidden", "section_not_visible")]
    [InlineData("weighted", "weighted_excluded_by_kiosk")]
    [InlineData("coupon", "non_merchandise_department")]
    public void IneligibleProductsAreExcludedWithTheirReason(string change, string reason)
    {
        var p = Product(1);
        p = change switch
        {
            "deleted" => p with { Deleted = true, DepartmentVisible = null },
            "unpublished" => p with { PublishKitchenHub = false },
            "department-null" => p with { DepartmentVisible = null },
            "section-hidden" => p with { SectionVisible = false },
            "weighted" => p with { Deli = 1 },
            _ => p with { Department = 92 },
        };
        var result = Select(Station(), [p, Product(2)]);
        Assert.Equal([new MenuSelectionExclusion(1, reason)], result.Evidence.Excluded);
        Assert.Equal([2], result.Snapshot.Products.Select(x => x.Id));
    }

    [Theory]
    [InlineData("", "")]
    [InlineData("ask-price", "open_or_unknown_price_requires_mapping")]
    [InlineData("adult", "restricted_product_requires_mapping")]
    [InlineData("no-weight-mode", "null_weight_mode_requires_review")]
    [InlineData("free", "base_price_requires_review")]
    public void SelectedProductsCarryTheirReviewReasons(string change, string reasons)
    {
        var p = Product(1);
        p = change switch
        {
            "ask-price" => p with { AskPrice = null },
            "adult" => p with { MinimumAge = 18 },
            "no-weight-mode" => p with { Deli = null },
            "free" => p with { Prices = [0m, 0m, 0m, 0m, 0m] },
            _ => p,
        };
        Assert.Equal(reasons, string.Join(",", Select(Station(), [p]).Snapshot.Products.Single().ReviewReasons));
    }

    [Theory]
    [InlineData(2, 0, 0, "", 4)] // station level on a plain item
    [InlineData(2, 1.5, 0, "", 5)] // a checkout value fee forces PRICE1
    [InlineData(5, 0, 0, "", 5)] // VPRICE5 is zero
    [InlineData(2, 0, 0, "ask-quantity", 5)]
    [InlineData(1, 0, 3, "", 3)] // alias presentation
    [InlineData(2, 0, 3, "controlled-unknown", 5)]
    [InlineData(1, 0, 0, "four-prices", null)]
    public void DisplayPriceFollowsFeeAliasAndStationLevel(int level, double fee, int presentation, string change, int? price)
    {
        var p = change switch
        {
            "ask-quantity" => Product(1) with { AskQuantity = true },
            "controlled-unknown" => Product(1) with { Controlled = null },
            "four-prices" => Product(1) with { Prices = [5m, 4m, 3m, 2m] },
            _ => Product(1),
        };
        Assert.Equal(price, KioskMenuSelection.DisplayPrice(p, Station(level) with { ValueFeeC = (decimal)fee }, presentation));
    }

    [Theory]
    [InlineData("2001234012503", null, "1:5,2:5", "")] // deli form of the barcode
    [InlineData("A4", null, "1:5,4:3", "")] // alias with presentation 3
    [InlineData("A4", 2, "1:4,4:4", "")] // an explicit price level ignores the alias presentation
    [InlineData("2345", null, "1:5,3:5", "")] // APL number pattern
    [InlineData("DUP", null, "1:5", "ambiguous_menu_alias,unresolved_configured_menu_code")]
    [InlineData("999", null, "1:5", "unresolved_configured_menu_code")]
    public void MenuCodesResolveToProducts(string code, int? level, string selected, string issues)
    {
        KioskMenuProduct[] products = [Product(1, "111"), Product(2, "1234"), Product(3, apl: "0000000000992345"), Product(4, "444")];
        var result = Select(Station(), products, [new(1, "Burgers", "", 0, 5, false, "")], [new(11, "a", "111", 5, 0, false, ""), new(12, "b", code, 5, 0, false, "")],
            [new("A4", 4, 3), new("DUP", 1, 0), new("DUP", 2, 0)], level);
        Assert.Equal(selected, string.Join(",", result.Evidence.Selected.Select(s => $"{s.ProductId}:{s.Price}")));
        Assert.Equal(issues, string.Join(",", result.Issues.Select(i => i.Code)));
    }

    [Theory]
    [InlineData(null, 0, "station_menu_configuration_requires_review", true)]
    [InlineData(6, 0, "invalid_station_price_configuration", true)]
    [InlineData(2, 3.5, "catalog_price_is_price1_checkout_credit_fee_separate", false)]
    public void StationConfigurationIssues(int? level, double fee, string code, bool blocks) =>
        Assert.Equal([new MenuIssue(code, "station:7", blocks)], Select(Station(level) with { ValueFeeC = (decimal)fee }, [Product(1)]).Issues);

    [Fact]
    public void OneProductAtTwoMenuPricesIsABlockingIssue()
    {
        var result = Select(Station(), [Product(4, "444")], [new(1, "A", "", 0, 5, false, ""), new(2, "B", "", 0, 6, false, "")],
            [new(11, "a", "444", 5, 0, false, ""), new(12, "b", "A4", 6, 0, false, "")], [new("A4", 4, 3)]);
        Assert.Equal([new MenuIssue("one_product_has_multiple_menu_prices", "item:4", true)], result.Issues);
        Assert.Equal(5m, result.Snapshot.Products.Single().Price);
    }
}
