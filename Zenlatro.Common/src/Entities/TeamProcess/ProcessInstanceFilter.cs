/*
 * Holds the paging, ordering and filter values for listing process instances, such as site,
 * process, language, status, creator, assignee, date range and property values. The full
 * constructor sets the core fields, and Validate then enforces the required ones and defaults the
 * fallback language. BuildPropertyValues turns a query string parameter into the PropertyValues
 * dictionary.
 */
using Zenlatro.Common.Entities.Notifications;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Entities.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    public class ProcessInstanceFilter : PageFilter, Interfaces.Rest.IValidatable
    {
        public const string DefaultOrderBy = "CreatedDate|false";

        /// <summary>
        /// The parameterless form defaults to page 1, 20 items per page, and DefaultOrderBy.
        /// </summary>
        public ProcessInstanceFilter() : base(1, 20, null, new OrderBy(DefaultOrderBy))
        {
            SupportsPagePosition = false;
        }

        public ProcessInstanceFilter(ushort pageIndex, ushort pageSize, string siteId, int langId, int fallbackLangId, string processId, string currentSiteId, ProcessInstanceStatus? instanceStatus, string creatorId, string orderBy = DefaultOrderBy)
            : base(pageIndex, pageSize, null, new OrderBy(orderBy))
        {
            SupportsPagePosition = false;
            SiteId = siteId;
            CurrentSiteIdWebId = currentSiteId;
            LanguageId = langId;
            FallbackLanguageId = fallbackLangId;
            ProcessId = processId;
            // The lifted comparison makes a null status stay null, and a status whose value is 0
            // or less becomes null. Passing 0 therefore means no status filter.
            InstanceStatus = instanceStatus > 0 ? instanceStatus : null;
            CreatorId = creatorId;
        }

        public int LanguageId { get; set; }

        public int FallbackLanguageId { get; set; }

        public string ProcessId { get; set; }

        public string CreatorId { get; set; }

        public ProcessInstanceStatus? InstanceStatus { get; set; }

        public string CurrentSiteIdWebId { get; set; }

        public bool IsOverdue { get; set; }

        public string AssigneeId { get; set; }

        public string DateFrom { get; set; }

        public string DateTo { get; set; }

        public Dictionary<string, string> PropertyValues { get; set; }

        public string InstanceOwnerId { get; set; }

        public ushort ProcessType { get; set; }

        public string SiteId { get; set; }

        //For server use only
        public TeamProcessConfiguration Configuration { get; set; }

        public override ValidationResponse Validate(string prefix)
        {
            ValidationResponse vr;

            // Forced to false again before base validation, because a filter built by
            // deserialization could carry a different value.
            SupportsPagePosition = false;
            vr = base.Validate(prefix);
            vr.CheckRequired("SiteId", SiteId);
            vr.CheckRequired("ProcessId", ProcessId);
            // FallbackLanguageId is filled only when LanguageId is valid. For example, LanguageId
            // 3 with FallbackLanguageId 0 leaves both set to 3.
            if (vr.CheckIsTrue(LanguageId > 0, "LanguageId", "must be provided"))
            {
                if (FallbackLanguageId <= 0)
                {
                    FallbackLanguageId = LanguageId;
                }
            }

            return vr;
        }

        public override string ToString()
        {
            return base.ToString() + "; SiteId = " + SiteId + "; ProcessId = " + ProcessId;
        }

        /// <summary>
        /// Splits the parameter into pairs, then splits each pair into name and value. For example,
        /// "a:1;b:2;c;d:1:2" yields {a=1, b=2}: "c" has one part and "d:1:2" has three, so both are
        /// dropped. A repeated name keeps its last value. A null or empty input returns null rather
        /// than an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> BuildPropertyValues(string queryParam, char queryPropertiesDelim = ';', char nameValueDelimit = ':')
        {
            if (string.IsNullOrEmpty(queryParam))
            {
                return null;
            }
            Dictionary<string, string> pvs = new Dictionary<string, string>();
            string[] nvs = queryParam.Split(queryPropertiesDelim);
            foreach (string nv in nvs)
            {
                string[] parts = nv.Split(nameValueDelimit);
                if (parts.Length == 2)
                {
                    pvs[parts[0]] = parts[1];
                }
            }
            return pvs;
        }
    }
}
