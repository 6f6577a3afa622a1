/*
 * Stores a notification email template for one site. The constant id and a partition key built
 * from the site ID give each site one template record. Validate adds required tenant and site IDs
 * to the base template checks.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.Notifications.Cosmos
{
    public class CosmosNotificationEmailTemplate : NotificationEmailTemplate, ICosmosEntity
    {
        public const string Entity_Type = "NET-";
        /// <summary>
        /// Because the id is constant, a second template saved for the same site has the same id
        /// and partition key.
        /// </summary>
        public const string Id = "1";

        public CosmosNotificationEmailTemplate() { }

        public CosmosNotificationEmailTemplate(string tenantId, string siteId, NotificationEmailTemplate emailTemplate) : base(emailTemplate)
        {
            TenantId = tenantId;
            SiteId = siteId;
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public string PartitionKey => BuildPartitionKey(SiteId);

        public string EntityType => Entity_Type;

        public string id => Id;

        public long ttl => -1;

        public new ValidationResponse Validate(string prefix = "")
        {
            var vr = base.Validate(prefix);

            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            return vr;
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        public override string ToString()
        {
            return $"Customer:{TenantId}/{SiteId}, EntityType:{EntityType}, id:{id}";
        }
    }
}
