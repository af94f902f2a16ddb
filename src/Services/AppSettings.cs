/*
 * Stores user preferences as indented JSON in the given folder. Load and Save never throw: Load
 * falls back to defaults, and a failed Save leaves the old file as it was.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TikTokLiveAssistant.Services;

/// <summary>应用设置（存 settings.json）</summary>
// WindowLeft/WindowTop 默认 NaN：不允许 NaN 的话整份设置都存不下、读不回
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public sealed class AppSettings
{
    public string ProxyAddress { get; set; } = "";
    public string StudioUrl { get; set; } = "https://www.tiktok.com/tiktokstudio";
    public string HomeUrl { get; set; } = "https://www.tiktok.com/";
    public int MaxConcurrency { get; set; } = 3;              // 最大并发
    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 720;
    /// <summary>
    /// NaN is the value until a window position has been saved.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public bool WindowMaximized { get; set; }

    private static string PathOf(string root) => Path.Combine(root, "settings.json");

    public static AppSettings Load(string root)
    {
        try
        {
            var f = PathOf(root);
            if (!File.Exists(f)) return new AppSettings();
            // Properties missing from the file keep their initializer defaults; a null document,
            // bad JSON or any read error gives a fully default instance.
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(f)) ?? new AppSettings();
        }
        catch { return new AppSettings(); }
    }

    public void Save(string root)
    {
        try
        {
            Directory.CreateDirectory(root);
            // Any failure is swallowed, so the caller cannot tell whether the settings were
            // written.
            File.WriteAllText(PathOf(root), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
