/*
 * Picks which of a site's broadcast settings to load, as one boolean flag per setting. The
 * constructor turns a set of setting names, taken from BroadcastCenterSettings' constants, into
 * those flags. Readers of the filter then test the flags or the combined
 * IncludeAnyCorporateMessagePreferences. Validate demands a site and at least one flag.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

using System.Collections.Generic;

namespace Zenlatro.Common.Entities.BroadcastCenter
{
    public class BroadcastCenterSettingsFilter : IValidatable
    {
        /// <summary>
        /// This is the default name set used when the caller gives none; the constructor only reads
        /// it and never changes it.
        /// </summary>
        private static readonly HashSet<string> AllProperties = new HashSet<string>() { IncludeAllProperties };

        /// <summary>
        /// Wildcard name that turns on every flag.
        /// </summary>
        public const string IncludeAllProperties = "*";

        public bool IncludeTermStoreId { get; set; } = false;
        public bool IncludeTermSetId { get; set; } = false;
        public bool IncludeParentTermId { get; set; } = false;
        public bool IncludeDisableTermCreation { get; set; } = false;

        public bool IncludeSenders { get; set; } = false;
        public bool IncludeSpGroups { get; set; } = false;

        public bool IncludeCorporateMessageEmailTemplates { get; set; } = false;
        public bool IncludeNewsletterEmailTemplates { get; set; } = false;

        public bool IncludeUserFilters { get; set; } = false;

        public bool IncludeBccThreshold { get; set; } = false;

        public BroadcastCenterSettingsFilter(string siteId, ISet<string> includeProperties = null)
        {
            SiteId = siteId;
            // A null or empty set means everything, so new BroadcastCenterSettingsFilter(siteId)
            // sets all flags.
            if (Validator.IsNullOrEmpty(includeProperties))
            {
                includeProperties = AllProperties;
            }
                
            // Names match exactly and case-sensitively. Unknown names fall through the switch and
            // set nothing, so Senders, senders and Foo together set only IncludeSenders. Flags are
            // only ever turned on here, so a * anywhere in the set selects all.
            foreach(var incl in includeProperties)
            {
                switch (incl)
                {
                    case BroadcastCenterSettings.TermSetIdPreferenceName: IncludeTermSetId = true; break;
                    case BroadcastCenterSettings.TermStoreIdPreferenceName: IncludeTermStoreId = true; break;
                    case BroadcastCenterSettings.ParentTermIdPreferenceName: IncludeParentTermId = true; break;
                    case BroadcastCenterSettings.DisableTermCreationPreferenceName: IncludeDisableTermCreation = true; break;

                    case BroadcastCenterSettings.SendersPreferenceName: IncludeSenders = true; break;
                    case BroadcastCenterSettings.SpGroupsPreferenceName: IncludeSpGroups = true; break;

                    case BroadcastCenterSettings.CorporateMessageEmailTemplatesName: IncludeCorporateMessageEmailTemplates = true; break;
                    case BroadcastCenterSettings.NewsletterEmailTemplatesName: IncludeNewsletterEmailTemplates = true; break;

                    case BroadcastCenterSettings.UserFiltersName: IncludeUserFilters = true; break;

                    case BroadcastCenterSettings.BccThresholdName: IncludeBccThreshold = true; break;

                    case IncludeAllProperties:
                        IncludeTermSetId = true;
                        IncludeTermStoreId = true;
                        IncludeParentTermId = true;
                        IncludeDisableTermCreation = true;
                        IncludeSenders = true;
                        IncludeSpGroups = true;
                        IncludeCorporateMessageEmailTemplates = true;
                        IncludeNewsletterEmailTemplates = true;
                        IncludeUserFilters = true;
                        IncludeBccThreshold = true;
                        break;                        
                }
            }
        }

        public string SiteId { get; set; }

        /// <summary>
        /// True when any term, sender or group setting is wanted; templates, user filters and the
        /// BCC threshold do not count here.
        /// </summary>
        public bool IncludeAnyCorporateMessagePreferences => IncludeTermStoreId || IncludeTermSetId || IncludeParentTermId || IncludeDisableTermCreation || IncludeSenders || IncludeSpGroups;

        public ValidationResponse Validate(string prefix)
        {
            var response = new ValidationResponse();
            response.CheckRequired(nameof(SiteId), SiteId);
            // This fails only when every name given was unrecognised or flags were cleared after
            // construction, since an empty name set selects all.
            response.CheckIsTrue(IncludeTermStoreId || IncludeTermSetId || IncludeParentTermId || IncludeDisableTermCreation || IncludeSenders ||
                                IncludeSpGroups || IncludeBccThreshold|| IncludeCorporateMessageEmailTemplates || IncludeNewsletterEmailTemplates || IncludeUserFilters, "Filter",
                                "at least 1 property must be included");
            return response;
        }
    }
}
