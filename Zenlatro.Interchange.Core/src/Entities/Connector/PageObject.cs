/*
 * Holds one page record marked for both data-contract and binary serialization, together with its
 * list of PageVersion entries. The constructor seeds defaults. SetProperty maps name/value string
 * pairs onto the typed properties and falls back to storing other names as keys in the
 * PageTypeData JSON object. PageTypeData therefore doubles as an open-ended property bag, kept as
 * one serialized string so it travels as a single data member.
 */
using static Zenlatro.Logging.TraceEvents;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    [Serializable]
    [DataContract]
    public class PageObject
    {
        /// <summary>
        /// PageTypeData starts as the empty JSON object "{}" so the first name that falls through
        /// in SetProperty can be merged into it. Versions starts as an empty list rather than null.
        /// </summary>
        public PageObject()
        {
            PageType = "legacy";
            PageTypeListName = "PageObjects_AK";
            PagePermissions = "All";
            IsPagePermissionUnique = false;
            PageTypeData = "{}";
            Versions = new List<PageVersion>();
        }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string PageId { get; set; }

        [DataMember]
        public string PageTitle { get; set; }

        [DataMember]
        public string PageUrl { get; set; }

        [DataMember]
        public string PageProperties { get; set; }

        [DataMember]
        public string PageType { get; set; }


        [DataMember]
        public string PageTypeListName { get; set; }

        [DataMember]
        public string PageTypeColumns { get; set; }

        [DataMember]
        public string PageTypeDefinition { get; set; }

        [DataMember]
        public bool IsPagePermissionUnique { get; set; }

        [DataMember]
        public string PagePermissions { get; set; }

        [DataMember]
        public string PageTypeData { get; set; }

        [DataMember]
        public string ModifiedByUser { get; set; }

        [DataMember]
        public DateTime ModifiedDate { get; set; }

        [DataMember]
        public string PagePosition { get; set; }

        [DataMember]
        public int PageIndex { get; set; }

        [DataMember]
        public bool IsProcessFinish { get; set; }

        [DataMember]
        public string SiteId { get; set; }

        [DataMember]
        public string PagePriorityGroups { get; set; }

        /// <summary>
        /// SetProperty never touches this list; callers fill it directly.
        /// </summary>
        [DataMember]
        public List<PageVersion> Versions { get; set; }

        /// <summary>
        /// propertyName is compared case-insensitively under the current culture, so "PageTitle"
        /// and "pagetitle" both set PageTitle. A null propertyName throws at the first Equals call.
        /// An empty one matches no branch, fails the final non-empty check, and changes nothing.
        /// </summary>
        public void SetProperty(string propertyName, string propertyValue)
        {
            if (propertyName.Equals("id", StringComparison.CurrentCultureIgnoreCase))
            {
                Id = propertyValue;
            }
            if (propertyName.Equals("pageid", StringComparison.CurrentCultureIgnoreCase))
            {
                PageId = propertyValue;
            }
            else if (propertyName.Equals("pagetitle", StringComparison.CurrentCultureIgnoreCase))
            {
                PageTitle = propertyValue;
            }
            else if (propertyName.Equals("pageurl", StringComparison.CurrentCultureIgnoreCase))
            {
                PageUrl = propertyValue;
            }
            else if (propertyName.Equals("pageproperties", StringComparison.CurrentCultureIgnoreCase))
            {
                PageProperties = propertyValue;
            }
            else if (propertyName.Equals("pagetypelistname", StringComparison.CurrentCultureIgnoreCase))
            {
                PageTypeListName = propertyValue;
            }
            else if (propertyName.Equals("pagetype", StringComparison.CurrentCultureIgnoreCase))
            {
                PageType = propertyValue;
            }
            else if (propertyName.Equals("ispagepermissionunique", StringComparison.CurrentCultureIgnoreCase))
            {
                // Boolean.Parse accepts only "true" or "false" in any case, with surrounding
                // whitespace allowed. Any other text, or null, throws.
                IsPagePermissionUnique = Boolean.Parse(propertyValue);
            }
            else if (propertyName.Equals("pagepermissions", StringComparison.CurrentCultureIgnoreCase))
            {
                PagePermissions = propertyValue;
            }
            else if (propertyName.Equals("modifiedbyuser", StringComparison.CurrentCultureIgnoreCase))
            {
                ModifiedByUser = propertyValue;
            }
            else if (propertyName.Equals("modifieddate", StringComparison.CurrentCultureIgnoreCase))
            {
                // Parsed with the current culture's date formats, so the same text can give a
                // different date, or throw, on machines with different culture settings.
                ModifiedDate = DateTime.Parse(propertyValue);
            }
            else if (propertyName.Equals("siteid", StringComparison.CurrentCultureIgnoreCase))
            {
                SiteId = propertyValue;
            }
            else if (propertyName.Equals("pageprioritygroups", StringComparison.CurrentCultureIgnoreCase))
            {
                PagePriorityGroups = propertyValue;
            }
            else if (!string.IsNullOrEmpty(propertyName))
            {
                // This is a read-modify-write on the JSON string: PageTypeData is parsed into a
                // flat string dictionary, updated and serialized back, so every call re-parses the
                // whole object.
                Dictionary<string, string> jsonObj = JsonConvert.DeserializeObject<Dictionary<string, string>>(PageTypeData);
                // Keys here are compared case-sensitively, unlike the branch names above. Setting
                // "Color" to "red" and then "color" to "blue" leaves two keys:
                // {"Color":"red","color":"blue"}.
                if (!jsonObj.ContainsKey(propertyName))
                {
                    jsonObj.Add(propertyName, propertyValue);
                }
                else
                {
                    jsonObj[propertyName] = propertyValue;
                }
                PageTypeData = JsonConvert.SerializeObject(jsonObj);
                // Logs the name, the value and the full resulting JSON at debug level.
                Log.Debug("PageObject.SetProperty => " + propertyName + " => " + propertyValue + " => " + PageTypeData);
            }
        }
    }
}
