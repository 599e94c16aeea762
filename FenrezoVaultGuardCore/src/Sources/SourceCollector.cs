/*
 * Turns each source of a job into a CollectedSource whose items carry an archive entry name under
 * a unique prefix and the path to read them from. Folders are walked through the shadow-copy
 * mapping when a snapshot set is given. Commands are run and their output folder is walked. Every
 * other source type is first dumped into the staging folder. Sources are handled one after another
 * in list order, and cancellation is checked before each one.
 */
using Fenrezo.VaultGuard.Core.Engine;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Util;

namespace Fenrezo.VaultGuard.Core.Sources;

/// <summary>Gathers everything a job should back up. A failing source never fails the whole job —
/// if one source errors, it is logged and the rest are still collected.</summary>
public static class SourceCollector
{
    public static async Task<List<CollectedSource>> CollectAsync(
        BackupJob job, string stagingDir, VssSnapshotSet? vss, RunLog log, CancellationToken ct)
    {
        var result = new List<CollectedSource>();
        // Prefixes are compared without case, so sources named Docs and docs cannot share an
        // archive folder.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var s in job.Sources)
        {
            ct.ThrowIfCancellationRequested();
            // An unnamed source falls back to its type name. For three sources all named Docs, and
            // if Sanitize keeps that name, the loop gives Docs, Docs_2 and Docs_3: the third tries
            // Docs and Docs_2 before Docs_3 is free.
            string prefix = PathUtil.Sanitize(string.IsNullOrWhiteSpace(s.Name) ? s.Type.ToString() : s.Name, 60);
            var baseName = prefix;
            int n = 2;
            while (!usedNames.Add(prefix)) prefix = $"{baseName}_{n++}";

            try
            {
                switch (s.Type)
                {
                    case SourceType.FileSystem:
                    {
                        // OriginalPath keeps the expanded real path. Reading goes through
                        // readRoot, which is the snapshot path when a shadow copy exists for that
                        // volume and the path itself otherwise.
                        string root = Environment.ExpandEnvironmentVariables(s.Path);
                        var cs = new CollectedSource { Definition = s, Prefix = prefix, OriginalPath = root };
                        string readRoot = vss?.MapPath(root) ?? root;
                        var items = await Task.Run(() => FileSystemCollector.Collect(
                            readRoot, prefix, s.IncludeSubfolders, s.Exclusions, tracked: true, warn: log.Warn, ct), ct);
                        cs.Items.AddRange(items);
                        log.Info($"Source '{s.Name}': {cs.Items.Count:N0} files, {Format.Bytes(cs.Items.Sum(x => x.Size))}.");
                        result.Add(cs);
                        break;
                    }

                    case SourceType.Command:
                    {
                        log.Info($"Source '{s.Name}': running command...");
                        var cmd = await ProcessRunner.RunShellAsync(s.Command, null, ct, TimeSpan.FromHours(6));
                        // A non-zero exit code throws into the catch below, so the source is
                        // logged as failed and its output folder is not collected.
                        if (cmd.ExitCode != 0) throw new InvalidOperationException($"Command exited with {cmd.ExitCode}: {cmd.CombinedOutput}");
                        string output = Environment.ExpandEnvironmentVariables(s.OutputPath);
                        var cs = new CollectedSource { Definition = s, Prefix = prefix, OriginalPath = output };
                        // An empty output path is allowed: the command still runs, and the source
                        // is added with no items.
                        if (!string.IsNullOrWhiteSpace(output))
                            cs.Items.AddRange(FileSystemCollector.Collect(output, prefix, true, Array.Empty<string>(), false, log.Warn, ct));
                        log.Info($"Source '{s.Name}': {cs.Items.Count} output file(s).");
                        result.Add(cs);
                        break;
                    }

                    default:
                    {
                        // Each dump source gets its own folder under stagingDir\dumps, named by
                        // its unique prefix, so two dumps never write into the same folder.
                        string dir = Path.Combine(stagingDir, "dumps", prefix);
                        var files = await DatabaseDumper.DumpAsync(s, dir, log.Info, ct);
                        var cs = new CollectedSource { Definition = s, Prefix = prefix, OriginalPath = $"{s.Type}://{s.Server}" };
                        foreach (var f in files)
                        {
                            var fi = new FileInfo(f);
                            // The entry name is the prefix, a slash and the dump file's name, so
                            // dump files sit directly under the prefix.
                            cs.Items.Add(new ArchiveItem(prefix + "/" + fi.Name, fi.FullName, fi.Length, fi.LastWriteTimeUtc, false));
                        }
                        result.Add(cs);
                        break;
                    }
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                // Cancellation is rethrown by the clause above, so it still stops the whole run;
                // any other error only drops this source.
                log.Error($"Source '{s.Name}' failed: {ex.Message}");
            }
        }
        return result;
    }
}
