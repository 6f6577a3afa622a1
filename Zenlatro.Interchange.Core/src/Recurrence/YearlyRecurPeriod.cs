/*
 * Builds a yearly recurrence from a repeat XML node's yearFrequency, month and day attributes. The
 * constructor rebuilds the start and end dates on that month and day in the start's year, pushing
 * them one frequency later when the result falls before the given start. incrementDates then adds
 * yearFrequency years at a time and restores a 29 February that AddYears clipped. The time of day
 * is kept; fractions of a second are dropped when the dates are rebuilt.
 */
using System;
using System.Xml;

namespace Zenlatro.Interchange.Core.Recurrence
{
    /// <summary>
    /// Falls on the same month and day every yearFrequency years; the first occurrence is the
    /// first such date on or after the start.
    /// </summary>
    internal class YearlyRecurPeriod : absRecurPeriod
    {
        #region Constructors
        public YearlyRecurPeriod(ref DateTime StartDate, ref DateTime EndDate, XmlNode repeatNode) : base(StartDate, EndDate)
        {
            // The attribute indexer returns null for a missing attribute, so a node without
            // yearFrequency, month or day fails here with a NullReferenceException rather than
            // with the messages below.
            string yearFrequencyString = repeatNode.Attributes["yearFrequency"].Value;
            string monthString = repeatNode.Attributes["month"].Value;
            string dayOfTheMonthString = repeatNode.Attributes["day"].Value;
            if (!int.TryParse(yearFrequencyString, out yearFrequency))
            {
                throw new Exception("Unexpected yearFrequency: " + yearFrequencyString);
            }
            if (!int.TryParse(monthString, out monthOfYear))
            {
                throw new Exception("Unexpected month: " + monthString);
            }
            if (!int.TryParse(dayOfTheMonthString, out dayOfTheMonth))
            {
                throw new Exception("Unexpected Day: " + dayOfTheMonthString);
            }

            // The month and day must exist in the start's year, or the DateTime constructor throws
            // ArgumentOutOfRangeException; for example, day 29 of month 2 with a start in 2023
            // throws.
            initialStartDate = new DateTime(initialStartDate.Year, monthOfYear, dayOfTheMonth, initialStartDate.Hour, initialStartDate.Minute, initialStartDate.Second);
            initialEndDate = new DateTime(initialEndDate.Year, monthOfYear, dayOfTheMonth, initialEndDate.Hour, initialEndDate.Minute, initialEndDate.Second);
            // Example: a start of 10 June 2024 with month 3 and day 15 gives 15 March 2024, which
            // is earlier, so the first occurrence becomes 15 March 2025 with frequency 1, or 15
            // March 2026 with frequency 2.
            if (initialStartDate < StartDate)
            {
                initialStartDate = initialStartDate.AddYears(yearFrequency);
                initialEndDate = initialEndDate.AddYears(yearFrequency);
            }

            currentStartDate = initialStartDate;
            currentEndDate = initialEndDate;
        }
        #endregion

        #region Methods
        protected override void incrementDates()
        {
            // The end date moves by the same number of years, so each occurrence spans the same
            // time as the first.
            currentStartDate = currentStartDate.AddYears(yearFrequency);
            currentEndDate = currentEndDate.AddYears(yearFrequency);
            // AddYears turns 29 Feb into 28 Feb; the day is put back in the next leap year.
            if (currentStartDate.Day != dayOfTheMonth && DateTime.DaysInMonth(currentStartDate.Year, monthOfYear) >= dayOfTheMonth)
            {
                // Example, 29 February 2024 with frequency 1: AddYears gives 28 February in 2025,
                // 2026 and 2027, which stays because February has only 28 days. In 2028 February
                // has 29 days, so the day goes back to 29.
                currentStartDate = new DateTime(currentStartDate.Year, monthOfYear, dayOfTheMonth, currentStartDate.Hour, currentStartDate.Minute, currentStartDate.Second);
                currentEndDate = new DateTime(currentEndDate.Year, monthOfYear, dayOfTheMonth, currentEndDate.Hour, currentEndDate.Minute, currentEndDate.Second);
            }
        }
        #endregion

        #region Private Member Vars
        private readonly int yearFrequency;
        private readonly int monthOfYear;
        private readonly int dayOfTheMonth;
        #endregion
    }
}
