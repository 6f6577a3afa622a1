/*
 * Carries the criteria for fetching one user's alerts: tenant, site, user, current site, display
 * flags and languages. DisplayIns turns the two optional display flags into the display codes to
 * search for. Validate checks the keys and the user, and sets language ids that are not positive
 * to the default.
 */
using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;

using System.Collections.Generic;

namespace Zenlatro.Common.Entities.SiteAlert
{
    public class UserSiteAlertFilter : IValidatable
    {
        public UserSiteAlertFilter()
        {
        }

        public UserSiteAlertFilter(string tenantId, string siteId, User user,
                                   string alertSiteIdWebId,
                                   bool includeNotificationsAlert,
                                   bool? loginAlert = null, bool? bannerAlert = null,
                                   int langId = Constants.EnUS, int fallbackLangId = Constants.EnUS)
        {
            TenantId = tenantId;
            SiteId = siteId;
            User = user;
            AlertSiteIdWebId = alertSiteIdWebId;
            LoginAlert = loginAlert;
            BannerAlert = bannerAlert;
            IncludeNotificationAlerts = includeNotificationsAlert;
            LangId = langId;
            FallbackLangId = fallbackLangId;
        }

        public string TenantId { get; set; }

        public string SiteId { get; set; }

        public User User { get; set; }

        public int LangId { get; set; }

        public int FallbackLangId { get; set; }

        public string AlertSiteIdWebId { get; set; }

        public bool? LoginAlert { get; set; }

        public bool? BannerAlert { get; set; }

        public bool IncludeNotificationAlerts { get; set; }

        /// <summary>
        /// Exactly one code is returned only when exactly one flag is true. Every other case
        /// returns both codes: both null, both false or both true. Example: LoginAlert true with
        /// BannerAlert null gives ["LA"]; both false gives ["LA","BA"].
        /// </summary>
        public List<string> DisplayIns()
        {
            var displayIns = new List<string>();

            if (LoginAlert.HasValue && LoginAlert.Value && (!BannerAlert.HasValue || !BannerAlert.Value))
            {
                displayIns.Add("LA");
            } else if (BannerAlert.HasValue && BannerAlert.Value && (!LoginAlert.HasValue || !LoginAlert.Value)) {
                displayIns.Add("BA");
            } else {
                displayIns.Add("LA");
                displayIns.Add("BA");
            }

            return displayIns;
        }

        public ValidationResponse Validate(string prefix="")
        {
            var result = new ValidationResponse();
            result.CheckRequired(prefix + nameof(TenantId), TenantId);
            result.CheckRequired(prefix + nameof(SiteId), SiteId);
            result.CheckRequiredAndValid(prefix + nameof(User), User);

            // Unlike SiteAlertFilter, a missing language id here is set to the default rather than
            // reported as an error.
            if (LangId <= 0)
            {
                LangId = Constants.EnUS;
            }
            if (FallbackLangId <= 0)
            {
                FallbackLangId = Constants.EnUS;
            }

            return result;
        }
    }
}
