/*
 * Stores an EmailNewsletter in Cosmos DB, partitioned per site with the "EN-" prefix. Validate
 * runs the newsletter checks, requires TenantId and SiteId, and then recomputes ttl. Completed
 * newsletters with an expiration date get removed by Cosmos once that date passes, while all
 * others keep -1 and never expire.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Zenlatro.Common.Enums.EmailNewsletter;
using System;

namespace Zenlatro.Common.Entities.EmailNewsletter.Cosmos
{
    public class CosmosEmailNewsletter : EmailNewsletter, ICosmosEntity, IAzureResource, IValidatable
    {
        public const string Entity_Type = "EN-";
        #region Cosmos Properties
        /// <summary>
        /// Settable here because Validate derives it from Status and ExpirationDate.
        /// </summary>
        public long ttl { get; set; } = -1;
        #endregion
        #region Constructors
        public CosmosEmailNewsletter() : base()
        {
        }
        public CosmosEmailNewsletter(string tenantId, string siteId, EmailNewsletter en) : base(en)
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
        /// Id mirrors FlowInstanceId, so a newsletter without one gets "?" as its Cosmos id.
        /// </summary>
        public string id => Id ?? "?";
        #endregion
        #region Methods
        /// <summary>
        /// Hides the base Validate; base.Validate may first default ExpirationDate, and the ttl
        /// below uses that result.
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            var response = base.Validate(prefix);

            response.CheckRequired(prefix + nameof(TenantId), TenantId, false);
            response.CheckRequired(prefix + nameof(SiteId), SiteId, false);

            // Reset first, so a newsletter that is no longer Completed drops any earlier expiry.
            ttl = -1;
            if (Status == NewsletterStatus.Completed && ExpirationDate.HasValue)
            {
                // An already-passed expiry gets ttl 1, so Cosmos removes the item about one second
                // after the write.
                if (ExpirationDate.Value <= DateTime.UtcNow)
                {
                    ttl = 1;
                }
                else
                {
                    // Remaining seconds become the ttl; an expiry two hours ahead gives 7200. If
                    // the conversion throws, ttl stays -1.
                    try
                    {
                        ttl = Convert.ToInt64((ExpirationDate.Value - DateTime.UtcNow).TotalSeconds);
                    }
                    catch
                    {
                    }
                }
            }

            return response;
        }
        public override string ToString()
        {
            return $"Customer:{TenantId}/{SiteId}, EntityType:{EntityType}, id:{id}";
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }
        #endregion
    }
}
