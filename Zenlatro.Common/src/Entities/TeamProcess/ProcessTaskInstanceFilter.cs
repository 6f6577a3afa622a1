using Zenlatro.Common.Entities.Rest;
using Zenlatro.Common.Enums.TeamProcess;
using Zenlatro.Common.Interfaces.Rest;
using System.Collections.Generic;

namespace Zenlatro.Common.Entities.TeamProcess
{
    /// <summary>
    /// An instruction to filter when selecting processes.
    /// </summary>
    public class ProcessTaskInstanceFilter : PageFilter, IValidatable {
        /// <summary>
        /// Shared static instance used as the default order: CreatedDate with the flag set to true.
        /// </summary>
        public static OrderBy DefaultOrderBy = new OrderBy("CreatedDate", true);

        public ProcessTaskInstanceFilter() : base(1, 20, null, DefaultOrderBy) {
            this.SupportsPagePosition = false;
        }

        /// <summary>
        /// A role id, when given, becomes a one-item RoleIds set. IsUnassigned is honoured only
        /// when no assignee id is given, because the two filters would contradict each other.
        /// </summary>
        public ProcessTaskInstanceFilter(ushort pageIndex, ushort pageSize, string siteId, int langId, int fallbackLangId,
            string processId, string roleId, ISet<int> taskStatuses, string assigneeId, string createdById, bool? isOverdue,
            bool isUnassigned = false, string orderBy = "CreatedDate|true") : base(pageIndex, pageSize, null, new OrderBy(orderBy))
        {
            SupportsPagePosition = false;
            SiteId = siteId;
            LanguageId = langId;
            FallbackLanguageId = fallbackLangId;
            ProcessId = processId;
            if (!Validator.IsNullOrEmpty(roleId)) RoleIds = new HashSet<string> { roleId };
            TaskStatuses = taskStatuses;
            AssigneeId = assigneeId;
            CreatedById = createdById;
            IsOverdue = isOverdue;
            IsUnassigned = isUnassigned && string.IsNullOrEmpty(assigneeId);

        }

        /// <summary>
        /// Filters for tasks a user could pick up; it always limits to Open tasks and ignores any
        /// assignee.
        /// </summary>
        public ProcessTaskInstanceFilter(ushort pageIndex, ushort pageSize, string siteId, int langId, int fallbackLangId,
            string assignableUserId, ISet<string> roleIds, ISet<int> taskTypes, ISet<int> processTypes,
            string orderBy = "CreatedDate|true") : base(pageIndex, pageSize, null, new OrderBy(orderBy))
        {
            SupportsPagePosition = false;
            SiteId = siteId;
            LanguageId = langId;
            FallbackLanguageId = fallbackLangId;
            AssignableUserId = assignableUserId;
            RoleIds = roleIds;
            TaskStatuses = new HashSet<int> { (int)ProcessTaskStatus.Open };
            TaskTypes = taskTypes;
            ProcessTypes = processTypes;
        }

        /// <summary>
        /// The culture requesting the data.
        /// </summary>
        public int LanguageId { get; set; }

        /// <summary>
        /// The culture to use when one is not available in the requested language.
        /// </summary>
        public int FallbackLanguageId { get; set; }

        /// <summary>
        /// The bucket in which to look for items.
        /// </summary>
        public string ProcessId { get; set; }

        /// <summary>
        /// A process instance for which to retrieve tasks.
        /// </summary>
        public string InstanceId { get; set; }

        /// <summary>
        /// The owner of the item to find.
        /// </summary>
        public ISet<string> RoleIds { get; set; }

        public ISet<int> ProcessTypes { get; set; }

        public ISet<int> TaskStatuses { get; set; }

        public ISet<int> TaskTypes { get; set; }

        /// <summary>
        /// The assignee of the task.
        /// </summary>
        public string AssigneeId { get; set; }

        /// <summary>
        /// Tasks not assigned to this user.
        /// </summary>
        public string NotAssigneeId { get; set; }

        /// <summary>
        /// Filter to process/role where this user can be assigned.
        /// </summary>
        public string AssignableUserId { get; set; }

        /// <summary>
        /// Instances created by this user.
        /// </summary>
        public string CreatedById { get; set; }

        /// <summary>
        /// Filter to unassigned tasks.
        /// </summary>
        public bool? IsUnassigned { get; set; }

        /// <summary>
        /// The bucket in which to look for items.
        /// </summary>
        public string SiteId { get; set; }

        /// <summary>
        /// Null means no overdue filter; true or false picks one side.
        /// </summary>
        public bool? IsOverdue { get; set; }

        public ProcessInstanceStatus? InstanceStatus { get; set; }

        /// <summary>
        /// Sticky business rule settings.
        /// </summary>
        public TeamProcessConfiguration Configuration { get; set; }

        /// <summary>
        /// Validate also fills in a missing fallback language with the requested language, so
        /// callers may rely on FallbackLanguageId being set once validation passes.
        /// </summary>
        public override ValidationResponse Validate(string prefix)
        {
            // Interface crap.
            SupportsPagePosition = false;

            var response = base.Validate(prefix);

            response.CheckRequired("SiteId", SiteId);
            if (response.CheckIsTrue(LanguageId > 0, "LanguageId", "must be provided"))
            {
                // Defaulted only when LanguageId passed its check, so an invalid LanguageId is
                // never copied.
                if (FallbackLanguageId <= 0)
                {
                    FallbackLanguageId = LanguageId;
                }
            }

            return response;
        }

        public override string ToString() {
            return base.ToString() + "; SiteId = " + this.SiteId + "; ProcessId = " + this.ProcessId + ", UserId = " + this.AssigneeId;
        }
    }
}
