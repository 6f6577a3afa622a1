/*
 * Computes monthly occurrences from rules such as the second Tuesday, the last weekday or the
 * third day of every N months. The constructor gathers the rule from the repeat element's
 * attributes. It then uses AdjustDate to place the first occurrence, moving on N months if the
 * match in the start month is earlier than the start. Each incrementDates call adds N months and
 * reruns AdjustDate, which rebuilds the day from the year, month and time alone, so any day drift
 * from AddMonths has no effect.
 */
using System;
using System.Xml;

namespace Zenlatro.Interchange.Core.Recurrence
{
    internal class MonthlyByDayRecurPeriod : absRecurPeriod
    {
        #region Constructors
        public MonthlyByDayRecurPeriod(ref DateTime StartDate, ref DateTime EndDate, XmlNode RepeatNode) : base(StartDate, EndDate)
        {
            //Calculate variable;
            for (int pos = 0; pos < RepeatNode.Attributes.Count; pos++)
            {
                string attribute = RepeatNode.Attributes[pos].Name;
                string value = RepeatNode.Attributes[pos].Value;

                // Every value is tried as a boolean. Non-boolean values such as a frequency just
                // yield false, which the numeric cases ignore. Attribute names not listed below
                // are skipped.
                bool.TryParse(value, out bool bIsTrue);
                switch (attribute)
                {
                    // If this attribute is absent, monthFrequency stays 0 and AddMonths(0) keeps
                    // later occurrences in the same month.
                    case "monthFrequency":
                        if (!int.TryParse(value, out monthFrequency))
                        {
                            throw new Exception("Unexpected monthFrequency: " + value);
                        }
                        break;
                    case "weekdayOfMonth":
                        // CalcWeekDay also sets weekMultiplier, which AdjustDate reads below.
                        weekDayOfMonth = CalcWeekDay(value);
                        break;
                    case "day":
                        day = bIsTrue;
                        break;
                    case "weekday":
                        weekDay = bIsTrue;
                        break;
                    case "weekend_day":
                        weekEnd = bIsTrue;
                        break;
                    // Indexes 0 to 6 follow DayOfWeek numbering with Sunday as 0, so AdjustDate
                    // compares an index directly with (int)DayOfWeek.
                    case "su":
                        daysOfTheWeek[0] = bIsTrue;
                        break;
                    case "mo":
                        daysOfTheWeek[1] = bIsTrue;
                        break;
                    case "tu":
                        daysOfTheWeek[2] = bIsTrue;
                        break;
                    case "we":
                        daysOfTheWeek[3] = bIsTrue;
                        break;
                    case "th":
                        daysOfTheWeek[4] = bIsTrue;
                        break;
                    case "fr":
                        daysOfTheWeek[5] = bIsTrue;
                        break;
                    case "sa":
                        daysOfTheWeek[6] = bIsTrue;
                        break;
                }
            }

            //Set initial dates;
            DateTime TempStartDate = initialStartDate;
            DateTime TempEndDate = initialEndDate;
            AdjustDate(ref TempStartDate, ref TempEndDate);

            //Check if the specific day is beyond the date
            if (TempStartDate < initialStartDate)
            {
                TempStartDate = TempStartDate.AddMonths(monthFrequency);
                TempEndDate = TempEndDate.AddMonths(monthFrequency);

                AdjustDate(ref TempStartDate, ref TempEndDate);
            }

            initialStartDate = TempStartDate;
            initialEndDate = TempEndDate;

            currentStartDate = initialStartDate;
            currentEndDate = initialEndDate;
        }

        #endregion

        #region Methods

        protected override void incrementDates()
        {
            currentStartDate = currentStartDate.AddMonths(monthFrequency);
            currentEndDate = currentEndDate.AddMonths(monthFrequency);

            AdjustDate(ref currentStartDate, ref currentEndDate);
        }

        private void AdjustDate(ref DateTime tStartDate, ref DateTime tEndDate)
        {
            var beforeDate = new DateTime(tStartDate.Year, tStartDate.Month, 1, tStartDate.Hour, tStartDate.Minute,
                                        tStartDate.Second);

            // This is the month's last day: the first of the next month minus one day. December is
            // built directly as the 31st because month 13 cannot be constructed.
            var afterDate = tStartDate.Month != 12
                               ? new DateTime(tStartDate.Year, tStartDate.Month + 1, 1, tStartDate.Hour, tStartDate.Minute,
                                             tStartDate.Second).AddDays(-1)
                               : new DateTime(tStartDate.Year, 12, 31, tStartDate.Hour, tStartDate.Minute,
                                             tStartDate.Second);
            
            DateTime expectedDate = beforeDate;
            // With none of the day, weekday or weekend_day flags set, the rule names a specific
            // day of the week from daysOfTheWeek; if several are flagged, the highest index wins.
            if (!day && !weekDay && !weekEnd)
            {
                int posDay = -1;

                //Find the set day of the week
                for (int pos = 0; pos < daysOfTheWeek.Length; pos++)
                {
                    if (daysOfTheWeek[pos])
                    {
                        posDay = pos;
                    }
                }

                DateTime tempDate = beforeDate;
                int tempIncrement = 1;

                // For a "last" rule the search walks backwards from the month's final day;
                // otherwise it walks forwards from the 1st.
                if (weekDayOfMonth == weekDays.last)
                {
                    tempDate = afterDate;
                    tempIncrement = -1;
                }

                while ((int)tempDate.DayOfWeek != posDay)
                {
                    tempDate = tempDate.AddDays(tempIncrement);
                }

                // Example: in a month starting on Wednesday the 1st, the second Monday is found by
                // stopping at Monday the 6th and adding weekMultiplier 1 times 7, giving the 13th.
                expectedDate = tempDate.AddDays(weekMultiplier * 7 * tempIncrement);
            }
            else
            {
                if (day)
                {
                    // Plain day rule: "last" is the final day, otherwise the 1st plus
                    // weekMultiplier, so "third" gives the 3rd.
                    expectedDate = weekDayOfMonth == weekDays.last ? afterDate : beforeDate.AddDays(weekMultiplier);
                }
                else
                {
                    // Weekday or weekend rule: find the first qualifying day, then step tMult more
                    // qualifying days. Example: in a month starting Saturday the 1st, the third
                    // weekday moves to Monday the 3rd, then Tuesday the 4th, then Wednesday the
                    // 5th.
                    int tInc = 1;
                    int tMult = weekMultiplier;

                    if (weekDayOfMonth == weekDays.last)
                    {
                        expectedDate = afterDate;
                        tInc = -1;
                        // For "last", the result is the first qualifying day found walking
                        // backward from the month end, with no extra steps.
                        tMult = 0;
                    }
                    else
                    {
                        expectedDate = beforeDate;
                    }

                    FindExpectedDay(ref expectedDate, weekDay, tInc);

                    for (int pos = 0; pos < tMult; pos++)
                    {
                        expectedDate = expectedDate.AddDays(tInc);
                        FindExpectedDay(ref expectedDate, weekDay, tInc);
                    }
                }
            }

            tStartDate = expectedDate;
            // The end keeps its own time of day but is moved onto the start's calendar date, so
            // each occurrence starts and ends on the same day.
            tEndDate = new DateTime(expectedDate.Year, expectedDate.Month, expectedDate.Day, tEndDate.Hour, tEndDate.Minute,
                                   tEndDate.Second);

        }

        private enum weekDays
        {
            none = 0,
            first = 1,
            second = 2,
            third = 3,
            fourth = 4,
            last,
        }

        /// <summary>
        /// Maps the ordinal word to the enum and sets weekMultiplier to the ordinal minus one.
        /// "last" and unknown words leave weekMultiplier unchanged, and unknown words return none.
        /// </summary>
        private weekDays CalcWeekDay(string dayToShow)
        {
            weekDays retValue = weekDays.none;
            switch (dayToShow)
            {
                case "first":
                    retValue = weekDays.first;
                    weekMultiplier = 0;
                    break;
                case "second":
                    retValue = weekDays.second;
                    weekMultiplier = 1;
                    break;
                case "third":
                    retValue = weekDays.third;
                    weekMultiplier = 2;
                    break;
                case "fourth":
                    retValue = weekDays.fourth;
                    weekMultiplier = 3;
                    break;
                case "last":
                    retValue = weekDays.last;
                    break;
            }

            return retValue;
        }

        /// <summary>
        /// Steps dateToCheck one day at a time in the given direction until it is Monday to Friday
        /// (when isWeekDay is true) or Saturday or Sunday (otherwise). A date that already
        /// qualifies is left unchanged.
        /// </summary>
        private void FindExpectedDay(ref DateTime dateToCheck, bool isWeekDay, int direction)
        {
            bool bLoop = true;
            while (bLoop)
            {
                bool bValidate;

                if (isWeekDay)
                {
                    bValidate = (int)dateToCheck.DayOfWeek >= 1 && (int)dateToCheck.DayOfWeek <= 5;
                }
                else
                {
                    //either saturday or Sunday;
                    bValidate = (int)dateToCheck.DayOfWeek == 0 || dateToCheck.DayOfWeek == DayOfWeek.Saturday;
                }

                if (bValidate)
                {
                    bLoop = false;
                }
                else
                {
                    dateToCheck = dateToCheck.AddDays(direction);
                }
            }
        }

        #endregion

        #region Private Member Vars

        private readonly bool day = false;
        private readonly int monthFrequency;
        private readonly weekDays weekDayOfMonth = weekDays.none;
        private readonly bool weekDay = false;
        private readonly bool weekEnd = false;
        /// <summary>
        /// Not readonly, because CalcWeekDay assigns it from a method rather than from the
        /// constructor body.
        /// </summary>
        private int weekMultiplier = 0;
        private readonly bool[] daysOfTheWeek = new bool[7];

        #endregion
    }
}
