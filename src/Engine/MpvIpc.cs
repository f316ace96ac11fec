using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace DORDEDOR.Engine;

/// <summary>
/// One request per connection over mpv's JSON IPC pipe (<c>--input-ipc-server</c>). Nothing here
/// throws: a missing pipe, a timeout or an error reply all read as a failure.
/// </summary>
public static class MpvIpc
{
    private const int RequestId = 1;

    /// <summary>Runs a command; true when mpv answers "success" within the timeout.</summary>
    public static async Task<bool> SendAsync(string pipeName, int timeoutMs, params object[] command)
        => await RequestAsync(pipeName, timeoutMs, command) is not null;

    /// <summary>A numeric property such as <c>time-pos</c>, or null when mpv has none or can't be reached.</summary>
    public static async Task<double?> GetDoubleAsync(string pipeName, string property)
        => await RequestAsync(pipeName, 1000, new object[] { "get_property", property }) is { } reply
           && reply.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Number
            ? data.GetDouble()
            : null;

    private static async Task<JsonElement?> RequestAsync(string pipeName, int timeoutMs, object[] command)
    {
        try
        {
            using var timeout = new CancellationTokenSource(timeoutMs);
            using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(timeout.Token);
            var request = JsonSerializer.Serialize(new { command, request_id = RequestId }) + "\n";
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(request), timeout.Token);
            using var reader = new StreamReader(pipe);
            // mpv writes event lines on the same connection; only the line carrying the request id
            // answers this command.
            while (await reader.ReadLineAsync(timeout.Token) is { } line)
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (root.TryGetProperty("request_id", out var id) && id.GetInt32() == RequestId)
                    return root.TryGetProperty("error", out var error) && error.GetString() == "success"
                        ? root.Clone()
                        : null;
            }
        }
        // A player that is gone, still starting or too slow is an ordinary answer here: no reply.
        catch { }
        return null;
    }
}
