using System.Xml.Linq;

namespace Zenlatro.Interchange.Core.Xliff20
{
    public static class XmlUtil
    {
        /// <summary>
        /// The attribute's value, or null when the element has no such attribute.
        /// </summary>
        public static string GetAttributeIfExists(XElement node, string name)
        {
            return node.Attribute(name)?.Value;
        }
    }
}
