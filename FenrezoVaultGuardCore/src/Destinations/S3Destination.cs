/*
 * Stores backups as objects in an S3-compatible bucket. Opening builds a client for either a
 * custom endpoint or an AWS region, then probes the bucket with a one-key listing. As a result,
 * bad credentials or a missing bucket fail at open. Every object key comes from Key, which joins
 * the configured path prefix, the folder and the file name. Uploads use TransferUtility, then a
 * metadata read confirms the size, and retention is set when object lock is configured. Closing
 * disposes the client, so later calls throw until the destination is reopened.
 */
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Util;

namespace Fenrezo.VaultGuard.Core.Destinations;

public sealed class S3Destination : BackupDestination
{
    public S3Destination(DestinationDefinition d) : base(d) { }

    private AmazonS3Client? _client;
    private AmazonS3Client Client => _client ?? throw new InvalidOperationException("Destination not opened.");

    protected override async Task OpenCoreAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Definition.Bucket)) throw new InvalidOperationException("Bucket name is required.");

        // Path-style addressing keeps the bucket name in the URL path rather than the host name.
        // Checksums are computed and validated only when an operation requires them.
        var cfg = new AmazonS3Config { ForcePathStyle = true, RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED, ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED, Timeout = TimeSpan.FromMinutes(10), MaxErrorRetry = 5 };
        if (!string.IsNullOrWhiteSpace(Definition.Endpoint))
        {
            var ep = Definition.Endpoint.Trim();
            if (!ep.StartsWith("http", StringComparison.OrdinalIgnoreCase)) ep = "https://" + ep;
            cfg.ServiceURL = ep;
            if (!string.IsNullOrWhiteSpace(Definition.Region)) cfg.AuthenticationRegion = Definition.Region.Trim();
        }
        else
        {
            // With no endpoint and no region, the client targets us-east-1.
            cfg.RegionEndpoint = RegionEndpoint.GetBySystemName(string.IsNullOrWhiteSpace(Definition.Region) ? "us-east-1" : Definition.Region.Trim());
        }
        _client = new AmazonS3Client(new BasicAWSCredentials(Definition.AccessKey, SecretProtector.Unprotect(Definition.ProtectedSecretKey)), cfg);

        // Probe access (bucket exists / credentials valid) before we depend on it.
        await Client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = Definition.Bucket, MaxKeys = 1, Prefix = Key("", "") }, ct);
    }

    /// <summary>
    /// Joins the non-empty parts with '/', after turning backslashes into slashes and trimming
    /// slashes. For example, path backups, folder srv1 and file a.xvb give backups/srv1/a.xvb. With
    /// an empty file name the result is backups/srv1/, so a prefix search matches only that folder.
    /// With all parts empty the result is the empty string, which covers the whole bucket.
    /// </summary>
    private string Key(string folder, string file)
    {
        var parts = new[] { Definition.Path ?? "", folder, file }.Select(p => p.Replace('\\', '/').Trim('/')).Where(p => p.Length > 0);
        var key = string.Join('/', parts);
        return file.Length == 0 && key.Length > 0 ? key + "/" : key;
    }

    public override async Task UploadAsync(string localFile, string folder, string fileName, IProgress<double>? progress, CancellationToken ct)
    {
        var key = Key(folder, fileName);
        var tu = new TransferUtility(Client);
        var req = new TransferUtilityUploadRequest
        {
            BucketName = Definition.Bucket,
            Key = key,
            FilePath = localFile,
            PartSize = 64L * 1024 * 1024,
            ContentType = "application/octet-stream",
        };
        // PercentDone runs from 0 to 100 and is scaled to 0 to 1, the same range the file-system
        // upload reports.
        req.UploadProgressEvent += (_, e) => progress?.Report(e.PercentDone / 100.0);
        await tu.UploadAsync(req, ct);

        // Verify the object exists with the expected size before declaring success.
        var head = await Client.GetObjectMetadataAsync(Definition.Bucket, key, ct);
        var expected = new FileInfo(localFile).Length;
        if (head.ContentLength != expected)
            throw new IOException($"Verification failed: remote size {head.ContentLength} != {expected}.");

        // Object Lock (immutability), only when configured.
        if (Definition.ObjectLockDays > 0)
        {
            // Any mode other than Compliance is applied as Governance.
            var mode = Definition.ObjectLockMode == Models.ObjectLockMode.Compliance ? ObjectLockRetentionMode.Compliance : ObjectLockRetentionMode.Governance;
            // Retention counts from upload time. For example, ObjectLockDays of 30 retains the
            // object until 30 days after now, in UTC.
            var until = DateTime.UtcNow.AddDays(Definition.ObjectLockDays);
            await Client.PutObjectRetentionAsync(new PutObjectRetentionRequest { BucketName = Definition.Bucket, Key = key, Retention = new ObjectLockRetention { Mode = mode, RetainUntilDate = until } }, ct);
            Log?.Invoke($"Object Lock applied: immutable until {until.ToLocalTime():yyyy-MM-dd}.");
        }
    }

    public override async Task DownloadAsync(string folder, string fileName, string localFile, CancellationToken ct)
    {
        using var resp = await Client.GetObjectAsync(Definition.Bucket, Key(folder, fileName), ct);
        await resp.WriteResponseStreamToFileAsync(localFile, false, ct);
    }

    public override async Task DeleteAsync(string folder, string fileName, CancellationToken ct)
    {
        await Client.DeleteObjectAsync(Definition.Bucket, Key(folder, fileName), ct);
    }

    public override async Task<IReadOnlyList<RemoteFile>> ListAsync(string folder, CancellationToken ct)
    {
        var prefix = Key(folder, "");
        var result = new List<RemoteFile>();
        var req = new ListObjectsV2Request { BucketName = Definition.Bucket, Prefix = prefix };
        while (true)
        {
            var resp = await Client.ListObjectsV2Async(req, ct);
            foreach (var o in resp.S3Objects ?? new List<S3Object>())
            {
                // Strips the folder prefix. A remaining slash means the object lies in a
                // subfolder, so only direct files are kept.
                var rel = o.Key[prefix.Length..];
                if (rel.Contains('/')) continue;
                if (!rel.EndsWith(".xvb", StringComparison.OrdinalIgnoreCase)) continue;
                result.Add(new RemoteFile(rel, o.Size ?? 0, o.LastModified?.ToUniversalTime()));
            }
            // Follows continuation tokens until a response is no longer truncated, so folders with
            // more keys than one page holds are listed completely.
            if (resp.IsTruncated != true) break;
            req.ContinuationToken = resp.NextContinuationToken;
        }
        return result;
    }

    public override async Task<IReadOnlyList<string>> ListFoldersAsync(CancellationToken ct)
    {
        var prefix = Key("", "");
        var req = new ListObjectsV2Request { BucketName = Definition.Bucket, Prefix = prefix, Delimiter = "/" };
        var resp = await Client.ListObjectsV2Async(req, ct);
        // With the '/' delimiter, CommonPrefixes holds one entry per direct subfolder. For
        // example, backups/srv1/ becomes srv1, and internal _vaultguard folders are dropped.
        return (resp.CommonPrefixes ?? new List<string>()).Select(p => p.Substring(prefix.Length).TrimEnd('/')).Where(n => n.Length > 0 && !n.StartsWith("_vaultguard")).ToList();
    }

    protected override Task CloseCoreAsync()
    {
        // Resetting _client to null makes any later call through Client throw until the
        // destination is opened again.
        _client?.Dispose();
        _client = null;
        return Task.CompletedTask;
    }
}
