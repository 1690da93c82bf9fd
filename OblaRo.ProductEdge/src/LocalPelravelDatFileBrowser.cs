/*
 * Lets a user browse local folders to find a PELRAVEL.DAT file. Browse turns an optional requested
 * path into a folder through ResolveDirectory, checks that it exists and normalizes it. It then
 * puts the folder's visible subfolders, any PELRAVEL.DAT files in it, its parent and the ready
 * drive roots into one LocalPelravelDatBrowseResult. The helpers are static and share no state, so
 * each call reads the disk again.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OblaRo.ProductEdge;

public sealed class LocalPelravelDatFileBrowser
{
    public const string DefaultPelravelDatPath = @"C:\OblaRo\PELRAVEL.DAT";

    public LocalPelravelDatBrowseResult Browse(string? requestedDirectory = null)
    {
        var directory = ResolveDirectory(requestedDirectory);
        // A resolved folder that does not exist raises DirectoryNotFoundException instead of
        // returning an empty listing.
        if (!Directory.Exists(directory))
            throw new DirectoryNotFoundException($"The folder '{directory}' is not available on this computer.");

        var normalized = Path.GetFullPath(directory);
        var directories = EnumerateDirectories(normalized);
        var files = EnumeratePelravelDatFiles(normalized);
        // Null when the folder is a root, such as a drive root.
        var parent = Directory.GetParent(normalized)?.FullName;
        return new LocalPelravelDatBrowseResult(normalized, parent, EnumerateDrives(), directories, files);
    }

    private static string ResolveDirectory(string? requestedDirectory)
    {
        if (!string.IsNullOrWhiteSpace(requestedDirectory))
        {
            // Whitespace and then surrounding double quotes are stripped, so a pasted quoted path
            // resolves the same as a bare one; relative paths are refused rather than resolved
            // against the working directory.
            var trimmed = requestedDirectory.Trim().Trim('"');
            if (!Path.IsPathRooted(trimmed))
                throw new InvalidOperationException("Select an absolute folder on this computer.");
            // A path naming an existing file is reduced to its folder, so a pasted PELRAVEL.DAT path
            // opens the folder that holds it.
            return File.Exists(trimmed) ? Path.GetDirectoryName(Path.GetFullPath(trimmed))! : Path.GetFullPath(trimmed);
        }

        // With no request, the fallbacks are tried in order: the folder of DefaultPelravelDatPath,
        // then on Windows the system drive root, then the working directory.
        var defaultDirectory = Path.GetDirectoryName(DefaultPelravelDatPath);
        if (Directory.Exists(defaultDirectory)) return defaultDirectory!;
        if (OperatingSystem.IsWindows())
        {
            var root = Path.GetPathRoot(Environment.SystemDirectory);
            if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root)) return root;
        }
        return Path.GetFullPath(Environment.CurrentDirectory);
    }

    private static IReadOnlyList<LocalPelravelDatFileEntry> EnumerateDirectories(string directory)
    {
        try
        {
            // Hidden and system subfolders are skipped and the rest are sorted by name ignoring
            // case; an unreadable folder gives an empty list rather than failing the browse.
            return Directory.EnumerateDirectories(directory)
                .Select(path => new DirectoryInfo(path))
                .Where(info => !info.Attributes.HasFlag(FileAttributes.Hidden) && !info.Attributes.HasFlag(FileAttributes.System))
                .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
                .Select(info => new LocalPelravelDatFileEntry(info.Name, info.FullName))
                .ToArray();
        }
        catch (UnauthorizedAccessException) { return Array.Empty<LocalPelravelDatFileEntry>(); }
        catch (IOException) { return Array.Empty<LocalPelravelDatFileEntry>(); }
    }

    private static IReadOnlyList<LocalPelravelDatFileEntry> EnumeratePelravelDatFiles(string directory)
    {
        try
        {
            // Only files named PELRAVEL.DAT, compared ignoring case, are listed.
            return Directory.EnumerateFiles(directory)
                .Where(path => string.Equals(Path.GetFileName(path), "PELRAVEL.DAT", StringComparison.OrdinalIgnoreCase))
                .Select(path => new FileInfo(path))
                .OrderBy(info => info.Name, StringComparer.OrdinalIgnoreCase)
                .Select(info => new LocalPelravelDatFileEntry(info.Name, info.FullName))
                .ToArray();
        }
        catch (UnauthorizedAccessException) { return Array.Empty<LocalPelravelDatFileEntry>(); }
        catch (IOException) { return Array.Empty<LocalPelravelDatFileEntry>(); }
    }

    private static IReadOnlyList<string> EnumerateDrives()
    {
        // Drive roots are listed only on Windows and only for drives reporting IsReady, such as a
        // removable drive that holds media.
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
        return DriveInfo.GetDrives()
            .Where(drive => drive.IsReady)
            .Select(drive => drive.RootDirectory.FullName)
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
