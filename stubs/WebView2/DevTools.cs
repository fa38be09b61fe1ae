// Stands in for WebView2's link to its browser: one DevTools protocol socket to Chromium.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

/// <summary>
/// Commands and events of every target share the browser's socket, told apart by session id.
/// </summary>
sealed class DevTools
{
    readonly ClientWebSocket socket = new();
    readonly SemaphoreSlim sending = new(1, 1);
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    int lastId;
    /// <summary>
    /// Raised on the socket's thread with the method, the session id (null for the browser) and params.
    /// </summary>
    public event Action<string, string?, JsonElement>? Event;

    public static async Task<DevTools> ConnectAsync(Uri address) {
        var devTools = new DevTools();
        await devTools.socket.ConnectAsync(address, default);
        _ = Task.Run(devTools.ReceiveAsync);
        return devTools;
    }

    /// <summary>
    /// Sends parameters given as JSON text; the answer's result, or an error the protocol returned.
    /// Continuations leave the caller's context, so a UI thread may block on the answer.
    /// </summary>
    public async Task<JsonElement> SendAsync(string method, string parameters, string? session = null) {
        var id = Interlocked.Increment(ref lastId);
        var answer = pending[id] = new(TaskCreationOptions.RunContinuationsAsynchronously);
        var message = Encoding.UTF8.GetBytes($"{{\"id\":{id},\"method\":\"{method}\",\"params\":{parameters}" +
            (session == null ? "}" : $",\"sessionId\":\"{session}\"}}"));
        await sending.WaitAsync().ConfigureAwait(false);
        try {
            await socket.SendAsync(new(message), WebSocketMessageType.Text, true, default).ConfigureAwait(false);
        } finally {
            sending.Release();
        }
        return await answer.Task.ConfigureAwait(false);
    }

    async Task ReceiveAsync() {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open) {
            var part = await socket.ReceiveAsync(new(buffer), default);
            message.Write(buffer, 0, part.Count);
            if (!part.EndOfMessage) continue;
            var root = JsonDocument.Parse(message.ToArray()).RootElement;
            message.SetLength(0);
            if (root.TryGetProperty("id", out var id) && pending.TryRemove(id.GetInt32(), out var answer)) {
                if (root.TryGetProperty("error", out var error))
                    answer.SetException(new InvalidOperationException(error.GetProperty("message").GetString()));
                else answer.SetResult(root.GetProperty("result"));
            } else if (root.TryGetProperty("method", out var name)) {
                Event?.Invoke(name.GetString()!,
                    root.TryGetProperty("sessionId", out var session) ? session.GetString() : null,
                    root.GetProperty("params"));
            }
        }
    }
}
