/*
 * Manages item pictures for a Firebird point-of-sale database: it lists, previews, selects and
 * uploads image files in the store's local image directory, then stores the chosen bytes in the
 * ITEM_IMAGE table. Every path goes through name normalization, a 5 MB limit and signature checks
 * before any bytes are used. Selected and uploaded files are passed through
 * ItemPresentationImage.StoreAsync, which returns the final name and bytes. SaveBytesAsync then
 * writes them under that name in one transaction.
 */
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Options;

namespace OblaRo.ProductEdge;

public sealed record FirebirdItemImageLibrary(string ImagePath, IReadOnlyList<string> Images);
public sealed record FirebirdItemImageSelection(string FileName);
public sealed record FirebirdItemImageSaved(string FileName, bool Inserted);
public sealed record FirebirdItemImagePreview(byte[] Bytes, string ContentType);

public sealed class FirebirdItemImageService(
    FirebirdConnectionProfileStore profiles,
    FirebirdPosMenuService pictures,
    IOptions<EdgeOptions> options)
{
    /// <summary>
    /// A single 5 MB ceiling used for declared upload length, streamed upload size and files read
    /// from disk.
    /// </summary>
    internal const int MaximumBytes = 5 * 1024 * 1024;

    /// <summary>Reads only item-picture configuration/files, never Item rows, prices or stock.</summary>
    public async Task<FirebirdItemImageLibrary> ReadLibraryAsync(
        string organizationId,
        string storeId,
        CancellationToken ct)
    {
        var directory = await pictures.RequireImageDirectoryAsync(
            organizationId,
            storeId,
            ct,
            true);
        // Names longer than 25 characters are hidden from the library listing, because
        // NormalizeName would reject them on preview or selection.
        return new FirebirdItemImageLibrary(
            directory,
            FirebirdPosMenuService.ReadImageNames(directory)
                .Where(name => name.Length <= 25)
                .ToArray());
    }

    internal static string NormalizeName(string name)
    {
        var value = FirebirdPosMenuService.NormalizeImageFileName(name);
        // The colon check is separate because GetInvalidFileNameChars does not include ':' on
        // every platform.
        if (value.Length > 25 || value.Contains(':') || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new InvalidOperationException("The item picture name must be a valid file name of at most 25 characters.");
        return value;
    }

    public async Task<FirebirdItemImagePreview> ReadAsync(
        string organizationId,
        string storeId,
        string name,
        CancellationToken ct)
    {
        var image = await pictures.ReadImageAsync(organizationId, storeId, NormalizeName(name), ct);
        var bytes = await ReadValidatedAsync(image.FullPath, ct);
        return new(bytes, image.ContentType);
    }

    internal static string NewUploadName(string originalName, int maximumLength = 25)
    {
        // The extension comes from the normalized file name, lowercased, so "Photo.PNG" yields
        // ".png".
        var extension = Path.GetExtension(FirebirdPosMenuService.NormalizeImageFileName(Path.GetFileName(originalName))).ToLowerInvariant();
        if (maximumLength is < 12 or > 25) throw new InvalidOperationException("Invalid picture name length.");
        // Takes up to 20 hex characters of a dashless GUID, leaving room for the extension. With
        // 25 and ".png", Min(20, 21) gives 20 characters plus ".png", 24 in all. With 12 and
        // ".jpeg" it gives 7 characters plus ".jpeg".
        return NormalizeName($"{Guid.NewGuid():N}"[..Math.Min(20, maximumLength - extension.Length)] + extension);
    }

    public async Task<FirebirdItemImageSaved> SelectAsync(
        string organizationId,
        string storeId,
        string fileName,
        CancellationToken ct)
    {
        var name = NormalizeName(fileName);
        var directory = await pictures.RequireImageDirectoryAsync(organizationId, storeId, ct, true);
        var path = FirebirdPosMenuService.ResolveImageFile(directory, name);
        var bytes = await ReadValidatedAsync(path, ct);
        // Selection never applies a white background. The stored name comes from StoreAsync, not
        // from the requested file name.
        var (normalized, normalizedBytes) = await ItemPresentationImage.StoreAsync(directory, name, bytes, ct, false);
        return await SaveBytesAsync(organizationId, storeId, normalized, normalizedBytes, ct);
    }

    public async Task<FirebirdItemImageSaved> UploadAsync(
        string organizationId,
        string storeId,
        string originalName,
        Stream content,
        long length,
        CancellationToken ct,
        int maximumNameLength = 25,
        bool whiteBackground = false,
        bool requireSquarePng = false)
    {
        // The declared length is checked before any work, but the stream is measured again below
        // because the declared length may not match the real content.
        if (length <= 0 || length > MaximumBytes)
            throw new InvalidOperationException("Choose a picture up to 5 MB.");
        var directory = await pictures.RequireImageDirectoryAsync(organizationId, storeId, ct, true);
        if (maximumNameLength < 20)
            throw new InvalidOperationException("Picture names require 20 characters.");
        var original = FirebirdPosMenuService.NormalizeImageFileName(Path.GetFileName(originalName));
        using var output = new MemoryStream();
        var buffer = new byte[64 * 1024];
        int read;
        // Reads in 64 KB chunks and fails as soon as the running total would pass 5 MB, so
        // oversized bodies are never fully buffered.
        while ((read = await content.ReadAsync(buffer, ct)) > 0)
        {
            if (output.Length + read > MaximumBytes)
                throw new InvalidOperationException("The picture cannot exceed 5 MB.");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        // A square PNG has the PNG signature and an IHDR width (bytes 16-19) equal to its height (20-23).
        var head = output.GetBuffer().AsSpan(0, (int)output.Length);
        // The first 8 bytes must be the PNG signature. For example, a 512×512 PNG has equal
        // big-endian width and height fields and passes; a 512×256 one fails.
        if (requireSquarePng && (head.Length < 24 || !head.StartsWith(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })
            || !head.Slice(16, 4).SequenceEqual(head.Slice(20, 4))))
            throw new InvalidOperationException("The picture must be a square PNG.");
        var (normalized, bytes) = await ItemPresentationImage.StoreAsync(
            directory,
            original,
            output.ToArray(),
            ct,
            whiteBackground);
        return await SaveBytesAsync(organizationId, storeId, normalized, bytes, ct);
    }

    private static async Task<byte[]> ReadValidatedAsync(string path, CancellationToken ct)
    {
        var info = new FileInfo(path);
        // Reparse points such as symlinks or junctions are refused, so the file read is the one
        // actually present in the image directory.
        if (!info.Exists || info.Length <= 0 || info.Length > MaximumBytes || info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidOperationException("Choose an existing picture up to 5 MB inside Local image path.");
        FirebirdPosMenuService.EnsureImageSignature(path, Path.GetExtension(path));
        return await File.ReadAllBytesAsync(path, ct);
    }

    private async Task<FirebirdItemImageSaved> SaveBytesAsync(
        string organizationId,
        string storeId,
        string name,
        byte[] bytes,
        CancellationToken ct)
    {
        var profile = await profiles.RequireAsync(organizationId, storeId, ct);
        // Each save opens its own non-pooled connection in dialect 3 with database triggers off;
        // the command timeout is clamped to 5–600 seconds.
        await using var connection = new FbConnection(new FbConnectionStringBuilder
        {
            Database = profile.Database,
            DataSource = profile.Host,
            Port = profile.Port,
            UserID = profile.User,
            Password = profile.Password,
            Charset = profile.Charset,
            Dialect = 3,
            Pooling = false,
            NoDatabaseTriggers = true,
            ConnectionTimeout = 15,
            CommandTimeout = Math.Clamp(options.Value.LegacyFirebirdCommandTimeoutSeconds, 5, 600),
            ServerType = FbServerType.Default
        }.ConnectionString);
        await connection.OpenAsync(ct);
        // Snapshot isolation with NoWait makes a lock conflict on ITEM_IMAGE fail at once instead
        // of blocking; the worker-free caller sees the exception.
        await using var transaction = await connection.BeginTransactionAsync(
            new FbTransactionOptions { TransactionBehavior = FbTransactionBehavior.Concurrency | FbTransactionBehavior.NoWait | FbTransactionBehavior.Write },
            ct);
        // Runs inside the same transaction before the lookup, so the existence query below can
        // rely on ITEM_IMAGE with NAMEFILE and BINARY_IMG.
        await FirebirdCustomerSql.EnsureSchemaAsync(
            connection,
            transaction,
            "ITEM_IMAGE",
            ["NAMEFILE", "BINARY_IMG"],
            ct);
        await using var existing = new FbCommand("SELECT FIRST 1 NAMEFILE FROM ITEM_IMAGE WHERE NAMEFILE=@name", connection, transaction);
        existing.Parameters.AddWithValue("@name", name);
        // A null scalar means no row with this name exists, so the name decides between insert and
        // overwrite; Inserted reports which one happened.
        var inserted = await existing.ExecuteScalarAsync(ct) is null;
        await using var save = new FbCommand(inserted
            ? "INSERT INTO ITEM_IMAGE (NAMEFILE,BINARY_IMG) VALUES (@name,@image)"
            : "UPDATE ITEM_IMAGE SET BINARY_IMG=@image WHERE NAMEFILE=@name", connection, transaction);
        save.Parameters.AddWithValue("@name", name);
        save.Parameters.Add("@image", FbDbType.Binary).Value = bytes;
        await save.ExecuteNonQueryAsync(ct);
        // Nothing is committed unless the lookup and the write both succeed; an exception before
        // this point leaves the row unchanged.
        await transaction.CommitAsync(ct);
        return new(name, inserted);
    }
}
