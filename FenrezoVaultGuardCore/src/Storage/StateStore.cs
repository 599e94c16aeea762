/*
 * Keeps each job's runtime state in its own file in the state folder, and beside it the file
 * inventory of the job's last archive, which the next run compares against to find changes.
 */
using System.Text.Json;
using Fenrezo.VaultGuard.Core.Models;

namespace Fenrezo.VaultGuard.Core.Storage;

public static class StateStore
{
    /// <summary>
    /// Serializes read-modify-write in this process: the engine and the control pipe both update
    /// a job's state.
    /// </summary>
    private static readonly object Gate = new();

    private static string StateFile(Guid jobId) => Path.Combine(AppPaths.StateDir, $"{jobId:N}.json");
    private static string InventoryFile(Guid jobId) => Path.Combine(AppPaths.StateDir, $"{jobId:N}.inventory.json");

    /// <summary>The stored state, or a new state for the job when none exists.</summary>
    public static JobState Load(Guid jobId)
    {
        lock (Gate)
        {
            var text = AtomicFile.ReadAllText(StateFile(jobId));
            return (text is null ? null : JsonSerializer.Deserialize<JobState>(text, JsonOptions.Indented)) ?? new JobState { JobId = jobId };
        }
    }

    public static void Save(JobState state)
    {
        lock (Gate) AtomicFile.WriteAllText(StateFile(state.JobId), JsonSerializer.Serialize(state, JsonOptions.Indented));
    }

    public static void Update(Guid jobId, Action<JobState> change)
    {
        lock (Gate)
        {
            var state = Load(jobId);
            change(state);
            Save(state);
        }
    }

    /// <summary>Forgets the job's state and inventory (the job was deleted).</summary>
    public static void Delete(Guid jobId)
    {
        lock (Gate)
        {
            File.Delete(StateFile(jobId));
            File.Delete(InventoryFile(jobId));
        }
    }

    /// <summary>The last archive's inventory (entry name → stamp), or null before the first run.</summary>
    public static Dictionary<string, FileStamp>? LoadInventory(Guid jobId)
    {
        var text = AtomicFile.ReadAllText(InventoryFile(jobId));
        var files = text is null ? null : JsonSerializer.Deserialize<Dictionary<string, FileStamp>>(text, JsonOptions.Compact);
        return files is null ? null : new Dictionary<string, FileStamp>(files, StringComparer.OrdinalIgnoreCase);
    }

    public static void SaveInventory(Guid jobId, IReadOnlyDictionary<string, FileStamp> files) =>
        AtomicFile.WriteAllText(InventoryFile(jobId), JsonSerializer.Serialize(files, JsonOptions.Compact));
}
