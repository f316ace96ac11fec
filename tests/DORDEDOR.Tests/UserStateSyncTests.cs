/*
 * Checks NormalizeForSync. No loop syncs as two empty strings, a catalog loop keeps its id and its
 * catalog name, and an unknown id keeps its id with an empty name.
 */
using DORDEDOR.Models;
using DORDEDOR.Services;

namespace DORDEDOR.Tests;

public class UserStateSyncTests
{
    private static readonly Loop[] Catalog = { new("loop-1", "Dusk", "", true, Array.Empty<string>(), 0) };

    [Theory]
    [InlineData(null, "", "")]
    [InlineData("loop-1", "loop-1", "Dusk")]
    [InlineData("import-7", "import-7", "")]
    public void The_synced_id_and_name(string? loopId, string id, string name)
        => Assert.Equal((id, name), UserStateSync.NormalizeForSync(loopId, Catalog));
}
