/*
 * Extracts the distinct names wrapped in double braces from a VectorProperties text into a list,
 * keeping first-seen order.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Zenlatro.Common.Entities.PeopleSync
{
    public class VectorPropertyList
    {
        public VectorPropertyList(VectorProperties properties)
        {
            // With null properties the list stays null, not empty.
            if (properties == null) return;
            PeopleProperties = GetPropertyList(properties.PeopleProperties);
        }

        public List<string> PeopleProperties { get; }
        
        private List<string> GetPropertyList(string properties)
        {
            // The lazy match stops at the first closing braces, so "{{a}} x {{b}} {{a}}" yields
            // [a, b]. A null text makes Regex.Matches throw.
            const string pattern = @"\{\{(.*?)\}\}";
            var matches = Regex.Matches(properties, pattern);

            var result = new List<string>();
            foreach (Match match in matches)
            {
                var value = match.Groups[1].Value;
                if (!result.Contains(value)) result.Add(value);
            }

            return result;
        }
    }
}
