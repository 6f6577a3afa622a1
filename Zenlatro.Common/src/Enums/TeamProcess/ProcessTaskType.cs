/*
 * Task kinds; Start is 1 through TimerTask at 5, End pinned at 7.
 */
namespace Zenlatro.Common.Enums.TeamProcess
{
    public enum ProcessTaskType
    {
        Start = 1,
        Task,
        ReviewTask,
        AutomatedTask,
        TimerTask,
        End = 7
    }
}
