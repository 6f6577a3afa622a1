/*
 * Links a page identifier to its page object, persona and access flag. Clone makes a deep copy by
 * round-tripping the instance through DataContractSerializer.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    [Serializable]
    [DataContract]
    public class PageWidgetMap : ICloneable
    {
        [DataMember]
        public string PageId { get; set; }

        [DataMember]
        public string PagePersona { get; set; }
        [DataMember]
        public PageObject Page { get; set; }

        [DataMember]
        public bool PersonaHasAccess { get; set; }

        #region ICloneable Members

        /// <summary>
        /// Only the name "pageid", in any letter case, is recognised; every other name is ignored.
        /// </summary>
        public void SetProperty(string propertyName, string propertyValue)
        {
            if (propertyName.Equals("pageid", StringComparison.CurrentCultureIgnoreCase))
            {
                this.PageId = propertyValue;
            }
        }
        /// <summary>
        /// Serializes every DataMember into memory and reads it back, so the result is a new
        /// PageWidgetMap with its own Page object. PageObject must be data-contract serializable,
        /// or WriteObject throws.
        /// </summary>
        public object Clone()
        {
            using (MemoryStream memoryStream = new MemoryStream())
            {
                DataContractSerializer serializer = new DataContractSerializer(typeof(PageWidgetMap));
                serializer.WriteObject(memoryStream, this);
                // Rewinds the stream so that ReadObject starts at the written data instead of at
                // its end.
                memoryStream.Position = 0;

                return serializer.ReadObject(memoryStream);
            }
        }

        #endregion
    }
}
