/*
 * Checks DecryptedTempRegistry's reference counting of decrypted temp files keyed by a name and a
 * stamp. Concurrent acquires of one key share a single decrypt, each Release drops one reference
 * and the last one deletes the file, and a new stamp or a deleted temp leads to a new decrypt. A
 * throwing decrypt leaves neither a file nor an entry. The Decrypt helper counts its calls and
 * sleeps 50 ms so that racing acquires overlap.
 */
using DORDEDOR.Cache;

namespace DORDEDOR.Tests;

public class DecryptedTempRegistryTests
{
    private readonly string _dir = Directory.CreateDirectory(
        Path.Combine(TestEnvironment.Root, "temps", Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Incremented through Interlocked because Decrypt runs on several threads at once.
    /// </summary>
    private int _decrypts;

    private void Decrypt(string path)
    {
        Interlocked.Increment(ref _decrypts);
        Thread.Sleep(50);
        File.WriteAllText(path, "video");
    }

    [Fact]
    public void Concurrent_acquires_share_one_decrypt_and_the_last_release_deletes_it()
    {
        var registry = new DecryptedTempRegistry(_dir);
        var paths = new string[4];
        using var start = new Barrier(paths.Length);
        var threads = Enumerable.Range(0, paths.Length).Select(i => new Thread(() =>
        {
            // The barrier lets all four threads go together, so their Acquire calls race for the
            // same key.
            start.SignalAndWait();
            paths[i] = registry.Acquire("neon", "v1", Decrypt);
        })).ToList();
        threads.ForEach(t => t.Start());
        threads.ForEach(t => t.Join());

        Assert.Equal(1, _decrypts);
        var path = Assert.Single(paths.Distinct());
        // Three releases of the four references return true and leave the file; the fourth deletes
        // it, and a fifth finds nothing to release.
        foreach (var _ in paths.Skip(1)) Assert.True(registry.Release(path));
        Assert.True(File.Exists(path));
        Assert.True(registry.Release(path));
        Assert.False(File.Exists(path));
        Assert.False(registry.Release(path));
        Assert.Equal(0, registry.Count);
    }

    [Fact]
    public void A_new_stamp_decrypts_afresh_while_the_old_temp_lives_until_released()
    {
        var registry = new DecryptedTempRegistry(_dir);
        var old = registry.Acquire("neon", "v1", Decrypt);
        var fresh = registry.Acquire("neon", "v2", Decrypt);

        Assert.NotEqual(old, fresh);
        Assert.True(registry.Release(old));
        Assert.False(File.Exists(old));
        // Releasing the old temp leaves the key pointing at the new one.
        Assert.Equal(fresh, registry.Acquire("neon", "v2", Decrypt));
        Assert.Equal(2, _decrypts);
    }

    [Fact]
    public void A_wiped_temp_is_decrypted_again()
    {
        var registry = new DecryptedTempRegistry(_dir);
        var first = registry.Acquire("neon", "v1", Decrypt);
        // The file is deleted without the registry's knowledge; the next Acquire for the same key
        // and stamp finds it missing and decrypts to a new path.
        File.Delete(first);

        var second = registry.Acquire("neon", "v1", Decrypt);

        Assert.NotEqual(first, second);
        Assert.True(File.Exists(second));
        Assert.Equal(2, _decrypts);
    }

    [Fact]
    public void A_failed_decrypt_leaves_no_partial_file_and_no_entry()
    {
        var registry = new DecryptedTempRegistry(_dir);

        Assert.Throws<InvalidDataException>(() => registry.Acquire("neon", "v1", part =>
        {
            File.WriteAllText(part, "half");
            throw new InvalidDataException();
        }));

        Assert.Empty(Directory.GetFiles(_dir));
        Assert.Equal(0, registry.Count);
    }
}
