/*
 * Starts each backup job on a background task, keyed by job id so one job never runs twice at
 * once, and keeps its latest progress for status snapshots. A job first waits for a global slot
 * and then, without a Pro licence, for the single free-edition slot. Only then does it build a
 * BackupEngine over the current configuration. Each job's cancellation source is linked to
 * application shutdown, so stopping the service cancels every waiting or running job. When the
 * task ends, the entry is removed and its source is disposed.
 */
using System.Collections.Concurrent;
using Fenrezo.VaultGuard.Core.Engine;
using Fenrezo.VaultGuard.Core.Licensing;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;

namespace Fenrezo.VaultGuard.Service;

/// <summary>Tracks running jobs, manages cancellation tokens and bounds concurrency.</summary>
public sealed class JobRunner
{
    private readonly ConfigProvider _config;
    private readonly ILogger<JobRunner> _logger;
    private readonly ConcurrentDictionary<Guid, RunningJob> _running = new();
    private readonly SemaphoreSlim _slots;
    // The free edition runs one job at a time, whatever MaxConcurrentJobs says.
    private readonly SemaphoreSlim _freeSlot = new(1);
    private readonly CancellationTokenSource _shutdown = new();

    public JobRunner(ConfigProvider config, ILogger<JobRunner> logger, IHostApplicationLifetime lifetime)
    {
        _config = config;
        _logger = logger;
        // The slot count is read once here, so later changes to MaxConcurrentJobs don't resize it;
        // for example, 0 becomes 1 and 40 becomes 16.
        _slots = new SemaphoreSlim(Math.Clamp(config.ReloadIfChanged().Settings.MaxConcurrentJobs, 1, 16));
        lifetime.ApplicationStopping.Register(() => _shutdown.Cancel());
    }

    private sealed class RunningJob
    {
        public required CancellationTokenSource Cts { get; init; }
        public required JobProgress Progress { get; set; }
    }

    public bool IsRunning(Guid jobId) => _running.ContainsKey(jobId);

    public List<JobProgress> Snapshot() => _running.Values.Select(r => r.Progress).ToList();

    public bool TryStart(BackupJob job, string trigger)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        var rj = new RunningJob
        {
            Cts = cts,
            Progress = new JobProgress { JobId = job.Id, JobName = job.Name, Phase = "Waiting for a free slot", StartedUtc = DateTime.UtcNow },
        };
        // TryAdd is the duplicate guard: a second start for the same id returns false, and the
        // unused source is disposed.
        if (!_running.TryAdd(job.Id, rj)) { cts.Dispose(); return false; }

        _ = Task.Run(async () =>
        {
            try
            {
                // If this wait is cancelled, no slot is held. A cancel during the free-slot wait
                // still releases the global slot in the inner finally.
                await _slots.WaitAsync(cts.Token);
                var freeGate = false;
                try
                {
                    // The free edition runs one job at a time, on top of the global cap.
                    if (!LicenseManager.IsPro) { await _freeSlot.WaitAsync(cts.Token); freeGate = true; }
                    _logger.LogInformation("Starting job {Job} ({Trigger})", job.Name, trigger);
                    var engine = new BackupEngine(_config.Current);
                    var result = await engine.RunAsync(job, trigger,
                        new ActionProgress<JobProgress>(p => rj.Progress = p), cts.Token);
                    if (result.Status is RunStatus.Failed or RunStatus.PartiallySucceeded)
                        _logger.LogWarning("Job {Job} finished: {Status} – {Message}", job.Name, result.Status, result.Message);
                    else
                        _logger.LogInformation("Job {Job} finished: {Status}", job.Name, result.Status);
                }
                finally
                {
                    if (freeGate) _freeSlot.Release();
                    _slots.Release();
                }
            }
            catch (OperationCanceledException)
            {
                FileLog.Write($"[{job.Name}] cancelled before start.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Job {Job} crashed", job.Name);
                FileLog.Write($"[{job.Name}] crashed: {ex}");
            }
            finally
            {
                _running.TryRemove(job.Id, out _);
                cts.Dispose();
            }
        });
        return true;
    }

    public bool Cancel(Guid jobId)
    {
        if (!_running.TryGetValue(jobId, out var rj)) return false;
        // The job's task may dispose the source between the lookup and this call, so a disposed
        // source is ignored.
        try { rj.Cts.Cancel(); } catch (ObjectDisposedException) { }
        rj.Progress.Phase = "Cancelling...";
        return true;
    }
}
