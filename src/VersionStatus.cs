/*
 * Five status values; Ok is zero and so the enum's default.
 */
namespace WetaxAutomation
{
    public enum VersionStatus
    {
        Ok,
        Unauthorized,
        Blacklisted,
        ForceUpdate,
        NetworkUnavailable
    }
}
