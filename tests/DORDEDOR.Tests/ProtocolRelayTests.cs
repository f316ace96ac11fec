/*
 * Checks that ProtocolRelay.Send delivers each URL to the callback that Listen registered on the
 * same pipe name, waiting up to ten seconds for both to arrive.
 */
using DORDEDOR.Services;

namespace DORDEDOR.Tests;

public class ProtocolRelayTests
{
    [Fact]
    public async Task Every_url_sent_reaches_the_listener()
    {
        // A fresh GUID per run keeps this pipe name from meeting any other listener.
        var pipe = "dordedor-test-" + Guid.NewGuid().ToString("N");
        var received = new List<string>();
        var both = new TaskCompletionSource();
        ProtocolRelay.Listen(pipe, url =>
        {
            // The list is locked because the callback may run for both connections at once.
            lock (received)
            {
                received.Add(url);
                if (received.Count == 2) both.TrySetResult();
            }
        });

        ProtocolRelay.Send(pipe, "dordedor://checkout?status=success", 5000);
        ProtocolRelay.Send(pipe, "dordedor://checkout?status=cancel", 5000);

        await both.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Each connection is read on its own, so the two may arrive in either order.
        Assert.Equal(new[] { "dordedor://checkout?status=cancel", "dordedor://checkout?status=success" }, received.Order());
    }
}
