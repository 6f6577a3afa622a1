/*
 * Data-contract types for dashboard settings: one section holding an array of widgets, each with a
 * name, id, icon class, HTML content, display order and default-checked flag.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Common.Entities
{
    [Serializable]
    [DataContract]
    public class DashboardSettings
    {
        [DataMember]
        public String Section
        {
            get; set;
        }
        /// <summary>
        /// During data-contract deserialization, a member absent from the input keeps its default,
        /// so this array may be null.
        /// </summary>
        [DataMember]
        public DashboardWidget[] DashboardWidgets
        {
            get; set;
        }
    }

    [Serializable]
    [DataContract]
    public class DashboardWidget
    {
        [DataMember]
        public String Name
        {
            get; set;
        }
        [DataMember]
        public String Id
        {
            get; set;
        }
        [DataMember]
        public String IconClass
        {
            get; set;
        }
        ///<summary>
        /// Widget content to show
        ///</summary>
        [DataMember]
        public String Html
        {
            get; set;
        }
        /// <summary>
        /// Stored as given; nothing here sorts widgets by this value.
        /// </summary>
        [DataMember]
        public int DisplayOrder
        {
            get; set;
        }
        [DataMember]
        public bool DefaultChecked
        {
            get; set;
        }
    }
}
