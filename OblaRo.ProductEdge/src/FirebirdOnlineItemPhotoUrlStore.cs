/*
 * Keeps the online photo URL of a Firebird ITEMS row, and hands the plain photo read, save and
 * clear calls to a FirebirdItemPhotoUrlStore built on the same profile store. Both online save
 * paths follow one order. They read the row as an OnlineItemPhotoSource under a lock and check it
 * against the caller's snapshot. They then run a guarded UPDATE in a write transaction, commit it,
 * and re-read the row in a fresh read transaction to confirm the write. Schema probes run inside
 * each transaction, so a missing column reads as NULL or 0 instead of failing. Each call opens its
 * own unpooled connection and disposes it before returning.
 */
using System.Text;
using FirebirdSql.Data.FirebirdClient;
using OblaRo.KitchenHub;

namespace OblaRo.ProductEdge;

public sealed class FirebirdOnlineItemPhotoUrlStore(FirebirdConnectionProfileStore profiles) : IOnlineItemPhotoUrlStore
{
    /// <summary>
    /// Target of the four pass-through members below, sharing the constructor's profile store.
    /// </summary>
    private readonly FirebirdItemPhotoUrlStore legacy = new(profiles);
    private FirebirdConnectionProfileStore fab = profiles;

    /// <summary>
    /// The WHERE clause repeats every value the caller saw. If the barcode, image path, previous
    /// URL or publish flag changed after the read, zero rows update, and the callers turn any count
    /// other than one into a changed-source error.
    /// </summary>
    internal const string SaveOnlineSql = """
      UPDATE ITEMS SET ITEMS_URL=@url WHERE ID=@id AND TRIM(BARCODE)=@barcode
        AND COALESCE(TRIM(IMAGE_PATH),'')=@image AND COALESCE(TRIM(ITEMS_URL),'')=@previous
        AND PUBLISH_ONLINE=1
      """;
    internal const string SaveFallbackSql = """
      UPDATE ITEMS SET ITEMS_URL=@url,IMAGE_URL=@url WHERE ID=@id AND TRIM(BARCODE)=@barcode
        AND COALESCE(TRIM(IMAGE_PATH),'')=@image AND COALESCE(TRIM(ITEMS_URL),'')=@previous
        AND COALESCE(TRIM(IMAGE_URL),'')=@previousImage
        AND (COALESCE(TRIM(IMAGE_URL),'')='' OR TRIM(IMAGE_URL)=@url) AND PUBLISH_ONLINE=1
      """;

    public Task<MenuPhotoReference?> ReadPhotoAsync(string org, string store, int itemId, CancellationToken ct) => legacy.ReadPhotoAsync(org, store, itemId, ct);
    public Task<(bool Available, string? Url)> ReadAsync(string org, string store, int itemId, CancellationToken ct) => legacy.ReadAsync(org, store, itemId, ct);
    public Task SaveAsync(string org, string store, MenuPhotoReference source, string sha256, string url, CancellationToken ct) => legacy.SaveAsync(org, store, source, sha256, url, ct);
    public Task ClearAsync(string org, string store, int itemId, string expectedUrl, CancellationToken ct) => legacy.ClearAsync(org, store, itemId, expectedUrl, ct);

    public async Task<OnlineItemPhotoSource?> ReadOnlineSourceAsync(string org, string store, int itemId, CancellationToken ct)
    {
        // A non-positive id returns null without opening a connection.
        if (itemId <= 0) return null;
        using var db = await ConnectAsync(org, store, ct);
        // Reads without a lock, inside a read-only transaction.
        await using var tx = db.BeginTransaction(ReadTransaction()); return await ReadCoreAsync(db, tx, itemId, false, ct);
    }

    public async Task SaveOnlineUrlAsync(string org, string store, OnlineItemPhotoSource expected, string url, CancellationToken ct)
    {
        // The URL must be one that PhotoUrl accepts for this org and store, meaning the call
        // returns non-null.
        if (GalaxyMarketConnector.PhotoUrl(url, org, store) == null) throw new InvalidDataException("online_photo_url_invalid");
        // Only a first assignment is allowed: the snapshot must show the schema present, the item
        // published and no URL set yet.
        if (!expected.SchemaAvailable || !expected.PublishOnline || !string.IsNullOrWhiteSpace(expected.Url)) throw new InvalidDataException("online_photo_source_changed");
        using var db = await ConnectAsync(org, store, ct);
        // Concurrency with NoWait makes a lock conflict fail at once instead of blocking.
        await using (var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write }))
        {
            // WITH LOCK holds the row until commit, so the checks below stay valid for the UPDATE.
            var current = await ReadCoreAsync(db, tx, expected.ItemId, true, ct);
            // A repeated call that already wrote this URL returns here, and the uncommitted
            // transaction is disposed.
            if (Matches(current, expected, url)) return; // idempotent
            if (!Matches(current, expected, expected.Url)) throw new InvalidDataException("online_photo_source_changed");
            // When ITEMS has a DELETED column, soft-deleted rows are excluded and therefore count
            // as a changed source.
            var deleted = await FirebirdSoftDelete.HasColumnAsync(db, tx, "ITEMS", ct) ? " AND COALESCE(DELETED,0)=0" : "";
            await using var update = new FbCommand(SaveOnlineSql + deleted, db, tx);
            update.Parameters.AddWithValue("@url", url); update.Parameters.AddWithValue("@id", expected.ItemId); update.Parameters.AddWithValue("@barcode", expected.Barcode);
            // Trimmed, with null mapped to an empty string, to match the TRIM and COALESCE on the
            // SQL side.
            update.Parameters.AddWithValue("@image", expected.ImagePath); update.Parameters.AddWithValue("@previous", expected.Url?.Trim() ?? "");
            var rows = await update.ExecuteNonQueryAsync(ct); if (rows != 1) throw new InvalidDataException("online_photo_source_changed");
            await tx.CommitAsync(ct);
        }
        // Runs after commit in a separate transaction, so it sees committed data. A mismatch here
        // gets its own error code, distinct from a changed source.
        await using var verify = db.BeginTransaction(ReadTransaction()); var confirmed = await ReadCoreAsync(db, verify, expected.ItemId, false, ct);
        if (!Matches(confirmed, expected, url)) throw new InvalidDataException("online_photo_save_unconfirmed");
    }

    public async Task SaveLocalFallbackUrlsAsync(string org, string store, OnlineItemPhotoSource expected, string sha256, string url, CancellationToken ct)
    {
        if (GalaxyMarketConnector.PhotoUrl(url, org, store) == null) throw new InvalidDataException("online_photo_url_invalid");
        // Checks the snapshot before any file is read.
        RequireFallbackDestination(expected, url);
        // Loads the local image so its hash and type can be checked against the caller's sha256
        // and URL.
        var bytes = await MenuPhotoFiles.ReadAsync(new MenuPhotoReference(expected.ItemId, expected.ImageRoot, expected.ImagePath), ct);
        // The photo bytes are zeroed in the finally block whether the check passes or throws.
        try
        {
            var namespaceName = CloudflareProductPhotos.NamespaceFor(org, store);
            // The extension is png only for image/png; any other content type, such as image/webp,
            // yields jpg.
            var expectedUrl = $"{fab.PhotoHostUrl}/p/{namespaceName}/{bytes.Sha256}.{(bytes.ContentType == "image/png" ? "png" : "jpg")}";
            if (bytes.Sha256 != sha256 || url != expectedUrl) throw new InvalidDataException("online_photo_source_changed");
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes.Bytes); }
        using var db = await ConnectAsync(org, store, ct);
        await using (var tx = db.BeginTransaction(new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write }))
        {
            var current = await ReadCoreAsync(db, tx, expected.ItemId, true, ct);
            // Already done when both ITEMS_URL and IMAGE_URL equal the URL.
            if (MatchesFallback(current, expected, url, url)) return;
            // The row must still match the snapshot with its old URL, and IMAGE_URL must be
            // unchanged or already the target.
            if (!MatchesFallbackBeforeSave(current, expected, url)) throw new InvalidDataException("online_photo_source_changed");
            var deleted = await FirebirdSoftDelete.HasColumnAsync(db, tx, "ITEMS", ct) ? " AND COALESCE(DELETED,0)=0" : "";
            await using var update = new FbCommand(SaveFallbackSql + deleted, db, tx);
            update.Parameters.AddWithValue("@url", url); update.Parameters.AddWithValue("@id", expected.ItemId); update.Parameters.AddWithValue("@barcode", expected.Barcode);
            update.Parameters.AddWithValue("@image", expected.ImagePath);
            update.Parameters.AddWithValue("@previous", expected.Url?.Trim() ?? "");
            // Taken from the locked row, not the snapshot. MatchesFallbackBeforeSave has already
            // ensured current is non-null.
            update.Parameters.AddWithValue("@previousImage", current!.ImageUrl?.Trim() ?? "");
            var rows = await update.ExecuteNonQueryAsync(ct); if (rows != 1) throw new InvalidDataException("online_photo_source_changed");
            await tx.CommitAsync(ct);
        }
        await using var verify = db.BeginTransaction(ReadTransaction());
        var confirmed = await ReadCoreAsync(db, verify, expected.ItemId, false, ct);
        // Both columns must read back as the URL.
        if (!MatchesFallback(confirmed, expected, url, url)) throw new InvalidDataException("online_photo_save_unconfirmed");
    }

    /// <summary>
    /// Checks the snapshot before a fallback write. A missing IMAGE_URL column is reported first,
    /// with its own code. A different existing IMAGE_URL asks for review instead of being
    /// overwritten.
    /// </summary>
    internal static void RequireFallbackDestination(OnlineItemPhotoSource source, string url)
    {
        if (!source.ImageUrlSchemaAvailable) throw new InvalidDataException("online_photo_image_url_schema_required");
        if (!source.SchemaAvailable || !source.PublishOnline || string.IsNullOrWhiteSpace(source.ImagePath) || !string.IsNullOrWhiteSpace(source.Url))
            throw new InvalidDataException("online_photo_source_changed");
        if (!string.IsNullOrWhiteSpace(source.ImageUrl) && source.ImageUrl != url) throw new InvalidDataException("online_photo_image_url_requires_review");
    }
    /// <summary>
    /// True when the row matches the snapshot with ITEMS_URL equal to url and the trimmed IMAGE_URL
    /// equal to imageUrl.
    /// </summary>
    internal static bool MatchesFallback(OnlineItemPhotoSource? current, OnlineItemPhotoSource expected, string url, string imageUrl) => current != null && Matches(current, expected, url) && current.ImageUrlSchemaAvailable && (current.ImageUrl?.Trim() ?? "") == (imageUrl?.Trim() ?? "");
    /// <summary>
    /// The first IMAGE_URL test is trimmed; the second, against url, compares the raw value.
    /// </summary>
    internal static bool MatchesFallbackBeforeSave(OnlineItemPhotoSource? current, OnlineItemPhotoSource expected, string url) => current != null && Matches(current, expected, expected.Url) && current.ImageUrlSchemaAvailable && ((current.ImageUrl?.Trim() ?? "") == (expected.ImageUrl?.Trim() ?? "") || current.ImageUrl == url);

    /// <summary>
    /// Identity fields compare exactly, but URLs compare trimmed with null read as empty, so null
    /// matches "  ".
    /// </summary>
    internal static bool Matches(OnlineItemPhotoSource? current, OnlineItemPhotoSource expected, string? url) => current != null && current.ItemId == expected.ItemId && current.SchemaAvailable && current.PublishOnline &&
        current.Barcode == expected.Barcode && current.ImagePath == expected.ImagePath && current.ImageRoot == expected.ImageRoot && (current.Url?.Trim() ?? "") == (url?.Trim() ?? "");

    private static async Task<OnlineItemPhotoSource?> ReadCoreAsync(FbConnection db, FbTransaction tx, int id, bool withLock, CancellationToken ct)
    {
        // Each schema probe runs on the caller's transaction, so the results match the snapshot
        // the row is read from.
        var urls = await FirebirdItemPhotoUrlStore.HasColumnAsync(db, tx, ct);
        var selected = await FirebirdItemPublication.HasColumnAsync(db, tx, "PUBLISH_ONLINE", ct);
        var images = await HasImageUrlColumnAsync(db, tx, ct);
        var filter = await FirebirdSoftDelete.HasColumnAsync(db, tx, "ITEMS", ct) ? " AND COALESCE(DELETED,0)=0" : "";
        // Missing columns are replaced by typed NULL or 0 casts, which keeps ordinals 0 to 4 fixed
        // for the reader below.
        await using var query = new FbCommand($"SELECT BARCODE,IMAGE_PATH,{(urls ? "ITEMS_URL" : "CAST(NULL AS VARCHAR(512))")},{(selected ? "PUBLISH_ONLINE" : "CAST(0 AS SMALLINT)")},{(images ? "IMAGE_URL" : "CAST(NULL AS VARCHAR(512))")} FROM ITEMS WHERE ID=@id{filter}{(withLock ? " WITH LOCK" : "")}", db, tx);
        query.Parameters.AddWithValue("@id", id);
        string barcode, image;
        string? url, imageUrl;
        bool enabled;
        await using (var reader = await query.ExecuteReaderAsync(ct))
        {
            // A missing or soft-deleted row yields null.
            if (!await reader.ReadAsync(ct)) return null;
            barcode = reader.IsDBNull(0) ? "" : reader.GetString(0).Trim();
            image = reader.IsDBNull(1) ? "" : reader.GetString(1).Trim();
            url = reader.IsDBNull(2) ? null : reader.GetString(2).Trim();
            // Only the value 1 counts as published; NULL, 0 and 2 all give false.
            enabled = !reader.IsDBNull(3) && Convert.ToInt32(reader.GetValue(3), System.Globalization.CultureInfo.InvariantCulture) == 1;
            imageUrl = reader.IsDBNull(4) ? null : reader.GetString(4).Trim();
        }
        var root = "";
        // The image root comes from the lowest-ID SETUP row, and only when the item has an image
        // path. A NULL result becomes an empty string.
        if (image.Length > 0) { await using var setup = new FbCommand("SELECT FIRST 1 IMAGE_PATH FROM SETUP ORDER BY ID", db, tx); root = Convert.ToString(await setup.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture)?.Trim() ?? ""; }
        // SchemaAvailable needs both ITEMS_URL and PUBLISH_ONLINE; the last argument records
        // whether IMAGE_URL exists.
        return new OnlineItemPhotoSource(id, barcode, url, image, root, urls && selected, enabled, imageUrl, images);
    }

    /// <summary>
    /// An absent column returns false. A column that exists but does not fit throws instead, so
    /// callers never write into an unsuitable column.
    /// </summary>
    private static async Task<bool> HasImageUrlColumnAsync(FbConnection db, FbTransaction tx, CancellationToken ct)
    {
        await using var command = new FbCommand("""
          SELECT f.RDB$FIELD_TYPE,f.RDB$CHARACTER_LENGTH,f.RDB$COMPUTED_BLR
          FROM RDB$RELATION_FIELDS r JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME=r.RDB$FIELD_SOURCE
          WHERE r.RDB$RELATION_NAME='ITEMS' AND r.RDB$FIELD_NAME='IMAGE_URL'
          """, db, tx);
        await using var reader = await command.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct)) return false;
        // The column must report field type 37, a character length of at least 512, and no
        // computed expression.
        if (Convert.ToInt32(reader.GetValue(0), System.Globalization.CultureInfo.InvariantCulture) != 37 || Convert.ToInt32(reader.GetValue(1), System.Globalization.CultureInfo.InvariantCulture) < 512 || !reader.IsDBNull(2)) throw new InvalidDataException("online_photo_image_url_schema_incompatible");
        return true;
    }

    /// <summary>
    /// Used by the plain read and by both verification reads.
    /// </summary>
    private static FbTransactionOptions ReadTransaction() => new() { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Read };
    private async Task<FbConnection> ConnectAsync(string org, string store, CancellationToken ct)
    {
        var profile = await fab.RequireAsync(org, store, ct);
        // Pooling is off and database triggers are disabled for this connection. The connect
        // timeout is 15 seconds and the command timeout is 20 seconds.
        var db = new FbConnection(new FbConnectionStringBuilder { Database = profile.Database, DataSource = profile.Host, Port = profile.Port, UserID = profile.User, Password = profile.Password, Charset = profile.Charset, Dialect = 3, Pooling = false, NoDatabaseTriggers = true, ConnectionTimeout = 15, CommandTimeout = 20 }.ConnectionString);
        // A failed open disposes the connection before the exception propagates, so callers
        // receive only opened connections.
        try { await db.OpenAsync(ct); return db; } catch { db.Dispose(); throw; }
    }
}
