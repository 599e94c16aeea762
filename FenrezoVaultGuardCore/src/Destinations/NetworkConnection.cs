/*
 * Thin P/Invoke wrapper over the Windows mpr.dll functions that add and cancel a connection to a
 * remote network resource, returning raw Win32 result codes.
 */
using System.Runtime.InteropServices;

namespace Fenrezo.VaultGuard.Core.Destinations;

internal static class NetworkConnection
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NetResource
    {
        /// <summary>
        /// Type 1 is the disk resource type in the NETRESOURCE structure.
        /// </summary>
        public int Scope, Type = 1, DisplayType, Usage;
        public string? LocalName, RemoteName, Comment, Provider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(NetResource resource, string? password, string? username, int flags);
    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);

    public static int Connect(string remote, string user, string? password)
    {
        // The already-assigned result (85) is returned as it is, so callers do not take a
        // connection made by someone else for their own and cancel it.
        return WNetAddConnection2(new NetResource { RemoteName = remote }, password, user, 0);
    }

    /// <summary>
    /// Forces the cancel even with open files and ignores the result.
    /// </summary>
    public static void Disconnect(string remote) => WNetCancelConnection2(remote, 0, true);
}
