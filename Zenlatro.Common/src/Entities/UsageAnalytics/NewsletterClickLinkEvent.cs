/*
 * Analytics event recorded when a user follows a link in an email newsletter. The constructor
 * fixes the event name and fills the three dimensions UserPrincipal, NewsletterId and TargetUrl.
 * Because these properties stay settable, Validate checks all three again after the base check.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums;
using Zenlatro.Common.Interfaces;
using Zenlatro.Common.Interfaces.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.UsageAnalytics
{
    public class NewsletterClickLinkEvent : CustomEventBase
    {
        public const string NewsletterClickLinkEventName = "Email Newsletter Click Event";

        public NewsletterClickLinkEvent(string userPrincipalName, string newsletterId, string targetUrl) : base(NewsletterClickLinkEventName)
        {
            CustomDimension = new Dictionary<string, string>()
            {
                {"UserPrincipal", userPrincipalName },
                {"NewsletterId", newsletterId },
                {"TargetUrl", targetUrl }
            };
        }

        public override ValidationResponse Validate(string prefix = "")
        {
            var vr = base.Validate(prefix);
            // Each key must exist and hold a non-empty value; a null CustomDimension gives only
            // the required error.
            if (vr.CheckRequired(prefix + nameof(CustomDimension), CustomDimension))
            {
                vr.CheckIsTrue(CustomDimension.ContainsKey("UserPrincipal") && !Validator.IsNullOrEmpty(CustomDimension["UserPrincipal"]), prefix + "UserPrincipal", "is required");
                vr.CheckIsTrue(CustomDimension.ContainsKey("NewsletterId") && !Validator.IsNullOrEmpty(CustomDimension["NewsletterId"]), prefix + "NewsletterId", "is required");
                vr.CheckIsTrue(CustomDimension.ContainsKey("TargetUrl") && !Validator.IsNullOrEmpty(CustomDimension["TargetUrl"]), prefix + "TargetUrl", "is required");

            }
            // The comparison ignores case, so a name that differs only in capitalization is
            // accepted.
            vr.CheckIsTrue(EventName.Equals(NewsletterClickLinkEventName, StringComparison.OrdinalIgnoreCase), prefix + nameof(EventName), "Event name should be: Email Newsletter Click Event");
            return vr;
        }
    }
}
