/*
 * Checks ProtocolLink.Parse. Only the dordedor scheme with the checkout host, with or without a
 * trailing slash, gives a link; its status comes from the query, and it counts as completed only
 * for success. Any other scheme, host or plain argument gives null.
 */
using DORDEDOR.Services;

namespace DORDEDOR.Tests;

public class ProtocolLinkTests
{
    [Theory]
    [InlineData("dordedor://checkout?status=success", "success", true)]
    [InlineData("dordedor://checkout/?status=cancel", "cancel", false)]
    public void A_checkout_return_is_completed_only_on_success(string url, string status, bool completed)
    {
        var link = ProtocolLink.Parse(url);
        Assert.NotNull(link);
        Assert.True(link.IsCheckout);
        Assert.Equal(status, link.Status);
        Assert.Equal(completed, link.IsCompletedCheckout);
    }

    [Theory]
    [InlineData("https://checkout?status=success")]
    [InlineData("dordedor://settings?status=success")]
    [InlineData("--background")]
    public void Anything_but_a_checkout_link_is_no_link(string input)
        => Assert.Null(ProtocolLink.Parse(input));
}
