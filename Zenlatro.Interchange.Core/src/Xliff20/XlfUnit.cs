/*
 * Wraps an XLIFF 2.0 unit XElement. The fuller constructor writes the unit's id attribute and
 * appends one segment element per tuple, each with its own source and target, and GetId reads the
 * id back from the same element.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Zenlatro.Interchange.Core.Xliff20
{
    /// <summary>
    /// A unit element; each segment tuple is written as a segment with id, source and target.
    /// </summary>
    public class XlfUnit : XlfConstants
    {
        /// <summary>
        /// The wrapped element; the constructor edits it in place, so the changes show up in the
        /// document that holds it.
        /// </summary>
        private readonly XElement _node;

        internal XlfUnit(XElement node, XNamespace ns)
        {
            _node = node;
        }

        /// <summary>
        /// Tuple parts: Item1 is the segment id, Item2 the source text and Item3 the target text.
        /// Segments are appended after any children the node already has, in the order the sequence
        /// yields them.
        /// </summary>
        internal XlfUnit(XElement node, XNamespace ns, string id, IEnumerable<Tuple<string, string, string>> segments) : this(node, ns)
        {
            node.SetAttributeValue(AttributeId, id);
            foreach (var segment in segments)
            {
                node.Add(new XElement(ns + ElementSegment, new XAttribute(AttributeId, segment.Item1),
                    new XElement(ns + ElementSource, segment.Item2), new XElement(ns + ElementTarget, segment.Item3)));
            }
        }

        public string GetId()
        {
            // Null when the unit has no id attribute.
            return XmlUtil.GetAttributeIfExists(_node, AttributeId);
        }
    }
}
