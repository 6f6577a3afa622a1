/*
 * Turns a recurrence XML string into a sequence of start/end pairs. The constructor parses the XML
 * and builds two strategies: a period from the repeat type element (how dates advance) and a
 * completion from the element after repeat (when to stop). A cut-off completion may then override
 * the period's end date. Callers loop on GetNext, which takes the next pair from the period and
 * asks the completion whether to accept it.
 */
using System;
using System.IO;
using System.Xml;

namespace Zenlatro.Interchange.Core.Recurrence
{
    public class Recuring
    {
        #region Constructors
        public Recuring(DateTime StartDate, DateTime EndDate, string RecurringXML)
        {
            XmlNode firstDayOfWeekNode = null;
            XmlNode repeatNode = null;
            XmlNode repeatInstanceNode = null;

            ParseXML(RecurringXML, out firstDayOfWeekNode, out repeatNode, out repeatInstanceNode);

            // The repeat type is the first non-whitespace child of repeat, such as a daily or
            // monthlyByDay element whose attributes configure the period.
            XmlNode repeatType = repeatNode.FirstChild;
            while (repeatType.NodeType == XmlNodeType.Whitespace)
            {
                repeatType = repeatType.NextSibling;
            }

            string repeatTypeStr = repeatType.Name;
            string repeatIn = repeatInstanceNode.Name;
            switch (repeatTypeStr)
            {
                case "daily":
                    oRecurPeriod = new DailyRecurPeriod(ref StartDate, ref EndDate, repeatType);
                    // For each recognised repeat type, repeatForever is rewritten into a
                    // 999-occurrence count. This is done by overwriting the instance element's
                    // first child and switching repeatIn, so RecurCompletionCount is built below
                    // instead of RecurForever.
                    if (repeatIn.Equals("repeatForever"))
                    {
                        XmlNode insNode = repeatInstanceNode.FirstChild;
                        insNode.Value = "999";
                        repeatIn = "repeatInstances";
                    }
                    break;

                case "weekly":
                    oRecurPeriod = new WeeklyRecurPeriod(ref StartDate, ref EndDate, repeatType);
                    if (repeatIn.Equals("repeatForever"))
                    {
                        XmlNode insNode = repeatInstanceNode.FirstChild;
                        insNode.Value = "999";
                        repeatIn = "repeatInstances";
                    }
                    break;
                case "monthly":
                    oRecurPeriod = new MonthlyRecurPeriod(ref StartDate, ref EndDate, repeatType);
                    if (repeatIn.Equals("repeatForever"))
                    {
                        XmlNode insNode = repeatInstanceNode.FirstChild;
                        insNode.Value = "999";
                        repeatIn = "repeatInstances";
                    }
                    break;
                case "monthlyByDay":
                    oRecurPeriod = new MonthlyByDayRecurPeriod(ref StartDate, ref EndDate, repeatType);
                    if (repeatIn.Equals("repeatForever"))
                    {
                        XmlNode insNode = repeatInstanceNode.FirstChild;
                        insNode.Value = "999";
                        repeatIn = "repeatInstances";
                    }
                    break;

                case "yearly":
                    oRecurPeriod = new YearlyRecurPeriod(ref StartDate, ref EndDate, repeatType);
                    if (repeatIn.Equals("repeatForever"))
                    {
                        XmlNode insNode = repeatInstanceNode.FirstChild;
                        insNode.Value = "999";
                        repeatIn = "repeatInstances";
                    }
                    break;

                case "yearlyByDay":
                    oRecurPeriod = new YearlyByDayRecurPeriod(ref StartDate, ref EndDate, repeatType);
                    if (repeatIn.Equals("repeatForever"))
                    {
                        XmlNode insNode = repeatInstanceNode.FirstChild;
                        insNode.Value = "999";
                        repeatIn = "repeatInstances";
                    }
                    break;
            }

            // repeatInstances selects the count completion, repeatForever the ten-year completion,
            // and windowEnd the cut-off completion.
            switch (repeatIn)
            {
                case "repeatInstances":
                    oCompletion = new RecurCompletionCount(ref StartDate, ref EndDate, repeatInstanceNode);
                    break;
                case "repeatForever":
                    oCompletion = new RecurForever(ref StartDate, ref EndDate);
                    break;
                case "windowEnd":
                    oCompletion = new RecurCutOff(ref StartDate, ref EndDate, repeatInstanceNode);
                    break;
            }

            // This runs after both strategies exist because the period constructors set their own
            // end dates. AdjustEndDate overwrites them with the cut-off-derived end.
            if (oCompletion.EndDateOverridden)
            {
                oRecurPeriod.AdjustEndDate(oCompletion.GetUpdatedEndDate());
            }
        }

        #endregion
        #region Methods

        /// <summary>
        /// Returns the constructor's EndDate, or the end RecurCutOff computed in its place.
        /// </summary>
        public DateTime GetAdjustedEndDate()
        {
            return oCompletion.GetUpdatedEndDate();
        }

        /// <summary>
        /// The period always yields a pair and advances, so the result depends on the completion
        /// alone. A false result still writes the rejected pair into StartDate and EndDate. With
        /// RecurCompletionCount, each call uses up one of the allowed occurrences.
        /// </summary>
        public bool GetNext(ref DateTime StartDate, ref DateTime EndDate)
        {
            bool retVal = oRecurPeriod.GetNext(ref StartDate, ref EndDate);
            if (retVal)
            {
                retVal = oCompletion.ProcessedAll(StartDate, EndDate);
            }
            return retVal;
        }

        /// <summary>
        /// Expects a root named recurrence whose first element child contains a repeat element
        /// followed by the instance element. Whitespace nodes are skipped at each step because the
        /// reader keeps them as nodes.
        /// </summary>
        private void ParseXML(string recurringXML, out XmlNode firstDayOfWeekNode, out XmlNode repeatNode, out XmlNode repeatInstanceNode)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlTextReader xmlReader = new XmlTextReader(new StringReader(recurringXML));
            // With DTD processing prohibited, a DTD in the string makes the reader throw an
            // XmlException.
            xmlReader.DtdProcessing = DtdProcessing.Prohibit;
            XmlNode recurringRules = xmlDoc.ReadNode(xmlReader);
            xmlReader.Close();

            if (recurringRules.Name != "recurrence")
            {
                throw new ApplicationException("Unexpected Recurrence Format");
            }

            XmlNode repeatOrWindow = recurringRules.FirstChild;
            while (repeatOrWindow.NodeType == XmlNodeType.Whitespace)
            {
                repeatOrWindow = repeatOrWindow.NextSibling;
            }

            firstDayOfWeekNode = repeatOrWindow.FirstChild;
            while (firstDayOfWeekNode.NodeType == XmlNodeType.Whitespace)
            {
                firstDayOfWeekNode = firstDayOfWeekNode.NextSibling;
            }

            // The XmlNode indexer returns the first child element named repeat.
            repeatNode = repeatOrWindow["repeat"];

            // The instance element is the first non-whitespace sibling after repeat, and its name
            // selects the completion type.
            repeatInstanceNode = repeatNode.NextSibling;
            while (repeatInstanceNode.NodeType == XmlNodeType.Whitespace)
            {
                repeatInstanceNode = repeatInstanceNode.NextSibling;
            }
        }
        #endregion
        #region Private Member Vars
        private readonly absCompletion oCompletion;
        private readonly absRecurPeriod oRecurPeriod;
        #endregion
    }
}
