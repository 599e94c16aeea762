/*
 * Opens a UNC share for a run, optionally with stored credentials. It requires the server\share
 * root to be reachable and then uses the full configured path as the base. Only a connection this
 * instance created is cancelled on close, or when the open fails after making it.
 */
using System.ComponentModel;
using Fenrezo.VaultGuard.Core.Models;
using Fenrezo.VaultGuard.Core.Util;

namespace Fenrezo.VaultGuard.Core.Destinations;

public sealed class NetworkShareDestination : FileSystemDestinationBase
{
    public NetworkShareDestination(DestinationDefinition d) : base(d) { }

    private string? _connectedRoot;

    protected override Task OpenCoreAsync(CancellationToken ct)
    {
        var path = (Definition.Path ?? "").Trim();
        if (!path.StartsWith(@"\\")) throw new InvalidOperationException(@"Network share path must be a UNC path like \\nas\backups\folder");
        var parts = path.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) throw new InvalidOperationException(@"UNC path must contain server and share: \\server\share");
        // For example, \\nas\backups\folder splits into nas, backups and folder, giving the
        // connection root \\nas\backups.
        var connectRoot = @"\\" + parts[0] + @"\" + parts[1];

        if (!string.IsNullOrWhiteSpace(Definition.Username))
        {
            var rc = NetworkConnection.Connect(connectRoot, Definition.Username, SecretProtector.Unprotect(Definition.ProtectedPassword));
            // Only a connection made here is remembered. On 1219 or 85 the existing session is
            // reused and left open after the run.
            if (rc == 0) _connectedRoot = connectRoot;
            else if (rc == 1219) Log?.Invoke("A connection to this server with different credentials already exists; reusing it.");
            else if (rc == 85) Log?.Invoke("A connection to this share already exists; reusing it.");
            else throw new IOException($"Cannot connect to {connectRoot}: {new Win32Exception(rc).Message} (error {rc})");
        }

        try
        {
            if (!Directory.Exists(connectRoot)) throw new IOException($"Network share {connectRoot} is not reachable.");
            BasePath = path;
            // Shares are never ACL-hardened; the base folder is only created if missing.
            PrepareBase(false);
        }
        // A failed open never reaches CloseCoreAsync through DisposeAsync, so a connection made
        // here is cancelled here.
        catch { CloseCoreAsync(); throw; }
        return Task.CompletedTask;
    }

    protected override Task CloseCoreAsync()
    {
        if (_connectedRoot != null) NetworkConnection.Disconnect(_connectedRoot);
        _connectedRoot = null;
        return Task.CompletedTask;
    }
}
