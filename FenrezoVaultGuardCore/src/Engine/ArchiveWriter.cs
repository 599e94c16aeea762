/*
 * Streams each collected file into a ZIP archive that is written through an encrypting stream into
 * a new file, and adds the backup manifest as the last entry. Per item it opens the source with
 * permissive sharing, copies it in 1 MiB chunks, reports progress and updates the run counters.
 * When a file cannot be opened or read, RevertStamp puts the manifest's record for that file back
 * to its previous stamp, so the manifest does not list that version as backed up.
 */
using System.IO.Compression;
using System.Text.Json;
using Fenrezo.VaultGuard.Core.Crypto;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Sources;
using Fenrezo.VaultGuard.Core.Storage;

namespace Fenrezo.VaultGuard.Core.Engine;

internal static class ArchiveWriter
{
    /// <summary>
    /// Entries with these extensions are stored uncompressed.
    /// </summary>
    private static readonly HashSet<string> AlreadyCompressed = new(StringComparer.OrdinalIgnoreCase)
    { ".zip", ".7z", ".rar", ".gz", ".bz2", ".xz", ".zst", ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic",
      ".mp3", ".mp4", ".m4a", ".mkv", ".avi", ".mov", ".wmv", ".docx", ".xlsx", ".pptx", ".pdf", ".xvb",
      ".cab", ".msi", ".iso", ".vhdx", ".dump", ".archive" };

    /// <summary>Builds the encrypted .xvb archive from the collected items.</summary>
    /// <remarks>Each entry's time is the item's recorded LastWriteUtc; it is not re-read here.</remarks>
    public static void Write(string archivePath, string password, ArchiveCompression compression,
        IReadOnlyList<ArchiveItem> items, BackupManifest manifest,
        IReadOnlyDictionary<string, FileStamp>? previous,
        RunRecord run, RunLog log, ProgressReporter progress, CancellationToken ct)
    {
        // Any enum value not listed falls back to Optimal.
        var level = compression switch
        {
            ArchiveCompression.Fast => CompressionLevel.Fastest,
            ArchiveCompression.Maximum => CompressionLevel.SmallestSize,
            ArchiveCompression.None => CompressionLevel.NoCompression,
            _ => CompressionLevel.Optimal
        };
        // Floors the total at 1 so progress never divides by zero when every item is empty.
        long total = Math.Max(1, items.Sum(i => i.Size));
        long processed = 0;
        var buffer = new byte[1024 * 1024];

        // CreateNew throws if the archive path already exists, so an existing file is never
        // overwritten.
        using var file = new FileStream(archivePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1024 * 1024);
        // The ZIP is disposed before the encrypting stream, so the central directory is written
        // through encryption before that stream finishes and closes the file.
        using (var enc = new EncryptingStream(file, password, leaveOpen: false, 600000, 1024 * 1024))
        using (var zip = new ZipArchive(enc, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var item in items)
            {
                ct.ThrowIfCancellationRequested();
                FileStream input;
                try
                {
                    // Allowing write and delete sharing lets files that other programs hold open
                    // still be read.
                    input = new FileStream(item.ReadPath, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    log.Warn("Skipped (cannot open): " + item.EntryName + " — " + ex.Message);
                    run.FilesSkipped++;
                    RevertStamp(manifest, previous, item);
                    // Counting the whole size keeps progress able to reach 100% even though this
                    // item is skipped.
                    processed += item.Size;
                    continue;
                }

                using (input)
                {
                    var entryLevel = AlreadyCompressed.Contains(Path.GetExtension(item.EntryName)) ? CompressionLevel.NoCompression : level;
                    var entry = zip.CreateEntry(item.EntryName, entryLevel);
                    entry.LastWriteTime = ClampZipDate(item.LastWriteUtc);
                    using var es = entry.Open();
                    try
                    {
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // Cancellation is checked once per chunk of up to 1 MiB.
                            ct.ThrowIfCancellationRequested();
                            es.Write(buffer, 0, read);
                            processed += read;
                            // Example: 50 MB processed of a 200 MB total reports 25.
                            progress.Update(processed * 100.0 / total, item.EntryName);
                        }
                    }
                    catch (IOException ex)
                    {
                        // The entry already exists and keeps the bytes written so far, and only
                        // the manifest stamp is reverted.
                        log.Warn("Read error, file stored incomplete: " + item.EntryName + " — " + ex.Message);
                        run.FilesSkipped++;
                        RevertStamp(manifest, previous, item);
                        // The continue skips the included counters; the using block still disposes
                        // the input.
                        continue;
                    }
                }
                run.FilesIncluded++;
                // Adds the recorded size, not the number of bytes actually read.
                run.BytesIncluded += item.Size;
            }

            // Manifest is written last.
            using var manifestStream = zip.CreateEntry(BackupManifest.EntryName, CompressionLevel.Optimal).Open();
            // Written after all file entries, so its stamps already reflect every revert made
            // above.
            JsonSerializer.Serialize(manifestStream, manifest, JsonOptions.Compact);
        }
    }

    private static void RevertStamp(BackupManifest manifest, IReadOnlyDictionary<string, FileStamp>? previous, ArchiveItem item)
    {
        // Untracked items have no manifest record to restore.
        if (!item.Tracked) return;
        // A file with no earlier stamp is removed from AllFiles, and a file that had one gets it
        // back.
        if (previous != null && previous.TryGetValue(item.EntryName, out var old)) manifest.AllFiles[item.EntryName] = old;
        else manifest.AllFiles.Remove(item.EntryName);
    }

    /// <summary>
    /// Years below 1981 become 1 Jan 1981 and years above 2106 become 1 Jan 2106 in local time,
    /// inside the range a ZIP timestamp can hold.
    /// </summary>
    private static DateTimeOffset ClampZipDate(DateTime utc)
    {
        var local = utc.ToLocalTime();
        if (local.Year < 1981) local = new DateTime(1981, 1, 1);
        if (local.Year > 2106) local = new DateTime(2106, 1, 1);
        return new DateTimeOffset(local);
    }
}
