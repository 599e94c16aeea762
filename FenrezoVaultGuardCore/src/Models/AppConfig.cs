/*
 * Root configuration serialized with System.Text.Json: global settings plus the list of jobs, each
 * job holding its sources, destinations, schedules, retention and ransomware-guard settings.
 * Defaults come from property initializers, so a new object, or one read from JSON that omits a
 * property, starts with these values. Properties marked JsonIgnore are display text computed from
 * the other fields and are never stored.
 */
using System.Text.Json.Serialization;

namespace Fenrezo.VaultGuard.Core.Models;

public class AppConfig
{
    public int Version { get; set; } = 1;
    public GlobalSettings Settings { get; set; } = new();
    public List<BackupJob> Jobs { get; set; } = new();
}

public class GlobalSettings
{
    public string StagingFolder { get; set; } = "";
    public int MaxConcurrentJobs { get; set; } = 2;
    public int HistoryDays { get; set; } = 180;
    public EmailSettings Email { get; set; } = new();
}

public class EmailSettings
{
    public bool Enabled { get; set; }
    public bool NotifyOnSuccess { get; set; }
    public bool NotifyOnWarning { get; set; } = true;
    public bool NotifyOnFailure { get; set; } = true;
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; } = 587;
    public bool UseSsl { get; set; } = true;
    public string Username { get; set; } = "";
    /// <summary>DPAPI protected password (LocalMachine scope).</summary>
    public string ProtectedPassword { get; set; } = "";
    public string From { get; set; } = "";
    public string To { get; set; } = "";
}

public class BackupJob
{
    /// <summary>
    /// A fresh GUID on construction, replaced by the stored value when a job is deserialized. The
    /// derived storage folder takes its suffix from it.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New backup job";
    public string Description { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public DateTime ModifiedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Folder name used under every destination. Leave empty to derive it from the name
    /// and the job id.</summary>
    public string StorageFolder { get; set; } = "";

    public List<SourceDefinition> Sources { get; set; } = new();
    public List<DestinationDefinition> Destinations { get; set; } = new();
    public List<ScheduleDefinition> Schedules { get; set; } = new();

    public BackupMode Mode { get; set; } = BackupMode.Incremental;
    /// <summary>Full backup every N successful incremental runs.</summary>
    public int FullBackupEvery { get; set; } = 7;

    public ArchiveCompression Compression { get; set; }
    public bool UseVss { get; set; } = true;
    /// <summary>DPAPI-protected archive password; empty = unencrypted archives.</summary>
    public string ProtectedPassword { get; set; } = "";

    public RetentionPolicy Retention { get; set; } = new();
    public RansomwareGuardSettings RansomwareGuard { get; set; } = new();

    public string PreCommand { get; set; } = "";
    public bool StopOnPreCommandFailure { get; set; } = true;
    public string PostCommand { get; set; } = "";

    /// <summary>
    /// When StorageFolder is empty, the folder is the sanitized Name (limit 60), an underscore and
    /// the first 8 of Id's 32 hex digits. A job named Docs whose Id starts 3f2a9c1b gives
    /// Docs_3f2a9c1b if Sanitize keeps the name, so renaming such a job changes the folder.
    /// </summary>
    public string GetStorageFolder() => string.IsNullOrWhiteSpace(StorageFolder)
        ? Util.PathUtil.Sanitize(Name, 60) + "_" + Id.ToString("N").Substring(0, 8)
        : StorageFolder;

    [JsonIgnore]
    public string SourcesSummary => Sources.Count == 0 ? "(none)" : string.Join(", ", Sources.Select(s => s.Name));
    [JsonIgnore]
    public string DestinationsSummary => Destinations.Count(d => d.Enabled) == 0 ? "(none)" : string.Join(", ", Destinations.Where(d => d.Enabled).Select(d => d.Name));
    [JsonIgnore]
    public string SchedulesSummary => Schedules.Count(s => s.Enabled) == 0 ? "Manual only" : string.Join("; ", Schedules.Where(s => s.Enabled).Select(s => s.Summary));
}
