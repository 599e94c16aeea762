/*
 * Turns one source path into ArchiveItems. A single file becomes one entry, and a folder is walked
 * with an explicit stack, applying exclusion patterns to each entry before it is listed or
 * entered. Unreadable folders and a missing path become warnings, not errors.
 */
namespace Fenrezo.VaultGuard.Core.Sources;

/// <summary>Enumerates a directory tree (by prefix, optionally recursive) honouring simple * wildcard exclusions.</summary>
public static class FileSystemCollector
{
    /// <summary>
    /// Collects files from <paramref name="readRoot"/>; archive paths are <c>prefix/relative/path</c>. Problems are reported
    /// through <paramref name="warn"/> for a missing source or inaccessible folders (they are skipped, not fatal).
    /// </summary>
    public static List<ArchiveItem> Collect(string readRoot, string prefix, bool recurse, IReadOnlyList<string> exclusions,
        bool tracked, Action<string> warn, CancellationToken ct)
    {
        var items = new List<ArchiveItem>();
        // A file as the source gives one entry named prefix/filename, and exclusions are not
        // applied to it.
        if (File.Exists(readRoot))
        {
            var fi = new FileInfo(readRoot);
            items.Add(new ArchiveItem(prefix + "/" + fi.Name, fi.FullName, fi.Length, fi.LastWriteTimeUtc, tracked));
            return items;
        }
        if (!Directory.Exists(readRoot)) { warn("Source path not found: " + readRoot); return items; }

        // Patterns are changed to forward slashes and stripped of leading and trailing slashes, so
        // " \build\ " becomes "build"; blank patterns are dropped.
        var patterns = exclusions.Select(p => p.Trim().Replace('\\', '/').Trim('/')).Where(p => p.Length > 0).ToArray();

        // Walk directory by directory with an explicit stack: a deep tree cannot blow the call stack, exclusions are checked
        // BEFORE entering a directory (a whole excluded subtree is never enumerated), and reparse points are skipped
        // so a cyclic or out-of-tree link is never followed.
        var opts = new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = false,
            AttributesToSkip = FileAttributes.ReparsePoint, ReturnSpecialDirectories = false };
        var pending = new Stack<(string Disk, string Rel)>();
        pending.Push((readRoot, ""));
        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (dir, rel) = pending.Pop();
            IEnumerable<FileSystemInfo> entries;
            // The listing is materialised inside the try, so an access error raised during
            // enumeration is caught here. IgnoreInaccessible is off, so such folders become
            // warnings instead of being skipped silently.
            try { entries = new DirectoryInfo(dir).EnumerateFileSystemInfos("*", opts).ToList(); }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            { warn("Cannot read folder " + dir + ": " + ex.Message); continue; }

            foreach (var e in entries)
            {
                var relChild = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
                if (IsExcluded(patterns, e.Name, relChild)) continue;

                if (e is DirectoryInfo)
                {
                    // Without recursion, subfolders are never entered, so only top-level files are
                    // collected.
                    if (recurse) pending.Push((e.FullName, relChild));
                }
                else if (e is FileInfo fi)
                {
                    items.Add(new ArchiveItem(prefix + "/" + relChild, fi.FullName, fi.Length, fi.LastWriteTimeUtc, tracked));
                }
            }
        }
        return items;
    }

    internal static bool IsExcluded(string[] patterns, string name, string relPath)
    {
        foreach (var p in patterns)
        {
            if (p.Contains('/'))
            {
                if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(p, relPath, true)) return true;
            }
            else if (System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(p, name, true)) return true;
        }
        return false;
    }
}
