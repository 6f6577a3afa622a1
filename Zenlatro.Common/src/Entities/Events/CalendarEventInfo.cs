/*
 * Carries one calendar event and renders it as iCalendar text. Validate requires the identifier,
 * title and both dates, plus RRule when HasRecurrence is set. ToIcsFileFormat first asserts that
 * validity, then writes a single VEVENT with an optional recurrence rule, optional time-zone
 * qualifiers and an alarm.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Text;

namespace Zenlatro.Common.Entities.Events
{
    public class CalendarEventInfo : IValidatable
    {
        public CalendarEventInfo() { }

        public string UniqueId { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public string Location { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public bool HasRecurrence { get; set; }
        public string RRule { get; set; }
        public string TimeZoneId { get; set; }
        
        //Optional Reminder Config
        public string ReminderTrigger { get; set; } = "-PT15M";
        public string ReminderDescription { get; set; } = "Reminder";

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();
            vr.CheckRequired(prefix + nameof(UniqueId), UniqueId);
            vr.CheckRequired(prefix + nameof(Title), Title);
            vr.CheckRequired(prefix + nameof(StartDate), StartDate);
            vr.CheckRequired(prefix + nameof(EndDate), EndDate);
            if (HasRecurrence)
            {
                vr.CheckRequired(prefix + nameof(RRule), RRule);
            }
            return vr;
        }

        public string ToIcsFileFormat()
        {
            // An instance that fails Validate is rejected here, before any text is built.
            Validator.AssertValid(nameof(ToIcsFileFormat), this);
            // Every line ends with CRLF, as iCalendar requires; only the closing END line has
            // none.
            StringBuilder icsStringBuilder = new StringBuilder("BEGIN:VCALENDAR\r\n");
            icsStringBuilder.Append("PRODID:-//Microsoft Corporation//Outlook 16.0 MIMEDIR//EN\r\n");
            icsStringBuilder.Append("VERSION:2.0\r\n");
            icsStringBuilder.Append("METHOD:PUBLISH\r\n");
            icsStringBuilder.Append("BEGIN:VEVENT\r\n");
            icsStringBuilder.Append("UID:" + UniqueId + ";TYPE=SharePoint:1\r\n");
            icsStringBuilder.Append("DTSTAMP:" + System.DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") + "\r\n");
            if (HasRecurrence)
            {
                icsStringBuilder.Append("RRULE:" + RRule + "\r\n");
            }

            // StartDate and EndDate are inserted unchanged, so callers must pass text already in
            // iCalendar date-time form. With a TimeZoneId the times are tagged with that zone;
            // without one they are written bare.
            if (string.IsNullOrEmpty(TimeZoneId))
            {
                icsStringBuilder.Append("DTSTART:" + StartDate + "\r\n");
                icsStringBuilder.Append("DTEND:" + EndDate + "\r\n");
            }
            else
            {
                icsStringBuilder.Append("DTSTART;TZID=" + TimeZoneId + ":" + StartDate + "\r\n");
                icsStringBuilder.Append("DTEND;TZID=" + TimeZoneId + ":" + EndDate + "\r\n");
            }

            icsStringBuilder.Append("LOCATION;ENCODING=8BIT;CHARSET=utf-8:" + Location + "\r\n");
            icsStringBuilder.Append("SEQUENCE:0\r\n");
            icsStringBuilder.Append("SUMMARY;LANGUAGE=en-us:" + Title + "\r\n");
            // The body is written as the HTML alternate description, with its line breaks folded
            // by GetSanitizedBody.
            icsStringBuilder.Append("X-ALT-DESC;FMTTYPE=text/html:" + GetSanitizedBody() + "\r\n");
            icsStringBuilder.Append("CLASS:PUBLIC\r\n");

            //Optional Reminder
            icsStringBuilder.Append("BEGIN:VALARM\r\n");
            icsStringBuilder.Append("TRIGGER:" + ReminderTrigger + "\r\n");
            icsStringBuilder.Append("ACTION:DISPLAY\r\n");
            icsStringBuilder.Append("DESCRIPTION:" + ReminderDescription + "\r\n");
            icsStringBuilder.Append("END:VALARM\r\n");

            icsStringBuilder.Append("END:VEVENT\r\n");
            icsStringBuilder.Append("END:VCALENDAR");
            return icsStringBuilder.ToString();
        }

        /// <summary>
        /// Each newline gets a following space, which iCalendar reads as a continuation, so a
        /// multi-line body stays within one property. A null body becomes empty.
        /// </summary>
        private string GetSanitizedBody()
        {
            string sanitizedBody = "";
            if (Body is object)
            {
                sanitizedBody = Body.Replace("\n", "\n ");
            }
            return sanitizedBody;
        }
    }

}
