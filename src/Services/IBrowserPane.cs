/*
 * Lets background tasks drive the per-account browsers without the UI type: they create or fetch
 * sessions, navigate them, move through history and recycle them, and VisibleAccountId tells which
 * account is shown.
 */
namespace TikTokLiveAssistant.Services;

/// <summary>
/// 后台任务对浏览器的最小依赖：给一个账号一个可操作的会话、让它跳哪去、前进后退、回收。
/// <see cref="TryGetSession"/> 只在 <see cref="EnsureSessionAsync"/> 之后才有值。
/// </summary>
public interface IBrowserPane
{
    Task<AccountSession> EnsureSessionAsync(string accountId, CancellationToken ct = default);
    AccountSession? TryGetSession(string accountId);
    Task NavigateAsync(string accountId, string url);
    Task GoBackAsync(string accountId);
    Task GoForwardAsync(string accountId);
    void Recycle(string accountId);
    string? VisibleAccountId { get; }
    event EventHandler<BrowserLogEventArgs>? Log;
}
