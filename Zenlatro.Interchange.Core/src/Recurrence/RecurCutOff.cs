/*
 * Ends a recurrence at a cut-off date read from the instance element's text. It also replaces the
 * first occurrence's end with the start date combined with the cut-off's time of day.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Zenlatro.Interchange.Core.Recurrence
{
    internal class RecurCutOff : absCompletion
    {
        #region Constructors

        public RecurCutOff(ref DateTime StartDate, ref DateTime EndDate, XmlNode ReccurNode) : base(StartDate, EndDate)
        {
            var newCutOffDate = ReccurNode.FirstChild.Value;
            if (!string.IsNullOrEmpty(newCutOffDate))
            {
                // The value is parsed with the current culture, then reformatted invariantly so
                // the invariant parse below reads it back. An empty value reaches DateTime.Parse
                // unchanged and throws FormatException.
                newCutOffDate = Convert.ToDateTime(newCutOffDate).ToString(CultureInfo.InvariantCulture);
            }

            DateTime newCutOffDateTime = DateTime.Parse(newCutOffDate, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            CutOffDate = newCutOffDateTime;

            DateTime NewEndDate = new DateTime(initialStartDate.Year, initialStartDate.Month, initialStartDate.Day,
                                                newCutOffDateTime.Hour, newCutOffDateTime.Minute, newCutOffDateTime.Second);

            initialEndDate = NewEndDate;
            // Tells Recuring to push this end date into the period strategy.
            EndDateOverridden = true;
        }

        #endregion

        #region Methods

        public override bool ProcessedAll(DateTime startDate, DateTime endDate)
        {
            // Accepts occurrences that start on or before the cut-off.
            return startDate <= CutOffDate;
        }

        #endregion

        #region Private Member Vars

        readonly DateTime CutOffDate = DateTime.Now;

        #endregion
    }
}
