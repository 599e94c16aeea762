/*
 * Stores backups on an SFTP server through SSH.NET. Opening connects with a password and/or a
 * private key and, when HostKeyFingerprint is set, refuses any server whose SHA256 host key
 * fingerprint differs. Folders live under the configured base Path (relative paths start in the
 * login's home folder). The rules match FileSystemDestinationBase: uploads go to a .partial file,
 * are renamed over the final name and checked by size; only .xvb files are listed; folders whose
 * names start with _vaultguard are hidden; deleting a missing file succeeds. An unreachable server
 * throws DestinationUnavailableException so a run skips it; refused logins and host keys throw
 * plain exceptions because they need the user's attention.
 */
using System.Net.Sockets;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Util;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Fenrezo.VaultGuard.Core.Destinations;

/// <summary>A folder on an SFTP server.</summary>
public sealed class SftpDestination : BackupDestination
{
    /// <summary>Creates the destination; nothing connects until <see cref="BackupDestination.OpenAsync"/>.</summary>
    public SftpDestination(DestinationDefinition d) : base(d) { }

    private SftpClient? _client;
    private SftpClient Client => _client ?? throw new InvalidOperationException("Destination not opened.");

    /// <summary>The SHA256 fingerprint (unpadded Base64, no prefix) the server presented.</summary>
    private string? _serverFingerprint;

    /// <summary>Shows the fingerprint the user can pin in the destination's settings.</summary>
    protected override string ExtraTestInfo => _serverFingerprint == null ? "" : " Host key: SHA256:" + _serverFingerprint;

    protected override async Task OpenCoreAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Definition.Host) || string.IsNullOrWhiteSpace(Definition.Username))
            throw new InvalidOperationException("SFTP host and username are required.");
        var port = Definition.Port > 0 ? Definition.Port : 22;
        var where = $"{Definition.Host}:{port}";

        var methods = new List<AuthenticationMethod>();
        var password = SecretProtector.Unprotect(Definition.ProtectedPassword);
        if (!string.IsNullOrWhiteSpace(Definition.PrivateKeyPath))
            methods.Add(new PrivateKeyAuthenticationMethod(Definition.Username, new PrivateKeyFile(Definition.PrivateKeyPath)));
        if (password.Length > 0) methods.Add(new PasswordAuthenticationMethod(Definition.Username, password));
        if (methods.Count == 0) throw new InvalidOperationException("SFTP needs a password or a private key.");

        var pinned = NormalizeFingerprint(Definition.HostKeyFingerprint);
        bool mismatch = false;
        var client = new SftpClient(new ConnectionInfo(Definition.Host.Trim(), port, Definition.Username, methods.ToArray()));
        client.HostKeyReceived += (_, e) =>
        {
            _serverFingerprint = e.FingerPrintSHA256;
            // Base64 is case-sensitive, so the comparison is ordinal.
            mismatch = pinned.Length > 0 && !string.Equals(pinned, e.FingerPrintSHA256, StringComparison.Ordinal);
            e.CanTrust = !mismatch;
        };
        try
        {
            await client.ConnectAsync(ct);
        }
        catch (Exception ex)
        {
            client.Dispose();
            if (ex is OperationCanceledException) throw;
            if (mismatch)
                throw new InvalidOperationException($"Host key of {where} does not match the pinned fingerprint: the server presented " +
                    $"SHA256:{_serverFingerprint}, expected SHA256:{pinned}. Connection refused (the server may have been replaced or the connection intercepted).", ex);
            if (ex is SshAuthenticationException)
                throw new UnauthorizedAccessException($"SFTP login as '{Definition.Username}' on {where} was refused ({ex.Message}). Check the password or private key.", ex);
            // Only a server that cannot be reached is skipped like an absent disk; a run then
            // still backs up to the other destinations.
            if (ex is SocketException or SshConnectionException or SshOperationTimeoutException or ProxyException)
                throw new DestinationUnavailableException($"SFTP server {where} is not reachable: {ex.Message}");
            throw;
        }
        _client = client;
        // A base folder that cannot be created fails the open; the client is released here
        // because CloseCoreAsync does not run after a failed open.
        try { await EnsureDirectoryAsync(BasePath(), ct); }
        catch { await CloseCoreAsync(); throw; }
    }

    /// <summary>Accepts "SHA256:abc", "abc" and padded Base64; empty means no pin.</summary>
    private static string NormalizeFingerprint(string? f)
    {
        var s = (f ?? "").Trim();
        if (s.StartsWith("SHA256:", StringComparison.OrdinalIgnoreCase)) s = s[7..];
        return s.Trim().TrimEnd('=');
    }

    /// <summary>The configured base folder with forward slashes; "." (the home folder) when empty.</summary>
    private string BasePath()
    {
        var p = (Definition.Path ?? "").Trim().Replace('\\', '/');
        if (p.Length > 1) p = p.TrimEnd('/');
        return p.Length == 0 ? "." : p;
    }

    /// <summary>Joins the base folder with the non-empty parts, e.g. /backups + srv1 + a.xvb.</summary>
    private string Remote(params string[] parts)
    {
        var rest = parts.Select(p => p.Replace('\\', '/').Trim('/')).Where(p => p.Length > 0).ToList();
        return rest.Count == 0 ? BasePath() : BasePath().TrimEnd('/') + "/" + string.Join('/', rest);
    }

    /// <summary>Creates each missing folder along the path, like Directory.CreateDirectory.</summary>
    private async Task EnsureDirectoryAsync(string path, CancellationToken ct)
    {
        var current = path.StartsWith('/') ? "/" : "";
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = current.Length == 0 || current.EndsWith('/') ? current + part : current + "/" + part;
            if (part != "." && !await Client.ExistsAsync(current, ct)) await Client.CreateDirectoryAsync(current, ct);
        }
    }

    public override async Task UploadAsync(string localFile, string folder, string fileName, IProgress<double>? progress, CancellationToken ct)
    {
        await EnsureDirectoryAsync(Remote(folder), ct);
        var final = Remote(folder, fileName);
        var partial = final + ".partial";
        var total = new FileInfo(localFile).Length;
        await using (var src = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read, 1048576, FileOptions.SequentialScan | FileOptions.Asynchronous))
        {
            var report = progress == null ? null : new Progress<UploadFileProgressReport>(r => progress.Report(total == 0 ? 1 : (double)r.TotalBytesUploaded / total));
            await Client.UploadFileAsync(src, partial, true, report, ct);
        }

        // A plain SFTP rename fails when the target exists; OpenSSH's posix-rename replaces it in
        // one step. Servers without that extension get delete-then-rename.
        try { Client.RenameFile(partial, final, true); }
        catch (NotSupportedException)
        {
            await DeleteAsync(folder, fileName, ct);
            await Client.RenameFileAsync(partial, final, ct);
        }

        var written = (await Client.GetAttributesAsync(final, ct)).Size;
        if (written != total) throw new IOException($"Verification failed: wrote {written} of {total} bytes.");
    }

    public override async Task<IReadOnlyList<RemoteFile>> ListAsync(string folder, CancellationToken ct)
    {
        var dir = Remote(folder);
        var result = new List<RemoteFile>();
        // A folder that was never created yields an empty list; .partial leftovers are not listed.
        if (!await Client.ExistsAsync(dir, ct)) return result;
        await foreach (var f in Client.ListDirectoryAsync(dir, ct))
            if (f.IsRegularFile && f.Name.EndsWith(".xvb", StringComparison.OrdinalIgnoreCase))
                result.Add(new RemoteFile(f.Name, f.Length, f.LastWriteTimeUtc));
        return result;
    }

    public override async Task<IReadOnlyList<string>> ListFoldersAsync(CancellationToken ct)
    {
        var result = new List<string>();
        if (!await Client.ExistsAsync(BasePath(), ct)) return result;
        await foreach (var f in Client.ListDirectoryAsync(BasePath(), ct))
            if (f.IsDirectory && f.Name is not ("." or "..") && !f.Name.StartsWith("_vaultguard"))
                result.Add(f.Name);
        return result;
    }

    public override async Task DownloadAsync(string folder, string fileName, string localFile, CancellationToken ct)
    {
        // FileMode.Create overwrites any existing local file.
        await using var dst = new FileStream(localFile, FileMode.Create, FileAccess.Write, FileShare.None, 1048576, true);
        await Client.DownloadFileAsync(Remote(folder, fileName), dst, ct);
    }

    public override async Task DeleteAsync(string folder, string fileName, CancellationToken ct)
    {
        // Deleting an absent backup completes without error, as File.Delete does.
        try { await Client.DeleteFileAsync(Remote(folder, fileName), ct); }
        catch (SftpPathNotFoundException) { }
    }

    protected override Task CloseCoreAsync()
    {
        // Resetting _client makes any later call throw until the destination is opened again.
        try { _client?.Disconnect(); }
        finally { _client?.Dispose(); _client = null; }
        return Task.CompletedTask;
    }
}
