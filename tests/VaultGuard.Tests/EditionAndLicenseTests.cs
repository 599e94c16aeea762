/*
 * The Free edition as this machine runs it (no licence key exists here): the engine refuses Pro
 * jobs and jobs past the third, turns the Pro extras off for a Free run, and the licence manager
 * refuses malformed and wrongly signed keys.
 */
using System.Security.Cryptography;
using Fenrezo.VaultGuard.Core.Licensing;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;
using Xunit;
using static VaultGuard.Tests.TestJobs;

namespace VaultGuard.Tests;

public class EditionAndLicenseTests
{
    [Fact]
    public async Task FreeEditionRefusesProJobsAndJobsPastTheThird()
    {
        // Four jobs are made so that jobs[3] is the fourth in the configuration; the Free edition
        // is expected to refuse it by its position, while jobs[2], the third, still runs to
        // success.
        var jobs = Enumerable.Range(0, 4).Select(_ => FolderJob(TempDir(), TempDir())).ToArray();
        // The cloud destination gives the first job two destinations, so this one run breaks two
        // Free limits at once, and the failure message must name both of them.
        jobs[0].Destinations.Add(new DestinationDefinition { Type = DestinationType.S3Compatible, Name = "Cloud", Bucket = "b" });
        var config = Config(jobs);

        var pro = await RunAsync(jobs[0], config);
        Assert.Equal(RunStatus.Failed, pro.Status);
        Assert.Contains("Destination 'Cloud' is cloud storage", pro.Message);
        Assert.Contains("2 destinations (Free: 1)", pro.Message);
        // The refusal is recorded in the job's stored state as well as in the returned run.
        Assert.Equal(RunStatus.Failed, StateStore.Load(jobs[0].Id).LastStatus);

        var fourth = await RunAsync(jobs[3], config);
        Assert.Equal(RunStatus.Failed, fourth.Status);
        Assert.Contains("this is job #4", fourth.Message);
        // A refused run must not write anything at its destination, not even the job's storage
        // folder.
        Assert.False(Directory.Exists(Path.Combine(jobs[3].Destinations[0].Path, jobs[3].GetStorageFolder())));
        Assert.Equal(RunStatus.Success, (await RunAsync(jobs[2], config)).Status);
    }

    [Fact]
    public async Task FreeRunTurnsTheProExtrasOffAndLogsIt()
    {
        var src = TempDir();
        Write(src, "a.txt", "x");
        var job = FolderJob(src, TempDir());
        var marker = Path.Combine(src, "pre-command-ran");
        // The pre-command would create a marker file in the source folder, so the marker's absence
        // after a successful run shows that the command was skipped.
        job.PreCommand = "touch " + marker;
        var run = await RunAsync(job);
        Assert.Equal(RunStatus.Success, run.Status);
        Assert.False(File.Exists(marker));
        Assert.Contains(run.Log, l => l.Contains("Free edition: ransomware detection, pre/post-backup commands turned off"));
        Assert.True(job.RansomwareGuard.Enabled, "the configured job itself stays unchanged");
    }

    [Fact]
    public void FreshMachineIsFreeAndRefusesBadKeysWithoutWritingALicence()
    {
        // Deactivating first removes any licence file an earlier test left behind, so the machine
        // starts from the Free edition.
        LicenseManager.Deactivate();
        Assert.Equal((Edition.Free, "Free edition"), (LicenseManager.Current.Edition, LicenseManager.Current.Message));
        // The machine id is four groups of four uppercase letters or digits joined by hyphens.
        Assert.Matches("^[0-9A-Z]{4}(-[0-9A-Z]{4}){3}$", LicenseManager.MachineId);

        Assert.Contains("must start with VG1-", Assert.Throws<LicenseException>(() => LicenseManager.Activate("not a key")).Message);
        Assert.Contains("incomplete", Assert.Throws<LicenseException>(() => LicenseManager.Activate("VG1-abc")).Message);
        // A freshly generated P-256 key yields a key in a valid format whose signature cannot
        // verify.
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var wronglySigned = LicenseCodec.Encode(new LicenseData { Id = "x", Customer = "Someone", Issued = new DateOnly(2026, 1, 1) }, foreign);
        Assert.Contains("signature check failed", Assert.Throws<LicenseException>(() => LicenseManager.Activate(wronglySigned)).Message);
        // None of the refused activations may leave a licence file behind.
        Assert.False(File.Exists(AppPaths.LicenseFile));

        // A stored key that does not verify leaves the machine Free; removing it clears the reason.
        AtomicFile.WriteAllText(AppPaths.LicenseFile, wronglySigned);
        // The file is written directly, not through Activate, and Current must still report the
        // stored key's verification failure.
        Assert.Equal(Edition.Free, LicenseManager.Current.Edition);
        Assert.Contains("signature check failed", LicenseManager.Current.Message);
        LicenseManager.Deactivate();
        Assert.False(File.Exists(AppPaths.LicenseFile));
        Assert.Equal("Free edition", LicenseManager.Current.Message);
    }
}
