/*
 * The product's own log: timestamped lines in one file per day in the log folder. Logging must
 * never break a run, so every failure here is swallowed.
 */
namespace Fenrezo.VaultGuard.Core.Storage;

public static class FileLog
{
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppPaths.LogDir);
                var now = DateTime.Now;
                File.AppendAllText(Path.Combine(AppPaths.LogDir, $"vaultguard-{now:yyyyMMdd}.log"), $"{now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch { /* a full disk or missing rights must not stop a backup */ }
    }
}
