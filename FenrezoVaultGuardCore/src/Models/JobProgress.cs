/*
 * Live snapshot of a running job for progress display: which run, current phase and item, and
 * percent done.
 */
namespace Fenrezo.VaultGuard.Core.Models;

public class JobProgress
{
    public Guid JobId { get; set; }
    public string JobName { get; set; } = "";
    public string RunId { get; set; } = "";
    public string Phase { get; set; } = "";
    public string CurrentItem { get; set; } = "";
    public double Percent { get; set; }
    public DateTime StartedUtc { get; set; }
}
