/*
 * Holds the engine's configuration, runs one backup of a job from start to end, and decides for
 * each run whether a backup must be full or may be incremental. A run passes the edition gate,
 * runs the pre-command, opens the destinations, collects the sources into a staging folder, checks
 * the changes for ransomware, writes one encrypted archive (only the changed files on an
 * incremental), uploads it to every opened destination, records the chain position as soon as
 * one has stored it, and applies retention there. It then records the outcome and history, runs
 * the post-command and sends the e-mail report.
 */
using Fenrezo.VaultGuard.Core.Destinations;
using Fenrezo.VaultGuard.Core.Licensing;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Sources;
using Fenrezo.VaultGuard.Core.Storage;
using Fenrezo.VaultGuard.Core.Util;

namespace Fenrezo.VaultGuard.Core.Engine;

public sealed class RansomwareAlertException : Exception
{
    public RansomwareAlertException(string message) : base(message) { }
}

public sealed class BackupEngine
{
    private AppConfig config;

    public BackupEngine(AppConfig config) => this.config = config;

    /// <summary>
    /// Runs one backup of <paramref name="job"/> and returns its record, which is also stored in
    /// the history. Failures end up in the record's status and message; nothing is thrown.
    /// </summary>
    public async Task<RunRecord> RunAsync(BackupJob job, string trigger, IProgress<JobProgress>? progress, CancellationToken ct)
    {
        var run = new RunRecord { RunId = Guid.NewGuid().ToString("N"), JobId = job.Id, JobName = job.Name, StartUtc = DateTime.UtcNow, Trigger = trigger };
        var log = new RunLog(run);
        var report = new ProgressReporter(job, run, progress);
        // Recorded first, so the scheduler counts the next occurrence from this start.
        StateStore.Update(job.Id, s => s.LastRunStartUtc = run.StartUtc);

        var edition = LicenseManager.Current.Edition;
        var violations = EditionPolicy.GetViolations(job, config, edition);
        if (violations.Count > 0)
        {
            run.Status = RunStatus.Failed;
            run.Message = "This job needs VaultGuard Pro: " + string.Join(" ", violations);
            log.Error(run.Message);
        }
        else
        {
            if (edition == Edition.Free)
            {
                var (freeJob, removed) = EditionPolicy.WithoutProExtras(job);
                if (removed.Count > 0) log.Info("Free edition: " + string.Join(", ", removed) + " turned off for this run.");
                job = freeJob;
            }
            try { await ExecuteAsync(job, run, log, report, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                run.Status = RunStatus.Cancelled;
                run.Message = "The backup was cancelled.";
                log.Warn(run.Message);
            }
            catch (RansomwareAlertException ex)
            {
                run.Status = RunStatus.Suspicious;
                run.Message = ex.Message;
                log.Error(ex.Message);
            }
            catch (Exception ex)
            {
                run.Status = RunStatus.Failed;
                run.Message = ex.Message;
                log.Error("Backup failed: " + ex.Message);
            }

            if (!string.IsNullOrWhiteSpace(job.PostCommand))
            {
                // Runs whatever the outcome (it often restarts what the pre-command stopped), and
                // not under the run's token, so a cancelled run still gets it.
                try
                {
                    var r = await ProcessRunner.RunShellAsync(job.PostCommand, JobEnv(job, run.Status.ToString()), CancellationToken.None, TimeSpan.FromHours(1));
                    if (r.ExitCode != 0) throw new InvalidOperationException($"exit code {r.ExitCode}: {r.CombinedOutput}");
                    log.Info("Post-backup command finished.");
                }
                catch (Exception ex)
                {
                    log.Warn("Post-backup command failed: " + ex.Message);
                    if (run.Status == RunStatus.Success) run.Status = RunStatus.Warning;
                }
            }
        }

        run.EndUtc = DateTime.UtcNow;
        report.Phase("Finished", 100);
        StateStore.Update(job.Id, s =>
        {
            s.LastRunEndUtc = run.EndUtc;
            s.LastStatus = run.Status;
            s.LastMessage = run.Message;
            if (run.Status is RunStatus.Success or RunStatus.Warning) s.LastSuccessUtc = run.EndUtc;
        });
        HistoryStore.Append(run, config.Settings.HistoryDays);
        // E-mail reports are a Pro feature.
        if (edition == Edition.Pro) await Notifier.NotifyRunAsync(config.Settings.Email, run);
        return run;
    }

    /// <summary>The run itself; sets the record's status and message, or throws.</summary>
    private async Task ExecuteAsync(BackupJob job, RunRecord run, RunLog log, ProgressReporter report, CancellationToken ct)
    {
        log.Info($"Backup of '{job.Name}' started ({run.Trigger}).");
        if (!string.IsNullOrWhiteSpace(job.PreCommand))
        {
            report.Phase("Running pre-backup command");
            var r = await ProcessRunner.RunShellAsync(job.PreCommand, JobEnv(job, "Starting"), ct, TimeSpan.FromHours(1));
            var failure = $"Pre-backup command failed with exit code {r.ExitCode}: {r.CombinedOutput}";
            if (r.ExitCode != 0 && job.StopOnPreCommandFailure) throw new InvalidOperationException(failure);
            if (r.ExitCode != 0) log.Warn(failure); else log.Info("Pre-backup command finished.");
        }

        var opened = new List<BackupDestination>();
        VssSnapshotSet? vss = null;
        string? staging = null;
        try
        {
            report.Phase("Opening destinations");
            foreach (var d in job.Destinations.Where(d => d.Enabled))
            {
                var dest = BackupDestination.Create(d);
                dest.Log = m => log.Info($"[{d.Name}] {m}");
                try
                {
                    await dest.OpenAsync(ct);
                    opened.Add(dest);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    // An absent disk is skipped and any other fault fails that destination; both
                    // leave the others to go on.
                    var skipped = ex is DestinationUnavailableException;
                    log.Warn($"[{d.Name}] {(skipped ? "skipped" : "cannot be opened")}: {ex.Message}");
                    run.Destinations.Add(new DestinationResult { DestinationId = d.Id, Name = d.Name, Type = d.Type.ToString(), Status = skipped ? "Skipped" : "Failed", Message = ex.Message });
                }
            }
            if (opened.Count == 0) throw new InvalidOperationException("No destination is available.");

            var root = string.IsNullOrWhiteSpace(config.Settings.StagingFolder) ? AppPaths.DefaultStagingDir : config.Settings.StagingFolder;
            staging = Path.Combine(root, run.RunId);
            Directory.CreateDirectory(staging);
            if (job.UseVss) vss = new VssSnapshotSet(log.Info);

            report.Phase("Collecting sources");
            var sources = await SourceCollector.CollectAsync(job, staging, vss, log, ct);
            var items = sources.SelectMany(s => s.Items).ToList();
            var tracked = items.Where(i => i.Tracked).ToList();
            var inventory = new Dictionary<string, FileStamp>(StringComparer.OrdinalIgnoreCase);
            foreach (var i in tracked) inventory[i.EntryName] = new FileStamp(i.Size, i.LastWriteUtc.Ticks);
            run.FilesTotal = items.Count;

            var state = StateStore.Load(job.Id);
            var prev = StateStore.LoadInventory(job.Id);
            var suspicious = false;
            if (job.RansomwareGuard.Enabled && prev != null)
            {
                report.Phase("Checking for ransomware");
                var check = RansomwareDetector.Analyze(prev, tracked, job.RansomwareGuard, ct);
                log.Info(check.Summary);
                if (check.Suspicious)
                {
                    suspicious = true;
                    var reason = string.Join(" ", check.Reasons);
                    log.Error("Possible ransomware activity: " + reason);
                    if (job.RansomwareGuard.FreezeRetentionOnAlert)
                    {
                        StateStore.Update(job.Id, s => { s.RetentionFrozen = true; s.FrozenReason = reason; s.FrozenAtUtc = DateTime.UtcNow; });
                        state.RetentionFrozen = true;
                    }
                    if (job.RansomwareGuard.AbortBackupOnAlert) throw new RansomwareAlertException("Backup aborted by the ransomware guard: " + reason);
                }
            }

            var full = DecideFull(job, state, prev, opened, log);
            var chainId = full ? Guid.NewGuid().ToString("N")[..8] : state.CurrentChainId!;
            var sequence = full ? 0 : state.CurrentSequence + 1;
            // An incremental holds the tracked files whose stamp changed or that are new, and all
            // untracked items (dumps and command output are produced anew each run).
            var toPack = full ? items : items.Where(i => !i.Tracked || !prev!.TryGetValue(i.EntryName, out var p) || p != inventory[i.EntryName]).ToList();
            var manifest = new BackupManifest
            {
                JobId = job.Id, JobName = job.Name, RunId = run.RunId, ChainId = chainId, Sequence = sequence, IsFull = full, CreatedUtc = run.StartUtc,
                Sources = sources.Select(s => new ManifestSource { Prefix = s.Prefix, Type = s.Definition.Type.ToString(), Name = s.Definition.Name, OriginalPath = s.OriginalPath }).ToList(),
                AllFiles = inventory,
            };
            run.BackupType = full ? "Full" : "Incremental";
            run.ArchiveName = BackupFileInfo.Build(DateTime.Now, full, sequence, chainId);
            var archive = Path.Combine(staging, run.ArchiveName);
            report.Phase("Creating archive");
            log.Info($"{run.BackupType} backup: {toPack.Count:N0} of {items.Count:N0} item(s) into {run.ArchiveName}.");
            var password = SecretProtector.Unprotect(job.ProtectedPassword);
            // A full run passes no previous inventory: a file it cannot read is then left out of
            // the manifest, so the next incremental packs it, instead of the old set's stamp
            // standing for a version that no archive of this set holds.
            await Task.Run(() => ArchiveWriter.Write(archive, password, job.Compression, toPack, manifest, full ? null : prev, run, log, report, ct), ct);
            run.ArchiveBytes = new FileInfo(archive).Length;

            var folder = job.GetStorageFolder();
            var stored = 0;
            foreach (var dest in opened)
            {
                report.Phase("Uploading to " + dest.Name);
                var result = new DestinationResult { DestinationId = dest.Definition.Id, Name = dest.Name, Type = dest.Definition.Type.ToString() };
                run.Destinations.Add(result);
                try
                {
                    await dest.UploadAsync(archive, folder, run.ArchiveName, new ActionProgress<double>(p => report.Update(p * 100, run.ArchiveName)), ct);
                    var first = ++stored == 1;
                    // Recorded at once, so a run stopped before the other destinations still
                    // shows which ones are behind, and DecideFull starts a new set for them.
                    StateStore.Update(job.Id, s =>
                    {
                        s.DestinationSync[dest.Definition.Id] = new DestinationSyncState { ChainId = chainId, Sequence = sequence, LastSuccessUtc = DateTime.UtcNow };
                        if (!first) return;
                        s.CurrentChainId = chainId;
                        s.CurrentSequence = sequence;
                        s.RunsSinceFull = full ? 0 : s.RunsSinceFull + 1;
                    });
                    if (first) StateStore.SaveInventory(job.Id, manifest.AllFiles);
                    result.Status = "OK";
                    log.Info($"[{dest.Name}] Stored {run.ArchiveName} ({Format.Bytes(run.ArchiveBytes)}).");
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    result.Status = "Failed";
                    result.Message = ex.Message;
                    log.Error($"[{dest.Name}] Upload failed: {ex.Message}");
                    continue;
                }
                // A retention fault leaves the archive stored, so it only warns.
                if (state.RetentionFrozen) log.Warn($"[{dest.Name}] Retention is frozen by a ransomware alert; no backup set is removed until it is acknowledged.");
                else
                {
                    try { await Retention.ApplyAsync(dest, folder, job.Retention, chainId, log, ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { log.Warn($"[{dest.Name}] Retention failed: {ex.Message}"); }
                }
            }

            var missed = run.Destinations.Count(d => d.Status != "OK");
            run.Status = suspicious ? RunStatus.Suspicious
                : stored == 0 ? RunStatus.Failed
                : missed > 0 ? RunStatus.PartiallySucceeded
                : log.Warnings + log.Errors > 0 ? RunStatus.Warning : RunStatus.Success;
            run.Message = run.Status switch
            {
                RunStatus.Suspicious => "Possible ransomware activity; the backup " + (stored > 0 ? "was stored" : "could not be stored") + (state.RetentionFrozen ? " and retention is frozen." : "."),
                RunStatus.Failed => "The archive could not be stored on any destination.",
                RunStatus.PartiallySucceeded => $"Stored on {stored} of {run.Destinations.Count} destinations.",
                RunStatus.Warning => $"Stored, with {log.Warnings} warning(s) and {log.Errors} error(s).",
                _ => $"{run.BackupType} backup stored: {run.FilesIncluded:N0} file(s), {Format.Bytes(run.ArchiveBytes)}.",
            };
            log.Info(run.Message);
        }
        finally
        {
            foreach (var d in opened) await d.DisposeAsync();
            vss?.Dispose();
            if (staging != null)
                try { Directory.Delete(staging, recursive: true); } catch (Exception ex) { log.Warn("Could not remove the staging folder: " + ex.Message); }
        }
    }

    /// <summary>
    /// Builds name/value pairs with the job name, job ID and the given status text.
    /// </summary>
    private static Dictionary<string, string> JobEnv(BackupJob job, string status) => new()
    {
        ["VG_JOB_NAME"] = job.Name,
        ["VG_JOB_ID"] = job.Id.ToString(),
        ["VG_STATUS"] = status
    };

    /// <summary>
    /// Checks in order, and the first condition that holds forces a full backup; incremental is
    /// chosen only when none applies.
    /// </summary>
    private static bool DecideFull(BackupJob job, JobState state, Dictionary<string, FileStamp>? prev,
        List<BackupDestination> opened, RunLog log)
    {
        if (job.Mode == BackupMode.Full) return true;
        if (prev == null || string.IsNullOrEmpty(state.CurrentChainId))
        {
            log.Info("No previous backup set found – creating a full backup.");
            return true;
        }
        // Example: with FullBackupEvery 7, a full backup is chosen once RunsSinceFull reaches 6; a
        // value of 0 or 1 gives a threshold of 0, so every run is full.
        if (state.RunsSinceFull >= Math.Max(1, job.FullBackupEvery) - 1)
        {
            log.Info($"Starting a new backup set (full backup every {job.FullBackupEvery} runs).");
            return true;
        }
        // Each opened destination must have recorded the current chain and sequence; otherwise an
        // incremental would land where earlier parts are missing.
        foreach (var d in opened)
        {
            if (!state.DestinationSync.TryGetValue(d.Definition.Id, out var sync) ||
                sync.ChainId != state.CurrentChainId || sync.Sequence != state.CurrentSequence)
            {
                log.Info("Destination '" + d.Name + "' is missing part of the current backup set – creating a full backup.");
                return true;
            }
        }
        return false;
    }
}
