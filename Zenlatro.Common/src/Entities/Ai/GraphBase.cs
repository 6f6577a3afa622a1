/*
 * Plain data holder for connector ids, site URLs and library URLs; each list starts empty rather
 * than null.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Ai
{
    public class GraphBase
    {
        public List<string> ConnectorIds { get; set; } = new List<string>();
        public List<string> SiteUrls { get; set; } = new List<string>();
        public List<string> LibraryUrls { get; set; } = new List<string>();
    }
}
