/*
 * Upgrade need levels, with NotRequired at zero as the default.
 */
namespace Zenlatro.Common.Enums
{
    public enum DSSUpgradeType
    {
        NotRequired,
        Required,
        Optional
    }
}
