/*
 * Extends the user accolade view with a given count and a last-given date, and copies only the
 * date from the accolade.
 */
using System;

namespace Zenlatro.Common.Entities.Accolades
{
    public class AccoladeUsage : UserAccolade
    {
        /// <summary>
        /// Not set by the accolade constructor, so it stays zero until assigned.
        /// </summary>
        public uint GivenCount { get; set; } = 0;
        public DateTime? LastGivenDate { get; set; } = null;

        public AccoladeUsage()
        {
        }

        public AccoladeUsage(Accolade accolade, LanguagePreference lang)
            :base(accolade,lang)
        {
            LastGivenDate = accolade.LastGivenDate;
        }
    }
}
