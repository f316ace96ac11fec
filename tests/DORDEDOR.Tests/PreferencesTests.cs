using System.Text.Json;
using DORDEDOR.Auth;

namespace DORDEDOR.Tests;

public class PreferencesTests
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DORDEDOR", "preferences.json");

    // What a fresh load of the app would find in the file.
    private static Dictionary<string, string> Reloaded() =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath))!;

    [Fact]
    public void A_value_set_is_in_the_file_a_fresh_load_reads()
    {
        Preferences.Set("test.kept", "True");
        Assert.Equal("True", Preferences.Get("test.kept"));
        Assert.Equal("True", Reloaded()["test.kept"]);
    }

    [Fact]
    public void A_removed_value_is_gone_now_and_after_a_reload()
    {
        Preferences.Set("test.removed", "1");
        Preferences.Remove("test.removed");
        Assert.Null(Preferences.Get("test.removed"));
        Assert.False(Reloaded().ContainsKey("test.removed"));
    }
}
