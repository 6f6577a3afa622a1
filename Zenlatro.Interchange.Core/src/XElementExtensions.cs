/*
 * Parses an XML string into an XElement, returning null for null, empty or whitespace-only input.
 */
using static Zenlatro.Logging.TraceEvents;
using System.Xml.Linq;

namespace Zenlatro.Interchange.Core
{
    public static class XElementExtensions
    {
        public static XElement TryParse(this XElement element, string xml)
        {
            if (string.IsNullOrEmpty(xml) || string.IsNullOrWhiteSpace(xml))
            {
                Log.Debug("XElement.TryParse(xml) => NULLOrEMPTY");
                return null;
            }

            Log.Debug("XElement.TryParse(xml) => " + xml);
            // The receiver element is not read. Malformed XML is not caught, so XElement.Parse's
            // exception reaches the caller.
            return XElement.Parse(xml);
        }
    }
}
