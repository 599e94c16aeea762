/*
 * Turns backup metadata into an archive file name and back. Build writes the name. TryParse
 * returns null for any name that fails the regex or has an invalid timestamp, so files that are
 * not archives can be skipped.
 */
using System.Text.RegularExpressions;

namespace Fenrezo.VaultGuard.Core.Engine;

/// <summary>
/// Parsed file name of a backup archive.
/// Format: <c>yyyyMMdd-HHmmss_FNNNN_{chainId}.xvb</c> where F/I = full/incremental.
/// </summary>
public sealed partial record BackupFileInfo(string FileName, DateTime Timestamp, bool IsFull, int Sequence, string ChainId)
{
    /// <summary>
    /// Matching ignores case, so lowercase f/i and uppercase hex chain ids are also accepted. The
    /// sequence takes four or more digits.
    /// </summary>
    [GeneratedRegex(@"^(\d{8}-\d{6})_([FI])(\d{4,})_([0-9a-f]{8})\.xvb$", RegexOptions.IgnoreCase)]
    private static partial Regex Pattern();

    /// <summary>
    /// Sequence 7 is written as 0007, and larger values keep all their digits.
    /// </summary>
    public static string Build(DateTime localTime, bool full, int seq, string chainId)
        => $"{localTime:yyyyMMdd-HHmmss}_{(full ? 'F' : 'I')}{seq:D4}_{chainId}.xvb";

    public static BackupFileInfo? TryParse(string name)
    {
        var m = Pattern().Match(name);
        if (!m.Success) return null;
        if (!DateTime.TryParseExact(m.Groups[1].Value, "yyyyMMdd-HHmmss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var ts))
            return null;
        return new BackupFileInfo(name, ts, m.Groups[2].Value.Equals("F", StringComparison.OrdinalIgnoreCase),
            int.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture),
            m.Groups[4].Value.ToLowerInvariant());
    }
}
