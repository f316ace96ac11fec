/*
 * Checks DeviceKeyStore.GetOrCreate with byte reversal passed as both the protect and unprotect
 * function. The first call mints a GUID string and stores it protected, and a later store on the
 * same path reads it back. A stored key that cannot be read raises DeviceKeyUnavailableException
 * and leaves the file as it was. A key written by another process first is the one returned.
 */
using DORDEDOR.Utilities;

namespace DORDEDOR.Tests;

public class DeviceKeyStoreTests
{
    private readonly string _path = Path.Combine(TestEnvironment.Root, "device-key", Guid.NewGuid().ToString("N"), "device.key");

    // A stand-in for DPAPI that a plain read can tell apart from the key.
    private static byte[] Protect(byte[] b) => b.Reverse().ToArray();

    private DeviceKeyStore Store(Func<byte[], byte[]>? unprotect = null, Func<byte[], byte[]>? protect = null)
        => new(_path, protect ?? Protect, unprotect ?? Protect);

    [Fact]
    public void The_first_key_is_minted_protected_and_read_back_by_the_next_launch()
    {
        var key = Store().GetOrCreate();

        Assert.True(Guid.TryParse(key, out _));
        Assert.NotEqual(key, File.ReadAllText(_path));
        Assert.Equal(key, Store().GetOrCreate());
        // Only the key file is left in its folder, so no temporary file remains after the write.
        Assert.Equal(new[] { _path }, Directory.GetFiles(Path.GetDirectoryName(_path)!));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void A_stored_key_that_cannot_be_read_is_never_replaced(bool unprotectThrows)
    {
        Store().GetOrCreate();
        var stored = File.ReadAllBytes(_path);

        var ex = Assert.Throws<DeviceKeyUnavailableException>(() => Store(
            unprotect: b => unprotectThrows ? throw new System.Security.Cryptography.CryptographicException() : "garbage"u8.ToArray())
            .GetOrCreate());

        Assert.Equal(DeviceKeyUnavailableException.UserMessage, ex.Message);
        Assert.Equal(stored, File.ReadAllBytes(_path));
    }

    [Fact]
    public void When_another_process_installs_a_key_first_theirs_is_used()
    {
        var theirs = Guid.NewGuid().ToString();
        // The protect callback runs while GetOrCreate is creating its own key, so the other file
        // is already in place when this store tries to install its own.
        var store = Store(protect: b =>
        {
            // The other process wins the race while this one is still writing its own file.
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllBytes(_path, Protect(System.Text.Encoding.UTF8.GetBytes(theirs)));
            return Protect(b);
        });

        Assert.Equal(theirs, store.GetOrCreate());
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(_path)!));
    }
}
