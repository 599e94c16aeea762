/*
 * Prepares the service at start-up and then, every 15 seconds, reloads the configuration and
 * starts each enabled job that has an enabled schedule and whose next run time has arrived. That
 * next run time is worked out from the job's saved state. Start-up creates the app folders, clears
 * stale VSS snapshots and deletes leftover staging folders before the first check.
 */
using Fenrezo.VaultGuard.Core.Engine;
using Fenrezo.VaultGuard.Core.Licensing;
using Fenrezo.VaultGuard.Core.Sources;
using Fenrezo.VaultGuard.Core.Storage;

namespace Fenrezo.VaultGuard.Service;

/// <summary>Checks the schedule every 15 seconds and starts due jobs.</summary>
public sealed class SchedulerWorker : BackgroundService
{
    private readonly ConfigProvider _config;
    private readonly JobRunner _runner;
    private readonly ILogger<SchedulerWorker> _logger;

    public SchedulerWorker(ConfigProvider config, JobRunner runner, ILogger<SchedulerWorker> logger)
    {
        _config = config;
        _runner = runner;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        AppPaths.EnsureCreated(true);
        FileLog.Write($"Fenrezo VaultGuard service started ({LicenseManager.Current.Message}).");
        try { VssSnapshotSet.CleanupStale(); } catch (Exception ex) { _logger.LogWarning(ex, "VSS cleanup failed"); }
        CleanupStaging();

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var config = _config.ReloadIfChanged();
                var now = DateTime.Now;
                foreach (var job in config.Jobs.Where(j => j.Enabled && j.Schedules.Any(s => s.Enabled)))
                {
                    // A job that is still running is skipped; TryStart would also refuse it by id.
                    if (_runner.IsRunning(job.Id)) continue;
                    var next = Scheduling.GetNextRun(job, StateStore.Load(job.Id));
                    // Due times use local time, so a run due at 02:00 starts on the first check at
                    // or after 02:00, typically within 15 seconds.
                    if (next is { } due && due <= now)
                    {
                        FileLog.Write($"[{job.Name}] scheduled run due at {due:yyyy-MM-dd HH:mm}.");
                        _runner.TryStart(job, "Scheduled");
                    }
                }
            }
            catch (Exception ex)
            {
                // An error ends only this pass, and the loop tries again after the delay.
                _logger.LogError(ex, "Scheduler loop error");
                FileLog.Write("Scheduler error: " + ex.Message);
            }

            try { await Task.Delay(TimeSpan.FromSeconds(15), stoppingToken); }
            catch (OperationCanceledException) { }
        }
        FileLog.Write("Fenrezo VaultGuard service stopping.");
    }

    private void CleanupStaging()
    {
        try
        {
            // Covers both the default and the configured staging roots, skipping blank or missing
            // paths; each subfolder is deleted, and one that is still in use is left in place.
            var roots = new[] { AppPaths.DefaultStagingDir, _config.Current.Settings.StagingFolder }
                .Where(s => !string.IsNullOrWhiteSpace(s) && Directory.Exists(s));
            foreach (var root in roots)
            {
                foreach (var dir in Directory.GetDirectories(root))
                {
                    try { Directory.Delete(dir, recursive: true); } catch { /* in use */ }
                }
            }
        }
        catch { /* best effort */ }
    }
}
