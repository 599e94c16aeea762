/*
 * Collects run messages and reports job progress. RunLog appends timestamped lines to the run
 * record, capped in memory but always written to FileLog, and counts warnings and errors.
 * ProgressReporter forwards snapshots to a sink, throttling updates but not phase changes;
 * ActionProgress hands each report straight to a delegate.
 */
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;

namespace Fenrezo.VaultGuard.Core.Engine;

public sealed class RunLog
{
    private readonly RunRecord _run;
    /// <summary>
    /// Updated with Interlocked so Warn and Error may be called from several threads.
    /// </summary>
    private int _warnings, _errors;
    public RunLog(RunRecord run) { _run = run; }
    public int Warnings => _warnings; public int Errors => _errors;
    public void Info(string message) => Add("INFO", message);
    public void Warn(string message) { Interlocked.Increment(ref _warnings); Add("WARN", message); }
    public void Error(string message) { Interlocked.Increment(ref _errors); Add("ERROR", message); }
    private void Add(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}";
        // The lock is the list itself, so other code locking the same list shares the guard.
        lock (_run.Log)
        {
            // Keeps at most 2000 lines plus one truncation marker; later lines go only to the file
            // log.
            if (_run.Log.Count < 2000) _run.Log.Add(line);
            else if (_run.Log.Count == 2000) _run.Log.Add("... (log truncated, see log files)");
        }
        FileLog.Write($"[{_run.JobName}] [{level}] {message}");
    }
}

public sealed class ProgressReporter
{
    private readonly IProgress<JobProgress>? _sink;
    private readonly JobProgress _progress;
    private DateTime _last;

    public ProgressReporter(BackupJob job, RunRecord run, IProgress<JobProgress>? sink)
    {
        _sink = sink;
        _progress = new JobProgress { JobId = job.Id, JobName = job.Name, RunId = run.RunId, StartedUtc = run.StartUtc };
        _last = DateTime.MinValue;
    }
    /// <summary>
    /// Phase always publishes and clears the current item; its percent is not clamped.
    /// </summary>
    public void Phase(string phase, double percent = 0) { _progress.Phase = phase; _progress.Percent = percent; _progress.CurrentItem = ""; Publish(true); }
    public void Update(double percent, string item = "") { _progress.Percent = Math.Clamp(percent, 0, 100); _progress.CurrentItem = item; Publish(false); }
    private void Publish(bool force)
    {
        if (_sink == null) return;
        // Updates within 250 ms of the last publish are dropped, not queued, so a final percent
        // may go unreported unless a Phase call follows.
        if (!force && (DateTime.UtcNow - _last).TotalMilliseconds < 250) return;
        _last = DateTime.UtcNow;
        // A fresh copy is sent so the sink never sees later changes to the shared instance.
        _sink.Report(new JobProgress { JobId = _progress.JobId, JobName = _progress.JobName, RunId = _progress.RunId, StartedUtc = _progress.StartedUtc, Phase = _progress.Phase, Percent = _progress.Percent, CurrentItem = _progress.CurrentItem });
    }
}

public sealed class ActionProgress<T> : IProgress<T>
{
    private readonly Action<T> _action;
    public ActionProgress(Action<T> action) { _action = action; }
    /// <summary>
    /// Runs the delegate on the reporting thread, unlike Progress&lt;T&gt;, which posts to a
    /// captured context.
    /// </summary>
    public void Report(T value) => _action(value);
}
