/*
 * STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists only on
 * Windows. The core compiles this file instead of the DPAPI package when it is built elsewhere, so
 * SecretProtector keeps calling the DPAPI API unchanged. Secrets are sealed with AES-256-GCM under
 * a key derived from this machine's identity (/etc/machine-id), so, as with DPAPI's LocalMachine
 * scope, any process on the same machine can unprotect what another one protected, and another
 * machine cannot.
 */
namespace System.Security.Cryptography;

/// <summary>DPAPI scopes; only LocalMachine is used by the product.</summary>
public enum DataProtectionScope { CurrentUser, LocalMachine }

/// <summary>Machine-bound stand-in for the DPAPI calls that SecretProtector makes.</summary>
public static class ProtectedData
{
    /// <summary>Seals <paramref name="userData"/> as nonce, tag and cipher text.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var result = new byte[12 + 16 + userData.Length];
        nonce.CopyTo(result, 0);
        using var aes = new AesGcm(Key(optionalEntropy), 16);
        aes.Encrypt(nonce, userData, result.AsSpan(28), result.AsSpan(12, 16));
        return result;
    }

    /// <summary>Opens what <see cref="Protect"/> sealed; throws CryptographicException when it was
    /// sealed on another machine or altered.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Key(optionalEntropy), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), plain);
        return plain;
    }

    /// <summary>
    /// The key: a hash of the machine's identity (its host name where no machine-id file exists)
    /// and the optional entropy.
    /// </summary>
    private static byte[] Key(byte[]? entropy)
    {
        var id = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        return SHA256.HashData([.. Text.Encoding.UTF8.GetBytes("DPAPI-stand-in|" + id + "|"), .. entropy ?? []]);
    }
}
