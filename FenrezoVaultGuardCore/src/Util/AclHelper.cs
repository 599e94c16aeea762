/*
 * Locks a backup folder down to SYSTEM and the Administrators group, so a user-level process (such
 * as ransomware running as the user) can neither change nor delete the archives in it.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace Fenrezo.VaultGuard.Core.Util;

public static class AclHelper
{
    private static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier Admins = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>True when inheritance is cut and only SYSTEM and Administrators hold rights;
    /// false when the ACL cannot be read.</summary>
    public static bool IsHardened(string path)
    {
        try
        {
            var acl = new DirectoryInfo(path).GetAccessControl();
            var rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().ToList();
            return acl.AreAccessRulesProtected && rules.Count > 0 &&
                   rules.All(r => r.IdentityReference.Equals(LocalSystem) || r.IdentityReference.Equals(Admins));
        }
        catch { return false; }
    }

    /// <summary>Replaces the folder's ACL with full control for SYSTEM and Administrators only,
    /// inherited by everything below it.</summary>
    public static void HardenDirectory(string path)
    {
        var acl = new DirectorySecurity();
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        acl.AddAccessRule(new FileSystemAccessRule(LocalSystem, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(Admins, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        new DirectoryInfo(path).SetAccessControl(acl);
    }
}
