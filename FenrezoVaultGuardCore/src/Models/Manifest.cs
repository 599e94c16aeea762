/*
 * Describes one archive in a chain: the job and run that produced it, its chain ID and position,
 * whether it is a full backup, the sources it came from, and a size-and-mtime stamp for every file
 * in the job's inventory at that time. The manifest is stored inside the archive under EntryName.
 */
namespace Fenrezo.VaultGuard.Core.Models;

/// <summary>Lightweight, size+mtime based fingerprint.</summary>
public record FileStamp(long Size, long MtimeTicks);

/// <summary>
/// Everything needed to interpret one archive in a backup chain. Stored as __vaultguard/manifest.json.
/// </summary>
public class BackupManifest
{
    public const string EntryName = "__vaultguard/manifest.json";

    public string Product { get; set; } = "Fenrezo VaultGuard";
    public Guid JobId { get; set; }
    public string JobName { get; set; } = "";
    public string RunId { get; set; } = "";
    public string ChainId { get; set; } = "";
    public int Sequence { get; set; }
    public bool IsFull { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string MachineName { get; set; } = Environment.MachineName;
    public List<ManifestSource> Sources { get; set; } = new();

    /// <summary>Every file that belonged to the current source inventory of the job, including files
    /// that did not change in this run. Archive entry name → fingerprint.</summary>
    public Dictionary<string, FileStamp> AllFiles { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public class ManifestSource
{
    public string Prefix { get; set; } = "";
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    public string OriginalPath { get; set; } = "";
}
