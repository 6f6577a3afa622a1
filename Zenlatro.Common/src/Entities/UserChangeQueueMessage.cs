/*
 * Queue message describing one change to a user on a site: ChangeType holds one of the two-letter
 * codes below, ChangeAction may be DELETE, and the message can carry the previous value, a user
 * snapshot and activity subscriptions.
 */
using System;
using System.Collections.Generic;

using Zenlatro.Common.Entities.ActivityStreams;

namespace Zenlatro.Common.Entities
{
    public class UserChangeQueueMessage : BaseQueueMessage
    {
        public const String ChangeTypeLanguageId = "LI";
        public const String ChangeTypeUserGroup = "UG";
        public const String ChangeTypeUserPersona = "UP";

        public const String ChangeActionDelete = "DELETE";

        public const String AzureQueueName = "user-changes";

        public String SiteId { get; set; }
        public String UserId { get; set; }

        // LanguageChange, GroupChange, PersonaChange...
        public String ChangeType { get; set; }

        // Delete, Change is handled here...
        public String ChangeAction { get; set; }

        //LanguageId changes...
        public String LanguageId { get; set; }

        public String PreviousValue { get; set; }

        public User User { get; set; }

        public List<ActivitySubscription> ActivitySubscriptions { get; set; }

        public override String ToString()
        {
            // TenantId comes from the base message; the action and the carried values are left out
            // of this text.
            return "TenantId:" + TenantId + ", SiteId:" + SiteId + ", UserId:" + UserId + ", ChangeType:" + ChangeType;
        }
    }
}
