/*
 * Wraps a site's accolade preference dictionary as a Cosmos entity keyed by tenant and site.
 * Documents are partitioned by site under the "AP-" prefix, and every instance carries the same
 * fixed id, so each site partition holds a single preferences document.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.Accolades.Cosmos
{
    public class CosmosAccoladePreferences : ICosmosEntity
    {
        public const string Entity_Type = "AP-";
        /// <summary>
        /// Because every instance returns this id, saving preferences again for the same site
        /// targets the same document.
        /// </summary>
        public const string Id = "1";

        public CosmosAccoladePreferences()
        {
        }

        public CosmosAccoladePreferences(AzureCustomerIdentifier customer, Dictionary<string, string> preferences)
        {
            TenantId = customer.TenantId;
            SiteId = customer.SiteId;
            Preferences = preferences;
        }

        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public string PartitionKey => BuildPartitionKey(SiteId);
        public string EntityType => Entity_Type;
        public string id => Id;
        public long ttl => -1; //No Expiration -1

        public Dictionary<string, string> Preferences { get; set; }

        /// <summary>
        /// Checks only tenant and site; a null or empty Preferences dictionary still passes.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var result = new ValidationResponse();
            result.CheckRequired($"{prefix}TenantId", TenantId);
            result.CheckRequired($"{prefix}SiteId", SiteId);
            return result;
        }

        /// <summary>
        /// For site "s1" this gives "AP-s1". Neither overload checks for null, and the customer
        /// overload reads SiteId directly.
        /// </summary>
        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        public static string BuildPartitionKey(AzureCustomerIdentifier customer)
        {
            return BuildPartitionKey(customer.SiteId);
        }

        public override string ToString()
        {
            return $"Customer:{TenantId}/{SiteId}, EntityType:{EntityType}, id:{id}";
        }
    }
}
