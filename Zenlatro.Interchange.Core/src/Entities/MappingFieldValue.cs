using System;

namespace Zenlatro.Interchange.Core.Entities
{
    //
	//	Entity
	//
    [System.Serializable()]
    public class MappingFieldUrlValue
    {
        /// <summary>
        ///Description of the URL.
        /// </summary>
        public String Description { get; set; }
        /// <summary>
        /// The URL and if Type is link the fully qualified URL
        /// </summary>
        public String Url { get; set; }
        /// <summary>Image size in pixels, as text.</summary>
        public String Width { get; set; }
        public String Height { get; set; }
        /// <summary>The uploaded image itself (its file name or URL), and the field the image belongs to.</summary>
        public Object Value { get; set; }
        public String FieldName { get; set; }
    }

    //
	//	Entity
	//
    [Serializable()]
    public class MappingFieldUserValue
    {
        /// <summary>
        /// SharePoint user lookup id
        /// </summary>
        public string LookupId { get; set; }
        /// <summary>
        /// SharePoint user lookup value ie. Domain\Username if domain user or MemberShip Name if Provider User
        /// </summary>
        public string LookupValue { get; set; }
    }
}
