/*
 * Reads and edits XLIFF 2.0 files through LINQ to XML. XlfDocument either loads an existing file
 * or writes the XlfContent template to a new temp file and loads that. Its root attributes map to
 * properties, and each file element is wrapped in an XlfFile that carries the root's namespace.
 * XlfFile adds, finds and removes unit elements inside its file element. The wrappers hold live
 * references into the one XDocument, so edits made through them reach disk only when
 * XlfDocument.Save is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Zenlatro.Interchange.Core.Xliff20
{
    public class XlfConstants
    {
        internal const string ElementSource = "source";
        internal const string ElementTarget = "target";
        internal const string ElementSegment = "segment";
        internal const string ElementTransUnit = "unit";
        internal const string AttributeId = "id";
        internal const string AttributeDataType = "datatype";
        internal const string AttributeOriginal = "original";
        internal const string AttributeSourceLanguage = "srcLang";
        internal const string AttributeTargetLanguage = "trgLang";
        internal const string ElementBody = "body";
        internal const string ElementFile = "file";
        internal const string AttributeVersion = "version";

        /// <summary>
        /// Placeholders: {0} source language, {1} target language, {2} file id, {3} original. The
        /// root declares a default namespace, which is why lookups take the namespace from the
        /// root.
        /// </summary>
        internal static readonly string XlfContent = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n        <xliff xmlns=\"urn:oasis:names:tc:xliff:document:2.0\" version=\"2.0\" srcLang=\"{0}\" trgLang=\"{1}\">\r\n            <file id=\"{2}\" original=\"{3}\">\r\n                <skeleton href=\"\"/>\n            </file>\n        </xliff>";
    }

    public class XlfDocument : XlfConstants
    {
        /// <summary>
        /// The single in-memory tree; every XlfFile and XlfUnit edits nodes of this document
        /// directly.
        /// </summary>
        private readonly XDocument _doc;

        public XlfDocument(string fileName)
        {
            FileName = fileName;
            // XDocument.Load throws if the file is missing or is not well-formed XML.
            _doc = XDocument.Load(FileName);
        }

        public XlfDocument(string srcLang, string trgLang, string fileId, string fileOriginal)
        {
            // Path.GetTempPath ends with a separator, so this names a new GUID subfolder of the
            // temp directory.
            var tempFolder = Path.GetTempPath() + Guid.NewGuid();
            if (!Directory.Exists(tempFolder))
            {
                Directory.CreateDirectory(tempFolder);
            }
            // tempFolder is already rooted, so Path.Combine ignores the first argument; the result
            // is "<temp>/<guid>/<new guid>.xlf".
            FileName = Path.Combine(Path.GetTempPath(), tempFolder, string.Format("{0}.xlf", Guid.NewGuid()));
            System.IO.File.WriteAllText(FileName, string.Format(XlfContent, srcLang, trgLang, fileId, fileOriginal));
            _doc = XDocument.Load(FileName);
        }

        public string FileName { get; }

        /// <summary>
        /// First throws InvalidOperationException when the document has no file element.
        /// </summary>
        public XlfFile File => Files.First();

        public IEnumerable<XlfFile> Files
        {
            get
            {
                var ns = _doc.Root?.Name.Namespace;
                // The query is lazy, so each enumeration wraps the file elements present at that
                // moment, including ones added later.
                return _doc.Descendants(ns + ElementFile).Select(f => new XlfFile(f, ns));
            }
        }

        public string Version
        {
            get => _doc.Root?.Attribute(AttributeVersion)?.Value;
            // If the document has no root, the getter returns null and the setter does nothing; a
            // null value removes the attribute.
            set => _doc.Root?.SetAttributeValue(AttributeVersion, value);
        }

        public string SourceLang
        {
            get => _doc.Root?.Attribute(AttributeSourceLanguage)?.Value;
            set => _doc.Root?.SetAttributeValue(AttributeSourceLanguage, value);
        }

        public string TargetLang
        {
            get => _doc.Root?.Attribute(AttributeTargetLanguage)?.Value;
            set => _doc.Root?.SetAttributeValue(AttributeTargetLanguage, value);
        }

        public XlfFile AddFile(string original, string dataType, string sourceLang)
        {
            var ns = _doc.Root?.Name.Namespace;
            var fileElement = new XElement(ns + ElementFile);
            // The new element goes after the last existing file element. Last throws if there is
            // none, so at least one file must exist. Its attributes are set by the XlfFile
            // constructor, but no id is set.
            _doc.Descendants(ns + ElementFile).Last().AddAfterSelf(fileElement);
            return new XlfFile(fileElement, ns, original, dataType, sourceLang);
        }

        public void RemoveFile(string original)
        {
            var ns = _doc.Root?.Name.Namespace;
            // Removes every file element whose original matches; elements without that attribute
            // are skipped, and no match leaves the document unchanged.
            _doc.Descendants(ns + ElementFile)
                .Where(u =>
                {
                    var attribute = u.Attribute(AttributeOriginal);
                    return attribute != null && attribute.Value == original;
                })
                .Remove();
        }

        public void Save()
        {
            // This is the only step that writes to disk; it overwrites FileName with the current
            // tree.
            _doc.Save(FileName);
        }
    }

    public class XlfFile : XlfConstants
    {
        private readonly XElement _node;
        private readonly XNamespace _ns;

        internal XlfFile(XElement node, XNamespace ns)
        {
            _node = node;
            _ns = ns;
            Option = new XlfFileOption(node);
        }

        internal XlfFile(XElement node, XNamespace ns, string original, string dataType, string sourceLang) : this(node, ns)
        {
            // The private setters write straight to the node's attributes; a null value removes
            // the attribute.
            Original = original;
            DataType = dataType;
            SourceLang = sourceLang;
        }

        public string DataType
        {
            get => _node.Attribute(AttributeDataType)?.Value;
            private set => _node.SetAttributeValue(AttributeDataType, value);
        }

        public XlfFileOption Option { get; }

        public string Original
        {
            get => _node.Attribute(AttributeOriginal)?.Value;
            private set => _node.SetAttributeValue(AttributeOriginal, value);
        }

        public string SourceLang
        {
            get => _node.Attribute(AttributeSourceLanguage)?.Value;
            private set => _node.SetAttributeValue(AttributeSourceLanguage, value);
        }

        public string FileId => _node.Attribute(AttributeId)?.Value;

        public IEnumerable<XlfUnit> TransUnits
        {
            get
            {
                // Descendants finds units at any depth under the file element, not only its direct
                // children.
                return _node.Descendants(_ns + ElementTransUnit).Select(t => new XlfUnit(t, _ns));
            }
        }

        public XlfUnit AddTransUnit(string id, IEnumerable<Tuple<string, string, string>> segments)
        {
            // When the id already exists, the existing unit is returned unchanged and the given
            // segments are ignored.
            if (TryGetTransUnit(id, out var existingUnit))
            {
                return existingUnit;
            }

            var unitElement = new XElement(_ns + ElementTransUnit);
            // New units follow the last existing unit. If there is none, they go into the first
            // body element, which is created when missing.
            var units = _node.Descendants(_ns + ElementTransUnit).ToList();
            if (units.Any())
            {
                units.Last().AddAfterSelf(unitElement);
            }
            else
            {
                var bodies = _node.Descendants(_ns + ElementBody).ToList();
                XElement body;
                if (bodies.Any())
                {
                    body = bodies.First();
                }
                else
                {
                    body = new XElement(_ns + ElementBody);
                    _node.Add(body);
                }
                body.Add(unitElement);
            }
            return new XlfUnit(unitElement, _ns, id, segments);
        }

        public XlfUnit GetTransUnit(string id)
        {
            // First throws InvalidOperationException when no unit has this id.
            return TransUnits.First(u => u.GetId() == id);
        }

        public bool TryGetTransUnit(string id, out XlfUnit unit)
        {
            // A missing id surfaces as the InvalidOperationException from First, which this method
            // turns into false with a null unit.
            try
            {
                unit = GetTransUnit(id);
                return true;
            }
            catch (InvalidOperationException)
            {
                unit = null;
                return false;
            }
        }

        public void RemoveTransUnit(string id)
        {
            RemoveTransUnit(AttributeId, id);
        }

        public void RemoveTransUnit(string identifierName, string identifierValue)
        {
            // Removes every unit whose named attribute equals the value; when nothing matches,
            // nothing changes.
            _node.Descendants(_ns + ElementTransUnit)
                .Where(u =>
                {
                    var attribute = u.Attribute(identifierName);
                    return attribute != null && attribute.Value == identifierValue;
                })
                .Remove();
        }
    }
}
