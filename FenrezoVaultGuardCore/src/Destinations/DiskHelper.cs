/*
 * Sets a disk online or offline, and finds a disk's unique id, by running PowerShell storage
 * cmdlets through ProcessRunner. Both scripts stop at the first error and refuse the boot or
 * system disk. Failures are detected from the exit code and the combined output.
 */
using Fenrezo.VaultGuard.Core.Util;

namespace Fenrezo.VaultGuard.Core.Destinations;

public static class DiskHelper
{
    /// <summary>
    /// Makes a PowerShell single-quoted literal by doubling inner quotes: a'b becomes 'a''b'.
    /// </summary>
    private static string PowerShellQuote(string s) => "'" + s.Replace("'", "''") + "'";

    public static async Task SetOfflineAsync(string uniqueId, bool offline, CancellationToken ct)
    {
        // Bringing a disk online also clears its read-only flag, so the volume can be written.
        var r = await ProcessRunner.RunPowerShellAsync(
            $"$ErrorActionPreference='Stop'\n$d = Get-Disk -UniqueId {PowerShellQuote(uniqueId)}\n" +
            "if ($d.IsBoot -or $d.IsSystem) { throw 'Refusing to change the system/boot disk.' }\n" +
            $"if ({(offline ? "$true" : "$false")}) {{ Set-Disk -InputObject $d -IsOffline $true }} else {{ Set-Disk -InputObject $d -IsOffline $false; Set-Disk -InputObject $d -IsReadOnly $false }}", ct);
        if (r.ExitCode != 0)
        {
            // A disk that cannot be found is detached — distinguish that from other faults.
            if (!offline && r.CombinedOutput.Contains("No MSFT_Disk objects found", StringComparison.OrdinalIgnoreCase))
                throw new DestinationUnavailableException("Backup disk is not connected.");
            throw new IOException("Disk online/offline failed: " + r.CombinedOutput);
        }
    }

    public static async Task<string> GetDiskUniqueIdAsync(char driveLetter, CancellationToken ct)
    {
        var r = await ProcessRunner.RunPowerShellAsync(
            $"$ErrorActionPreference='Stop'\n$d = Get-Partition -DriveLetter '{driveLetter}' | Get-Disk\n" +
            "if ($d.IsBoot -or $d.IsSystem) { throw 'This is the system disk; it cannot be taken offline.' }\n" +
            "Write-Output $d.UniqueId", ct);
        if (r.ExitCode != 0) throw new IOException(r.CombinedOutput);
        // The trimmed standard output is the id that the script wrote.
        return r.StdOut.Trim();
    }
}
