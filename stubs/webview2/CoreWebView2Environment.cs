/*
 * Stand-in for the WebView2 runtime: an environment is one headless Chromium process (Debian's
 * /usr/bin/chromium, or the folder in WEBVIEW2_BROWSER_EXECUTABLE_FOLDER) on its own user data
 * folder, so each profile keeps its own cookies. The DevTools port Chromium picks is read from
 * DevToolsActivePort in that folder. The process is closed with the control, and killed at the
 * latest when the program exits.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.Web.WebView2.Core;

/// <summary>浏览器启动参数。</summary>
public sealed class CoreWebView2EnvironmentOptions
{
    public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) =>
        AdditionalBrowserArguments = additionalBrowserArguments;

    public string? AdditionalBrowserArguments { get; set; }
}

/// <summary>一个环境 = 一个 Chromium 进程 + 一个用户数据目录。</summary>
public sealed class CoreWebView2Environment
{
    /// <summary>本机（root、无网络）能跑起 Chromium 的参数。</summary>
    private const string Flags = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run " +
                                 "--disable-background-networking --disable-component-update --disable-sync";

    private readonly Process _browser;
    private readonly EventHandler _onExit;
    internal DevToolsConnection Connection { get; }
    public string BrowserVersionString { get; }

    private CoreWebView2Environment(Process browser, DevToolsConnection connection, string version)
    {
        _browser = browser;
        Connection = connection;
        BrowserVersionString = version;
        _onExit = (_, _) => Kill();
        AppDomain.CurrentDomain.ProcessExit += _onExit;
    }

    public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null,
        string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        var dataDir = Path.GetFullPath(userDataFolder ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2Data"));
        Directory.CreateDirectory(dataDir);
        var portFile = Path.Combine(dataDir, "DevToolsActivePort");
        File.Delete(portFile);

        // Mono 按命令行规则拆分 Arguments，附加参数原样接上即可（一个字符串里可有多个开关）。
        var args = Flags + " \"--user-data-dir=" + dataDir + "\" --remote-debugging-port=0 "
                   + options?.AdditionalBrowserArguments + " "
                   + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") + " about:blank";
        var psi = new ProcessStartInfo(BrowserPath(browserExecutableFolder), args)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        var browser = Process.Start(psi) ?? throw new InvalidOperationException("浏览器进程没有启动");
        browser.OutputDataReceived += (_, _) => { };
        browser.ErrorDataReceived += (_, _) => { };
        browser.BeginOutputReadLine();
        browser.BeginErrorReadLine();

        try
        {
            string[] lines = Array.Empty<string>();
            for (var waited = 0; lines.Length < 2; waited += 100)
            {
                if (browser.HasExited) throw new InvalidOperationException("浏览器进程启动后退出，代码 " + browser.ExitCode);
                if (waited > 30000) throw new TimeoutException("30 秒内没等到 DevToolsActivePort");
                await Task.Delay(100).ConfigureAwait(false);
                try { lines = File.Exists(portFile) ? File.ReadAllLines(portFile) : lines; } catch (IOException) { }
            }
            var connection = await DevToolsConnection.ConnectAsync(new Uri("ws://127.0.0.1:" + lines[0].Trim() + lines[1].Trim())).ConfigureAwait(false);
            using var v = JsonDocument.Parse(await connection.SendAsync("Browser.getVersion", "{}").ConfigureAwait(false));
            var product = v.RootElement.GetProperty("product").GetString() ?? "";
            return new CoreWebView2Environment(browser, connection, product.Substring(product.IndexOf('/') + 1));
        }
        catch
        {
            try { browser.Kill(); } catch { }
            throw;
        }
    }

    /// <summary>已装浏览器的版本号；找不到浏览器时返回 null。</summary>
    public static string? GetAvailableBrowserVersionString(string? browserExecutableFolder = null)
    {
        var exe = BrowserPath(browserExecutableFolder);
        if (!File.Exists(exe)) return null;
        using var p = Process.Start(new ProcessStartInfo(exe, "--version")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        var m = Regex.Match(text, @"\d+(\.\d+)+");
        return m.Success ? m.Value : null;
    }

    private static string BrowserPath(string? folder) =>
        Path.Combine(folder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? "/usr/bin", "chromium");

    /// <summary>关浏览器：先请它自己退出（子进程一并退出），5 秒不退就杀。</summary>
    internal void Close()
    {
        AppDomain.CurrentDomain.ProcessExit -= _onExit;
        try
        {
            if (!_browser.HasExited) Connection.SendAsync("Browser.close", "{}").Wait(5000);
        }
        catch { }
        try { _browser.WaitForExit(5000); } catch { }
        Kill();
        Connection.Dispose();
    }

    private void Kill()
    {
        try { if (!_browser.HasExited) { _browser.Kill(); _browser.WaitForExit(5000); } } catch { }
    }
}
