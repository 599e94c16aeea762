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
    public void Info(string m) => Add("INFO", m);
    public void Warn(string m) { Interlocked.Increment(ref _warnings); Add("WARN", m); }
    public void Error(string m) { Interlocked.Increment(ref _errors); Add("ERROR", m); }
    private void Add(string level, string m)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {m}";
        // The lock is the list itself, so other code locking the same list shares the guard.
        lock (_run.Log)
        {
            // Keeps at most 2000 lines plus one truncation marker; later lines go only to the file
            // log.
            if (_run.Log.Count < 2000) _run.Log.Add(line);
            else if (_run.Log.Count == 2000) _run.Log.Add("... (log truncated, see log files)");
        }
        FileLog.Write($"[{_run.JobName}] [{level}] {m}");
    }
}

public sealed class ProgressReporter
{
    private readonly IProgress<JobProgress>? _sink;
    private readonly JobProgress _p;
    private DateTime _last;

    public ProgressReporter(BackupJob job, RunRecord run, IProgress<JobProgress>? sink)
    {
        _sink = sink;
        _p = new JobProgress { JobId = job.Id, JobName = job.Name, RunId = run.RunId, StartedUtc = run.StartUtc };
        _last = DateTime.MinValue;
    }
    /// <summary>
    /// Phase always publishes and clears the current item; its percent is not clamped.
    /// </summary>
    public void Phase(string phase, double percent = 0) { _p.Phase = phase; _p.Percent = percent; _p.CurrentItem = ""; Publish(true); }
    public void Update(double percent, string item = "") { _p.Percent = Math.Clamp(percent, 0, 100); _p.CurrentItem = item; Publish(false); }
    private void Publish(bool force)
    {
        if (_sink == null) return;
        // Updates within 250 ms of the last publish are dropped, not queued, so a final percent
        // may go unreported unless a Phase call follows.
        if (!force && (DateTime.UtcNow - _last).TotalMilliseconds < 250) return;
        _last = DateTime.UtcNow;
        // A fresh copy is sent so the sink never sees later changes to the shared instance.
        _sink.Report(new JobProgress { JobId = _p.JobId, JobName = _p.JobName, RunId = _p.RunId, StartedUtc = _p.StartedUtc, Phase = _p.Phase, Percent = _p.Percent, CurrentItem = _p.CurrentItem });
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
