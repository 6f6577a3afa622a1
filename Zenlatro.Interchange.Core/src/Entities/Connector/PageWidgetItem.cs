/*
 * Holds one widget placement on a page as fifteen string data members that can go through
 * data-contract or runtime serialization. SetProperty fills the object from name/value pairs: each
 * name is matched case-insensitively against the lowercase form of a property name, and the value
 * is assigned to that property.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    [Serializable]
    [DataContract]
    public class PageWidgetItem
    {
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string PageId { get; set; }
        [DataMember]
        public string LayoutId { get; set; }
        [DataMember]
        public string ContainerId { get; set; }
        [DataMember]
        public string ZoneId { get; set; }
        [DataMember]
        public string WidgetName { get; set; }
        [DataMember]
        public string WidgetIcon { get; set; }
        [DataMember]
        public string WidgetDescription { get; set; }
        [DataMember]
        public string WidgetInstanceId { get; set; }
        [DataMember]
        public string VirtualWidgetInstanceId { get; set; }
        [DataMember]
        public string DisplayOrder { get; set; }
        [DataMember]
        public string Grid { get; set; }
        [DataMember]
        public string WidgetProperties { get; set; }

        [DataMember]
        public string WidgetOptions { get; set; }

        [DataMember]
        public string PageVersionId { get; set; }

        /// <summary>
        /// Names are compared with the current culture ignoring case, so "PageId", "PAGEID" and
        /// "pageid" all set PageId. Each of the fifteen members has a matching name. Unrecognised
        /// names are ignored without error, and a null propertyName throws because Equals is called
        /// on it.
        /// </summary>
        public void SetProperty(string propertyName, string propertyValue)
        {
            // Title is tested by a separate if rather than the else-if chain. After a title match
            // the chain below is still evaluated, but none of its names can match, so only Title
            // changes.
            if (propertyName.Equals("title", StringComparison.CurrentCultureIgnoreCase))
            {
                this.Title = propertyValue;
            }
            // From here on, only the first matching branch runs, and at most one property is
            // assigned.
            if (propertyName.Equals("pageid", StringComparison.CurrentCultureIgnoreCase))
            {
                this.PageId = propertyValue;
            }
            else if (propertyName.Equals("layoutid", StringComparison.CurrentCultureIgnoreCase))
            {
                this.LayoutId = propertyValue;
            }
            else if (propertyName.Equals("containerid", StringComparison.CurrentCultureIgnoreCase))
            {
                this.ContainerId = propertyValue;
            }
            else if (propertyName.Equals("zoneid", StringComparison.CurrentCultureIgnoreCase))
            {
                this.ZoneId = propertyValue;
            }
            else if (propertyName.Equals("displayorder", StringComparison.CurrentCultureIgnoreCase))
            {
                // DisplayOrder is kept as the given string; no numeric parsing or range check is
                // made here.
                this.DisplayOrder = propertyValue;
            }
            else if (propertyName.Equals("grid", StringComparison.CurrentCultureIgnoreCase))
            {
                this.Grid = propertyValue;
            }
            else if (propertyName.Equals("widgetproperties", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetProperties = propertyValue;
            }
            else if (propertyName.Equals("widgetname", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetName = propertyValue;
            }
            else if (propertyName.Equals("widgetdescription", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetDescription = propertyValue;
            }
            else if (propertyName.Equals("widgeticon", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetIcon = propertyValue;
            }
            else if (propertyName.Equals("widgetinstanceid", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetInstanceId = propertyValue;
            }
            else if (propertyName.Equals("virtualwidgetinstanceid", StringComparison.CurrentCultureIgnoreCase))
            {
                this.VirtualWidgetInstanceId = propertyValue;
            }
            else if (propertyName.Equals("widgetoptions", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetOptions = propertyValue;
            }
            else if (propertyName.Equals("pageversionid", StringComparison.CurrentCultureIgnoreCase))
            {
                this.PageVersionId = propertyValue;
            }
        }
    }
}
