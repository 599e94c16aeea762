/*
 * Holds the engine's configuration and decides for each run whether a backup must be full or may
 * be incremental.
 */
using Fenrezo.VaultGuard.Core.Destinations;
using Fenrezo.VaultGuard.Core.Models;

namespace Fenrezo.VaultGuard.Core.Engine;

public sealed class RansomwareAlertException : Exception
{
    public RansomwareAlertException(string message) : base(message) { }
}

public sealed class BackupEngine
{
    private AppConfig config;

    public BackupEngine(AppConfig config) => this.config = config;

    /// <summary>
    /// Builds name/value pairs with the job name, job ID and the given status text.
    /// </summary>
    private static Dictionary<string, string> JobEnv(BackupJob job, string status) => new()
    {
        ["VG_JOB_NAME"] = job.Name,
        ["VG_JOB_ID"] = job.Id.ToString(),
        ["VG_STATUS"] = status
    };

    /// <summary>
    /// Checks in order, and the first condition that holds forces a full backup; incremental is
    /// chosen only when none applies.
    /// </summary>
    private static bool DecideFull(BackupJob job, JobState state, Dictionary<string, FileStamp>? prev,
        List<BackupDestination> opened, RunLog log)
    {
        if (job.Mode == BackupMode.Full) return true;
        if (prev == null || string.IsNullOrEmpty(state.CurrentChainId))
        {
            log.Info("No previous backup set found – creating a full backup.");
            return true;
        }
        // Example: with FullBackupEvery 7, a full backup is chosen once RunsSinceFull reaches 6; a
        // value of 0 or 1 gives a threshold of 0, so every run is full.
        if (state.RunsSinceFull >= Math.Max(1, job.FullBackupEvery) - 1)
        {
            log.Info($"Starting a new backup set (full backup every {job.FullBackupEvery} runs).");
            return true;
        }
        // Each opened destination must have recorded the current chain and sequence; otherwise an
        // incremental would land where earlier parts are missing.
        foreach (var d in opened)
        {
            if (!state.DestinationSync.TryGetValue(d.Definition.Id, out var sync) ||
                sync.ChainId != state.CurrentChainId || sync.Sequence != state.CurrentSequence)
            {
                log.Info("Destination '" + d.Name + "' is missing part of the current backup set – creating a full backup.");
                return true;
            }
        }
        return false;
    }
}
