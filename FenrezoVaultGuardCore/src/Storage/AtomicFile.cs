/*
 * Reads and replaces small text files so that a reader never sees a half-written file: the new
 * text goes to a temporary file beside the target, which is then moved over it.
 */
namespace Fenrezo.VaultGuard.Core.Storage;

/// <summary>Whole-file text reads and atomic replacement.</summary>
public static class AtomicFile
{
    /// <summary>The file's text, or null when it does not exist.</summary>
    public static string? ReadAllText(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    public static void WriteAllText(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A unique temporary name keeps two writers from sharing one temporary file.
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tmp, text);
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }
}
