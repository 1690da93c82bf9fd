/*
 * Sets up a store server the way the program does, then tests importing from the legacy POS. The
 * tests cover parsing PELRAVEL.DAT in its XML and text forms, undoing a PELRAVEL.DAT link on
 * cancellation, signing employees in by access code, and importing items from an Excel sheet.
 * LegacyServer builds the service provider, initializes the edge database, writes a PELRAVEL.DAT
 * and completes the first-run setup. It returns the organization and store that the tests pass to
 * every later call. Tests seed the shared Firebird database before calling SetUpAsync. Workbook
 * builds a minimal .xlsx in memory for the imports.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge.Tests;

/// <summary>
/// A store server with the services, repositories, write-back signals and key allocators the
/// program's start registers (Program.ServerMain.cs), set up as the first-run setup does it: a PELRAVEL.DAT
/// naming the test Firebird databases, completed through LocalFirebirdServerSetupService.
/// </summary>
internal sealed record LegacyServer(IServiceProvider Services, IOptions<EdgeOptions> Options, string Org, string Store)
{
    /// <summary>
    /// One in-memory provider is shared by every server set up in this run, so data protected by
    /// one test's services can be read by another's.
    /// </summary>
    internal static readonly IDataProtectionProvider Protection = new EphemeralDataProtectionProvider();
    /// <summary>Setup changes the shared POS.FDB's schema (archive support): one test class at a time.</summary>
    private static readonly SemaphoreSlim SetupGate = new(1, 1);

    /// <summary>
    /// Resolves a singleton from the server's provider and throws if it is not registered.
    /// </summary>
    internal T Get<T>() where T : notnull => Services.GetRequiredService<T>();
    internal EdgeDatabase Database => Get<EdgeDatabase>();
    internal FirebirdConnectionProfileStore Profiles => Get<FirebirdConnectionProfileStore>();

    internal static string Server(string file) => "127.0.0.1/3050:" + Path.Combine(TestStore.FirebirdDirectory, file);

    internal static async Task<LegacyServer> SetUpAsync()
    {
        var options = TestStore.Options();
        // The interface-keyed singletons are registered by hand; the concrete classes come from
        // the scan below.
        var services = new ServiceCollection().AddSingleton(options).AddSingleton(Protection)
            .AddSingleton<IFirebirdEmployeeGateway, FirebirdEmployeeGateway>().AddSingleton<IFirebirdSchemaAnalyzer, FirebirdSchemaAnalyzer>()
            .AddSingleton<ISpreadsheetImportTarget, SpreadsheetImportTarget>().AddSingleton<IFirebirdSectionSequenceAllocator, FirebirdSectionSequenceAllocator>()
            .AddSingleton<IFirebirdVendorSequenceAllocator, FirebirdVendorSequenceAllocator>().AddSingleton<IFirebirdItemSequenceAllocator, FirebirdItemSequenceAllocator>();
        // Registers as a singleton every top-level, non-generic, concrete class in the product
        // assembly whose name matches the list. For example, FirebirdItemService matches
        // Firebird\w*Service. A class whose name fits none of these patterns is not registered.
        foreach (var type in typeof(EdgeDatabase).Assembly.GetTypes().Where(type => type is { IsClass: true, IsAbstract: false, IsGenericType: false, IsNested: false }
            && Regex.IsMatch(type.Name, "^(EdgeDatabase|CloudSyncSignal|Legacy(FirebirdPathResolver|PelravelDatParser|LogServerWriter)|LocalFirebirdServerSetupService|"
                + "VerifiedFirebirdSnapshotService|SpreadsheetImport(Store|Jobs)|FirebirdConnectionProfileStore|Firebird\\w*(Repository|Service|Signal))$")))
            services.AddSingleton(type);
        var provider = services.BuildServiceProvider();
        // The edge database is initialized before the setup runs against it.
        await provider.GetRequiredService<EdgeDatabase>().InitializeAsync();
        var dat = Path.Combine(options.Value.DataDirectory, "PELRAVEL.DAT");
        // The file lists the main, sales and log databases on the local Firebird server, plus
        // station 1.
        await File.WriteAllTextAsync(dat, $"DB={Server("POS.FDB")}\nDBSALE={Server("DATASALE.FDB")}\nLOGSERVER={Server("LOGSERVER.FDB")}\nSTATION=1\n");
        // The gate is released in finally, so a setup that throws does not block the next test
        // class.
        await SetupGate.WaitAsync();
        LocalServerSetupResult result;
        try
        {
            // Setup completes with the written PELRAVEL.DAT and a server profile for the test
            // POS.FDB.
            result = await provider.GetRequiredService<LocalFirebirdServerSetupService>().CompleteAsync(
                new("TestServer", dat, new("server", Path.Combine(TestStore.FirebirdDirectory, "POS.FDB"), "127.0.0.1", 3050, "SYSDBA", "masterkey", "UTF8")));
        }
        finally { SetupGate.Release(); }
        // The organization and store ids are taken with ! from the node that the setup result
        // returns.
        return new(provider, options, result.Node.OrganizationId!, result.Node.StoreId!);
    }
}

public class LegacyImportTests
{
    [Theory]
    // XML form: a server address with its port; the token is kept masked.
    [InlineData("<CONFIG>\r\n<DB>pos-server/3051:D:\\POS\\POS.FDB</DB><DBSALE>SALES.FDB</DBSALE><PRODUCTEDGETOKEN>s3cret</PRODUCTEDGETOKEN>\r\n</CONFIG>",
        "detected", "server|D:\\POS\\POS.FDB|pos-server|3051", "SALES.FDB")]
    // Text form: "=", ":" and a space separate key and value; offline sales go to RDBSALE.
    [InlineData("# station\nDB = POS.FDB\nDBSALE: SALES.FDB\nSTATUS OFFLINE\nRDBSALE=OFFLINE.FDB\n", "detected", "file|POS.FDB|127.0.0.1|3050", "OFFLINE.FDB")]
    // The token written both as a tag and as a line, with the same value, is one token.
    [InlineData("DB=POS.FDB\n<PRODUCTEDGETOKEN>s3cret</PRODUCTEDGETOKEN>\nPRODUCTEDGETOKEN=s3cret\n", "detected", "file|POS.FDB|127.0.0.1|3050", null)]
    [InlineData("DBSALE=SALES.FDB\n", "incomplete", null, "SALES.FDB")]
    [InlineData("<DB>A.FDB</DB>\nDB=B.FDB\n", "not_detected", null, null)]
    public async Task Pelravel_dat_is_parsed_in_xml_and_text_forms(string text, string status, string? firebird, string? sales)
    {
        var folder = TestStore.Options().Value.DataDirectory;
        var path = Path.Combine(folder, "PELRAVEL.DAT");
        await File.WriteAllTextAsync(path, text);
        // A relative file name resolves against the PELRAVEL.DAT folder, and a value containing
        // ':' stays as written. For example, POS.FDB becomes folder/POS.FDB, while D:\POS\POS.FDB
        // is kept.
        string? Local(string? file) => file is null || file.Contains(':') ? file : Path.Combine(folder, file);

        // Detection reads only the file at the given path.
        var detection = await new LegacyFirebirdPathResolver().DetectOblaRoConfigurationAsync(path);

        // The status is detected, incomplete when only a sales database is named, and not_detected
        // when the XML and text forms name different main databases.
        Assert.Equal(status, detection.Status);
        Assert.Equal(firebird is null ? null : string.Join('|', firebird.Split('|').Select((part, i) => i == 1 ? Local(part) : part)),
            detection.Firebird is { } f ? $"{f.Mode}|{f.Database}|{f.Host}|{f.Port}" : null);
        Assert.Equal(Local(sales), detection.SalesDatabase);
        // Whenever the token is present, detection exposes it only masked as eight asterisks.
        Assert.Equal(text.Contains("s3cret") ? "********" : null, detection.Tags.GetValueOrDefault("PRODUCTEDGETOKEN"));
    }

    [Fact]
    public async Task Pelravel_dat_link_is_undone_when_the_caller_cancels_after_the_file_was_replaced()
    {
        // A temporary folder of its own keeps the link rewrite away from the shared test data
        // folder.
        var folder = Directory.CreateTempSubdirectory().FullName;
        var dat = Path.Combine(folder, "PELRAVEL.DAT");
        await File.WriteAllTextAsync(dat, "DB=POS.FDB\n");
        await File.WriteAllBytesAsync(Path.Combine(folder, "POS.FDB"), [1]);
        using var cancel = new CancellationTokenSource();

        // The writer cancels right after replacing the file, so WriteAsync must throw and leave
        // the PELRAVEL.DAT as it was before, as the next assertion checks.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new CancellingLinkWriter(cancel).WriteAsync(Path.Combine(folder, "POS.FDB"), new string('t', 32), cancel.Token));

        Assert.Equal("DB=POS.FDB\n", await File.ReadAllTextAsync(dat));
    }

    private sealed class CancellingLinkWriter(CancellationTokenSource cancel) : LegacyPelravelDatLinkWriter(new LegacyFirebirdPathResolver())
    {
        /// <summary>
        /// Runs after the replace step: it cancels the shared source and returns a cancelled task,
        /// so cancellation lands exactly after the file was replaced.
        /// </summary>
        protected override Task AfterReplaceAsync(string path, CancellationToken cancellationToken) { cancel.Cancel(); return Task.FromCanceled(cancellationToken); }
    }

    [Fact]
    public async Task Employee_signs_in_by_access_code_and_a_wrong_code_is_refused()
    {
        // Seeds an employee with Back Office and inventory flags, and a cashier without Back
        // Office.
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO EMPLOYEE (ID,DESCRIP,PASSWORD,BACKOFFICE,INV00) VALUES (96701,'Ana Test','967012',1,1) MATCHING (ID)");
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO EMPLOYEE (ID,DESCRIP,PASSWORD,BACKOFFICE) VALUES (96702,'Cashier','967014',0) MATCHING (ID)");
        var server = await LegacyServer.SetUpAsync();
        var auth = ActivatorUtilities.CreateInstance<FirebirdEmployeeAuthenticationService>(server.Services);

        // The access code is padded with spaces, and sign-in still finds employee 96701.
        var session = await auth.AuthenticateAsync(new(" 967012 "));

        Assert.NotNull(session);
        // The session's access token validates against the local database and maps back to
        // employee 96701.
        Assert.Equal("96701", (await server.Database.ValidateLocalSessionAsync(session.AccessToken))?.EmployeeId);
        // The session grants the inventory.items permission to this employee.
        Assert.Contains("inventory.items", session.Permissions);
        // An unknown numeric code returns null. A cashier's code and a non-numeric code throw
        // instead.
        Assert.Null(await auth.AuthenticateAsync(new("967013")));
        // A cashier without Back Office access gets no session.
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.AuthenticateAsync(new("967014")));
        await Assert.ThrowsAsync<InvalidOperationException>(() => auth.AuthenticateAsync(new("96x")));
    }

    [Fact]
    public async Task Excel_sheet_is_imported_and_a_row_taken_after_review_is_reported_as_omitted()
    {
        // Clears the barcodes and the id this test inserts, so a rerun starts without them.
        await TestStore.ExecuteAsync("DELETE FROM ITEMS WHERE BARCODE IN ('96712000001','96712000002') OR ID=96712");
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO DPTO (ID,DESCRIP,FOODSTAMP,WIC,TAX_TABLE,TAX1,TAX2,TAX3,TAX4,TAX5) VALUES (96712,'T67 DEPT',0,0,1,0,0,0,0,0) MATCHING (ID)");
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO SECTION (ID,DESCRIP,DPTO) VALUES (96712,'T67 SEC',96712) MATCHING (ID)");
        var server = await LegacyServer.SetUpAsync();
        var imports = server.Get<SpreadsheetImportStore>();
        var jobs = server.Get<SpreadsheetImportJobs>();
        // The sheet has a header row and two item rows naming their department and section by
        // description.
        var session = await imports.CreateAsync(server.Org, server.Store, Workbook(
            ["UPC", "Description", "Department", "Section", "Price"],
            ["96712000001", "T67 Soap", "T67 DEPT", "T67 SEC", "1.99"],
            ["96712000002", "T67 Rice", "T67 DEPT", "T67 SEC", "2.49"]), "items.xlsx", default);
        // The simple-review route: the suggested mapping, add mode, reserved catalog ID 1.
        var mapping = SpreadsheetImportWorkbook.Suggest(session.Workbook);
        // Review clears the default department and section, so each row must resolve its own, and
        // reserves catalog ID 1.
        var plan = await imports.ReviewAsync(server.Org, server.Store, session.Id,
            SpreadsheetImportRoutes.SimpleReview(mapping) with { Mapping = mapping with { DefaultDepartment = "", DefaultSection = "" }, UseReservedCatalogOne = true }, default);
        // Action plus the joined errors equals "add" only when the row is an add with no errors.
        Assert.All(plan.Rows, row => Assert.Equal("add", row.Action + string.Concat(row.Errors)));
        // Another station adds the second barcode after the review.
        await TestStore.ExecuteAsync("INSERT INTO ITEMS (ID,BARCODE,DESCRIP,DPTO) VALUES (96712,'96712000002','Rice',96712)");

        // The job is started for the reviewed revision, then ProcessActiveAsync runs it within
        // this call.
        await jobs.StartAsync(server.Org, server.Store, session.Id, plan.Revision, true, default);
        await jobs.ProcessActiveAsync(default);

        var status = await jobs.StatusAsync(server.Org, server.Store, session.Id, default);
        // State plus error reads "completed", so no error was recorded. One row was confirmed and
        // one omitted at run time.
        Assert.Equal(("completed", 1, 1), (status.State + status.Error, status.Progress.Confirmed, status.Progress.RuntimeOmissions));
        var omissions = await imports.OmissionsAsync(server.Org, server.Store, session.Id, 0, default);
        // The omitted row is the barcode that the other station added, reported as a duplicate.
        Assert.Equal(("96712000002", "duplicate"), (Assert.Single(omissions.Rows).Barcode, omissions.Rows[0].Kind));
        await using var db = new FirebirdSql.Data.FirebirdClient.FbConnection(TestStore.ConnectionString());
        await db.OpenAsync();
        // The description was stored upper-cased, and the department and section names resolved to
        // 96712.
        Assert.Equal("T67 SOAP", await new FirebirdSql.Data.FirebirdClient.FbCommand("SELECT DESCRIP FROM ITEMS WHERE BARCODE='96712000001' AND DPTO=96712 AND SECTION=96712", db).ExecuteScalarAsync());
    }

    [Fact]
    public async Task A_barcode_typed_in_lower_case_with_spaces_finds_its_existing_item()
    {
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO DPTO (ID,DESCRIP,FOODSTAMP,WIC,TAX_TABLE,TAX1,TAX2,TAX3,TAX4,TAX5) VALUES (96712,'T67 DEPT',0,0,1,0,0,0,0,0) MATCHING (ID)");
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO SECTION (ID,DESCRIP,DPTO) VALUES (96712,'T67 SEC',96712) MATCHING (ID)");
        await TestStore.ExecuteAsync("UPDATE OR INSERT INTO ITEMS (ID,BARCODE,DESCRIP,DPTO,SECTION) VALUES (96713,'96713AB0001','T67 TEA',96712,96712) MATCHING (ID)");
        var server = await LegacyServer.SetUpAsync();
        var imports = server.Get<SpreadsheetImportStore>();
        // The sheet's barcode differs from the stored one only in letter case and spacing.
        var session = await imports.CreateAsync(server.Org, server.Store, Workbook(
            ["UPC", "Description", "Department", "Section", "Price"],
            ["96713ab 0001", "T67 Tea", "T67 DEPT", "T67 SEC", "1.99"]), "items.xlsx", default);
        var mapping = SpreadsheetImportWorkbook.Suggest(session.Workbook);

        var plan = await imports.ReviewAsync(server.Org, server.Store, session.Id, SpreadsheetImportRoutes.SimpleReview(mapping), default);

        // Review matches it to the existing item and plans a skip instead of an add.
        Assert.Equal("skip", Assert.Single(plan.Rows).Action);
    }

    /// <summary>A one-sheet .xlsx of inline strings.</summary>
    private static byte[] Workbook(params string[][] rows)
    {
        const string main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", package = "http://schemas.openxmlformats.org/package/2006/relationships",
            document = "http://schemas.openxmlformats.org/officeDocument/2006/relationships", type = "application/vnd.openxmlformats-officedocument.spreadsheetml.";
        using var stream = new MemoryStream();
        // leaveOpen is true, so the MemoryStream stays usable after the archive is disposed and
        // has written its central directory.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        {
            // Each entry's writer is disposed before the next entry is created, since a ZipArchive
            // in create mode allows only one open entry at a time.
            void Entry(string name, string xml) { using var writer = new StreamWriter(zip.CreateEntry(name).Open()); writer.Write(xml); }
            Entry("[Content_Types].xml", $"<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"{type}sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"{type}worksheet+xml\"/></Types>");
            Entry("_rels/.rels", $"<Relationships xmlns=\"{package}\"><Relationship Id=\"r1\" Type=\"{document}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>");
            Entry("xl/workbook.xml", $"<workbook xmlns=\"{main}\" xmlns:r=\"{document}\"><sheets><sheet name=\"Items\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>");
            Entry("xl/_rels/workbook.xml.rels", $"<Relationships xmlns=\"{package}\"><Relationship Id=\"r1\" Type=\"{document}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
            // Each cell is an inline string addressed by column letter and row number, for example
            // row 2, column 3 is C2. Letters run A to Z only, so a sheet holds at most 26 columns.
            // Cell text is written as it is, so it must not contain XML markup characters.
            Entry("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{main}\"><sheetData>" + string.Concat(rows.Select((row, r) => $"<row r=\"{r + 1}\">"
                + string.Concat(row.Select((cell, c) => $"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{cell}</t></is></c>")) + "</row>")) + "</sheetData></worksheet>");
        }
        // Read after the archive is disposed, so the bytes hold the complete zip.
        return stream.ToArray();
    }
}
