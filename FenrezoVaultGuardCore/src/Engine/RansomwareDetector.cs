/*
 * Compares the file list of the coming backup with the stamps from the previous one, and collects
 * readable reasons when the changes look like ransomware damage. Analyze sorts entries into
 * modified, added and deleted, then runs four independent tests: share of changed files, known
 * ransomware extensions, ransom-note names, and byte entropy of modified text-like files. A single
 * reason is enough to make the result suspicious.
 */
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Sources;

namespace Fenrezo.VaultGuard.Core.Engine;

/// <summary>Result of the pre-backup anomaly check.</summary>
public sealed class RansomwareCheckResult
{
    public int PreviousCount;
    public int Modified;
    public int Deleted;
    public int Added;
    public int SuspiciousExtensions;
    public int RansomNotes;
    public int HighEntropy;
    /// <summary>
    /// Counts only files that gave at least one byte, so unreadable or empty files are left out of
    /// the ratio.
    /// </summary>
    public int EntropySampled;
    public List<string> Reasons { get; } = new();
    public bool Suspicious => Reasons.Count > 0;
    public string Summary =>
        $"Ransomware check: {Modified:N0} modified, {Deleted:N0} deleted, {Added:N0} new of {PreviousCount:N0} previous files; " +
        $"suspicious extensions {SuspiciousExtensions}, ransom notes {RansomNotes}, encrypted-looking {HighEntropy}/{EntropySampled}.";
}

/// <summary>
/// Decides whether the imminent backup looks like ransomware damage (mass modification,
/// known ransomware extensions, ransom notes, high-entropy rewrites), so the backup routine
/// can hold off and alert instead of burning the clean history.
/// </summary>
public static class RansomwareDetector
{
    private static readonly HashSet<string> BadExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".locked", ".encrypted", ".crypt", ".crypted", ".cry", ".crypto", ".cryptolocker", ".wncry", ".wnry",
        ".wcry", ".locky", ".zepto", ".odin", ".cerber", ".cerber3", ".lockbit", ".conti", ".ryk", ".ryuk",
        ".djvu", ".makop", ".phobos", ".eking", ".dharma", ".wallet", ".arena", ".kraken", ".globe", ".petya",
        ".sage", ".zzzzz", ".micro", ".vvv", ".ccc", ".ttt", ".aaa", ".xtbl", ".encrypt", ".pay2key", ".hive",
        ".royal", ".akira", ".babuk", ".revil", ".sodinokibi", ".maze", ".egregor", ".nefilim", ".avaddon",
        ".darkside", ".clop", ".cl0p", ".ransom", ".mallox", ".rhysida", ".basta", ".blackbyte", ".lockfile",
        ".enc1", ".crinf", ".r5a", ".kkk", ".exx", ".ezz", ".ecc", ".rokku", ".lol!", ".omg!", ".rrk", ".encryptedrsa"
    };

    /// <summary>
    /// Each marker is matched as a substring of the lowercased file name without its extension, so
    /// HOW_TO_DECRYPT.txt matches "decrypt".
    /// </summary>
    private static readonly string[] NoteMarkers =
    {
        "decrypt", "ransom", "restore_files", "recover_files", "recovery_files", "your_files", "files_encrypted",
        "how_to_back_files", "read_me_now", "!!!readme", "unlock_files", "help_decrypt", "help_restore"
    };

    /// <summary>
    /// These formats are normally far from random. If a modified one reads as near-random, it has
    /// likely been overwritten with encrypted data.
    /// </summary>
    private static readonly HashSet<string> LowEntropyExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".csv", ".tsv", ".xml", ".html", ".htm", ".json", ".log", ".sql", ".ini", ".md", ".cs", ".js", ".ts",
        ".py", ".rtf", ".bmp", ".yaml", ".yml", ".ps1", ".bat", ".cmd", ".cfg", ".conf", ".php", ".java", ".c",
        ".cpp", ".h", ".css", ".svg", ".eml", ".doc", ".xls", ".ppt", ".vb", ".config", ".tex", ".srt"
    };

    public static RansomwareCheckResult Analyze(IReadOnlyDictionary<string, FileStamp> previous,
        IReadOnlyList<ArchiveItem> current, RansomwareGuardSettings settings, CancellationToken ct)
    {
        var result = new RansomwareCheckResult { PreviousCount = previous.Count };
        // Lookups ignore case. If two items share an entry name, the later one replaces the
        // earlier.
        var currentByName = new Dictionary<string, ArchiveItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var i in current) currentByName[i.EntryName] = i;

        var modified = new List<ArchiveItem>();
        var added = new List<ArchiveItem>();
        foreach (var item in currentByName.Values)
        {
            if (previous.TryGetValue(item.EntryName, out var prev))
            {
                // A file counts as modified when its size or last-write time differs. Its content
                // is not compared.
                if (prev.Size != item.Size || prev.MtimeTicks != item.LastWriteUtc.Ticks) modified.Add(item);
            }
            else added.Add(item);
        }
        result.Modified = modified.Count;
        result.Added = added.Count;
        result.Deleted = previous.Keys.Count(k => !currentByName.ContainsKey(k));

        // Small sets are skipped because a few edits would give a huge percentage. Math.Max keeps
        // the divisor at least 1.
        if (previous.Count >= Math.Max(1, settings.MinFilesForCheck))
        {
            // Example: 1,000 previous files with 300 modified and 50 deleted gives 35%, which is
            // flagged if the threshold is 35 or lower. Added files are not counted.
            double pct = ((result.Modified + result.Deleted) * 100.0) / previous.Count;
            if (pct >= settings.MaxChangedPercent)
                result.Reasons.Add($"{pct:0.#}% of files were modified or deleted since the last backup (threshold {settings.MaxChangedPercent}%).");
        }

        // Only new or changed files are checked, so an unchanged old file with such an extension
        // is ignored. Three or more matches are needed to add a reason.
        var suspicious = added.Concat(modified)
            .Where(i => BadExtensions.Contains(Path.GetExtension(i.EntryName))).ToList();
        result.SuspiciousExtensions = suspicious.Count;
        if (suspicious.Count >= 3)
            result.Reasons.Add($"{suspicious.Count} files with known ransomware extensions, e.g. {string.Join(", ", suspicious.Take(3).Select(i => Path.GetFileName(i.EntryName)))}.");

        var notes = added.Where(i =>
        {
            var n = Path.GetFileNameWithoutExtension(i.EntryName).ToLowerInvariant();
            return NoteMarkers.Any(n.Contains);
        }).ToList();
        result.RansomNotes = notes.Count;
        // Two matches are needed, so one file with a note-like name does not add a reason on its
        // own.
        if (notes.Count >= 2)
            result.Reasons.Add($"{notes.Count} possible ransom notes appeared, e.g. {string.Join(", ", notes.Take(3).Select(i => Path.GetFileName(i.EntryName)))}.");

        // Only modified files of at least 512 bytes with a text-like extension are sampled, and no
        // more than 40, which limits disk reads.
        var candidates = modified
            .Where(i => i.Size >= 512 && LowEntropyExtensions.Contains(Path.GetExtension(i.EntryName)))
            .Take(40).ToList();
        foreach (var item in candidates)
        {
            ct.ThrowIfCancellationRequested();
            double entropy = SampleEntropy(item.ReadPath);
            if (entropy < 0) continue;
            result.EntropySampled++;
            // 7.8 bits per byte is close to the 8-bit maximum that random or encrypted data
            // reaches.
            if (entropy > 7.8) result.HighEntropy++;
        }
        // The percentage uses integer division. 3 of 5 gives 60 and is flagged, while 5 of 9 gives
        // 55 and is not. Fewer than five samples never flag.
        if (result.EntropySampled >= 5 && result.HighEntropy * 100 / result.EntropySampled >= 60)
            result.Reasons.Add($"{result.HighEntropy} of {result.EntropySampled} modified text/document files now contain random-looking (encrypted) data.");

        return result;
    }

    /// <summary>Shannon entropy (bits per byte) of the file's first 64 KB; -1 on error.</summary>
    public static double SampleEntropy(string path)
    {
        try
        {
            // These sharing flags let the file be read even while another process has it open for
            // writing or deletion.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var buf = new byte[64 * 1024];
            int n = fs.ReadAtLeast(buf, buf.Length, throwOnEndOfStream: false);
            return n == 0 ? -1 : Entropy(buf.AsSpan(0, n));
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Sums -p·log2(p) over the byte frequencies. A buffer of one repeated byte gives 0, and all
    /// 256 values occurring equally often give 8. Empty input returns 0 because every bucket is
    /// skipped.
    /// </summary>
    public static double Entropy(ReadOnlySpan<byte> data)
    {
        Span<int> hist = stackalloc int[256];
        foreach (byte b in data) hist[b]++;
        double entropy = 0;
        foreach (int h in hist)
        {
            if (h == 0) continue;
            double p = (double)h / data.Length;
            entropy -= p * Math.Log2(p);
        }
        return entropy;
    }
}
