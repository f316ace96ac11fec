/*
 * Round-trips random data through Crypto's chunked file format. It checks that decryption throws
 * for a key derived from another uid and for a file cut after its first chunk, and that
 * IsChunkedFormat tells encrypted files from others. The key from DeriveKey is shared by all
 * tests, and each test writes into a new folder of its own.
 */
using System.Security.Cryptography;
using DORDEDOR.Cache;

namespace DORDEDOR.Tests;

public class CryptoTests
{
    private static readonly byte[] Key = Crypto.DeriveKey("uid-1", "device-1");

    private static string Folder()
    {
        var dir = Path.Combine(TestEnvironment.Root, "crypto-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // More than one chunk, so the chunk boundary is crossed.
    private static byte[] Video() => RandomNumberGenerator.GetBytes((1 << 20) + 12345);

    [Fact]
    public void A_file_comes_back_as_it_was_encrypted()
    {
        var dir = Folder();
        var plain = Video();
        File.WriteAllBytes(Path.Combine(dir, "a.mp4"), plain);
        // After EncryptFileReplacing returns, no file with a .new suffix may remain beside the
        // output.
        Crypto.EncryptFileReplacing(Path.Combine(dir, "a.mp4"), Path.Combine(dir, "a.enc"), Key);
        Assert.False(File.Exists(Path.Combine(dir, "a.enc.new")));
        Crypto.DecryptFileChunked(Path.Combine(dir, "a.enc"), Path.Combine(dir, "b.mp4"), Key);
        Assert.Equal(plain, File.ReadAllBytes(Path.Combine(dir, "b.mp4")));
    }

    [Theory]
    [InlineData("wrong key")]
    [InlineData("cut after the first chunk")]
    public void A_wrong_key_or_a_tampered_file_is_refused(string fault)
    {
        var dir = Folder();
        var enc = Path.Combine(dir, "a.enc");
        File.WriteAllBytes(Path.Combine(dir, "a.mp4"), Video());
        Crypto.EncryptFileChunked(Path.Combine(dir, "a.mp4"), enc, Key);
        var key = Key;
        var bytes = File.ReadAllBytes(enc);
        if (fault == "wrong key") key = Crypto.DeriveKey("uid-2", "device-1");
        // Header (16 bytes), then the first chunk's length, its megabyte and its tag.
        if (fault == "cut after the first chunk") File.WriteAllBytes(enc, bytes[..(16 + 4 + (1 << 20) + 16)]);

        Assert.ThrowsAny<CryptographicException>(() => Crypto.DecryptFileChunked(enc, Path.Combine(dir, "b.mp4"), key));
    }

    [Fact]
    public void Only_the_chunked_format_is_recognised()
    {
        var dir = Folder();
        File.WriteAllBytes(Path.Combine(dir, "a.mp4"), Video());
        File.WriteAllBytes(Path.Combine(dir, "short.enc"), [1, 2]);
        Crypto.EncryptFileChunked(Path.Combine(dir, "a.mp4"), Path.Combine(dir, "a.enc"), Key);

        Assert.True(Crypto.IsChunkedFormat(Path.Combine(dir, "a.enc")));
        Assert.False(Crypto.IsChunkedFormat(Path.Combine(dir, "a.mp4")));
        // A two-byte file is shorter than the 16-byte header, and the .mp4 holds raw random bytes;
        // neither may read as chunked.
        Assert.False(Crypto.IsChunkedFormat(Path.Combine(dir, "short.enc")));
    }
}
