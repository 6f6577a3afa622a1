/*
 * Task states numbered from 1 in declared order, none at zero.
 */
namespace Zenlatro.Common.Enums.TeamProcess
{
    public enum ProcessTaskStatus
    {
        Waiting = 1,
        Open,
        Rejected,
        Completed,
        Skipped
    }
}
