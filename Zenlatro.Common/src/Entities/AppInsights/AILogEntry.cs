/*
 * Turns one row of query results, given as a list of strings, into a log entry by position and
 * maps the numeric severity to a text label. Columns 0 to 4 fill the fixed fields. Any columns
 * from index 5 on are paired in order with the query's ExtendProperties names in the Extend
 * dictionary. Any exception is swallowed and leaves only the fields set before it, for example
 * with fewer than five values or a name repeated in ExtendProperties.
 */
using System;
using System.Collections.Generic;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.AppInsights
{
    public class AILogEntry
    {

        /// <summary>
        /// Indexed by SeverityLevel, so the order must match the table in the SeverityLevelLabel
        /// summary.
        /// </summary>
        public static readonly string[] SeverityLevelLabels = { "Debug", "Info", "Warn", "Error", "Fatal", "Unknown", "True", "False"};

        public AILogEntry()
        {
        }

        public AILogEntry(AITableQuery query, List<string> values)
        {
            if (Validator.IsNullOrEmpty(values)) { 
                return; 
            } 
            try {
                this.Timestamp = values[0];
                this.Message = values[1];
                this.OperationName = values[3];
                this.Contents = values[4];
                // Parsed after the string fields, so a non-numeric severity leaves those fields
                // set and SeverityLevel at 0.
                this.SeverityLevel = int.Parse(values[2]);
                if((values.Count > (5)) && (!Validator.IsNullOrEmpty(query.ExtendProperties))) {
                    this.Extend = new Dictionary<string, string>();
                    // Stops at whichever runs out first: with 7 values and 3 names, i takes only 0
                    // and 1, which gives two entries.
                    for(int i = 0; i < query.ExtendProperties.Count && ((i + 5) < values.Count); i++) {
                        this.Extend.Add(query.ExtendProperties[i], values[i +5]); 
                    }
                }
            } 
            catch  { 
                // Ignore Bad Entries.. 
            } 
        }

        
        public int SeverityLevel { get; set; } = 0;

        public const int SeverityLevelUnknown = 5;

        public string Timestamp { get; set; }

        /// <summary>
        /// SeverityLevel   SeverityLevelLabel
        ///     0                   Debug
        ///     1                   Info
        ///     2                   Warn
        ///     3                   Error
        ///     4                   Fatal
        ///     5                   Unknown
        ///     6                   True
        ///     7                   False
        /// </summary>
        public string SeverityLevelLabel { get { return SeverityLevel > 7 ? "Unknown" : SeverityLevelLabels[SeverityLevel]; } }
        public string Message { get; set; }
        public string OperationName { get; set; }
        public string Contents { get; set; }
        public Dictionary<string,string> Extend { get; set; }
    }
}
