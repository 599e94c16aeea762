/*
 * The service as the README starts it (its own process, wired by Program.cs) over a hand-written
 * configuration, driven through ServiceClient as the console drives it: start-up and Ctrl+C, the
 * control pipe's commands, the scheduler, and the Free edition's single job slot.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Fenrezo.VaultGuard.Core.Ipc;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;
using Xunit;
using static VaultGuard.Tests.TestJobs;

namespace VaultGuard.Tests;

/// <summary>
/// Each test saves a configuration, starts the service as a separate dotnet process and drives it
/// over the control pipe; Dispose kills the process if it is still running and then restores the
/// machine's configuration file, or deletes it when none existed before.
/// </summary>
public sealed class ServiceTests : IDisposable
{
    private Process? _service;
    /// <summary>The machine's own configuration, put back after the test.</summary>
    private readonly string? _savedConfig = AtomicFile.ReadAllText(AppPaths.ConfigFile);

    private async Task StartServiceAsync(AppConfig config)
    {
        // The configuration is saved before the process starts, because the service loads it at
        // start-up and logs the job count.
        ConfigStore.Save(config);
        var dll = typeof(Fenrezo.VaultGuard.Service.JobRunner).Assembly.Location;
        _service = Process.Start(new ProcessStartInfo("dotnet", [dll]) { RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(dll)! })!;
        // Output is redirected and drained by a handler that discards it, so the child's writes
        // never stall on a full pipe buffer.
        _service.OutputDataReceived += (_, _) => { };
        _service.BeginOutputReadLine();
        // Only a successful status request over the pipe ends the wait, so no command is sent to a
        // service that is still starting; the wait gives up after 40 s.
        await Until(async () => (await ServiceClient.TryStatusAsync())?.Ok == true, "the service answers its pipe");
    }

    public void Dispose()
    {
        // WaitForExit runs whether or not Kill was needed, so the process is gone before the
        // configuration file is put back.
        if (_service is { HasExited: false }) _service.Kill();
        _service?.WaitForExit();
        if (_savedConfig is null) File.Delete(AppPaths.ConfigFile);
        else AtomicFile.WriteAllText(AppPaths.ConfigFile, _savedConfig);
    }

    private static async Task Until(Func<Task<bool>> condition, string what, int seconds = 40)
    {
        // The condition is checked before the deadline, so it is always tried at least once; a
        // timeout is thrown only after a false check past the deadline, with 200 ms between
        // checks.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!await condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("Timed out waiting until " + what);
            await Task.Delay(200);
        }
    }

    private static Task<PipeResponse> Send(string command, Guid? id = null) => ServiceClient.SendAsync(new PipeRequest { Command = command, JobId = id });

    /// <summary>A job whose source holds <paramref name="megabytes"/> of random data, so its run takes a while.</summary>
    private static BackupJob BigJob(int megabytes)
    {
        var src = TempDir();
        // megabytes << 20 is megabytes × 1,048,576, so 96 gives a 100,663,296-byte file.
        File.WriteAllBytes(Path.Combine(src, "big.bin"), RandomNumberGenerator.GetBytes(megabytes << 20));
        return FolderJob(src, TempDir());
    }

    private static string TodayLog() => File.ReadAllText(Path.Combine(AppPaths.LogDir, $"vaultguard-{DateTime.Now:yyyyMMdd}.log"));

    [Fact]
    public async Task StartsWithItsFoldersLoadsTheConfigurationAndStopsOnCtrlC()
    {
        // The log's current length marks where this run's lines begin, so only lines written by
        // this service are checked later.
        var start = TodayLog().Length;
        await StartServiceAsync(Config(FolderJob(TempDir(), TempDir())));
        Assert.All(new[] { AppPaths.StateDir, AppPaths.LogDir, AppPaths.DefaultStagingDir, AppPaths.LicenseDir }, d => Assert.True(Directory.Exists(d)));
        // SIGINT is the signal Ctrl+C sends; the service must exit within 15 s with code 0.
        Process.Start("kill", ["-INT", _service!.Id.ToString()]).WaitForExit();
        Assert.True(_service.WaitForExit(15000));
        Assert.Equal(0, _service.ExitCode);
        var log = TodayLog()[start..];
        Assert.Contains("service started (Free edition)", log);
        Assert.Contains("Configuration loaded: 1 job(s).", log);
        Assert.Contains("service stopping", log);
    }

    [Fact]
    public async Task PipeRunsRefusesCancelsAndAcknowledges()
    {
        var job = BigJob(96);
        await StartServiceAsync(Config(job));

        var status = await Send("ping");
        Assert.True(status.Ok);
        Assert.NotNull(status.Version);
        // A new Guid matches no configured job.
        Assert.Equal("Job not found. Save the configuration first.", (await Send("run", Guid.NewGuid())).Error);
        Assert.True((await Send("run", job.Id)).Ok);
        Assert.Equal("The job is already running.", (await Send("run", job.Id)).Error);
        // Cancel is sent only once the run reports the "Creating archive" phase, so it stops a run
        // in progress.
        await Until(async () => (await Send("status")).Running.Any(p => p.JobId == job.Id && p.Phase == "Creating archive"), "the archive is being written");

        Assert.True((await Send("cancel", job.Id)).Ok);
        await Until(async () => (await Send("status")).Running.Count == 0, "the job has ended");
        // The cancellation must be recorded in both the job's state and its run history.
        Assert.Equal(RunStatus.Cancelled, StateStore.Load(job.Id).LastStatus);
        Assert.Equal(RunStatus.Cancelled, HistoryStore.ReadRecent(1, job.Id).Single().Status);
        Assert.Equal("Job is not running.", (await Send("cancel", job.Id)).Error);

        // Retention is frozen directly in the state file; ack must clear all three freeze fields.
        StateStore.Update(job.Id, s => { s.RetentionFrozen = true; s.FrozenReason = "test"; s.FrozenAtUtc = DateTime.UtcNow; });
        Assert.True((await Send("ack", job.Id)).Ok);
        var state = StateStore.Load(job.Id);
        Assert.Equal((false, null, null), (state.RetentionFrozen, state.FrozenReason, state.FrozenAtUtc));
    }

    [Fact]
    public async Task SchedulerStartsADueJobOnceAndSkipsDisabledOnes()
    {
        BackupJob Scheduled(bool jobEnabled, bool scheduleEnabled)
        {
            var job = FolderJob(TempDir(), TempDir());
            job.Enabled = jobEnabled;
            // ModifiedUtc lies an hour back, longer than the 30-minute interval, so the job is
            // expected to be due as soon as the service starts.
            job.ModifiedUtc = DateTime.UtcNow.AddHours(-1);
            job.Schedules = [new ScheduleDefinition { Type = ScheduleType.Interval, IntervalMinutes = 30, Enabled = scheduleEnabled }];
            return job;
        }
        var due = Scheduled(true, true);
        var disabledJob = Scheduled(false, true);
        var disabledSchedule = Scheduled(true, false);
        await StartServiceAsync(Config(due, disabledJob, disabledSchedule));

        await Until(() => Task.FromResult(StateStore.Load(due.Id).LastStatus == RunStatus.Success), "the due job has run");
        // One more scheduler pass (every 15 s) must not start it again before its next occurrence.
        await Task.Delay(TimeSpan.FromSeconds(17));
        // Exactly one history entry, with the Scheduled trigger, shows that the job ran once.
        Assert.Equal("Scheduled", HistoryStore.ReadRecent(10, due.Id).Single().Trigger);
        Assert.Empty(HistoryStore.ReadRecent(10, disabledJob.Id));
        Assert.Empty(HistoryStore.ReadRecent(10, disabledSchedule.Id));
    }

    [Fact]
    public async Task FreeEditionRunsOneJobAtATime()
    {
        var (first, second) = (BigJob(48), BigJob(48));
        var config = Config(first, second);
        // Raising MaxConcurrentJobs to 4 leaves the edition as the only limit that can keep the
        // two runs apart.
        config.Settings.MaxConcurrentJobs = 4;
        await StartServiceAsync(config);

        Assert.True((await Send("run", first.Id)).Ok);
        Assert.True((await Send("run", second.Id)).Ok);
        // Two 48 MB runs one after the other need a longer wait than the 40-second default.
        await Until(async () => (await Send("status")).Running.Count == 0, "both jobs have ended", 120);
        var runs = new[] { first, second }.Select(j => HistoryStore.ReadRecent(1, j.Id).Single()).OrderBy(r => r.StartUtc).ToList();
        Assert.All(runs, r => Assert.Equal(RunStatus.Success, r.Status));
        // The later run starting no earlier than the first one ended shows that the runs did not
        // overlap.
        Assert.True(runs[1].StartUtc >= runs[0].EndUtc, "the second job started before the first ended");
    }
}
