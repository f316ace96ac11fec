/*
 * Checks that saving an empty catalog keeps the loops saved before it, both in the same instance
 * and in a new instance reading the same file.
 */
using DORDEDOR.Models;

namespace DORDEDOR.Tests;

public class CatalogAccessSnapshotTests
{
    private static Loop Paid(string id) => new(id, "Loop " + id, "https://img/" + id, false, ["night"], 1);

    /// <summary>
    /// A new folder per call keeps instances in different tests from sharing one file.
    /// </summary>
    private static string SnapshotPath() =>
        Path.Combine(TestEnvironment.Root, "snapshot-" + Guid.NewGuid().ToString("N"), "catalog-access.json");

    [Fact]
    public void An_empty_catalog_keeps_the_last_one()
    {
        var path = SnapshotPath();
        var snapshot = new CatalogAccessSnapshot(path);
        snapshot.Save([Paid("a")]);
        snapshot.Save([]);

        Assert.NotNull(snapshot.Find("a"));
        Assert.NotNull(new CatalogAccessSnapshot(path).Find("a"));
    }
}
