/*
 * Wraps three message template types as Cosmos DB documents, adding TenantId and SiteId to a
 * template copied in through each base constructor. Each wrapper partitions by its own prefix plus
 * SiteId ("MTT-" for Teams, "MET-" and "CMET-" for the two email kinds), so different kinds of
 * template for the same site land in separate partitions. The document id is the template's own
 * Id, a ttl of -1 keeps documents from expiring, and Validate adds tenant and site checks after
 * the base template checks.
 */
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.CorporateMessaging.Cosmos
{
    public class CosmosCorporateMessageTeamsTemplate : CorporateMessageTeamsTemplate, ICosmosEntity, IValidatable
    {
        public CosmosCorporateMessageTeamsTemplate()
        {
        }
        /// <summary>
        /// Builds the stored form of a template for the given tenant and site.
        /// </summary>
        public CosmosCorporateMessageTeamsTemplate(string tenantId, string siteId, CorporateMessageTeamsTemplate template) : base(template)
        {
            TenantId = tenantId;
            SiteId = siteId;
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        public const string Entity_Type = "MTT-";
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        /// <summary>
        /// Computed from SiteId on each read, so a null SiteId gives just the prefix, a case
        /// Validate reports as a missing SiteId.
        /// </summary>
        public string PartitionKey => BuildPartitionKey(SiteId);

        public string EntityType => Entity_Type;

        /// <summary>
        /// Exposes the template's own Id under the lowercase name that Cosmos DB uses as the
        /// document id.
        /// </summary>
        public string id => Id;
        public long ttl => -1;

        /// <summary>
        /// Base template errors come first, followed by TenantId and SiteId; keys are built by
        /// plain concatenation with prefix.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = base.Validate(prefix);
            response.CheckRequired(prefix + "TenantId", TenantId);
            response.CheckRequired(prefix + "SiteId", SiteId);
            return response;
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
        }
    }

    public class CosmosCorporateMessageEmailTemplate : CorporateMessageEmailTemplate, ICosmosEntity, IValidatable
    {
        public CosmosCorporateMessageEmailTemplate()
        {
        }
        public CosmosCorporateMessageEmailTemplate(string tenantId, string siteId, CorporateMessageEmailTemplate emailTemplate) : base (emailTemplate)
        {
            TenantId = tenantId;
            SiteId = siteId;
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        public const string Entity_Type = "MET-";
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public string PartitionKey => BuildPartitionKey(SiteId);

        public string EntityType => Entity_Type;

        public string id => Id;
        public long ttl => -1;

        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = base.Validate(prefix);
            response.CheckRequired(prefix + "TenantId", TenantId);
            response.CheckRequired(prefix + "SiteId", SiteId);
            return response;
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
        }
    }

    public class CosmosMessageEmailTemplate : MessageEmailTemplate, ICosmosEntity, IValidatable
    {
        public CosmosMessageEmailTemplate()
        {
        }
        public CosmosMessageEmailTemplate(string tenantId, string siteId, MessageEmailTemplate emailTemplate) : base(emailTemplate)
        {
            TenantId = tenantId;
            SiteId = siteId;
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        /// <summary>
        /// Starts with C where the other email wrapper's "MET-" starts with M, so the two email
        /// template kinds never share a partition key.
        /// </summary>
        public const string Entity_Type = "CMET-";
        public string TenantId { get; set; }
        public string SiteId { get; set; }

        public string PartitionKey => BuildPartitionKey(SiteId);

        public string EntityType => Entity_Type;

        public string id => Id;
        public long ttl => -1;
        
        public ValidationResponse Validate(string prefix = "")
        {
            ValidationResponse response = base.Validate(prefix);
            response.CheckRequired(prefix + "TenantId", TenantId);
            response.CheckRequired(prefix + "SiteId", SiteId);
            return response;
        }

        public override string ToString()
        {
            return "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;
        }
    }
}
