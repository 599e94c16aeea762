/*
 * Defines the signed license payload and the codec between it and a text key. Encode serializes
 * LicenseData to compact JSON and signs those bytes with ECDSA over SHA-256. It then joins the
 * prefix, the base64url payload and the base64url signature with a dot. Decode reverses the steps,
 * verifies the signature over the exact payload bytes before parsing, and turns every failure into
 * a LicenseException with a message for the user. Expiry and MachineId are carried but not checked
 * here.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fenrezo.VaultGuard.Core.Licensing;

/// <summary>Signed license payload. Serialized with short property names so license keys stay short.</summary>
public sealed class LicenseData
{
    [JsonPropertyName("v")] public int Version { get; set; } = 1;
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("em")] public string? Email { get; set; }
    [JsonPropertyName("ed")] public Edition Edition { get; set; } = Edition.Pro;
    [JsonPropertyName("cu")] public string Customer { get; set; } = "";
    [JsonPropertyName("is")] public DateOnly Issued { get; set; }
    [JsonPropertyName("ex")] public DateOnly? Expires { get; set; }     // null = no expiration date
    [JsonPropertyName("mid")] public string? MachineId { get; set; }     // null = valid on any PC
}

public sealed class LicenseException(string message) : Exception(message);

/// <summary>Result of a Pro check: which edition is active and (when Pro) details of the key.</summary>
public sealed record LicenseStatus(Edition Edition, LicenseData? License, string Message)
{
    public bool IsPro => Edition == Edition.Pro;
}

/// <summary>
/// License-key format: <c>VG1-&lt;base64url(payload JSON)&gt;.&lt;base64url(ECDSA-SHA256 signature)&gt;</c>.
/// </summary>
public static class LicenseCodec
{
    public const string Prefix = "VG1-";

    /// <summary>
    /// Enums are written as names such as "Pro", and nulls are omitted, so keys without an expiry
    /// or machine binding stay shorter. Encode and Decode must share these options.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string Encode(LicenseData data, ECDsa privateKey)
    {
        // The signature covers these exact bytes. Decode verifies those raw bytes, so later
        // serializer differences cannot break old keys.
        var payload = JsonSerializer.SerializeToUtf8Bytes(data, Options);
        var signature = privateKey.SignData(payload, HashAlgorithmName.SHA256);
        return Prefix + Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signature);
    }

    public static LicenseData Decode(string key, ECDsa publicKey)
    {
        // Strips whitespace anywhere, the same way Normalize does, so keys wrapped in an e-mail
        // still decode.
        var text = new string(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (!text.StartsWith(Prefix, StringComparison.Ordinal))
            throw new LicenseException("This is not an Fenrezo VaultGuard license key (it must start with VG1-).");

        // The base64url alphabet has no '.', so a valid key has exactly one dot. Extra dots make
        // the part count differ from 2.
        var parts = text[Prefix.Length..].Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            throw new LicenseException("The license key is incomplete. Copy the complete key.");

        byte[] payload, signature;
        try
        {
            payload = Base64Url.DecodeFromChars(parts[0].AsSpan());
            signature = Base64Url.DecodeFromChars(parts[1].AsSpan());
        }
        catch (FormatException)
        {
            throw new LicenseException("The license key contains invalid characters. Copy the complete key.");
        }

        // The payload is parsed only after its signature matches the public key.
        if (!publicKey.VerifyData(payload, signature, HashAlgorithmName.SHA256))
            throw new LicenseException("The license key is not valid (signature check failed).");

        try
        {
            // A JSON literal null deserializes to null and is reported as empty. Only
            // JsonException is remapped, so that LicenseException passes through unchanged.
            return JsonSerializer.Deserialize<LicenseData>(payload, Options)
                   ?? throw new LicenseException("The license key is empty.");
        }
        catch (JsonException)
        {
            throw new LicenseException("The license key has an unknown format.");
        }
    }

    /// <summary>Remove whitespace (keys are often word-wrapped in e-mails).</summary>
    public static string Normalize(string key) => new(key.Where(c => !char.IsWhiteSpace(c)).ToArray());
}
