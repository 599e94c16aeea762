/*
 * Works out whether this computer runs the Free or Pro edition by reading the stored license key
 * and checking it with an ECDSA public key. Current caches the outcome under a lock, and the cache
 * is keyed on the license file's path, its last write time and today's date. Activate validates a
 * key before writing it, and Deactivate deletes the file; both clear the cache so the next read of
 * Current evaluates the key again. The machine ID that keys can be bound to is worked out once per
 * process from a hash of the registry MachineGuid.
 */
using System.Security.Cryptography;
using System.Text;
using Fenrezo.VaultGuard.Core.Storage;

namespace Fenrezo.VaultGuard.Core.Licensing;

/// <summary>
/// Decides whether this installation runs the Free or the Pro edition.
/// Keys are verified against the built-in licensing public key.
/// </summary>
public static class LicenseManager
{
    /// <summary>
    /// Base64 SubjectPublicKeyInfo that Validate imports into ECDsa.
    /// </summary>
    private const string FenrezoPublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEjsQo4bWBdZqJ8XAXKG8PGdm6Eq/uO9MzUmX67Sne9ygvl94BLhfiRkhxIwHFxko2Me0RmL8DXhP2lU6aMAPBzA==";

    private static string _publicKey = FenrezoPublicKey;

    /// <summary>
    /// Gate serializes the key swap and every read or write of _cached and _cacheKey, so concurrent
    /// callers never see a half-updated cache.
    /// </summary>
    private static readonly object Gate = new();
    private static LicenseStatus? _cached;
    /// <summary>
    /// Today's local date is part of the key, so a license that expires is evaluated again on the
    /// first read after midnight even if the file is unchanged.
    /// </summary>
    private static (string file, DateTime mtime, DateOnly day) _cacheKey;

    /// <summary>Test-only: replace the verification key at runtime.</summary>
    internal static void UsePublicKeyForTests(string publicKeyBase64)
    {
        lock (Gate)
        {
            _publicKey = publicKeyBase64;
            _cached = null;
        }
    }

    /// <summary>The verification key currently in use (built-in, or a test override).</summary>
    public static string PublicKeyBase64 => _publicKey;

    /// <summary>
    /// Lazy runs the registry read and hash once per process, and its default mode makes the first
    /// access thread-safe.
    /// </summary>
    private static readonly Lazy<string> _machineId = new(ComputeMachineId);

    /// <summary>This computer's license-binding ID (stable across reboots, changes with Windows re-install).</summary>
    public static string MachineId => _machineId.Value;

    /// <summary>Cached per license file (path, write time, date).</summary>
    public static LicenseStatus Current
    {
        get
        {
            lock (Gate)
            {
                var file = AppPaths.LicenseFile;
                // A missing file maps to DateTime.MinValue, so creating or deleting the file
                // changes the key and forces a fresh evaluation.
                var key = (file, File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue, DateOnly.FromDateTime(DateTime.Now));
                if (_cached is not null && _cacheKey == key) return _cached;
                // Evaluate never throws for a bad key; it turns any failure into a Free status
                // with a reason.
                _cached = Evaluate(AtomicFile.ReadAllText(file));
                _cacheKey = key;
                return _cached;
            }
        }
    }

    public static bool IsPro => Current.IsPro;

    /// <summary>Checks an activation key: signature, license kind, expiry and machine binding.</summary>
    public static LicenseData Validate(string key)
    {
        using var ecdsa = ECDsa.Create();
        // The current key is read on each call, so a test override takes effect at the next
        // validation.
        ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_publicKey), out _);
        var data = LicenseCodec.Decode(key, ecdsa);
        if (data.Edition != Edition.Pro) throw new LicenseException("This license key is not for VaultGuard Pro.");
        // The comparison is strict, so a key whose expiry date is today is still accepted.
        if (data.Expires is { } exp && exp < DateOnly.FromDateTime(DateTime.Now))
            throw new LicenseException($"This Pro license expired on {exp:yyyy-MM-dd}. Contact Example Vendor Ltd. to renew it.");
        // A key with no machine ID is not bound and passes on any computer; otherwise both IDs are
        // normalized, so "abcd-efgh" matches "ABCDEFGH".
        if (!string.IsNullOrEmpty(data.MachineId) &&
            NormalizeMachineId(data.MachineId!) != NormalizeMachineId(MachineId))
            throw new LicenseException("This license key belongs to another computer (machine ID " +
                FormatMachineId(data.MachineId!) + "). This computer's machine ID is " + MachineId + ".");
        return data;
    }

    /// <summary>Validates the key and stores it as the active license file.</summary>
    public static LicenseStatus Activate(string key)
    {
        // Validate throws on a bad key before anything is written, so an existing license file
        // stays as it was.
        Validate(key);
        AppPaths.EnsureCreated(createLicenses: true);
        AtomicFile.WriteAllText(AppPaths.LicenseFile, LicenseCodec.Normalize(key));
        // Clearing the cache makes Current evaluate again even if the new file's write time equals
        // the cached one.
        Invalidate();
        return Current;
    }

    public static void Deactivate()
    {
        if (File.Exists(AppPaths.LicenseFile)) File.Delete(AppPaths.LicenseFile);
        Invalidate();
    }

    private static void Invalidate() { lock (Gate) _cached = null; }

    private static LicenseStatus Evaluate(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return new LicenseStatus(Edition.Free, null, "Free edition");
        try
        {
            var data = Validate(key);
            return new LicenseStatus(Edition.Pro, data, "Pro edition – licensed to " + data.Customer);
        }
        catch (Exception ex)
        {
            // LicenseException messages are shown as they are, and any other failure, such as
            // malformed Base64, gets a prefix saying the stored license could not be read.
            return new LicenseStatus(Edition.Free, null,
                "Free edition – " + (ex is LicenseException ? ex.Message : "the stored license could not be read: " + ex.Message));
        }
    }

    /// <summary>Keeps letters and digits only, upper-cased — so several notations of one ID compare equal.</summary>
    public static string NormalizeMachineId(string id) =>
        new(id.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>Groups a machine ID 4 characters at a time for display: "ABCD-EFGH-JKLM"…</summary>
    public static string FormatMachineId(string id)
    {
        // Example: a normalized ID of 10 characters gives (10+3)/4 = 3 groups of 4, 4 and 2, as
        // "ABCD-EFGH-JK".
        var n = NormalizeMachineId(id);
        return string.Join("-", Enumerable.Range(0, (n.Length + 3) / 4).Select(i => n.Substring(i * 4, Math.Min(4, n.Length - i * 4))));
    }

    private static string ComputeMachineId()
    {
        string guid;
        try
        {
            // The 64-bit registry view is opened explicitly, so the same value is read whatever
            // the process bitness.
            using var rk = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64);
            using var sub = rk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            // A missing key or value falls back to the computer name, and so does any exception
            // thrown below.
            guid = sub?.GetValue("MachineGuid") as string
                   ?? Environment.MachineName;
        }
        catch { guid = Environment.MachineName; }
        // Trimming and lower-casing make the hash independent of the value's case and surrounding
        // spaces, and the 16 result characters are formatted as four groups of four.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("Fenrezo.VaultGuard|" + guid.Trim().ToLowerInvariant()));
        return FormatMachineId(Base32(hash.AsSpan(0, 10))); // 80 bits → 16 chars
    }

    /// <summary>
    /// Emits 5-bit groups most significant first and pads the last partial group with zero bits;
    /// for example the single byte 0xFF gives index 31 "Z" and then 11100 = 28 "W", so "ZW".
    /// </summary>
    private static string Base32(ReadOnlySpan<byte> data)
    {
        const string alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in data)
        {
            // The int drops high bits as it shifts, but at most 12 low bits are ever read, so the
            // output is unaffected.
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5) { sb.Append(alphabet[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        if (bits > 0) sb.Append(alphabet[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }
}
