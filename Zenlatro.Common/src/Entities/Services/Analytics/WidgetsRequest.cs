/*
 * Carries a list of section type strings and one piped site-and-web id string.
 */
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Services.Analytics
{
    public class WidgetsRequest
    {
        public List<string> SectionTypes { get; set; }
        public string PipedSiteIdWebId { get; set; }
    }
}
