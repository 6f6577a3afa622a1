/*
 * Holds one serializable text of people properties, defaulting to empty, which VectorPropertyList
 * scans for placeholders.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities.PeopleSync
{
    public class VectorProperties
    {
        [DataMember]
        [DisplayName("People Properties for Vector")]
        public string PeopleProperties { get; set; } = string.Empty;
    }
}
