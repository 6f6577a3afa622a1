/*
 * Computes the dates of a yearly recurrence whose day is a position inside one configured month,
 * reading the rule from the attributes of an XML repeat node. The constructor parses the
 * attributes into fields, places the first occurrence with AdjustDate and pushes it one period
 * later if it falls before the stored start. Each incrementDates call adds the year frequency and
 * runs AdjustDate again, because the same position lands on a different day of the month each
 * year.
 */
using System;
using System.Xml;

namespace Zenlatro.Interchange.Core.Recurrence
{
    /// <summary>
    /// Yearly recurrence that falls on a position within the configured month: the nth or last
    /// calendar day, the nth or last weekday or weekend day, or the nth or last of a named day of
    /// the week.
    /// </summary>
    class YearlyByDayRecurPeriod : absRecurPeriod
    {
        private enum weekDays
        {
            none,
            first,
            second,
            third,
            fourth,
            last
        };
        /// <summary>
        /// Indexed 0 = Sunday to 6 = Saturday, matching the numeric values of DayOfWeek.
        /// </summary>
        private readonly bool[] daysOfTheWeek = new bool[7];
        private readonly bool day = false;
        private readonly YearlyByDayRecurPeriod.weekDays weekDayOfMonth = YearlyByDayRecurPeriod.weekDays.none;
        /// <summary>
        /// Must be 1 to 12 once AdjustDate runs; without a month attribute it stays 0, which the
        /// DateTime constructor rejects.
        /// </summary>
        private readonly int monthOfYear = 0;
        private readonly bool weekDay = false;
        private readonly bool weekEnd = false;
        /// <summary>
        /// Stays 0 without a yearFrequency attribute; then the year shifts in the constructor and
        /// in incrementDates add nothing.
        /// </summary>
        private readonly int yearFrequency = 0;
        /// <summary>
        /// Steps past the first match, set by CalcWeekDay: 0 for first up to 3 for fourth; last
        /// leaves it unchanged.
        /// </summary>
        private int weekMultiplier = 0;

        public YearlyByDayRecurPeriod(ref DateTime StartDate, ref DateTime EndDate, XmlNode RepeatNode) :
            base(StartDate, EndDate)
        {
            for (int count = 0; count < RepeatNode.Attributes.Count; count++)
            {
                string sName = RepeatNode.Attributes[count].Name;
                string sValue = RepeatNode.Attributes[count].Value;
                // Parsed for every attribute; values other than true or false (case ignored) give
                // false. Unknown attribute names are ignored.
                Boolean.TryParse(sValue, out bool bValue);
                switch (sName)
                {
                    case "yearFrequency":
                        if (!int.TryParse(sValue, out yearFrequency))
                        {
                            throw new Exception("Unexpected yearFrequency: " + sValue);
                        }
                        break;
                    case "month":
                        if (!int.TryParse(sValue, out monthOfYear))
                        {
                            throw new Exception("Unexpected month: " + sValue);
                        }
                        break;
                    case "weekdayOfMonth":
                        weekDayOfMonth = CalcWeekDay(sValue);
                        break;
                    case "day":
                        day = bValue;
                        break;
                    case "weekday":
                        weekDay = bValue;
                        break;
                    case "weekend_day":
                        weekEnd = bValue;
                        break;
                    case "su":
                        daysOfTheWeek[0] = bValue;
                        break;
                    case "mo":
                        daysOfTheWeek[1] = bValue;
                        break;
                    case "tu":
                        daysOfTheWeek[2] = bValue;
                        break;
                    case "we":
                        daysOfTheWeek[3] = bValue;
                        break;
                    case "th":
                        daysOfTheWeek[4] = bValue;
                        break;
                    case "fr":
                        daysOfTheWeek[5] = bValue;
                        break;
                    case "sa":
                        daysOfTheWeek[6] = bValue;
                        break;
                }
            }

            var tempStartDate = initialStartDate;
            var tempEndDate = initialEndDate;
            // The pattern can land earlier in the year than the stored start. In that case the
            // first occurrence is moved on by one period and placed again, so the series never
            // begins before its start.
            AdjustDate(ref tempStartDate, ref tempEndDate);
            // E.g. a start in June with a rule for the first Monday of March: March of the start
            // year is earlier, so March of the following period is placed instead.
            if (tempStartDate < initialStartDate)
            {
                tempStartDate = tempStartDate.AddYears(yearFrequency);
                tempEndDate = tempEndDate.AddYears(yearFrequency);
                AdjustDate(ref tempStartDate, ref tempEndDate);
            }

            // The inherited initial and current dates all start at the placed occurrence, so
            // iteration begins there.
            initialStartDate = tempStartDate;
            initialEndDate = tempEndDate;
            currentStartDate = initialStartDate;
            currentEndDate = initialEndDate;
        }

        protected override void incrementDates()
        {
            currentStartDate = currentStartDate.AddYears(yearFrequency);
            currentEndDate = currentEndDate.AddYears(yearFrequency);
            // The year shift keeps the month, but the weekday pattern moves, so the day is
            // recomputed each time.
            AdjustDate(ref currentStartDate, ref currentEndDate);
        }

        private void AdjustDate(ref DateTime tStartDate, ref DateTime tEndDate)
        {
            // Built in the start's year and the configured month, keeping the start's time of day.
            DateTime thisMonth = new DateTime(tStartDate.Year, monthOfYear, 1, tStartDate.Hour, tStartDate.Minute, tStartDate.Second);
            DateTime lastDayOfMonth;

            if (monthOfYear != 12)
            {
                // One day before the 1st of the next month gives the month's last day, leap-year
                // February included; December is built directly because month 13 is invalid.
                lastDayOfMonth = (new DateTime(tStartDate.Year, monthOfYear + 1, 1, tStartDate.Hour, tStartDate.Minute, tStartDate.Second)).AddDays(-1);
            }
            else
            {
                lastDayOfMonth = new DateTime(tStartDate.Year, 12, 31, tStartDate.Hour, tStartDate.Minute, tStartDate.Second);
            }
            DateTime tDate;
            // day wins over weekday and weekend, and weekday over weekend, since FindExpectedDay
            // receives weekDay as its switch.
            if (day || weekDay || weekEnd)
            {
                // day == true is xsd:boolean type.
                // weekDay == true is xsd:boolean type.
                // weekEnd == true is xsd:boolean type.
                if (day)
                {
                    // Plain calendar day: the 1st plus the multiplier, so third gives the 3rd.
                    tDate = weekDayOfMonth == weekDays.last ? lastDayOfMonth : thisMonth.AddDays(weekMultiplier);
                }
                else
                {
                    int dayToLoopValue = 1;
                    int numberOfTimes = weekMultiplier;
                    if (weekDayOfMonth == weekDays.last)
                    {
                        tDate = lastDayOfMonth;
                        dayToLoopValue = -1;
                        numberOfTimes = 0;
                    }
                    else
                    {
                        tDate = thisMonth;
                    }

                    // Moves to the first matching day, then each loop step advances one day and
                    // again to the next match. E.g. second weekday with the 1st on a Saturday:
                    // Monday the 3rd, then Tuesday the 4th. For last the search runs backward from
                    // the month's end with no extra steps.
                    FindExpectedDay(ref tDate, weekDay, dayToLoopValue);
                    for (int daysToAdd = 0; daysToAdd < numberOfTimes; daysToAdd++)
                    {
                        tDate = tDate.AddDays(dayToLoopValue);
                        FindExpectedDay(ref tDate, weekDay, dayToLoopValue);
                    }
                }
            }
            else
            {
                // With several day flags set, the highest index is used, so Saturday beats the
                // others. At least one flag is needed, since the loop below stops only when the
                // weekday number equals this index.
                int selectedDayIndex = -1;
                for (int count = 0; count < daysOfTheWeek.Length; count++)
                {
                    if (daysOfTheWeek[count])
                    {
                        selectedDayIndex = count;
                    }
                }
                DateTime tLengthOfMonth = thisMonth;
                int iChangeDay = 1;
                if (weekDayOfMonth == weekDays.last)
                {
                    tLengthOfMonth = lastDayOfMonth;
                    iChangeDay = -1;
                }
                while ((int)tLengthOfMonth.DayOfWeek != selectedDayIndex)
                {
                    tLengthOfMonth = tLengthOfMonth.AddDays(iChangeDay);
                }
                // Whole weeks are added in the search direction; e.g. third Tuesday with the 1st
                // on a Thursday: first Tuesday is the 6th, plus 14 days gives the 20th.
                tDate = tLengthOfMonth.AddDays(weekMultiplier * 7 * iChangeDay);
            }

            tStartDate = tDate;
            // The end keeps only its time of day and is moved onto the start's calendar day.
            tEndDate = new DateTime(tDate.Year, tDate.Month, tDate.Day, tEndDate.Hour, tEndDate.Minute, tEndDate.Second);
        }

        private weekDays CalcWeekDay(string dayToShow)
        {
            // Unknown text returns none and leaves weekMultiplier as it was; with a multiplier of
            // 0, AdjustDate places none like first.
            weekDays result = weekDays.none;

            switch (dayToShow)
            {
                case "first":
                    result = weekDays.first;
                    weekMultiplier = 0;
                    break;
                case "second":
                    result = weekDays.second;
                    weekMultiplier = 1;
                    break;
                case "third":
                    result = weekDays.third;
                    weekMultiplier = 2;
                    break;
                case "fourth":
                    result = weekDays.fourth;
                    weekMultiplier = 3;
                    break;
                case "last":
                    result = weekDays.last;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Steps in the given direction (+1 or -1) until the date is Monday to Friday when
        /// isWeekDay is set, or Saturday or Sunday otherwise; a date that already fits is kept, and
        /// at most five steps are needed.
        /// </summary>
        private void FindExpectedDay(ref DateTime dateToCheck, bool isWeekDay, int direction)
        {
            bool iterating = true;
            while (iterating)
            {
                bool validDate;
                if (isWeekDay)
                {
                    validDate = (int)dateToCheck.DayOfWeek >= 1 && (int)dateToCheck.DayOfWeek <= 5;
                }
                else
                {
                    validDate = (int)dateToCheck.DayOfWeek == 0 || dateToCheck.DayOfWeek == DayOfWeek.Saturday;
                }

                if (validDate)
                {
                    iterating = false;
                }
                else
                {
                    dateToCheck = dateToCheck.AddDays(direction);
                }
            }
        }
    }
}
