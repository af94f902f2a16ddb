/*
 * Possible results of a license check; Ok is the default value.
 */
namespace TikTokLiveAssistant.Services.Licensing;

public enum LicenseCheck
{
    Ok,
    NeedActivate,
    Expired,
    Revoked,
    DeviceMismatch,
    ClockRollback,
    Network,
    BadLicense,
    FakeServer
}
