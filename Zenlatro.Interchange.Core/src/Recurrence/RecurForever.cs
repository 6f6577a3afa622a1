/*
 * Accepts occurrences whose start falls on or before a point ten years after this object was
 * created.
 */
using System;

namespace Zenlatro.Interchange.Core.Recurrence
{
    internal class RecurForever : absCompletion
    {
        const int MAX_YEARS = 10;

        #region Constructors

        public RecurForever(ref DateTime startDate, ref DateTime endDate) : base(startDate, endDate)
        {
            
        }

        #endregion

        #region Methods

        public override bool ProcessedAll(DateTime StartDate, DateTime EndDate)
        {
            return StartDate <= this.CutOffDate;
        }
        #endregion
        #region Private Member Vars

        /// <summary>
        /// Evaluated once per instance, at construction, from the local clock.
        /// </summary>
        readonly DateTime CutOffDate = DateTime.Now.AddYears(MAX_YEARS);

        #endregion
    }
}
