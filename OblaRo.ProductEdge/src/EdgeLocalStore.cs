namespace OblaRo.ProductEdge;

/// <summary>
/// The local console's store: the Product Edge database kept in the folder of the given file. A
/// relative path is taken from the content root.
/// </summary>
public sealed class EdgeLocalStore(string path, string contentRoot)
{
    /// <summary>The folder that holds the store's files (database, grants, protected keys).</summary>
    public string OperationalPath { get; } = Path.GetDirectoryName(Path.GetFullPath(path, contentRoot))!;

    public EdgeDatabase Database => database ??= new EdgeDatabase(OperationalPath);

    private EdgeDatabase? database;

    public Task InitializeSchemaAsync() => Database.InitializeAsync();
}
