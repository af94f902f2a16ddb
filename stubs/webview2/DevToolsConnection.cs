/*
 * Stand-in for the WebView2 runtime: one WebSocket to Chromium's DevTools endpoint. Commands carry
 * an id and, for a page, a flat sessionId; replies complete the command's task, and events are
 * handed on with their session. Messages of any size are read whole.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

internal sealed class DevToolsConnection : IDisposable
{
    private readonly ClientWebSocket _ws = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<string>> _pending = new();
    private int _nextId;

    /// <summary>事件：sessionId（浏览器级为 null）、方法名、params 的 JSON。在接收线程上调用。</summary>
    public event Action<string?, string, string>? EventReceived;

    public static async Task<DevToolsConnection> ConnectAsync(Uri uri)
    {
        var c = new DevToolsConnection();
        await c._ws.ConnectAsync(uri, CancellationToken.None).ConfigureAwait(false);
        _ = Task.Run(c.ReceiveLoopAsync);
        return c;
    }

    /// <summary>发一条命令，返回 result 的 JSON；协议错误抛 InvalidOperationException。</summary>
    public async Task<string> SendAsync(string method, string? paramsJson, string? sessionId = null)
    {
        var id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        var msg = "{\"id\":" + id + ",\"method\":" + JsonSerializer.Serialize(method)
                  + ",\"params\":" + (string.IsNullOrWhiteSpace(paramsJson) ? "{}" : paramsJson)
                  + (sessionId == null ? "" : ",\"sessionId\":" + JsonSerializer.Serialize(sessionId)) + "}";
        var bytes = Encoding.UTF8.GetBytes(msg);
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch
        {
            _pending.TryRemove(id, out _);
            throw;
        }
        finally { _sendLock.Release(); }
        return await tcs.Task.ConfigureAwait(false);
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (_ws.State == WebSocketState.Open)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                Dispatch(text);
            }
        }
        catch { }
        foreach (var id in _pending.Keys)
            if (_pending.TryRemove(id, out var t)) t.TrySetException(new InvalidOperationException("DevTools connection closed"));
    }

    private void Dispatch(string text)
    {
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        if (root.TryGetProperty("id", out var idEl))
        {
            if (!_pending.TryRemove(idEl.GetInt32(), out var tcs)) return;
            if (root.TryGetProperty("error", out var err))
                tcs.TrySetException(new InvalidOperationException("DevTools error: " + err.GetRawText()));
            else
                tcs.TrySetResult(root.TryGetProperty("result", out var res) ? res.GetRawText() : "{}");
            return;
        }
        if (!root.TryGetProperty("method", out var m)) return;
        var session = root.TryGetProperty("sessionId", out var s) ? s.GetString() : null;
        var args = root.TryGetProperty("params", out var p) ? p.GetRawText() : "{}";
        try { EventReceived?.Invoke(session, m.GetString() ?? "", args); }
        catch { }
    }

    public void Dispose()
    {
        try { _ws.Abort(); } catch { }
        _ws.Dispose();
    }
}
