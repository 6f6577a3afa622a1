/*
 * Tests of CoreUtility.ProcessRecurrenceData on recurrence XML for a one-hour timed event,
 * checking the EndDate it writes back into the field list. EventFields builds that list, so each
 * test differs only in its XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zenlatro.Interchange.Core.Entities.Item;
using Zenlatro.Interchange.Core.Utilities;

namespace Zenlatro.Interchange.Tests
{
    public class RecurrenceTests
    {
        // A timed event, Jan 1 2024 9:00-10:00, that repeats by the given recurrence XML.
        internal static List<ItemField> EventFields(string recurrenceXml) => new List<ItemField>
        {
            new ItemField("fAllDayEvent", false), new ItemField("fRecurrence", true), new ItemField("RecurrenceData", recurrenceXml),
            new ItemField("EventDate", new DateTime(2024, 1, 1, 9, 0, 0)), new ItemField("EndDate", new DateTime(2024, 1, 1, 10, 0, 0))
        };

        [Fact]
        public void IndentedWeeklyRecurrenceIsRead()
        {
            // The weekly rule of InterchangeCoreTests laid out with newlines and indents; the
            // whitespace between elements must not change the result, the fourth instance ending
            // Wednesday 10 January 2024.
            var xml = "<recurrence>\n  <rule>\n    <firstDayOfWeek>su</firstDayOfWeek>\n    <repeat>\n      <weekly mo=\"TRUE\" we=\"TRUE\" weekFrequency=\"1\" />\n    </repeat>\n"
                      + "    <repeatInstances>4</repeatInstances>\n  </rule>\n</recurrence>";
            var fields = EventFields(xml);

            Assert.True(CoreUtility.ProcessRecurrenceData(fields, out _));
            Assert.Equal(new DateTime(2024, 1, 10, 10, 0, 0), fields.Single(f => f.Id == "EndDate").Value);
        }

        [Fact]
        public void YearlyByDayRecurrenceFallsInItsConfiguredMonth()
        {
            // First Monday of March each year, two instances: 4 March 2024 and 3 March 2025, so
            // EndDate moves to 3 March 2025 at 10:00; the 1 January start is not in March and is
            // not one of the two.
            var xml = "<recurrence><rule><firstDayOfWeek>su</firstDayOfWeek><repeat><yearlyByDay yearFrequency=\"1\" mo=\"TRUE\" weekdayOfMonth=\"first\" month=\"3\" /></repeat>"
                      + "<repeatInstances>2</repeatInstances></rule></recurrence>";
            var fields = EventFields(xml);

            Assert.True(CoreUtility.ProcessRecurrenceData(fields, out _));
            Assert.Equal(new DateTime(2025, 3, 3, 10, 0, 0), fields.Single(f => f.Id == "EndDate").Value);
        }
    }
}
