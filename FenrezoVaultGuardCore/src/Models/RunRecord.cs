/*
 * History entry for one job run: trigger, status, backup type, archive name and file counts,
 * per-destination results and the run's log lines. The JsonIgnore properties format these values
 * for display and are not stored.
 */
using System.Text.Json.Serialization;

namespace Fenrezo.VaultGuard.Core.Models;

public class RunRecord
{
    public string RunId { get; set; } = "";
    public Guid JobId { get; set; }
    public string JobName { get; set; } = "";
    public DateTime StartUtc { get; set; }
    public DateTime? EndUtc { get; set; }
    public string Trigger { get; set; } = "";
    public RunStatus Status { get; set; }
    public string BackupType { get; set; } = "";

    public string ArchiveName { get; set; } = "";
    public int FilesTotal { get; set; }
    public int FilesIncluded { get; set; }
    public int FilesSkipped { get; set; }
    public long BytesIncluded { get; set; }
    public long ArchiveBytes { get; set; }
    public string Message { get; set; } = "";

    public List<DestinationResult> Destinations { get; set; } = new();
    public List<string> Log { get; set; } = new();

    [JsonIgnore]
    public DateTime StartLocal => StartUtc.ToLocalTime();
    [JsonIgnore]
    public string Duration => EndUtc is null ? "" : (EndUtc.Value - StartUtc).ToString(@"hh\:mm\:ss");
    [JsonIgnore]
    public string SizeText => Util.Format.Bytes(ArchiveBytes);
    [JsonIgnore]
    public string DestinationsText => string.Join(", ", Destinations.Select(d => $"{d.Name}: {d.Status}"));
}

public class DestinationResult
{
    public Guid DestinationId { get; set; }
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Status { get; set; } = "";
    public string Message { get; set; } = "";
}
