/*
 * Groups parsed backup file names into chains and picks whole chains to delete under a retention
 * policy, then deletes their files at a destination. ApplyAsync lists the folder, groups it,
 * selects with the local clock and deletes chain by chain, logging each removed set.
 */
using Fenrezo.VaultGuard.Core.Destinations;
using Fenrezo.VaultGuard.Core.Models;

namespace Fenrezo.VaultGuard.Core.Engine;

public static class Retention
{
    public sealed record Chain(string ChainId, List<BackupFileInfo> Files, DateTime Start, DateTime Latest);

    /// <summary>
    /// Groups backup files into chains (same ChainId).
    /// Sort order: newest chain first.
    /// </summary>
    public static List<Chain> GroupChains(IEnumerable<RemoteFile> files)
    {
        // Names that BackupFileInfo.TryParse rejects are dropped, so foreign files in the folder
        // never join a chain.
        var infos = files.Select(f => BackupFileInfo.TryParse(f.Name)).Where(i => i != null).Cast<BackupFileInfo>();
        return infos.GroupBy(i => i.ChainId)
            .Select(g => new Chain(g.Key, g.OrderBy(x => x.Sequence).ToList(), g.Min(x => x.Timestamp), g.Max(x => x.Timestamp)))
            .OrderByDescending(c => c.Start).ToList();
    }

    public static List<Chain> SelectForDeletion(List<Chain> chains, RetentionPolicy policy,
        string? currentChainId, DateTime nowLocal)
    {
        // At least one complete chain is always kept, even when KeepLastSets is zero or negative.
        int keep = Math.Max(1, policy.KeepLastSets);
        var toDelete = new List<Chain>();
        var complete = 0;
        // Relies on newest-first order from GroupChains, so the kept chains are the newest ones.
        foreach (var c in chains)
        {
            // Any full file counts as complete here, unlike the gapless check in RestoreEngine.
            bool isComplete = c.Files.Any(f => f.IsFull);
            if (c.ChainId == currentChainId)
            {
                // The chain being written counts toward the kept total: with keep 2, a complete
                // current chain leaves room for one older complete chain.
                if (isComplete) complete++;
                continue; // never while writing
            }
            if (complete < keep && isComplete) { complete++; continue; } // keep N newest complete chains
            // KeepDays of zero or less turns age protection off; Latest is compared against local
            // time.
            if (policy.KeepDays > 0 && c.Latest > nowLocal.AddDays(-policy.KeepDays)) continue; // age protection
            toDelete.Add(c);
        }
        return toDelete;
    }

    public static async Task ApplyAsync(BackupDestination dest, string folder, RetentionPolicy policy,
        string? currentChainId, RunLog log, CancellationToken ct)
    {
        var files = await dest.ListAsync(folder, ct);
        var chains = GroupChains(files);
        var toDelete = SelectForDeletion(chains, policy, currentChainId, DateTime.Now);
        foreach (var c in toDelete)
        {
            foreach (var f in c.Files)
            {
                ct.ThrowIfCancellationRequested();
                // Files are deleted one by one, so cancellation can leave part of a chain behind.
                await dest.DeleteAsync(folder, f.FileName, ct);
            }
            log.Info($"[{dest.Name}] Retention: removed backup set {c.ChainId} from {c.Start:yyyy-MM-dd HH:mm} ({c.Files.Count} file(s)).");
        }
    }
}
