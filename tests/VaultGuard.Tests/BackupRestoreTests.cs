/*
 * Backup and restore as the service runs them: a configured job through BackupEngine, then
 * RestoreEngine on what landed at the destination; plus the rules they rest on (full or
 * incremental, archive names and chains, retention, damaged archives, unsafe entries).
 */
using System.IO.Compression;
using System.Reflection;
using Fenrezo.VaultGuard.Core.Crypto;
using Fenrezo.VaultGuard.Core.Destinations;
using Fenrezo.VaultGuard.Core.Engine;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;
using Xunit;
using static VaultGuard.Tests.TestJobs;

namespace VaultGuard.Tests;

public class BackupRestoreTests
{
    /// <summary>Full run, then a change, an addition and a deletion, then an incremental run.</summary>
    private static async Task<(BackupJob Job, RunRecord First, RunRecord Second)> TwoRunsAsync()
    {
        var src = TempDir();
        Write(src, "a.txt", "first");
        Write(src, "b.txt", "to be deleted");
        Write(src, "sub/c.txt", "unchanged");
        var job = FolderJob(src, TempDir());
        var first = await RunAsync(job);
        Write(src, "a.txt", "second version");
        File.SetLastWriteTimeUtc(Path.Combine(src, "a.txt"), DateTime.UtcNow.AddMinutes(1));
        Write(src, "d.txt", "added");
        File.Delete(Path.Combine(src, "b.txt"));
        var second = await RunAsync(job);
        return (job, first, second);
    }

    /// <summary>The restore points at the job's destination <paramref name="index"/>, newest first.</summary>
    private static async Task<(BackupDestination Dest, List<RestorePoint> Points)> PointsAsync(BackupJob job, int index = 0)
    {
        var dest = BackupDestination.Create(job.Destinations[index]);
        await dest.OpenAsync(default);
        return (dest, RestoreEngine.BuildRestorePoints(await dest.ListAsync(job.GetStorageFolder(), default)));
    }

    [Fact]
    public async Task FullThenIncrementalStoresOnlyChangesWithStateAndHistory()
    {
        var (job, first, second) = await TwoRunsAsync();

        Assert.Equal((RunStatus.Success, "Full", 3), (first.Status, first.BackupType, first.FilesIncluded));
        Assert.Equal((RunStatus.Success, "Incremental", 2), (second.Status, second.BackupType, second.FilesIncluded));
        var archives = Archives(job);
        Assert.Equal(2, archives.Length);
        var manifest = RestoreEngine.ReadManifest(archives[1], Password)!;
        Assert.Equal((1, false), (manifest.Sequence, manifest.IsFull));
        Assert.Equal(["Docs/a.txt", "Docs/d.txt", "Docs/sub/c.txt"], manifest.AllFiles.Keys.Order());

        var state = StateStore.Load(job.Id);
        Assert.Equal((manifest.ChainId, 1, 1, RunStatus.Success), (state.CurrentChainId, state.CurrentSequence, state.RunsSinceFull, state.LastStatus));
        Assert.Equal(1, state.DestinationSync[job.Destinations[0].Id].Sequence);
        var history = HistoryStore.ReadRecent(10, job.Id);
        Assert.Equal([second.RunId, first.RunId], history.Select(h => h.RunId));
        Assert.Equal(3, history[1].FilesIncluded);
    }

    [Fact]
    public async Task ChainRestoresVerifiesAndReportsWrongPasswordAndDamage()
    {
        var (job, _, _) = await TwoRunsAsync();
        var (dest, points) = await PointsAsync(job);
        var point = points[0];
        Assert.True(point.Complete);
        var files = await RestoreEngine.DownloadChainAsync(dest, job.GetStorageFolder(), point, TempDir(), null, default);

        var target = TempDir();
        var result = await RestoreEngine.RestoreAsync(files, new RestoreOptions { TargetFolder = target, Password = Password }, null, default);
        Assert.Equal("second version", File.ReadAllText(Path.Combine(target, "Docs/a.txt")));
        Assert.Equal("unchanged", File.ReadAllText(Path.Combine(target, "Docs/sub/c.txt")));
        Assert.True(File.Exists(Path.Combine(target, "Docs/d.txt")));
        Assert.False(File.Exists(Path.Combine(target, "Docs/b.txt")));
        Assert.Equal((3, 1), (result.FilesRestored, result.FilesRemoved));

        // Both archives hold their files and the manifest.
        Assert.Equal(3 + 1 + 2 + 1, (await RestoreEngine.VerifyAsync(files, Password, null, default)).Files);
        await Assert.ThrowsAsync<InvalidPasswordException>(() => RestoreEngine.VerifyAsync(files, "wrong", null, default));

        var bytes = File.ReadAllBytes(files[0]);
        var tampered = Path.Combine(TempDir(), "tampered.xvb");
        bytes[bytes.Length / 2] ^= 0x55;
        File.WriteAllBytes(tampered, bytes);
        await Assert.ThrowsAsync<InvalidDataException>(() => RestoreEngine.VerifyAsync([tampered], Password, null, default));
        var truncated = Path.Combine(TempDir(), "truncated.xvb");
        File.WriteAllBytes(truncated, File.ReadAllBytes(files[0])[..^100]);
        await Assert.ThrowsAsync<InvalidDataException>(() => RestoreEngine.VerifyAsync([truncated], Password, null, default));
    }

    [Fact]
    public async Task FullOrIncrementalFollowsRunsSinceFullModeAndDestinationSync()
    {
        var src = TempDir();
        Write(src, "a.txt", "x");
        var job = FolderJob(src, TempDir());
        job.FullBackupEvery = 2;
        var types = new List<string>();
        for (var i = 0; i < 3; i++) types.Add((await RunAsync(job)).BackupType);
        Assert.Equal(["Full", "Incremental", "Full"], types);

        // A destination that holds no part of the current set forces a full backup.
        job.FullBackupEvery = 7;
        job.Destinations[0] = new DestinationDefinition { Type = DestinationType.LocalFolder, Name = "New disk", Path = TempDir(), HardenAcl = false };
        Assert.Equal("Full", (await RunAsync(job)).BackupType);
        Assert.Equal("Incremental", (await RunAsync(job)).BackupType);
        job.Mode = BackupMode.Full;
        Assert.Equal("Full", (await RunAsync(job)).BackupType);
    }

    [Fact]
    public async Task AFileAFullRunCannotReadIsStoredByTheNextIncremental()
    {
        var src = TempDir();
        Write(src, "a.txt", "a");
        Write(src, "held.txt", "held open");
        var job = FolderJob(src, TempDir());
        await RunAsync(job);
        job.Mode = BackupMode.Full;
        using (new FileStream(Path.Combine(src, "held.txt"), FileMode.Open, FileAccess.Read, FileShare.None))
            Assert.Equal(1, (await RunAsync(job)).FilesSkipped);
        job.Mode = BackupMode.Incremental;
        Assert.Equal(1, (await RunAsync(job)).FilesIncluded);

        var (dest, points) = await PointsAsync(job);
        var files = await RestoreEngine.DownloadChainAsync(dest, job.GetStorageFolder(), points[0], TempDir(), null, default);
        var target = TempDir();
        await RestoreEngine.RestoreAsync(files, new RestoreOptions { TargetFolder = target, Password = Password }, null, default);
        Assert.Equal("held open", File.ReadAllText(Path.Combine(target, "Docs/held.txt")));
    }

    [Fact]
    public async Task ARunStoppedAfterOneDestinationLeavesItsRestorePointsComplete()
    {
        var src = TempDir();
        Write(src, "a.txt", "a");
        var job = FolderJob(src, TempDir());
        job.Destinations.Add(new DestinationDefinition { Type = DestinationType.LocalFolder, Name = "Second disk", Path = TempDir(), HardenAcl = false });
        // Two destinations are Pro, so the run behind the edition gate is called directly.
        var execute = typeof(BackupEngine).GetMethod("ExecuteAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
        async Task<RunRecord> Run(IProgress<JobProgress>? progress, CancellationToken ct)
        {
            var run = new RunRecord { RunId = Guid.NewGuid().ToString("N"), JobId = job.Id, JobName = job.Name, StartUtc = DateTime.UtcNow, Trigger = "Manual" };
            await (Task)execute.Invoke(new BackupEngine(Config(job)), [job, run, new RunLog(run), new ProgressReporter(job, run, progress), ct])!;
            return run;
        }
        await Run(null, default);
        using var cts = new CancellationTokenSource();
        var progress = new ActionProgress<JobProgress>(p => { if (p.Phase == "Uploading to Second disk") cts.Cancel(); });
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Run(progress, cts.Token));

        // The second disk is behind, so the next run starts a new set on both.
        Assert.Equal("Full", (await Run(null, default)).BackupType);
        var (_, points) = await PointsAsync(job);
        Assert.Equal(3, points.Count);
        Assert.All(points, p => Assert.True(p.Complete));
    }

    [Fact]
    public async Task RetentionRemovesTheOlderSetButNeverTheCurrentOne()
    {
        var src = TempDir();
        Write(src, "a.txt", "x");
        var job = FolderJob(src, TempDir());
        job.Mode = BackupMode.Full;
        job.Retention = new RetentionPolicy { KeepLastSets = 1, KeepDays = 0 };
        await RunAsync(job);
        var firstSet = Archives(job).Single();
        // Archive names carry seconds; a set started in the same second would sort as a tie.
        await Task.Delay(1100);
        var run = await RunAsync(job);
        Assert.Equal([run.ArchiveName], Archives(job).Select(Path.GetFileName));
        Assert.False(File.Exists(firstSet));
    }

    [Fact]
    public void RetentionSelectsWholeChainsByCountAndAge()
    {
        var now = new DateTime(2026, 6, 30, 12, 0, 0);
        RemoteFile F(int daysAgo, bool full, int seq, string chain) => new(BackupFileInfo.Build(now.AddDays(-daysAgo), full, seq, chain), 1, null);
        var chains = Retention.GroupChains([F(40, true, 0, "aaaaaaaa"), F(39, false, 1, "aaaaaaaa"), F(20, true, 0, "bbbbbbbb"),
            F(5, true, 0, "cccccccc"), F(1, false, 0, "dddddddd"), new RemoteFile("notes.txt", 1, null)]);
        Assert.Equal(["dddddddd", "cccccccc", "bbbbbbbb", "aaaaaaaa"], chains.Select(c => c.ChainId));
        Assert.Equal(2, chains[^1].Files.Count);

        // Keep one complete set; dddddddd has no full file, so it neither counts nor is protected.
        var policy = new RetentionPolicy { KeepLastSets = 1, KeepDays = 0 };
        Assert.Equal(["dddddddd", "bbbbbbbb", "aaaaaaaa"], Retention.SelectForDeletion(chains, policy, "cccccccc", now).Select(c => c.ChainId));
        // The current chain counts toward the kept sets and is never deleted.
        Assert.Equal(["bbbbbbbb", "aaaaaaaa"], Retention.SelectForDeletion(chains, policy, "dddddddd", now).Select(c => c.ChainId));
        // Sets younger than KeepDays are kept whatever their count.
        Assert.Equal(["aaaaaaaa"], Retention.SelectForDeletion(chains, new RetentionPolicy { KeepLastSets = 1, KeepDays = 30 }, "dddddddd", now).Select(c => c.ChainId));
    }

    [Fact]
    public void ArchiveNamesParseIntoChainsAndRestorePointsFlagGaps()
    {
        var t = new DateTime(2026, 1, 2, 3, 4, 5);
        var name = BackupFileInfo.Build(t, false, 12345, "0a1b2c3d");
        Assert.Equal("20260102-030405_I12345_0a1b2c3d.xvb", name);
        Assert.Equal(new BackupFileInfo(name, t, false, 12345, "0a1b2c3d"), BackupFileInfo.TryParse(name));
        Assert.Null(BackupFileInfo.TryParse("20260102-030405_F0001_0a1b2c3d.xvb.partial"));
        Assert.Null(BackupFileInfo.TryParse("20261302-030405_F0001_0a1b2c3d.xvb"));

        var points = RestoreEngine.BuildRestorePoints(new[] { 0, 1, 3 }.Select(seq =>
            new RemoteFile(BackupFileInfo.Build(t.AddHours(seq), seq == 0, seq, "0a1b2c3d"), 10, null)));
        Assert.Equal([(3, false, 3), (1, true, 2), (0, true, 1)], points.Select(p => (p.Info.Sequence, p.Complete, p.Chain.Count)));
    }

    [Fact]
    public async Task RestoreRefusesAnEntryThatWouldLandOutsideTheTarget()
    {
        var archive = Path.Combine(TempDir(), "evil.xvb");
        using (var file = File.Create(archive))
        using (var enc = new EncryptingStream(file, Password, false, 1000, 4096))
        using (var zip = new ZipArchive(enc, ZipArchiveMode.Create, true))
        using (var w = new StreamWriter(zip.CreateEntry("../escaped.txt").Open()))
            w.Write("x");
        var target = Path.Combine(TempDir(), "target");
        await Assert.ThrowsAsync<InvalidDataException>(() => RestoreEngine.RestoreAsync([archive], new RestoreOptions { TargetFolder = target, Password = Password }, null, default));
        Assert.False(File.Exists(Path.Combine(target, "..", "escaped.txt")));
    }

    [Fact]
    public async Task RestoreFilterMatchesTheDocumentedGlobs()
    {
        var (docs, photos) = (TempDir(), TempDir());
        Write(docs, "a.txt", "a");
        Write(docs, "sub/b.docx", "b");
        Write(photos, "c.DOCX", "c");
        Write(photos, "d.txt", "d");
        var job = FolderJob(docs, TempDir());
        job.Sources.Add(new SourceDefinition { Type = SourceType.FileSystem, Name = "Photos", Path = photos });
        await RunAsync(job);

        async Task<string[]> Restore(string filter)
        {
            var target = TempDir();
            await RestoreEngine.RestoreAsync(Archives(job), new RestoreOptions { TargetFolder = target, Password = Password, Filter = filter }, null, default);
            return Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(target, f).Replace('\\', '/')).Order().ToArray();
        }
        Assert.Equal(["Docs/sub/b.docx", "Photos/c.DOCX"], await Restore("*.docx"));
        Assert.Equal(["Photos/c.DOCX", "Photos/d.txt"], await Restore("Photos/*"));
        Assert.Equal(4, (await Restore("")).Length);
    }
}
