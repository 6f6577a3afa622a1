/*
 * Holds widget metadata in two forms. Widget is a plain class that also carries views and shipped
 * and modified flags. WidgetDefinition is a serializable data contract with a SetProperty method
 * that fills its fields from name/value strings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    public class Widget
    {
        public string ID { get; set; }
        public string Title { get; set; }
        public string WidgetName { get; set; }
        public string WidgetClass { get; set; }
        public string WidgetIcon { get; set; }
        public string WidgetDescription { get; set; }
        public string WidgetProperties { get; set; }

        public List<WidgetViewsItem> WidgetViews { get; set; }
        public bool IsSystemShipped { get; set; }
        public bool IsModified { get; set; }
        public string WidgetJS { get; set; }
        public string WidgetCSS { get; set; }
        public string WidgetVersion { get; set; }
        public string WidgetContentTypes { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WidgetDefinition
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string WidgetName { get; set; }

        [DataMember]
        public string WidgetClass { get; set; }

        [DataMember]
        public string WidgetJS { get; set; }

        [DataMember]
        public string WidgetCSS { get; set; }

        [DataMember]
        public string WidgetProperties { get; set; }

        [DataMember]
        public string WidgetIcon { get; set; }

        [DataMember]
        public string WidgetDescription { get; set; }

        [DataMember]
        public string WidgetVersion { get; set; }

        [DataMember]
        public string WidgetContentTypes { get; set; }

        /// <summary>
        /// Defaults to false; SetProperty sets it from text through Convert.ToBoolean.
        /// </summary>
        [DataMember]
        public bool IsAppManagerWidget { get; set; }

        /// <summary>
        /// Each name is checked by its own if rather than an else-if chain, so every call runs all
        /// ten case-insensitive comparisons; at most one can match, since the names differ. Names
        /// with no branch, such as widgeticon or widgetversion, leave the object unchanged. A null
        /// propertyName throws at the first Equals call.
        /// </summary>
        public void SetProperty(string propertyName, string propertyValue)
        {
            if (propertyName.Equals("id", StringComparison.CurrentCultureIgnoreCase))
            {
                ID = propertyValue;
            }
            if (propertyName.Equals("title", StringComparison.CurrentCultureIgnoreCase))
            {
                Title = propertyValue;
            }
            if (propertyName.Equals("widgetname", StringComparison.CurrentCultureIgnoreCase))
            {
                WidgetName = propertyValue;
            }
            if (propertyName.Equals("widgetclass", StringComparison.CurrentCultureIgnoreCase))
            {
                WidgetClass = propertyValue;
            }
            if (propertyName.Equals("widgetdescription", StringComparison.CurrentCultureIgnoreCase))
            {
                WidgetDescription = propertyValue;
            }
            if (propertyName.Equals("widgetproperties", StringComparison.CurrentCultureIgnoreCase))
            {
                WidgetProperties = propertyValue;
            }
            if (propertyName.Equals("widgetjs", StringComparison.CurrentCultureIgnoreCase))
            {
                WidgetJS = propertyValue;
            }
            if (propertyName.Equals("widgetcss", StringComparison.CurrentCultureIgnoreCase))
            {
                WidgetCSS = propertyValue;
            }
            if (propertyName.Equals("widgetcontenttypes", StringComparison.CurrentCultureIgnoreCase))
            {
                WidgetContentTypes = propertyValue;
            }
            if (propertyName.Equals("isappmanagerwidget", StringComparison.CurrentCultureIgnoreCase))
            {
                // Convert.ToBoolean maps null to false and accepts "true" or "false" in any case.
                // It throws FormatException for other text such as "yes".
                IsAppManagerWidget =   Convert.ToBoolean(propertyValue);
            }

        }




    }
}
