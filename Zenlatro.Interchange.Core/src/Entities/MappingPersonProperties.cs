/*
 * Serializable person profile with a display name, a picture URL, and a string dictionary of
 * profile properties that starts null.
 */
using System.Collections.Generic;

namespace Zenlatro.Interchange.Core.Entities
{
    //
    //  Entity
    //
    [System.Serializable()]
    public class MappingPersonProperties
    {
        public string DisplayName { get; set; }
        public string PictureUrl { get; set; }
        public IDictionary<string, string> UserProfileProperties { get; set; }
    }
}
