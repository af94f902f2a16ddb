/*
 * Works out where per-account data lives. The root folder comes from the TK_DATA environment
 * variable when it is set and not blank, and is otherwise a data folder beside the program. Each
 * account's WebView2 profile sits under WebViewProfiles, and its cookie file sits directly in the
 * root. Root is re-read on every access, so changing the variable moves every derived path.
 */
using System;
using System.IO;

namespace TikTokLiveAssistant.Services
{
    /// <summary>
    /// 数据目录。默认用 AppContext.BaseDirectory/data，可被 TK_DATA 环境变量覆盖。
    /// 每个账号一个 Profile 目录。
    /// </summary>
    public static class TkPaths
    {
        /// <summary>`TK_DATA` 优先，否则程序目录下的 data</summary>
        public static string Root
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("TK_DATA");
                if (!string.IsNullOrWhiteSpace(env))
                    return env;

                return Path.Combine(AppContext.BaseDirectory, "data");
            }
        }

        /// <summary>WebView2 根目录：Root/WebViewProfiles</summary>
        public static string Profiles => Path.Combine(Root, "WebViewProfiles");

        /// <summary>指定账号的 WebView2 用户数据目录：Profiles/{accountId}</summary>
        public static string ProfileOf(string accountId) => Path.Combine(Profiles, accountId);

        /// <summary>指定账号的会话文件：Root/{accountId}.cookies</summary>
        public static string CookieFileOf(string accountId) => Path.Combine(Root, accountId + ".cookies");

        /// <summary>确保根目录存在</summary>
        public static void EnsureRoot()
        {
            // Only the root is created; the WebViewProfiles folder and account folders are not.
            // CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(Root);
        }
    }
}
