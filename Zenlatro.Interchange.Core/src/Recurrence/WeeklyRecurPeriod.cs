/*
 * Builds a weekly recurrence from the attributes of a repeat XML node and then steps through its
 * occurrences. The constructor reads weekFrequency and the su..sa day flags, falls back to the
 * start's own weekday when no day is chosen, and moves the start and end forward to the first
 * chosen day. incrementDates then advances one day at a time, jumping extra whole weeks each time
 * it reaches a Sunday. The start and end always move by the same number of days, so every
 * occurrence keeps the original duration.
 */
using System;
using System.Linq;
using System.Xml;

namespace Zenlatro.Interchange.Core.Recurrence
{
    /// <summary>
    /// Steps through the chosen days of each week (su..sa), skipping weekFrequency - 1 weeks
    /// after each Saturday, so weeks run Sunday to Saturday.
    /// </summary>
    internal class WeeklyRecurPeriod : absRecurPeriod
    {
        /// <summary>
        /// Indexed like DayOfWeek, so 0 is Sunday and 6 is Saturday, which lets (int)date.DayOfWeek
        /// index it directly.
        /// </summary>
        private readonly bool[] daysOfTheWeek = new bool[7];
        /// <summary>
        /// Stays 1 (every week) when the node has no weekFrequency attribute.
        /// </summary>
        private readonly int weekFrequency = 1;

        public WeeklyRecurPeriod(ref DateTime StartDate, ref DateTime EndDate, XmlNode RepeatNode) : base(StartDate, EndDate)
        {
            for (int pos = 0; pos < RepeatNode.Attributes.Count; pos++)
            {
                string attribute = RepeatNode.Attributes[pos].Name;
                string value = RepeatNode.Attributes[pos].Value;
                // bool.TryParse ignores case and gives false for any text other than true or
                // false, so a day flag with an unexpected value counts as not chosen.
                bool.TryParse(value, out bool bIsTrue);
                switch (attribute)
                {
                    case "weekFrequency":
                        // Non-numeric text throws. A value that does parse is used as it is,
                        // including 0 or a negative number.
                        if (!int.TryParse(value, out weekFrequency))
                        {
                            throw new Exception("Unexpected weekFrequency: " + value);
                        }
                        break;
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
            // With no day chosen, the start's own day is used.
            if (!daysOfTheWeek.Contains(true))
            {
                // After this at least one flag is true, which the loops below rely on to end.
                daysOfTheWeek[(int)initialStartDate.DayOfWeek] = true;
            }

            // The first occurrence is the first chosen day on or after the start.
            while (!daysOfTheWeek[(int)currentStartDate.DayOfWeek])
            {
                // Example: a Monday start with only "we" set moves both dates forward two days to
                // Wednesday.
                currentStartDate = currentStartDate.AddDays(1);
                currentEndDate = currentEndDate.AddDays(1);
            }
            // The initial dates now point at the first real occurrence rather than at the given
            // start.
            initialStartDate = currentStartDate;
            initialEndDate = currentEndDate;
        }

        /// <summary>
        /// Moves both dates to the next chosen day. On reaching a Sunday it adds 7 × (weekFrequency
        /// − 1) days. Example: weekFrequency 2 with tu and th set, from a Thursday: Friday and
        /// Saturday are skipped, the step to Sunday adds 7 more days, and the loop stops on the
        /// Tuesday 12 days after the starting Thursday.
        /// </summary>
        protected override void incrementDates()
        {
            do
            {
                currentStartDate = currentStartDate.AddDays(1);
                currentEndDate = currentEndDate.AddDays(1);
                if (currentStartDate.DayOfWeek == DayOfWeek.Sunday)
                {
                    currentStartDate = currentStartDate.AddDays(7 * (weekFrequency - 1));
                    currentEndDate = currentEndDate.AddDays(7 * (weekFrequency - 1));
                }
            } while (!daysOfTheWeek[(int)currentStartDate.DayOfWeek]);
        }
    }
}
