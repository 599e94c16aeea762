/*
 * Thresholds for the mass-change check, which compares a run with the previous file inventory, and
 * what to do when that check fires. With the defaults, a previous backup of 200 files is flagged
 * once more than 80 files are missing or changed, while a previous backup of 49 files is never
 * checked.
 */
namespace Fenrezo.VaultGuard.Core.Models;

public class RansomwareGuardSettings
{
    public bool Enabled { get; set; } = true;

    /// <summary>If more than this percentage of the previously inventoried files are missing OR were
    /// modified in the same run, the run is flagged as a possible mass modification / ransomware
    /// event.</summary>
    public double MaxChangedPercent { get; set; } = 40;

    /// <summary>Only applies the guard once at least this many files were in the previous backup —
    /// tiny sources produce noisy ratios.</summary>
    public int MinFilesForCheck { get; set; } = 50;

    /// <summary>Do not apply retention/deletion when the run is flagged.</summary>
    public bool FreezeRetentionOnAlert { get; set; } = true;

    /// <summary>Cancel the whole job (nothing gets packed/uploaded) when the guard fires.</summary>
    public bool AbortBackupOnAlert { get; set; }
}
