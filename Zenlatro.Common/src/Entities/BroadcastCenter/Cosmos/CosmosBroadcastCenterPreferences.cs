using System.Collections.Generic;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities.BroadcastCenter.Cosmos
{
    /// <summary>
    /// There is one preferences document per site, because the id is fixed and the partition comes
    /// from SiteId.
    /// </summary>
    public class CosmosBroadcastCenterPreferences : ICosmosEntity
    {
        public const string Entity_Type = "BCP-";
        /// <summary>
        /// With a constant id, every write for a site lands on the same document.
        /// </summary>
        public const string Id = "1";

        public Dictionary<string, string> Preferences { get; set; }
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        /// <summary>
        /// Partition Key is a combination of SiteId and EntityType
        /// </summary>     
        public string PartitionKey { get { return CosmosBroadcastCenterPreferences.BuildPartitionKey(this.SiteId); } }

        /// <summary>
        /// Type of the Entity
        /// </summary>     
        public string EntityType { get { return CosmosBroadcastCenterPreferences.Entity_Type; } }

        /// <summary>
        /// Id is always 1.
        /// </summary>     
        public string id { get { return Id; } }

        /// <summary>
        /// Time to live in seconds.
        /// Set to -1 for no Timeout
        /// </summary>
        public long ttl { get { return -1; } }

        /// <summary>
        /// Only the tenant and site are checked, so a null or empty Preferences dictionary passes.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var response = new ValidationResponse();
            response.CheckRequired(prefix + "TenantId", TenantId, false);
            response.CheckRequired(prefix + "SiteId", SiteId, false); ;
            return response;
        }

        /// <summary>
        /// For example, site "abc" gives "BCP-abc", and the "BCP-" prefix separates preferences
        /// from metrics and filters of the same site.
        /// </summary>
        public static string BuildPartitionKey(string siteId)
        {
            return CosmosBroadcastCenterPreferences.Entity_Type + siteId;
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
        }
    }
}
