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
