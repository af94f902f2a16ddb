/*
 * Newer framework members the code calls that neither .NET Framework 4.8 nor the Polyfill package
 * supply, written as C# 14 extension members so the calls stay as written. Each one is the plain
 * equivalent of the newer member.
 */
using System.Net;

/// <summary>net48 缺的新版 API。</summary>
static class Compat
{
    extension(Environment)
    {
        /// <summary>开机以来的毫秒数，单调递增（Stopwatch 计时，不受改系统时间影响）。</summary>
        public static long TickCount64 => System.Diagnostics.Stopwatch.GetTimestamp() / (System.Diagnostics.Stopwatch.Frequency / 1000);
    }

    extension(ObjectDisposedException)
    {
        public static void ThrowIf(bool condition, object instance)
        {
            if (condition) throw new ObjectDisposedException(instance.GetType().FullName);
        }
    }

    extension<T>(Task<T> task)
    {
        public bool IsCompletedSuccessfully => task.Status == TaskStatus.RanToCompletion;
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }

    extension(System.Windows.Forms.Application)
    {
        /// <summary>
        /// net48 的 Windows Forms 没有这个方法：DPI 模式由 app.config 的
        /// System.Windows.Forms.ApplicationConfigurationSection（DpiAwareness）决定，这里不做事，返回 false。
        /// </summary>
        public static bool SetHighDpiMode(System.Windows.Forms.HighDpiMode mode) => false;
    }
}

namespace System.Windows.Forms
{
    /// <summary>新版 Windows Forms 的 DPI 模式枚举。</summary>
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled,
    }
}
