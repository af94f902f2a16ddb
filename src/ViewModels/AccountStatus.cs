/*
 * Login and activity states an account can be in; Unknown is the default.
 */
namespace TikTokLiveAssistant.ViewModels;

public enum AccountStatus
{
    Unknown,
    LoggedOut,
    LoggedIn,
    Busy,
    Live,
    Error
}
