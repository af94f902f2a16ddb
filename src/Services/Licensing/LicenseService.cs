/*
 * Keeps a per-machine license alive by talking to a license server and caching the signed result
 * as JSON under local application data. ActivateAsync and HeartbeatAsync each refresh the
 * public-key table and post a request carrying a fresh nonce. They hand the reply to
 * ApplyEnvelope, which checks the Ed25519 signature over the canonical payload, then the echoed
 * nonce, app id and device id, before saving a new LicenseState. RestoreAsync loads that state at
 * startup and allows offline use inside the lease or grace window, otherwise falling back to a
 * heartbeat. State is shared by all these paths and read by the display properties, while
 * UnbindAsync reads an unsigned reply.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace TikTokLiveAssistant.Services.Licensing
{
    /// <summary>授权卡云端校验（协议 v3）。</summary>
    public sealed class LicenseService
    {
        public const string BaseUrl = "https://license.vendor.example";

        public const int AppId = 3;
        public const int Protocol = 3;

        /// <summary>
        /// One client serves every call. The 20-second timeout surfaces as TaskCanceledException,
        /// which callers map to a Network failure.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// The constructor is private, so DeviceId and the state path are computed once per
        /// process.
        /// </summary>
        public static LicenseService Instance { get; } = new LicenseService();

        public string DeviceId { get; }
        public LicenseState State { get; private set; }

        private readonly string _statePath;
        private readonly object _gate = new();
        /// <summary>
        /// EnsureKeysAsync replaces this map whole instead of mutating it. It stays empty until the
        /// first successful fetch, and while it is empty ApplyEnvelope rejects every signed reply.
        /// </summary>
        private Dictionary<int, string> _keys = new();   // key_id → 公钥 PEM

        private LicenseService()
        {
            DeviceId = ComputeDeviceId();
            // With AppId 3 the file is LocalApplicationData\TYLicense\state_3.json. The directory
            // is created only when SaveState writes.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TYLicense");
            _statePath = Path.Combine(dir, $"state_{AppId}.json");
        }

        /// <summary>机器码: "tyl|"+HKLM MachineGuid 的小写SHA256前32位</summary>
        private static string ComputeDeviceId()
        {
            // If the registry read fails or the value is missing, raw stays empty and the fallback
            // below uses the machine name plus the user name.
            string raw = "";
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                raw = k?.GetValue("MachineGuid") as string ?? "";
            }
            catch { }
            if (string.IsNullOrWhiteSpace(raw))
                raw = Environment.MachineName + "|" + Environment.UserName;
            // The input is trimmed and upper-cased before hashing, so GUID casing does not change
            // the id. The SHA-256 hex has 64 lowercase characters and the first 32 are kept; this
            // is the length UnbindAsync insists on.
            var fp = Ed25519Verify.Hex(Ed25519Verify.Sha256(Encoding.UTF8.GetBytes("tyl|" + raw.Trim().ToUpperInvariant())));
            return fp.Substring(0, 32);
        }

        // =====================================================================
        // 标题 / 设置页展示
        // =====================================================================
        public string ExpireText => State?.ExpireAt ?? "";
        /// <summary>
        /// Either condition alone makes the license permanent: an expiry that parses to year 2099
        /// or later, or server-reported remaining seconds at the threshold.
        /// </summary>
        public bool IsPermanent
        {
            get
            {
                if (State == null) return false;
                if (ParseExpire(State.ExpireAt, out var t) && t.Year >= 2099) return true;
                return State.ExpiresInSeconds >= 1576800000L;   // 50 年
            }
        }
        /// <summary>永久授权："永久授权" · 限期卡："到期 2026-09-18"</summary>
        public string ExpireLabel
        {
            get
            {
                if (State == null) return "";
                if (IsPermanent) return "永久授权";
                // Keeps the date part of an ISO-style timestamp, so "2026-09-18T00:00:00" becomes
                // "2026-09-18". Strings shorter than 10 characters are shown as they are.
                var d = State.ExpireAt.Length >= 10 ? State.ExpireAt.Substring(0, 10) : State.ExpireAt;
                return "到期 " + d;
            }
        }
        public int DaysLeft
        {
            get
            {
                if (State == null || IsPermanent) return 0;
                if (!ParseExpire(State.ExpireAt, out var t)) return 0;
                // Compares calendar dates in local time, so an expiry later today gives 0 and one
                // tomorrow gives 1. Past dates clamp to 0.
                var d = (t.Date - DateTime.Now.Date).Days;
                return d < 0 ? 0 : d;
            }
        }
        public string TitleSuffix
        {
            get
            {
                if (State == null) return "";
                if (IsPermanent) return "　永久授权";
                var d = State.ExpireAt.Length >= 10 ? State.ExpireAt.Substring(0, 10) : State.ExpireAt;
                // The leading full-width space separates the suffix from the window title text.
                return $"　到期：{d}（剩 {DaysLeft} 天）";
            }
        }

        // =====================================================================
        // 本地状态存取
        // =====================================================================
        public LicenseState LoadState()
        {
            try
            {
                // Returns null instead of throwing for a missing, unreadable or malformed file, or
                // one for another app. State is set only on a full match, so a rejected file
                // leaves any earlier State in place.
                if (!File.Exists(_statePath)) return null;
                var st = JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(_statePath, Encoding.UTF8));
                if (st == null || st.AppId != AppId) return null;
                // 机器码变了直接作废本地状态（v3 防拷贝）
                if (!string.Equals(st.DeviceId, DeviceId, StringComparison.Ordinal)) return null;
                State = st;
                return st;
            }
            catch { return null; }
        }

        private void SaveState(LicenseState st)
        {
            // State is updated before the disk write, so a failed write still keeps the license
            // usable for this process, but not after a restart.
            State = st;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_statePath)!);
                var json = JsonSerializer.Serialize(st, new JsonSerializerOptions { WriteIndented = true });
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(_statePath, json, new UTF8Encoding(false));
            }
            catch { }
        }

        public void ClearState()
        {
            // Clearing memory first means later calls see no license even if the file delete
            // fails.
            State = null;
            try { if (File.Exists(_statePath)) File.Delete(_statePath); } catch { }
        }

        // =====================================================================
        // 启动恢复 · 离线宽限 / 时钟回拨
        // =====================================================================
        /// <summary>启动时调用。v3 离线规则:
        /// 1. 本地时间跑到 last_success_at 之前 → 时钟回拨，拒绝
        /// 2. 本地已知 expire_at 到期 → 拒绝（到期不走宽限）
        /// 3. now < lease_expires_at → 放行（契约 §8.17.6）
        /// 4. now <= last_success_at + offline_grace_seconds → 放行
        /// 5. 否则走心跳，按服务器结果处理</summary>
        public async Task<LicenseResult> RestoreAsync(CancellationToken ct = default)
        {
            var st = LoadState();
            if (st == null) return LicenseResult.Fail(LicenseCheck.NeedActivate, "还没有激活");

            var now = Now();
            // Times are Unix seconds in UTC. For example, with LastSuccessAt 1000000, any now
            // below 999700 is refused.
            if (now < st.LastSuccessAt - 300)   // 回拨超 5 分钟
                return LicenseResult.Fail(LicenseCheck.ClockRollback, "系统时间被回拨了，请把时间调准后再打开。");

            // 到期的绝不走离线宽限
            if (IsExpired(st))
            {
                // Deleting the state means the next start reports NeedActivate, because LoadState
                // finds no file.
                ClearState();
                return LicenseResult.Fail(LicenseCheck.Expired, "已到期（" + st.ExpireAt + "），请续费。");
            }

            // 有效租约内直接放行(v3 契约 §8.17.6)
            if (st.LeaseExpiresAt > now) return LicenseResult.Success;

            // 离线宽限内放行
            if (now <= st.LastSuccessAt + st.OfflineGraceSeconds) return LicenseResult.Success;

            // 宽限过了 → 必须确保在线
            var hb = await HeartbeatAsync(ct).ConfigureAwait(false);
            // Whatever the heartbeat returns becomes the startup result. On success ApplyEnvelope
            // has already saved state with LastSuccessAt set to now, which restarts the grace
            // window.
            if (hb.Ok) return hb;
            return hb;
        }

        private static bool IsExpired(LicenseState st)
        {
            if (!ParseExpire(st.ExpireAt, out var t)) return false;   // 未知格式不当作到期
            // Compares in local time, matching ParseExpire, which takes strings without zone
            // information as local.
            return DateTime.Now > t;
        }

        private static bool ParseExpire(string text, out DateTime value)
        {
            // Parsing uses the invariant culture, so the result does not depend on the user's
            // regional date format.
            return DateTime.TryParse(text,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal, out value);
        }

        // =====================================================================
        // 激活 · 契约 §4 verify(验签+取会话)
        // =====================================================================
        public async Task<LicenseResult> ActivateAsync(string cardKey, CancellationToken ct = default)
        {
            // UnbindAsync applies the same normalisation, so a key typed in either case matches.
            // Keys shorter than 6 characters are rejected before any network call.
            cardKey = (cardKey ?? "").Trim().ToUpperInvariant();
            if (cardKey.Length < 6) return LicenseResult.Fail(LicenseCheck.BadLicense, "卡密格式不对。");

            // Refreshed right before sending, so key ids the server has just started using can be
            // found. A failed fetch keeps the existing table.
            await EnsureKeysAsync(ct).ConfigureAwait(false);
            // ApplyEnvelope requires the payload to echo this exact value, so a reply recorded for
            // an earlier request is rejected.
            var nonce = NewNonce();
            var req = new
            {
                app_id = AppId,
                card_key = cardKey,
                device_id = DeviceId,
                nonce,
                protocol = Protocol,
                client_version = "3.5",
                client_time = Now()
            };

            JsonDocument resp;
            try { resp = await PostJsonAsync("/api/v3/license/verify", req, null, ct).ConfigureAwait(false); }
            catch (HttpRequestException) { return LicenseResult.Fail(LicenseCheck.Network, "连不上授权服务器，检查网络或代理后再试。"); }
            catch (TaskCanceledException) { return LicenseResult.Fail(LicenseCheck.Network, "授权服务器超时，请稍后再试。"); }

            // The card key is passed so it can be masked into the new state. The document is
            // disposed only after ApplyEnvelope has copied every value it needs.
            using (resp) return ApplyEnvelope(resp, nonce, cardKey);
        }

        // =====================================================================
        // 心跳 · 契约 §5
        // =====================================================================
        public async Task<LicenseResult> HeartbeatAsync(CancellationToken ct = default)
        {
            // Prefers the in-memory State and otherwise reads disk. The session token from
            // activation goes out as a Bearer header.
            var st = State ?? LoadState();
            if (st == null || string.IsNullOrEmpty(st.SessionToken))
                return LicenseResult.Fail(LicenseCheck.NeedActivate, "会话已失效，请重新输入卡密。");

            await EnsureKeysAsync(ct).ConfigureAwait(false);
            var nonce = NewNonce();
            var req = new { nonce, client_time = Now() };

            JsonDocument resp;
            try { resp = await PostJsonAsync("/api/v3/license/heartbeat", req, st.SessionToken, ct).ConfigureAwait(false); }
            catch (HttpRequestException) { return LicenseResult.Fail(LicenseCheck.Network, "连不上授权服务器，进入离线宽限期。"); }
            catch (TaskCanceledException) { return LicenseResult.Fail(LicenseCheck.Network, "授权服务器超时，进入离线宽限期。"); }

            // Passing null keeps the masked card from the previous State.
            using (resp) return ApplyEnvelope(resp, nonce, null);
        }

        // =====================================================================
        // 解绑 · 契约 §6
        // =====================================================================
        public async Task<(bool ok, string message)> UnbindAsync(string cardKey, string deviceId, CancellationToken ct = default)
        {
            cardKey = (cardKey ?? "").Trim().ToUpperInvariant();
            // Lowercased to match the lowercase hex from ComputeDeviceId. It must be exactly 32
            // characters.
            deviceId = (deviceId ?? "").Trim().ToLowerInvariant();
            if (cardKey.Length < 6) return (false, "先在上面填好卡密。");
            if (deviceId.Length != 32) return (false, "机器码是 32 位字符，检查一下是否复制完整。");

            // Sent without a nonce or bearer token; the reply carries no signature and is judged
            // from its fields alone.
            var req = new { card_key = cardKey, device_id = deviceId };
            JsonDocument resp;
            try { resp = await PostJsonAsync("/api/v3/license/unbind", req, null, ct).ConfigureAwait(false); }
            catch (HttpRequestException) { return (false, "连不上授权服务器，检查网络或代理后再试。"); }
            catch (TaskCanceledException) { return (false, "授权服务器超时，请稍后再试。"); }
            catch (JsonException) { return (false, "授权服务器返回了无法识别的内容。"); }

            using (resp)
            {
                var root = resp.RootElement;
                // 解绑不走签名, 看 unbound=true 即成功(契约 §6.2)
                if (root.TryGetProperty("unbound", out var ub) && ub.ValueKind == JsonValueKind.True)
                    return (true, "已解绑，现在这张卡可以在这台电脑上激活了。");

                var code = root.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
                var detail = root.TryGetProperty("detail", out var d) ? d.GetString() ?? "" : "";
                switch (code)
                {
                    case "license_not_found": return (false, "卡密不存在，或者不是这个软件的卡。");
                    case "invalid_request": return (false, "卡密或机器码格式不对。");
                    case "unauthorized": return (false, "这台电脑没有解绑权限，请联系卖家。");
                }
                // Reached only when no known code matched: an explicit unbound=false means the
                // card is not bound to that device id.
                if (root.TryGetProperty("unbound", out var ub2) && ub2.ValueKind == JsonValueKind.False)
                    return (false, "这张卡没有绑定这个机器码，检查一下是不是复制错了。");
                // The server's detail text is shown as is when present.
                return (false, string.IsNullOrEmpty(detail) ? "解绑失败，请稍后再试。" : detail);
            }
        }

        // =====================================================================
        // 信封处理: 先验 Ed25519 签名 -> nonce -> app_id -> 再解析, 契约 §7
        // =====================================================================
        private LicenseResult ApplyEnvelope(JsonDocument resp, string sentNonce, string newCardKey)
        {
            var root = resp.RootElement;

            // A reply without payload is an error reply and is classified by its code, with no
            // signature check.
            if (!root.TryGetProperty("payload", out var payload))
                return ClassifyError(root);

            // A missing or non-integer key_id becomes 0, the same as absent, and is rejected just
            // below.
            int keyId = root.TryGetProperty("key_id", out var kidEl) && kidEl.TryGetInt32(out var k) ? k : 0;
            var sig = root.TryGetProperty("signature", out var signEl) ? signEl.GetString() ?? "" : "";

            if (keyId == 0 || sig.Length == 0)
                return LicenseResult.Fail(LicenseCheck.FakeServer, "服务器响应缺签名，已拒绝。");

            var pub = GetPublicKey(keyId);
            if (pub == null)
                return LicenseResult.Fail(LicenseCheck.FakeServer, $"没有 key_id={keyId} 的公钥，已拒绝。");

            // 验签的是 canonical JSON, 不是服务器原始字节
            var msg = CanonicalJson.ToUtf8Bytes(payload);
            // Verify returns false for any decoding or parsing exception, so a malformed key or
            // signature lands here as well.
            if (!Ed25519Verify.Verify(pub, msg, sig))
                return LicenseResult.Fail(LicenseCheck.FakeServer, "签名校验失败（不是官方服务器），已拒绝。");

            // A missing nonce compares as null and never equals the 32-character nonce that was
            // sent.
            if (!string.Equals(payload.TryGetProperty("nonce", out var nEl) ? nEl.GetString() : null, sentNonce, StringComparison.Ordinal))
                return LicenseResult.Fail(LicenseCheck.FakeServer, "nonce 对不上，已拒绝。");

            // The app_id and device_id checks fire only when the field is present; a payload
            // without them passes these two steps.
            if (payload.TryGetProperty("app_id", out var aEl) && aEl.TryGetInt32(out var appId) && appId != AppId)
                return LicenseResult.Fail(LicenseCheck.FakeServer, "授权不属于本软件，已拒绝。");

            if (payload.TryGetProperty("device_id", out var dEl) && !string.Equals(dEl.GetString(), DeviceId, StringComparison.Ordinal))
                return LicenseResult.Fail(LicenseCheck.DeviceMismatch, "这张卡绑的是别的电脑，先解绑再激活。");

            // LastSuccessAt uses the local clock, not a server time. OfflineGraceSeconds falls
            // back to 1800 when the field is missing or not a number.
            var st = new LicenseState
            {
                AppId = AppId,
                LicenseId = GetInt(payload, "license_id"),
                DeviceId = DeviceId,
                ExpireAt = payload.TryGetProperty("expire_at", out var eEl) ? eEl.GetString() ?? "" : "",
                ExpiresInSeconds = GetLong(payload, "expires_in_seconds"),
                OfflineGraceSeconds = GetLong(payload, "offline_grace_seconds", 1800),
                LeaseExpiresAt = GetLong(payload, "lease_expires_at"),
                LastSuccessAt = Now(),
                SessionToken = ReadSessionToken(resp),
                CardMasked = MaskCard(newCardKey ?? State?.CardMasked ?? ""),
            };
            // Heartbeat replies may omit session_token, in which case the previous token is kept.
            if (string.IsNullOrEmpty(st.SessionToken) && State != null) st.SessionToken = State.SessionToken;

            // Success is returned only after the new state replaces the old one in memory.
            SaveState(st);
            return LicenseResult.Success;
        }

        /// <summary>从响应顶层 "session_token" 读会话凭据，没有则返回空串。</summary>
        private string ReadSessionToken(JsonDocument resp)
        {
            return resp.RootElement.TryGetProperty("session_token", out var el) ? el.GetString() ?? "" : "";
        }

        private LicenseResult ClassifyError(JsonElement root)
        {
            var code = root.TryGetProperty("code", out var c) ? c.GetString() ?? "" : "";
            var detail = root.TryGetProperty("detail", out var d) ? d.GetString() ?? "" : "";
            // Only an authoritative reply deletes local state. Otherwise the cached license stays,
            // so offline windows still apply on the next start.
            var authoritative = root.TryGetProperty("authoritative", out var a) && a.ValueKind == JsonValueKind.True;

            switch (code)
            {
                case "license_not_found": return LicenseResult.Fail(LicenseCheck.BadLicense, "卡密不存在，或者不是这个软件的卡。");
                case "license_revoked":
                    if (authoritative) ClearState();
                    return LicenseResult.Fail(LicenseCheck.Revoked, "这张卡已被作废，请联系卖家。");
                case "license_expired":
                    if (authoritative) ClearState();
                    return LicenseResult.Fail(LicenseCheck.Expired, "卡已到期，请续费。");
                case "device_mismatch":
                    return LicenseResult.Fail(LicenseCheck.DeviceMismatch, "这张卡绑了别的电脑，要先解绑。");
                case "license_unbound":                 // 契约 §5.2 心跳专属
                case "unauthorized":
                    if (authoritative) ClearState();
                    return LicenseResult.Fail(LicenseCheck.NeedActivate, "授权已失效，请重新输入卡密。");
                case "clock_rollback":
                    return LicenseResult.Fail(LicenseCheck.ClockRollback, "系统时间被回拨了，请校准时间。");
                case "protocol_unsupported":
                    return LicenseResult.Fail(LicenseCheck.BadLicense, "客户端版本太旧，请更新软件。");
                case "invalid_request":
                    return LicenseResult.Fail(LicenseCheck.BadLicense, "请求参数有误（程序 bug）：" + detail);
                default:
                    // Unknown codes map to Network, so callers treat them like a connection
                    // failure.
                    return LicenseResult.Fail(LicenseCheck.Network, string.IsNullOrEmpty(detail) ? "授权服务器暂时不可用。" : detail);
            }
        }

        // =====================================================================
        // 公钥: 拉 /api/v3/keys；拉不到就沿用已有的公钥表
        // =====================================================================
        private async Task EnsureKeysAsync(CancellationToken ct)
        {
            try
            {
                var raw = await Http.GetStringAsync(BaseUrl + "/api/v3/keys", ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(raw);
                // A reply without "keys" leaves the current table untouched.
                if (!doc.RootElement.TryGetProperty("keys", out var keys)) return;
                var map = new Dictionary<int, string>();
                // Entries map a key-id string to a PEM. Non-numeric names and null values are
                // skipped. A non-string value makes GetString throw, and the catch abandons the
                // whole fetch.
                foreach (var p in keys.EnumerateObject())
                    if (int.TryParse(p.Name, out var id) && p.Value.GetString() is string pem)
                        map[id] = pem;
                // An empty result never replaces an existing table.
                if (map.Count > 0) lock (_gate) _keys = map;
            }
            catch { }
        }

        private string GetPublicKey(int keyId)
        {
            lock (_gate) return _keys.TryGetValue(keyId, out var p) ? p : null;
        }

        // =====================================================================
        // HTTP
        // =====================================================================
        private async Task<JsonDocument> PostJsonAsync(string path, object body, string bearer, CancellationToken ct)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path);
            var json = JsonSerializer.Serialize(body);
            req.Content = new StringContent(json, new UTF8Encoding(false), "application/json");
            if (!string.IsNullOrEmpty(bearer))
                req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearer);

            // Only 429 and 5xx statuses throw. Other 4xx bodies are parsed and returned, since
            // error replies carry code and detail that ClassifyError reads.
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);

            // 429 和 5xx 当网络错处理
            if (resp.StatusCode == HttpStatusCode.TooManyRequests || (int)resp.StatusCode >= 500)
                throw new HttpRequestException($"license server {(int)resp.StatusCode}");

            // A body that is not JSON throws JsonException to the caller.
            return JsonDocument.Parse(raw);
        }

        // =====================================================================
        // 小工具
        // =====================================================================
        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        private static string NewNonce() => Guid.NewGuid().ToString("N"); // 32 位 hex

        /// <summary>
        /// Falls back to def when the value is not a number or does not fit in a long. For example,
        /// a string "1800" yields def.
        /// </summary>
        private static long GetLong(JsonElement e, string name, long def = 0)
        {
            if (!e.TryGetProperty(name, out var v)) return def;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x)) return x;
            return def;
        }

        private static int GetInt(JsonElement e, string name) => (int)GetLong(e, name);

        /// <summary>
        /// For example, "ABCDEFGHIJ" (10 characters) becomes "ABC****GHIJ". Cards of 8 characters
        /// or fewer are stored unmasked.
        /// </summary>
        private static string MaskCard(string card)
        {
            card = (card ?? "").Trim();
            if (card.Length <= 8) return card;
            return card.Substring(0, 3) + "****" + card.Substring(card.Length - 4);
        }
    }

    /// <summary>
    /// This is the shape saved to the state file. LeaseExpiresAt and LastSuccessAt are Unix seconds
    /// compared against Now().
    /// </summary>
    public sealed class LicenseState
    {
        public int AppId { get; set; }
        public string CardMasked { get; set; } = "";
        public int LicenseId { get; set; }
        public string DeviceId { get; set; } = "";
        public string ExpireAt { get; set; } = "";
        public long ExpiresInSeconds { get; set; }        // 永久卡 ≥ 1576800000(50 年), 允许为 0
        /// <summary>
        /// The 1800 default matches the fallback in ApplyEnvelope, so a state file without this
        /// field still gets a 30-minute grace window.
        /// </summary>
        public long OfflineGraceSeconds { get; set; } = 1800;
        public long LeaseExpiresAt { get; set; }
        public long LastSuccessAt { get; set; }
        public string SessionToken { get; set; } = "";
    }
}
