/*
 * Extends the push request with a set of target user email addresses and adds a bound on how many
 * may be given.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    public class PushUserStreamActivity : PushStreamActivity, IValidatable
    {
        /// <summary>
        /// This is the Azure Graph User.Mail property (AD mail property)
        /// </summary>
        public HashSet<string> UserEmailAddresses { get; set; } = new HashSet<string>();

        public PushUserStreamActivity() : base() { }

        /// <summary>
        /// Re-listing IValidatable on this class makes interface calls reach this method. A
        /// variable typed as PushStreamActivity still calls only the base Validate.
        /// </summary>
        public new ValidationResponse Validate(string prefix = "")
        {
            // Base checks run first, defaulting ttl and an empty LanguageId before the address
            // checks.
            ValidationResponse response = base.Validate(prefix);
            // The count limit is tested only when the required check passes, so an empty set
            // yields a single message.
            if (response.CheckRequired("UserEmailAddresses", UserEmailAddresses)) 
            {
                var max = ActivityUtils.MaxPushUserEmailAddresses();
                response.CheckIsTrue(UserEmailAddresses.Count <= max, "UserEmailAddresses", string.Format("no more than {0} user email addresses can be provided", max));
            }
            return response;
        }
        public override string ToString()
        {
            return "UserPushStreamActivity (" + Activity?.Object?.Id + ") for EventSubscriptionId: " + EventSubscriptionId + ", UserEmailAddresses: " + string.Join(", ", UserEmailAddresses);
        }
    }

}
