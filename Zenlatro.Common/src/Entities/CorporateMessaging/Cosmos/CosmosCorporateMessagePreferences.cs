/*
 * Stores a site's corporate messaging preferences as one Cosmos DB document per site. The document
 * id is fixed at "1", the partition key is "CMP-" plus SiteId, and a ttl of -1 keeps the document
 * from expiring.
 */
using System.Collections.Generic;
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.CorporateMessaging.Cosmos
{
    public class CosmosCorporateMessagePreferences : ICosmosEntity, IValidatable
    {
        public const string Entity_Type = "CMP-";
        public Dictionary<string, string> Preferences { get; set; }
        public const string Id = "1";
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        /// <summary>
        /// A null SiteId gives just "CMP-", a case Validate reports as a missing SiteId.
        /// </summary>
        public string PartitionKey => BuildPartitionKey(SiteId); 
        public string EntityType => Entity_Type;
        public string id => Id;
        public long ttl => -1;

        //validate the entity
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = new ValidationResponse();
            response.CheckRequired($"{prefix}TenantId", TenantId);
            response.CheckRequired($"{prefix}SiteId", SiteId);
            return response;
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
        }
    }
}
