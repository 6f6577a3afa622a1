/*
 * Multi-line text field definition: rich-text flag, description, line count, rich-text mode,
 * unlimited length in document libraries, and an append-only setting kept as a string.
 */
namespace Zenlatro.Interchange.Core.Entities.Instructions
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    [DataContract]
    public class HtmlText : BaseField
    {
        [DataMember]
        public bool RichText { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public int NumOfLines { get; set; }
        /// <summary>
        /// Internal yet still a data member, since DataContractSerializer includes non-public
        /// members marked DataMember.
        /// </summary>
        [DataMember]
        internal RichTextMode RichTextMode { get; set; }
        [DataMember]
        public bool UnlimitedLengthInDocumentLibrary { get; set; }
        [DataMember]
        public string AppendOnly { get; set; }
    }
}
