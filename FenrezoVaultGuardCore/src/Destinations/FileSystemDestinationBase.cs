/*
 * Implements the destination operations over an ordinary directory tree rooted at BasePath. A
 * subclass sets BasePath in its open hook and then calls PrepareBase. Every path goes through
 * FolderPath, so any use before opening throws InvalidOperationException. Uploads are written to a
 * .partial file, moved over the final name and checked by size. Listing returns only .xvb files,
 * and folder listing hides names starting with _vaultguard.
 */
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Util;

namespace Fenrezo.VaultGuard.Core.Destinations;

public abstract class FileSystemDestinationBase : BackupDestination
{
    /// <summary>
    /// Stays null until a subclass open hook assigns it; FolderPath relies on this to detect use
    /// before opening.
    /// </summary>
    protected string? BasePath;

    protected FileSystemDestinationBase(DestinationDefinition d) : base(d) { }

    protected string FolderPath(string folder) => Path.Combine(BasePath ?? throw new InvalidOperationException("Destination not opened."), folder);

    /// <summary>
    /// Creates the base directory if it is missing. When harden is true and the folder is not
    /// already hardened, it applies the ACL change. A failure is only logged, so a run continues on
    /// a file system that cannot hold an ACL.
    /// </summary>
    protected void PrepareBase(bool harden)
    {
        Directory.CreateDirectory(BasePath!);
        if (harden && !AclHelper.IsHardened(BasePath!))
        {
            try
            {
                AclHelper.HardenDirectory(BasePath!);
                Log?.Invoke("Folder permissions hardened (SYSTEM + Administrators only): " + BasePath);
            }
            catch (Exception ex)
            {
                // Users typically enable this on a backup disk's root, which is FAT/exFAT on
                // many external drives and cannot carry an ACL.
                Log?.Invoke($"Could not harden folder permissions on {BasePath} ({ex.Message}). " +
                            "Use an NTFS formatted disk for ACL protection.");
            }
        }
    }

    public override async Task UploadAsync(string localFile, string folder, string fileName, IProgress<double>? progress, CancellationToken ct)
    {
        var dir = FolderPath(folder);
        Directory.CreateDirectory(dir);
        var final = Path.Combine(dir, fileName);
        var partial = final + ".partial";
        // Each read and write moves at most 4 MiB.
        const int bufferSize = 4 * 1024 * 1024;

        var total = new FileInfo(localFile).Length;
        await using var src = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // WriteThrough asks the OS to pass writes on to the device instead of holding them in its
        // cache. The inner block closes the .partial handle before File.Move runs below.
        await using (var dst = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, FileOptions.WriteThrough | FileOptions.Asynchronous))
        {
            var buffer = new byte[bufferSize];
            long done = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // A zero-length source reports 1 directly, which avoids dividing by zero.
                // Otherwise, for example, 2 MiB done of 8 MiB reports 0.25.
                progress?.Report(total == 0 ? 1 : (double)done / total);
            }
            await dst.FlushAsync(ct);
        }

        // Promote atomically, then verify the exact size. A crash before the move can
        // only leave a .partial behind.
        File.Move(partial, final, overwrite: true);
        var written = new FileInfo(final).Length;
        // Compares the promoted file with the source length read before copying, so a short write
        // fails the upload even though the move succeeded.
        if (written != total) throw new IOException($"Verification failed: wrote {written} of {total} bytes.");
    }

    public override Task<IReadOnlyList<RemoteFile>> ListAsync(string folder, CancellationToken ct)
    {
        var dir = FolderPath(folder);
        // A folder that was never created yields an empty list, not an exception. Leftover
        // .partial files do not end in .xvb and are not listed.
        IReadOnlyList<RemoteFile> result = Directory.Exists(dir)
            ? new DirectoryInfo(dir).EnumerateFiles("*.xvb")
                .Select(f => new RemoteFile(f.Name, f.Length, f.LastWriteTimeUtc)).ToList()
            : Array.Empty<RemoteFile>();
        return Task.FromResult(result);
    }

    public override Task<IReadOnlyList<string>> ListFoldersAsync(CancellationToken ct)
    {
        // Returns only the names of immediate subfolders and hides internal ones such as
        // _vaultguard_test. Directory.Exists returns false for a null path, so this returns an
        // empty list before opening.
        IReadOnlyList<string> result = Directory.Exists(BasePath)
            ? Directory.GetDirectories(BasePath).Select(Path.GetFileName).Where(n => n != null && !n.StartsWith("_vaultguard")).Cast<string>().ToList()
            : Array.Empty<string>();
        return Task.FromResult(result);
    }

    public override async Task DownloadAsync(string folder, string fileName, string localFile, CancellationToken ct)
    {
        await using var src = new FileStream(Path.Combine(FolderPath(folder), fileName), FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, true);
        // FileMode.Create overwrites any existing local file.
        await using var dst = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, true);
        await src.CopyToAsync(dst, 4 * 1024 * 1024, ct);
    }

    public override Task DeleteAsync(string folder, string fileName, CancellationToken ct)
    {
        // File.Delete does not throw for a missing file, so deleting an absent backup completes
        // without error.
        File.Delete(Path.Combine(FolderPath(folder), fileName));
        return Task.CompletedTask;
    }
}
