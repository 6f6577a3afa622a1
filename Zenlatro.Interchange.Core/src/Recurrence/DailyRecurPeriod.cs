/*
 * Advances a recurring occurrence by a fixed number of days, optionally skipping weekends. The
 * constructor reads the first attribute of the repeat element to choose between a numeric day
 * interval and every-weekday mode. After that, incrementDates moves the current start and end
 * forward each time absRecurPeriod.GetNext hands out a pair.
 */
using System;
using System.Xml;

namespace Zenlatro.Interchange.Core.Recurrence
{
    internal class DailyRecurPeriod : absRecurPeriod
    {
        /// <summary>
        /// Days added per step; forced to 1 in weekday mode.
        /// </summary>
        private readonly int dayFrequency;
        private readonly bool weekDays;

        public DailyRecurPeriod(ref DateTime StartDate, ref DateTime EndDate, XmlNode repeatNode) :
            base(StartDate, EndDate)
        {
            // Only Attributes[0] is examined, so further attributes are ignored, and an
            // unrecognised first name throws.
            if (repeatNode.Attributes[0].Name == "dayFrequency")
            {
                var value = repeatNode.Attributes[0].Value;

                if (!int.TryParse(value, out dayFrequency))
                {
                    throw new Exception("Unexpected DayFrequency: " + value);
                }
            }
            else
            {
                if (repeatNode.Attributes[0].Name == "weekday")
                {
                    dayFrequency = 1;
                    weekDays = true;
                }
                else
                {
                    throw new Exception("Unexpected type: " + repeatNode.Attributes[0].Name);
                }
            }
        }


        protected override void incrementDates()
        {
            currentStartDate = currentStartDate.AddDays(dayFrequency);
            currentEndDate = currentEndDate.AddDays(dayFrequency);

            // Start and end are moved to Monday independently: Saturday gets +2 days and Sunday
            // +1. For example, Friday plus one day lands on Saturday and becomes the following
            // Monday. The first pair GetNext returns is the starting pair without this shift.
            if (weekDays)
            {
                if (currentStartDate.DayOfWeek == DayOfWeek.Saturday)
                {
                    currentStartDate = currentStartDate.AddDays(2);
                }
                else if (currentStartDate.DayOfWeek == DayOfWeek.Sunday)
                {
                    currentStartDate = currentStartDate.AddDays(1);
                }

                if (currentEndDate.DayOfWeek == DayOfWeek.Saturday)
                {
                    currentEndDate = currentEndDate.AddDays(2);
                }
                else if (currentEndDate.DayOfWeek == DayOfWeek.Sunday)
                {
                    currentEndDate = currentEndDate.AddDays(1);
                }
            }
        }
    }
}
