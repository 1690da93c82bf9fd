/*
 * Records describe one directory listing used to locate PELRAVEL.DAT: current and parent
 * directories, available drives, and subdirectory and file entries.
 */
namespace OblaRo.ProductEdge;

public sealed record LocalPelravelDatFileEntry(string Name, string FullPath);

public sealed record LocalPelravelDatBrowseResult(
    string CurrentDirectory,
    string ParentDirectory,
    IReadOnlyList<string> Drives,
    IReadOnlyList<LocalPelravelDatFileEntry> Directories,
    IReadOnlyList<LocalPelravelDatFileEntry> Files);
