/*
 * Protects stored secrets (archive, database, share, SMTP and S3 passwords) with DPAPI in the
 * LocalMachine scope: the console protects what it saves, and the service, running under another
 * account on the same machine, must be able to unprotect it.
 */
using System.Security.Cryptography;
using System.Text;

namespace Fenrezo.VaultGuard.Core.Util;

public static class SecretProtector
{
    /// <summary>Base64 of the DPAPI-protected UTF-8 text; empty stays empty.</summary>
    public static string Protect(string plain) => string.IsNullOrEmpty(plain) ? ""
        : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine));

    /// <summary>The plain text of a value made by <see cref="Protect"/>; empty stays empty.</summary>
    public static string Unprotect(string? protectedValue) => string.IsNullOrEmpty(protectedValue) ? ""
        : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), null, DataProtectionScope.LocalMachine));
}
