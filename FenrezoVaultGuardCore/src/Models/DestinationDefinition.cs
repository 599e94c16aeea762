/*
 * One backup target of any type, kept in a single flat record. Type decides which fields matter
 * and which Summary text is built; fields that belong to other types are ignored. Secrets live in
 * the Protected fields, and Summary is display text only and is not serialized.
 */
using System.Text.Json.Serialization;

namespace Fenrezo.VaultGuard.Core.Models;

public class DestinationDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Destination";
    public DestinationType Type { get; set; }
    public bool Enabled { get; set; } = true;

    // --- Type-specific fields (kept flat so the editor form is simple) ---
    public string Path { get; set; } = "";          // LocalFolder / NetworkShare root folder

    public string VolumeLabel { get; set; } = "";   // LocalFolder: human-readable disk label
    public bool HardenAcl { get; set; } = true;     // LocalFolder: block delete/modify by non-admins
    public bool OfflineWhenIdle { get; set; }
    public string DiskUniqueId { get; set; } = "";

    public string Username { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";
    public string Host { get; set; } = "";
    /// <summary>
    /// 22 is the usual SFTP port; the other destination types do not use this field.
    /// </summary>
    public int Port { get; set; } = 22;
    public string PrivateKeyPath { get; set; } = "";
    public string HostKeyFingerprint { get; set; } = "";

    public string Endpoint { get; set; } = "";      // e.g. https://s3.eu-central-1.amazonaws.com or minio.example:9000
    public string Region { get; set; } = "";
    public string Bucket { get; set; } = "";
    public string AccessKey { get; set; } = "";
    public string ProtectedSecretKey { get; set; } = "";
    public int ObjectLockDays { get; set; }         // 0 = versioning only, >0 = write-once retention
    public ObjectLockMode ObjectLockMode { get; set; } = ObjectLockMode.Compliance;

    /// <summary>
    /// Anything that formats the object as text shows the same Summary.
    /// </summary>
    public override string ToString() => Summary;

    /// <summary>
    /// An S3 destination Offsite with Bucket vault, Path jobs and ObjectLockDays 30 reads "Offsite
    /// —  S3: vault/jobs  (immutable 30d)". A local folder shows its label in brackets when one is
    /// set, and "  [disabled]" is appended to any summary when Enabled is false.
    /// </summary>
    [JsonIgnore]
    public string Summary => (Type switch
    {
        DestinationType.LocalFolder => Name + "  —  Disk: " + (string.IsNullOrEmpty(VolumeLabel) ? Path : "[" + VolumeLabel + "] " + Path) + (OfflineWhenIdle ? "  (offline when idle)" : ""),
        DestinationType.NetworkShare => Name + "  —  NAS/Share: " + Path,
        DestinationType.S3Compatible => $"{Name}  —  S3: {Bucket}/{Path}{(ObjectLockDays > 0 ? $"  (immutable {ObjectLockDays}d)" : "")}",
        DestinationType.Sftp => $"{Name}  —  SFTP: {Username}@{Host}:{Port}{Path}",
        _ => Name
    }) + (Enabled ? "" : "  [disabled]");
}
