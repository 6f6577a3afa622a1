/*
 * Upgrade actions in which All is 3, the combination of 1 and 2.
 */
namespace Zenlatro.Common.Enums.Upgrade
{
    public enum SharePointUpgradeAction
    {
        ProvisionAsset = 1,
        DSSUpgrade = 2,
        All = 3
    }
}
