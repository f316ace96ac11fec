using System.IO;
using System.IO.Pipes;

namespace DORDEDOR.Services;

/// <summary>
/// Hands a <c>dordedor://</c> URL from a second launch to the running instance over a named pipe:
/// one line of text per connection.
/// </summary>
public static class ProtocolRelay
{
    /// <summary>The pipe the running instance listens on.</summary>
    public const string DefaultPipeName = "DORDEDOR.ProtocolRelay";

    /// <summary>
    /// Sends <paramref name="url"/> to the listener, waiting up to <paramref name="timeoutMs"/> for
    /// it. A failure is logged, never thrown: the sending instance exits either way.
    /// </summary>
    public static void Send(string pipeName, string url, int timeoutMs)
    {
        try
        {
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            pipe.Connect(timeoutMs);
            using var writer = new StreamWriter(pipe);
            writer.WriteLine(url);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[ProtocolRelay] send failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Listens on a background task for as long as the process lives and passes each URL received
    /// to <paramref name="onUrl"/>, on a pipe thread.
    /// </summary>
    public static void Listen(string pipeName, Action<string> onUrl)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var pipe = NewServer(pipeName);
                while (true)
                {
                    try
                    {
                        await pipe.WaitForConnectionAsync();
                    }
                    catch (IOException ex)
                    {
                        // A connection that breaks off costs only itself.
                        Console.Error.WriteLine($"[ProtocolRelay] connection failed: {ex.Message}");
                        pipe.Dispose();
                        pipe = NewServer(pipeName);
                        continue;
                    }
                    // The next instance exists before this one is read and closed, so a sender
                    // that comes meanwhile still finds the pipe.
                    var connected = pipe;
                    pipe = NewServer(pipeName);
                    _ = ReceiveAsync(connected, onUrl);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[ProtocolRelay] listening ended: {ex.Message}");
            }
        });
    }

    private static NamedPipeServerStream NewServer(string pipeName) => new(pipeName, PipeDirection.In,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private static async Task ReceiveAsync(NamedPipeServerStream pipe, Action<string> onUrl)
    {
        try
        {
            using var reader = new StreamReader(pipe);
            if (await reader.ReadLineAsync() is { Length: > 0 } url)
                onUrl(url);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[ProtocolRelay] receive failed: {ex.Message}");
        }
    }
}
