/*
 * Wraps one XML element and exposes five of its attributes as string properties. Each getter reads
 * through the shared XmlUtil helper, and each setter writes straight onto the element, so changes
 * show in whatever tree holds it.
 */
using System.Xml.Linq;

namespace Zenlatro.Interchange.Core.Xliff20
{
    public class XlfFileOption
    {
        private const string AttributeBuildNum = "build-num";
        private const string AttributeProductName = "product-name";
        private const string AttributeProductVersion = "product-version";
        private const string AttributeTargetLanguage = "target-language";
        private const string AttributeToolId = "tool-id";

        /// <summary>
        /// The element passed in is kept as is, so edits made here and edits made elsewhere on it
        /// affect each other.
        /// </summary>
        private readonly XElement _node;

        /// <summary>
        /// Being internal, this constructor lets only code in this assembly create instances.
        /// </summary>
        internal XlfFileOption(XElement node)
        {
            _node = node;
        }

        public string BuildNum
        {
            get => GetAttributeIfExists(AttributeBuildNum);
            // XElement.SetAttributeValue adds the attribute if it is absent and removes it when
            // value is null.
            set => _node.SetAttributeValue(AttributeBuildNum, value);
        }

        public string ProductName
        {
            get => GetAttributeIfExists(AttributeProductName);
            set => _node.SetAttributeValue(AttributeProductName, value);
        }

        public string ProductVersion
        {
            get => GetAttributeIfExists(AttributeProductVersion);
            set => _node.SetAttributeValue(AttributeProductVersion, value);
        }

        public string TargetLang
        {
            get => GetAttributeIfExists(AttributeTargetLanguage);
            set => _node.SetAttributeValue(AttributeTargetLanguage, value);
        }

        public string ToolId
        {
            get => GetAttributeIfExists(AttributeToolId);
            set => _node.SetAttributeValue(AttributeToolId, value);
        }

        /// <summary>
        /// Lets callers read any attribute by name, including those with no dedicated property.
        /// </summary>
        public string GetAttributeIfExists(string name)
        {
            return XmlUtil.GetAttributeIfExists(_node, name);
        }
    }
}
