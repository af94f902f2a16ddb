/*
 * Wraps one WebView2 per account: it saves the login cookies to a per-account file and restores
 * them, opens the login page until a QR code shows, and works out the account's handle before
 * opening its live page to capture a stream address. To find the handle, it first queries
 * account-info endpoints from inside the page. If that fails, it opens a profile or the live list,
 * tries seven page sources in a fixed order, and checks the winner by opening its profile. Every
 * page check goes through EvalAsync, which unwraps the JSON that ExecuteScriptAsync returns. Every
 * wait is a timed poll or a NavigationCompleted handler attached around a single navigation.
 * UserName is the shared state: once it is set, CapturePushAsync skips resolution and builds the
 * live URL from it.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace TikTokLiveAssistant.Services
{
    /// <summary>
    /// 单个 TikTok 账号的会话：绑定一个 WebView2（持久化用户数据夹 = 独立 Cookie 罐），
    /// 负责登录、识别用户名与抓流。N 个账号 = N 个 Session，互不串号、可并行。
    ///
    /// 关键点：TikTok 是 SPA，登录前后 URL 不变，更不保证触发导航事件，
    /// 所以登录态不能靠监听导航，只能主动探测（IsLoggedInAsync）。
    /// </summary>
    public sealed class AccountSession : IDisposable
    {
        /// <summary>依次请求几个账号信息接口，在返回里找登录态账号自己的 uniqueId / username。</summary>
        private const string AccountInfoProbeJs =
            @"(function () {
  window.__tk_uid = ''; window.__tk_uid_err = '';
  var urls = [
    '/passport/web/account/info/?aid=1459&app_name=tiktok_web&device_platform=web',
    '/passport/web/account/info/?aid=1988&app_name=tiktok_web&device_platform=web',
    '/api/user/detail/?aid=1988'
  ];
  function pick(o, d) {
    if (!o || typeof o !== 'object' || d > 6) return '';
    var keys = Object.keys(o);
    for (var i = 0; i < keys.length; i++) {
      var k = keys[i].toLowerCase(), v = o[keys[i]];
      if (typeof v === 'string' && v && (k === 'uniqueid' || k === 'unique_id' || k === 'username')) return v;
      var r = pick(v, d + 1);
      if (r) return r;
    }
    return '';
  }
  var i = 0;
  function next() {
    if (i >= urls.length) { if (!window.__tk_uid) window.__tk_uid_err = 'no_unique_id'; return; }
    var u = urls[i++];
    fetch(u, { credentials: 'include' }).then(function (r) {
      return r.text().then(function (t) {
        if (!r.ok || !t || t.length < 20) { next(); return; }
        var j; try { j = JSON.parse(t); } catch (e) { next(); return; }
        var h = pick(j.data || j, 0);
        if (h) { window.__tk_uid = h; } else { next(); }
      });
    }).catch(function () { next(); });
  }
  next();
  return 'started';
})()";

        /// <summary>
        /// 解析 __NEXT_DATA__，遍历其中的对象，返回找到的第一个 uniqueId。
        /// </summary>
        private const string NextDataUniqueIdJs =
            @"(function () {
  var el = document.getElementById('__NEXT_DATA__');
  if (!el) return null;
  var root;
  try { root = JSON.parse(el.textContent); } catch (e) { return null; }
  var seen = [], n = 0;
  function walk(o, d) {
    if (!o || typeof o !== 'object' || d > 8 || n > 20000) return null;
    if (seen.indexOf(o) >= 0) return null;
    seen.push(o);
    var keys = Object.keys(o);
    for (var i = 0; i < keys.length; i++) {
      var k = keys[i], v = o[k];
      n++;
      if (k.toLowerCase() === 'uniqueid' && typeof v === 'string' && v) return v;
      var r = walk(v, d + 1);
      if (r) return r;
    }
    return null;
  }
  return walk(root, 0);
})()";

        /// <summary>
        /// Only EnsureTikTokPageAsync navigates here, to put a blank or foreign WebView onto the
        /// site's origin before cookies are read or relative-URL fetches run.
        /// </summary>
        private const string HomeUrl = "https://www.tiktok.com/";

        /// <summary>
        /// 登录页地址；二维码没直接出现时，再点「使用二维码登录」切过去。
        /// </summary>
        public const string LoginUrl = "https://www.tiktok.com/login?lang=zh-Hans&from=web";

        /// <summary>探测扫码是否渲染完：容器类名含 QRContentBody/DivQR，或有一张足够大的 data: 图。</summary>
        private const string QrProbeJs =
            "(() => { const box = document.querySelector('[class*=\"QRContentBody\" i], [class*=\"DivQR\" i]');" +
            " const img = Array.from(document.querySelectorAll('img[src^=\"data:image\"]'))" +
            ".some(i => i.getBoundingClientRect().width > 100); return (box ? '1' : '0') + (img ? '1' : '0'); })()";

        /// <summary>没扫出来时把二维码候选元素数、iframe 数与页面状态打印出来，便于按实际页面修探测。</summary>
        private const string QrDiagJs =
            "(() => JSON.stringify({ qr: document.querySelectorAll('canvas, img[src*=\"qrcode\" i], [class*=\"qrcode\" i]').length," +
            " frames: document.querySelectorAll('iframe').length, ready: document.readyState, title: document.title, url: location.href }))()";

        /// <summary>
        /// Looks among channel-item elements and role="link" elements for one whose trimmed text
        /// equals T exactly, clicks the first match and returns '1', or returns '0' when none
        /// matches, so a partial or differently worded label never triggers a click.
        /// </summary>
        private const string QrTabClickJs =
            "(() => { const T = '\u4f7f\u7528\u4e8c\u7ef4\u7801\u767b\u5f55';" +
            " const els = Array.from(document.querySelectorAll('[data-e2e=\"channel-item\"], [role=\"link\"]'));" +
            " const t = els.find(e => (e.textContent || '').trim() === T);" +
            " if (!t) return '0'; t.click(); return '1'; })()";

        /// <summary>
        /// Only stores its arguments; it does not navigate or subscribe to events, so the WebView
        /// keeps whatever page it already had until a method is called.
        /// </summary>
        public AccountSession(CoreWebView2 core, string root, string id)
        {
            // The WebView is shared with callers through Core and is never disposed by this class;
            // whoever created it keeps ownership.
            _core = core;
            _root = root;
            _id = id;
        }

        /// <summary>
        /// Also forms the cookie file name in CookiePath, so two sessions with the same id and root
        /// would read and write one file.
        /// </summary>
        public string Id => _id;
        /// <summary>已确认的 @ 用户名；为空则表示还没识别出来。</summary>
        public string? UserName { get; set; }
        /// <summary>识别失败时的启动页（登录页或开播后台）。</summary>
        public string? FallbackStartUrl { get; set; }
        /// <summary>录制页账号管理的「内部唯一名」，是识别用户名的提示与兜底。</summary>
        public string? HandleHint { get; set; }
        /// <summary>外壳注入的日志回调，默认 null 表示不输出。</summary>
        public Action<string>? Log { get; set; }
        /// <summary>识别出用户名后立刻调用，供外壳保存。</summary>
        public Func<string, Task>? OnHandleResolved { get; set; }

        /// <summary>识别完成后用来开播的页面：优先 https://www.tiktok.com/@{UserName}/live。</summary>
        private string DefaultViewerUrl()
        {
            string h = (UserName ?? "").Trim().TrimStart('@');
            if (h.Length > 0) return $"https://www.tiktok.com/@{h}/live";
            // Returned unchanged; it is not checked for being a live page.
            if (!string.IsNullOrWhiteSpace(FallbackStartUrl)) return FallbackStartUrl!;
            try
            {
                // Reading Source can throw when the WebView is not ready, hence the try; an empty
                // or foreign address falls through to the generic live list.
                string src = _core.Source ?? "";
                if (src.Contains("tiktok.com", StringComparison.OrdinalIgnoreCase)) return src;
            }
            catch { /* 空白页时 Source 为空 */ }
            return "https://www.tiktok.com/live";
        }

        /// <summary>
        /// WebView 只持有 TikTok 的登录 Cookie，不存 handle。这里识别出用户名，
        /// 供默认进房页用，并通过 OnHandleResolved 交给外壳。
        /// </summary>
        public async Task<string?> ResolveHandleAsync(string hint)
        {
            // 优先：读登录态账号自己的 uniqueId，比任何页面识别都靠谱。
            string? own = await OwnHandleFromAccountInfoAsync();
            // A handle from the account-info endpoints skips all page navigation and verification,
            // since it comes from the logged-in account itself.
            if (own is not null)
            {
                Log?.Invoke("从登录态读到用户名 @" + own + "（不用再识别）");
                return await AcceptHandleAsync(own);
            }
            // 要么 hint 自身就是 handle，先整行尝试 /@hint；不是 handle 就去 /live 列表页再识别。
            string? clean = CleanHandle(hint);
            // CleanHandle returns null for an empty hint or one with fewer than 2 usable
            // characters, so a display name like "小明" takes the live-list branch.
            if (clean is not null)
            {
                Log?.Invoke("导航到 /@" + clean + " 识别用户名");
                _core.Navigate("https://www.tiktok.com/@" + clean);
                // Both waits only log on timeout, so the candidate search always runs against
                // whatever page is loaded.
                if (!await WaitNavAsync(15000)) Log?.Invoke("识别页导航失败或超时，继续按当前页面尝试");
                if (!await WaitSelectorAsync("[data-e2e=\"user-title\"]", 5000))
                    Log?.Invoke("识别页没等到 user-title（可能空页/404），继续按当前页面尝试");
            }
            else
            {
                Log?.Invoke("账号名「" + hint + "」不是 handle，先去直播列表页再识别");
                _core.Navigate("https://www.tiktok.com/live");
                await WaitNavAsync(15000);
            }
            // Returns the first usable value from sources a) to g) in order, so a hit in an early
            // source hides later ones.
            string? candidate = await FirstCandidateAsync();
            if (candidate is null) { Log?.Invoke("a~g 全部失败，返回 null"); return null; }

            // 校验：打开 /@{h}，标题显示找不到或 404 则作废。
            string? ok = await VerifyAsync(candidate);
            // A failed check returns to the page where the candidate was found and tries exactly
            // once more; a second failure returns null without calling OnHandleResolved.
            if (ok is null)
            {
                Log?.Invoke("候选 @" + candidate + " 校验失败，回识别页重试一次");
                // VerifyAsync left the WebView on the rejected profile, so the original probe page
                // must be loaded again before searching.
                await ReturnToProbeAsync(clean);
                candidate = await FirstCandidateAsync();
                if (candidate is null) { Log?.Invoke("a~g 全部失败，返回 null"); return null; }
                ok = await VerifyAsync(candidate);
                if (ok is null) return null;
            }
            return await AcceptHandleAsync(ok);
        }


        /// <summary>识别页没渲染完就取不到 __NEXT_DATA__，等到文档就绪（最多 ms 毫秒）。</summary>
        private async Task<bool> WaitReadyAsync(int ms)
        {
            // Environment.TickCount64 is a monotonic millisecond counter, so the deadline is
            // unaffected by clock changes; polling every 200 ms gives at most about ms/200 checks.
            long deadline = Environment.TickCount64 + ms;
            while (Environment.TickCount64 < deadline)
            {
                try
                {
                    // Script errors during a page change are swallowed so the loop keeps polling
                    // until the deadline.
                    if (await EvalAsync("document.readyState") == "complete") return true;
                }
                catch
                {
                }
                await Task.Delay(200);
            }
            return false;
        }

        private async Task<string?> FirstCandidateAsync()
        {
            // A timeout only logs; the DOM is searched anyway, and the extra 500 ms lets
            // client-side rendering fill in elements after readyState completes.
            if (!await WaitReadyAsync(8000)) Log?.Invoke("等页面 readyState=complete 超时，仍然按当前 DOM 扒一次");
            await Task.Delay(500);

            // a) URL /@{h}/live
            try
            {
                string? url = await EvalAsync("location.href");
                var ma = Regex.Match(url ?? "", @"\/@([^\/?]+)");
                string? s = ma.Success ? CleanHandle(ma.Groups[1].Value) : null;
                // Reserved words such as "live" or "explore" are rejected here, so a path segment
                // that is a site section is not taken for a user.
                if (s is not null && !NotHandles.Contains(s, StringComparer.OrdinalIgnoreCase)) return s;
                Log?.Invoke("a) URL 里没有可用 handle");
            }
            catch (Exception e) { Log?.Invoke("a) 读 URL 失败：" + e.Message); }

            // b) a[href^="/@"] 常为他人卡片，优先级低于 URL。
            try
            {
                // Only the first matching link in document order is read; on a list page this can
                // be another user's card, which is why it ranks below the URL.
                string? href = await EvalAsync("document.querySelector('a[href^=\"/@\"]')?.getAttribute('href')");
                string? s = CleanHandle(href);
                // CleanHandle drops the '/' and '@', e.g. "/@abc" becomes "abc".
                if (s is not null) return s;
                Log?.Invoke("b) a[href^=\"/@\"] 没拿到有效 handle：" + (href is null ? "元素不存在" : "值=" + href));
            }
            catch (Exception e) { Log?.Invoke("b) 取 /@ 链接失败：" + e.Message); }

            // c) __NEXT_DATA__ 里取 uniqueId。
            try
            {
                // The script walks the parsed __NEXT_DATA__ JSON up to depth 8 and about 20000
                // keys, skipping objects already seen, and returns the first non-empty string
                // under a key named uniqueId in any letter case.
                string? uid = await EvalAsync(NextDataUniqueIdJs);
                string? s = CleanHandle(uid);
                if (s is not null) return s;
                Log?.Invoke("c) __NEXT_DATA__ 里没找到可用的 uniqueId：" +
                            (uid is null ? "脚本没取到 __NEXT_DATA__ 或 JSON 解析失败" : "值=" + uid));
            }
            catch (Exception e) { Log?.Invoke("c) 读 __NEXT_DATA__ 失败：" + e.Message); }

            // d) title "(@handle)"。
            try
            {
                string? t = await EvalAsync("document.title");
                // Matches titles containing e.g. "(@abc.d)" and captures "abc.d"; \w also accepts
                // non-ASCII letters, which CleanHandle later removes.
                var m = Regex.Match(t ?? "", @"\(@([\w.]+)\)");
                string? s = m.Success ? CleanHandle(m.Groups[1].Value) : null;
                if (s is not null) return s;
                Log?.Invoke("d) 标题里没有 (@handle)：" + ShortUrl(t ?? ""));
            }
            catch (Exception e) { Log?.Invoke("d) 读标题失败：" + e.Message); }

            // e) [data-e2e=user-title] 的文本。
            try
            {
                // CleanHandle keeps only ASCII letters, digits, '.' and '_' from this text, so a
                // title such as "abc ✿" yields "abc".
                string? txt = await EvalAsync("document.querySelector('[data-e2e=\"user-title\"]')?.textContent");
                string? s = CleanHandle(txt);
                if (s is not null) return s;
                Log?.Invoke("e) [data-e2e=user-title] 取不到：" + (txt is null ? "元素不存在" : "值=" + txt));
            }
            catch (Exception e) { Log?.Invoke("e) 读 user-title 失败：" + e.Message); }

            // f) meta og:url.
            try
            {
                string? url = await EvalAsync("document.querySelector('meta[property=\"og:url\"]')?.content");
                // Same capture as a), applied to the og:url meta content; absence and a rejected
                // value are logged separately.
                var m = Regex.Match(url ?? "", @"/@([^/?]+)");
                if (!m.Success) Log?.Invoke("f) og:url 里没有 /@handle" + (url is null ? "（元素不存在）" : "：" + ShortUrl(url)));
                else
                {
                    string? s = CleanHandle(m.Groups[1].Value);
                    if (s is not null) return s;
                    Log?.Invoke("f) og:url 的 /@" + m.Groups[1].Value + " 不合格");
                }
            }
            catch (Exception e) { Log?.Invoke("f) 读 og:url 失败：" + e.Message); }

            // g) 头像 img[alt^="@"] 的 alt。
            try
            {
                // The alt text's leading '@' is removed by CleanHandle, so "@abc" yields "abc".
                string? alt = await EvalAsync("document.querySelector('img[alt^=\"@\"]')?.alt");
                string? s = CleanHandle(alt);
                if (s is not null) return s;
                Log?.Invoke("g) img[alt^=\"@\"] 没拿到：" + (alt is null ? "元素不存在" : "值=" + alt));
            }
            catch (Exception e) { Log?.Invoke("g) 读头像 alt 失败：" + e.Message); }
            // Reached only when all seven sources failed or threw; each failure has already been
            // logged.
            return null;
        }

        private async Task ReturnToProbeAsync(string? clean)
        {
            // Returns to the same page ResolveHandleAsync first opened: the hint's profile when
            // the hint was a valid handle, otherwise the live list.
            _core.Navigate(clean is null ? "https://www.tiktok.com/live" : "https://www.tiktok.com/@" + clean);
            await WaitNavAsync(15000);
            // Both waits ignore their result; FirstCandidateAsync does its own readiness wait
            // afterwards.
            await WaitSelectorAsync("body", 3000);
        }

        /// <summary>接受并落库：更新内部 UserName 并触发 OnHandleResolved。</summary>
        private async Task<string?> AcceptHandleAsync(string handle)
        {
            // Set before the callback runs, so UserName stays set even when saving throws.
            UserName = handle;
            try
            {
                // Callback exceptions are logged and swallowed; the handle is still returned to
                // the caller.
                if (OnHandleResolved is not null) await OnHandleResolved(handle);
            }
            catch (Exception e)
            {
                Log?.Invoke("落库失败：" + e.Message);
            }
            return handle;
        }

        private async Task<string?> VerifyAsync(string h)
        {
            // Leaves the WebView on the candidate's profile whether or not the check passes.
            _core.Navigate("https://www.tiktok.com/@" + h);
            // False means the navigation did not finish within 12 s or reported IsSuccess false;
            // either rejects the candidate.
            if (!await WaitNavAsync(12000)) { Log?.Invoke("校验 @" + h + " 导航失败"); return null; }
            string title = await EvalAsync("document.title") ?? "";
            // Only these three title substrings reject a page; any other title, including an empty
            // one, accepts the candidate.
            if (title.Contains("找不到") || title.Contains("Couldn't find") || title.Contains("404"))
            { Log?.Invoke("@" + h + " 页面不存在，作废"); return null; }
            return h;
        }

        /// <summary>轮询一个 CSS 选择器，ms 内出现返回 true。</summary>
        private async Task<bool> WaitSelectorAsync(string sel, int ms)
        {
            long deadline = Environment.TickCount64 + ms;
            while (Environment.TickCount64 < deadline)
            {
                // The selector is placed inside single quotes, so it must not contain a single
                // quote. EvalAsync returns the boolean as its raw JSON text "true". An exception
                // from the script call is not caught here.
                if (await EvalAsync($"!!document.querySelector('{sel}')") == "true") return true;
                await Task.Delay(200);
            }
            return false;
        }
        private static string? CleanHandle(string? raw)
        {
            // Returns null for null, empty or whitespace input, so every candidate source can pass
            // raw values straight in.
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string s = raw.Trim();

            // 只留 ASCII 字母数字和点下划线。这样直接剔掉昵称夹杂的 ✿、中文等显示名。
            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                // Drops every other character rather than stopping at it, e.g. "@a-b" becomes
                // "ab".
                if (char.IsAsciiLetterOrDigit(c) || c == '.' || c == '_') sb.Append(c);
            }
            string h = sb.ToString();
            // Accepts 2 to 24 characters after filtering, e.g. "a" and a 25-character string both
            // give null.
            if (h.Length < 2 || h.Length > 24) return null;
            // Case-insensitive, so "Live" and "LIVE" are rejected like "live".
            if (NotHandles.Contains(h, StringComparer.OrdinalIgnoreCase)) return null;
            return h;
        }
        private async Task<string?> EvalAsync(string expression)
        {
            // Only the parse below is guarded, so an exception thrown by ExecuteScriptAsync itself
            // reaches the caller.
            string r = await _core.ExecuteScriptAsync(expression); // JSON 编码过的结果
            // A script yielding null or undefined comes back as the text "null", which maps to C#
            // null here.
            if (string.IsNullOrWhiteSpace(r) || r == "null" || r == "undefined") return null;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(r);
                // JSON strings are unescaped, e.g. "\"abc\"" becomes abc. Numbers, booleans,
                // objects and arrays come back as raw JSON text, e.g. true becomes "true" and the
                // probe's "00" stays "00".
                return doc.RootElement.ValueKind switch
                {
                    JsonValueKind.String => doc.RootElement.GetString(),
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    _ => doc.RootElement.GetRawText(),
                };
            }
            catch
            {
                // Unparsable results become null, which callers treat the same as "not found".
                return null;
            }
        }
        /// <summary>
        /// Site section names that can appear where a handle would, e.g. in a /@ path or as a
        /// uniqueId-like value; matched case-insensitively.
        /// </summary>
        private static readonly string[] NotHandles =
            { "tiktok", "live", "explore", "following", "foryou", "search", "upload" };

        /// <summary>
        /// Returns null on any failure so ResolveHandleAsync falls back to page scraping;
        /// exceptions are logged, never thrown.
        /// </summary>
        private async Task<string?> OwnHandleFromAccountInfoAsync()
        {
            try
            {
                // The probe fetches relative URLs with credentials included, so the page must be
                // on the site's origin for its login cookies to be sent.
                await EnsureTikTokPageAsync();
                // The script returns 'started' at once and keeps fetching in the background. It
                // clears window.__tk_uid first, so a value from an earlier run on this page is not
                // read. It tries each endpoint in order and skips non-OK, short or unparsable
                // replies.
                await EvalAsync(AccountInfoProbeJs);
                long deadline = Environment.TickCount64 + 6000;
                while (Environment.TickCount64 < deadline)
                {
                    // An empty string from the page becomes null in CleanHandle, so the loop keeps
                    // polling every 250 ms until a valid handle appears or 6 s pass.
                    string? h = CleanHandle(await EvalAsync("window.__tk_uid || ''"));
                    if (h is not null) return h;
                    await Task.Delay(250);
                }
                // Set only after every endpoint was tried without a result; it is empty if the 6 s
                // ran out while fetches were still pending.
                string? why = await EvalAsync("window.__tk_uid_err || ''");
                if (!string.IsNullOrWhiteSpace(why)) Log?.Invoke("账号信息接口没给出用户名（" + why + "），改走页面识别");
            }
            catch (Exception e)
            {
                Log?.Invoke("查账号信息接口失败：" + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Caps log text at 90 characters plus an ellipsis, e.g. a 120-character title logs its
        /// first 90.
        /// </summary>
        private static string ShortUrl(string s) => s.Length <= 90 ? s : s[..90] + "…";

        // ---- WebView 与登录 ----

        /// <summary>上层（录制页拍帧 / 开播页监控心跳）要拿它去挂脚本。</summary>
        public CoreWebView2 Core => _core;
        // ---- 构造/字段 ----
        private readonly CoreWebView2 _core;
        /// <summary>
        /// Directory holding this account's cookie file.
        /// </summary>
        private readonly string _root;
        private readonly string _id;
        /// <summary>
        /// Makes Dispose run its body only once.
        /// </summary>
        private bool _disposed;
        /// <summary>导出文件路径。</summary>
        public string CookiePath => Path.Combine(_root, _id + ".cookies");

        /// <summary>
        /// 主动探测是否处于登录态。
        ///
        /// 当前页已是 TikTok 时不动地址栏，只看 Cookie；
        /// 否则先切到 HomeUrl 再读 Cookie，给「刚起 App、WebView 还在空白页」保底。
        /// </summary>
        public async Task<bool> IsLoggedInAsync()
        {
            // A WebView still on a blank page is first sent to the home page, so the cookie check
            // runs against the site's origin.
            await EnsureTikTokPageAsync();
            return await CookieStore.IsLoggedInAsync(_core);
        }

        /// <summary>
        /// 打开登录页并等二维码出现；一段时间没出现就点「使用二维码登录」。
        /// 二维码出现返回 true，否则记录诊断信息并返回 false。
        /// </summary>
        public async Task<bool> OpenLoginPageAsync()
        {
            _core.Navigate(LoginUrl);
            // The result is ignored; the QR polling below runs regardless, for up to 32 rounds of
            // about 500 ms each.
            await WaitReadyAsync(20000);
            bool clicked = false;
            string? last = null;
            for (int i = 0; i < 32; i++)
            {
                last = await EvalAsync(QrProbeJs);
                // The probe returns two flags, container then large data image, e.g. "10" or "01";
                // anything but "00" counts as shown, while null from a failed evaluation keeps
                // polling.
                if (last is not null && last != "00") return true;
                // The click is first tried from the fourth round, after about 1.5 s, and is
                // retried every round until it reports a hit once.
                if (!clicked && i >= 3)
                {
                    clicked = await EvalAsync(QrTabClickJs) == "1";
                    if (clicked) Log?.Invoke("登录页：已点开「使用二维码登录」");
                }
                await Task.Delay(500);
            }

            // The diagnostic counts canvases, QR-like images and iframes and records readyState,
            // title and URL, so the log shows what the page held when detection gave up.
            string? diag = await EvalAsync(QrDiagJs);
            Log?.Invoke($"登录页：没找到二维码元素（探测值 {last ?? "null"}，诊断 {diag ?? "null"}）");
            return false;
        }

        /// <summary>
        /// 当前页不在 TikTok 上时先导航到首页（最多等 8 秒），保证后续读 Cookie 和调接口都在 TikTok 域下进行。
        /// </summary>
        private async Task EnsureTikTokPageAsync()
        {
            try
            {
                // Any Source on the site's host counts, so a login page or a profile is left as it
                // is.
                string cur = _core.Source ?? "";
                if (cur.Contains("tiktok.com", StringComparison.OrdinalIgnoreCase)) return;

                // The handler is attached before Navigate so a fast completion cannot be missed;
                // completion is signalled regardless of success.
                var nav = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                void OnNav(object? s, CoreWebView2NavigationCompletedEventArgs e) => nav.TrySetResult();
                _core.NavigationCompleted += OnNav;
                try
                {
                    _core.Navigate(HomeUrl);
                    // The result is ignored: after 8 s the method returns even if the home page
                    // has not loaded.
                    await Task.WhenAny(nav.Task, Task.Delay(8000));
                }
                finally
                {
                    _core.NavigationCompleted -= OnNav;
                }
            }
            catch
            {
                /* 当前没有可导航的 WebView（刚被 reset 清空、或 CoreWebView2 未就绪），忽略 */
            }
        }

        /// <summary>启动时把「已登录」状态塞回 WebView2，免得用户每次开机都扫码。</summary>
        public async Task<bool> RestoreAsync()
        {
            // An empty jar returns false without touching the WebView.
            var jar = CookieStore.Load(CookiePath);
            if (jar.Count == 0) return false;
            // True when at least one cookie was imported; the count comes from
            // CookieStore.ImportAsync.
            return (await CookieStore.ImportAsync(_core, jar)) > 0;
        }

        /// <summary>退出前落盘，下次启动 RestoreAsync 能读到。返回写入条数。</summary>
        public async Task<int> SaveAsync()
        {
            var all = await CookieStore.ExportAsync(_core);
            // When nothing is exported the file is not written, so an existing cookie file on disk
            // stays as it was.
            if (all.Count == 0) return 0;
            CookieStore.Save(CookiePath, all);
            return all.Count;
        }
        /// <summary>
        /// 全自动抓流：必要时先识别用户名，再导航去进房页并在其上抓推流地址。
        /// </summary>
        public async Task<CaptureOutcome> CapturePushAsync(string? startUrl = null, TimeSpan timeout = default)
        {
            // A default or negative timeout becomes 90 s; this limits only the grabber's wait,
            // which starts after the navigation wait of up to 30 s.
            if (timeout <= TimeSpan.Zero) timeout = TimeSpan.FromSeconds(90);

            // 没给进房页就自己想出来：没有 UserName 先识别一次，再拼成 /@{UserName}/live。
            if (string.IsNullOrWhiteSpace(startUrl))
            {
                if (string.IsNullOrWhiteSpace(UserName))
                {
                    // HandleHint may be null; "" makes ResolveHandleAsync use the live list when
                    // the account-info lookup fails.
                    string? resolved = await ResolveHandleAsync(HandleHint ?? "");
                    if (resolved is not null) UserName = resolved;
                }
                if (string.IsNullOrWhiteSpace(UserName) && !string.IsNullOrWhiteSpace(FallbackStartUrl))
                    Log?.Invoke("未能识别用户名，退回开播后台");
                // Chooses the resolved user's live page, then FallbackStartUrl, then the current
                // site page, then the generic live list.
                startUrl = DefaultViewerUrl();
            }

            var grab = new StreamUrlGrabber(_core);
            try
            {
                // Enabled before navigating, so traffic from the page load itself is observed.
                await grab.EnableAsync();

                var nav = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                int lastStatus = 0;
                void OnNav(object? s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    // Stays 0 if no navigation completes; the handler stays attached until the
                    // finally below, so a later navigation during the grab also overwrites it.
                    lastStatus = e.HttpStatusCode;
                    nav.TrySetResult();
                }
                _core.NavigationCompleted += OnNav;
                try
                {
                    _core.Navigate(startUrl);
                    await Task.WhenAny(nav.Task, Task.Delay(TimeSpan.FromSeconds(30)));
                    // Arguments are evaluated in order, so WaitAsync finishes before the counters,
                    // the URL and lastStatus are read, and those reflect the state after the wait.
                    return new CaptureOutcome(
                        await grab.WaitAsync(timeout),
                        grab.BodiesSeen, grab.Matches, grab.MatchedField,
                        CurrentUrl ?? "",
                        grab.WsCount, grab.WsFrames, grab.Traces, lastStatus);
                }
                finally
                {
                    _core.NavigationCompleted -= OnNav;
                }
            }
            finally
            {
                // The grabber is disposed even when enabling or navigating throws.
                grab.Dispose();
            }
        }
        /// <summary>等下一次导航完成，返回是否成功；ms 毫秒内没完成返回 false。</summary>
        private async Task<bool> WaitNavAsync(int ms)
        {
            // Callers call Navigate before this, so it waits for the next completion event
            // reported after subscription, whichever navigation raised it.
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            void OnNav(object? s, CoreWebView2NavigationCompletedEventArgs e) => tcs.TrySetResult(e.IsSuccess);
            _core.NavigationCompleted += OnNav;
            try
            {
                var t = await Task.WhenAny(tcs.Task, Task.Delay(ms));
                // True only when the event arrived within ms and reported IsSuccess; a timeout or
                // failed load gives false.
                return t == tcs.Task && tcs.Task.Result;
            }
            finally
            {
                _core.NavigationCompleted -= OnNav;
            }
        }
        /// <summary>当前页地址。</summary>
        public string? CurrentUrl
        {
            // Swallows the exception thrown when the WebView is not usable and returns null
            // instead.
            get { try { return _core.Source; } catch { return null; } }
        }
        // ---- 释放 ----
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Fire-and-forget: Dispose returns before the DevTools call completes, and the call's
            // errors are swallowed in DisableNetworkAsync.
            _ = DisableNetworkAsync();
        }
        private async Task DisableNetworkAsync()
        {
            // Only turns off the DevTools Network domain; the WebView and its cookies stay with
            // the caller.
            try { await _core.CallDevToolsProtocolMethodAsync("Network.disable", "{}"); } catch { }
        }
    }
}
