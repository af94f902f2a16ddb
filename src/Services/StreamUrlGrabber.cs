/*
 * Watches an embedded browser's DevTools network events and finishes with the first broadcast push
 * address it finds. OnResponse remembers, by request id, each response whose URL contains both
 * webcast and room/enter and that passes WorthTracing. OnFinished then fetches that response's
 * body and searches it, while OnWsFrame searches each incoming WebSocket frame directly. Whichever
 * search matches first completes one shared TaskCompletionSource that WaitAsync and Result read; a
 * timeout or Dispose completes it with null instead. EnableAsync must run for the Network events
 * to arrive, and the counters and capped trace list record what was seen.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace TikTokLiveAssistant.Services
{
    /// <summary>
    /// 无窗口抓推流地址。进入直播间时页面会请求 webcast 的 room/enter 接口，
    /// 响应体里带有 rtmp_push_url。用 CDP 拿响应体，第一个命中就收工。
    /// </summary>
    public sealed class StreamUrlGrabber : IDisposable
    {
        readonly CoreWebView2 _core;
        readonly CoreWebView2DevToolsProtocolEventReceiver _resp;
        readonly CoreWebView2DevToolsProtocolEventReceiver _fin;
        readonly CoreWebView2DevToolsProtocolEventReceiver _wsOpen;
        readonly CoreWebView2DevToolsProtocolEventReceiver _wsFrame;

        public StreamUrlGrabber(CoreWebView2 core)
        {
            _core = core;
            _resp = core.GetDevToolsProtocolEventReceiver("Network.responseReceived");
            _fin = core.GetDevToolsProtocolEventReceiver("Network.loadingFinished");
            // 有些平台的拉流地址不走 room/enter，而是在 WebSocket 控制帧里下发，
            // 光看 XHR 会整个错过去。各监听一份，命中任一即可。
            _wsOpen = core.GetDevToolsProtocolEventReceiver("Network.webSocketCreated");
            _wsFrame = core.GetDevToolsProtocolEventReceiver("Network.webSocketFrameReceived");
            _resp.DevToolsProtocolEventReceived += OnResponse;
            _fin.DevToolsProtocolEventReceived += OnFinished;
            _wsOpen.DevToolsProtocolEventReceived += OnWsOpen;
            _wsFrame.DevToolsProtocolEventReceived += OnWsFrame;
        }

        /// <summary>
        /// This is null before any match and also after a timeout or Dispose, because both of those
        /// complete the task with null.
        /// </summary>
        public string? Result => _tcs.Task.IsCompletedSuccessfully ? _tcs.Task.Result : null;

        /// <summary>读了几个响应体</summary>
        public int BodiesSeen { get; private set; }
        /// <summary>其中几个带有推流地址字段</summary>
        public int Matches { get; private set; }
        /// <summary>几个 body 被 CDP 当成 base64 回传了</summary>
        public int Base64Bodies { get; private set; }
        /// <summary>命中到底是哪一种字段</summary>
        public string? MatchedField { get; private set; }
        /// <summary>看到的 WebSocket 连接数与控制帧数</summary>
        public int WsCount { get; private set; }
        public int WsFrames { get; private set; }
        /// <summary>
        /// The caps on trace lines and on parsed bodies keep diagnostics bounded on busy pages.
        /// </summary>
        const int MaxTraces = 300;
        const int MaxBodies = 120;
        public IReadOnlyList<string> Traces => _traces;
        readonly List<string> _traces = new();

        public Task EnableAsync() => _core.CallDevToolsProtocolMethodAsync("Network.enable", "{}");

        public async Task<string?> WaitAsync(TimeSpan timeout)
        {
            using var cts = new CancellationTokenSource(timeout);
            // The timer completes the task with null rather than cancelling it, so WaitAsync
            // returns null instead of throwing. A later match is ignored, because TrySetResult
            // keeps only the first completion.
            using var reg = cts.Token.Register(() => _tcs.TrySetResult(null));
            return await _tcs.Task;
        }

        // 真实格式：data.stage_stream_url.rtmp_push_url
        static readonly Regex Push = new("\"rtmp_push_url\"\\s*:\\s*\"([^\"]+)\"", RegexOptions.Compiled | RegexOptions.Singleline, TimeSpan.FromSeconds(2));
        // 兜底：只要 body 里任何字段长得像 RTMP 推流地址就算数
        static readonly Regex AnyRtmp = new("rtmps?://[^\\s\"\\\\]+/(stage|game)/[^\\s\"\\\\]+", RegexOptions.Compiled, TimeSpan.FromSeconds(2));
        // body 里所有看起来和推流有关的字段名，用来排查格式变了
        static readonly Regex AnyPushKey = new("\"([A-Za-z0-9_]*(?:push|rtmp|stream)[A-Za-z0-9_]*)\"\\s*:", RegexOptions.IgnoreCase | RegexOptions.Compiled, TimeSpan.FromSeconds(2));
        readonly TaskCompletionSource<string?> _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Maps request id to URL for room/enter responses whose bodies are not yet read.
        /// OnFinished removes each entry, so every body is fetched at most once.
        /// </summary>
        readonly Dictionary<string, string> _urls = new();
        static readonly string[] AssetExt = { ".css", ".js", ".mjs", ".png", ".jpg", ".jpeg", ".webp", ".svg", ".gif", ".woff", ".woff2", ".ttf", ".ico", ".mp4", ".m3u8", ".map", ".jsonp" };

        void Trace(string line)
        {
            // Once 300 lines are stored, further traces are silently dropped; older lines are
            // never replaced.
            if (_traces.Count >= MaxTraces) return;
            _traces.Add(line);
        }

        // 兼容平铺格式和 {method, params} 包装格式
        static bool TryGetParams(JsonDocument doc, out JsonElement p)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                p = default;
                return false;
            }
            // An object-valued params member is unwrapped; otherwise the root itself is used, so
            // both event shapes reach the same property lookups.
            if (root.TryGetProperty("params", out var inner) && inner.ValueKind == JsonValueKind.Object)
            {
                p = inner;
                return true;
            }
            p = root;
            return true;
        }

        void OnResponse(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            try
            {
                using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
                if (!TryGetParams(doc, out var p)) return;
                if (!p.TryGetProperty("response", out var resp)) return;
                var url = resp.TryGetProperty("url", out var ue) ? ue.GetString() ?? "" : "";
                // Both substrings must appear. Every other response is dropped before tracing or
                // recording.
                if (!url.Contains("webcast") || !url.Contains("room/enter")) return;
                // 只关心抓数据请求，真正带推流信息的是 XHR / Fetch / WebSocket；
                // 静态资源全部丢掉
                var type = p.TryGetProperty("type", out var t0) ? t0.GetString() ?? "?" : "?";
                if (!WorthTracing(type, url)) return;
                var id = p.TryGetProperty("requestId", out var rid) ? rid.GetString() : null;
                if (string.IsNullOrEmpty(id)) return;
                // A repeated request id overwrites the stored URL.
                _urls[id!] = url;
                Trace("感兴趣响应 " + type + " " + Shorten(url));
            }
            catch (Exception ex) { Trace("responseReceived 解析失败：" + ex.GetType().Name); }
        }

        async void OnFinished(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            // Once a result exists, later finished loads are skipped without fetching their
            // bodies.
            if (_tcs.Task.IsCompleted) return;
            try
            {
                using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
                if (!TryGetParams(doc, out var p)) return;
                var id = p.TryGetProperty("requestId", out var rid) ? rid.GetString() ?? "" : "";
                // Remove both checks for the entry and clears it, so only requests recorded by
                // OnResponse have their bodies fetched.
                if (!_urls.Remove(id, out var url)) return;
                // Because this handler is async void, failures from the fetch or the parsing land
                // in the catch below and are swallowed.
                var body = await _core.CallDevToolsProtocolMethodAsync("Network.getResponseBody", JsonSerializer.Serialize(new { requestId = id }));
                using var bdoc = JsonDocument.Parse(body);
                var raw = bdoc.RootElement.GetProperty("body").GetString() ?? "";
                var b64 = bdoc.RootElement.TryGetProperty("base64Encoded", out var be) && be.GetBoolean();
                if (b64) Base64Bodies++;
                var text = raw;
                if (b64)
                {
                    try { text = Encoding.UTF8.GetString(Convert.FromBase64String(raw)); }
                    catch { Trace("base64 解码失败（" + raw.Length + "B）← " + Shorten(url)); return; }
                }
                text = text.Replace("\\u0026", "&").Replace("\0", "");
                if (text.Length == 0) return;
                Trace("body base64=" + b64 + "，解码后 " + text.Length + "B，Contains(rtmp_push_url)=" + text.Contains("rtmp_push_url") + " ← " + Shorten(url));
                // 读到上限之后不再解析
                if (BodiesSeen >= MaxBodies)
                {
                    // The cap is checked after decoding, so a body past the limit is still fetched
                    // and traced once but never searched.
                    Trace("已读 " + BodiesSeen + " 个 body，达到上限，后续响应不再解析 ← " + Shorten(url));
                    return;
                }
                BodiesSeen++;
                // 有些 JSON 体被服务器二次转义（\"data\": \"...\"），原文里找不到，反转义后再找一遍
                var unesc = text.Replace("\\\"", "\"").Replace("\\/", "/");
                foreach (var c in unesc == text ? new[] { text } : new[] { text, unesc })
                {
                    // ReferenceEquals tells which pass is running, which picks the field label and
                    // the trace wording.
                    bool plain = ReferenceEquals(c, text);
                    var m = Push.Match(c);
                    if (m.Success && m.Groups[1].Success)
                    {
                        Matches++;
                        MatchedField = plain ? "rtmp_push_url" : "rtmp_push_url(转义)";
                        Trace($"命中 rtmp_push_url{(plain ? "" : "（转义体）")}（body {text.Length}B）← {Shorten(url)}");
                        _tcs.TrySetResult(m.Groups[1].Value.Replace("\\/", "/"));
                        return;
                    }
                    // The fallback needs an rtmp or rtmps address with a /stage/ or /game/ path
                    // segment, and it is accepted only if it contains tiktok, ignoring case.
                    m = AnyRtmp.Match(c);
                    if (m.Success && m.Value.Contains("tiktok", StringComparison.OrdinalIgnoreCase))
                    {
                        Matches++;
                        MatchedField = "rtmp_url_any";
                        Trace($"没看到 rtmp_push_url，但 body 里有 tiktok rtmp 地址（body {text.Length}B）← {Shorten(url)}");
                        _tcs.TrySetResult(m.Value.Replace("\\/", "/"));
                        return;
                    }
                }
                // 都没命中，列一下疑似字段名，版本变了好对比
                var keys = new List<string>();
                // Only the original text is scanned, keeping at most eight distinct key names for
                // the trace.
                foreach (Match m in AnyPushKey.Matches(text))
                {
                    var k = m.Groups[1].Value;
                    if (!keys.Contains(k) && keys.Count < 8) keys.Add(k);
                }
                Trace(keys.Count > 0
                    ? $"无命中（body {text.Length}B），含 push/rtmp/stream 的字段：{string.Join(", ", keys)} ← {Shorten(url)}"
                    : $"无命中（body {text.Length}B，没有 push/rtmp/stream 字段）← {Shorten(url)}");
            }
            catch
            {
                // 单个响应体（null 字节、格式不对等）解析失败不代表本次抓取失败，接着等下一个
            }
        }

        /// <summary>
        /// A URL is rejected if it contains /static/ or /obj/ or ends in an asset extension. Of the
        /// rest, only data-carrying resource types pass, so a room/enter URL ending in .js still
        /// fails.
        /// </summary>
        static bool WorthTracing(string type, string url)
        {
            // 静态资源动辄几百个，一律不进诊断
            if (url.Contains("/static/", StringComparison.OrdinalIgnoreCase)) return false;
            if (url.Contains("/obj/", StringComparison.OrdinalIgnoreCase)) return false;
            foreach (var ext in AssetExt)
                if (url.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return false;
            return type is "XHR" or "Fetch" or "Document" or "WebSocket" or "EventSource";
        }

        void OnWsOpen(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            try
            {
                using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
                if (!TryGetParams(doc, out var p)) return;
                var wsUrl = p.TryGetProperty("url", out var ue) ? ue.GetString() ?? "" : "";
                // Every new WebSocket is counted and traced, even after a result exists.
                WsCount++;
                Trace("WS 连接 " + Shorten(wsUrl));
            }
            catch { }
        }

        void OnWsFrame(object? sender, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
        {
            if (_tcs.Task.IsCompleted) return;
            try
            {
                using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
                if (!TryGetParams(doc, out var p)) return;
                if (!p.TryGetProperty("response", out var resp)) return;
                var text = resp.TryGetProperty("payloadData", out var pd) ? pd.GetString() ?? "" : "";
                // Empty payloads are skipped and not counted in WsFrames.
                if (text.Length == 0) return;
                WsFrames++;
                // Frames are searched with the same two patterns as bodies, but without the
                // unescape pass, NUL stripping or the body cap.
                var m = Push.Match(text);
                if (m.Success && m.Groups[1].Success)
                {
                    Matches++;
                    MatchedField = "rtmp_push_url(ws)";
                    Trace($"WS 帧命中 rtmp_push_url（{text.Length}B）");
                    _tcs.TrySetResult(m.Groups[1].Value.Replace("\\/", "/"));
                    return;
                }
                m = AnyRtmp.Match(text);
                if (m.Success && m.Value.Contains("tiktok", StringComparison.OrdinalIgnoreCase))
                {
                    Matches++;
                    MatchedField = "rtmp_url_any(ws)";
                    Trace($"WS 帧里有 tiktok rtmp 地址（{text.Length}B）");
                    _tcs.TrySetResult(m.Value.Replace("\\/", "/"));
                    return;
                }
                // Only the first 40 frames are traced when they have no match.
                if (WsFrames <= 40) Trace($"WS 帧 {text.Length}B 无推流字段");
            }
            catch { }
        }

        /// <summary>
        /// Trims strings to 120 characters plus an ellipsis for trace lines.
        /// </summary>
        static string Shorten(string s) => s.Length <= 120 ? s : s.Substring(0, 120) + "…";

        bool _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            // Handlers are detached and the task is completed with null, so a pending WaitAsync
            // returns at once. The _disposed flag makes repeat calls do nothing.
            _disposed = true;
            _resp.DevToolsProtocolEventReceived -= OnResponse;
            _fin.DevToolsProtocolEventReceived -= OnFinished;
            _wsOpen.DevToolsProtocolEventReceived -= OnWsOpen;
            _wsFrame.DevToolsProtocolEventReceived -= OnWsFrame;
            _tcs.TrySetResult(null);
        }
    }
}
