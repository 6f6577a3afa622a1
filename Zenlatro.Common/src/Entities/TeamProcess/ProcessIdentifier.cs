using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Interfaces.Rest;
using System;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>
    /// TenantId, SiteId and ProcessId uniquely identify a process
    /// </summary>
    public class ProcessIdentifier : IValidatable
    {
        public ProcessIdentifier() { }

        /// <summary>
        /// Languages default to LCID 1033 when not given.
        /// </summary>
        public ProcessIdentifier(string tenantId, string siteId, string processId, string requestUrl, int langId = Constants.EnUS, int fallbackLangId = Constants.EnUS)
        {
            TenantId = tenantId;
            SiteId = siteId;
            ProcessId = processId;
            LanguageId = langId;
            FallbackLanguageId = fallbackLangId;
            RequestUrl = requestUrl;
        }

        /// <summary>
        /// Copy Constructor
        /// </summary>
        public ProcessIdentifier(ProcessIdentifier copy) 
        {
            TenantId = copy.TenantId;
            SiteId = copy.SiteId;
            ProcessId = copy.ProcessId;
            LanguageId = copy.LanguageId;
            FallbackLanguageId = copy.FallbackLanguageId;
            RequestUrl = copy.RequestUrl;
        }

        /// <summary>
        /// The id of the tenant
        /// </summary>
        public string TenantId { get; set; }

        /// <summary>
        /// The id of the site
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// The id of the process
        /// </summary>
        public string ProcessId { get; set; }

        /// <summary>
        /// The requested language id (LCID)
        /// </summary>
        public int LanguageId { get; set; }

        /// <summary>
        /// If the request language id is not supported then use this to fallback to the default language
        /// </summary>
        public int FallbackLanguageId { get; set; }

        /// <summary>
        /// The full url used to request this resource
        /// </summary>
        public string RequestUrl { get; set; }

        /// <summary>
        /// Validate the identifier values
        /// </summary>
        public ValidationResponse Validate(string prefix = "")
        {
            // Only the three identifying IDs are required; languages and URL are not checked.
            ValidationResponse result = new();
            result.CheckRequired("TenantId", TenantId);
            result.CheckRequired("SiteId", SiteId);
            result.CheckRequired("ProcessId", ProcessId);
            return result;
        }

        /// <summary>
        /// Extract the base request url, masking anything after and not including 'api/'
        /// </summary>
        public string BaseRequestUrl()
        {
            return ExtractBaseRequestUrl(RequestUrl);
        }

        /// <summary>
        /// The URL and languages are left out.
        /// </summary>
        public override string ToString()
        {
            return "TenantId = " + TenantId + ", SiteId = " + SiteId + ", ProcessId = " + ProcessId;
        }

        /// <summary>
        /// Extract scheme and authority from the URL, masking anything after and not including 'api/'
        /// </summary>
        public static string ExtractBaseRequestUrl(string requestUrl)
        {
            string baseUrl = requestUrl;
            if (Validator.IsNullOrEmpty(baseUrl))
            {
                return "";
            }
            int sep = baseUrl.IndexOf("/api/");
            // "/api/" at index 0 is treated as not found, because cutting there would leave an
            // empty base.
            if (sep < 1)
            {
                sep = baseUrl.IndexOf("://");
                if (sep > 0)
                {
                    // Searches after "://" so the scheme's own slashes are not taken as the end of
                    // the host.
                    sep = baseUrl.IndexOf("/", sep + 3);
                }
            }
            if (sep > 0)
            {
                return baseUrl.Substring(0, sep);
            }
            return baseUrl;
        }
    }
}
