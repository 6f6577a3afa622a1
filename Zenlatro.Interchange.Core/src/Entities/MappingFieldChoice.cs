using System;

namespace Zenlatro.Interchange.Core.Entities
{
    //
	//	Entity
	//
    [Serializable()]
    public class MappingFieldChoice
    {
        /// <summary>
        /// An set of list values for a choice column
        /// </summary>
        public String[] Choices { get; set; }

        /// <summary>
        /// Default value for a column
        /// </summary>
        public String DefaultValue { get; set; }
    }
}
