/*
 * Works out a job's next run as the earliest next occurrence among its enabled schedules, counted
 * from the later of its last change and its last run start, in local time.
 */
using Fenrezo.VaultGuard.Core.Models;

namespace Fenrezo.VaultGuard.Core.Engine;

public static class Scheduling
{
    public static DateTime? GetNextRun(BackupJob job, JobState state)
    {
        if (!job.Enabled) return null;
        var anchor = job.ModifiedUtc;
        if (state.LastRunStartUtc is { } last && last > anchor) anchor = last; // avoid repeat after a run
        var baseLocal = anchor.ToLocalTime();
        DateTime? best = null;
        foreach (var s in job.Schedules.Where(s => s.Enabled))
        {
            var next = s.GetNextOccurrence(baseLocal);
            if (next != null && (best == null || next.Value < best)) best = next;
        }
        return best;
    }
}
