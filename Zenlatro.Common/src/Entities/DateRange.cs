/*
 * Date interval with optional ends whose edge behaviour is set by flags in Settings. Validate
 * decides whether a missing end is allowed. Compare tells whether a moment falls before, inside or
 * after the range, and InDateRange is the in-range case.
 */
using Zenlatro.Common.Interfaces.Rest;
using System;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities
{
    public class DateRange : IValidatable
    {
        public DateRangeSettings Settings { get; set; } = DateRangeSettings.Inclusive;

        public DateRange() { }
        public DateRange(DateTime start, DateTime end)
        {
            StartDate = start;
            EndDate = end;
        }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }

        public string Id { get; set; }

        public ValidationResponse Validate(string prefix)
        {
            var validationResponse = new ValidationResponse();

            // A missing start is accepted only when the NullableStart flag is set; the same rule
            // applies to the end with NullableEnd.
            validationResponse.CheckIsTrue(StartDate.HasValue || (Settings & DateRangeSettings.NullableStart) != 0,
                prefix + nameof(StartDate), "is required");

            validationResponse.CheckIsTrue(EndDate.HasValue || (Settings & DateRangeSettings.NullableEnd) != 0,
                prefix + nameof(EndDate), "is required");

            return validationResponse;
        }


        /// <summary>
        /// Returns 1 when dateTime is before the range, -1 when after and 0 when inside; a null end
        /// leaves that side open. inclusive is the threshold a comparison must reach to fall
        /// outside: with the default 1, a date equal to StartDate compares as 0 and stays in range.
        /// With the Exclusive flag the threshold is 0, so the same date returns 1.
        /// </summary>
        public int Compare(DateTime dateTime)
        {
            var inclusive = (Settings & DateRangeSettings.Exclusive) != 0 ? 0 : 1;

            if (StartDate != null)
            {
                var compareFrom = DateTime.Compare(StartDate.Value, dateTime);
                if (compareFrom >= inclusive)
                    return 1;
            }

            if (EndDate != null)
            {
                var compareEnd = DateTime.Compare(dateTime, EndDate.Value);
                // Checked only after the start, so a range whose start is after its end reports 1
                // for dates below the start.
                if (compareEnd >= inclusive)
                    return -1;
            }

            return 0;
        }

        public bool InDateRange(DateTime dateTime)
        {
            return Compare(dateTime) == 0;
        }


        public override string ToString()
        {
            return $"Start: {StartDate}, End: {EndDate}";
        }
    }
}
