/*
 * Tests DownloadSource, which resolves a download URL from a permanent link and an optional
 * variant by minting a token link through a supplied async delegate. The _mints counter records
 * each delegate call. The tests show when a token is minted, that a failure or timeout falls back
 * to the permanent URL and clears Variant for later calls, and that without a permanent URL the
 * failure is rethrown.
 */
using DORDEDOR.Cache;
using DORDEDOR.Services;

namespace DORDEDOR.Tests;

public class DownloadSourceTests
{
    private const string Permanent = "https://media.example/loops/neon.mp4";
    private static readonly Uri Token = new("https://media.example/t/abc");
    private int _mints;

    [Fact]
    public async Task A_variant_resolves_to_its_token_link()
    {
        // The minted link is the variant resolved against the token base, so the result proves the
        // variant reached the delegate.
        var source = new DownloadSource(Permanent, "4k", v => { _mints++; return Task.FromResult(new Uri(Token, v)); });

        Assert.Equal(new Uri(Token, "4k"), await source.ResolveAsync());
        Assert.Equal("4k", source.Variant);
    }

    [Fact]
    public async Task Without_a_variant_no_token_is_minted()
    {
        var source = new DownloadSource(Permanent, null, _ => { _mints++; return Task.FromResult(Token); });

        Assert.Equal(new Uri(Permanent), await source.ResolveAsync());
        Assert.Equal(0, _mints);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_failing_or_hanging_token_falls_back_to_the_permanent_url_for_good(bool hangs)
    {
        // In the hanging case the task never completes, so only the 50 ms timeout ends the wait.
        var source = new DownloadSource(Permanent, "4k", _ =>
        {
            _mints++;
            return hangs ? new TaskCompletionSource<Uri>().Task
                         : Task.FromException<Uri>(new CloudFunctionsHttpException("downloadToken", 500, "boom"));
        }, TimeSpan.FromMilliseconds(50));

        Assert.Equal(new Uri(Permanent), await source.ResolveAsync());
        Assert.Null(source.Variant);
        // A second resolve reuses the fallback, and the count stays at one mint.
        Assert.Equal(new Uri(Permanent), await source.ResolveAsync());
        Assert.Equal(1, _mints);
    }

    [Fact]
    public async Task Without_a_permanent_url_a_token_failure_reaches_the_caller()
    {
        // With a null permanent URL there is nothing to fall back to.
        var source = new DownloadSource(null!, "4k",
            _ => Task.FromException<Uri>(new CloudFunctionsHttpException("downloadToken", 403, "paid")));

        var ex = await Assert.ThrowsAsync<CloudFunctionsHttpException>(source.ResolveAsync);
        Assert.Equal(403, ex.StatusCode);
    }
}
