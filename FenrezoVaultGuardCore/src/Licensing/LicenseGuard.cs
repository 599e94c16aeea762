/*
 * Defines the editions and the rules that separate Free from Pro. EditionPolicy holds no state:
 * its predicates classify source, destination and schedule types, and GetViolations collects
 * readable reasons a job exceeds Free. WithoutProExtras returns a copy of a job with Pro-only
 * options switched off, and Comparison builds a feature table from the same limit constants.
 * Callers pass in the active Edition; nothing here works it out.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Storage;

namespace Fenrezo.VaultGuard.Core.Licensing;

public enum Edition { Free, Pro }

/// <summary>Where a Pro license is bound to.</summary>
public enum LicenseScope
{
    /// <summary>Computer-wide LicenseManager state (service / CLI). The historical, default behavior.</summary>
    Machine,

    /// <summary>
    /// Per-user LicenseManager state under %APPDATA% (GUI). Used where the interactive user has no rights
    /// on HKLM (a installation done as administrator): paid Pro users otherwise end up with a key that is
    /// stored nowhere. The running engine is not consulted—it is machine-wide by design.
    /// </summary>
    User
}

/// <summary>Pro feature gates and activation (offline license keys). Without a valid key the Free edition is active.</summary>
public static class EditionPolicy
{
    /// <summary>
    /// Enforced by a job's position in config.Jobs rather than by a total, so only the first three
    /// jobs of the list count as Free.
    /// </summary>
    public const int FreeMaxJobs = 3;

    public const int FreeMaxDestinationsPerJob = 1;
    public const int FreeMaxSchedulesPerJob = 1;

    /// <summary>
    /// Every source type except FileSystem is Pro, including any type added later.
    /// </summary>
    public static bool IsProSource(SourceType t) => t != SourceType.FileSystem;

    /// <summary>
    /// Local disks and network shares stay Free; only S3-compatible and SFTP destinations need Pro.
    /// </summary>
    public static bool IsProDestination(DestinationType t) => t is DestinationType.S3Compatible or DestinationType.Sftp;

    /// <summary>
    /// Interval, Daily and Weekly stay Free.
    /// </summary>
    public static bool IsProSchedule(ScheduleType t) => t is ScheduleType.Monthly or ScheduleType.Once or ScheduleType.Cron;

    public static string Describe(SourceType t) => t switch
    {
        SourceType.FileSystem => "files and folders",
        SourceType.SqlServer => "SQL Server database",
        SourceType.MySql => "MySQL / MariaDB database",
        SourceType.PostgreSql => "PostgreSQL database",
        SourceType.MongoDb => "MongoDB database",
        SourceType.Command => "command / application export",
        _ => t.ToString()
    };

    /// <summary>
    /// Any destination type not listed, including local disks, is described as a local or USB disk.
    /// </summary>
    public static string Describe(DestinationType t) => t switch
    {
        DestinationType.S3Compatible => "cloud storage (S3 / Backblaze B2)",
        DestinationType.Sftp => "SFTP server",
        DestinationType.NetworkShare => "NAS / network share",
        _ => "local or USB disk"
    };

    /// <summary>Reasons why the job (as defined, not usable as Free) needs Pro.</summary>
    public static List<string> GetViolations(BackupJob job, AppConfig? config, Edition edition)
    {
        var v = new List<string>();
        // Pro returns an empty list, which callers read as no violations.
        if (edition == Edition.Pro) return v;
        foreach (var s in job.Sources.Where(s => IsProSource(s.Type)))
            v.Add($"Source '{s.Name}' is a {Describe(s.Type)}.");
        // Disabled destinations and schedules are skipped for both the type and the count checks,
        // so disabling extras can bring a job within Free.
        var destinations = job.Destinations.Where(d => d.Enabled).ToList();
        foreach (var d in destinations.Where(d => IsProDestination(d.Type)))
            v.Add($"Destination '{d.Name}' is {Describe(d.Type)}.");
        // Example: two enabled local destinations produce one count message and no type message.
        if (destinations.Count > FreeMaxDestinationsPerJob)
            v.Add($"The job stores backups on {destinations.Count} destinations (Free: {FreeMaxDestinationsPerJob}).");
        var schedules = job.Schedules.Where(s => s.Enabled).ToList();
        foreach (var s in schedules.Where(s => IsProSchedule(s.Type)))
            v.Add($"Schedule '{s.Summary}' is a {s.Type.ToString().ToLowerInvariant()} schedule.");
        if (schedules.Count > FreeMaxSchedulesPerJob)
            v.Add($"The job has {schedules.Count} schedules (Free: {FreeMaxSchedulesPerJob}).");
        if (config != null)
        {
            // A job missing from the list gets -1, which is below the limit, so it adds no
            // message. Index 3 reports "job #4".
            var index = config.Jobs.FindIndex(j => j.Id == job.Id);
            if (index >= FreeMaxJobs)
                v.Add($"The Free edition runs the first {FreeMaxJobs} jobs of the list; this is job #{index + 1}.");
        }
        return v;
    }

    public static (BackupJob Job, List<string> Summary) WithoutProExtras(BackupJob job)
    {
        // Works on a deep copy so the caller's job stays unchanged. The summary names each removed
        // feature once.
        var j = JsonOptions.DeepClone(job);
        var summary = new List<string>();
        if (j.RansomwareGuard.Enabled)
        {
            j.RansomwareGuard.Enabled = false;
            summary.Add("ransomware detection");
        }
        if (!string.IsNullOrWhiteSpace(j.PreCommand) || !string.IsNullOrWhiteSpace(j.PostCommand))
        {
            j.PreCommand = j.PostCommand = "";
            summary.Add("pre/post-backup commands");
        }
        foreach (var d in j.Destinations.Where(d => d.OfflineWhenIdle))
        {
            d.OfflineWhenIdle = false;
            // Several offline destinations still add the "offline disk" entry only once.
            if (!summary.Contains("offline disk")) summary.Add("offline disk");
        }
        return (j, summary);
    }

    /// <summary>Feature comparison Free → Pro: (feature, Free, Pro).</summary>
    public static IReadOnlyList<(string Feature, string Free, string Pro)> Comparison { get; } =
    [
        ("Backup jobs", $"{FreeMaxJobs}", "Unlimited"),
        ("Files and folders (incl. open files via Volume Shadow Copy)", "✔", "✔"),
        ("AES-256 encryption, incremental backups, retention", "✔", "✔"),
        ("Restore, point-in-time restore, integrity check", "✔", "✔"),
        ("Local / USB disk and NAS destinations", $"{FreeMaxDestinationsPerJob} per job", "Unlimited per job"),
        ("Backup folders locked to SYSTEM + Administrators", "✔", "✔"),
        ("Schedules: interval, daily, weekly", $"{FreeMaxSchedulesPerJob} per job", "Unlimited per job"),
        ("Schedules: monthly, one-time, cron", "—", "✔"),
        ("Databases: SQL Server, MySQL/MariaDB, PostgreSQL, MongoDB", "—", "✔"),
        ("Command / application export sources", "—", "✔"),
        ("Cloud: Backblaze B2, Wasabi, AWS S3, Cloudflare R2, MinIO", "—", "✔"),
        ("Immutable cloud copies (S3 Object Lock)", "—", "✔"),
        ("SFTP destinations", "—", "✔"),
        ("Ransomware detection + automatic backup freeze", "—", "✔"),
        ("USB disk kept offline between backups", "—", "✔"),
        ("E-mail notifications", "—", "✔"),
        ("Pre/post-backup commands", "—", "✔"),
        ("Parallel jobs", "1 at a time", "Configurable")
    ];
}
