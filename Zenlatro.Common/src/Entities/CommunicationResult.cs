/*
 * Cosmos-stored record of the outcome of one communication, keyed by a GUID and partitioned by
 * site. Its partition key, entity type and time-to-live are computed rather than stored settings.
 * Validate requires only TenantId and SiteId.
 */
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;
using System;
using Zenlatro.Common.Entities.Rest;

namespace Zenlatro.Common.Entities
{
    public class CommunicationResult : ICosmosEntity, IValidatable
    {
        public const string Entity_Type = "COM-";
        /// <summary>
        /// Cosmos ttl is in seconds, so 604800 keeps each record for seven days.
        /// </summary>
        private const long DefaultTtl = 604800;

        [JsonProperty]
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public CommunicationQueueMessage Message { get; set; }
        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string ReferenceId { get; set; }
        public uint MessageCount { get; set; }
        public CommunicationType Type { get; set; }
        public CommunicationStatus Status { get; set; }
        public string ReceiptResponse { get; set; }
        public string SentResponse { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// Uses local server time, not UTC.
        /// </summary>
        public DateTime CreatedOn { get; set; } = DateTime.Now;

        public string PartitionKey => BuildPartitionKey(SiteId);

        public string EntityType => Entity_Type;
        /// <summary>
        /// Lower-case alias of Id for the Cosmos document id.
        /// </summary>
        public string id => Id;

        public long ttl => DefaultTtl;

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse vr = new ValidationResponse();

            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);

            return vr;
        }

        /// <summary>
        /// Prefixes the site with the entity type, e.g. "site1" becomes "COM-site1".
        /// </summary>
        public static string BuildPartitionKey(string siteId) => Entity_Type + siteId;
    }
}
