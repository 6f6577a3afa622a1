/*
 * Produces occurrences on a fixed day number every N months. The constructor parses the
 * monthFrequency and day attributes and moves the given start and end onto that day of their own
 * months. After that, incrementDates adds N months and restores the wanted day wherever the month
 * has it.
 */
using System;
using System.Xml;

namespace Zenlatro.Interchange.Core.Recurrence
{
    internal class MonthlyRecurPeriod : absRecurPeriod
    {
        #region Constructors
        public MonthlyRecurPeriod(ref DateTime StartDate, ref DateTime EndDate, XmlNode repeatNode) : base(StartDate, EndDate)
        {
            string monthFrequencyString = repeatNode.Attributes["monthFrequency"].Value;
            string dayOfTheMonthString = repeatNode.Attributes["day"].Value;
            if (!int.TryParse(monthFrequencyString, out monthFrequency))
            {
                throw new Exception("Unexpected monthFrequency: " + monthFrequencyString);
            }
            if (!int.TryParse(dayOfTheMonthString, out dayOfTheMonth))
            {
                throw new Exception("Unexpected Day: " + dayOfTheMonthString);
            }

            // If the start or end month lacks this day, such as 31 in April, the DateTime
            // constructor throws ArgumentOutOfRangeException here, and it is not caught.
            initialStartDate = new DateTime(initialStartDate.Year, initialStartDate.Month, dayOfTheMonth, initialStartDate.Hour, initialStartDate.Minute, initialStartDate.Second);
            initialEndDate = new DateTime(initialEndDate.Year, initialEndDate.Month, dayOfTheMonth, initialEndDate.Hour, initialEndDate.Minute, initialEndDate.Second);

            currentStartDate = initialStartDate;
            currentEndDate = initialEndDate;
        }
        #endregion

        #region Methods
        protected override void incrementDates()
        {
            currentStartDate = currentStartDate.AddMonths(monthFrequency);
            currentEndDate = currentEndDate.AddMonths(monthFrequency);
            // AddMonths clamps to the month's last day, so the wanted day is put back when it
            // fits. When it does not fit, the exception is swallowed and the clamped date is kept.
            // Example with day 31: Jan 31 becomes Feb 28, then the next step gives Mar 28, which
            // is corrected to Mar 31.
            if (currentStartDate.Day != dayOfTheMonth)
            {
                try
                {
                    currentStartDate = new DateTime(currentStartDate.Year, currentStartDate.Month, dayOfTheMonth, currentStartDate.Hour, currentStartDate.Minute, currentStartDate.Second);
                    currentEndDate = new DateTime(currentEndDate.Year, currentEndDate.Month, dayOfTheMonth, currentEndDate.Hour, currentEndDate.Minute, currentEndDate.Second);
                }
                catch (ArgumentOutOfRangeException)
                {
                }
            }
        }
        #endregion

        #region Private Member Vars
        private readonly int monthFrequency;
        private readonly int dayOfTheMonth;
        #endregion
    }
}
