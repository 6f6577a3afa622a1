/*
 * Stores a site alert keyed by site instead of tenant: the partition key is built from SiteId. The
 * record's ttl is computed from ExpirationDate when the copy constructor runs. Equality and
 * hashing both use the derived id, so two instances with the same alert Id match whatever their
 * other fields hold.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using System;

namespace Zenlatro.Common.Entities.SiteAlert.Cosmos
{
    public class CosmosSiteAlert : SiteAlert, ICosmosEntity
    {
        /// <summary>
        /// -1 is both the default and the fallback when the lifetime cannot be computed; the
        /// parameterless constructor leaves it at -1.
        /// </summary>
        public long ttl { get; set; } = -1;

        public CosmosSiteAlert() : base()
        {
        }

        public CosmosSiteAlert(string tenantId, string siteId, SiteAlert alert) : base(alert)
        {
            TenantId = tenantId;
            SiteId = siteId;
            SetTtl();
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public string PartitionKey { get => BuildPartitionKey(SiteId); }

        public string EntityType { get => Entity_Type; }

        /// <summary>
        /// A null Id yields "?", so id is never null, and two alerts without an Id compare equal.
        /// </summary>
        public string id { get => (Id ?? "?"); }

        public const string Entity_Type = "SA-";

        /// <summary>
        /// ttl is a stored value, not computed on read, so this must be called again after
        /// ExpirationDate changes.
        /// </summary>
        public void SetTtl()
        {
            ttl = -1;
            try
            {
                // Takes the seconds left until ExpirationDate, with a minimum of 1. An expiry two
                // days ahead gives 172800; an expiry already past gives 1. If the conversion
                // overflows, the empty catch leaves ttl at -1.
                ttl = Math.Max(1, Convert.ToInt64(ExpirationDate.Subtract(DateTime.UtcNow).TotalSeconds));
            }catch { }
        }

        /// <summary>
        /// Hides the inherited method: it runs all SiteAlert checks and repairs first, then adds
        /// the two key checks.
        /// </summary>
        public new ValidationResponse Validate(string prefix="")
        {
            var response = base.Validate(prefix);
            response.CheckRequired(prefix + nameof(TenantId), TenantId);
            response.CheckRequired(prefix + nameof(SiteId), SiteId);

            return response;
        }

        public static string BuildPartitionKey(string siteId)
        {
            return Entity_Type + siteId;
        }

        public override string ToString() => "Customer:" + TenantId + "/" + SiteId + ", EntityType:" + EntityType + ", id:" + id;

        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }
            return Equals((CosmosSiteAlert)obj);
        }

        public bool Equals(CosmosSiteAlert ck)
        {
            return ck != null && Validator.Nvl(id, "x").Equals(Validator.Nvl(ck.id, "y"));
        }

        public override int GetHashCode()
        {
            return id == null ? 0 : id.GetHashCode();
        }
    }
}
