using DORDEDOR.Utilities;

namespace DORDEDOR.Tests;

[Collection("StandIn")]
public class CrashReporterTests
{
    [Fact]
    public async Task A_captured_crash_is_uploaded_and_then_deleted()
    {
        await StandInFixture.SignInSharedAsync();
        var crashes = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORDEDOR", "crashes");
        CrashReporter.Capture(new InvalidOperationException("stand-in crash"));
        Assert.NotEmpty(Directory.GetFiles(crashes, "*.json"));

        // The upload waits 8 s for sign-in before it starts; a report is deleted only after a 2xx.
        CrashReporter.UploadPendingInBackground();
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (Directory.GetFiles(crashes, "*.json").Length > 0 && DateTime.UtcNow < deadline)
            await Task.Delay(250);
        Assert.Empty(Directory.GetFiles(crashes, "*.json"));
    }
}
