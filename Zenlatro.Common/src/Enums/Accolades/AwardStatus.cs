/*
 * Award stages from Draft at 1 to Archived at 25, in steps of five.
 */
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Enums.Accolades
{
    public enum AwardStatus
    {
        Draft = 1,
        Scheduled = 5,
        Running = 10,
        WinnerSelection = 15,
        Completed = 20,
        Archived = 25
    }
}
