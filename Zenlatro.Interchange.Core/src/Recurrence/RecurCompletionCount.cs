/*
 * Stops a recurrence after a fixed number of occurrences, read from the text of the instance
 * element.
 */
using System;
using System.Xml;

namespace Zenlatro.Interchange.Core.Recurrence
{
    internal class RecurCompletionCount : absCompletion
    {
        #region Constructors

        public RecurCompletionCount(ref DateTime StartDate, ref DateTime EndDate, XmlNode ReccurNode) : base(StartDate, EndDate)
        {
            // The count comes from the element's first child, which is expected to be its text
            // node.
            XmlNode insNode = ReccurNode.FirstChild;

            var value = insNode.Value;

            if (!int.TryParse(value, out maxEvents))
            {
                throw new Exception("Recurring Value In Incorrect Format: " + value);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns true to accept an occurrence. Because of the post-increment, a limit of 3
        /// accepts the first three calls and rejects every later one.
        /// </summary>
        public override bool ProcessedAll(DateTime StartDate, DateTime EndDate)
        {
            return eventCount++ < maxEvents;
        }

        #endregion

        #region Private Member Vars
        private readonly int maxEvents;
        private int eventCount;
        #endregion
    }
}
