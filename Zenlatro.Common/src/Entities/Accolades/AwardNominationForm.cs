/*
 * Pairs an award's Id with its display name.
 */
using Zenlatro.Common.Enums.TeamProcess;

namespace Zenlatro.Common.Entities.Accolades
{
    public class AwardNominationForm
    {
        public string AwardId { get; set; }
        public string AwardName { get; set; }
    }
}
