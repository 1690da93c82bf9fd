using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge.Tools.Tests;

/// <summary>The admin database browser, sheet import and catalog drafts (/api/v1/admin), called with the admin token.</summary>
[Collection(nameof(EdgeHost))]
public sealed class AdminToolsTests(EdgeHost host)
{
    [Fact] // A row Firebird refuses (a key twice, a word in the numeric ID) is listed, the others go in
    public async Task SheetRowsGoIntoTheTableAndTheBrowserPagesThem()
    {
        // Sheet rows are numbered from the header, which is row 1. Row 4 repeats key 71 and row 5
        // has "heavy" as its ID, so rows 4 and 5 are the refused ones. The route names the table
        // in lower case.
        var form = new MultipartFormDataContent { { new ByteArrayContent(Xlsx(["Id", "Descrip"], ["71", "Apples"], ["72", "Pears"], ["71", "Twice"], ["heavy", "Plums"])), "file", "family.xlsx" } };
        var import = await Send(HttpMethod.Post, "database/table/family/import", form);
        Assert.Equal((2, "4,5"), (import.GetProperty("inserted").GetInt32(), string.Join(",", import.GetProperty("refused").EnumerateArray().Select(row => row.GetProperty("row").GetInt32()))));
        // LIST over the subquery ordered by ID joins the descriptions with commas.
        Assert.Equal("Apples,Pears", await Scalar("SELECT LIST(DESCRIP) FROM (SELECT DESCRIP FROM FAMILY ORDER BY ID)"));

        var catalog = await Send(HttpMethod.Get, "database/catalog");
        Assert.Contains(catalog.GetProperty("tables").EnumerateArray(), table => table.GetProperty("name").GetString() == "FAMILY" && table.GetProperty("rows").GetInt64() == 2);
        // With pageSize=1, page 1 and page 2 each return one row, so the two pages hold the two
        // inserted rows.
        var pages = new[] { await Send(HttpMethod.Get, "database/table/FAMILY?page=1&pageSize=1"), await Send(HttpMethod.Get, "database/table/FAMILY?page=2&pageSize=1") };
        Assert.Equal(["Apples", "Pears"], pages.Select(page => page.GetProperty("rows")[0].GetProperty("DESCRIP").GetString()));
        // For the system table RDB$RELATIONS, the body is null.
        Assert.Equal(JsonValueKind.Null, (await Send(HttpMethod.Get, "database/table/RDB$RELATIONS")).ValueKind);

        var text = new MultipartFormDataContent { { new StringContent("71;Apples"), "file", "family.txt" } };
        // Request is used here, not Send, because Send would fail the test on the 400.
        var refused = await Request(HttpMethod.Post, "database/table/FAMILY/import", text);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.StartsWith("{\"error\":\"Unsupported file", await refused.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task ApprovedDraftPublishesItsItemsToThePosDatabase()
    {
        object Item(string code, string description) => new { code, upc = "77" + code, description, department_key = "1" };
        object Draft(params object[] rows) => new { sourceKind = "sheet", sourceReference = "p1-53", targetCategory = "Items", rows };
        // The second item has an empty description, so validation has something to report.
        var draft = await Send(HttpMethod.Post, "catalogs/drafts", JsonContent.Create(Draft(Item("9101", "MILK"), Item("9102", ""))));
        var id = draft.GetProperty("draftId").GetString();
        // The error's row is counted among the draft's rows, so the second item is Row 2.
        Assert.Equal("Row 2: Store maintenance field 'description' is invalid.", Errors(await Send(HttpMethod.Post, $"catalogs/drafts/{id}/validate")));
        // A draft that has not passed validation is not approved, and the body is null.
        Assert.Equal(JsonValueKind.Null, (await Send(HttpMethod.Post, $"catalogs/drafts/{id}/approve")).ValueKind);

        // The PUT replaces the draft's rows, and the draft keeps its id.
        await Send(HttpMethod.Put, $"catalogs/drafts/{id}", JsonContent.Create(Draft(Item("9101", "MILK"), Item("9102", "BREAD"))));
        Assert.Equal(id, (await Send(HttpMethod.Get, "catalogs/drafts?sourceReference=p1-53&status=Draft"))[0].GetProperty("draftId").GetString());
        Assert.Equal("", Errors(await Send(HttpMethod.Post, $"catalogs/drafts/{id}/validate")));
        // Publishing before approval answers with a null body.
        Assert.Equal(JsonValueKind.Null, (await Send(HttpMethod.Post, $"catalogs/drafts/{id}/publish")).ValueKind);
        var approval = await Send(HttpMethod.Post, $"catalogs/drafts/{id}/approve", JsonContent.Create(new { note = "Checked" }));
        Assert.Equal(("Approved", "Checked"), (approval.GetProperty("status").GetString(), approval.GetProperty("reviewNote").GetString()));

        Assert.Equal("Published", (await Send(HttpMethod.Post, $"catalogs/drafts/{id}/publish")).GetProperty("status").GetString());
        Assert.Equal("MILK,BREAD", await Scalar("SELECT LIST(DESCRIP) FROM (SELECT DESCRIP FROM ITEMS WHERE ID IN (9101,9102) ORDER BY ID)"));

        // A department row of a code and a name gets the other fields of a new department.
        id = (await Send(HttpMethod.Post, "catalogs/drafts", JsonContent.Create(new { sourceKind = "sheet", sourceReference = "p1-53", targetCategory = "Departments", rows = new[] { new { code = "9103", name = "DAIRY" } } }))).GetProperty("draftId").GetString();
        // Approval here is sent with no body and no note.
        await Send(HttpMethod.Post, $"catalogs/drafts/{id}/approve");
        Assert.Equal("Published", (await Send(HttpMethod.Post, $"catalogs/drafts/{id}/publish")).GetProperty("status").GetString());
        Assert.Equal("DAIRY", await Scalar("SELECT DESCRIP FROM DPTO WHERE ID=9103"));
    }

    /// <summary>
    /// Joins each error as "Row n: message" with "|". A validation with no errors gives "".
    /// </summary>
    private static string Errors(JsonElement validation) => string.Join("|", validation.GetProperty("errors").EnumerateArray().Select(error => $"Row {error.GetProperty("row")}: {error.GetProperty("message").GetString()}"));

    // A caller of its own (loopback source 127.0.0.53): P1 allows each caller 30 /api/v1 requests in 20 seconds.
    private static HttpClient? admin;

    private async Task<HttpResponseMessage> Request(HttpMethod method, string path, HttpContent? content = null)
    {
        admin ??= new(new SocketsHttpHandler { ConnectCallback = async (context, token) =>
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.53"), 0));
            await socket.ConnectAsync(context.DnsEndPoint, token);
            return new NetworkStream(socket, true);
        } }) { BaseAddress = host.Client.BaseAddress };
        var request = new HttpRequestMessage(method, "/api/v1/admin/" + path) { Content = content };
        // The admin token is read from the host's runtime configuration on each request.
        request.Headers.Authorization = new("Bearer", host.Service<ProductEdgeRuntimeConfiguration>().SecureToken);
        return await admin.SendAsync(request);
    }

    /// <summary>The route's body, null when it answered not ready.</summary>
    private async Task<JsonElement> Send(HttpMethod method, string path, HttpContent? content = null)
    {
        var response = await Request(method, path, content);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, text);
        // The success check comes first, so a failing route shows its text in the assertion
        // message before any parse.
        return JsonDocument.Parse(text).RootElement.GetProperty("body");
    }

    private async Task<object?> Scalar(string sql)
    {
        await using var db = new FbConnection(EdgeHost.Connection(host.Main));
        await db.OpenAsync();
        return await new FbCommand(sql, db).ExecuteScalarAsync();
    }

    /// <summary>A one-sheet .xlsx of inline strings.</summary>
    private static byte[] Xlsx(params string[][] rows)
    {
        // These are the SpreadsheetML main and relationships namespaces, used by the workbook and
        // sheet parts.
        const string Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main", Relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        // A workbook needs five parts: content types, package relationships, the workbook, its
        // relationships and the sheet. Cells are written as inline strings, so no shared-strings
        // part is needed. Column letters are 'A' + index, which covers columns A through Z.
        var parts = new Dictionary<string, string>
        {
            ["[Content_Types].xml"] = "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
            ["_rels/.rels"] = $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{Relations}/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
            ["xl/workbook.xml"] = $"<workbook xmlns=\"{Main}\" xmlns:r=\"{Relations}\"><sheets><sheet name=\"Sheet1\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>",
            ["xl/_rels/workbook.xml.rels"] = $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"r1\" Type=\"{Relations}/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
            ["xl/worksheets/sheet1.xml"] = $"<worksheet xmlns=\"{Main}\"><sheetData>{string.Concat(rows.Select((row, r) => $"<row r=\"{r + 1}\">{string.Concat(row.Select((cell, c) => $"<c r=\"{(char)('A' + c)}{r + 1}\" t=\"inlineStr\"><is><t>{cell}</t></is></c>"))}</row>"))}</sheetData></worksheet>",
        };
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create))
            foreach (var (name, xml) in parts)
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(xml);
        // The archive is disposed before ToArray, so the zip's central directory is already in the
        // buffer. Entries are written as UTF-8 without a BOM.
        return buffer.ToArray();
    }
}
