/*
 * Base class for stop conditions. It holds the first occurrence's dates, exposes an end date that
 * subclasses may replace, and declares ProcessedAll, which returns true to accept an occurrence.
 */
using System;

namespace Zenlatro.Interchange.Core.Recurrence
{
    internal abstract class absCompletion
    {
        protected DateTime initialEndDate;
        protected DateTime initialStartDate;

        /// <summary>
        /// Set by RecurCutOff and read by Recuring to decide whether to call AdjustEndDate.
        /// </summary>
        public bool EndDateOverridden = false;


        protected absCompletion(DateTime StartDate, DateTime EndDate)
        {
            initialStartDate = StartDate;
            initialEndDate = EndDate;
        }

        public DateTime GetUpdatedEndDate()
        {
            return initialEndDate;
        }

        public abstract bool ProcessedAll(DateTime StartDate, DateTime EndDate);
    }
}
