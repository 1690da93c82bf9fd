/*
 * Reads and edits POS menu buttons in TOMENU on the store's Firebird database and handles the
 * picture files the buttons name. Every TOMENU query runs after a column check. Each row read gets
 * a checksum computed from its own values, and saves and deletes compare that checksum, reread
 * inside their write transaction, with the one the caller sent. Saves reread the written row
 * before commit, so the returned checksum is the one a following edit must send. Picture calls
 * first resolve the folder from SETUP.IMAGE_PATH on a separate connection. They then accept only a
 * bare file name that resolves directly inside that folder and has a known extension, and an
 * imported picture is written beside its target and moved in only after its leading bytes have
 * been checked. Item search feeds a bounded text filter to the ITEMS table.
 */
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

/// <summary>
/// POS menu screens and buttons (TOMENU) and their pictures: the store's picture folder is
/// SETUP.IMAGE_PATH ("Local image path"), and every picture sits directly inside it. Saves and
/// deletes must carry the checksum the caller read; one save or delete runs at a time.
/// </summary>
public sealed class FirebirdPosMenuService(FirebirdConnectionProfileStore profiles, IOptions<EdgeOptions> options)
{
    // The legacy names of the three flag columns are not known; they are named as their document
    // properties.
    private static readonly string[] Columns = ["IDMENU", "DESCRIP", "CMD", "CODMENU", "BTNCOLOR", "IMG", "TYPE", "PRINTDESCRIPTION", "GOPAGECLICK", "LOTTERY", "BILLPAYMENT", "LISTMENU"];
    /// <summary>
    /// Only SaveAsync and DeleteAsync take this gate; reads, searches and picture imports do not.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// This is the list of allowed picture extensions, used for import, reading and listing. It
    /// ignores case, so .PNG counts as .png.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    { [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".bmp"] = "image/bmp", [".gif"] = "image/gif" };

    /// <summary>
    /// With requireExisting the folder must already exist; otherwise it is created.
    /// </summary>
    public async Task<string> RequireImageDirectoryAsync(string organizationId, string storeId, CancellationToken ct, bool requireExisting = false)
    {
        var p = await profiles.RequireAsync(organizationId, storeId, ct);
        // This connection is built straight from the profile rather than through BuildConnection.
        // It turns pooling and database triggers off and uses 10 second connect and 30 second
        // command timeouts.
        await using var db = new FbConnection(new FbConnectionStringBuilder { Database = p.Database, DataSource = p.Host, Port = p.Port, UserID = p.User, Password = p.Password, Charset = p.Charset, Pooling = false, NoDatabaseTriggers = true, ConnectionTimeout = 10, CommandTimeout = 30 }.ToString());
        await db.OpenAsync(ct);
        // Only the first SETUP row by ID supplies the folder.
        await using var command = new FbCommand("SELECT FIRST 1 IMAGE_PATH FROM SETUP ORDER BY ID", db);
        // A missing row or a NULL column gives blank text, which fails the check below.
        var configured = Convert.ToString(await command.ExecuteScalarAsync(ct))?.Trim();
        // A path that is not fully qualified, such as images or C:images, is refused.
        if (string.IsNullOrWhiteSpace(configured) || !Path.IsPathFullyQualified(configured))
            throw new InvalidOperationException("Set Local image path in Setup before using pictures.");
        // The folder is returned without a trailing separator.
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(configured));
        if (!Directory.Exists(directory))
        {
            // Picture reads pass requireExisting, so only imports ever create the folder.
            if (requireExisting) throw new InvalidOperationException("Local image path does not exist on this server.");
            Directory.CreateDirectory(directory);
        }
        // A folder that is a link or junction is refused, including one that existed before this
        // call.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Local image path must not be a link.");
        return directory;
    }

    public async Task<FirebirdPosMenuImage> ReadImageAsync(string organizationId, string storeId, string name, CancellationToken ct)
    {
        // The name is cut to its last segment and must then resolve directly inside a folder that
        // already exists.
        var path = ResolveImageFile(await RequireImageDirectoryAsync(organizationId, storeId, ct, true), NormalizeImageFileName(name));
        // An unknown extension is reported the same way as a missing file.
        if (!ContentTypes.TryGetValue(Path.GetExtension(path), out var contentType) || !File.Exists(path))
            throw new InvalidOperationException("The picture was not found in Local image path.");
        return new(path, contentType);
    }

    public async Task<FirebirdPosMenuResult> ReadAsync(string organizationId, string storeId, CancellationToken ct)
    {
        await using var connection = await OpenAsync(organizationId, storeId, ct);
        await using var transaction = await FirebirdCustomerSql.ReadTransactionAsync(connection, ct);
        // The column check runs on the same read transaction before TOMENU is queried.
        await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "TOMENU", Columns, ct);
        var records = await ReadRecordsAsync(connection, transaction, null, ct);
        List<FirebirdPosMenuListDepartment> departments = [];
        // Departments from DPTOLIST are returned with the screens, ordered by ID.
        await using (var command = new FbCommand("SELECT ID,DESCRIP FROM DPTOLIST ORDER BY ID", connection, transaction))
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct)) departments.Add(new(FirebirdCustomerSql.Integer(reader, "ID"), FirebirdCustomerSql.Text(reader, "DESCRIP")));
        // The database read is committed before the folder lookup opens its own connection.
        await transaction.CommitAsync(ct);
        // Screens can be edited before a picture folder is set; the picture list is then empty.
        string directory;
        // Only InvalidOperationException is caught, so an unset, relative, missing or linked
        // folder yields an empty picture list and other errors propagate.
        try { directory = await RequireImageDirectoryAsync(organizationId, storeId, ct, true); }
        catch (InvalidOperationException) { return new(records, "", [], departments); }
        return new(records, directory, ReadImageNames(directory).ToArray(), departments);
    }

    public async Task<IReadOnlyList<FirebirdPosMenuItem>> SearchItemsAsync(string organizationId, string storeId, string search, CancellationToken ct)
    {
        // A null or blank term returns an empty list without opening a connection.
        var term = search?.Trim() ?? "";
        if (term.Length == 0) return [];
        // The length is checked after trimming, so 60 characters is the largest term allowed.
        if (term.Length > 60) throw new InvalidOperationException("Item search is too long.");
        await using var connection = await OpenAsync(organizationId, storeId, ct);
        await using var transaction = await FirebirdCustomerSql.ReadTransactionAsync(connection, ct);
        // Archived items are left out where ITEMS has the DELETED column.
        var active = await FirebirdSoftDelete.PredicateAsync(connection, transaction, "ITEMS", "", ct);
        // CONTAINING is Firebird's case-insensitive substring test. ID is cast to text so that a
        // digit fragment matches ids, for example 12 matches 512. At most 40 rows come back.
        await using var command = new FbCommand("SELECT FIRST 40 ID,BARCODE,DESCRIP FROM ITEMS WHERE " + active +
            " AND (CAST(ID AS VARCHAR(20)) CONTAINING @search OR BARCODE CONTAINING @search OR DESCRIP CONTAINING @search) ORDER BY DESCRIP,BARCODE", connection, transaction);
        command.Parameters.AddWithValue("@search", term);
        List<FirebirdPosMenuItem> items = [];
        await using (var reader = await command.ExecuteReaderAsync(ct))
            while (await reader.ReadAsync(ct)) items.Add(new(FirebirdCustomerSql.Integer(reader, "ID"), FirebirdCustomerSql.Text(reader, "BARCODE"), FirebirdCustomerSql.Text(reader, "DESCRIP")));
        await transaction.CommitAsync(ct);
        return items;
    }

    /// <summary>
    /// Copies the picture into Local image path under its own name (replacing a picture of that
    /// name) once its content has been checked against its type.
    /// </summary>
    public async Task<FirebirdPosMenuImageImportResult> ImportImageAsync(string organizationId, string storeId, string fileName, Stream content, long length, CancellationToken ct)
    {
        // A directory part in the uploaded name is dropped, so a/b/c.png is stored as c.png.
        var name = NormalizeImageFileName(fileName);
        if (!ContentTypes.ContainsKey(Path.GetExtension(name)) || name.Length > 100)
            throw new InvalidOperationException("Choose a PNG, JPEG, BMP or GIF picture with a name of at most 100 characters.");
        // The declared length is checked up front, and the copy loop checks the real byte count
        // again.
        if (length <= 0 || length > FirebirdItemImageService.MaximumBytes)
            throw new InvalidOperationException("Choose a picture up to 5 MB.");
        var directory = await RequireImageDirectoryAsync(organizationId, storeId, ct);
        var path = ResolveImageFile(directory, name);
        // The temporary file sits next to the target under a random suffix, so a failed upload
        // never touches an existing picture of that name.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var file = File.Create(temporary))
            {
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = await content.ReadAsync(buffer, ct)) > 0)
                {
                    // The check runs before each write, so the file never grows past MaximumBytes
                    // even when the stream is longer than length claims.
                    if (file.Length + read > FirebirdItemImageService.MaximumBytes)
                        throw new InvalidOperationException("The picture cannot exceed 5 MB.");
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }
            // The signature is checked on the temporary file, before the file takes the picture's
            // name.
            EnsureImageSignature(temporary, Path.GetExtension(name));
            // Passing true overwrites a picture of the same name.
            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary file is gone; File.Delete does not throw for a
            // missing file.
            File.Delete(temporary);
        }
        // Returns the stored name with the folder's refreshed picture list.
        return new(name, directory, ReadImageNames(directory).ToArray());
    }

    public async Task<FirebirdPosMenuDocument> SaveAsync(string organizationId, string storeId, FirebirdPosMenuDocument input, CancellationToken ct)
    {
        // Text is trimmed and length-checked before the gate is taken, so invalid input never
        // holds up other saves.
        var description = Bounded(input.Description, 100, "The button description");
        if (description.Length == 0) throw new InvalidOperationException("The button description is required.");
        var command = Bounded(input.Command, 100, "The button command");
        // A blank picture name becomes empty text, which saves a button without a picture.
        var image = Bounded(NormalizeImageFileName(input.Image), 100, "The picture name");
        await _gate.WaitAsync(ct);
        try
        {
            await using var connection = await OpenAsync(organizationId, storeId, ct);
            await using var transaction = await FirebirdCustomerSql.WriteTransactionAsync(connection, ct);
            await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "TOMENU", Columns, ct);
            // A null or non-positive IdMenu means insert.
            var update = input.IdMenu is > 0;
            var id = update ? input.IdMenu!.Value : await FirebirdCustomerSql.NextIdAsync(connection, transaction, "TOMENU", ct);
            // The row is read inside the write transaction, so the checksum comparison and the
            // write see the same state.
            var current = (await ReadRecordsAsync(connection, transaction, id, ct)).SingleOrDefault();
            // An update needs the caller's checksum, while an insert fails if the new id is
            // already taken.
            if (update) RequireCurrent(current, input.ExpectedChecksum);
            else if (current is not null) throw new InvalidOperationException("The assigned menu button ID already exists. Refresh and try again.");
            await using (var save = new FbCommand(update
                ? "UPDATE TOMENU SET DESCRIP=@description,CMD=@command,CODMENU=@parent,BTNCOLOR=@color,IMG=@image,TYPE=@type,PRINTDESCRIPTION=@print,GOPAGECLICK=@page,LOTTERY=@lottery,BILLPAYMENT=@bill,LISTMENU=@list WHERE IDMENU=@id"
                : "INSERT INTO TOMENU (IDMENU,DESCRIP,CMD,CODMENU,BTNCOLOR,IMG,TYPE,PRINTDESCRIPTION,GOPAGECLICK,LOTTERY,BILLPAYMENT,LISTMENU) VALUES (@id,@description,@command,@parent,@color,@image,@type,@print,@page,@lottery,@bill,@list)", connection, transaction))
            {
                save.Parameters.AddWithValue("@id", id);
                save.Parameters.AddWithValue("@description", description);
                save.Parameters.AddWithValue("@command", command);
                save.Parameters.AddWithValue("@parent", input.ParentMenuId);
                save.Parameters.AddWithValue("@color", input.ButtonColor);
                save.Parameters.AddWithValue("@image", image);
                save.Parameters.AddWithValue("@type", input.Type);
                // Flags are stored as smallint 1 or 0; Flag reads any nonzero value back as true.
                save.Parameters.AddWithValue("@print", input.PrintDescription ? (short)1 : (short)0);
                save.Parameters.AddWithValue("@page", input.GoPageClick ? (short)1 : (short)0);
                save.Parameters.AddWithValue("@lottery", input.Lottery ? (short)1 : (short)0);
                save.Parameters.AddWithValue("@bill", input.BillPayment ? (short)1 : (short)0);
                save.Parameters.AddWithValue("@list", input.ListMenu);
                // Any affected-row count other than one throws before commit, and the transaction
                // is then disposed without being committed.
                if (await save.ExecuteNonQueryAsync(ct) != 1)
                    throw new InvalidOperationException("Firebird did not save exactly one TOMENU record.");
            }
            // The reread inside the same transaction gives the returned document the checksum that
            // a later update or delete must send.
            var saved = (await ReadRecordsAsync(connection, transaction, id, ct)).Single();
            await transaction.CommitAsync(ct);
            return saved;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(string organizationId, string storeId, int id, FirebirdPosMenuDeleteRequest input, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            await using var connection = await OpenAsync(organizationId, storeId, ct);
            await using var transaction = await FirebirdCustomerSql.WriteTransactionAsync(connection, ct);
            await FirebirdCustomerSql.EnsureSchemaAsync(connection, transaction, "TOMENU", Columns, ct);
            // A delete needs the current checksum just as an update does.
            RequireCurrent((await ReadRecordsAsync(connection, transaction, id, ct)).SingleOrDefault(), input.ExpectedChecksum);
            await using (var delete = new FbCommand("DELETE FROM TOMENU WHERE IDMENU=@id", connection, transaction))
            {
                delete.Parameters.AddWithValue("@id", id);
                // Any affected-row count other than one throws before commit.
                if (await delete.ExecuteNonQueryAsync(ct) != 1)
                    throw new InvalidOperationException("Firebird did not delete exactly one TOMENU record.");
            }
            await transaction.CommitAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The caller owns and disposes the returned open connection.
    /// </summary>
    private async Task<FbConnection> OpenAsync(string organizationId, string storeId, CancellationToken ct)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, ct);
        var connection = new FbConnection(FirebirdCustomerSql.BuildConnection(profile, options.Value).ConnectionString);
        await connection.OpenAsync(ct);
        return connection;
    }

    private static string Bounded(string? value, int maximumLength, string label)
    {
        // Null becomes empty and the text is trimmed before its length is checked, so "  abc  "
        // counts as 3 characters.
        var text = value?.Trim() ?? "";
        return text.Length <= maximumLength ? text : throw new InvalidOperationException($"{label} is too long.");
    }

    /// <summary>
    /// A null or blank expected checksum is refused, so no update or delete skips the check.
    /// </summary>
    private static void RequireCurrent(FirebirdPosMenuDocument? current, string? expectedChecksum)
    {
        if (current is null)
            throw new InvalidOperationException("The menu button no longer exists. Refresh the menu.");
        if (string.IsNullOrWhiteSpace(expectedChecksum))
            throw new InvalidOperationException("Reopen the menu button before changing it.");
        // EnsureNotChanged compares the checksum computed from the row read inside the write
        // transaction with the one the caller sent.
        FirebirdCustomerSql.EnsureNotChanged(current.Checksum, expectedChecksum, "TOMENU");
    }

    private static async Task<List<FirebirdPosMenuDocument>> ReadRecordsAsync(FbConnection connection, FbTransaction transaction, int? id, CancellationToken ct)
    {
        // Ordering by CODMENU then IDMENU keeps the buttons of each parent screen together.
        // Callers that filter by id use Single or SingleOrDefault, which throw if more than one
        // row shares the id.
        await using var command = new FbCommand("SELECT " + string.Join(',', Columns) + " FROM TOMENU" + (id is null ? "" : " WHERE IDMENU=@id") + " ORDER BY CODMENU,IDMENU", connection, transaction);
        if (id is not null) command.Parameters.AddWithValue("@id", id.Value);
        await using var reader = await command.ExecuteReaderAsync(ct);
        List<FirebirdPosMenuDocument> records = [];
        // Any nonzero value counts as true.
        static bool Flag(DbDataReader reader, string name) => FirebirdCustomerSql.Integer(reader, name) != 0;
        while (await reader.ReadAsync(ct))
        {
            var record = new FirebirdPosMenuDocument
            {
                IdMenu = FirebirdCustomerSql.Integer(reader, "IDMENU"), Description = FirebirdCustomerSql.Text(reader, "DESCRIP"), Command = FirebirdCustomerSql.Text(reader, "CMD"),
                ParentMenuId = FirebirdCustomerSql.Integer(reader, "CODMENU"), ButtonColor = FirebirdCustomerSql.Integer(reader, "BTNCOLOR"), Image = FirebirdCustomerSql.Text(reader, "IMG"),
                Type = FirebirdCustomerSql.Integer(reader, "TYPE"), PrintDescription = Flag(reader, "PRINTDESCRIPTION"), GoPageClick = Flag(reader, "GOPAGECLICK"),
                Lottery = Flag(reader, "LOTTERY"), BillPayment = Flag(reader, "BILLPAYMENT"), ListMenu = FirebirdCustomerSql.Integer(reader, "LISTMENU")
            };
            // The checksum is computed over the record before its Checksum property is set.
            records.Add(record with { Checksum = FirebirdCustomerSql.Checksum(record) });
        }
        return records;
    }

    /// <summary>
    /// Trims, keeps only the last path segment and trims again, so " sub/pic.png " becomes pic.png
    /// and null becomes empty.
    /// </summary>
    internal static string NormalizeImageFileName(string name) => Path.GetFileName((name ?? "").Trim()).Trim();

    /// <summary>
    /// The name must resolve to a file directly inside the folder, so relative segments and
    /// subfolders are refused.
    /// </summary>
    internal static string ResolveImageFile(string directory, string name)
    {
        // Both sides are normalized to a full path without a trailing separator, so that the
        // parent comparison is exact.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var path = Path.GetFullPath(Path.Combine(root, name));
        // The comparison is ordinal, and the parent must equal the folder itself. A name of ..
        // resolves above the folder and . resolves to the folder, whose parent differs, so both
        // are refused.
        if (string.IsNullOrWhiteSpace(name) || !string.Equals(Path.GetDirectoryName(path), root, StringComparison.Ordinal))
            throw new InvalidOperationException("The picture must be inside Local image path.");
        return path;
    }

    /// <summary>
    /// Lists only files directly in the folder that have a known extension and are not links,
    /// sorted by name ignoring case.
    /// </summary>
    internal static IEnumerable<string> ReadImageNames(string directory) => Directory.EnumerateFiles(directory)
        .Where(path => ContentTypes.ContainsKey(Path.GetExtension(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
        .Select(path => Path.GetFileName(path)).Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The first bytes of the file must be those of the picture type its extension names.
    /// </summary>
    internal static void EnsureImageSignature(string path, string extension)
    {
        var head = new byte[8];
        // A file shorter than eight bytes leaves the rest of head as zeros, which fails every type
        // check below.
        using (var file = File.OpenRead(path)) file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        // Each extension is compared with the leading bytes of its type; extensions not listed are
        // refused.
        var valid = extension.ToLowerInvariant() switch
        {
            ".png" => head.AsSpan().SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }),
            ".jpg" or ".jpeg" => head[0] == 255 && head[1] == 216 && head[2] == 255,
            ".bmp" => head[0] == (byte)'B' && head[1] == (byte)'M',
            ".gif" => head.AsSpan(0, 4).SequenceEqual("GIF8"u8),
            _ => false
        };
        if (!valid) throw new InvalidOperationException("The picture content does not match its file type.");
    }
}
