using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DORDEDOR.Cache;

/// <summary>
/// Encrypts cached videos at rest with a key bound to the account and this device. The file
/// format is a magic header and a random nonce prefix, then chunks of AES-GCM: each chunk is its
/// plaintext length, the ciphertext and the tag, so a large video never sits in memory whole.
/// </summary>
public static class Crypto
{
    private static readonly byte[] Magic = "DDCHUNK1"u8.ToArray();
    private const int ChunkSize = 1 << 20;
    private const int PrefixSize = 8;
    private const int TagSize = 16;

    /// <summary>The 256-bit file key for this account on this device (HKDF-SHA256).</summary>
    public static byte[] DeriveKey(string uid, string deviceUuid) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(deviceUuid), 32,
            salt: Encoding.UTF8.GetBytes(uid), info: "DORDEDOR cache key"u8.ToArray());

    /// <summary>True when the file starts with the chunked format's header.</summary>
    public static bool IsChunkedFormat(string path)
    {
        using var fs = File.OpenRead(path);
        var header = new byte[Magic.Length];
        return fs.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length
               && header.AsSpan().SequenceEqual(Magic);
    }

    /// <summary>Encrypts <paramref name="src"/> into <paramref name="dst"/>, overwriting it.</summary>
    public static void EncryptFileChunked(string src, string dst, byte[] key)
    {
        using var input = File.OpenRead(src);
        using var output = File.Create(dst);
        using var aes = new AesGcm(key, TagSize);
        var prefix = RandomNumberGenerator.GetBytes(PrefixSize);
        output.Write(Magic);
        output.Write(prefix);

        var plain = new byte[ChunkSize];
        var cipher = new byte[ChunkSize];
        var tag = new byte[TagSize];
        var length = new byte[4];
        uint index = 0;
        // An empty source still gets one (empty) final chunk, so every file ends with one.
        do
        {
            int read = input.ReadAtLeast(plain, ChunkSize, throwOnEndOfStream: false);
            bool final = input.Position == input.Length;
            aes.Encrypt(Nonce(prefix, index++), plain.AsSpan(0, read), cipher.AsSpan(0, read), tag, FinalFlag(final));
            BinaryPrimitives.WriteInt32LittleEndian(length, read);
            output.Write(length);
            output.Write(cipher, 0, read);
            output.Write(tag);
            if (final) break;
        } while (true);
    }

    /// <summary>
    /// Encrypts into <c>dst + ".new"</c> and then moves it over <paramref name="dst"/>, so a crash
    /// never leaves a half-written file under the real name.
    /// </summary>
    public static void EncryptFileReplacing(string src, string dst, byte[] key)
    {
        var staged = dst + ".new";
        try
        {
            EncryptFileChunked(src, staged, key);
            File.Move(staged, dst, overwrite: true);
        }
        catch
        {
            try { File.Delete(staged); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Decrypts <paramref name="src"/> into <paramref name="dst"/>. A wrong key, or a changed,
    /// reordered, cut or appended byte, throws.
    /// </summary>
    public static void DecryptFileChunked(string src, string dst, byte[] key)
    {
        using var input = File.OpenRead(src);
        var header = new byte[Magic.Length + PrefixSize];
        input.ReadExactly(header);
        if (!header.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            throw new CryptographicException("Not an encrypted cache file.");
        var prefix = header[Magic.Length..];

        using var output = File.Create(dst);
        using var aes = new AesGcm(key, TagSize);
        var cipher = new byte[ChunkSize];
        var plain = new byte[ChunkSize];
        var tag = new byte[TagSize];
        var length = new byte[4];
        uint index = 0;
        bool final;
        do
        {
            input.ReadExactly(length);
            int size = BinaryPrimitives.ReadInt32LittleEndian(length);
            if (size < 0 || size > ChunkSize) throw new CryptographicException("Corrupt chunk length.");
            input.ReadExactly(cipher, 0, size);
            input.ReadExactly(tag);
            // The writer marks only its last chunk final, so a cut or extended file fails the tag.
            final = input.Position == input.Length;
            aes.Decrypt(Nonce(prefix, index++), cipher.AsSpan(0, size), tag, plain.AsSpan(0, size), FinalFlag(final));
            output.Write(plain, 0, size);
        } while (!final);
    }

    // The chunk index in the nonce makes a reordered chunk fail its tag.
    private static byte[] Nonce(byte[] prefix, uint index)
    {
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(PrefixSize), index);
        return nonce;
    }

    private static byte[] FinalFlag(bool final) => [final ? (byte)1 : (byte)0];
}
