/*
 * Models one user's subscription to an event subscription, stored as a Cosmos DB entity in a
 * partition per site. Validate must run before saving: it derives Id from the user and event
 * subscription ids, lowercases the user's email and principal name, takes LanguageId from the user
 * when none is set, and moves in-progress statuses on to their settled value. Update applies a
 * client's changes only when its Version matches the stored one, and it copies only the language
 * and contact details.
 */
using System;
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.ActivityStreams;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using Newtonsoft.Json;

namespace Zenlatro.Common.Entities.ActivityStreams
{

    public class ActivitySubscription : IdName, IValidatable, IAzureResource, ICosmosEntity
    {
        /// <summary>
        /// Returned as EntityType so stored documents of this kind can be told apart from other
        /// kinds.
        /// </summary>
        public static readonly string Entity_Type = "AS";

        [JsonConstructor]
        public ActivitySubscription()
        {
        }

        public ActivitySubscription(string id, string name) : base(id, name) { }

        /// <summary>
        /// Update compares this against the incoming copy and rejects a mismatch as stale data.
        /// </summary>
        public ushort Version { get; set; } = 1;

        public SubscriptionStatus Status { get; set; }
        public string StatusName { get => ActivityUtils.SubscriptionStatusName(Status); }
        public Entities.UserBase User { get; set; }
        public EventSubscriptionBase EventSubscription { get; set; }
        public string LanguageId { get; set; }
        public DateTime LastModified { get; set; }

        /// <summary>
        /// Cosmos DB time to live in seconds; -1 means the document never expires.
        /// </summary>
        public long ttl { get; set; } = -1;

        public string QueueMessageId { get; set; }
        public DbStatus DbStatus { get; set; } // mark if the subscription still needs handling

        public string TenantId { get; set; }
        public string SiteId { get; set; }

        // ICosmosEntity
        public string EntityType { get => Entity_Type; }
        /// <summary>
        /// The key is just SiteId, so all subscriptions of one site share a partition.
        /// </summary>
        public string PartitionKey { get => BuildPartitionKey(SiteId); }
        public string id { get => Id; }

        public ValidationResponse Validate(string prefix = "")
        {
            // Concatenates the user id and the event subscription id, so "u1" and "es9" give
            // "u1es9" and the same pair always yields the same Id. This runs before base
            // validation so the derived Id is the one that gets checked.
            Id = this.User?.Id + this.EventSubscription?.Id;
            var vr = base.Validate(prefix);
            vr.CheckRequired(prefix + nameof(TenantId), TenantId);
            vr.CheckRequired(prefix + nameof(SiteId), SiteId);
            vr.CheckRequired(prefix + nameof(User), this.User);
            if (this.User != null)
            {
                vr.CheckRequired(prefix + nameof(this.User) + "." + nameof(this.User.Id), this.User.Id);
                // Lowercasing here means inputs that differ only in case are stored alike.
                this.User.EmailAddress = this.User.EmailAddress?.ToLower();
                this.User.UserPrincipalName = this.User.UserPrincipalName?.ToLower();
            }

            // A LanguageId that Nvl maps to "0" counts as unset; the user's language is taken, and
            // the check below fails if that is also unset.
            if (Validator.Nvl(LanguageId, "0") == "0")
            {
                // lets adopt the user prefer language if this is not otherwise set
                LanguageId = this.User?.LanguageId;
            }
            vr.CheckIsTrue(Validator.Nvl(LanguageId, "0") != "0", prefix + nameof(LanguageId), "user's language preference");
            vr.CheckRequired(prefix + nameof(EventSubscription), this.EventSubscription);
            if (this.EventSubscription != null)
            {
                vr.CheckRequired(prefix + nameof(this.EventSubscription) + "." + nameof(this.EventSubscription.Id), this.EventSubscription.Id);
            }
            // CheckRequired returns whether Status passed, so the transitions below run only for a
            // set status: Disabling is stored as Disabled and SyncingUsers as Deploying.
            if (vr.CheckRequired(prefix + nameof(Status), Status))
            {
                // handle in progress statuses
                if (Status == SubscriptionStatus.Disabling)
                {
                    Status = SubscriptionStatus.Disabled;
                }
                else if (Status == SubscriptionStatus.SyncingUsers)
                {
                    Status = SubscriptionStatus.Deploying;
                }
            }

            return vr;
        }

        public static string BuildPartitionKey(string siteId) { return siteId; }

        public void Update(ActivitySubscription newAs)
        {
            if (newAs.Version != Version)
            {
                throw new ApiException(ValidationResponse.StaleData("Activity Subscription", "You have stale data; refresh and try again"));
            }
            // Language comes from the incoming subscription, falling back to its user's language.
            LanguageId = newAs?.LanguageId ?? newAs.User.LanguageId;
            User.EmailAddress = newAs.User.EmailAddress?.ToLower();
            User.MobilePhoneNumber = newAs.User.MobilePhoneNumber;
        }

        public override string ToString()
        {
            return $"Customer:{TenantId}/{SiteId}, EntityType:{EntityType}, ActivitySubscriptionId:{id}, UserName:{User?.Name}";
        }

    }

}
