/*
 * Defines serializable page-related records. PageVersion describes one version of a page, with its
 * widget list and an active flag, and offers SetProperty to fill its scalar fields from name/value
 * strings. PageUrls and PageCacheManager are plain data contracts carrying page identity, URL and
 * position data, with no behaviour of their own.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zenlatro.Interchange.Core.Entities.Connector
{
    [Serializable]
    [DataContract]
    public class PageVersion
    {
        [DataMember]
        public string  PageId { get; set; }

        [DataMember]
        public string PageVersionId { get; set; }

        [DataMember]
        public string PageVersionName { get; set; }

        [DataMember]
        public string PageVersionDescription { get; set; }

        [DataMember]
        public string PageVersionPriorityGroup { get; set; }

        /// <summary>
        /// SetProperty does not set this list, so it stays null until a caller assigns it.
        /// </summary>
        [DataMember]
        public List<PageWidgetItem> PageWidgets { get; set; }

        [DataMember]
        public bool IsActive { get; set; }

        /// <summary>
        /// Matches propertyName case-insensitively through an else-if chain. A name that matches no
        /// branch is ignored without error, unlike PageObject.SetProperty, which keeps unknown
        /// names in its JSON bag. A null name throws at the first Equals call.
        /// </summary>
        public void SetProperty(string propertyName, string propertyValue)
        {
            if (propertyName.Equals("pageid", StringComparison.CurrentCultureIgnoreCase))
            {
                PageId = propertyValue;
            }
            else if (propertyName.Equals("pageversionid", StringComparison.CurrentCultureIgnoreCase))
            {
                PageVersionId = propertyValue;
            }
            else if (propertyName.Equals("pageversiondescription", StringComparison.CurrentCultureIgnoreCase))
            {
                PageVersionDescription = propertyValue;
            }
            else if (propertyName.Equals("pageversionprioritygroup", StringComparison.CurrentCultureIgnoreCase))
            {
                PageVersionPriorityGroup = propertyValue;
            }
            else if (propertyName.Equals("isactive", StringComparison.CurrentCultureIgnoreCase))
            {
                // Convert.ToBoolean turns null into false and accepts "true" or "false" in any
                // case. It throws FormatException for other text such as "1".
                IsActive = Convert.ToBoolean(propertyValue);
            }
            else if (propertyName.Equals("pageversionname", StringComparison.CurrentCultureIgnoreCase))
            {
                PageVersionName = propertyValue;
            }
        }
    }

    [Serializable]
    [DataContract]
    public  class PageUrls
    {
        [DataMember]
        public string PageId { get; set; }

        [DataMember]
        public string PageType { get; set; }

        [DataMember]
        public string PageUrl { get; set; }

        [DataMember]
        public string ReferenceList { get; set; }

        [DataMember]
        public string PageTitle { get; set; }

        

    }


    /// <summary>
    /// Bundles page identity, its list name, site and root site URLs, position data and search
    /// fields into one serializable record.
    /// </summary>
    [Serializable]
    [DataContract]
    public class PageCacheManager
    {
        [DataMember]
        public string PageId { get; set; }

        [DataMember]
        public string PageType { get; set; }

        [DataMember]
        public string PageTypeListName { get; set; }

        [DataMember]
        public string SiteUrl { get; set; }

        [DataMember]
        public string PagePosition { get; set; }

        [DataMember]
        public int PageIndex { get; set; }

        [DataMember]
        public bool IsProcessFinish { get; set; }

        [DataMember]
        public bool IsSearch { get; set; }

        [DataMember]
        public string SearchPageTitle { get; set; }

        [DataMember]
        public string SearchPageUrl { get; set; }

        [DataMember]
        public string RootSiteUrl { get; set; }



    }
}
