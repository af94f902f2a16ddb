/*
 * Moves the site's session cookies between an embedded WebView2 profile and a DPAPI-encrypted JSON
 * file. ExportAsync reads browser cookies into plain records, Save encrypts them for the current
 * Windows user, Load reverses that, and ImportAsync writes records back through the browser's
 * cookie manager. IsLoggedInAsync checks the live browser state, first by cookie names and then by
 * fetching the account info endpoint from inside the page.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;

namespace TikTokLiveAssistant.Services;

/// <summary>TikTok Cookie 读写（在 DPAPI 保护下存盘）。</summary>
public sealed class CookieStore
{
    private const string Site = "https://www.tiktok.com";

    /// <summary>从 WebView2 导出 TikTok 相关 cookies。</summary>
    public static async Task<List<Record>> ExportAsync(CoreWebView2 core)
    {
        // Asking for the site URL returns only the cookies the browser would send there, so
        // cookies of unrelated domains are not exported.
        var cookies = await core.CookieManager.GetCookiesAsync(Site);
        return cookies.Select(c => new Record(
            c.Name, c.Value, c.Domain, c.Path,
            c.IsSession ? null : c.Expires,
            c.IsSecure, c.IsHttpOnly)).ToList();
    }

    /// <summary>导入 cookies 到 WebView2（仅 tiktok.com 相关域）。</summary>
    public static async Task<int> ImportAsync(CoreWebView2 core, IEnumerable<Record> records)
    {
        int n = 0;
        foreach (var r in records)
        {
            if (string.IsNullOrEmpty(r.Name)) continue;
            if (!r.Domain.EndsWith("tiktok.com", StringComparison.OrdinalIgnoreCase)) continue;
            // Records with no name, or with a domain that does not end with the site suffix, are
            // skipped and not counted. An empty path defaults to "/".
            var c = core.CookieManager.CreateCookie(r.Name, r.Value, r.Domain, string.IsNullOrEmpty(r.Path) ? "/" : r.Path);
            c.IsSecure = r.Secure;
            c.IsHttpOnly = r.HttpOnly;
            // A null Expires leaves the cookie a session cookie, matching how ExportAsync records
            // session cookies; otherwise the value is converted to local time for the DateTime
            // property.
            if (r.Expires is { } e) c.Expires = e.LocalDateTime;
            core.CookieManager.AddOrUpdateCookie(c);
            n++;
        }
        await Task.CompletedTask;
        return n;
    }

    /// <summary>检测是否已登录：须有 TikTok 会话 cookie，且账号信息接口能读到账号信息。</summary>
    public static async Task<bool> IsLoggedInAsync(CoreWebView2 core, TimeSpan? timeout = null)
    {
        var cookies = await core.CookieManager.GetCookiesAsync(Site);
        // Quick check: without a non-empty sessionid or sid_tt cookie, no request is made.
        if (!cookies.Any(c => (c.Name == "sessionid" || c.Name == "sid_tt") && !string.IsNullOrEmpty(c.Value)))
            return false;

        try
        {
            // Parameters for the DevTools Runtime.evaluate method. awaitPromise makes the result
            // the fetched body text, and returnByValue returns that text as a JSON string instead
            // of a remote object handle.
            var script = JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["expression"] = "fetch('https://www.tiktok.com/passport/web/account/info/',{credentials:'include'})" +
                                ".then(r=>r.text())",
                ["returnByValue"] = true,
                ["awaitPromise"] = true,
            });
            var call = core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", script);
            // Waits at most the timeout, eight seconds by default; on timeout the session counts
            // as not logged in.
            if (await Task.WhenAny(call, Task.Delay(timeout ?? TimeSpan.FromSeconds(8))) != call)
            {
                // Observes the abandoned call's eventual exception so its fault is not left
                // unobserved.
                _ = call.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                return false;
            }
            // The reply is expected as {"result":{"value":"..."}}; if either property is missing,
            // the result is not logged in.
            using var doc = JsonDocument.Parse(await call);
            if (!doc.RootElement.TryGetProperty("result", out var res)) return false;
            if (!res.TryGetProperty("value", out var val)) return false;
            var text = val.GetString() ?? "";
            // 已登录时返回内容含 user_id 或 uniqueId
            return text.Contains("user_id") || text.Contains("uniqueId");
        }
        catch { return false; }
    }

    /// <summary>把 cookie JSON 用 DPAPI 加密后保存到磁盘</summary>
    public static void Save(string path, IEnumerable<Record> records)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(records);
        var enc = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writes directly over any existing file, creating the folder first if needed.
        File.WriteAllBytes(path, enc);
    }

    /// <summary>读取并解密本地 cookie 文件</summary>
    public static List<Record> Load(string path)
    {
        if (!File.Exists(path)) return new List<Record>();
        // Unlike AccountStore, a file that fails to decrypt or parse throws to the caller.
        var raw = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
        return JsonSerializer.Deserialize<List<Record>>(raw) ?? new List<Record>();
    }

    /// <summary>要保存的cookies记录</summary>
    public sealed record Record(string Name, string Value, string Domain, string Path, DateTimeOffset? Expires,
        bool Secure, bool HttpOnly);
}

/// <summary>浏览器日志 EventArgs</summary>
public sealed class BrowserLogEventArgs(string message) : EventArgs
{
    public string Message { get; } = message;
}
