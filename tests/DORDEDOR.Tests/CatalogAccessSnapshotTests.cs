using DORDEDOR.Models;

namespace DORDEDOR.Tests;

public class CatalogAccessSnapshotTests
{
    private static Loop Paid(string id) => new(id, "Loop " + id, "https://img/" + id, false, ["night"], 1);

    private static string SnapshotPath() =>
        Path.Combine(TestEnvironment.Root, "snapshot-" + Guid.NewGuid().ToString("N"), "catalog-access.json");

    [Fact]
    public void A_saved_catalog_is_found_after_a_reload()
    {
        var path = SnapshotPath();
        new CatalogAccessSnapshot(path).Save([Paid("a"), Paid("b")]);

        var reloaded = new CatalogAccessSnapshot(path);
        Assert.Equal("Loop b", reloaded.Find("b")?.Name);
        Assert.False(reloaded.Find("b")!.Free);
        Assert.Null(reloaded.Find("c"));
    }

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
