/*
 * Keeps the run history as one JSON line per run in a file per day, so dropping records past the
 * configured age is deleting whole files.
 */
using System.Globalization;
using System.Text.Json;
using Fenrezo.VaultGuard.Core.Models;

namespace Fenrezo.VaultGuard.Core.Storage;

public static class HistoryStore
{
    private static readonly object Gate = new();
    private const string DayFormat = "yyyy-MM-dd";

    /// <summary>Appends a finished run and drops day files older than <paramref name="keepDays"/>.</summary>
    public static void Append(RunRecord run, int keepDays)
    {
        lock (Gate)
        {
            Directory.CreateDirectory(AppPaths.HistoryDir);
            var day = run.StartUtc.ToLocalTime().ToString(DayFormat, CultureInfo.InvariantCulture);
            File.AppendAllText(Path.Combine(AppPaths.HistoryDir, day + ".jsonl"), JsonSerializer.Serialize(run, JsonOptions.Compact) + "\n");
            var oldest = DateTime.Today.AddDays(-Math.Max(1, keepDays));
            foreach (var f in Directory.GetFiles(AppPaths.HistoryDir, "*.jsonl"))
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(f), DayFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) && d < oldest)
                    File.Delete(f);
        }
    }

    /// <summary>Up to <paramref name="max"/> runs, newest first, of one job or of all jobs.</summary>
    public static List<RunRecord> ReadRecent(int max, Guid? jobId)
    {
        var result = new List<RunRecord>();
        lock (Gate)
        {
            if (!Directory.Exists(AppPaths.HistoryDir)) return result;
            // Day names sort by date, so reading files and lines backwards yields newest first.
            foreach (var f in Directory.GetFiles(AppPaths.HistoryDir, "*.jsonl").OrderDescending())
            {
                var dayRuns = new List<RunRecord>();
                foreach (var line in File.ReadLines(f).Where(l => l.Length > 0))
                {
                    var r = JsonSerializer.Deserialize<RunRecord>(line, JsonOptions.Compact);
                    if (r != null && (jobId is null || r.JobId == jobId)) dayRuns.Add(r);
                }
                result.AddRange(dayRuns.OrderByDescending(r => r.StartUtc));
                if (result.Count >= max) break;
            }
        }
        return result.Take(max).ToList();
    }
}
