/*
 * How many complete backup sets to keep and how old they may get; neither limit removes the newest
 * set.
 */
namespace Fenrezo.VaultGuard.Core.Models;

public class RetentionPolicy
{
    /// <summary>Number of complete backup sets (chains) to keep. The latest set is never removed.</summary>
    public int KeepLastSets { get; set; } = 4;

    /// <summary>0 = keep everything; otherwise drop complete sets older than this many days, provided
    /// at least one newer set remains.</summary>
    public int KeepDays { get; set; } = 30;
}
