/*
 * Gives each account its own WebView2, profile folder and optional proxy, all stacked in one Grid,
 * and shows only one of them at a time by toggling Visibility. EnsureSessionAsync builds the view,
 * environment and AccountSession the first time an account needs them and reuses them after that.
 * Navigation, back/forward and Recycle all look the account up in the same two dictionaries, and
 * every step is reported through the Log event.
 */
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using TikTokLiveAssistant.Services;

namespace TikTokLiveAssistant.Controls;

/// <summary>
/// 在多个 WebView2 浏览器之间切换，全部放在同一个 Grid 里。
/// 每个账号一个浏览器、一份数据目录、互相看不见；切换只是 Visibility——切回来仍是
/// 同一个页面。弹窗一律在本窗口打开（见 <see cref="HandleNewWindowRequested"/>）。
/// </summary>
public sealed class BrowserSwitcher : IBrowserPane, IDisposable
{
    private readonly Grid _host;
    private readonly string _root;
    /// <summary>
    /// This is read for each new session, not once, so a changed proxy setting applies to browsers
    /// created after the change.
    /// </summary>
    private readonly Func<AppSettings> _settings;
    private readonly Dictionary<string, WebView2> _views = new();
    private readonly Dictionary<string, AccountSession> _sessions = new();
    private bool _disposed;

    public event EventHandler<BrowserLogEventArgs>? Log;
    public string? VisibleAccountId { get; private set; }

    public BrowserSwitcher(Grid host, string root, Func<AppSettings> settings)
    {
        _host = host;
        _root = root;
        _settings = settings;
    }

    public AccountSession? TryGetSession(string accountId) =>
        _sessions.TryGetValue(accountId, out var s) ? s : null;

    /// <summary>某账号第一次要用浏览器时建出来（建数据目录、恢复本地 cookie）。</summary>
    public async Task<AccountSession> EnsureSessionAsync(string accountId, CancellationToken ct = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // An existing session is brought to the front and returned without restoring its cookies
        // again.
        if (_sessions.TryGetValue(accountId, out var existing))
        {
            Show(accountId);
            return existing;
        }
        ct.ThrowIfCancellationRequested();

        var view = new WebView2 { Visibility = Visibility.Hidden, DefaultBackgroundColor = System.Drawing.Color.FromArgb(0xFF, 0x0B, 0x0D, 0x10) };
        _host.Children.Add(view);
        Show(accountId);

        var userData = TkPaths.ProfileOf(accountId);
        Directory.CreateDirectory(userData);
        CoreWebView2EnvironmentOptions? options = null;
        var proxy = _settings().ProxyAddress;
        if (!string.IsNullOrWhiteSpace(proxy))
        {
            // Both switches go to the browser as command-line arguments; a blank proxy leaves
            // options null.
            options = new CoreWebView2EnvironmentOptions($"--proxy-server={proxy} --proxy-bypass-list=<-loopback>");
            Raise($"使用代理 {proxy}");
        }

        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, userData, options);
            await view.EnsureCoreWebView2Async(environment);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _host.Children.Remove(view);
            view.Dispose();
            VisibleAccountId = null;
            throw new InvalidOperationException("WebView2 初始化失败（缺 Evergreen Runtime？）：" + ex.Message, ex);
        }
        // A call for the same account that finished while this one awaited keeps its browser, and
        // this call's view is dropped instead of replacing it.
        if (_sessions.TryGetValue(accountId, out var first))
        {
            _host.Children.Remove(view);
            view.Dispose();
            Show(accountId);
            return first;
        }

        var core = view.CoreWebView2;
        var session = new AccountSession(core, _root, accountId);
        try
        {
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = true;
        }
        catch { }
        core.NavigationCompleted += (_, e) => Raise($"导航完成 {e.HttpStatusCode} {ShortUrl(core.Source)}");
        core.ProcessFailed += (_, e) => Raise($"浏览器进程异常：{e.ProcessFailedKind}");
        core.NewWindowRequested += HandleNewWindowRequested;

        // Stored only after the core is ready and its events are wired, so TryGetSession never
        // returns a session whose core is not yet ready. Show runs again once the view is stored,
        // since it only makes stored views Visible.
        _views[accountId] = view;
        _sessions[accountId] = session;
        Show(accountId);
        Raise("浏览器就绪 " + core.Environment.BrowserVersionString);

        // Restoring happens after the session is stored, so a false result (no saved cookies)
        // still leaves a usable session for logging in.
        var restored = await session.RestoreAsync();
        if (!restored) Raise("这个账号还没有本地 cookie，需要扫码登录");
        return session;
    }

    public async Task NavigateAsync(string accountId, string url)
    {
        // Goes through EnsureSessionAsync, so navigating creates the browser on first use and
        // brings it to the front.
        var session = await EnsureSessionAsync(accountId);
        session.Core.Navigate(url);
    }

    public async Task GoBackAsync(string accountId)
    {
        if (!_sessions.TryGetValue(accountId, out var session)) return;
        // Unknown accounts are ignored; after the yield, history moves only when it can, and
        // errors are swallowed.
        await Task.Yield();
        try { if (session.Core.CanGoBack) session.Core.GoBack(); } catch { }
    }

    public async Task GoForwardAsync(string accountId)
    {
        if (!_sessions.TryGetValue(accountId, out var session)) return;
        await Task.Yield();
        try { if (session.Core.CanGoForward) session.Core.GoForward(); } catch { }
    }

    /// <summary>某账号的浏览器实例回收。</summary>
    public void Recycle(string accountId)
    {
        // Unknown or already recycled ids do nothing; the session and the view are removed and
        // disposed separately, with errors ignored.
        if (_sessions.Remove(accountId, out var s))
        {
            try { s.Dispose(); } catch { }
        }
        if (_views.Remove(accountId, out var v))
        {
            try { _host.Children.Remove(v); v.Dispose(); } catch { }
        }
        if (VisibleAccountId == accountId) VisibleAccountId = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // The keys are copied first because Recycle removes entries from _sessions during the
        // loop.
        foreach (var id in _sessions.Keys.ToList()) Recycle(id);
        _views.Clear();
        _sessions.Clear();
    }

    private void Show(string accountId)
    {
        // Exactly one stored view ends up Visible; the id is recorded even if no view for it is
        // stored yet.
        foreach (var (id, view) in _views)
            view.Visibility = id == accountId ? Visibility.Visible : Visibility.Hidden;
        VisibleAccountId = accountId;
    }

    /// <summary>
    /// 弹窗不另开窗口，而是在原浏览器里打开。
    /// </summary>
    private void HandleNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        try
        {
            var url = e.Uri ?? "";
            // Marking the request handled stops a separate window from opening; an empty URL is
            // logged but not navigated to.
            e.Handled = true;
            Raise("弹窗 → 本窗口打开 " + ShortUrl(url));
            if (!string.IsNullOrWhiteSpace(url)) ((CoreWebView2)sender!).Navigate(url);
        }
        catch { }
    }

    private void Raise(string message) => Log?.Invoke(this, new BrowserLogEventArgs(message));

    /// <summary>
    /// A 120-character URL becomes its first 90 characters plus an ellipsis; a null or blank URL
    /// gives an empty string.
    /// </summary>
    private static string ShortUrl(string? url) =>
        string.IsNullOrWhiteSpace(url) ? "" : (url.Length <= 90 ? url : url[..90] + "…");
}
