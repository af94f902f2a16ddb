/*
 * Picks a mode from the first argument: none, "ui" or "app" hands off to the WPF App, while
 * "smoke", "login", "verify" and "studio" each run inside a bare WinForms window hosting one
 * WebView2 control. Main starts the chosen probe from the form's Shown handler and always closes
 * the form afterwards. Closing the form ends Application.Run, and Main then returns whatever exit
 * code the probe stored. Every probe gets its profile and AccountSession from OpenAsync and
 * disposes the session before returning. All progress goes through Log, which keeps an in-memory
 * list and appends to a file under the temp folder.
 */
using Microsoft.Web.WebView2.Core;
using TikTokLiveAssistant.Services;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace TikTokLiveAssistant;

/// <summary>
/// WebView2 探测入口。参数控制行为：
///   --ui              启动 WPF 桌面应用（默认，无参数也等同）
///   --smoke           最小自测：能否创建 WebView2、await 脚本、cookie 往返
///   --login           打开登录页，等用户登录，deadline 到了退出
///   --verify          复用已做好的 session，验证自动登录状态
///   --studio [url]    复用已登录 session 打开创作后台，抓网络包
/// </summary>
static class Program {
    /// <summary>
    /// The TK_DATA variable wins; otherwise a "data" folder under the current working directory is
    /// used, so the location follows where the process was started.
    /// </summary>
    static readonly string Root = Environment.GetEnvironmentVariable("TK_DATA")
        ?? Path.Combine(Directory.GetCurrentDirectory(), "data");
    /// <summary>
    /// Holds the run log, the studio report and the screenshot, and is also relative to the working
    /// directory.
    /// </summary>
    static readonly string Temp = Path.Combine(Directory.GetCurrentDirectory(), ".cowork-temp");
    /// <summary>
    /// login, verify and studio all use this id, so they share one profile directory; smoke uses
    /// its own id and leaves it untouched.
    /// </summary>
    const string AccountId = "test";
    /// <summary>
    /// Flips on the first responseReceived event, so at most one raw payload is logged per process.
    /// </summary>
    static bool RawLogged;
    static string LogPath => Path.Combine(Temp, "run.log");
    static string StudioReport => Path.Combine(Temp, "studio-report.txt");

    static readonly List<string> _lines = new();
    // 推流地址正则带超时兜底：匹配慢了会拖住主线程
    static readonly System.Text.RegularExpressions.Regex PushUrl =
        new(@"""rtmp_push_url""\s*:\s*""([^""]+)""",
            System.Text.RegularExpressions.RegexOptions.Compiled |
            System.Text.RegularExpressions.RegexOptions.Singleline,
            TimeSpan.FromSeconds(2));

    /// <summary>
    /// Uses local time of day only, so lines from different days carry no date. Each call recreates
    /// the temp folder and appends to the file. A file error is swallowed so logging can never fail
    /// a probe, and the line is still kept in _lines.
    /// </summary>
    static void Log(string msg)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
        _lines.Add(line);
        try
        {
            Directory.CreateDirectory(Temp);
            File.AppendAllText(LogPath, line + Environment.NewLine);
        }
        catch { }
    }

    [STAThread]
    static int Main(string[] args)
    {
        // Only the first argument is read, lowercased. Matching is on the bare word, and any
        // unmatched word reaches the default arm and yields exit code 2.
        var mode = (args.FirstOrDefault() ?? "").ToLowerInvariant();

        // 无参数或 "ui" 都启动 WPF 桌面应用
        if (mode is "" or "ui" or "app")
            return RunApp();
        // Any failure while setting the console encoding is ignored so the probe still runs.
        try { Console.OutputEncoding = System.Text.Encoding.UTF8; } catch { }

        ApplicationConfiguration.Initialize();
        // Both handlers only log; neither changes exitCode.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Log("UNHANDLED " + (e.ExceptionObject as Exception));
        Application.ThreadException += (_, e) => Log("THREAD-EX " + e.Exception);

        using var form = new Form { Width = 1280, Height = 900, Text = "tk " + mode, ShowInTaskbar = true };
        var web = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        form.Controls.Add(web);
        // Starts at 1, so a window closed before a probe stores its result reports failure.
        var exitCode = 1;

        // Work starts on Shown so the control already has a window. The async lambda's awaits
        // resume on the UI thread through the WinForms synchronization context.
        form.Shown += async (_, _) =>
        {
            try
            {
                // For "studio" the second argument is the start address and the third is the wait
                // in seconds. For example, "studio x abc" fails to parse the third argument and
                // waits 25 seconds.
                exitCode = mode switch
                {
                    "smoke" => await RunSmokeAsync(web),
                    "login" => await RunLoginAsync(web),
                    "verify" => await RunVerifyAsync(web),
                    "studio" => await RunStudioAsync(web, args.ElementAtOrDefault(1) ?? "https://www.tiktok.com/tiktokstudio",
                        int.TryParse(args.ElementAtOrDefault(2), out var s) ? s : 25),
                    _ => 2,
                };
            }
            catch (Exception ex)
            {
                // Any exception from a probe is logged with its stack and forces exit code 1.
                Log("FAIL " + ex.GetType().Name + ": " + ex.Message);
                Log(ex.StackTrace ?? "");
                exitCode = 1;
            }
            finally
            {
                // Closing here ends Application.Run on every path, so the window never stays open
                // after a probe.
                form.Close();
            }
        };

        Application.Run(form);
        Log("exit=" + exitCode);
        return exitCode;
    }

    /// <summary>
    /// Kept out of Main so that a runtime without WPF (Mono) only loads PresentationFramework when
    /// the desktop app is really started, not when Main is compiled.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static int RunApp() => new App().Run();

    // ---------- 公共：打开独立 profile ----------
    static async Task<(AccountSession session, CoreWebView2 core)> OpenAsync(Microsoft.Web.WebView2.WinForms.WebView2 web, string accountId)
    {
        // When TK_PROXY is set, for example to "host:port", it becomes the browser argument
        // "--proxy-server=host:port".
        var px = Environment.GetEnvironmentVariable("TK_PROXY");
        var envOpt = !string.IsNullOrWhiteSpace(px)
            ? new CoreWebView2EnvironmentOptions("--proxy-server=" + px)
            : null; // null = 沿用系统代理
        if (envOpt != null) Log("proxy=" + px);
        // A null browser folder selects the installed runtime. The user data folder is
        // Root/WebViewProfiles/<accountId>, so each account id gets its own cookies and storage.
        var env = await CoreWebView2Environment.CreateAsync(
            null, Path.Combine(Root, "WebViewProfiles", accountId), envOpt);
        // Must complete before CoreWebView2 is read on the next line, since that property is only
        // set after initialization.
        await web.EnsureCoreWebView2Async(env);
        var core = web.CoreWebView2;
        return (new AccountSession(core, Root, accountId), core);
    }

    // ---------- 创作后台抓取 ----------
    // 打开直播控制页，监听网络响应，从含 "rtmp_push_url" 的响应里落推流地址。
    static async Task<int> RunStudioAsync(Microsoft.Web.WebView2.WinForms.WebView2 web, string startUrl, int seconds)
    {
        var (session, core) = await OpenAsync(web, AccountId);
        Log("profile=" + Path.Combine(Root, "WebViewProfiles", AccountId));
        Log("restore=" + await session.RestoreAsync());
        var loggedIn = await session.IsLoggedInAsync();
        Log("loggedIn=" + loggedIn);

        // requests holds unique matching URLs for the report, bodies holds masked push addresses,
        // and idToUrl holds candidate request ids waiting for their body.
        var requests = new List<string>();
        var bodies = new List<string>();
        var idToUrl = new Dictionary<string, string>();

        // A response body can only be fetched once loading has finished. Responses are therefore
        // noted on responseReceived and read on loadingFinished.
        var respRecv = core.GetDevToolsProtocolEventReceiver("Network.responseReceived");
        var finRecv = core.GetDevToolsProtocolEventReceiver("Network.loadingFinished");

        respRecv.DevToolsProtocolEventReceived += (_, e) =>
        {
            try
            {
                // Logs only the first payload, cut to 400 characters, to show the event shape.
                if (!RawLogged) { RawLogged = true; var r = e.ParameterObjectAsJson ?? ""; Log("rawEvent=" + (r.Length > 400 ? r[..400] : r)); }
                using var d = JsonDocument.Parse(e.ParameterObjectAsJson ?? "{}");
                var root = d.RootElement;
                // Accepts the payload either wrapped in "params" or bare.
                var p = root.TryGetProperty("params", out var pg) ? pg : root;
                var url = p.GetProperty("response").GetProperty("url").GetString() ?? "";
                var type = p.TryGetProperty("type", out var t) ? (t.GetString() ?? "") : "";
                // Deduplication is a linear Contains scan, so repeated polling URLs appear once in
                // the report.
                if ((type == "XHR" || type == "Fetch" || type == "Document" || type == "Script") && url.Contains("tiktok", StringComparison.OrdinalIgnoreCase))
                    if (!requests.Contains(url)) requests.Add(url);
                var id = p.TryGetProperty("requestId", out var i) ? i.GetString() : null;
                // Any tiktok-or-not URL containing "webcast", "studio" or "live"
                // (case-insensitive) becomes a body candidate, even when its type is not listed
                // above.
                if (!string.IsNullOrEmpty(id) && (url.Contains("webcast", StringComparison.OrdinalIgnoreCase) || url.Contains("studio", StringComparison.OrdinalIgnoreCase) || url.Contains("live", StringComparison.OrdinalIgnoreCase)))
                    idToUrl[id] = url;
            }
            catch { }
        };

        // An async handler whose failures, including a missing "body" property, are swallowed and
        // drop only that response.
        finRecv.DevToolsProtocolEventReceived += async (_, e) =>
        {
            try
            {
                using var d = JsonDocument.Parse(e.ParameterObjectAsJson ?? "{}");
                var root = d.RootElement;
                var p = root.TryGetProperty("params", out var pg) ? pg : root;
                var id = p.TryGetProperty("requestId", out var i) ? i.GetString() : null;
                // Remove both checks and consumes the entry, so each request id is fetched at most
                // once and ids never noted on responseReceived are skipped.
                if (string.IsNullOrEmpty(id) || !idToUrl.Remove(id, out var url)) return;
                using var r = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Network.getResponseBody",
                    JsonSerializer.Serialize(new { requestId = id })));
                var body = (r.RootElement.GetProperty("body").GetString() ?? "").Replace("\\u0026", "&");
                if (body.Length == 0) return;
                var hit = PushUrl.Match(body);
                // Only the masked form is stored, so the report never holds the last path segment.
                if (hit.Success && hit.Groups[1].Success) bodies.Add(url + "  ==>  " + Mask(hit.Groups[1].Value));
            }
            catch { }
        };

        // The handlers are attached before this call, so no event emitted after enabling is
        // missed.
        await core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");

        // Continuations run asynchronously so TrySetResult inside the event does not run the
        // awaiting code inline.
        var nav = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnNav(object? s, CoreWebView2NavigationCompletedEventArgs e) => nav.TrySetResult();
        core.NavigationCompleted += OnNav;
        try
        {
            Log("navigate " + startUrl);
            core.Navigate(startUrl);
            // Waits at most 30 s for NavigationCompleted, then always waits the extra seconds so
            // background requests can arrive.
            await Task.WhenAny(nav.Task, Task.Delay(TimeSpan.FromSeconds(30)));
            await Task.Delay(TimeSpan.FromSeconds(seconds));
        }
        finally { core.NavigationCompleted -= OnNav; }

        string source = core.Source ?? "", title = "";
        try
        {
            using var doc = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
                JsonSerializer.Serialize(new { expression = "document.title", returnByValue = true })));
            // Same lookup as TitleAsync, but any failure here leaves the title empty.
            title = doc.RootElement.GetProperty("result").GetProperty("value").GetString() ?? "";
        }
        catch { }
        Log("finalUrl=" + source); Log("title=" + title);

        // 整页截图落盘
        try
        {
            // captureBeyondViewport asks for the full page rather than only the visible area.
            using var shot = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot",
                JsonSerializer.Serialize(new { format = "png", captureBeyondViewport = true })));
            var b64 = shot.RootElement.GetProperty("data").GetString() ?? "";
            var bytes = Convert.FromBase64String(b64);
            // Temp already exists because every earlier Log call creates it.
            var png = Path.Combine(Temp, "live-setup.png");
            File.WriteAllBytes(png, bytes);
            Log($"screenshot {bytes.Length}B -> {png}");
        }
        catch (Exception e) { Log("screenshot FAIL " + e.Message); }

        var report = new List<string>
        {
            "startUrl=" + startUrl, "finalUrl=" + source, "title=" + title, "loggedIn=" + loggedIn, "",
            "== XHR/Fetch/Document 请求（" + requests.Count + " 条）==",
        };
        report.AddRange(requests);
        report.Add(""); report.Add("== 含 rtmp_push_url 的响应（" + bodies.Count + " 条）==");
        report.AddRange(bodies);
        // Overwrites the previous report on each run.
        File.WriteAllLines(StudioReport, report);
        Log($"requests={requests.Count} push={bodies.Count} report={StudioReport}");

        session.Dispose();
        // 0 means at least one push address was captured; 7 means none was.
        return bodies.Count > 0 ? 0 : 7;
    }
    // 末段路径脱敏：只保留到最后一个 / 为止
    static string Mask(string url)
    {
        var slash = url.LastIndexOf('/');
        if (slash <= 8) return url;
        return url[..slash] + "/***";
    }

    // ---------- 登录 ----------
    // 行为：打开页面 -> 写一次日志 -> 轮询登录态，登录后保存 cookie -> deadline 到了退出
    static async Task<int> RunLoginAsync(Microsoft.Web.WebView2.WinForms.WebView2 web)
    {
        Directory.CreateDirectory(Root);
        var (session, core) = await OpenAsync(web, AccountId);
        Log("OK webview2 " + core.Environment.BrowserVersionString);

        var restored = await session.RestoreAsync();
        Log("restore=" + restored);

        // Waits at most 40 s for NavigationCompleted, then 4 s more before the first log of the
        // landing page.
        core.Navigate("https://www.tiktok.com/");
        var nav = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnNav(object? s, CoreWebView2NavigationCompletedEventArgs e) => nav.TrySetResult();
        core.NavigationCompleted += OnNav;
        await Task.WhenAny(nav.Task, Task.Delay(TimeSpan.FromSeconds(40)));
        core.NavigationCompleted -= OnNav;
        await Task.Delay(4000);

        Log("finalUrl=" + core.Source);
        Log("title=" + await TitleAsync(core));
        Log("waiting for manual login ...");

        // Polls every 3 s for up to 15 minutes, roughly 300 checks, and stops at the first
        // positive check.
        var deadline = DateTime.UtcNow.AddMinutes(15);
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(3000);
            if (await session.IsLoggedInAsync())
            {
                var saved = await session.SaveAsync();
                Log($"OK logged-in, saved {saved} cookies -> {session.CookiePath}");
                session.Dispose();
                // Exit 0 only when at least one cookie was saved; a sign-in with nothing saved
                // returns 4.
                return saved > 0 ? 0 : 4;
            }
        }
        Log("TIMEOUT 15 分钟内没检测到登录");
        session.Dispose();
        // 5 means the deadline passed without a detected sign-in.
        return 5;
    }

    // ---------- 验证自动登录 ----------
    static async Task<int> RunVerifyAsync(Microsoft.Web.WebView2.WinForms.WebView2 web)
    {
        var (session, core) = await OpenAsync(web, AccountId);
        // 先记下实际复用的 profile 目录
        Log("profile=" + Path.Combine(Root, "WebViewProfiles", AccountId));
        Log("restore=" + await session.RestoreAsync());

        core.Navigate("https://www.tiktok.com/");
        // Uses a fixed 8 s wait rather than the navigation event before checking the sign-in.
        await Task.Delay(TimeSpan.FromSeconds(8));

        var loggedIn = await session.IsLoggedInAsync();
        // The exported cookies are only counted for the log line.
        var ck = await CookieStore.ExportAsync(core);
        Log($"cookies={ck.Count} isLoggedIn={loggedIn}");
        session.Dispose();
        // 6 means the earlier sign-in no longer holds.
        return loggedIn ? 0 : 6;
    }

    /// <summary>
    /// Returns the error message in angle brackets instead of throwing, so the caller's log line
    /// always gets a value.
    /// </summary>
    static async Task<string> TitleAsync(CoreWebView2 core)
    {
        try
        {
            using var doc = JsonDocument.Parse(await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate",
                JsonSerializer.Serialize(new { expression = "document.title", returnByValue = true })));
            return doc.RootElement.GetProperty("result").GetProperty("value").GetString() ?? "";
        }
        catch (Exception e) { return "<" + e.Message + ">"; }
    }

    // ---------- 探针 ----------
    static async Task<int> RunSmokeAsync(Microsoft.Web.WebView2.WinForms.WebView2 web)
    {
        // Uses the "smoke" profile, so the self-test never touches the shared account's cookies.
        var (session, core) = await OpenAsync(web, "smoke");
        Log("OK webview2 " + core.Environment.BrowserVersionString);

        var nav = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnNav(object? s, CoreWebView2NavigationCompletedEventArgs e) => nav.TrySetResult();
        core.NavigationCompleted += OnNav;
        core.Navigate("https://example.com");
        await Task.WhenAny(nav.Task, Task.Delay(20000));
        core.NavigationCompleted -= OnNav;

        // 1) Runtime.evaluate 必须 await Promise —— 拿到真实返回值而不是 undefined
        var evalParams = JsonSerializer.Serialize(new
        {
            expression = "new Promise(r=>setTimeout(()=>r(42),50))",
            returnByValue = true,
            awaitPromise = true,
        });
        using var doc = JsonDocument.Parse(
            await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", evalParams));
        // GetInt32 throws if the value is missing or not a number. That exception reaches Main's
        // catch and gives exit code 1.
        var value = doc.RootElement.GetProperty("result").GetProperty("value").GetInt32();
        Log(value == 42 ? "OK awaitPromise=42" : $"FAIL awaitPromise={value}");

        // 2) cookie 往返
        var cks = await CookieStore.ExportAsync(core);
        // A fixed file in the system temp folder, overwritten on each run.
        var tmp = Path.Combine(Path.GetTempPath(), "tk-smoke.cookies");
        CookieStore.Save(tmp, cks);
        var loaded = CookieStore.Load(tmp);
        Log($"OK cookie roundtrip {cks.Count} -> {new FileInfo(tmp).Length}B -> {loaded.Count}");

        // 3) 未登录为假，且不阻塞
        var loggedIn = await session.IsLoggedInAsync();
        Log("OK isLoggedIn=" + loggedIn);

        // 4) 响应通道开关可用
        using (var grab = new StreamUrlGrabber(core))
        {
            await grab.EnableAsync();
            var sw = Stopwatch.StartNew();
            // Logs whether the 3 s wait ended with null and how long it took, which shows the wait
            // returns without blocking.
            var got = await grab.WaitAsync(TimeSpan.FromSeconds(3));
            Log($"OK grabber null={got == null} in {sw.ElapsedMilliseconds}ms");
        }

        session.Dispose();
        // Passes only when the awaited promise gave 42 and the fresh profile reports no sign-in;
        // otherwise returns 3.
        return value == 42 && !loggedIn ? 0 : 3;
    }
}
