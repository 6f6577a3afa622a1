using Zenlatro.Common.Enums.CorporateMessaging;
using Zenlatro.Common.Entities.CorporateMessaging;
using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;

namespace Zenlatro.Common.Entities.CorporateMessaging.Cosmos
{
    /// <summary>
    /// A corporate message in the format needed to store it in CosmoDB
    /// </summary>
    public class CosmosCorporateMessage : CorporateMessage, ICosmosEntity
    {
        /// <summary>
        /// Also compared against BroadcastCenterItem.EntityType to label a row as a message.
        /// </summary>
        public const string Entity_Type = "CM-";

        /// <summary>
        /// Used by Cosmos to automatically remove records on its own.
        /// ttl in seconds; only completed messages get one (the time left until ExpirationDate)
        /// negative values: no expiration
        /// </summary>
        public long ttl { get; set; } = -1;


        public CosmosCorporateMessage()
        {
        }

        public CosmosCorporateMessage(string tenantId, string siteId, CorporateMessage msg) : base(msg)
        {
            TenantId = tenantId;
            SiteId = siteId;
            SetTtl();
        }

        /// ---------------------------------------------------------
        /// <see cref="ICosmosEntity"/>
        /// ---------------------------------------------------------

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        /// <summary>
        /// Every message of one site shares a partition, e.g. site "abc" gives "CM-abc".
        /// </summary>
        public string PartitionKey => BuildPartitionKey(SiteId);
        
        public string EntityType => Entity_Type;

        /// <summary>
        /// Falls back to "?" when Id is null, so this never returns null.
        /// </summary>
        public string id => this.Id ?? "?"; // unfortunately Cosmos must have the field named 'id'

        public void SetTtl()
        {
            // Reset first so a message moved out of Completed loses any ttl set earlier and is
            // kept again.
            this.ttl = -1;
            if (MessageStatus.Completed == this.Status)
            {
                // we cleanup any old completed documents: if it's safe to delete, why not
                this.ttl = 600;
                try
                {
                    // Seconds left until ExpirationDate, floored at 1 so an already expired
                    // message gets a positive ttl; e.g. expiring in 90 minutes gives 5400. A null
                    // ExpirationDate throws and the 600 default stays.
                    ttl = Math.Max(1, Convert.ToInt64((this.ExpirationDate.Value - DateTime.UtcNow).TotalSeconds));
                }
                catch
                {
                    // ignore, default value is set
                }
            }
        }

        /// <summary>
        /// Hides rather than overrides the base method, so the ttl is refreshed only when called
        /// through a CosmosCorporateMessage reference.
        /// </summary>
        public new void SetStatus(MessageStatus status)
        {
            base.SetStatus(status);
            this.SetTtl();
        }

        /// ---------------------------------------------------------

        public ValidationResponse Validate(string prefix = "")
        {
            var result = base.Validate(prefix);

            // CosmosEntity
            result.CheckRequired($"{prefix}{nameof(TenantId)}", this.TenantId);
            result.CheckRequired($"{prefix}{nameof(SiteId)}", this.SiteId);

            return result;
        }

        public static string BuildPartitionKey(string siteId) => Entity_Type + siteId;

        public override string ToString()
        {
            return $"Customer:{this.TenantId}/{this.SiteId}, EntityType:{this.EntityType}, id:{this.id}";
        }

        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // Return true if the fields match
            return Equals((CosmosCorporateMessage)obj);
        }
        /// <summary>
        /// Identity is the id alone; the differing "x" and "y" fallbacks keep a null id on both
        /// sides from comparing equal.
        /// </summary>
        public bool Equals(CosmosCorporateMessage ck)
        {
            return (ck != null) // cannot equal null
                // we ignore all else
                && Validator.Nvl(this.id, "x").Equals(Validator.Nvl(ck.id, "y"))
            ;
        }
        public override int GetHashCode()
        {
            // Matches Equals by hashing only id.
            return id == null ? 0 : id.GetHashCode();
        }
    }
}
