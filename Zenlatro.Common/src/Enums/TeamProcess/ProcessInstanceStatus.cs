/*
 * Instance states with explicit values 1 to 3, none at zero.
 */
namespace Zenlatro.Common.Enums.TeamProcess
{
    public enum ProcessInstanceStatus
    {
        Open = 1,
        Completed = 2,
        Canceled = 3,
    }
}
