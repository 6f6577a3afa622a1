/*
 * Upgrade states numbered from 1 in declared order, none at zero.
 */
namespace Zenlatro.Common.Enums.Upgrade
{
    public enum UpgradeStatus
    {
        Waiting = 1,
        Running,
        Completed,
        Failed,
    }
}
