/*
 * Creates at most one client-accessible shadow copy per local fixed volume, on demand, the first
 * time a path on that volume is mapped, and rewrites paths so they are read through it. Each
 * shadow ID is appended to a pending file in the state folder right after creation and removed
 * when that copy is deleted, so CleanupStale can delete copies that a crashed run never disposed.
 * Dispose deletes every copy this set has mapped.
 */
using System.Management;
using Fenrezo.VaultGuard.Core.Storage;

namespace Fenrezo.VaultGuard.Core.Sources;

/// <summary>Temporary volume shadow copies for a job's duration, so open files can be read
/// consistently. Snapshots are tracked in a pending file so crashes can't leave orphan shadow
/// copies behind.</summary>
public sealed class VssSnapshotSet : IDisposable
{
    private readonly Action<string> _log;
    /// <summary>
    /// Maps a volume root to its snapshot, or to null when creation failed or was skipped. The null
    /// is cached, so a failing volume is tried only once per set.
    /// </summary>
    private readonly Dictionary<string, (string ShadowId, string DeviceObject)?> _volumes = new(StringComparer.OrdinalIgnoreCase);

    public VssSnapshotSet(Action<string> log) => _log = log;

    /// <summary>Returns the shadow-copy path for a local file, or the original path if no snapshot
    /// is available (e.g. the path is a UNC/NAS path).</summary>
    public string MapPath(string path)
    {
        string full;
        try { full = Path.GetFullPath(path); } catch { return path; }
        string? root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root) || root.StartsWith("\\\\")) return path; // network paths have no VSS here

        if (!_volumes.TryGetValue(root, out var snap)) { snap = TryCreate(root); _volumes[root] = snap; }
        if (snap is null) return path;
        // The part after the root is joined to the snapshot device. For C:\Data\a.txt the root C:\
        // is three characters long, so Data\a.txt is appended with exactly one backslash, because
        // any trailing backslash on the device is trimmed first.
        return snap.Value.DeviceObject.TrimEnd('\\') + "\\" + full.Substring(root.Length);
    }

    private (string ShadowId, string DeviceObject)? TryCreate(string root)
    {
        try
        {
            var drive = new DriveInfo(root);
            // Only fixed drives get a snapshot; removable, network and other drive types fall back
            // to the live path.
            if (drive.DriveType != DriveType.Fixed) return null;
            using var mc = new ManagementClass("\\\\.\\root\\cimv2", "Win32_ShadowCopy", null);
            using var inParams = mc.GetMethodParameters("Create");
            inParams["Volume"] = root;
            inParams["Context"] = "ClientAccessible";
            using var result = mc.InvokeMethod("Create", inParams, null);
            uint rc = Convert.ToUInt32(result["ReturnValue"]);
            if (rc != 0) throw new InvalidOperationException($"Win32_ShadowCopy.Create returned {rc}");
            string id = (string)result["ShadowID"];
            // The ID is recorded before the device lookup. A snapshot whose lookup fails therefore
            // stays on record for CleanupStale, even though it is never returned and so is not
            // deleted by Dispose.
            AddPending(id);

            // Create returns only the ID, so the device object path is fetched with a second
            // query, and the first match is returned.
            using var mos = new ManagementObjectSearcher("\\\\.\\root\\cimv2", "SELECT DeviceObject FROM Win32_ShadowCopy WHERE ID='" + WqlEscape(id) + "'");
            foreach (ManagementObject so in mos.Get())
                using (so)
                {
                    string device = (string)so["DeviceObject"];
                    _log($"VSS snapshot created for {root}");
                    return (id, device);
                }
            throw new InvalidOperationException("Snapshot created but not found.");
        }
        catch (Exception ex)
        {
            // Any failure, including WMI or access errors, is logged and turns into null, so the
            // job continues on live files.
            _log($"VSS snapshot for {root} not available ({ex.Message}); open files may be skipped.");
            return null;
        }
    }

    public void Dispose()
    {
        // Null entries mark volumes without a snapshot and are skipped.
        foreach (var entry in _volumes.Values)
            if (entry is { } snap) DeleteShadow(snap.ShadowId);
        _volumes.Clear();
    }

    private static void DeleteShadow(string id)
    {
        try
        {
            using var mos = new ManagementObjectSearcher("\\\\.\\root\\cimv2", "SELECT * FROM Win32_ShadowCopy WHERE ID='" + WqlEscape(id) + "'");
            foreach (ManagementObject so in mos.Get())
                using (so) so.Delete();
            // The pending entry is removed only after the query and delete succeeded, so a shadow
            // copy that could not be deleted stays on record for CleanupStale.
            RemovePending(id);
        }
        catch { }
    }

    /// <summary>
    /// Doubles backslashes and escapes single quotes so the ID can sit inside a quoted WQL string.
    /// </summary>
    private static string WqlEscape(string value) => value.Replace("\\", "\\\\").Replace("'", "\\'");

    // ---------------- pending snapshots ----------------

    private static string PendingFile => Path.Combine(AppPaths.StateDir, "vss-pending.txt");
    /// <summary>
    /// The lock is static, so every set in the process shares it for the one pending file.
    /// </summary>
    private static readonly object FileGate = new();

    private static void AddPending(string id)
    {
        lock (FileGate) File.AppendAllText(PendingFile, id + Environment.NewLine);
    }

    private static void RemovePending(string id)
    {
        lock (FileGate)
        {
            if (!File.Exists(PendingFile)) return;
            // Rewrites the file without this ID, dropping blank lines along the way.
            var lines = File.ReadAllLines(PendingFile).Where(l => l.Trim() != id && l.Trim().Length > 0).ToArray();
            File.WriteAllLines(PendingFile, lines);
        }
    }

    /// <summary>Removes shadow copies left behind by a crashed previous run.</summary>
    public static void CleanupStale()
    {
        string[] ids;
        // The lock is held only while reading; DeleteShadow takes it again for each ID to remove
        // that entry.
        lock (FileGate) ids = File.Exists(PendingFile) ? File.ReadAllLines(PendingFile) : Array.Empty<string>();
        foreach (var id in ids.Select(i => i.Trim()).Where(i => i.Length > 0))
            DeleteShadow(id);
    }
}
