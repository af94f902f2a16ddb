/*
 * Build-time constants for version, channel label and links, plus a derived title.
 */
namespace TikTokLiveAssistant.Services;

/// <summary>构建期常量。</summary>
public static class BuildInfo
{
    public const string Version = "3.5";
    public const string Channel = "";
    public const string BuyUrl = "https://www.seldaren.com/product/337";
    public const string SiteUrl = "https://www.seldaren.com/";

    /// <summary>
    /// With an empty Channel, the title ends at the version; otherwise the channel follows after a
    /// space.
    /// </summary>
    public static string AppTitle => string.IsNullOrEmpty(Channel) ? $"TikTok无人直播助手V{Version}" : $"TikTok无人直播助手V{Version} {Channel}";
}
