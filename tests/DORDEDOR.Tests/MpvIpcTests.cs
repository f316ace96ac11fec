using System.IO.Pipes;
using DORDEDOR.Engine;

namespace DORDEDOR.Tests;

public class MpvIpcTests
{
    /// <summary>Answers one request with the given lines and returns the request it read.</summary>
    private static Task<string?> Serve(string pipe, string replies) => Task.Run(async () =>
    {
        await using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        await server.WaitForConnectionAsync();
        using var reader = new StreamReader(server, leaveOpen: true);
        var request = await reader.ReadLineAsync();
        await using var writer = new StreamWriter(server, leaveOpen: true) { AutoFlush = true };
        await writer.WriteAsync(replies);
        return request;
    });

    [Fact]
    public async Task The_reply_is_read_past_mpv_event_lines()
    {
        var pipe = "dordedor-test-" + Guid.NewGuid().ToString("N");
        var served = Serve(pipe, "{\"event\":\"playback-restart\"}\n{\"data\":12.5,\"request_id\":1,\"error\":\"success\"}\n");
        Assert.Equal(12.5, await MpvIpc.GetDoubleAsync(pipe, "time-pos"));
        Assert.Equal("{\"command\":[\"get_property\",\"time-pos\"],\"request_id\":1}", await served);
    }

    [Fact]
    public async Task An_error_reply_or_a_missing_pipe_is_a_failure()
    {
        var pipe = "dordedor-test-" + Guid.NewGuid().ToString("N");
        var served = Serve(pipe, "{\"request_id\":1,\"error\":\"property unavailable\"}\n");
        Assert.False(await MpvIpc.SendAsync(pipe, 2000, "screenshot-to-file", "x.jpg", "window"));
        await served;
        Assert.Null(await MpvIpc.GetDoubleAsync(pipe + "-gone", "time-pos"));
    }
}
