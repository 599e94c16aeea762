/*
 * Builds the jobs and folders the tests run: a job with one folder source and one local folder
 * destination, as a user would configure it, inside a configuration that lists it first.
 */
using Fenrezo.VaultGuard.Core.Engine;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Util;

namespace VaultGuard.Tests;

internal static class TestJobs
{
    public const string Password = "correct horse";

    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vg-test-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A job backing up <paramref name="source"/> into the folder <paramref name="dest"/>.</summary>
    public static BackupJob FolderJob(string source, string dest) => new()
    {
        Name = "Docs",
        UseVss = false,
        ProtectedPassword = SecretProtector.Protect(Password),
        Sources = [new SourceDefinition { Type = SourceType.FileSystem, Name = "Docs", Path = source }],
        Destinations = [new DestinationDefinition { Type = DestinationType.LocalFolder, Name = "Disk", Path = dest, HardenAcl = false }],
    };

    public static AppConfig Config(params BackupJob[] jobs) => new() { Jobs = [.. jobs] };

    public static Task<RunRecord> RunAsync(BackupJob job, AppConfig? config = null) =>
        new BackupEngine(config ?? Config(job)).RunAsync(job, "Manual", null, CancellationToken.None);

    /// <summary>The archives the job stored at its local destination, oldest first.</summary>
    public static string[] Archives(BackupJob job) =>
        Directory.GetFiles(Path.Combine(job.Destinations[0].Path, job.GetStorageFolder()), "*.xvb").Order().ToArray();

    public static void Write(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }
}
