/*
 * One log pane line, shown as its time in HH:mm:ss, then two spaces and the text.
 */
using System;

namespace TikTokLiveAssistant.ViewModels;

/// <summary>日志区的一行：时间 + 文本。用 record 而非 string，好上色/按级别留扩展位。</summary>
public sealed record LogEntry(DateTime Time, string Text)
{
    public string TimeText => Time.ToString("HH:mm:ss");
    public override string ToString() => $"{TimeText}  {Text}";
}
