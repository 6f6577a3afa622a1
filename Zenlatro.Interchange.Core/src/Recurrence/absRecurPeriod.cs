/*
 * Base class for the date-advancing strategies. Subclasses fix the first occurrence in their
 * constructors and move currentStartDate and currentEndDate in incrementDates.
 */
using System;

namespace Zenlatro.Interchange.Core.Recurrence
{
    internal abstract class absRecurPeriod
    {
        protected DateTime currentEndDate;
        protected DateTime currentStartDate;
        protected DateTime initialEndDate;
        protected DateTime initialStartDate;


        protected absRecurPeriod(DateTime StartDate, DateTime EndDate)
        {
            this.initialStartDate = StartDate;
            this.initialEndDate = EndDate;

            currentStartDate = initialStartDate;
            currentEndDate = initialEndDate;
        }

        /// <summary>
        /// Hands out the current pair before advancing, so the first call returns the initial
        /// dates. It never returns false.
        /// </summary>
        public bool GetNext(ref DateTime startDate, ref DateTime endDate)
        {
            startDate = currentStartDate;
            endDate = currentEndDate;
            incrementDates();
            return true;
        }


        /// <summary>
        /// Resets both the initial and current end. If GetNext has already advanced, the current
        /// end jumps back to this date while the start stays where it is.
        /// </summary>
        public void AdjustEndDate(DateTime EndDate)
        {
            initialEndDate = EndDate;
            currentEndDate = initialEndDate;
        }

        protected abstract void incrementDates();
    }
}
