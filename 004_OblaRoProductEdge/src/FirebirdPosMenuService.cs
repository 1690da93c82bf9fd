using FirebirdSql.Data.FirebirdClient;

namespace OblaRo.ProductEdge;

/// <summary>
/// POS menu pictures: the store's picture folder is SETUP.IMAGE_PATH ("Local image path"), and
/// every picture sits directly inside it.
/// </summary>
public sealed class FirebirdPosMenuService(FirebirdConnectionProfileStore profiles)
{
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    { [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".bmp"] = "image/bmp", [".gif"] = "image/gif" };

    /// <summary>
    /// With requireExisting the folder must already exist; otherwise it is created.
    /// </summary>
    public async Task<string> RequireImageDirectoryAsync(string organizationId, string storeId, CancellationToken ct, bool requireExisting = false)
    {
        var p = await profiles.RequireAsync(organizationId, storeId, ct);
        await using var db = new FbConnection(new FbConnectionStringBuilder { Database = p.Database, DataSource = p.Host, Port = p.Port, UserID = p.User, Password = p.Password, Charset = p.Charset, Pooling = false, NoDatabaseTriggers = true, ConnectionTimeout = 10, CommandTimeout = 30 }.ToString());
        await db.OpenAsync(ct);
        await using var command = new FbCommand("SELECT FIRST 1 IMAGE_PATH FROM SETUP ORDER BY ID", db);
        var configured = Convert.ToString(await command.ExecuteScalarAsync(ct))?.Trim();
        if (string.IsNullOrWhiteSpace(configured) || !Path.IsPathFullyQualified(configured))
            throw new InvalidOperationException("Set Local image path in Setup before using pictures.");
        var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(configured));
        if (!Directory.Exists(directory))
        {
            if (requireExisting) throw new InvalidOperationException("Local image path does not exist on this server.");
            Directory.CreateDirectory(directory);
        }
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException("Local image path must not be a link.");
        return directory;
    }

    public async Task<FirebirdPosMenuImage> ReadImageAsync(string organizationId, string storeId, string name, CancellationToken ct)
    {
        var path = ResolveImageFile(await RequireImageDirectoryAsync(organizationId, storeId, ct, true), NormalizeImageFileName(name));
        if (!ContentTypes.TryGetValue(Path.GetExtension(path), out var contentType) || !File.Exists(path))
            throw new InvalidOperationException("The picture was not found in Local image path.");
        return new(path, contentType);
    }

    internal static string NormalizeImageFileName(string name) => Path.GetFileName((name ?? "").Trim()).Trim();

    /// <summary>
    /// The name must resolve to a file directly inside the folder, so relative segments and
    /// subfolders are refused.
    /// </summary>
    internal static string ResolveImageFile(string directory, string name)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var path = Path.GetFullPath(Path.Combine(root, name));
        if (string.IsNullOrWhiteSpace(name) || !string.Equals(Path.GetDirectoryName(path), root, StringComparison.Ordinal))
            throw new InvalidOperationException("The picture must be inside Local image path.");
        return path;
    }

    internal static IEnumerable<string> ReadImageNames(string directory) => Directory.EnumerateFiles(directory)
        .Where(path => ContentTypes.ContainsKey(Path.GetExtension(path)) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)
        .Select(path => Path.GetFileName(path)).Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The first bytes of the file must be those of the picture type its extension names.
    /// </summary>
    internal static void EnsureImageSignature(string path, string extension)
    {
        var head = new byte[8];
        using (var file = File.OpenRead(path)) file.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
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
