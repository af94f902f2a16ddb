/*
 * Stand-in for the WebView2 runtime: the cookie manager reads and writes the page's cookie jar
 * through the DevTools Network domain. Expires is local time; a cookie whose Expires was never set
 * stays a session cookie.
 */
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

public sealed class CoreWebView2CookieManager
{
    private readonly CoreWebView2 _core;

    internal CoreWebView2CookieManager(CoreWebView2 core) => _core = core;

    /// <summary>浏览器请求这个地址时会带上的 cookie。</summary>
    public async Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
    {
        using var doc = JsonDocument.Parse(await _core.SendPage("Network.getCookies", JsonSerializer.Serialize(new { urls = new[] { uri } })));
        return doc.RootElement.GetProperty("cookies").EnumerateArray().Select(c =>
        {
            var cookie = new CoreWebView2Cookie(c.GetProperty("name").GetString() ?? "", c.GetProperty("value").GetString() ?? "",
                c.GetProperty("domain").GetString() ?? "", c.GetProperty("path").GetString() ?? "/")
            {
                IsSecure = c.GetProperty("secure").GetBoolean(),
                IsHttpOnly = c.GetProperty("httpOnly").GetBoolean(),
            };
            if (!c.GetProperty("session").GetBoolean())
                cookie.Expires = DateTimeOffset.FromUnixTimeMilliseconds((long)(c.GetProperty("expires").GetDouble() * 1000)).LocalDateTime;
            return cookie;
        }).ToList();
    }

    public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path) => new(name, value, domain, path);

    /// <summary>写入不等待；之后的命令会排在它后面。</summary>
    public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
    {
        var p = new Dictionary<string, object>
        {
            ["name"] = cookie.Name, ["value"] = cookie.Value, ["domain"] = cookie.Domain, ["path"] = cookie.Path,
            ["secure"] = cookie.IsSecure, ["httpOnly"] = cookie.IsHttpOnly,
        };
        if (!cookie.IsSession) p["expires"] = new DateTimeOffset(cookie.Expires).ToUnixTimeSeconds();
        _core.QueueCookieWrite(JsonSerializer.Serialize(p));
    }
}

public sealed class CoreWebView2Cookie
{
    private DateTime _expires;

    internal CoreWebView2Cookie(string name, string value, string domain, string path)
    {
        Name = name;
        Value = value;
        Domain = domain;
        Path = path;
    }

    public string Name { get; }
    public string Value { get; set; }
    public string Domain { get; }
    public string Path { get; }
    public bool IsSecure { get; set; }
    public bool IsHttpOnly { get; set; }
    public bool IsSession { get; private set; } = true;

    /// <summary>本地时间；设了就不再是会话 cookie。</summary>
    public DateTime Expires
    {
        get => _expires;
        set { _expires = value; IsSession = false; }
    }
}
