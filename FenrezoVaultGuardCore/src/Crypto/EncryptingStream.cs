/*
 * Write-only stream that turns plaintext into the .xvb format: a header followed by fixed-size
 * AES-256-GCM chunks, the last one flagged "final" (possibly empty). Also holds the format shared
 * with DecryptingStream (header layout, key derivation, sealing and opening of single chunks).
 *
 * Header (74 bytes, integers little-endian):
 *   0 magic "FVGA" | 4 version (1) | 5 flags (bit 0 = encrypted) | 6 PBKDF2 iterations (int32)
 *   10 chunk size (int32) | 14 salt (16) | 30 nonce base (12) | 42 password verifier (32)
 * Chunk i starts at 74 + i * (chunkSize + 16): data (chunkSize bytes, the final chunk fewer) + 16-byte tag.
 * Unencrypted archives leave iterations, salt, nonce base and verifier zero. Each chunk's associated
 * data is the header + chunk index (int64) + final flag (1 byte).
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Fenrezo.VaultGuard.Core.Crypto;

/// <summary>
/// Encrypts everything written to it in authenticated chunks and writes the result to an inner stream.
/// With a null or empty password the same framing is written unencrypted, with checksums instead of tags.
/// </summary>
public sealed class EncryptingStream : Stream
{
    private readonly Stream _inner;
    private readonly bool _leaveOpen;
    private readonly ChunkCodec _codec;
    private readonly byte[] _plain, _sealed;
    private int _buffered;
    private long _chunkIndex;
    private bool _disposed;

    /// <summary>Writes the archive header to <paramref name="inner"/> and prepares chunked encryption.</summary>
    /// <param name="inner">Destination stream; must be writable.</param>
    /// <param name="password">Password; null or empty writes an unencrypted archive.</param>
    /// <param name="leaveOpen">When false, disposing this stream disposes <paramref name="inner"/>.</param>
    /// <param name="iterations">PBKDF2-SHA256 iteration count (ignored when unencrypted).</param>
    /// <param name="chunkSize">Plaintext bytes per authenticated chunk.</param>
    public EncryptingStream(Stream inner, string? password, bool leaveOpen, int iterations, int chunkSize)
    {
        ArgumentNullException.ThrowIfNull(inner);
        if (!inner.CanWrite) throw new ArgumentException("The inner stream must be writable.", nameof(inner));
        ArgumentOutOfRangeException.ThrowIfLessThan(chunkSize, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(chunkSize, ArchiveFormat.MaxChunkSize);
        var header = new byte[ArchiveFormat.HeaderSize];
        ArchiveFormat.Magic.CopyTo(header);
        header[4] = ArchiveFormat.Version;
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(10), chunkSize);
        byte[]? key = null;
        if (!string.IsNullOrEmpty(password))
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(iterations, 1);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(iterations, ArchiveFormat.MaxIterations);
            header[5] = ArchiveFormat.FlagEncrypted;
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(6), iterations);
            // Salt and nonce base are adjacent, so one fill draws both.
            RandomNumberGenerator.Fill(header.AsSpan(14, ArchiveFormat.SaltSize + ArchiveFormat.NonceSize));
            key = ArchiveFormat.DeriveKey(password, header, iterations, header.AsSpan(42));
        }
        _inner = inner;
        _leaveOpen = leaveOpen;
        _codec = new ChunkCodec(key, header);
        _plain = new byte[chunkSize];
        _sealed = new byte[chunkSize + ArchiveFormat.TagSize];
        _inner.Write(header);
    }

    public override bool CanRead => false;
    public override bool CanSeek => false;
    public override bool CanWrite => !_disposed;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>Buffers the bytes and writes every chunk that becomes full.</summary>
    public override void Write(byte[] buffer, int offset, int count)
    {
        ValidateBufferArguments(buffer, offset, count);
        Write(buffer.AsSpan(offset, count));
    }

    /// <summary>Buffers the bytes and writes every chunk that becomes full.</summary>
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        while (!buffer.IsEmpty)
        {
            int n = Math.Min(buffer.Length, _plain.Length - _buffered);
            buffer[..n].CopyTo(_plain.AsSpan(_buffered));
            _buffered += n;
            buffer = buffer[n..];
            // A full chunk goes out at once as non-final; only Dispose knows which chunk is last,
            // so the final chunk always holds fewer than chunkSize bytes (maybe none).
            if (_buffered == _plain.Length) WriteChunk(final: false);
        }
    }

    /// <summary>Flushes the inner stream only: a partial chunk in mid-file would break the fixed layout,
    /// so buffered bytes wait until their chunk is full or the stream is disposed.</summary>
    public override void Flush()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _inner.Flush();
    }

    /// <summary>Writes the final chunk (the remainder, possibly empty) and closes the inner stream unless leaveOpen.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            try { WriteChunk(final: true); _inner.Flush(); }
            finally
            {
                _codec.Dispose();
                CryptographicOperations.ZeroMemory(_plain);
                if (!_leaveOpen) _inner.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    private void WriteChunk(bool final)
    {
        _codec.Seal(_chunkIndex++, final, _plain.AsSpan(0, _buffered), _sealed);
        _inner.Write(_sealed, 0, _buffered + ArchiveFormat.TagSize);
        _buffered = 0;
    }
}

/// <summary>Constants and key derivation of the .xvb format, shared by both streams.</summary>
internal static class ArchiveFormat
{
    public static ReadOnlySpan<byte> Magic => "FVGA"u8;
    public const byte Version = 1, FlagEncrypted = 1;
    public const int HeaderSize = 74, SaltSize = 16, NonceSize = 12, VerifierSize = 32, KeySize = 32, TagSize = 16;
    // Upper bounds keep a damaged header from causing huge allocations or a PBKDF2 run of hours.
    public const int MaxChunkSize = 64 * 1024 * 1024, MaxIterations = 10_000_000;

    /// <summary>Derives the AES key from the header's salt and writes the password verifier. Both come
    /// from one PBKDF2 run, so testing a password against the verifier is as slow as deriving the key.</summary>
    public static byte[] DeriveKey(string password, ReadOnlySpan<byte> header, int iterations, Span<byte> verifier)
    {
        var both = Rfc2898DeriveBytes.Pbkdf2(password, header.Slice(14, SaltSize).ToArray(), iterations,
            HashAlgorithmName.SHA256, KeySize + VerifierSize);
        both.AsSpan(KeySize, VerifierSize).CopyTo(verifier);
        var key = both[..KeySize];
        CryptographicOperations.ZeroMemory(both);
        return key;
    }
}

/// <summary>
/// Seals and opens single chunks. The associated data is the whole header plus the chunk index and a
/// final flag, so a changed header, reordered, dropped or appended chunks all fail authentication.
/// Without a key, a truncated SHA-256 over the same associated data and the data stands in for the
/// GCM tag, so damage and truncation of unencrypted archives are still caught.
/// </summary>
internal sealed class ChunkCodec : IDisposable
{
    private readonly AesGcm? _aes;
    private readonly IncrementalHash? _hash;
    private readonly byte[] _nonce = new byte[ArchiveFormat.NonceSize];
    private readonly byte[] _aad = new byte[ArchiveFormat.HeaderSize + 9];

    /// <summary>Takes ownership of <paramref name="key"/> (zeroed here); null means unencrypted.</summary>
    public ChunkCodec(byte[]? key, ReadOnlySpan<byte> header)
    {
        header[..ArchiveFormat.HeaderSize].CopyTo(_aad);
        if (key is null) { _hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256); return; }
        _aes = new AesGcm(key, ArchiveFormat.TagSize);
        CryptographicOperations.ZeroMemory(key);
    }

    /// <summary>Writes data then tag to <paramref name="output"/> (plain.Length + TagSize bytes).</summary>
    public void Seal(long index, bool final, ReadOnlySpan<byte> plain, Span<byte> output)
    {
        Prepare(index, final);
        var tag = output.Slice(plain.Length, ArchiveFormat.TagSize);
        if (_aes is not null) _aes.Encrypt(_nonce, plain, output[..plain.Length], tag, _aad);
        else { plain.CopyTo(output); Checksum(plain, tag); }
    }

    /// <summary>Checks data+tag and writes the plaintext; false when the chunk is not authentic.</summary>
    public bool TryOpen(long index, bool final, ReadOnlySpan<byte> stored, Span<byte> plain)
    {
        Prepare(index, final);
        int len = stored.Length - ArchiveFormat.TagSize;
        if (_aes is not null)
        {
            try { _aes.Decrypt(_nonce, stored[..len], stored[len..], plain[..len], _aad); return true; }
            catch (CryptographicException) { return false; }
        }
        Span<byte> expected = stackalloc byte[ArchiveFormat.TagSize];
        Checksum(stored[..len], expected);
        if (!CryptographicOperations.FixedTimeEquals(expected, stored[len..])) return false;
        stored[..len].CopyTo(plain);
        return true;
    }

    public void Dispose() { _aes?.Dispose(); _hash?.Dispose(); }

    // Nonce = nonce base XOR the chunk index in its last 8 bytes: unique per chunk within a file,
    // and the random salt already gives every file its own key.
    private void Prepare(long index, bool final)
    {
        _aad.AsSpan(30, ArchiveFormat.NonceSize).CopyTo(_nonce);
        var tail = _nonce.AsSpan(ArchiveFormat.NonceSize - 8);
        BinaryPrimitives.WriteUInt64LittleEndian(tail, BinaryPrimitives.ReadUInt64LittleEndian(tail) ^ (ulong)index);
        BinaryPrimitives.WriteInt64LittleEndian(_aad.AsSpan(ArchiveFormat.HeaderSize), index);
        _aad[^1] = final ? (byte)1 : (byte)0;
    }

    private void Checksum(ReadOnlySpan<byte> data, Span<byte> tag)
    {
        Span<byte> hash = stackalloc byte[32];
        _hash!.AppendData(_aad);
        _hash.AppendData(data);
        _hash.GetHashAndReset(hash);
        hash[..ArchiveFormat.TagSize].CopyTo(tag);
    }
}
