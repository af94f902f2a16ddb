/*
 * Stand-in for the WebView2 runtime: one browser page. It attaches to its Chromium tab twice. The
 * caller's session serves CallDevToolsProtocolMethodAsync and the event receivers, so what the
 * caller enables or disables there stays its own. A second session of this class's own follows
 * the main frame (address, history, document status) and raises NavigationCompleted, runs
 * ExecuteScriptAsync and keeps the cookies. Events are raised on the thread that created the
 * control, through its SynchronizationContext.
 */
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

/// <summary>一个页面。</summary>
public sealed class CoreWebView2
{
    private readonly DevToolsConnection _cdp;
    private readonly SynchronizationContext? _sync;
    private readonly string _page;
    private readonly string _client;
    private readonly List<CoreWebView2DevToolsProtocolEventReceiver> _receivers = new();
    /// <summary>主文档的 HTTP 状态，按 loaderId 记，load 时取用。</summary>
    private readonly Dictionary<string, int> _documentStatus = new();
    private string _mainFrame;
    private string _loaderId = "";
    private bool _failed;
    private int[] _history = Array.Empty<int>();
    private int _historyIndex;
    /// <summary>设 cookie 的命令先于之后的每条命令完成。</summary>
    private Task _cookieWrites = Task.CompletedTask;

    private CoreWebView2(CoreWebView2Environment env, string page, string client, string mainFrame)
    {
        Environment = env;
        _cdp = env.Connection;
        _sync = SynchronizationContext.Current;
        _page = page;
        _client = client;
        _mainFrame = mainFrame;
        CookieManager = new CoreWebView2CookieManager(this);
        _cdp.EventReceived += OnEvent;
    }

    internal static async Task<CoreWebView2> CreateAsync(CoreWebView2Environment? env)
    {
        env ??= await CoreWebView2Environment.CreateAsync();
        var cdp = env.Connection;
        var target = Get(await cdp.SendAsync("Target.createTarget", "{\"url\":\"about:blank\"}"), "targetId");
        var attach = JsonSerializer.Serialize(new { targetId = target, flatten = true });
        var page = Get(await cdp.SendAsync("Target.attachToTarget", attach), "sessionId");
        var client = Get(await cdp.SendAsync("Target.attachToTarget", attach), "sessionId");
        await cdp.SendAsync("Page.enable", "{}", page);
        await cdp.SendAsync("Network.enable", "{}", page);
        using var tree = JsonDocument.Parse(await cdp.SendAsync("Page.getFrameTree", "{}", page));
        var frame = tree.RootElement.GetProperty("frameTree").GetProperty("frame").GetProperty("id").GetString()!;
        return new CoreWebView2(env, page, client, frame);
    }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();
    public CoreWebView2CookieManager CookieManager { get; }
    /// <summary>主框架当前地址（含 pushState 的变化）。</summary>
    public string Source { get; private set; } = "about:blank";
    public bool CanGoBack => _historyIndex > 0;
    public bool CanGoForward => _historyIndex < _history.Length - 1;

    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    /// <summary>声明但从不触发。</summary>
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed { add { } remove { } }
    /// <summary>声明但从不触发：无头浏览器里弹窗留在原页。</summary>
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested { add { } remove { } }

    public void Navigate(string uri) => _ = SendPage("Page.navigate", JsonSerializer.Serialize(new { url = uri }));

    public void GoBack() { if (CanGoBack) GoTo(_history[_historyIndex - 1]); }
    public void GoForward() { if (CanGoForward) GoTo(_history[_historyIndex + 1]); }
    private void GoTo(int entryId) => _ = SendPage("Page.navigateToHistoryEntry", "{\"entryId\":" + entryId + "}");

    /// <summary>结果按 JSON 返回，undefined 和抛异常都是 "null"；不等 Promise。</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var json = await SendPage("Runtime.evaluate", JsonSerializer.Serialize(new { expression = javaScript, returnByValue = true }));
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("exceptionDetails", out _)) return "null";
        var result = doc.RootElement.GetProperty("result");
        if (result.TryGetProperty("value", out var value)) return value.GetRawText();
        return result.GetProperty("type").GetString() == "undefined" ? "null" : "{}";
    }

    public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
    {
        await WaitCookieWrites();
        return await _cdp.SendAsync(methodName, parametersAsJson, _client);
    }

    public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
    {
        var r = new CoreWebView2DevToolsProtocolEventReceiver(eventName);
        lock (_receivers) _receivers.Add(r);
        return r;
    }

    internal async Task<string> SendPage(string method, string paramsJson)
    {
        await WaitCookieWrites();
        return await _cdp.SendAsync(method, paramsJson, _page);
    }

    internal void QueueCookieWrite(string paramsJson)
    {
        var write = _cdp.SendAsync("Network.setCookie", paramsJson, _page);
        lock (_receivers) _cookieWrites = Task.WhenAll(_cookieWrites, write);
    }

    private async Task WaitCookieWrites()
    {
        Task pending;
        lock (_receivers) pending = _cookieWrites;
        try { await pending.ConfigureAwait(false); } catch { }
    }

    private void OnEvent(string? session, string method, string json)
    {
        if (session != _page && session != _client) return;
        Post(() =>
        {
            if (session == _client)
            {
                CoreWebView2DevToolsProtocolEventReceiver[] list;
                lock (_receivers) list = _receivers.Where(r => r.EventName == method).ToArray();
                foreach (var r in list) r.Raise(this, json);
            }
            else OnPageEvent(method, json);
        });
    }

    private void OnPageEvent(string method, string json)
    {
        using var doc = JsonDocument.Parse(json);
        var p = doc.RootElement;
        switch (method)
        {
            case "Network.responseReceived":
                if (p.TryGetProperty("type", out var type) && type.GetString() == "Document")
                    _documentStatus[p.GetProperty("loaderId").GetString() ?? ""] = p.GetProperty("response").GetProperty("status").GetInt32();
                break;
            case "Page.frameNavigated":
                var frame = p.GetProperty("frame");
                if (frame.TryGetProperty("parentId", out _)) break;
                _mainFrame = frame.GetProperty("id").GetString() ?? _mainFrame;
                _loaderId = frame.GetProperty("loaderId").GetString() ?? "";
                // 加载失败时 Chromium 换上错误页，unreachableUrl 才是原地址
                _failed = frame.TryGetProperty("unreachableUrl", out var unreachable);
                Source = (_failed ? unreachable.GetString() : frame.GetProperty("url").GetString()) ?? "";
                _ = RefreshHistoryAsync();
                break;
            case "Page.navigatedWithinDocument":
                if (p.GetProperty("frameId").GetString() != _mainFrame) break;
                Source = p.GetProperty("url").GetString() ?? Source;
                _ = RefreshHistoryAsync();
                break;
            case "Page.loadEventFired":
                var status = _documentStatus.TryGetValue(_loaderId, out var s) ? s : 0;
                _documentStatus.Clear();
                var ok = !_failed && status < 400;
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok, status));
                break;
        }
    }

    private async Task RefreshHistoryAsync()
    {
        try
        {
            using var doc = JsonDocument.Parse(await SendPage("Page.getNavigationHistory", "{}"));
            var entries = doc.RootElement.GetProperty("entries").EnumerateArray().Select(e => e.GetProperty("id").GetInt32()).ToArray();
            var index = doc.RootElement.GetProperty("currentIndex").GetInt32();
            Post(() => { _history = entries; _historyIndex = index; });
        }
        catch { }
    }

    private void Post(Action action)
    {
        if (_sync == null) action();
        else _sync.Post(_ => action(), null);
    }

    private static string Get(string json, string name)
    {
        using var doc = JsonDocument.Parse(json);
        return doc.RootElement.GetProperty(name).GetString()!;
    }
}

/// <summary>浏览器设置；无头浏览器里只记下值。</summary>
public sealed class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
}

/// <summary>一个 DevTools 事件的订阅点。</summary>
public sealed class CoreWebView2DevToolsProtocolEventReceiver
{
    internal CoreWebView2DevToolsProtocolEventReceiver(string eventName) => EventName = eventName;

    internal string EventName { get; }

    public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>? DevToolsProtocolEventReceived;

    internal void Raise(object sender, string json) =>
        DevToolsProtocolEventReceived?.Invoke(sender, new CoreWebView2DevToolsProtocolEventReceivedEventArgs(json));
}

public sealed class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
{
    internal CoreWebView2DevToolsProtocolEventReceivedEventArgs(string json) => ParameterObjectAsJson = json;

    /// <summary>事件的 params。</summary>
    public string ParameterObjectAsJson { get; }
}

public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
{
    internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, int httpStatusCode)
    {
        IsSuccess = isSuccess;
        HttpStatusCode = httpStatusCode;
    }

    /// <summary>加载失败或 4xx/5xx 时为 false。</summary>
    public bool IsSuccess { get; }
    /// <summary>主文档的 HTTP 状态；没有 HTTP 响应时为 0。</summary>
    public int HttpStatusCode { get; }
}

public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited,
    RenderProcessExited,
    RenderProcessUnresponsive,
}

public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}

public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; } = "";
    public bool Handled { get; set; }
}
