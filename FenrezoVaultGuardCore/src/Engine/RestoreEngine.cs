/*
 * Lists restore points from a destination's file listing, downloads the chain a point needs, then
 * either extracts it into a target folder or reads every entry to verify it. Restore points come
 * from Retention.GroupChains, and DownloadChainAsync returns local paths in chain order, which
 * RestoreAsync and VerifyAsync rely on. Each archive is a zip read through DecryptingStream and
 * may hold a manifest entry, whose AllFiles map lets RestoreAsync remove files that the newest
 * increment no longer lists.
 */
using System.IO.Compression;
using System.Text.Json;
using Fenrezo.VaultGuard.Core.Crypto;
using Fenrezo.VaultGuard.Core.Destinations;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;
using Fenrezo.VaultGuard.Core.Util;

namespace Fenrezo.VaultGuard.Core.Engine;

public static class RestoreEngine
{
    /// <summary>
    /// Builds a list of restore points (each = a chain prefix up to a specific version/time).
    /// Each point lists the full backup and all following incrementals up to that sequence;
    /// Complete says whether that list has no gap.
    /// </summary>
    public static List<RestorePoint> BuildRestorePoints(IEnumerable<RemoteFile> files)
    {
        var all = files.ToList();
        // ToDictionary throws on two names that differ only in case, and the later sizes lookup
        // expects each parsed FileName to match a listed Name.
        var sizes = all.ToDictionary(f => f.Name, f => f.Size, StringComparer.OrdinalIgnoreCase);
        var points = new List<RestorePoint>();
        foreach (var chain in Retention.GroupChains(all))
        {
            foreach (var info in chain.Files)
            {
                // The prefix is every file of the chain up to this one's sequence, so each file
                // yields one point whose Chain lists what must be applied in order.
                var prefix = chain.Files.Where(x => x.Sequence <= info.Sequence).OrderBy(x => x.Sequence).ToList();
                // A point is complete only if sequences run 0..n with no gap and the first is
                // full; for sequences 0, 1, 3 the point at 3 has a prefix of 3 files, not 4, so it
                // is incomplete.
                bool complete = prefix.Count == info.Sequence + 1 && prefix[0].IsFull &&
                    prefix.Select((x, i) => x.Sequence == i).All(b => b);
                points.Add(new RestorePoint
                {
                    Info = info,
                    Size = sizes[info.FileName],
                    Chain = prefix.Select(x => x.FileName).ToList(),
                    Complete = complete
                });
            }
        }
        // Newest first; points with equal timestamps put the higher sequence first.
        return points.OrderByDescending(p => p.Timestamp).ThenByDescending(p => p.Info.Sequence).ToList();
    }

    /// <summary>Downloads all chain files into temp directory, returns local paths in order.</summary>
    public static async Task<List<string>> DownloadChainAsync(BackupDestination dest, string folder,
        RestorePoint point, string tempDir, Action<string>? status, CancellationToken ct)
    {
        Directory.CreateDirectory(tempDir);
        var paths = new List<string>();
        foreach (var f in point.Chain)
        {
            status?.Invoke("Downloading " + f + "...");
            // Files are downloaded one at a time and keep their remote names, so a name repeated
            // in the chain overwrites the earlier download.
            var local = Path.Combine(tempDir, f);
            await dest.DownloadAsync(folder, f, local, ct);
            paths.Add(local);
        }
        return paths;
    }

    /// <summary>Reads manifest from an encrypted backup file.</summary>
    public static BackupManifest? ReadManifest(string file, string? password)
    {
        using var fs = File.OpenRead(file);
        using var dec = new DecryptingStream(fs, password, false);
        using var zip = new ZipArchive(dec, ZipArchiveMode.Read);
        return ReadManifest(zip);
    }

    /// <summary>
    /// Returns null when the archive has no manifest entry.
    /// </summary>
    static BackupManifest? ReadManifest(ZipArchive zip)
    {
        var entry = zip.GetEntry(BackupManifest.EntryName);
        if (entry == null) return null;
        using var es = entry.Open();
        var m = JsonSerializer.Deserialize<BackupManifest>(es, JsonOptions.Compact);
        if (m != null)
            m.AllFiles = new Dictionary<string, FileStamp>(m.AllFiles, StringComparer.OrdinalIgnoreCase);
        return m;
    }

    /// <summary>
    /// Restores chain files in order (initial first, then diffs). Overwrites as needed.
    /// </summary>
    public static Task<RestoreResult> RestoreAsync(IReadOnlyList<string> orderedFiles, RestoreOptions options,
        Action<string, double>? progress, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            Directory.CreateDirectory(options.TargetFolder);
            var result = new RestoreResult();
            // Paths written during this run; a later chain file may overwrite them even when
            // Overwrite is off, so a diff replaces the version the full set just extracted.
            var restored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every path named in any manifest of the chain; files never listed in a manifest are
            // never deleted.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int idx = 0; idx < orderedFiles.Count; idx++)
            {
                using var fs = File.OpenRead(orderedFiles[idx]);
                using var dec = new DecryptingStream(fs, options.Password, false);
                using var zip = new ZipArchive(dec, ZipArchiveMode.Read);
                var manifest = ReadManifest(zip);
                if (manifest != null)
                {
                    // The last file with a manifest wins, so after the loop Manifest describes the
                    // newest increment.
                    result.Manifest = manifest;
                    seen.UnionWith(manifest.AllFiles.Keys);
                }
                // Directory entries are skipped because ExtractToFile needs a file path.
                var entries = zip.Entries.Where(e => e.FullName != BackupManifest.EntryName && !e.FullName.EndsWith('/')).ToList();
                for (int i = 0; i < entries.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    var e = entries[i];
                    // Filter is a case-insensitive glob on the entry path, where * also spans
                    // folders, so "*.docx" matches at any depth; null or empty restores everything.
                    if (!string.IsNullOrEmpty(options.Filter) && !System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(options.Filter, e.FullName, ignoreCase: true)) continue;
                    var dest = PathUtil.SafeCombine(options.TargetFolder, e.FullName);
                    // Without Overwrite, an existing file is kept unless this run wrote it.
                    if (options.Overwrite || !File.Exists(dest) || restored.Contains(e.FullName))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                        e.ExtractToFile(dest, true);
                        restored.Add(e.FullName);
                        // Counts uncompressed entry lengths, including entries later overwritten
                        // or deleted.
                        result.Bytes += e.Length;
                        // Overall percent spreads each archive evenly: with 2 archives, idx 1 and
                        // entry 5 of 10 gives (1 + 0.5) / 2 * 100 = 75.
                        progress?.Invoke(e.FullName, ((idx + (double)(i + 1) / Math.Max(1, entries.Count)) / orderedFiles.Count) * 100);
                    }
                }
            }
            // Propagate deletions made in later increments (newest manifest = last chain file).
            if (orderedFiles.Count > 1 && result.Manifest != null)
            {
                foreach (var f in restored.ToList())
                {
                    // A file is removed only if some manifest listed it and the newest manifest no
                    // longer does.
                    if (!seen.Contains(f) || result.Manifest.AllFiles.ContainsKey(f)) continue;
                    // A failed delete is ignored and the file stays counted as restored.
                    try { File.Delete(PathUtil.SafeCombine(options.TargetFolder, f)); restored.Remove(f); result.FilesRemoved++; }
                    catch { }
                }
            }
            result.FilesRestored = restored.Count;
            return result;
        }, ct);
    }

    /// <summary>Verifies archives can be fully decrypted and read.</summary>
    public static Task<(int Files, long Bytes)> VerifyAsync(IReadOnlyList<string> files, string? password,
        Action<string, double>? progress, CancellationToken ct)
    {
        return Task.Run(() =>
        {
            int entryCount = 0; long bytes = 0;
            // One 1 MiB buffer is reused for all entries; the data is only read, never kept.
            var buf = new byte[1024 * 1024];
            for (int idx = 0; idx < files.Count; idx++)
            {
                using var fs = File.OpenRead(files[idx]);
                using var dec = new DecryptingStream(fs, password, false);
                using var zip = new ZipArchive(dec, ZipArchiveMode.Read);
                // Every entry is read to its end, including the manifest and directory entries, so
                // entryCount counts all of them; any read or decrypt failure surfaces as an exception from
                // the task.
                var entries = zip.Entries;
                for (int i = 0; i < entries.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    using var es = entries[i].Open();
                    int r;
                    while ((r = es.Read(buf, 0, buf.Length)) > 0) bytes += r;
                    entryCount++;
                    progress?.Invoke(entries[i].FullName, ((idx + (double)(i + 1) / Math.Max(1, entries.Count)) / files.Count) * 100);
                }
            }
            return (entryCount, bytes);
        }, ct);
    }
}
