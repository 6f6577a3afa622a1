/*
 * Stored record listing the site URLs enabled for one domain within a tenant. It is built either
 * from a queue message, whose InterchangeUrl host becomes the Domain, or from explicit values. The
 * tenant chooses the partition and the domain is the record id, so a tenant holds one record per
 * domain.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;
using System.Linq;

namespace Zenlatro.Common.Entities.Forms
{
    public class FormSettings : ICosmosEntity, IValidatable
    {
        public static readonly string Entity_Type = "FS-";

        public FormSettings() { }

        public FormSettings(FormEventQueueMessage qm, HashSet<string> siteUrls)
        {
            TenantId = qm.TenantId;

            // An empty or invalid InterchangeUrl leaves Domain empty, and the Domain check in
            // Validate then sees that empty value.
            Domain = qm.GetAppMgrDomain();
            MessageId = qm.MessageId;
            SiteUrls = siteUrls;
        }

        public FormSettings(string tenantId, string appMgrDomain, string messageId, HashSet<string> siteUrls)
        {
            TenantId = tenantId;
            Domain = appMgrDomain;
            MessageId = messageId;
            SiteUrls = siteUrls;
        }

        public string PartitionKey => BuildPartitionKey(TenantId);

        public string EntityType => Entity_Type;

        public string id => Domain;

        public long ttl => -1;

        public string TenantId { get; set; }

        public string Domain { get; set; }

        public string MessageId { get; set; }

        public HashSet<string> SiteUrls { get; set; }

        public bool ContainsSiteUrl(string siteUrl)
        {
            if (SiteUrls.IsNullOrEmpty())
            {
                return false;
            }
            // Matching ignores case, so a URL that differs only in letter case counts as present.
            // A null or empty set contains nothing.
            return SiteUrls.FirstOrDefault(s => s.Equals(siteUrl, System.StringComparison.OrdinalIgnoreCase)) != null;
        }

        public static string BuildPartitionKey(string tenantId)
        {
            return Entity_Type + tenantId;
        }

        /// <summary>
        /// Explicit implementation, so it can be reached only through an IValidatable reference.
        /// </summary>
        ValidationResponse IValidatable.Validate(string prefix)
        {
            var vr = new ValidationResponse();

            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(Domain), Domain);
            vr.CheckRequired(prefix + nameof(MessageId), MessageId);
            vr.CheckRequired(prefix + nameof(SiteUrls), SiteUrls);
            return vr;
        }
    }
}
