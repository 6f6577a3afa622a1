/*
 * Data contracts describing friendly URL setup for a list: the list's name and Guid id, plus its
 * columns, each named and identified by its own Guid.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities
{
    [Serializable]
    [DataContract]
    public class FriendlyUrls
    {
        [DataMember]
        public string ListName { get; set; }
        [DataMember]
        public Guid ListId { get; set; }

        /// <summary>
        /// Nothing here initializes the list, so a new instance holds null until it is assigned.
        /// </summary>
        [DataMember]
        public List<FriendlyUrlColumn> FriendlyUrlColumns { get; set; }
    }

    [Serializable]
    [DataContract]
    public class FriendlyUrlColumn
    {
        [DataMember]
        public string ColumnName { get; set; }
        [DataMember]
        public Guid ColumnId { get; set; }
    }
    
}
