/*
 * Seeds POS.FDB rows directly with SQL and checks that P1's catalog routes read, refresh, change
 * and mirror them. SeedItemAsync builds a complete item, with row 1 in each lookup table, vendor 1
 * and no null numeric column, and other test classes reuse it. Seeds use UPDATE OR INSERT …
 * MATCHING, or a delete before each insert, so reruns against the same database give the same
 * rows. Every class in the P1 collection shares one EdgeHost, so the refresh test restores the
 * completed setup state after it resets it.
 */
using System.Text.Json;
using System.Net;

namespace OblaRo.ProductEdge.Routes.Tests;

/// <summary>P1's catalog look-ups, refreshes, relations and option prices through P1's routes.</summary>
[Collection("P1")]
public sealed class CatalogRouteTests(EdgeHost host)
{
    /// <summary>
    /// Vendor is a format string with the id as {0} and the description as {1}. Vendor24 spells out
    /// the same statement for id 24 because attribute arguments such as InlineData must be
    /// compile-time constants, which a string.Format result is not.
    /// </summary>
    private const string Vendor = "UPDATE OR INSERT INTO VENDOR (ID,DESCRIP,TYPE_VENDOR,STATUS,TERMS,ID_INTERFACE,CREDITLIMIT,DATECREATED) VALUES ({0},'{1}',1,1,1,0,0,'2024-01-02') MATCHING (ID)";
    private const string Vendor24 = "UPDATE OR INSERT INTO VENDOR (ID,DESCRIP,TYPE_VENDOR,STATUS,TERMS,ID_INTERFACE,CREDITLIMIT,DATECREATED) VALUES (24,'ROUTES SUPPLIER',1,1,1,0,0,'2024-01-02') MATCHING (ID)";

    internal static async Task SeedItemAsync(int id, string barcode, string description)
    {
        // Rows with id 1 must exist in these five tables, because the item below points at id 1 in
        // each.
        foreach (var table in new[] { "DPTO", "SECTION", "CATEGORY", "FAMILY", "SELECTION" })
            await EdgeHost.SqlAsync("POS.FDB", $"UPDATE OR INSERT INTO {table} (ID,DESCRIP) VALUES (1,'ROUTES {table}') MATCHING (ID)");
        await EdgeHost.SqlAsync("POS.FDB", string.Format(Vendor, 1, "ROUTES VENDOR"));
        await EdgeHost.SqlAsync("POS.FDB", "UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,DPTO,SECTION,CATEGORY,FAMILY,SELECTION,VENDOR,COST,PRICE1,UNITNAME2,UNITSALE2,PRICE2,DATECREATED,DATEUP,UNITNAME1) VALUES (@p0,@p1,@p2,1,1,1,1,1,1,1.25,2.50,'SIX PACK',6,12.00,'2024-01-02','2024-01-02','EACH') MATCHING (ID)", id, barcode, description);
        // The item replica holds every numeric ITEMS column, so none is left null.
        var numeric = (string)(await EdgeHost.SqlAsync("POS.FDB", "SELECT LIST(TRIM(r.RDB$FIELD_NAME)) FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE WHERE r.RDB$RELATION_NAME='ITEMS' AND f.RDB$FIELD_TYPE IN (7,8,16,27)"))!;
        // Builds one UPDATE that sets each such column to its own value or 0; for columns A and B
        // the SET part reads "A"=COALESCE("A",0),"B"=COALESCE("B",0). Quoting keeps each name
        // exactly as read from the system table.
        await EdgeHost.SqlAsync("POS.FDB", "UPDATE ITEMS SET " + string.Join(",", numeric.Split(',').Select(c => $"\"{c}\"=COALESCE(\"{c}\",0)")) + " WHERE ID=@p0", id);
    }

    [Fact]
    public async Task ItemsAreRefreshedSearchedAndExpired()
    {
        await SeedItemAsync(1701, "917010001", "ROUTES SODA");
        // POS rows often leave their section, category, group, division and vendor empty.
        await EdgeHost.SqlAsync("POS.FDB", "UPDATE ITEMS SET SECTION=NULL,CATEGORY=NULL,FAMILY=NULL,SELECTION=NULL,VENDOR=NULL WHERE ID=1701");
        // A till adds an item with these columns alone; the schema's defaults give its dates and unit name.
        await EdgeHost.SqlAsync("POS.FDB", "UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,DPTO,PRICE1) VALUES (1702,'917020001','ROUTES TILL ITEM',1,3.50) MATCHING (ID)");
        // The refresh copies the POS rows into P1's item replica, which the list, search and
        // expire calls below read.
        await host.JsonAsync(HttpMethod.Post, "/api/firebird/items/refresh");
        var items = await host.JsonAsync(HttpMethod.Get, "/api/firebird/items");
        Assert.Contains("ROUTES SODA", items.GetRawText());
        // Codes come back as strings, so the till item is picked by "1702".
        var tillItem = items.EnumerateArray().Single(item => item.GetProperty("code").GetString() == "1702");
        // The unit name the till item got from the schema default comes back unchanged.
        Assert.Equal("UNIT EA", tillItem.GetProperty("unit_name1").GetString());
        // Both dates are present and in yyyy-MM-dd form even though the insert set neither.
        Assert.All(new[] { "date_created", "date_updated" }, name => Assert.Matches(@"^\d{4}-\d{2}-\d{2}$", tillItem.GetProperty(name).GetString()));
        var found = await host.JsonAsync(HttpMethod.Get, "/api/firebird/items/search?query=917010001");
        // The barcode search yields the record id that the expire route takes and echoes back.
        var recordId = found[0].GetProperty("recordId").GetString();
        var expired = await host.JsonAsync(HttpMethod.Post, $"/api/firebird/items/{recordId}/expire");
        Assert.Equal(recordId, expired.GetProperty("recordId").GetString());
    }

    /// <summary>
    /// Each case seeds one row and checks that its description appears in the route's raw JSON. The
    /// mix-match row is read both as a list and by its code 25. The tare and deposit rows share id
    /// 26 in different tables.
    /// </summary>
    [Theory]
    [InlineData("/api/firebird/departments", "UPDATE OR INSERT INTO DPTO (ID,DESCRIP) VALUES (18,'ROUTES DEPARTMENT') MATCHING (ID)", "ROUTES DEPARTMENT")]
    [InlineData("/api/firebird/sections", "UPDATE OR INSERT INTO SECTION (ID,DESCRIP,DPTO) VALUES (19,'ROUTES SECTION',1) MATCHING (ID)", "ROUTES SECTION")]
    [InlineData("/api/firebird/categories", "UPDATE OR INSERT INTO CATEGORY (ID,DESCRIP) VALUES (21,'ROUTES CATEGORY') MATCHING (ID)", "ROUTES CATEGORY")]
    [InlineData("/api/firebird/groups", "UPDATE OR INSERT INTO FAMILY (ID,DESCRIP) VALUES (22,'ROUTES GROUP') MATCHING (ID)", "ROUTES GROUP")]
    [InlineData("/api/firebird/divisions", "UPDATE OR INSERT INTO SELECTION (ID,DESCRIP) VALUES (23,'ROUTES DIVISION') MATCHING (ID)", "ROUTES DIVISION")]
    [InlineData("/api/firebird/vendors", Vendor24, "ROUTES SUPPLIER")]
    [InlineData("/api/firebird/mix-match/options", "UPDATE OR INSERT INTO MIXMATCH (CODIGO,NOTE,PRECIO,CANTD) VALUES (25,'ROUTES MIX',3,2) MATCHING (CODIGO)", "ROUTES MIX")]
    [InlineData("/api/firebird/mix-match/options/25", "UPDATE OR INSERT INTO MIXMATCH (CODIGO,NOTE,PRECIO,CANTD) VALUES (25,'ROUTES MIX',3,2) MATCHING (CODIGO)", "ROUTES MIX")]
    [InlineData("/api/firebird/tare-weights/lookups", "UPDATE OR INSERT INTO TWEIGHT (ID,DESCRIP,TARE) VALUES (26,'ROUTES TARE',0.05) MATCHING (ID)", "ROUTES TARE")]
    [InlineData("/api/firebird/container-deposits/options", "UPDATE OR INSERT INTO CONTDEP (ID,DESCRIP,PRICE,IDCODE) VALUES (26,'ROUTES DEPOSIT',0.05,1) MATCHING (ID)", "ROUTES DEPOSIT")]
    public async Task LookupsReadThePosTables(string path, string seed, string name)
    {
        await EdgeHost.SqlAsync("POS.FDB", seed);
        Assert.Contains(name, (await host.JsonAsync(HttpMethod.Get, path)).GetRawText());
    }

    // The refreshes are bootstrap-only: they run before initial setup completes and are refused after.
    [Theory]
    [InlineData("departments")]
    [InlineData("sections")]
    [InlineData("categories")]
    [InlineData("groups")]
    [InlineData("divisions")]
    [InlineData("vendors")]
    [InlineData("mix-match")]
    [InlineData("tare-weights")]
    [InlineData("container-deposits")]
    public async Task RefreshesRunOnlyBeforeSetupCompletes(string lookup)
    {
        // Resetting the local setup puts P1 back in the state before initial setup completes, when
        // refreshes are allowed.
        await host.Service<EdgeDatabase>().ResetLocalPelravelSetupAsync();
        // The finally completes setup even when the refresh fails, so later tests sharing the host
        // are not left in the bootstrap state.
        try { await host.JsonAsync(HttpMethod.Post, $"/api/firebird/{lookup}/refresh"); }
        finally { await host.CompleteSetupAsync(); }
        // Once setup is complete, the same refresh answers 409 Conflict.
        await host.JsonAsync(HttpMethod.Post, $"/api/firebird/{lookup}/refresh", expected: HttpStatusCode.Conflict);
    }

    [Fact]
    public async Task SectionPrintersComeFromItsDepartment()
    {
        // Department 20 has KITCHEN1 on and KITCHEN2 off, and section 20 is given only its
        // department, so the printer flags the route returns come from department 20.
        await EdgeHost.SqlAsync("POS.FDB", "UPDATE OR INSERT INTO DPTO (ID,DESCRIP,KITCHEN1,KITCHEN2) VALUES (20,'ROUTES KITCHEN',1,0) MATCHING (ID)");
        await EdgeHost.SqlAsync("POS.FDB", "UPDATE OR INSERT INTO SECTION (ID,DESCRIP,DPTO) VALUES (20,'ROUTES GRILL',20) MATCHING (ID)");
        var printers = await host.JsonAsync(HttpMethod.Get, "/api/firebird/sections/20/hardware-printers");
        Assert.Contains("true", printers.GetRawText());
        // An unknown section id gives 404.
        await host.JsonAsync(HttpMethod.Get, "/api/firebird/sections/9999/hardware-printers", expected: HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task EditorLookupsComeInOneCall()
    {
        var lookups = await host.JsonAsync(HttpMethod.Get, "/api/firebird/lookups");
        // Each key is checked on its own, with its name as the failure message.
        foreach (var name in new[] { "departments", "sections", "categories", "groups", "divisions", "vendors", "mixMatchOptions", "tareWeights", "containerDeposits" })
            Assert.True(lookups.TryGetProperty(name, out _), name);
    }

    [Fact]
    public async Task DepartmentDayDiscountsAreRefreshedAndRead()
    {
        // Department 1 on day 3 gets a discount of 10 from 08:00 to 12:00; both the refresh result
        // and the later read must show the start time.
        await EdgeHost.SqlAsync("POS.FDB", "UPDATE OR INSERT INTO DISCBYDAY (DPTO,NDAY,DISCOUNT,STARTH,ENDH) VALUES (1,3,10,'08:00:00','12:00:00') MATCHING (DPTO,NDAY)");
        var refreshed = await host.JsonAsync(HttpMethod.Post, "/api/firebird/department-day-discounts/refresh");
        Assert.Contains("08:00", refreshed.GetRawText());
        Assert.Contains("08:00", (await host.JsonAsync(HttpMethod.Get, "/api/firebird/department-day-discounts")).GetRawText());
    }

    [Fact]
    public async Task ItemRelationsAreReplacedAndMirroredToTheLogServer()
    {
        await SeedItemAsync(2901, "917290001", "ROUTES CHIPS");
        var before = await host.JsonAsync(HttpMethod.Get, "/api/firebird/items/2901/relations");
        // The PUT replaces all four relation lists, leaving promotions, vendors and modifiers
        // empty and adding one auxiliary code, and is sent against the checksum just read.
        var saved = await host.JsonAsync(HttpMethod.Put, "/api/firebird/items/2901/relations", new
        {
            expectedChecksum = before.GetProperty("checksum").GetString(), promotions = Array.Empty<object>(), vendors = Array.Empty<object>(),
            auxCodes = new[] { new { barcode = "917290002", unitPrice = 1 } }, modifiers = Array.Empty<object>()
        });
        // The save reports it reached the log server, and the LOGSQL count below confirms a row in
        // LOGSERVER.FDB holds the new barcode.
        Assert.True(saved.GetProperty("logServerRecorded").GetBoolean());
        // The new auxiliary barcode is in the search index right after the save.
        Assert.Contains("917290002", (await host.JsonAsync(HttpMethod.Get, "/api/firebird/item-auxiliary-search-index")).GetRawText());
        Assert.NotEqual(0, Convert.ToInt32(await EdgeHost.SqlAsync("LOGSERVER.FDB", "SELECT COUNT(*) FROM LOGSQL WHERE XML CONTAINING '917290002'")));
    }

    /// <summary>
    /// Each case reads one option price route for item 3001 and expects a name seeded here or by
    /// SeedItemAsync; SIX PACK is the item's second unit.
    /// </summary>
    [Theory]
    [InlineData("/api/firebird/size-prices?itemId=3001", "SIX PACK")]
    [InlineData("/api/firebird/toppings-3?itemId=3001", "ROUTES PEPPERONI")]
    [InlineData("/api/firebird/modifier-overrides?itemId=3001", "ROUTES EXTRA")]
    public async Task ItemOptionPricesAreRead(string path, string expected)
    {
        await SeedItemAsync(3001, "917300001", "ROUTES PIZZA");
        // Deleting before each insert keeps one seeded modifier row and one topping row per run.
        await EdgeHost.SqlAsync("POS.FDB", "DELETE FROM ITEMS_MODI WHERE IDITEM=3001");
        // Modifier 30 is linked to item 3001, and TOMODIFIER menu 30 holds the pepperoni topping
        // at 1.5.
        await EdgeHost.SqlAsync("POS.FDB", "INSERT INTO ITEMS_MODI (IDMODIFIER,IDITEM,DESCRIP) VALUES (30,3001,'ROUTES EXTRA')");
        await EdgeHost.SqlAsync("POS.FDB", "DELETE FROM TOMODIFIER WHERE CODMENU=30");
        await EdgeHost.SqlAsync("POS.FDB", "INSERT INTO TOMODIFIER (CODMENU,NAMEMENU,IDMENU,DESCRIP,PRICE,PIZZA,QTY) VALUES (30,'TOPPINGS',1,'ROUTES PEPPERONI',1.5,1,1)");
        Assert.Contains(expected, (await host.JsonAsync(HttpMethod.Get, path)).GetRawText());
    }
}

/// <summary>
/// Test classes in the P1 collection share one EdgeHost instance, and xUnit runs them one after
/// another rather than in parallel.
/// </summary>
[CollectionDefinition("P1")]
public sealed class P1Collection : ICollectionFixture<EdgeHost>;
