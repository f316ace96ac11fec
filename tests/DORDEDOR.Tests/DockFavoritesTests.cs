using DORDEDOR.Views;

namespace DORDEDOR.Tests;

public class DockFavoritesTests
{
    [Fact]
    public void Toggling_a_loop_saves_it_and_toggling_again_removes_it()
    {
        DockFavorites.ToggleAndSave("fav-loop");
        Assert.Contains("fav-loop", DockFavorites.Load());
        DockFavorites.ToggleAndSave("fav-loop");
        Assert.DoesNotContain("fav-loop", DockFavorites.Load());
    }
}
