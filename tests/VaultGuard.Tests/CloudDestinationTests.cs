/*
 * S3 and SFTP destinations against real loopback servers: moto_server (tests/servers/moto.sh) and
 * Debian's sshd (tests/servers/sshd.sh). The destinations are Pro features, so they are driven
 * directly; the archive for the restore test comes from a Free job run to a local folder.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Fenrezo.VaultGuard.Core.Destinations;
using Fenrezo.VaultGuard.Core.Engine;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Util;
using Xunit;

namespace VaultGuard.Tests;

public sealed class CloudDestinationTests : IDisposable
{
    // Set up by tests/servers/moto.sh and tests/servers/sshd.sh.
    const string S3Endpoint = "http://127.0.0.1:5000";
    const string SftpHost = "127.0.0.1", SftpUser = "vgsftp", SftpPassword = "vgsftp-pw";
    const string SftpKey = "/tmp/vg-sshd/id_ed25519", SftpHome = "/tmp/vg-sshd/home";
    const int SftpPort = 2222;

    readonly string _tmp = Path.Combine(Path.GetTempPath(), "vg-cloud-" + Guid.NewGuid().ToString("N"));
    readonly string _remote = "vgtest-" + Guid.NewGuid().ToString("N")[..8];
    readonly CancellationToken _ct = CancellationToken.None;
    readonly AmazonS3Client _s3 = new(new BasicAWSCredentials("test", "test"),
        new AmazonS3Config { ServiceURL = S3Endpoint, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });

    public CloudDestinationTests() => Directory.CreateDirectory(_tmp);

    public void Dispose()
    {
        _s3.Dispose();
        try { Directory.Delete(_tmp, true); } catch { }
        // Files written over SFTP belong to the test user; removable when the tests run as root (CI).
        try { Directory.Delete(Path.Combine(SftpHome, _remote), true); } catch { }
    }

    async Task<string> NewBucket(bool objectLock = false)
    {
        var name = "vg-" + Guid.NewGuid().ToString("N");
        await _s3.PutBucketAsync(new PutBucketRequest { BucketName = name, ObjectLockEnabledForBucket = objectLock }, _ct);
        return name;
    }

    static DestinationDefinition S3(string bucket, int lockDays = 0) => new()
    {
        Type = DestinationType.S3Compatible, Endpoint = S3Endpoint, Bucket = bucket, Path = "vg", AccessKey = "test",
        ProtectedSecretKey = SecretProtector.Protect("test"), ObjectLockDays = lockDays, ObjectLockMode = Fenrezo.VaultGuard.Core.Models.ObjectLockMode.Governance
    };

    DestinationDefinition Sftp(string? password = SftpPassword, string key = "", string fingerprint = "", int port = SftpPort) => new()
    {
        Type = DestinationType.Sftp, Host = SftpHost, Port = port, Username = SftpUser, ProtectedPassword = SecretProtector.Protect(password ?? ""),
        PrivateKeyPath = key, HostKeyFingerprint = fingerprint, Path = _remote + "/base"
    };

    string LocalFile(string name, string text)
    {
        var p = Path.Combine(_tmp, name);
        File.WriteAllText(p, text);
        return p;
    }

    [Fact]
    public async Task S3_RoundTrip_PagedListing_FoldersAndMissingBucket()
    {
        await using (var missing = new S3Destination(S3("vg-no-such-bucket")))
            await Assert.ThrowsAsync<NoSuchBucketException>(() => missing.OpenAsync(_ct));

        var bucket = await NewBucket();
        await using var d = new S3Destination(S3(bucket));
        Assert.StartsWith("Connection OK", await d.TestAsync(_ct));
        // One more object than moto's 1000-key page, so listing must follow the continuation token.
        await Parallel.ForAsync(0, 1001, new ParallelOptions { MaxDegreeOfParallelism = 16 }, async (i, ct) =>
            await _s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = $"vg/srv1/o{i:D4}.xvb", ContentBody = "x" }, ct));
        foreach (var key in new[] { "vg/srv1/left.xvb.partial", "vg/srv1/sub/deep.xvb", "vg/_vaultguard_test/t.xvb" })
            await _s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = "x" }, _ct);

        await d.OpenAsync(_ct);
        await d.UploadAsync(LocalFile("a.xvb", "archive bytes"), "srv1", "a.xvb", null, _ct);
        var list = await d.ListAsync("srv1", _ct);
        Assert.Equal(1002, list.Count);
        Assert.Equal(13, list.Single(f => f.Name == "a.xvb").Size);
        Assert.Empty(await d.ListAsync("nothing-here", _ct));
        Assert.Equal(["srv1"], await d.ListFoldersAsync(_ct));

        await d.DownloadAsync("srv1", "a.xvb", Path.Combine(_tmp, "back"), _ct);
        Assert.Equal("archive bytes", File.ReadAllText(Path.Combine(_tmp, "back")));
        await d.DeleteAsync("srv1", "a.xvb", _ct);
        Assert.DoesNotContain(await d.ListAsync("srv1", _ct), f => f.Name == "a.xvb");
    }

    [Fact]
    public async Task S3_ObjectLock_AppliesRetention()
    {
        var bucket = await NewBucket(objectLock: true);
        await using var d = new S3Destination(S3(bucket, lockDays: 3));
        await d.OpenAsync(_ct);
        await d.UploadAsync(LocalFile("l.xvb", "locked"), "srv1", "l.xvb", null, _ct);
        // moto 5.2 answers GetObjectRetention with the object body, so the lock is read from the
        // object's headers; deleting the locked version must then be refused.
        var head = await _s3.GetObjectMetadataAsync(bucket, "vg/srv1/l.xvb", _ct);
        Assert.Equal(Amazon.S3.ObjectLockMode.Governance, head.ObjectLockMode);
        Assert.InRange(head.ObjectLockRetainUntilDate!.Value.ToUniversalTime(), DateTime.UtcNow.AddDays(2.9), DateTime.UtcNow.AddDays(3.1));
        await Assert.ThrowsAsync<AmazonS3Exception>(() => _s3.DeleteObjectAsync(new DeleteObjectRequest { BucketName = bucket, Key = "vg/srv1/l.xvb", VersionId = head.VersionId }, _ct));
    }

    [Fact]
    public async Task Sftp_PasswordAndKey_Rules_PinnedHostKey_AndErrors()
    {
        // The connection test passes with a password and shows the host key to pin.
        var msg = await new SftpDestination(Sftp()).TestAsync(_ct);
        Assert.StartsWith("Connection OK", msg);
        var fingerprint = msg[msg.IndexOf("SHA256:", StringComparison.Ordinal)..].Trim();

        // Key-only login with the pinned host key; the base folder is created on open.
        await using (var d = new SftpDestination(Sftp(password: null, key: SftpKey, fingerprint: fingerprint)))
        {
            await d.OpenAsync(_ct);
            await d.UploadAsync(LocalFile("a1", "first"), "srv1", "a.xvb", null, _ct);
            await d.UploadAsync(LocalFile("a2", "second!"), "srv1", "a.xvb", null, _ct); // replaces the existing file
            await d.UploadAsync(LocalFile("p", "x"), "srv1", "b.xvb.partial", null, _ct);
            await d.UploadAsync(LocalFile("t", "x"), "srv1", "c.txt", null, _ct);
            var listed = Assert.Single(await d.ListAsync("srv1", _ct));
            Assert.Equal(("a.xvb", 7L), (listed.Name, listed.Size));
            Assert.Empty(await d.ListAsync("nothing-here", _ct));
            // TestAsync left an empty _vaultguard_test folder in the same base, which stays hidden.
            Assert.Equal(["srv1"], await d.ListFoldersAsync(_ct));
            await d.DownloadAsync("srv1", "a.xvb", Path.Combine(_tmp, "back"), _ct);
            Assert.Equal("second!", File.ReadAllText(Path.Combine(_tmp, "back")));
            await d.DeleteAsync("srv1", "a.xvb", _ct);
            await d.DeleteAsync("srv1", "a.xvb", _ct);
            Assert.Empty(await d.ListAsync("srv1", _ct));
        }

        await using (var wrongKey = new SftpDestination(Sftp(fingerprint: "SHA256:AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")))
            Assert.Contains("does not match the pinned fingerprint", (await Assert.ThrowsAsync<InvalidOperationException>(() => wrongKey.OpenAsync(_ct))).Message);
        var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new SftpDestination(Sftp(password: "wrong")).TestAsync(_ct));
        Assert.Contains($"login as '{SftpUser}'", refused.Message);
        // A server that is not listening is skipped by a run, not failed.
        await Assert.ThrowsAsync<DestinationUnavailableException>(() => new SftpDestination(Sftp(port: 1)).OpenAsync(_ct));
    }

    [Fact]
    public async Task EngineArchive_RestoresFromS3AndSftp()
    {
        var src = Directory.CreateDirectory(Path.Combine(_tmp, "src")).FullName;
        File.WriteAllText(Path.Combine(src, "doc.txt"), "precious data");
        var job = new BackupJob
        {
            Name = "cloud", UseVss = false, ProtectedPassword = SecretProtector.Protect("pw"),
            Sources = [new SourceDefinition { Type = SourceType.FileSystem, Name = "src", Path = src }],
            Destinations = [new DestinationDefinition { Type = DestinationType.LocalFolder, Path = Path.Combine(_tmp, "dest"), HardenAcl = false }]
        };
        var config = new AppConfig { Settings = { StagingFolder = Path.Combine(_tmp, "staging") }, Jobs = [job] };
        await new BackupEngine(config).RunAsync(job, "Manual", null, _ct);
        var archive = Assert.Single(Directory.GetFiles(Path.Combine(_tmp, "dest", job.GetStorageFolder()), "*.xvb"));

        var targets = new BackupDestination[] { new S3Destination(S3(await NewBucket())), new SftpDestination(Sftp()) };
        foreach (var d in targets)
        {
            await using var _ = d;
            await d.OpenAsync(_ct);
            await d.UploadAsync(archive, job.GetStorageFolder(), Path.GetFileName(archive), null, _ct);
            var point = Assert.Single(RestoreEngine.BuildRestorePoints(await d.ListAsync(job.GetStorageFolder(), _ct)));
            Assert.True(point.Complete);
            var work = Path.Combine(_tmp, d.Definition.Type.ToString());
            var files = await RestoreEngine.DownloadChainAsync(d, job.GetStorageFolder(), point, Path.Combine(work, "dl"), null, _ct);
            await RestoreEngine.RestoreAsync(files, new RestoreOptions { TargetFolder = Path.Combine(work, "out"), Password = "pw" }, null, _ct);
            var restored = Assert.Single(Directory.GetFiles(Path.Combine(work, "out"), "doc.txt", SearchOption.AllDirectories));
            Assert.Equal("precious data", File.ReadAllText(restored));
        }
    }
}
