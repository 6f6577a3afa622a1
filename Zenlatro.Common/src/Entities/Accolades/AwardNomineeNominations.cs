using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Accolades
{
    public class AwardNomineeNominations
    {
        public int WinCount { get; set; }

        public List<AwardNominationBase> Nominations { get; set; }

        /// <summary>
        /// Sorts by nominator name when asked, otherwise by nomination date; a null orderBy sorts
        /// by date in ascending order.
        /// </summary>
        public void SortNominations(OrderBy orderBy)
        {
            if (!Validator.IsNullOrEmpty(Nominations))
            {
                var useNominator = ("Nominator.Name".Equals(orderBy?.PropertyName ?? ""));
                Nominations.Sort((x, y) => useNominator ? (orderBy.Ascending ? x.Nominator.Name.CompareTo(y.Nominator.Name) : y.Nominator.Name.CompareTo(x.Nominator.Name))
                                                      : ((orderBy?.Ascending ?? true) ? x.NominatedDate.CompareTo(y.NominatedDate) : y.NominatedDate.CompareTo(x.NominatedDate)));
            }
        }
    }
}
