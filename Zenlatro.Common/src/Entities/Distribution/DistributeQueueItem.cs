using System;
using System.Runtime.Serialization;
using Zenlatro.Common.Enums;

namespace Zenlatro.Common.Entities.Distribution
{
    /// <summary>
    /// Describes one item to copy from a source site to a target site.
    /// </summary>
    [Serializable]
    [DataContract]
    public class DistributeQueueItem
    {
        public DistributeQueueItem()
        {
            // Every new instance gets a fresh GUID, and a deserializer that skips this constructor
            // leaves the value from the data instead.
            UniqueId = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Unique Tenant Id for this indivisual Item ( Preferably a GUID)
        /// </summary>
        [DataMember]
        public string TenantId { get; set; }

        /// <summary>
        /// Unique Batch Id of which this item is part ( Preferably a GUID)
        /// </summary>
        [DataMember]
        public string BatchId { get; set; }

        /// <summary>
        /// A Unique id generated when movong an item across a server ( Preferably a GUID)
        /// </summary>
        [DataMember]
        public string UniqueId { get; set; }

        /// <summary>
        /// The Source Item Id ( ex a news Id)
        /// </summary>
        [DataMember]
        public string SourceId { get; set; }

        /// <summary>
        /// In a multisite enviroment, indicateds the source site, Url as the primary key
        /// </summary>
        [DataMember]
        public string SourceUrl { get; set; }

        /// <summary>
        /// The target Item Id ( ex a news Id)
        /// </summary>
        [DataMember]
        public string TargetId { get; set; }

        /// <summary>
        /// In a multisite enviroment, indicateds the target site, Url as the primary key
        /// </summary>
        [DataMember]
        public string TargetUrl { get; set; }

        /// <summary>
        /// The Target Entity Name
        /// </summary>
        [DataMember]
        public string EntityName { get; set; }

        /// <summary>
        /// The Target Item Id
        /// </summary>
        [DataMember]
        public string ItemId { get; set; }

        /// <summary>
        /// The distribution policy
        /// </summary>
        [DataMember]
        public ConflictPolicy ConflictPolicy { get; set; }

        /// <summary>
        /// User name of the user that performed the distribution
        /// </summary>
        [DataMember]
        public string CreatedBy { get; set; }

        /// <summary>
        /// Email address of the user that performed the distribution
        /// </summary>
        [DataMember]
        public string CreatedByEmail { get; set; }

        /// <summary>
        /// The subdomain of the App Manager the distribution operation will be taking place.
        /// </summary>
        [DataMember]
        public string ContentDistributionUrl { get; set; }

        /// <summary>
        /// Returns the host of the ContentDistributionUrl.
        /// If the url is empty or not valid, the method will return a string empty.
        /// </summary>
        /// <returns></returns>
        public string GetAppMgrDomain()
        {
            // Both null and empty give an empty host rather than an exception.
            if (string.IsNullOrEmpty(ContentDistributionUrl)) return string.Empty;

            // A malformed or relative URL makes the Uri constructor throw; the catch turns that
            // into an empty string, so callers need only test for empty.
            try
            {
                Uri appMgr = new Uri(ContentDistributionUrl);
                return appMgr.DnsSafeHost;
            }
            catch
            {
                return string.Empty;
            }
        }

    }
}
