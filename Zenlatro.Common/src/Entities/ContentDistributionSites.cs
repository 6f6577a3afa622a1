/*
 * Two lists of site entries, each entry a string-keyed dictionary, split into push and pull
 * directions.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Entities
{
    public class ContentDistributionSites
    {
        public List<Dictionary<string, string>> Push { get; set; }

        public List<Dictionary<string, string>> Pull { get; set; }
    }
}
