/*
 * What one push-address capture produced: the address (null when none was found), the grabber's
 * counters and traces, the page the browser ended on and the last navigation's HTTP status.
 */
namespace TikTokLiveAssistant.Services;

/// <summary>一次抓推流的结果与诊断数据。</summary>
public sealed record CaptureOutcome(
    string? PushUrl,
    int BodiesSeen,
    int Matches,
    string? MatchedField,
    string FinalUrl,
    int WsCount,
    int WsFrames,
    IReadOnlyList<string> Traces,
    int NavStatus)
{
    /// <summary>一行摘要，写进日志。</summary>
    public string Summary =>
        $"抓取{(PushUrl == null ? "未命中" : "命中")}：读了 {BodiesSeen} 个响应体，命中 {Matches} 次" +
        $"{(MatchedField == null ? "" : "（" + MatchedField + "）")}，WS 连接 {WsCount} / 帧 {WsFrames}，导航状态 {NavStatus}";
}
