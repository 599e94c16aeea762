/*
 * Resolves a local folder or a removable disk for a run. With OfflineWhenIdle and a disk id set,
 * opening first brings the disk online and waits for its volume. Closing, or an open that fails,
 * takes the disk offline again only if this instance brought it online. The base path comes
 * either from the drive carrying the configured volume label or directly from the configured path.
 */
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Util;

namespace Fenrezo.VaultGuard.Core.Destinations;

/// <summary>
/// Local folder, or a removable/external disk. For removable disks the drive letter is
/// resolved by volume label at run time (drive letters are not stable between reconnects),
/// the disk can be brought online for the run and taken offline afterwards so that
/// ransomware running while the machine is connected cannot reach it.
/// </summary>
public sealed class LocalDiskDestination : FileSystemDestinationBase
{
    public LocalDiskDestination(DestinationDefinition d) : base(d) { }

    /// <summary>
    /// Makes CloseCoreAsync take offline only a disk that OpenCoreAsync put online.
    /// </summary>
    private bool _broughtOnline;

    protected override async Task OpenCoreAsync(CancellationToken ct)
    {
        try
        {
            // An offline disk has no mounted volume, so bring it online by its unique id first.
            if (Definition.OfflineWhenIdle && !string.IsNullOrWhiteSpace(Definition.DiskUniqueId))
            {
                await DiskHelper.SetOfflineAsync(Definition.DiskUniqueId, offline: false, ct);
                _broughtOnline = true;
                Log?.Invoke("Backup disk brought online.");

                // Give Windows a moment to mount and to resolve the volume label.
                for (int i = 0; i < 30 && TryResolve() is null; i++)
                    await Task.Delay(1000, ct);
            }

            BasePath = TryResolve()
                       ?? throw new DestinationUnavailableException(string.IsNullOrEmpty(Definition.VolumeLabel)
                            ? $"Drive for '{Definition.Path}' is not connected."
                            : $"Disk with label '{Definition.VolumeLabel}' is not connected.");
            PrepareBase(Definition.HardenAcl);
        }
        // A failed open never reaches CloseCoreAsync through DisposeAsync, so a disk this open
        // brought online is taken offline again here.
        catch { await CloseCoreAsync(); throw; }
    }

    /// <summary>
    /// Returns null when the drive is absent, so OpenCoreAsync can raise
    /// DestinationUnavailableException. Throws only when neither a label nor a path is configured.
    /// </summary>
    private string? TryResolve()
    {
        var path = Environment.ExpandEnvironmentVariables(Definition.Path ?? "");

        if (!string.IsNullOrWhiteSpace(Definition.VolumeLabel))
        {
            // Reading VolumeLabel can throw for some drives, so any failure counts as no match.
            var drive = DriveInfo.GetDrives().FirstOrDefault(x => { try { return x.IsReady && string.Equals(x.VolumeLabel, Definition.VolumeLabel, StringComparison.OrdinalIgnoreCase); } catch { return false; } });
            if (drive is null) return null;
            // Keep the relative part of the configured path, re-root it on the new letter.
            var rel = Path.IsPathRooted(path) ? path[(Path.GetPathRoot(path)?.Length ?? 0)..] : path;
            return Path.Combine(drive.RootDirectory.FullName, rel.TrimStart('\\', '/'));
        }

        if (string.IsNullOrWhiteSpace(path)) throw new InvalidOperationException("Destination folder is not configured.");
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (root == null || !Directory.Exists(root)) return null;
        return path;
    }

    protected override async Task CloseCoreAsync()
    {
        if (_broughtOnline)
        {
            _broughtOnline = false;
            // Uses CancellationToken.None so that a cancelled run still sets the disk offline.
            await DiskHelper.SetOfflineAsync(Definition.DiskUniqueId, offline: true, CancellationToken.None);
            Log?.Invoke("Backup disk set offline (protected from ransomware while idle).");
        }
    }
}
