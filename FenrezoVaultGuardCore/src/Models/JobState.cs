/*
 * Runtime memory for one job, kept between runs: the last run's outcome, the current backup chain
 * and its sequence, how many runs have passed since the last full backup, whether retention is
 * frozen and why, and the sync position of each destination.
 */
namespace Fenrezo.VaultGuard.Core.Models;

/// <summary>What the engine remembers between runs of a job. Kept separate from BackupJob so the
/// user's configuration is never mixed with runtime state.</summary>
public class JobState
{
    public Guid JobId { get; set; }
    public DateTime? LastRunStartUtc { get; set; }
    public DateTime? LastRunEndUtc { get; set; }
    public RunStatus? LastStatus { get; set; }
    public string? LastMessage { get; set; }
    public DateTime? LastSuccessUtc { get; set; }

    public string? CurrentChainId { get; set; }
    public int CurrentSequence { get; set; }
    public int RunsSinceFull { get; set; }

    public bool RetentionFrozen { get; set; }
    public string? FrozenReason { get; set; }
    public DateTime? FrozenAtUtc { get; set; }

    /// <summary>Per-destination sync position.</summary>
    public Dictionary<Guid, DestinationSyncState> DestinationSync { get; set; } = new();
}

public class DestinationSyncState
{
    public string ChainId { get; set; } = "";
    public int Sequence { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
}
