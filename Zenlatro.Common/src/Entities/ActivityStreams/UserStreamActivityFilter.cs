/*
 * Carries the criteria for listing a user's stream activities, page position and order included.
 * Page position is turned off in each constructor and again at the start of Validate, so the base
 * checks always run with it off. Validate requires tenant, site and user and checks that each
 * priority text parses as a byte.
 */
using Zenlatro.Common.Entities.Rest;
using System;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.ActivityStreams
{
    //Note some filters have different syntax than the others 
    public class UserStreamActivityFilter : PageFilter
    {
        /// <summary>
        /// Defaults to page 1 with 100 items, ordered by ActionDate.
        /// </summary>
        public UserStreamActivityFilter() : base(1, 100, orderBy: new OrderBy("ActionDate", false))
        {
            base.SupportsPagePosition = false;
        }
        /// <summary>
        /// Optional sets default to null, which a caller can read as "no restriction" on that
        /// criterion.
        /// </summary>
        public UserStreamActivityFilter(ushort pageIndex, 
                ushort pageSize, 
                OrderBy orderBy, 
                Entities.User user=null,
                HashSet<string> eventSubscriptionIds=null,
                HashSet<string> priorities=null,
                HashSet<string> activityIds=null,
                HashSet<string> tags=null)
            : base(pageIndex, pageSize, orderBy: orderBy)
        {
            User = user;
            base.SupportsPagePosition = false;
            EventSubscriptionIds = eventSubscriptionIds;
            Priorities = priorities;
            ActivityIds = activityIds;
            Tags = tags;
        }
        public HashSet<string> EventSubscriptionIds { get; set; }
        public HashSet<string> Priorities { get; set; }
        public HashSet<string> ActivityIds { get; set; }
        public HashSet<string> Tags { get; set; }
        public Entities.User User { get; set; }
        public string LanguageId { get; set; }
        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string Folder { get; set; }

        public override ValidationResponse Validate(string prefix)
        {
            // Reset here so that a caller who switched it on still gets it off before base
            // validation.
            SupportsPagePosition = false;
            ValidationResponse response = base.Validate(prefix);
            response.CheckRequired(nameof(TenantId), TenantId);
            response.CheckRequired(nameof(SiteId), SiteId);
            response.CheckRequired(nameof(User), User);
            // A null or empty Priorities skips the check.
            if (!Validator.IsNullOrEmpty(Priorities)) 
            {
                foreach (string p in Priorities) 
                {
                    try
                    {
                        // Any value byte.Parse accepts passes; "high" or "300" each add a
                        // UserError message naming that value, and the loop goes on to check the
                        // rest.
                        byte.Parse(p);
                    }
                    catch (Exception) {
                        response.AddMessage(new ValidationResponse.ValidationMessage("Priority", p+" is not a valid priority; use 0-4"), ValidationStatus.UserError);
                    }
                }
            }

            return response;
        }
        public override string ToString()
        {
            return string.Format("{0}; User.Id = {1}; EventSubscriptionIds = {2}; Priorities = {3}; LanguageId = {4}; ActivityIds = {5}",
                base.ToString(), User?.Id, EventSubscriptionIds, Priorities, LanguageId, ActivityIds);
        }
    }
}
