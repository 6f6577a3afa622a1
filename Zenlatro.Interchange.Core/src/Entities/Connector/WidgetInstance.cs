/*
 * Holds one placed widget on a site, with its identity, display text, settings, language and
 * layout position, all as strings except the IsModified flag. Every property is a data member, and
 * the Serializable mark also allows runtime serialization. SetProperty fills the record from name
 * and value pairs, matching each property's lowercased name regardless of case, and Clone gives a
 * copy that can be changed without touching the source. WidgetInstancesItem is a lighter shape
 * with nine of the fields and no serialization attributes.
 */
using System;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    [Serializable]
    [DataContract]
    public class WidgetInstance : ICloneable
    {
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string Title { get; set; }
        [DataMember]
        public string SiteId { get; set; }
        [DataMember]
        public string WidgetName { get; set; }
        [DataMember]
        public string WidgetClass { get; set; }
        [DataMember]
        public string WidgetInstanceId { get; set; }
        [DataMember]
        public string WidgetProperties { get; set; }
        [DataMember]
        public string WidgetOptions { get; set; }
        [DataMember]
        public string WidgetPriority { get; set; }
        [DataMember]
        public string WidgetIcon { get; set; }
        [DataMember]
        public string WidgetDescription { get; set; }
        [DataMember]
        public bool IsModified { get; set; }

        /// <summary>
        /// Ak identifier and language fields; like the others here they are plain strings that this
        /// class never validates.
        /// </summary>
        [DataMember]
        public string AkId { get; set; }

        [DataMember]
        public string AkLanguageId { get; set; }
        [DataMember]
        public string AkLanguageCode { get; set; }
        [DataMember]
        public string LayoutId { get; set; }
        [DataMember]
        public string ContainerId { get; set; }
        [DataMember]
        public string ZoneId { get; set; }

        /// <summary>
        /// Grid and DisplayOrder are kept as text and never parsed here, so a string comparison
        /// would put "10" before "9".
        /// </summary>
        [DataMember]
        public string Grid { get; set; }
        [DataMember]
        public string DisplayOrder { get; set; }

        [DataMember]
        public string Persona { get; set; }

        /// <summary>
        /// MemberwiseClone copies every field as is; since all fields are strings or a bool and
        /// strings cannot change in place, setting a property on the copy leaves the original
        /// untouched.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Maps a property name to its setter. Each check is a separate if, so all 21 names are
        /// tested on every call though at most one can match; an unknown name changes nothing and
        /// raises no error. A null propertyName throws NullReferenceException at the first Equals.
        /// Matching uses the current culture's case rules, so "ID", "Id" and "id" normally all set
        /// ID.
        /// </summary>
        public void SetProperty(string propertyName, string propertyValue)
        {
            if (propertyName.Equals("id", StringComparison.CurrentCultureIgnoreCase))
            {
                this.ID = propertyValue;
            }

            if (propertyName.Equals("title", StringComparison.CurrentCultureIgnoreCase))
            {
                this.Title = propertyValue;
            }

            if (propertyName.Equals("siteid", StringComparison.CurrentCultureIgnoreCase))
            {
                this.SiteId = propertyValue;
            }

            if (propertyName.Equals("widgetname", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetName = propertyValue;
            }

            if (propertyName.Equals("widgetclass", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetClass = propertyValue;
            }

            if (propertyName.Equals("widgetinstanceid", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetInstanceId = propertyValue;
            }

            if (propertyName.Equals("widgetproperties", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetProperties = propertyValue;
            }

            if (propertyName.Equals("widgetoptions", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetOptions = propertyValue;
            }

            if (propertyName.Equals("widgetpriority", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetPriority = propertyValue;
            }

            // Convert.ToBoolean accepts "true" or "false" in any case and returns false for null;
            // other text such as "1" or "yes" throws FormatException and IsModified keeps its
            // previous value.
            if (propertyName.Equals("ismodified", StringComparison.CurrentCultureIgnoreCase))
            {
                this.IsModified = Convert.ToBoolean(propertyValue);
            }

            if (propertyName.Equals("widgeticon", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetIcon = propertyValue;
            }

            if (propertyName.Equals("widgetdescription", StringComparison.CurrentCultureIgnoreCase))
            {
                this.WidgetDescription = propertyValue;
            }

            if (propertyName.Equals("akid", StringComparison.CurrentCultureIgnoreCase))
            {
                AkId = propertyValue;
            }

            if (propertyName.Equals("aklanguageid", StringComparison.CurrentCultureIgnoreCase))
            {
                AkLanguageId = propertyValue;
            }

            if (propertyName.Equals("aklanguagecode", StringComparison.CurrentCultureIgnoreCase))
            {
                AkLanguageCode = propertyValue;
            }

            if (propertyName.Equals("layoutid", StringComparison.CurrentCultureIgnoreCase))
            {
                LayoutId = propertyValue;
            }

            if (propertyName.Equals("containerid", StringComparison.CurrentCultureIgnoreCase))
            {
                ContainerId = propertyValue;
            }

            if (propertyName.Equals("zoneid", StringComparison.CurrentCultureIgnoreCase))
            {
                ZoneId = propertyValue;
            }

            if (propertyName.Equals("grid", StringComparison.CurrentCultureIgnoreCase))
            {
                Grid = propertyValue;
            }

            if (propertyName.Equals("displayorder", StringComparison.CurrentCultureIgnoreCase))
            {
                DisplayOrder = propertyValue;
            }
            if (propertyName.Equals("persona", StringComparison.CurrentCultureIgnoreCase))
            {
                Persona = propertyValue;
            }
        }

    }

    /// <summary>
    /// Reduced widget instance shape with nine string fields and no ID, class or layout fields,
    /// contract attributes, Clone or SetProperty.
    /// </summary>
    public class WidgetInstancesItem
    {
        public string Title { get; set; }

        public string SiteId { get; set; }

        public string WidgetName { get; set; }

        public string WidgetInstanceId { get; set; }

        public string WidgetProperties { get; set; }

        public string WidgetOptions { get; set; }

        public string WidgetDescription { get; set; }

        public string WidgetIcon { get; set; }

        public string WidgetPriority { get; set; }
    }
}
