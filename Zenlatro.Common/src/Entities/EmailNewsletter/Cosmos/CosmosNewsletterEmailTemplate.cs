/*
 * Stores a NewsletterEmailTemplate in Cosmos DB under a tenant and site. The partition key is
 * "ENET-" plus the site id, and ttl -1 keeps items from expiring. Validate runs the template
 * checks, which may assign a GUID Id, then requires TenantId and SiteId.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.EmailNewsletter.Cosmos
{
    public class CosmosNewsletterEmailTemplate : NewsletterEmailTemplate, ICosmosEntity, IAzureResource, IValidatable
    {
        public const string Entity_Type = "ENET-";

        #region Constructors
        public CosmosNewsletterEmailTemplate() : base()
        {
        }
        public CosmosNewsletterEmailTemplate(string tenantId, string siteId, NewsletterEmailTemplate emailTemplate) : base(emailTemplate)
        {
            TenantId = tenantId;
            SiteId = siteId;
        }
        #endregion
        #region Properties
        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string PartitionKey => BuildPartitionKey(SiteId);
        public string EntityType => Entity_Type;
        /// <summary>
        /// The base Id has no default, so id is null until set or until Validate assigns a GUID.
        /// </summary>
        public string id => Id;
        #endregion
        #region Cosmos Properties
        public long ttl => -1;
        #endregion

        #region Methods
        /// <summary>
        /// Hides the base Validate with new, so a call through a NewsletterEmailTemplate reference
        /// skips the tenant and site checks.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            var response = base.Validate(prefix);

            response.CheckRequired(prefix + nameof(TenantId), TenantId, false);
            response.CheckRequired(prefix + nameof(SiteId), SiteId, false);

            return response;
        }

        #endregion

        public override string ToString()
        {
            return $"Customer:{TenantId}/{SiteId}, EntityType:{EntityType}, id:{id}";
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

    }
}
