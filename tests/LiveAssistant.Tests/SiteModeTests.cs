/*
 * The modes that drive the site, run against the site stand-in (stubs/site) through the
 * program's own proxy setting: login with a QR scan, verify, studio, and the window's push-address
 * capture through AccountSession over the WebView2 stand-in, joined as BrowserSwitcher joins them.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using TikTokLiveAssistant.Services;
using Xunit;

namespace TikTokLiveAssistant.Tests;

/// <summary>启动站点替身，并用 login 模式扫码登录一次，供各个测试共用。</summary>
public sealed class SignedInSite : IDisposable
{
    private readonly Process _site;
    public string Proxy { get; }
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "la-site-" + Guid.NewGuid().ToString("N"));
    public ProgramRun Login { get; }
    public string StreamKey { get; }

    public SignedInSite()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Proxy = "127.0.0.1:" + port;
        // The path climbs five levels from the test output folder to reach stubs/site.
        var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/site/site.py");
        _site = Process.Start(new ProcessStartInfo("python3", "\"" + Path.GetFullPath(script) + "\" " + port)
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        })!;
        _site.ErrorDataReceived += (_, _) => { };
        _site.BeginErrorReadLine();
        Assert.StartsWith("site stand-in on", _site.StandardOutput.ReadLine());
        // The variable is set on this process, so the programs started later inherit it, and so
        // does the WebView2 that CapturePush creates in this process.
        Environment.SetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "--ignore-certificate-errors");

        // Login runs on another thread because it only exits after the QR code is scanned, and
        // ScanAsync plays the phone meanwhile. The login is started first so that a QR code
        // appears for the scan to find.
        var login = Task.Run(() => Run("login", Folder));
        StreamKey = ScanAsync("bob_live").GetAwaiter().GetResult();
        Login = login.GetAwaiter().GetResult();
    }

    public ProgramRun Run(string args, string folder) =>
        ProgramRun.Start(args, folder, new Dictionary<string, string> { ["TK_DATA"] = Path.Combine(folder, "data"), ["TK_PROXY"] = Proxy });

    /// <summary>手机扫码：等到有二维码在等，确认为 user，返回替身发的推流密钥。</summary>
    public async Task<string> ScanAsync(string user)
    {
        using var http = new HttpClient(new HttpClientHandler { UseProxy = false });
        // The loop tries 90 times, one second apart, so it waits about 90 seconds. A failing
        // status means no QR code is waiting yet.
        for (var i = 0; i < 90; i++)
        {
            var r = await http.GetAsync($"http://{Proxy}/scan?user={user}");
            var text = await r.Content.ReadAsStringAsync();
            if (r.IsSuccessStatusCode) return System.Text.Json.JsonDocument.Parse(text).RootElement.GetProperty("stream_key").GetString()!;
            await Task.Delay(1000);
        }
        throw new TimeoutException("no QR code was shown");
    }

    public void Dispose()
    {
        try { _site.Kill(); } catch { }
    }
}

public sealed class SiteModeTests : IClassFixture<SignedInSite>
{
    private readonly SignedInSite _site;

    public SiteModeTests(SignedInSite site) => _site = site;

    /// <summary>
    /// The folder is only named here. ProgramRun.Start creates it when a run needs it, and it holds
    /// no saved session.
    /// </summary>
    private static string Fresh() => Path.Combine(Path.GetTempPath(), "la-fresh-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void Login_SavesTheCookies_OnceTheQrIsScanned()
    {
        Assert.Equal(0, _site.Login.ExitCode);
        Assert.Contains("OK logged-in, saved", _site.Login.Log);
        Assert.True(File.Exists(Path.Combine(_site.Folder, "data", "test.cookies")));
    }

    [Fact]
    public void Verify_PassesWithTheSavedSession_AndFailsInAFreshFolder()
    {
        Assert.Equal(0, _site.Run("verify", _site.Folder).ExitCode);
        // The same mode fails without a saved session, with exit code 6.
        Assert.Equal(6, _site.Run("verify", Fresh()).ExitCode);
    }

    [Fact]
    public void Studio_ReportsTheMaskedPushAddress_OnlyWhenSignedIn()
    {
        var run = _site.Run("studio https://www.tiktok.com/tiktokstudio 5", _site.Folder);
        var report = File.ReadAllText(Path.Combine(_site.Folder, ".cowork-temp", "studio-report.txt"));
        Assert.Equal(0, run.ExitCode);
        Assert.Contains("/webcast/room/enter/", report);
        Assert.Contains("==>  rtmp://push.tiktok.com/stage/***", report);
        // The report must show the push address with the key masked as ***, and the real key from
        // the scan must never appear in it.
        Assert.DoesNotContain(_site.StreamKey, report);

        // Without a session, the studio mode exits with 7 instead of 0.
        Assert.Equal(7, _site.Run("studio https://www.tiktok.com/tiktokstudio 5", Fresh()).ExitCode);
    }

    [Fact]
    public void CapturePush_ResolvesTheHandle_AndReturnsTheIssuedKey()
    {
        var root = Fresh();
        string? resolved = null, key = null;
        var logs = new List<string>();
        CaptureOutcome? outcome = null;
        Exception? error = null;
        // WinForms and WebView2 need an STA thread with a message loop. Application.Run supplies
        // the loop, and the Shown handler runs the whole flow on it.
        var ui = new Thread(() =>
        {
            using var form = new Form();
            var web = new Microsoft.Web.WebView2.WinForms.WebView2();
            form.Controls.Add(web);
            form.Shown += async (_, _) =>
            {
                try
                {
                    var options = new CoreWebView2EnvironmentOptions($"--proxy-server={_site.Proxy} --proxy-bypass-list=<-loopback>");
                    await web.EnsureCoreWebView2Async(await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "WebViewProfiles", "a1"), options));
                    var session = new AccountSession(web.CoreWebView2, root, "a1");
                    Assert.True(await session.OpenLoginPageAsync());
                    key = await _site.ScanAsync("carol_live");
                    // The loop checks up to 30 times, 500 ms apart, so it waits about 15 seconds
                    // for the session to see the login.
                    for (var i = 0; i < 30 && !await session.IsLoggedInAsync(); i++) await Task.Delay(500);

                    // The log sink and the hints are set only after login, so the logs list holds
                    // just the capture's messages.
                    session.Log = logs.Add;
                    session.HandleHint = "小号";
                    session.FallbackStartUrl = "https://www.tiktok.com/tiktokstudio";
                    session.OnHandleResolved = h => { resolved = h; return Task.CompletedTask; };
                    // Any exception is kept for the test thread. Closing the form in the finally
                    // block ends Application.Run so that Join can return.
                    outcome = await session.CapturePushAsync(timeout: TimeSpan.FromSeconds(30));
                }
                catch (Exception ex) { error = ex; }
                finally { form.Close(); }
            };
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // A false result means the UI thread was still running after 3 minutes.
        Assert.True(ui.Join(TimeSpan.FromMinutes(3)));

        Assert.Null(error);
        Assert.Equal("carol_live", resolved);
        // The exact log line must appear, which shows the handle came from the login state and not
        // from the hint "小号".
        Assert.Contains("从登录态读到用户名 @carol_live（不用再识别）", logs);
        Assert.Equal("rtmp://push.tiktok.com/stage/" + key, outcome!.PushUrl);
        Assert.Equal(("https://www.tiktok.com/@carol_live/live", 200), (outcome.FinalUrl, outcome.NavStatus));
    }
}
