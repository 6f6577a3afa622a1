/*
 * Holds a queryable property: its display name, the name used in queries with an optional
 * alternate, a description, and the operators allowed on it, all stored as given without checks.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.AppInsights
{
    public class AIProperty
    {
        public AIProperty()
        {
        }

        public AIProperty(string name, string queryName, string desc, List<string> ops, string alternateQueryName = null)
        {
            this.Name = name;
            this.QueryName = queryName;
            this.Description = desc;
            this.Operators = ops;
            this.AlternateQueryName = alternateQueryName;
        }

        public string Name { get; set; }
        public string QueryName { get; set; }
        public string AlternateQueryName { get; set; }
        public string Description { get; set; }
        public List<string> Operators { get; set; }
    }
}
