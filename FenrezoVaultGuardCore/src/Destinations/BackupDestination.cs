/*
 * Defines the contract every backup destination implements, plus a factory and a connectivity
 * self-test. Callers open a destination with OpenAsync, call the upload, list, download and delete
 * members with a folder and a file name, and finish with DisposeAsync. DisposeAsync runs the
 * subclass close hook only when opening succeeded. TestAsync drives that whole cycle on a
 * throwaway file and always disposes at the end.
 */
using Fenrezo.VaultGuard.Core.Models;

namespace Fenrezo.VaultGuard.Core.Destinations;

/// <summary>
/// A storage location for backup artifacts.
/// </summary>
public abstract class BackupDestination : IAsyncDisposable
{
    protected BackupDestination(DestinationDefinition definition) => Definition = definition;

    public DestinationDefinition Definition { get; }
    public string Name => Definition.Name;

    public abstract Task UploadAsync(string localFile, string folder, string fileName,
        IProgress<double>? progress, CancellationToken ct);

    public abstract Task<IReadOnlyList<RemoteFile>> ListAsync(string folder, CancellationToken ct);
    public abstract Task DownloadAsync(string folder, string fileName, string localFile, CancellationToken ct);
    public abstract Task DeleteAsync(string folder, string fileName, CancellationToken ct);
    public abstract Task<IReadOnlyList<string>> ListFoldersAsync(CancellationToken ct);

    /// <summary>Called before a run. Throw <see cref="DestinationUnavailableException"/> if the target
    /// is not currently usable (e.g. removable disk absent).</summary>
    protected virtual Task OpenCoreAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>Called after a run, including when the run failed. E.g. set a backup disk offline again.</summary>
    protected virtual Task CloseCoreAsync() => Task.CompletedTask;

    /// <summary>
    /// Set only after OpenCoreAsync returns without throwing, so a failed open never leads to
    /// CloseCoreAsync.
    /// </summary>
    private bool _opened;

    /// <summary>
    /// Receives progress and warning messages; when null, messages are dropped.
    /// </summary>
    public Action<string>? Log { get; set; }

    /// <summary>Open the target for a run or a test. Pair with <see cref="DisposeAsync"/>.</summary>
    public async Task OpenAsync(CancellationToken ct)
    {
        await OpenCoreAsync(ct);
        _opened = true;
    }

    /// <summary>Close the target opened by <see cref="OpenAsync"/>. Safe to call without opening.</summary>
    public async ValueTask DisposeAsync()
    {
        // Clearing the flag before closing turns a second DisposeAsync into a no-op, so
        // CloseCoreAsync never runs twice for one open.
        if (!_opened) return;
        _opened = false;
        // Close errors are logged instead of thrown, so disposal inside a finally block does not
        // replace the run's own exception.
        try { await CloseCoreAsync(); }
        catch (Exception ex) { Log?.Invoke("Error while closing destination: " + ex.Message); }
        GC.SuppressFinalize(this);
    }

    public static BackupDestination Create(DestinationDefinition d) => d.Type switch
    {
        DestinationType.LocalFolder => new LocalDiskDestination(d),
        DestinationType.NetworkShare => new NetworkShareDestination(d),
        DestinationType.S3Compatible => new S3Destination(d),
        DestinationType.Sftp => new SftpDestination(d),
        _ => throw new NotSupportedException($"Destination type {d.Type} is not supported.")
    };

    /// <summary>
    /// Appended to the success message of TestAsync; empty unless a subclass overrides it.
    /// </summary>
    protected virtual string ExtraTestInfo => "";

    /// <summary>Write, list, read and delete a test file.</summary>
    public async Task<string> TestAsync(CancellationToken ct)
    {
        var folder = "_vaultguard_test";
        // A fresh GUID name keeps leftover or concurrent test files apart. The .xvb extension is
        // required because ListAsync implementations return only .xvb entries.
        var name = $"test-{Guid.NewGuid():N}.xvb";
        var tmp = Path.Combine(Path.GetTempPath(), name);
        await File.WriteAllTextAsync(tmp, "Fenrezo VaultGuard connectivity test", ct);
        try
        {
            await OpenAsync(ct);
            await UploadAsync(tmp, folder, name, null, ct);
            var listed = await ListAsync(folder, ct);
            if (!listed.Any(f => f.Name == name)) throw new IOException("Test file was uploaded but could not be listed.");

            var back = tmp + ".back";
            await DownloadAsync(folder, name, back, ct);
            var ok = await File.ReadAllTextAsync(back, ct) == "Fenrezo VaultGuard connectivity test";
            File.Delete(back);
            // The remote test file is deleted before the content check throws, so a mismatch does
            // not leave it on the destination.
            await DeleteAsync(folder, name, ct);
            if (!ok) throw new IOException("Downloaded test file content does not match.");
            return "Connection OK: write, list, read and delete succeeded." + ExtraTestInfo;
        }
        finally
        {
            try { File.Delete(tmp); } catch { }
            // Also runs when OpenAsync threw; _opened is then still false, so nothing is closed.
            await DisposeAsync();
        }
    }
}
