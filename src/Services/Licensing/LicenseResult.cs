/*
 * Carries the outcome of a license check: a LicenseCheck code plus a message for the user. Ok is
 * true only for LicenseCheck.Ok.
 */
namespace TikTokLiveAssistant.Services.Licensing
{
    public sealed class LicenseResult
    {
        public LicenseCheck Check { get; init; }
        public string Message { get; init; } = "";

        public bool Ok => Check == LicenseCheck.Ok;

        public static LicenseResult Fail(LicenseCheck c, string msg) => new() { Check = c, Message = msg };
        public static readonly LicenseResult Success = new() { Check = LicenseCheck.Ok };
    }
}
